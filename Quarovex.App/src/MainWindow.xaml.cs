/*
 * Refreshes the device list when Windows reports device-node changes. A hook on the window handle
 * restarts a 1.5-second timer for each DBT_DEVNODES_CHANGED notification. The tick stops the timer
 * and refreshes once, so a burst of notifications causes one rescan.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Quarovex.App.ViewModels;

namespace Quarovex.App;

public partial class MainWindow : Window
{
    private const int WM_DEVICECHANGE = 0x0219;
    private const int DBT_DEVNODES_CHANGED = 0x0007;
    private readonly DispatcherTimer _rescanTimer = new() { Interval = TimeSpan.FromMilliseconds(1500) };

    public MainWindow()
    {
        InitializeComponent();
        _rescanTimer.Tick += async (_, _) =>
        {
            _rescanTimer.Stop();
            if (DataContext is MainViewModel vm) await vm.Devices.RefreshAsync();
        };
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        (PresentationSource.FromVisual(this) as HwndSource)?.AddHook(WndProc);
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WM_DEVICECHANGE && wParam.ToInt64() == DBT_DEVNODES_CHANGED)
        {
            _rescanTimer.Stop();  // debounce bursts of change events
            _rescanTimer.Start();
        }
        // Leaving handled false lets the message continue to normal processing.
        return IntPtr.Zero;
    }
}
