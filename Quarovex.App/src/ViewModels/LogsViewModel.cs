namespace Quarovex.App.ViewModels;

using System.Collections.ObjectModel;
using Serilog;
using System.Diagnostics;
using System.IO;
using Quarovex.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

/// <summary>The log view: the live log and diagnostics for bug reports.</summary>
public sealed partial class LogsViewModel : ObservableObject
{
    /// <summary>
    /// Kept, not copied: Entries returns the store's own collection, so the view sees every entry
    /// the sink adds.
    /// </summary>
    private LogStore _store;
    private DevicesViewModel _devices;

    /// <param name="store">Where the log entries live (the app global instance).</param>
    /// <param name="devices">Available disks — they are included in the report.</param>
    public LogsViewModel(LogStore store, DevicesViewModel devices)
    {
        _store = store;
        _devices = devices;
    }

    /// <summary>The log history (a view of the store; the sink fills it).</summary>
    public ObservableCollection<LogEntry> Entries => _store.Entries;

    /// <summary>The log folder, for opening it in Explorer.</summary>
    public string LogDirectory => App.LogDirectory;

    /// <summary>Saves a zip with system details, the disk report and current logs.</summary>
    [RelayCommand]
    private void ExportDiagnostics()
    {
        var dialog = new SaveFileDialog
        {
            Title = "Export diagnostics",
            Filter = "Zip archive (*.zip)|*.zip",
            FileName = $"quarovex-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.zip",
        };
        // ShowDialog returns null or false on cancel; only an explicit true proceeds.
        if (dialog.ShowDialog() != true) return;

        ExportDiagnosticsTo(dialog.FileName);
    }

    /// <summary>Writes the diagnostics zip to a path the caller chose; on failure it
    /// shows a message box and returns <c>false</c>.</summary>
    public bool ExportDiagnosticsTo(string zipPath)
    {
        // Only I/O and access errors are caught; anything else, such as a failing disk report,
        // propagates to the caller.
        try
        {
            DiagnosticsExporter.Export(zipPath, App.LogDirectory, _devices.AllDisks, _devices.CurrentOptions);
            Log.Information("Diagnostics exported to {Path}", zipPath);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Error(ex, "Diagnostics export failed");
            // The message box blocks, so this method must run on the UI thread.
            System.Windows.MessageBox.Show(ex.Message, "Quarovex – export failed",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>Opens the log folder in Explorer.</summary>
    [RelayCommand]
    private void OpenLogFolder()
    {
        try
        {
            // The folder is quoted so a path with spaces reaches Explorer as one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{App.LogDirectory}\"")
            { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Opening Explorer is a convenience; any failure is logged and swallowed.
            Log.Warning(ex, "Could not open the log folder");
        }
    }
}
