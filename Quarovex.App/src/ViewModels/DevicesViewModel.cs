/*
 * Drives the WPF device list. It reads the disks off the UI thread, pairs each with a safety
 * verdict, filters them by the settings into the bound Disks collection and keeps the selection by
 * disk identity across rescans. A settings change rebuilds from the cached scan without reading
 * the disks again. Choosing a Quarovex drive starts an async boot-version check, and a ticket
 * counter drops any result that arrives after the selection has moved on. Install and update open
 * a modal operation window and rescan once it closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Quarovex.App.Services;
using Quarovex.App.Views;
using Quarovex.Core;
using Quarovex.Core.Devices;
using Quarovex.Core.Safety;
using CommunityToolkit.Mvvm.Input;
using Quarovex.Core.Install;
using Quarovex.Core.Layout;
using Quarovex.Disk;
using CommunityToolkit.Mvvm.ComponentModel;
using Serilog;

namespace Quarovex.App.ViewModels;

/// <summary>One detected disk with everything the UI needs to show about it.</summary>
public sealed class DiskItem
{
    /// <summary>
    /// Pairs a scanned disk with its safety verdict. Every display property below is computed from
    /// these two on each read and is never stored.
    /// </summary>
    public DiskItem(DiskInfo disk, SafetyVerdict verdict)
    {
        Disk = disk;
        Verdict = verdict;
    }

    public DiskInfo Disk { get; }
    public SafetyVerdict Verdict { get; }

    public override string ToString() => $"{Disk.FriendlyName} (disk {Disk.Number})";

    public string Title => Disk.FriendlyName;

    /// <summary>
    /// For example "Disk 3  ·  &lt;size&gt;  ·  Usb  ·  E: F:", where the last part comes from
    /// Letters.
    /// </summary>
    public string Subtitle => $"Disk {Disk.Number}  ·  {Core.Format.Size(Disk.SizeBytes)}  ·  {Disk.Bus}  ·  {Letters}";

    public string Letters
    {
        get
        {
            // Only partitions that have a letter count, each written as "E:" and joined with
            // spaces, so a disk with no mounted letter shows the fallback text.
            var letters = Disk.Partitions.Where(p => p.DriveLetter.HasValue).Select(p => $"{p.DriveLetter}:").ToList();
            return letters.Count == 0 ? "no drive letter" : string.Join(" ", letters);
        }
    }

    public string SizeText => $"{Core.Format.Size(Disk.SizeBytes)}  ({Disk.SizeBytes:N0} bytes)";

    /// <summary>
    /// Only USB disks are split by the removable flag. Every other bus, virtual included, falls to
    /// the internal text.
    /// </summary>
    public string MediaText => Disk.Bus switch
    {
        BusKind.Usb when Disk.IsRemovableMedia => "USB flash drive (removable)",
        BusKind.Usb => "External hard disk / SSD (fixed)",
        _ => "Internal / non-USB disk",
    };

    public string SerialText => string.IsNullOrWhiteSpace(Disk.SerialNumber) ? "(not reported)" : Disk.SerialNumber;

    /// <summary>
    /// Any state other than the two named ones shows the administrator hint.
    /// </summary>
    public string BitLockerText => Disk.Encryption switch
    {
        EncryptionState.Encrypted => "Encrypted volume present",
        EncryptionState.NotEncrypted => "Not encrypted",
        _ => "Unknown (needs administrator rights)",
    };

    public string QuarovexText => !Disk.LooksLikeQuarovex ? "Not a Quarovex drive" : "Quarovex volume labels found";

    /// <summary>
    /// Any level other than Eligible or NeedsExtraConfirmation is shown as Blocked.
    /// </summary>
    public string StatusText => Verdict.Level switch
    {
        SafetyLevel.Eligible => "Eligible",
        SafetyLevel.NeedsExtraConfirmation => "Extra confirmation",
        _ => "Blocked",
    };

    public string StatusDescription => Verdict.Level switch
    {
        SafetyLevel.Eligible => "This drive passes every safety rule and can be used as a Quarovex target.",
        SafetyLevel.NeedsExtraConfirmation => "This drive can be used, but only after an additional confirmation.",
        _ => "Quarovex will never write to this drive.",
    };

    /// <summary>
    /// The brush is looked up in the running application's resources using the same three-way
    /// mapping as StatusText.
    /// </summary>
    public Brush StatusBrush => (Brush)Application.Current.Resources[Verdict.Level switch
    {
        SafetyLevel.Eligible => "StatusEligibleBrush",
        SafetyLevel.NeedsExtraConfirmation => "StatusWarningBrush",
        _ => "StatusBlockedBrush",
    }];

    /// <summary>
    /// Builds a new list of rows on every read.
    /// </summary>
    public IReadOnlyList<PartitionRow> Partitions => Disk.Partitions.Select(p => new PartitionRow(p)).ToList();

    public bool HasFindings => Verdict.Findings.Count > 0;
}

/// <summary>One partition row in the detail list.</summary>
public sealed class PartitionRow(PartitionInfo p)
{
    public int Number => p.Number;
    /// <summary>
    /// A missing letter, label or file system is shown as an em dash.
    /// </summary>
    public string Letter => p.DriveLetter is { } d ? $"{d}:" : "—";
    public string Label => string.IsNullOrEmpty(p.Label) ? "—" : p.Label;
    public string FileSystem => string.IsNullOrEmpty(p.FileSystem) ? "—" : p.FileSystem;
    public string Type => p.TypeName;
    public string Size => Core.Format.Size(p.SizeBytes);
    public string Offset => Core.Format.Size(p.OffsetBytes);
    /// <summary>
    /// Unset flags become null and are filtered out, so boot plus active gives "Windows, Active"
    /// and no flags gives an empty string.
    /// </summary>
    public string Flags => string.Join(", ",
        new[] { p.IsBoot ? "Windows" : null, p.IsSystem ? "System" : null, p.IsActive ? "Active" : null }
            .Where(f => f != null));
}

public sealed partial class DevicesViewModel : ObservableObject
{
    private readonly IDiskEnumerator _enumerator;
    /// <summary>
    /// The raw result of the last successful scan. Rebuild reuses it, so a settings change
    /// re-filters without enumerating again.
    /// </summary>
    private IReadOnlyList<DiskInfo> _allDisks = Array.Empty<DiskInfo>();

    public DevicesViewModel(IDiskEnumerator enumerator, AppSettings settings)
    {
        _enumerator = enumerator;
        Settings = settings;
        // Any settings property change re-evaluates the verdicts and the filter against the cached
        // disks.
        settings.PropertyChanged += (_, _) => Rebuild();
    }

    public AppSettings Settings { get; }
    public ObservableCollection<DiskItem> Disks { get; } = new();
    public IReadOnlyList<DiskItem> AllItems { get; private set; } = Array.Empty<DiskItem>();
    /// <summary>
    /// Read once for the life of this object, so the only way to gain rights is a restart.
    /// </summary>
    public bool IsElevated { get; } = Environment.IsPrivilegedProcess;
    public bool IsNotElevated => !IsElevated;

    /// <summary>
    /// Changing the selection or the busy flag makes both commands re-check whether they can run.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(InstallCommand), nameof(UpdateBootCommand))]
    private DiskItem? _selectedDisk;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(InstallCommand), nameof(UpdateBootCommand))]
    private bool _isBusy;

    [ObservableProperty] private bool _showVersionBanner;
    [ObservableProperty] private bool _updateAvailable;
    /// <summary>
    /// Incremented by each version check. A check whose ticket no longer matches writes nothing.
    /// </summary>
    private int _versionCheck;

    /// <summary>
    /// Reads the boot system version on the selected drive so a stale one can be fixed
    /// with one click.
    /// </summary>
    private async Task CheckDriveVersionAsync(DiskItem? item)
    {
        // A newer selection bumps the counter while this check awaits, which turns this run's
        // results stale.
        var ticket = ++_versionCheck;
        // UpdateAvailable is cleared before any early return, so a drive that is not Quarovex, or
        // an unelevated session, never keeps an update flag left over from the previous selection.
        UpdateAvailable = false;

        // No selection, or a drive without Quarovex labels, just hides the banner.
        if (item is null || !item.Disk.LooksLikeQuarovex) { ShowVersionBanner = false; return; }

        if (!IsElevated)
        {
            ShowVersionBanner = true;
            VersionTitle = "Checking the boot system version needs administrator rights";
            VersionDetail = "Restart the app as administrator to see whether this drive needs an update.";
            return;
        }

        // Hidden while reading so the previous drive's result is not shown against this one.
        ShowVersionBanner = false;
        try
        {
            // Both reads run on the thread pool, one after the other, to keep disk access off the
            // UI thread.
            var inApp = await Task.Run(PayloadSource.Version);
            var onDrive = await Task.Run(
                () => DiskOperations.ReadBootMenu(item.Disk.Number).Drive.Info.BootVersion);
            if (ticket != _versionCheck) { return; }     // the selection moved on

            ApplyVersionResult(onDrive, inApp);
            ShowVersionBanner = true;
        }
        catch (Exception ex) when (ex is InstallException or DiskAccessException or IOException
            or UnauthorizedAccessException or LayoutException)
        {
            // The stale check applies to failures as well, so an old error never replaces a newer
            // drive's banner.
            if (ticket != _versionCheck) { return; }
            Log.Warning(ex, "Could not read the boot system version of disk {Disk}", item.Disk.Number);
            VersionTitle = "The boot system version of this drive could not be read";
            VersionDetail = DriveErrors.Describe(ex, DriveActivity.Other);
            ShowVersionBanner = true;
        }
    }

    private void ApplyVersionResult(string onDrive, string inApp)
    {
        // Only UpdateAvailable sets the flag. Any state other than UpdateAvailable or UpToDate is
        // reported as the drive being newer than the app.
        switch (BootVersionCheck.Compare(onDrive, inApp))
        {
            case BootVersionState.UpdateAvailable:
                UpdateAvailable = true;
                VersionTitle = "Update available";
                VersionDetail = $"This drive has Quarovex boot system {onDrive}. This app includes {inApp}. "
                    + "Your ISO files are not touched by an update.";
                break;
            case BootVersionState.UpToDate:
                VersionTitle = "Up to date";
                VersionDetail = $"This drive has Quarovex boot system {onDrive}, the same as this app.";
                break;
            default:
                VersionTitle = "This drive is newer than this app";
                VersionDetail = $"This drive has boot system {onDrive}, but this app only includes {inApp}. "
                    + "Get the latest Quarovex app to manage it.";
                break;
        }
    }

    public IReadOnlyList<DiskInfo> AllDisks => _allDisks;

    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private string _versionTitle = "";
    [ObservableProperty] private string _versionDetail = "";

    /// <summary>
    /// A new options object on each read, taken from the current setting and the app-wide
    /// virtual-disk flag.
    /// </summary>
    public SafetyOptions CurrentOptions => new()
    {
        AllowFixedUsbDisks = Settings.AllowFixedUsbDisks,
        AllowVirtualDisksForTesting = App.DevAllowVirtualDisks,
    };

    private void Rebuild()
    {
        var options = CurrentOptions;
        // Captured before the list is replaced so the same physical disk can be selected again
        // afterwards.
        var previous = SelectedDisk?.Disk.Identity;

        AllItems = _allDisks.Select(d => new DiskItem(d, SafetyPolicy.Evaluate(d, options))).ToList();

        Disks.Clear();
        // USB disks are always listed. Internal disks are listed only when the setting allows it,
        // and virtual ones only with the development flag. AllItems keeps every disk either way.
        foreach (var item in AllItems.Where(i => Settings.ShowInternalDisks
                     || i.Disk.Bus == BusKind.Usb
                     || (App.DevAllowVirtualDisks && i.Disk.Bus == BusKind.Virtual)))
        {
            Disks.Add(item);
        }

        // Falls back to the first listed disk, or null if none is listed. Setting the selection
        // starts a version check.
        SelectedDisk = Disks.FirstOrDefault(i => i.Disk.Identity == previous) ?? Disks.FirstOrDefault();

        // Counted over AllItems, so disks hidden by the filter still appear in the totals.
        var usbCount = AllItems.Count(i => i.Disk.Bus == BusKind.Usb);
        StatusMessage = $"{usbCount} USB device(s), {AllItems.Count} disk(s) in total  ·  last scan {DateTime.Now:HH:mm:ss}";

        // Raised after every rebuild, including those caused by settings changes.
        Refreshed?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? Refreshed;

    /// <summary>
    /// Reads the disks again off the UI thread and rebuilds the list. A failed enumeration is
    /// logged and shown in StatusMessage, and the previous list stays.
    /// </summary>
    public async Task RefreshAsync()
    {
        try
        {
            // Only the three listed exception types are caught here. Anything else propagates to
            // the caller.
            _allDisks = await Task.Run(_enumerator.GetDisks);
        }
        catch (Exception ex) when (ex is System.Management.ManagementException or UnauthorizedAccessException
            or System.Runtime.InteropServices.COMException)
        {
            Log.Error(ex, "Could not list the disks");
            StatusMessage = "Could not list the disks: " + ex.Message;
            return;
        }

        Rebuild();
    }

    /// <summary>
    /// The task is not awaited. Overlapping checks are sorted out by the ticket inside the method.
    /// </summary>
    partial void OnSelectedDiskChanged(DiskItem? value)
        => _ = CheckDriveVersionAsync(value);

    /// <summary>
    /// Requires elevation, no running operation and a verdict that allows the disk as a target.
    /// </summary>
    private bool CanInstall() => IsElevated && !IsBusy && SelectedDisk?.Verdict?.CanBeTarget == true;

    /// <summary>
    /// The null-forgiving access relies on CanInstall having already confirmed a selection, since
    /// &amp;&amp; short-circuits.
    /// </summary>
    private bool CanUpdateBoot() => CanInstall() && SelectedDisk!.Disk.LooksLikeQuarovex;

    [RelayCommand(CanExecute = nameof(CanInstall))]
    private Task InstallAsync() => RunOperationAsync(isUpdate: false);

    [RelayCommand(CanExecute = nameof(CanUpdateBoot))]
    private Task UpdateBootAsync() => RunOperationAsync(isUpdate: true);

    private async Task RunOperationAsync(bool isUpdate)
    {
        // Takes the selection once so the operation works on the disk that was chosen when the
        // command ran.
        var item = SelectedDisk;
        if (item == null) { return; }

        var vm = new OperationViewModel(item.Disk, item.Verdict, CurrentOptions, isUpdate);
        var window = new OperationWindow(vm)
        {
            Owner = Application.Current.MainWindow,
        };
        // Blocks until the operation window closes, so the rescan below follows the finished
        // operation.
        window.ShowDialog();

        // The drive's state has certainly changed by now.
        await RefreshAsync();
    }

    [RelayCommand]
    private void RestartAsAdministrator()
    {
        try
        {
            // Drops the executable path and quotes any argument containing a space. For example,
            // the arguments "a" and "b c" become a "b c".
            var arguments = string.Join(' ', Environment.GetCommandLineArgs().Skip(1)
                .Select(a => a.Contains(' ') ? $"\"{a}\"" : a));
            // The runas verb asks Windows to elevate, which only works when UseShellExecute is
            // true.
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!)
            {
                UseShellExecute = true,
                Verb = "runas",
                Arguments = arguments,
            });
            // Reached only if Process.Start returned without throwing, so the elevated copy was
            // started before this one exits.
            Application.Current.Shutdown();
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // Thrown for example when the elevation prompt is declined. This instance keeps
            // running unelevated.
            Log.Warning(ex, "Restart as administrator was cancelled or failed");
        }
    }
}
