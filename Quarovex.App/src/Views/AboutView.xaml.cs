/*
 * Code-behind for the About view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Quarovex.App.Views;

public partial class AboutView : UserControl
{
    public AboutView() => InitializeComponent();
}
