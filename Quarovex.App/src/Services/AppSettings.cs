namespace Quarovex.App.Services;

using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;

/// <summary>The little the app itself remembers between runs: a couple of switches.</summary>
/// <remarks>
/// Nothing about disks lives here -- which disks are available, and which one is
/// chosen, comes from Windows each time. Reading or writing the file never fails
/// the app: a missing or broken file simply means default switches.
/// </remarks>
public sealed partial class AppSettings : ObservableObject
{
    private string? _path;

    /// <summary>
    /// Unlocks USB disks that Windows reports as "fixed" as targets. Some card
    /// readers present the card that way. Off by default.
    /// </summary>
    [ObservableProperty] private bool _allowFixedUsbDisks;

    /// <summary>Also offer fixed internal disks (NVMe and the like) as targets.
    /// Off by default.</summary>
    [ObservableProperty] private bool _showInternalDisks;

    /// <summary>Check the copy against the originals when a job finishes.
    /// Default on.</summary>
    [ObservableProperty] private bool _verifyAfterCopy = true;

    /// <summary>Loads the settings from <paramref name="path"/> (all defaults when
    /// the file does not exist or cannot be read) and keeps writing them back on
    /// every change.</summary>
    /// <param name="path">Settings file path — use <see cref="DefaultPath"/> in the app.</param>
    public static AppSettings Load(string path)
    {
        var settings = new AppSettings();
        try
        {
            // A missing file is not an error: the field initialisers already hold the defaults.
            if (File.Exists(path))
            {
                // Absent JSON properties take the record's parameter defaults, so an older file
                // lacking VerifyAfterCopy still reads it as true.
                var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(path));
                // A file holding the JSON literal null deserialises to null; that too means
                // defaults.
                if (data is not null)
                {
                    settings.AllowFixedUsbDisks = data.AllowFixedUsbDisks;
                    settings.ShowInternalDisks = data.ShowInternalDisks;
                    settings.VerifyAfterCopy = data.VerifyAfterCopy;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // A broken settings file must never block the app; start fresh.
            Serilog.Log.Warning(ex, "Could not read {Path}; using default settings", path);
        }

        // Write changes back only once loading has finished (path set last),
        // so ordinary start-up never causes a save.
        settings._path = path;
        // Any property change saves all three switches at once; the file is rewritten whole each
        // time.
        settings.PropertyChanged += (_, e) => settings.Save(e.PropertyName);
        return settings;
    }

    /// <summary>Writes all switches to the settings file; I/O errors are only logged.</summary>
    private void Save(string? changed)
    {
        // Guards against saves while Load is still copying values in, before the path is set.
        if (_path is null) return;
        try
        {
            // GetDirectoryName is non-null here because the path always includes a folder, as
            // DefaultPath does.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path,
                JsonSerializer.Serialize(new Data(AllowFixedUsbDisks, ShowInternalDisks, VerifyAfterCopy), JsonOptions));
            // Logged after the write, so a failed write logs only the warning below.
            Serilog.Log.Information("Setting changed: {Name}", changed);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Serilog.Log.Warning(ex, "Could not save settings to {Path}", _path);
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// The defaults mirror the field initialisers above; change both together.
    /// </summary>
    private sealed record Data(bool AllowFixedUsbDisks = false, bool ShowInternalDisks = false, bool VerifyAfterCopy = true);

    /// <summary>The settings file in the per-user application data folder.</summary>
    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Quarovex", "settings.json");
}
