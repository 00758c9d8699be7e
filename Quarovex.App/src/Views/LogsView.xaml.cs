/*
 * Code-behind for the logs view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Quarovex.App.Views;

public partial class LogsView : UserControl
{
    public LogsView() => InitializeComponent();
}
