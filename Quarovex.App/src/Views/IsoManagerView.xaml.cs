/*
 * Code-behind for the ISO manager view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Quarovex.App.Views;

public partial class IsoManagerView : UserControl
{
    public IsoManagerView() => InitializeComponent();
}
