/*
 * Code-behind for the settings view; the constructor only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using Quarovex.App.ViewModels;

namespace Quarovex.App.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
