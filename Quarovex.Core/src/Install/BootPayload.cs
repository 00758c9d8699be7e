using System.Security.Cryptography;
using System.Text.Json;
using Quarovex.Core.Layout;

namespace Quarovex.Core.Install;

/// <summary>
/// The things that are installed: the prebuilt GRUB images, the boot-partition file
/// tree, and their versions.
/// </summary>
/// <remarks>
/// Produced by <c>boot/build/build-boot-files.sh</c>.
/// </remarks>
public sealed class BootPayload
{
    public required string BootVersion { get; init; }
    public required string GrubVersion { get; init; }

    /// <summary>first sector of GRUB, exactly 512 bytes</summary>
    public required byte[] BootImage { get; init; }

    /// <summary>the rest of GRUB; loaded from LBA 1 by boot.img</summary>
    public required byte[] CoreImage { get; init; }

    /// <summary>
    /// Paths are relative to the boot partition's root, using '/', e.g.
    /// <c>EFI/BOOT/BOOTX64.EFI</c>, <c>grub/grub.cfg</c>, <c>quarovex/settings.cfg</c>.
    /// Keys are case-insensitive and unique.
    /// </summary>
    public required IReadOnlyDictionary<string, byte[]> BootPartitionFiles { get; init; }

    /// <summary>Total payload bytes that will be written to the boot partition.</summary>
    public long BootPartitionBytes => BootPartitionFiles.Values.Sum(f => f.LongLength);

    /// <summary>
    /// Finds the payload directory: next to the executable (deployed build), or in the
    /// repository's <c>boot/dist</c> during development.
    /// </summary>
    public static string FindDirectory()
    {
        // The deployed folder is preferred over any repository copy.
        string deployed = Path.Combine(AppContext.BaseDirectory, "payload");
        if (File.Exists(Path.Combine(deployed, "manifest.json")))
        {
            return deployed;
        }

        // Walks up from the executable folder toward the file-system root until a boot/dist with a
        // manifest turns up.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            string candidate = Path.Combine(dir.FullName, "boot", "dist");
            if (File.Exists(Path.Combine(candidate, "manifest.json")))
            {
                return candidate;
            }
        }

        throw new InstallException("The Quarovex boot files are missing from this installation (payload folder not found).");
    }

    public static BootPayload Load(string directory)
    {
        string manifestPath = Path.Combine(directory, "manifest.json");
        if (!File.Exists(manifestPath))
        {
            throw new InstallException($"Boot files not found in \"{directory}\" (manifest.json is missing). Build them with boot/build/build-boot-files.sh.");
        }

        using var doc = JsonDocument.Parse(File.ReadAllText(manifestPath));
        var root = doc.RootElement;

        // Only layout version 1 is accepted; the partition layout code depends on it.
        int layout = root.GetProperty("layoutVersion").GetInt32();
        if (layout != LayoutPlan.LayoutVersion)
        {
            throw new InstallException("The boot files were built for a different disk layout version.");
        }

        byte[]? bootImage = null;
        byte[]? coreImage = null;
        var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        foreach (var entry in root.GetProperty("files").EnumerateObject())
        {
            string path = entry.Name;
            // Rejects paths that could escape the payload directory.
            if (path.Contains("..") || Path.IsPathRooted(path))
            {
                throw new InstallException($"Invalid path in the boot file manifest: {path}");
            }

            string full = Path.Combine(directory, path.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(full))
            {
                throw new InstallException($"Boot file is missing: {path}");
            }

            byte[] data = File.ReadAllBytes(full);

            // verify against the build-time checksum
            if (data.Length != entry.Value.GetProperty("size").GetInt64()
                || !Convert.ToHexString(SHA256.HashData(data))
                    .Equals(entry.Value.GetProperty("sha256").GetString(), StringComparison.OrdinalIgnoreCase))
            {
                throw new InstallException($"Boot file is damaged (checksum mismatch): {path}");
            }

            // Exact, case-sensitive names; manifest entries matching none of these three forms are
            // ignored.
            if (path == "boot.img")
            {
                bootImage = data;
            }
            else if (path == "core.img")
            {
                coreImage = data;
            }
            else if (path.StartsWith("esp/", StringComparison.Ordinal))
            {
                // The "esp/" prefix is removed, so "esp/grub/grub.cfg" becomes the partition path
                // "grub/grub.cfg".
                files[path[4..]] = data;
            }
        }

        if (bootImage is null || coreImage is null)
        {
            throw new InstallException("The boot files are incomplete (boot.img or core.img is missing).");
        }

        // Both the UEFI loader and the GRUB menu are needed for the drive to boot.
        if (!files.ContainsKey("EFI/BOOT/BOOTX64.EFI") || !files.ContainsKey("grub/grub.cfg"))
        {
            throw new InstallException("The boot files are incomplete (UEFI loader or menu configuration is missing).");
        }

        return new BootPayload
        {
            BootVersion = root.GetProperty("bootVersion").GetString() ?? "?",
            GrubVersion = root.GetProperty("grub").GetString() ?? "?",
            BootImage = bootImage,
            CoreImage = coreImage,
            BootPartitionFiles = files,
        };
    }
}
