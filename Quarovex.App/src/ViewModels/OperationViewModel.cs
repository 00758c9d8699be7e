/*
 * Runs one install or update on a single disk and shows its progress. StartCommand stays disabled
 * until the user types the required phrase exactly. For an install whose safety verdict asks for
 * extra confirmation, the user must also type the disk's friendly name. StartAsync then loads the
 * boot payload and runs DiskOperations on a worker thread. Progress and log messages feed the
 * bound status, percentage and LogLines. Once a run ends, IsFinished stays true, so each instance
 * performs at most one operation.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows;
using System.Windows.Threading;
using Quarovex.App.Services;
using Quarovex.Core;
using Quarovex.Core.Devices;
using Quarovex.Core.Install;
using Quarovex.Core.Layout;
using Quarovex.Core.Safety;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using Quarovex.Disk;

namespace Quarovex.App.ViewModels;

/// <summary>Install or update one disk and show its progress.</summary>
public sealed partial class OperationViewModel : ObservableObject
{
    private readonly DiskInfo _disk;
    private readonly SafetyOptions _options;

    public OperationViewModel(DiskInfo disk, SafetyVerdict verdict, SafetyOptions options,
        bool isUpdate)
    {
        _disk = disk;
        _options = options;
        IsUpdate = isUpdate;
        // Name confirmation applies only to installs; an update never asks for it, whatever the
        // verdict says.
        NeedsNameConfirmation = !isUpdate && verdict.Level == SafetyLevel.NeedsExtraConfirmation;
    }

    public bool IsUpdate { get; }
    public bool IsInstall => !IsUpdate;

    public string Title => IsUpdate ? "Update boot system" : "Install Quarovex";
    public string DeviceName => _disk.FriendlyName;
    public string DeviceLine =>
        $"Disk {_disk.Number}  ·  {Format.Size(_disk.SizeBytes)}  ·  serial {(string.IsNullOrWhiteSpace(_disk.SerialNumber) ? "(not reported)" : _disk.SerialNumber)}";

    public string VolumesLine =>
        _disk.Partitions.Count == 0
            ? "No volumes"
            : string.Join("     ", _disk.Partitions.Select(p =>
                $"{(p.DriveLetter is char letter ? letter + ":" : "(no letter)")}" +
                $" {p.Label} ({Format.Size(p.SizeBytes)})"));

    public string Warning => IsUpdate
        ? "The boot files on this Quarovex drive will be replaced with the version in this app. Your ISO files are not touched."
        : "EVERYTHING on this drive will be permanently erased: all files, all partitions. This cannot be undone.";

    /// <summary>
    /// For example, installing to disk 3 requires typing "ERASE DISK 3", and updating it requires
    /// "UPDATE DISK 3".
    /// </summary>
    public string RequiredPhrase => IsUpdate ? $"UPDATE DISK {_disk.Number}" : $"ERASE DISK {_disk.Number}";
    public string PhrasePrompt => $"To continue, type  {RequiredPhrase}";

    public bool NeedsNameConfirmation { get; }
    public string NamePrompt => $"This drive needs an extra confirmation. Type its name exactly:  {_disk.FriendlyName}";

    public string StartLabel => IsUpdate ? "Update" : "Erase and install";

    public ObservableCollection<string> LogLines { get; } = [];

    /// <summary>
    /// Each keystroke re-evaluates CanStart, so the Start button enables as soon as the typed text
    /// matches.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(StartCommand))]
    private string _typedPhrase = "";

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(StartCommand))]
    private string _typedName = "";

    /// <summary>
    /// IsIdle and CanClose are computed from this flag, so their change notifications are raised
    /// along with it.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(StartCommand))]
    [NotifyPropertyChangedFor(nameof(IsIdle), nameof(CanClose))]
    private bool _isRunning;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(StartCommand))]
    [NotifyPropertyChangedFor(nameof(IsIdle))]
    private bool _isFinished;

    [ObservableProperty]
    private bool _succeeded;

    [ObservableProperty]
    private double _progressPercent;

    [ObservableProperty]
    private string _statusText = "";

    [ObservableProperty]
    private string _resultMessage = "";

    [ObservableProperty]
    private bool _useGpt;

    public bool IsIdle => !IsRunning && !IsFinished;
    public bool CanClose => !IsRunning;

    /// <summary>
    /// Typed text is trimmed and then compared ordinally, so case must match: "erase disk 3" fails,
    /// while " ERASE DISK 3 " passes. After a run, IsFinished keeps this false.
    /// </summary>
    private bool CanStart() =>
        !IsRunning && !IsFinished &&
        string.Equals(TypedPhrase.Trim(), RequiredPhrase, StringComparison.Ordinal) &&
        (!NeedsNameConfirmation || string.Equals(TypedName.Trim(), _disk.FriendlyName, StringComparison.Ordinal));

    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task StartAsync()
    {
        IsRunning = true;
        var verb = IsUpdate ? "update" : "install";
        var watch = Stopwatch.StartNew();

        // Progress<T> captures the UI thread's synchronization context here, so this callback runs
        // on the UI thread even when the disk work reports from the worker. For example, a
        // Fraction of 0.5 shows as 50.
        var progress = new Progress<InstallProgress>(p =>
        {
            ProgressPercent = p.Fraction * 100;
            StatusText = p.Message;
            // Copying ticks constantly — StatusText is enough for that, no log lines.
            if (p.Message.StartsWith("Copying", StringComparison.Ordinal)) return;
            // Log lines carry a time prefix, so EndsWith detects when the newest line already
            // holds the same message. This keeps a message reported twice in a row, or already
            // logged through Log, from appearing twice.
            if (LogLines.Count == 0 || !LogLines[^1].EndsWith(p.Message, StringComparison.Ordinal))
                LogLines.Add($"{DateTime.Now:HH:mm:ss}  {p.Message}");
        });

        try
        {
            Log($"Confirmed by the user: {RequiredPhrase} ({_disk.FriendlyName}, serial {_disk.SerialNumber})");

            // The checkbox value is read on the UI thread before the work starts; only the install
            // path uses it.
            var style = UseGpt ? PartitionStyle.Gpt : PartitionStyle.Mbr;

            // Payload loading and all disk work run on the thread pool. An exception thrown there
            // resurfaces at this await and reaches the catch below.
            var message = await Task.Run(() =>
            {
                var payload = BootPayload.Load(PayloadSource.Directory());
                Log($"Boot files: Quarovex {payload.BootVersion} (GRUB {payload.GrubVersion})");

                if (IsUpdate)
                {
                    var result = DiskOperations.Update(_disk, _options, payload, message => Log(message), progress);
                    return $"The boot system was updated from {result.OldVersion} to {result.NewVersion}. Your ISO files were not touched.";
                }
                else
                {
                    var result = DiskOperations.Install(_disk, _options, style, payload,
                        message => Log(message), progress);
                    // Example result: "Quarovex 1.2 was installed (GPT)." when the table style is
                    // Gpt.
                    return $"Quarovex {result.Info.BootVersion} was installed ({result.Table.Style.ToString().ToUpperInvariant()}). " +
                           $"Copy your ISO files to the drive named QUAROVEX.";
                }

            });

            // The bar is forced to 100 on success, whatever fraction was last reported.
            Succeeded = true;
            ProgressPercent = 100;
            ResultMessage = message;
            Log($"SUCCESS in {watch.Elapsed.TotalSeconds:0.0}s");
        }
        catch (Exception ex) when (
            ex is InstallException or LayoutException or DiskAccessException or IOException
                  or UnauthorizedAccessException or ManagementException)
        {
            Succeeded = false;
            ResultMessage = DriveErrors.Describe(ex, IsUpdate ? DriveActivity.Update : DriveActivity.Install);
            Serilog.Log.Error(ex, "{Verb} of disk {Disk} failed", verb, _disk.Number);
            Log("FAILED: " + ResultMessage);
        }
        finally
        {
            // Runs on both success and failure. Setting IsFinished makes CanStart false for good,
            // so the operation cannot be started twice.
            StatusText = "";
            IsRunning = false;
            IsFinished = true;
        }
    }

    /// <summary>
    /// Can be called from the worker thread. Serilog is written immediately, while the line for
    /// LogLines is queued to the dispatcher without waiting, because that collection is bound on
    /// the UI thread.
    /// </summary>
    private void Log(string message)
    {
        Serilog.Log.Information("[{Verb} disk {Disk}] {Message}", IsUpdate ? "update" : "install", _disk.Number, message);
        Application.Current.Dispatcher.BeginInvoke(() => LogLines.Add($"{DateTime.Now:HH:mm:ss}  {message}"));
    }
}
