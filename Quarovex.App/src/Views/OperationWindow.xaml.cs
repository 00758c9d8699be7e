/*
 * Window bound to an OperationViewModel. It shows the run panel only while the model is not idle,
 * and it refuses to close while the model's CanClose is false.
 */
using System.ComponentModel;
using System.Windows;
using Quarovex.App.ViewModels;

namespace Quarovex.App.Views;

public partial class OperationWindow : Window
{
    public OperationWindow(OperationViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // Hidden at start whatever IsIdle is, until the first IsIdle change notification arrives.
        RunPanel.Visibility = Visibility.Collapsed;
        viewModel.PropertyChanged += OnViewModelPropertyChanged;

        void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(OperationViewModel.IsIdle))
                RunPanel.Visibility = viewModel.IsIdle ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosing(CancelEventArgs e)
    {
        // Blocks every close path, including OnClose and the title-bar button, until CanClose is
        // true.
        if (DataContext is OperationViewModel vm && !vm.CanClose)
            e.Cancel = true;
        base.OnClosing(e);
    }
}
