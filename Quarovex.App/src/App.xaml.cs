/*
 * Starts the WPF application: reads command-line switches, sends Serilog output both to daily
 * rolling files under the shared application-data folder and to the in-memory LogStore sink, then
 * builds the main view model. With --export-diagnostics and a path, no window is shown. Instead it
 * refreshes devices, runs the diagnostics export and shuts down with exit code 0 on success or 1
 * on failure. Otherwise it shows MainWindow and starts a device refresh without awaiting it.
 * Dispatcher exceptions are logged and reported, and logs are flushed on exit.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Quarovex.App.Services;
using Quarovex.App.ViewModels;
using Quarovex.Disk;
using Serilog;
using Serilog.Events;

namespace Quarovex.App;

public partial class App : Application
{
    public static string LogDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Quarovex", "logs");

    /// <summary>Dev switch: allow virtual/fake disks so the UI is reviewable without a VM.
    /// Never set in a production run.</summary>
    public static bool DevAllowVirtualDisks { get; private set; }
    public static new App Current => (App)Application.Current;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        DevAllowVirtualDisks = e.Args.Contains("--dev-allow-virtual");
        if (e.Args.Contains("--software-render"))
            System.Windows.Media.RenderOptions.ProcessRenderMode =
                System.Windows.Interop.RenderMode.SoftwareOnly;

        var logStore = new LogStore(Dispatcher);
        // The Debug minimum applies to the whole logger, so the LogStore sink still receives only
        // Debug and above despite its Verbose restriction. Daily rolling with 14 retained files
        // keeps about two weeks of logs.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.File(Path.Combine(LogDirectory, "quarovex-.log"),
                rollingInterval: RollingInterval.Day,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                retainedFileCountLimit: 14,
                fileSizeLimitBytes: 1024L * 1024 * 1024)         // hard 1 GB safety net
            .WriteTo.Sink(logStore, restrictedToMinimumLevel: LogEventLevel.Verbose)
            .CreateLogger();

        DispatcherUnhandledException += OnUnhandledException;
        Log.Information("Quarovex {Version} started (elevated: {Elevated})",
            typeof(App).Assembly.GetName().Version?.ToString(3), Environment.IsPrivilegedProcess);

        // Dev/review hooks: show a chosen library as active; --export-diagnostics writes a bundle + exits.
        int devIdx = Array.IndexOf(e.Args, "--dev-library");
        // A switch given as the last argument has no value and yields null. For example, args
        // ["--dev-library"] give index 0, and 0 + 1 < 1 is false.
        string? devLibrary = devIdx >= 0 && devIdx + 1 < e.Args.Length ? e.Args[devIdx + 1] : null;
        int exportIdx = Array.IndexOf(e.Args, "--export-diagnostics");
        string? exportPath = exportIdx >= 0 && exportIdx + 1 < e.Args.Length ? e.Args[exportIdx + 1] : null;

        var settings = AppSettings.Load(AppSettings.DefaultPath);
        var main = new MainViewModel(new WindowsDiskEnumerator(), logStore, settings, devLibrary);
        if (exportPath is not null)
        {
            // Returning before any window is created keeps the process alive until
            // ExportAndExitAsync calls Shutdown.
            _ = ExportAndExitAsync(main, exportPath);
            return;
        }

        MainWindow = new MainWindow { DataContext = main };
        MainWindow.Show();
        _ = main.Devices.RefreshAsync();
    }

    private async Task ExportAndExitAsync(MainViewModel main, string zipPath)
    {
        await main.Devices.RefreshAsync();
        Shutdown(main.Logs.ExportDiagnosticsTo(zipPath) ? 0 : 1);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Log.Information("Quarovex exited");
        Log.CloseAndFlush();
        base.OnExit(e);
    }

    private void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error(e.Exception, "Unhandled error");
        MessageBox.Show($"{e.Exception.Message}\n\nDetails were written to the log.",
            "Quarovex - unexpected error", MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking the exception handled keeps the application running after the dialog instead of
        // terminating.
        e.Handled = true;
    }
}
