/*
 * Builds the main window's view models and the navigation list that pages among them. The
 * constructor creates one DevicesViewModel and passes that same instance to the dashboard, logs,
 * ISO manager and boot menu view models, so they all work from the same device state. The settings
 * object goes to the devices, ISO manager and settings view models. The selected page starts at
 * the first entry of Pages.
 */
using System.Windows.Threading;
using Quarovex.App.Services;
using Quarovex.Core.Devices;
using Quarovex.Core.Safety;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace Quarovex.App.ViewModels;

/// <summary>The main window: the pages and the one that is selected.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    public MainViewModel(IDiskEnumerator enumerator,
        LogStore logStore, AppSettings settings, string? devLibrary = null)
    {
        // Devices must be created first, because the next four view models take it as a
        // constructor argument.
        Devices = new DevicesViewModel(enumerator, settings);
        Dashboard = new DashboardViewModel(Devices);
        Logs = new LogsViewModel(logStore, Devices);
        IsoManager = new IsoManagerViewModel(Devices, settings, devLibrary);
        BootMenu = new BootMenuViewModel(Devices);
        Settings = new SettingsViewModel(settings);
        Pages =
        [
            new NavItem("Dashboard", "\uE80F", Dashboard),
            new NavItem("Devices", "\uE88E", Devices),
            new NavItem("ISO Manager", "\uE8B7", IsoManager),
            new NavItem("Boot Menu", "\uE790", BootMenu),
            new NavItem("Settings", "\uE713", Settings),
            new NavItem("Logs", "\uE8A5", Logs),
            new NavItem("About", "\uE946", About),
        ];
        // Setting the backing field directly skips the generated property's change notification,
        // which is not needed while the object is still being constructed.
        _selectedPage = Pages[0];
    }

    public DevicesViewModel Devices { get; }
    public DashboardViewModel Dashboard { get; }
    public LogsViewModel Logs { get; }
    public IsoManagerViewModel IsoManager { get; }
    public IReadOnlyList<NavItem> Pages { get; }
    public SettingsViewModel Settings { get; }
    public BootMenuViewModel BootMenu { get; }
    /// <summary>
    /// An auto-property initializer runs before the constructor body, so About is already non-null
    /// when the Pages list above uses it.
    /// </summary>
    public AboutViewModel About { get; } = new();

    [ObservableProperty]
    private NavItem? _selectedPage;
}
