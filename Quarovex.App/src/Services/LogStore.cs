namespace Quarovex.App.Services;

using System.Collections.ObjectModel;
using System.Windows.Threading;
using Serilog.Core;
using Serilog.Events;

/// <summary>One log entry, as the live log view shows it.</summary>
/// <param name="Time">When the entry was written (local time).</param>
/// <param name="Level">Short level label: Debug, Info, Warning or Error.</param>
/// <param name="Message">The rendered message.</param>
/// <param name="Exception">Exception details, or <c>null</c>.</param>
public sealed record LogEntry(DateTime Time, string Level, string Message, string? Exception)
{
    /// <summary>The time as the log view shows it.</summary>
    public string TimeText => Time.ToString("HH:mm:ss");
}

/// <summary>Holds recent log entries for the in-app log view.</summary>
/// <remarks>
/// A Serilog sink: it collects entries from the logging pipeline the app already
/// uses and forwards them to the UI thread, since Serilog may call it from
/// background threads.
/// </remarks>
public sealed class LogStore : ILogEventSink
{
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Caps memory and UI cost of the live view; older entries remain only in the log files.
    /// </summary>
    private const int MaxEntries = 2000;

    /// <param name="dispatcher">The UI dispatcher — entries are added on its thread.</param>
    public LogStore(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        Entries = [];
    }

    /// <summary>The log view's items (newest last); trimmed at 2000.</summary>
    public ObservableCollection<LogEntry> Entries { get; }

    // Serilog sink — called for every log event the app emits (maybe another thread).
    public void Emit(LogEvent logEvent)
    {
        // The entry is built on the emitting thread, so BeginInvoke only captures finished
        // immutable data.
        var entry = new LogEntry(
            logEvent.Timestamp.LocalDateTime,
            logEvent.Level switch
            {
                LogEventLevel.Error or LogEventLevel.Fatal => "Error",
                LogEventLevel.Warning => "Warning",
                LogEventLevel.Information => "Info",
                _ => "Debug",
            },
            logEvent.RenderMessage(),
            logEvent.Exception?.ToString());

        // Asynchronous on purpose: a synchronous Invoke from a background thread could deadlock
        // while the UI thread is busy logging.
        _dispatcher.BeginInvoke(() =>
        {
            // ObservableCollection is not thread-safe, so adding and trimming happen only on the
            // dispatcher thread.
            Entries.Add(entry);
            while (Entries.Count > MaxEntries) Entries.RemoveAt(0);
        });
    }
}
