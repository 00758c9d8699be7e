/*
 * Code-behind for the boot menu view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Quarovex.App.Views;

public partial class BootMenuView : UserControl
{
    public BootMenuView() => InitializeComponent();
}
