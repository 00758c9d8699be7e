namespace Quarovex.App.Services;

using System.IO;
using System.IO.Compression;
using System.Text;
using Quarovex.Core.Devices;
using Quarovex.Core.Safety;

/// <summary>Bundles what a bug report needs — log files, a disk report, version info —
/// into one zip.</summary>
public static class DiagnosticsExporter
{
    /// <param name="zipPath">Where to write the zip (overwritten).</param>
    /// <param name="logDirectory">Folder with the app's log files.</param>
    /// <param name="disks">The disks to describe (devices.txt).</param>
    /// <param name="options">The safety options in use.</param>
    public static void Export(string zipPath, string logDirectory, IEnumerable<DiskInfo> disks, SafetyOptions options)
    {
        // ZipArchiveMode.Create needs a fresh file, so an existing one is removed first.
        if (File.Exists(zipPath)) File.Delete(zipPath);

        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);

        var system = new StringBuilder()
            .AppendLine($"Quarovex {typeof(DiagnosticsExporter).Assembly.GetName().Version?.ToString(3)}")
            .AppendLine($"Exported: {DateTime.Now:yyyy-MM-dd HH:mm:ss}")
            .AppendLine($"Windows: {System.Runtime.InteropServices.RuntimeInformation.OSDescription} " +
                        $"({System.Runtime.InteropServices.RuntimeInformation.OSArchitecture})")
            .AppendLine($".NET: {System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription}")
            .AppendLine($"Elevated: {Environment.IsPrivilegedProcess}")
            .AppendLine($"Settings: AllowFixedUsbDisks={options.AllowFixedUsbDisks}")
            .ToString();
        // Entries are written in order and closed before the next starts; Create mode allows only
        // one open entry at a time.
        WriteText(zip, "system.txt", system);

        // The disk report uses the same options as the app, so devices.txt shows each disk's
        // verdict as the user saw it.
        WriteText(zip, "devices.txt", DiskReport.Create(disks, options));

        // The log files may be open for writing right now — copy them with read sharing.
        if (!Directory.Exists(logDirectory)) return;
        // Only top-level *.log files are included; subfolders and other extensions are left out.
        foreach (var file in Directory.GetFiles(logDirectory, "*.log"))
        {
            // FileShare.ReadWrite lets this open files the logger still holds for writing, and
            // Delete tolerates rolling.
            using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Entries go under logs/ to keep them apart from system.txt and devices.txt.
            using var target = zip.CreateEntry("logs/" + Path.GetFileName(file), CompressionLevel.Optimal).Open();
            source.CopyTo(target);
        }
    }

    /// <summary>Adds a UTF-8 text file entry.</summary>
    private static void WriteText(ZipArchive zip, string name, string text)
    {
        // Disposing the writer flushes the text and closes the entry stream, which the zip needs
        // before the next entry.
        using var writer = new StreamWriter(zip.CreateEntry(name).Open(), Encoding.UTF8);
        writer.Write(text);
    }
}
