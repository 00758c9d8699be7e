/*
 * Builds a list of physical disks, each with partitions, bus, style, removable, page-file,
 * system-drive and encryption details, by joining several WMI queries. GetDisks first runs the
 * side queries: removable media by disk index, page-file letters and encrypted letters. It then
 * reads every MSFT_Partition once, marks dynamic or pooled disks, and groups the projected
 * partitions by disk number. Finally it walks MSFT_Disk, attaching each disk's partitions and
 * deriving disk-level flags from the drive letters those partitions carry. Query turns each result
 * set into a list, which lets the partition set be enumerated twice.
 */
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Quarovex.Core.Devices;

namespace Quarovex.Disk;

/// <summary>
/// Enumerates physical disks via the WMI storage provider
/// (<c>root\Microsoft\Windows\Storage</c>).
/// It exposes bus type, style, and flags; removable-media flags come from a
/// <c>Win32_DiskDrive</c> media-type query, and page files and encrypted
/// volumes are probed separately.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsDiskEnumerator : IDiskEnumerator
{
    const string StorageScope = @"\\.\root\Microsoft\Windows\Storage";
    /// <summary>
    /// The cimv2 scope serves the Win32_DiskDrive and Win32_PageFileUsage queries; the encryption
    /// probe uses its own namespace.
    /// </summary>
    const string CimScope = @"\\.\root\cimv2";

    public IReadOnlyList<DiskInfo> GetDisks()
    {
        var removable = QueryRemovableMedia();
        var pageFiles = QueryPageFileLetters();
        // Takes the SystemDrive variable, falling back to the root of the system directory and
        // then to "C:", keeping its first character in upper case; for example "c:" gives 'C'.
        var systemLetter = char.ToUpperInvariant((
            Environment.GetEnvironmentVariable("SystemDrive")
            ?? Path.GetPathRoot(Environment.SystemDirectory) ?? "C:")[0]);
        // Null means the encryption probe failed; treat it as
        // "encryption unknown" rather than "not encrypted".
        var encrypted = QueryBitLockerLetters();
        // One pass over all partitions, bucketed by disk number, instead
        // of one partition query per disk.
        var partitions = Query(StorageScope, "SELECT * FROM MSFT_Partition");

        // Disks carrying Dynamic/pooled partitions, judged from the
        // partition-table types.
        var dynamicDisks = partitions
            .Where(p => PartitionTypes.IsDynamicOrPooled(
                p["MbrType"] != null ? Convert.ToInt32(p["MbrType"]) : null,
                p["GptType"] as string))
            .Select(p => Convert.ToInt32(p["DiskNumber"]))
            .ToHashSet();

        // Each partition is projected once through ToPartition, which also reads volume details.
        // The projections are grouped by disk number and ordered by offset, so each list follows
        // on-disk order.
        var byDisk = partitions
            .Select(ToPartition)
            .GroupBy(x => x.Disk)
            .ToDictionary(
                g => g.Key,
                g => g.Select(x => x.Part).OrderBy(p => p.OffsetBytes).ToList());
        var disks = new List<DiskInfo>();

        foreach (ManagementBaseObject d in Query(StorageScope, "SELECT * FROM MSFT_Disk"))
        {
            int number = Convert.ToInt32(d["Number"]);
            // A disk with no partition rows gets an empty list rather than null.
            var parts = byDisk.GetValueOrDefault(number) ?? [];
            // The disk-level page-file, Windows-drive and encryption flags are all judged from
            // this letter set. A disk with no lettered partition therefore reports no page file
            // and no Windows drive, and reports NotEncrypted unless the probe failed.
            var letters = parts
                .Where(p => p.DriveLetter.HasValue)
                .Select(p => p.DriveLetter!.Value).ToHashSet();

            // Removable state is joined by treating the MSFT_Disk Number as the Win32_DiskDrive
            // Index, and it is false when no match exists. Partition style 1 maps to Mbr, 2 maps
            // to Gpt, and any other value, including a missing one, maps to Raw.
            disks.Add(new DiskInfo
            {
                Number = number,
                FriendlyName = ((d["FriendlyName"] as string)
                    ?? (d["Model"] as string) ?? $"Disk {number}").Trim(),
                SerialNumber = ((d["SerialNumber"] as string) ?? "").Trim(),
                SizeBytes = Convert.ToInt64(d["Size"] ?? 0),
                Bus = MapBus(Convert.ToInt32(d["BusType"] ?? 0)),
                PartitionStyle = Convert.ToInt32(d["PartitionStyle"] ?? 0) switch
                {
                    1 => PartitionStyle.Mbr,
                    2 => PartitionStyle.Gpt,
                    _ => PartitionStyle.Raw,
                },
                IsSystem = d["IsSystem"] as bool? ?? false,
                IsBoot = d["IsBoot"] as bool? ?? false,
                IsOffline = d["IsOffline"] as bool? ?? false,
                IsReadOnly = d["IsReadOnly"] as bool? ?? false,
                IsRemovableMedia = removable.GetValueOrDefault(number),
                HasPageFile = letters.Overlaps(pageFiles),
                HostsWindowsDrive = letters.Contains(systemLetter),
                // A null protect set means the encryption probe
                // failed — unproven, so the encryption state is Unknown.
                Encryption = encrypted is null ? EncryptionState.Unknown
                    : letters.Overlaps(encrypted) ? EncryptionState.Encrypted
                    : EncryptionState.NotEncrypted,
                IsDynamicOrPooled = dynamicDisks.Contains(number),
                Partitions = parts,
            });
        }

        // Disks are returned sorted by number, whatever order WMI produced them in.
        return disks.OrderBy(x => x.Number).ToList();
    }

    /// <summary>
    /// One partition, projected from its MSFT_Partition management
    /// object. Label and file system are read from the mounted volume
    /// when the partition has a drive letter.
    /// </summary>
    static (int Disk, PartitionInfo Part) ToPartition(ManagementBaseObject p)
    {
        char? letter = null;
        // A missing value fails the pattern, and a non-letter character also leaves the partition
        // without a letter.
        if (p["DriveLetter"] is char c && char.IsLetter(c))
        {
            letter = char.ToUpperInvariant(c);
        }

        string? label = null;
        string? fileSystem = null;
        if (letter is { } drive)
        {
            try
            {
                var volume = new DriveInfo(drive.ToString());
                // A volume that is not ready, or that throws one of the caught exceptions, leaves
                // both label and file system null.
                if (volume.IsReady)
                {
                    label = volume.VolumeLabel;
                    fileSystem = volume.DriveFormat;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                            or ArgumentException)
            {
                // Lettered but unreadable: no volume details.
            }
        }

        // The same MbrType and GptType decoding feeds the dynamic-disk test in GetDisks; here it
        // feeds PartitionTypes.Describe for the type name.
        int? mbrType = p["MbrType"] != null ? Convert.ToInt32(p["MbrType"]) : null;
        string? gptType = p["GptType"] as string;

        return (
            Convert.ToInt32(p["DiskNumber"]),
            new PartitionInfo
            {
                Number = Convert.ToInt32(p["PartitionNumber"]),
                OffsetBytes = Convert.ToInt64(p["Offset"] ?? 0),
                SizeBytes = Convert.ToInt64(p["Size"] ?? 0),
                TypeName = PartitionTypes.Describe(mbrType, gptType),
                DriveLetter = letter,
                Label = label,
                FileSystem = fileSystem,
                IsActive = p["IsActive"] as bool? ?? false,
                IsSystem = p["IsSystem"] as bool? ?? false,
                IsBoot = p["IsBoot"] as bool? ?? false,
            });
    }

    static Dictionary<int, bool> QueryRemovableMedia()
    {
        var result = new Dictionary<int, bool>();
        foreach (ManagementBaseObject d in Query(CimScope,
            "SELECT Index, MediaType FROM Win32_DiskDrive"))
        {
            // A repeated Index overwrites the earlier entry, so the last row wins.
            int index = Convert.ToInt32(d["Index"]);
            string media = (d["MediaType"] as string) ?? "";
            // The disk counts as removable when MediaType contains "Removable" in any case. A
            // missing MediaType counts as not removable.
            result[index] = media.Contains("Removable",
                StringComparison.OrdinalIgnoreCase);
        }
        return result;
    }

    /// <summary>
    /// Drive letters under BitLocker/device-encryption control, or
    /// null when the probe itself failed (unproven, not "none").
    /// Protected or converting counts as encrypted.
    /// </summary>
    static HashSet<char>? QueryBitLockerLetters()
    {
        try
        {
            var letters = new HashSet<char>();
            foreach (ManagementBaseObject v in Query(
                @"\\.\root\cimv2\Security\MicrosoftVolumeEncryption",
                "SELECT DriveLetter, ProtectionStatus, ConversionStatus FROM Win32_EncryptableVolume"))
            {
                // A missing status counts as 0. Only ProtectionStatus 1 counts as protected, while
                // any nonzero ConversionStatus counts as converting.
                bool protect = Convert.ToInt32(v["ProtectionStatus"] ?? 0) == 1;
                bool converting = Convert.ToInt32(v["ConversionStatus"] ?? 0) != 0;
                if (!protect && !converting) continue;
                // Volumes without a letter are skipped, and only the first character is kept; for
                // example "d:" gives 'D'.
                if (v["DriveLetter"] is string drive && drive.Length > 0)
                {
                    letters.Add(char.ToUpperInvariant(drive[0]));
                }
            }
            return letters;
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException
                                        or COMException)
        {
            // Probe failure yields null, which GetDisks reports as Unknown rather than
            // NotEncrypted.
            return null;
        }
    }

    static HashSet<char> QueryPageFileLetters()
    {
        var letters = new HashSet<char>();
        foreach (ManagementBaseObject p in Query(CimScope,
            "SELECT Name FROM Win32_PageFileUsage"))
        {
            // e.g. "D:\pagefile.sys"
            if (p["Name"] is string name && name.Length > 1 && name[1] == ':')
            {
                // Only names whose second character is a colon contribute a letter, and the letter
                // is upper-cased to match the partition letters.
                letters.Add(char.ToUpperInvariant(name[0]));
            }
        }
        return letters;
    }

    static List<ManagementBaseObject> Query(string scope, string wql)
    {
        // The searcher and the collection are disposed when the method returns; the returned list
        // keeps the objects themselves.
        using var searcher = new ManagementObjectSearcher(scope, wql);
        using ManagementObjectCollection results = searcher.Get();
        return results.Cast<ManagementBaseObject>().ToList();
    }

    /// <summary>
    /// Code 0 maps to Unknown, while any code not listed, for example 10, falls through to Other.
    /// </summary>
    static BusKind MapBus(int busType) => busType switch
    {
        1 => BusKind.Scsi,
        2 => BusKind.Atapi,
        3 => BusKind.Ata,
        7 => BusKind.Usb,
        8 => BusKind.Raid,
        11 => BusKind.Sata,
        12 => BusKind.Sd,
        13 => BusKind.Mmc,
        14 or 15 => BusKind.Virtual,  // virtual / file-backed virtual (VHD)
        17 => BusKind.Nvme,
        0 => BusKind.Unknown,
        _ => BusKind.Other,
    };
}
