namespace Quarovex.Core.Devices;

/// <summary>
/// A physical disk as it appears to Windows. This is a plain record so the safety
/// policy and any UI can be tested without going anywhere near real hardware.
/// </summary>
public sealed record DiskInfo
{
    /// <summary>
    /// Number feeds both PhysicalPath and Identity; it names the disk only as Windows numbers it
    /// now.
    /// </summary>
    public required int Number { get; init; }
    public required string FriendlyName { get; init; }
    /// <summary>
    /// Defaults to empty so Identity can trim it without a null check.
    /// </summary>
    public string SerialNumber { get; init; } = "";
    public required long SizeBytes { get; init; }
    public required BusKind Bus { get; init; }
    /// <summary>
    /// Left unset this reads as Raw, the first member.
    /// </summary>
    public PartitionStyle PartitionStyle { get; init; }

    /// <summary>Hosts a Windows volume.</summary>
    public bool IsSystem { get; init; }

    /// <summary>Windows boots from this disk.</summary>
    public bool IsBoot { get; init; }

    /// <summary>Offline in Windows.</summary>
    public bool IsOffline { get; init; }

    public bool IsReadOnly { get; init; }
    public bool IsRemovableMedia { get; init; }

    /// <summary>Hosts the Windows pagefile.</summary>
    public bool HasPageFile { get; init; }

    /// <summary>Whether this disk hosts a Windows drive letter.</summary>
    public bool HostsWindowsDrive { get; init; }

    /// <summary>BitLocker state of the volume(s) on this disk, if any.</summary>
    public EncryptionState Encryption { get; init; }

    /// <summary>Part of a Windows dynamic disk, or a Storage Spaces pool.</summary>
    public bool IsDynamicOrPooled { get; init; }

    /// <summary>
    /// Never null by default, so LooksLikeQuarovex and the report can enumerate it directly.
    /// </summary>
    public IReadOnlyList<PartitionInfo> Partitions { get; init; } = Array.Empty<PartitionInfo>();

    /// <summary>Stable identity used for audit records and confirmation "I looked at this disk".</summary>
    public string Identity => $"{Number}|{SerialNumber.Trim()}|{SizeBytes}|{FriendlyName}";

    /// <summary>The kernel path Quarovex writes to.</summary>
    public string PhysicalPath => $@"\\.\PhysicalDrive{Number}";

    /// <summary>True if an existing Quarovex layout is recognizable on the disk.</summary>
    public bool LooksLikeQuarovex =>
        Partitions.Any(p => string.Equals(p.Label, "QUAROVEX", StringComparison.OrdinalIgnoreCase))
        && Partitions.Any(p => string.Equals(p.Label, "QUAROVEXEFI", StringComparison.OrdinalIgnoreCase)
                               || (p.SizeBytes == 32L * 1024 * 1024
                                   && p.TypeName.Contains("EFI", StringComparison.OrdinalIgnoreCase)));
}

/// <summary>
/// Unknown is first, so an unset Bus reads as Unknown.
/// </summary>
public enum BusKind
{
    Unknown,
    Usb,
    Sata,
    Ata,
    Atapi,
    Nvme,
    Scsi,
    Raid,
    Sd,
    Mmc,
    Virtual,
    Other
}

public enum PartitionStyle { Raw, Mbr, Gpt }

/// <summary>BitLocker state of a volume.</summary>
public enum EncryptionState
{
    /// <summary>Could not be determined.</summary>
    Unknown,

    /// <summary>No BitLocker protection observed on any volume of this disk.</summary>
    NotEncrypted,

    /// <summary>At least one volume of this disk has BitLocker protection on.</summary>
    Encrypted,
}
