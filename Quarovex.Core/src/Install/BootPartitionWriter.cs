using System.Text;
using System.Text.Json;
using Quarovex.Core.Layout;
using DiscUtils.Fat;

namespace Quarovex.Core.Install;

/// <summary>
/// Creates the FAT16 boot partition and copies the boot files into it.
/// </summary>
public static class BootPartitionWriter
{
    public const string VolumeLabel = "QUAROVEXEFI";
    public const string LayoutInfoPath = "quarovex\\layout.json";

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// Files on the boot partition that the user may have added or changed
    /// themselves (their own theme, a different timeout, ...). They are carried
    /// over when Quarovex is updated.
    /// </summary>
    public static bool IsUserFile(string path, BootPayload payload)
    {
        // Payload keys use '/' with no leading slash, so the path is brought into that form before
        // the lookup; "\quarovex\themes\a.png" becomes "quarovex/themes/a.png".
        string normalized = path.Replace('\\', '/').TrimStart('/');

        // A payload file is never a user file, even under quarovex/themes/, so an update always
        // replaces it with the new version.
        if (payload.BootPartitionFiles.ContainsKey(normalized))
        {
            // part of the boot files themselves
            return false;
        }

        // Only these exact paths and the themes folder are carried over; any other file under
        // quarovex/ is dropped on update.
        return normalized.Equals("quarovex/settings.cfg", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("quarovex/serial", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("quarovex/themes/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads the user files from the boot partition currently on the disk.
    /// </summary>
    public static Dictionary<string, byte[]> ReadUserFiles(IBlockDevice device, LayoutPlan plan,
        BootPayload payload)
    {
        // Case-insensitive keys, because FAT names are case-insensitive and the payload dictionary
        // compares the same way.
        var result = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        using var stream = new PartitionStream(device, plan.Efi, writable: false);
        using var fs = new FatFileSystem(stream);

        // A partition with no quarovex folder simply has no user files, so the result is empty
        // rather than an error.
        if (!fs.DirectoryExists("quarovex"))
        {
            return result;
        }

        long total = 0;
        foreach (string path in fs.GetFiles("quarovex", "*.*", System.IO.SearchOption.AllDirectories))
        {
            if (!IsUserFile(path, payload))
            {
                continue;
            }

            using var file = fs.OpenFile(path, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            // The limit applies to the running total of all carried files, so several small files
            // can exceed it together; the check runs before the file is read into memory.
            total += file.Length;
            if (total > 8L * 1024 * 1024)
            {
                throw new InstallException("The custom files on the boot partition are too large to carry over (more than 8 MB).");
            }

            var data = new byte[file.Length];
            file.ReadExactly(data);
            // Stored in payload form ('/' separators, no leading slash) so Write can convert it
            // back the same way as payload paths.
            result[path.Replace('\\', '/').TrimStart('/')] = data;
        }

        return result;
    }

    public static void Write(IBlockDevice device, LayoutPlan plan, BootPayload payload, LayoutInfo info,
        Action<int, int>? progress = null, IReadOnlyDictionary<string, byte[]>? userFiles = null)
    {
        var partition = plan.Efi;

        // At most three quarters of the partition may hold payload bytes, leaving room for FAT
        // overhead, cluster slack and user files; a 64 MB partition allows 48 MB.
        if (payload.BootPartitionBytes > partition.SizeBytes * 3 / 4)
        {
            throw new InstallException("The boot files do not fit in the boot partition.");
        }

        // The formatter leaves the old tables of a FAT volume that was here before (a used drive,
        // or an update), and a new directory is read with the stale entries left in its cluster,
        // so the new files would be chained through the old ones. The partition is cleared first.
        var zeros = new byte[1024 * 1024];
        for (long cleared = 0; cleared < partition.SizeBytes; cleared += zeros.Length)
            device.Write(partition.OffsetBytes + cleared, zeros.AsSpan(0, (int)Math.Min(zeros.Length, partition.SizeBytes - cleared)));

        using var stream = new PartitionStream(device, partition, writable: true);

        // Starting LBA and sector count are narrowed with checked casts, so a partition beyond int
        // range throws instead of writing a wrong geometry.
        using (var formatted = FatFileSystem.FormatPartition(
            stream, VolumeLabel,
            DiscUtils.Geometry.FromCapacity(device.SizeBytes),
            checked((int)partition.StartLba), checked((int)partition.SectorCount),
            1))
        {
            // hidden sectors = partition start, so the volume keeps its true position
            if (formatted.FatVariant != FatType.Fat16)
            {
                // Later steps read the root directory at a fixed offset, which holds only for
                // FAT16; FAT32 keeps its root directory in a cluster chain.
                throw new InstallException($"Unexpected file system type for the boot partition: {formatted.FatVariant}.");
            }
        }

        // Runs after the formatter is disposed and before the file system is reopened, while the
        // root directory is still empty.
        WriteRootDirectoryLabel(stream, VolumeLabel);

        using var fs = new FatFileSystem(stream);

        // Ordinal order makes the write order and the progress counts the same on every run.
        var files = payload.BootPartitionFiles.OrderBy(f => f.Key, StringComparer.Ordinal).ToList();
        int done = 0;
        foreach (var (path, data) in files)
        {
            WriteFile(fs, path.Replace('/', '\\'), data);
            progress?.Invoke(++done, files.Count);
        }

        // the user's own files are written last, so their settings are what the drive boots with
        foreach (var (path, data) in userFiles ?? new Dictionary<string, byte[]>())
        {
            // Written after the payload files, so a user file with the same path overwrites them.
            WriteFile(fs, path.Replace('/', '\\'), data);
        }

        // Written last, after the user files, so a user file can never replace layout.json.
        WriteFile(fs, LayoutInfoPath, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(info, Json)));
    }

    /// <summary>writes the volume label as the first root directory entry</summary>
    private static void WriteRootDirectoryLabel(PartitionStream stream, string label)
    {
        // Characters above '~' are rejected so the ASCII encoding below cannot replace any of
        // them.
        if (label.Length > 11 || label.Any(c => c > '~'))
        {
            throw new InstallException("The FAT volume label must be at most 11 ASCII characters.");
        }

        var bootSector = new byte[512];
        stream.Position = 0;
        stream.ReadExactly(bootSector);

        ushort bytesPerSector = BitConverter.ToUInt16(bootSector, 11);
        ushort reserved = BitConverter.ToUInt16(bootSector, 14);
        byte numFats = bootSector[16];
        ushort sectorsPerFat = BitConverter.ToUInt16(bootSector, 22);

        if (bytesPerSector != 512 || numFats == 0 || sectorsPerFat == 0)
        {
            throw new InstallException("Unexpected FAT16 boot sector after formatting.");
        }

        // The FAT16 root directory follows the reserved sectors and every FAT copy; with 4
        // reserved, 2 FATs of 200 sectors it starts at (4 + 400) * 512 = 206848.
        long rootDirOffset = (long)(reserved + numFats * sectorsPerFat) * bytesPerSector;

        // only the first entry is needed here
        var entry = new byte[32];
        stream.Position = rootDirOffset;
        stream.ReadExactly(entry);

        // The label must go in an unused slot; a first byte of 0 marks the end of the directory.
        if (entry[0] != 0)
        {
            throw new InstallException("The root directory of the new boot partition is not empty.");
        }

        // Padded with spaces to the fixed 11-byte name field; longer labels were already rejected.
        Encoding.ASCII.GetBytes(label.ToUpperInvariant().PadRight(11)).CopyTo(entry, 0);
        entry[0x0B] = 0x08; // volume label

        var now = DateTime.Now;
        // FAT time keeps seconds in 2-second steps: 14:35:27 gives (14<<11)|(35<<5)|13.
        ushort time = (ushort)((now.Hour << 11) | (now.Minute << 5) | (now.Second / 2));
        // FAT dates count years from 1980, so 2025-03-09 gives (45<<9)|(3<<5)|9.
        ushort date = (ushort)(((now.Year - 1980) << 9) | (now.Month << 5) | now.Day);
        BitConverter.GetBytes(time).CopyTo(entry, 0x16);
        BitConverter.GetBytes(date).CopyTo(entry, 0x18);

        stream.Position = rootDirOffset;
        stream.Write(entry);
    }

    private static void WriteFile(FatFileSystem fs, string path, byte[] data)
    {
        // Creates the parent directory on demand; CreateDirectory is expected to make any missing
        // intermediate directories as well. FAT paths use '\' on every platform.
        string? dir = path[..Math.Max(0, path.LastIndexOf('\\'))];
        if (!string.IsNullOrEmpty(dir) && !fs.DirectoryExists(dir))
        {
            fs.CreateDirectory(dir);
        }

        using var file = fs.OpenFile(path, System.IO.FileMode.Create, System.IO.FileAccess.Write);
        file.Write(data);
    }

    /// <summary>
    /// Reads the boot partition back from the disk and checks that it is intact.
    /// </summary>
    public static LayoutInfo Verify(IBlockDevice device, LayoutPlan plan, BootPayload payload)
    {
        using var stream = new PartitionStream(device, plan.Efi, writable: false);
        using var fs = new FatFileSystem(stream);

        // Only payload files are compared byte for byte; user files are not checked.
        foreach (var (path, data) in payload.BootPartitionFiles)
        {
            string fsPath = path.Replace('/', '\\');
            if (!fs.FileExists(fsPath))
            {
                throw new InstallException($"Verification failed: {path} is missing from the boot partition.");
            }

            using var file = fs.OpenFile(fsPath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            var back = new byte[file.Length];
            file.ReadExactly(back);

            if (!back.AsSpan().SequenceEqual(data))
            {
                throw new InstallException($"Verification failed: {path} on the boot partition does not match.");
            }
        }

        // layout.json must exist; without it the drive cannot be recognised or matched to its disk
        // later.
        return ReadLayoutInfo(fs)
            ?? throw new InstallException("Verification failed: layout.json is missing from the boot partition.");
    }

    /// <summary>
    /// Reads layout.json from a boot partition, or null if there is none.
    /// Works on a partition at any offset.
    /// </summary>
    public static LayoutInfo? ReadLayoutInfo(IBlockDevice device, long partitionOffset, long partitionSize)
    {
        // Any failure to read a FAT volume or its JSON counts as "no Quarovex boot partition", so
        // callers can probe unknown partitions.
        try
        {
            using var stream = new PartitionStream(device, partitionOffset, partitionSize, writable: false);
            using var fs = new FatFileSystem(stream);
            return ReadLayoutInfo(fs);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException
            or ArgumentException or JsonException or NotSupportedException)
        {
            return null; // no boot partition / not our FAT volume
        }
    }

    private static LayoutInfo? ReadLayoutInfo(FatFileSystem fs)
    {
        if (!fs.FileExists(LayoutInfoPath))
        {
            return null;
        }

        using var file = fs.OpenFile(LayoutInfoPath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
        return JsonSerializer.Deserialize<LayoutInfo>(file, Json);
    }
}
