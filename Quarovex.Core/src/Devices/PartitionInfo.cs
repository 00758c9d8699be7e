namespace Quarovex.Core.Devices;

/// <summary>One partition on a disk, exactly as Windows sees it.</summary>
public sealed record PartitionInfo
{
    /// <summary>1-based partition number, as in diskpart.</summary>
    public required int Number { get; init; }

    /// <summary>
    /// Byte offset and length of the partition on its disk; together they give the extent the
    /// partition covers.
    /// </summary>
    public required long OffsetBytes { get; init; }
    public required long SizeBytes { get; init; }

    public required string TypeName { get; init; }

    /// <summary>Mounted drive letter, or null if the partition has none.</summary>
    public char? DriveLetter { get; init; }

    /// <summary>
    /// Label and FileSystem have no default, so they may be null when not set.
    /// </summary>
    public string Label { get; init; }
    public string FileSystem { get; init; }

    public bool IsActive { get; init; }
    public bool IsSystem { get; init; }
    public bool IsBoot { get; init; }
}
