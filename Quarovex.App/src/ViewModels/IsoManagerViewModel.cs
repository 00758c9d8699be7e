/*
 * Backs the ISO manager screen. It builds the list of drives that hold a library from the device
 * view model, lists the ISO files of the selected library, and then fills in each row's type and
 * boot support on a background thread after the list is shown. Changing the selection runs
 * Refresh, which cancels any classification pass still running and starts a new one. Adding files
 * copies them one at a time under a single cancellation source, and IsCopying switches the add,
 * remove and cancel commands while that runs. Adding and removing both end in Refresh, so the list
 * matches the drive again.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using Quarovex.App.Services;
using Quarovex.Core;
using Quarovex.Core.Iso;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IOPath = System.IO.Path;
using Serilog;
using Microsoft.Win32;

namespace Quarovex.App.ViewModels;

/// <summary>A place that can hold a Quarovex library.</summary>
public sealed record LibraryItem(string Name, string RootPath)
{
    /// <summary>
    /// Returning Name makes a list control that displays items through ToString show the friendly
    /// name instead of the record text.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>One ISO on the ISO manager screen.</summary>
public sealed partial class IsoRow : ObservableObject
{
    public IsoRow(IsoFile file)
    {
        File = file;
        // Rows start as "Checking…" with empty support text until ClassifyAsync sets Type and
        // Support through the generated properties, which notifies the view.
        _type = "Checking…";
        _support = "";
    }

    public IsoFile File { get; }

    public string Name => File.RelativePath;
    public string Size => Format.Size(File.SizeBytes);
    public string Modified => File.ModifiedLocal.ToString("yyyy-MM-dd HH:mm");
    /// <summary>
    /// A file with no name warning shows an empty note.
    /// </summary>
    public string Note => File.NameWarning ?? "";

    [ObservableProperty] private string _type;
    [ObservableProperty] private string _support;
}

public sealed partial class IsoManagerViewModel : ObservableObject
{
    private readonly DevicesViewModel _devices;
    /// <summary>
    /// Set only while AddFilesAsync runs and null otherwise, so CancelCopy does nothing outside a
    /// copy.
    /// </summary>
    private CancellationTokenSource? _copyCancellation;
    private CancellationTokenSource? _classifyCancellation;

    public IsoManagerViewModel(DevicesViewModel devices, AppSettings settings, string? devLibrary)
    {
        _settings = settings;
        _devices = devices;
        _devLibrary = devLibrary;
        // Each device refresh rebuilds the list, and this first call fills it before the screen is
        // used.
        devices.Refreshed += (_, _) => RebuildLibraries();
        RebuildLibraries();
    }

    private readonly AppSettings _settings;
    private readonly string? _devLibrary;

    public ObservableCollection<LibraryItem> Libraries { get; } = [];

    /// <summary>
    /// The generated setter also raises HasLibrary and HasNoLibrary, re-queries the add and refresh
    /// commands, and calls OnSelectedLibraryChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLibrary), nameof(HasNoLibrary))]
    [NotifyCanExecuteChangedFor(nameof(AddIsoCommand), nameof(RefreshCommand))]
    private LibraryItem? _selectedLibrary;

    public bool HasLibrary => SelectedLibrary is not null;
    public bool HasNoLibrary => SelectedLibrary is null;

    public ObservableCollection<IsoRow> Isos { get; } = [];

    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(RemoveIsoCommand))]
    private IsoRow? _selectedIso;

    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(AddIsoCommand), nameof(RemoveIsoCommand), nameof(CancelCopyCommand))]
    private bool _isCopying;

    [ObservableProperty] private double _progressPercent;
    [ObservableProperty] private string _progressText = "";
    [ObservableProperty] private string _summary = "";

    private void RebuildLibraries()
    {
        // The root path is kept so the same library can stay selected after a rebuild, even though
        // the items are new objects.
        var previous = SelectedLibrary?.RootPath;
        var items = new List<LibraryItem>();

        // A disk counts only when it has a partition labelled QUAROVEX (any case) that has a drive
        // letter; a disk without one adds no entry.
        foreach (var disk in _devices.AllItems.Where(i => i.Disk.LooksLikeQuarovex))
        {
            var partition = disk.Disk.Partitions.FirstOrDefault(p =>
                string.Equals(p.Label, "QUAROVEX", StringComparison.OrdinalIgnoreCase) && p.DriveLetter is not null);
            if (partition is not null)
                items.Add(new LibraryItem($"{disk.Disk.FriendlyName} ({partition.DriveLetter}:)", $@"{partition.DriveLetter}:\"));
        }

        if (_devLibrary is not null && Directory.Exists(_devLibrary))
            items.Add(new LibraryItem("[developer test folder] " + _devLibrary, _devLibrary));

        // The device list often re-reads to an identical result; skipping that
        // rebuild keeps the user's selection and any running refresh untouched.
        if (items.SequenceEqual(Libraries))
            return;

        // Reached only when some Name or RootPath changed or the count differs, because records
        // compare by value in SequenceEqual.
        Libraries.Clear();
        foreach (var item in items)
            Libraries.Add(item);

        // The previous root is kept if it is still present, otherwise the first entry, otherwise
        // null. If the result equals the current selection by value, the setter raises no change
        // and Refresh does not run.
        SelectedLibrary = Libraries.FirstOrDefault(l => l.RootPath == previous) ?? Libraries.FirstOrDefault();
    }

    /// <summary>
    /// Every selection change, including to null, reloads the list; a null selection only clears
    /// it.
    /// </summary>
    partial void OnSelectedLibraryChanged(LibraryItem? value) => Refresh();

    private bool CanUseLibrary() => SelectedLibrary is not null && !IsCopying;

    /// <summary>
    /// The HasLibrary gate applies only to the bound command; internal callers reach Refresh
    /// directly.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasLibrary))]
    private void Refresh()
    {
        // Stops the earlier pass from writing into rows that are about to be dropped. The pass
        // checks its token only between files, so a file already being classified still finishes.
        _classifyCancellation?.Cancel();
        Isos.Clear();
        if (SelectedLibrary is null)
        {
            Summary = "";
            return;
        }

        try
        {
            var library = new IsoLibrary(SelectedLibrary.RootPath);
            var files = library.List();
            foreach (var file in files)
                Isos.Add(new IsoRow(file));

            // The used size sums the listed files, and the free space comes from the library root.
            Summary = $"{files.Count} ISO file(s), {Format.Size(files.Sum(f => f.SizeBytes))} used  ·  {Format.Size(library.FreeBytes)} free";
            Log.Information("ISO list: {Count} file(s) in {Root}", files.Count, library.RootPath);

            // Not awaited, so Refresh returns at once. The copy from ToList keeps the pass
            // iterating its own rows after a later Isos.Clear.
            _ = ClassifyAsync(Isos.ToList());
        }
        catch (Exception ex) when (ex is IsoLibraryException or IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "Could not list ISO files in {Root}", SelectedLibrary.RootPath);
            // On failure, the summary carries the error text from DriveErrors instead of the
            // counts.
            Summary = "Could not read the drive: " + Core.Safety.DriveErrors.Describe(ex, Core.Safety.DriveActivity.Other);
        }
    }

    private async Task ClassifyAsync(List<IsoRow> rows)
    {
        // The field lets the next Refresh cancel this pass, while the local copy keeps checking
        // this pass's own source after the field is replaced.
        var cts = _classifyCancellation = new CancellationTokenSource();
        foreach (var row in rows)
        {
            if (cts.IsCancellationRequested) return;
            // Each file is classified on the thread pool. Because the await resumes on the calling
            // UI context, the row properties are set on the UI thread.
            var classification = await Task.Run(() => IsoClassifier.Classify(row.File.FullPath));
            row.Type = classification.DisplayName;
            row.Support = classification.SupportText;
            Log.Debug("ISO {Name}: {Kind}, boot support {Support}", row.Name, classification.Kind, classification.Support);
        }
    }

    [RelayCommand(CanExecute = nameof(CanUseLibrary))]
    private async Task AddIsoAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Add ISO files to the Quarovex drive",
            Filter = "ISO images (*.iso)|*.iso",
            Multiselect = true,
            CheckFileExists = true,
        };
        // ShowDialog returns null or false when the user closes the dialog without choosing.
        if (dialog.ShowDialog() != true) return;
        await AddFilesAsync(dialog.FileNames);
    }

    /// <summary>Copies the given files onto the selected library and, if set, verifies them.</summary>
    public async Task AddFilesAsync(IReadOnlyList<string> files)
    {
        // A call while a copy runs, or with no library selected, does nothing.
        if (SelectedLibrary is null || IsCopying) return;

        var library = new IsoLibrary(SelectedLibrary.RootPath);
        // One source serves the whole batch, so a cancel stops the current file and skips the
        // rest.
        _copyCancellation = new CancellationTokenSource();
        IsCopying = true;
        var failures = new List<string>();
        try
        {
            for (var i = 0; i < files.Count; i++)
            {
                var source = files[i];
                var name = IOPath.GetFileName(source);
                // For example, the third of five files gets "(3 of 5) ", and a single file gets no
                // prefix.
                var prefix = files.Count > 1 ? $"({i + 1} of {files.Count}) " : "";
                var watch = System.Diagnostics.Stopwatch.StartNew();

                // Progress created here posts its callbacks back to this context, so the bound
                // properties change on the UI thread.
                var progress = new Progress<CopyProgress>(p =>
                {
                    ProgressPercent = p.Fraction * 100;
                    // The rate appears only while copying and after the first second; 300 MB done
                    // after 2 seconds shows 150 MB per second.
                    var rate = p.Phase == CopyPhase.Copying && watch.Elapsed.TotalSeconds > 1
                        ? "  ·  " + Format.Size((long)(p.BytesDone / watch.Elapsed.TotalSeconds)) + "/s"
                        : "";
                    ProgressText = $"{prefix}{(p.Phase == CopyPhase.Copying ? "Copying" : "Verifying")} {name}  ·  {Format.Size(p.BytesDone)} of {Format.Size(p.BytesTotal)}{rate}";
                });

                try
                {
                    Log.Information("Adding ISO {File} to {Root}", source, library.RootPath);
                    var verify = _settings.VerifyAfterCopy;
                    await library.AddAsync(source, progress, verify, _copyCancellation.Token);
                    Log.Information("Added {Name} in {Seconds:0.0}s (verified: {Verified})", name, watch.Elapsed.TotalSeconds, verify);
                }
                catch (OperationCanceledException)
                {
                    Log.Information("Copy of {Name} was cancelled; partial file removed", name);
                    // The remaining files are not tried, but failures collected before the cancel
                    // are still reported.
                    break;
                }
                catch (Exception ex) when (ex is IsoLibraryException or IOException or UnauthorizedAccessException)
                {
                    Log.Error(ex, "Could not add {Name}", name);
                    // Other failures are recorded, and the loop goes on with the next file.
                    failures.Add(name + ": " + Core.Safety.DriveErrors.Describe(ex, Core.Safety.DriveActivity.CopyIso));
                    // The drive is gone — nothing further can succeed.
                    if (Core.Safety.DriveErrors.LooksRemoved(ex)) break;
                }
            }
        }
        finally
        {
            // Runs on success, cancel or any exception. An exception of an uncaught type still
            // propagates after this block, and the failure message is then skipped.
            IsCopying = false;
            ProgressPercent = 0;
            ProgressText = "";
            _copyCancellation.Dispose();
            _copyCancellation = null;
            Refresh();
        }

        // One warning lists every failed file, separated by blank lines.
        if (failures.Count > 0)
            MessageBox.Show(string.Join("\n\n", failures), "Quarovex – some files were not added", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    [RelayCommand(CanExecute = nameof(IsCopying))]
    private void CancelCopy() => _copyCancellation?.Cancel();

    private bool CanRemove() => SelectedIso is not null && !IsCopying;

    [RelayCommand(CanExecute = nameof(CanRemove))]
    private void RemoveIso()
    {
        if (SelectedLibrary is null || SelectedIso is null) return;
        var file = SelectedIso.File;
        // No is the default button, so pressing Enter does not delete the file.
        var result = MessageBox.Show(
            $"Permanently delete this ISO from the drive?\n\n{file.RelativePath}\n{Format.Size(file.SizeBytes)}\n\nThis cannot be undone.",
            "Quarovex – remove ISO", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (result != MessageBoxResult.Yes) return;

        try
        {
            new IsoLibrary(SelectedLibrary.RootPath).Remove(file);
            Log.Information("Removed ISO {Path}", file.FullPath);
        }
        catch (Exception ex) when (ex is IsoLibraryException or IOException or UnauthorizedAccessException)
        {
            Log.Error(ex, "Could not remove {Path}", file.FullPath);
            MessageBox.Show(Core.Safety.DriveErrors.Describe(ex, Core.Safety.DriveActivity.Other), "Quarovex – could not remove the ISO",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        // The list is reloaded whether the removal succeeded or failed.
        Refresh();
    }
}
