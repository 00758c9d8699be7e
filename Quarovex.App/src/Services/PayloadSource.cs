namespace Quarovex.App.Services;

using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Quarovex.Core.Install;

/// <summary>Where the payload (the boot files) comes from.</summary>
/// <remarks>
/// A published app is a single exe: the boot files travel as an embedded
/// zip resource (<c>payload.zip</c>) instead. On first use it is unpacked
/// once into a per-user folder keyed by a hash of the payload — new builds
/// with a different payload get a new folder instead of overwriting one in
/// use. When the resource is absent (a development build) the directory is
/// found by <see cref="BootPayload.FindDirectory"/>.
/// </remarks>
public static class PayloadSource
{
    private const string ResourceName = "payload.zip";
    private static readonly object Gate = new();
    private static string? _directory;

    /// <summary>Folder with the actual payload files — manifest.json at its root.</summary>
    public static string Directory()
    {
        // The lock makes concurrent first callers in this process unpack only once.
        lock (Gate)
        {
            // A failure throws and leaves _directory null, so the next call retries.
            return _directory ??= Resolve();
        }
    }

    /// <summary>The bootVersion from the payload manifest.</summary>
    public static string Version()
    {
        using var manifest = JsonDocument.Parse(
            File.ReadAllText(Path.Combine(Directory(), "manifest.json")));
        // A missing bootVersion throws KeyNotFoundException; a JSON null yields "?".
        return manifest.RootElement.GetProperty("bootVersion").GetString() ?? "?";
    }

    private static string Resolve()
    {
        using var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
        if (resource is null)
            return BootPayload.FindDirectory();

        var bytes = ReadAll(resource);
        // The first 12 hex characters (48 bits) of SHA-256 name the folder, e.g.
        // payload-3fa9c0e1b27d.
        var key = Convert.ToHexString(SHA256.HashData(bytes))[..12].ToLowerInvariant();
        var cache = Path.Combine(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quarovex"),
            $"payload-{key}");

        // manifest.json is the completion marker: the final Move only publishes fully extracted
        // folders.
        if (File.Exists(Path.Combine(cache, "manifest.json")))
            return cache; // already unpacked on an earlier run

        // Staging folder per process id: no cross-process locking needed — concurrent runs
        // never share a staging folder, and the final move fails safely instead
        // of ever overwriting a folder another run is already using.
        var staging = $"{cache}.tmp-{Environment.ProcessId}";
        try
        {
            // Leftover staging from a crashed run with the same reused process id is cleared
            // first.
            if (System.IO.Directory.Exists(staging))
                System.IO.Directory.Delete(staging, recursive: true);
            // ReadAll consumed the stream; it must be rewound before it is read as a zip.
            resource.Position = 0;
            using (var zip = new ZipArchive(resource, ZipArchiveMode.Read))
                zip.ExtractToDirectory(staging);
            try
            {
                System.IO.Directory.Move(staging, cache);
            }
            catch (IOException) when (File.Exists(Path.Combine(cache, "manifest.json")))
            {
                // Another process won the race and published the same key in the meantime.
                System.IO.Directory.Delete(staging, recursive: true);
            }
            return cache;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // The three expected failures become an InstallException carrying the message; other
            // exceptions propagate unchanged.
            throw new InstallException("The boot files inside Quarovex could not be unpacked: " + ex.Message);
        }
    }

    private static byte[] ReadAll(Stream stream)
    {
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    /// <summary>
    /// Extracts the bundled legal texts and patches to a per-user folder and
    /// returns that folder. Files of the same name are overwritten; texts that
    /// are not embedded (a development build) are skipped.
    /// </summary>
    public static string ExtractLegalFiles()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Quarovex", "legal");
        System.IO.Directory.CreateDirectory(dir);
        var assembly = Assembly.GetExecutingAssembly();
        foreach (var name in new[]
                 {
                     "LICENSE.txt", "THIRD-PARTY-NOTICES.txt", "COPYING-GPL-3.0.txt", "COPYING-Apache-2.0.txt", "DOTNET-THIRD-PARTY-NOTICES.txt",
                     "quarovex-loadfile2.patch", "quarovex-allow-fonts-secureboot.patch", "efifs-NOTICE.txt",
                 })
        {
            using var source = assembly.GetManifestResourceStream(name);
            // Only embedded names are written; files from an earlier run stay untouched.
            if (source is null) continue; // a dev build without the embedded texts
            using var target = File.Create(Path.Combine(dir, name));
            source.CopyTo(target);
        }
        return dir;
    }
}
