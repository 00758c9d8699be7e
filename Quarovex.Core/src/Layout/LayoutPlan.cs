using Quarovex.Core.Devices;

namespace Quarovex.Core.Layout;

/// <summary>One partition as it will be created. Sizes are in 512 B sectors.</summary>
public sealed record PlannedPartition(
    PartitionRole Role,
    int Number,
    long StartLba,
    long SectorCount,
    string Name)
{
    /// <summary>Inclusive LBA of the last sector.</summary>
    public long EndLbaInclusive => StartLba + SectorCount - 1;

    /// <summary>Byte offset within the disk.</summary>
    public long OffsetBytes => StartLba * LayoutPlan.SectorSize;

    public long SizeBytes => SectorCount * LayoutPlan.SectorSize;
}

/// <summary>
/// The partition layout for a disk. Pure data plus a constructor: no I/O, so it is
/// testable without touching any disk.
/// </summary>
public sealed record LayoutPlan
{
    public const int SectorSize = 512;
    public const int LayoutVersion = 1;

    /// <summary>All partition alignment: 2048 sectors = 1 MiB.</summary>
    public const long AlignmentSectors = 2048;

    /// <summary>EFI System Partition size: 65536 sectors = 32 MiB.</summary>
    public const long EfiSectors = 65536;

    /// <summary>BIOS Boot partition size: 2048 sectors = 1 MiB (enough for grub-core.img on GPT).</summary>
    public const long BiosBootSectors = 2048;

    /// <summary>Sectors a GPT disk reserves at the end: 33 = backup entry array + backup header.</summary>
    public const long GptReservedSectors = 33;

    /// <summary>Smallest disk Quarovex will install to: 1 GiB.</summary>
    public const long MinimumDiskBytes = 1 << 30;

    public required PartitionStyle Style { get; init; }
    public required long TotalSectors { get; init; }
    public required IReadOnlyList<PlannedPartition> Partitions { get; init; }

    /// <summary>The data partition the image is written to.</summary>
    public PlannedPartition Data => Partitions.Single(p => p.Role == PartitionRole.Data);
    public PlannedPartition Efi => Partitions.Single(p => p.Role == PartitionRole.Efi);
    public PlannedPartition? BiosBoot => Partitions.SingleOrDefault(p => p.Role == PartitionRole.BiosBoot);

    /// <summary>
    /// The gap GRUB's core.img is embedded into: LBA 1 up to the data partition on MBR
    /// (covers no partitions), the BIOS Boot partition on GPT.
    /// </summary>
    public (long StartLba, long SectorCount) CoreImageArea => Style == PartitionStyle.Mbr
        ? (1L, Data.StartLba - 1)
        : (BiosBoot!.StartLba, BiosBoot.SectorCount);

    /// <summary>
    /// Computes the standard layout for a disk of the given size. Pure function.
    /// </summary>
    public static LayoutPlan Create(long diskSizeBytes, PartitionStyle style)
    {
        if (style is not (PartitionStyle.Mbr or PartitionStyle.Gpt))
            throw new LayoutException("The partition style must be MBR or GPT.");

        if (diskSizeBytes % SectorSize != 0)
        {
            throw new LayoutException("The disk size is not a multiple of 512 bytes; "
                + "4K-native disks are not supported.");
        }
        // Also guarantees the fixed EFI and BIOS Boot sizes leave a data partition of positive
        // size.
        if (diskSizeBytes < MinimumDiskBytes)
        {
            throw new LayoutException($"The disk is too small ({Format.Size(diskSizeBytes)}); "
                + $"at least {Format.Size(MinimumDiskBytes)} is required.");
        }

        long total = diskSizeBytes / SectorSize;
        var parts = new List<PlannedPartition>();

        if (style == PartitionStyle.Mbr)
        {
            // 32-bit LBAs limit MBR to 4,294,967,295 sectors, about 2 TiB at 512 bytes.
            if (total > uint.MaxValue)
            {
                // MBR partition entries use 32-bit LBAs.
                throw new LayoutException("Disks larger than 2 TiB need the GPT partition style.");
            }
            // The EFI partition is placed at the last 1 MiB boundary that still leaves 65536
            // sectors; for a 1 GiB disk (2,097,152 sectors) it starts at 2,031,616.
            long efiStart = AlignDown(total - EfiSectors);
            // The data partition starts at 1 MiB and takes everything up to the EFI partition,
            // leaving LBA 1..2047 free for core.img.
            parts.Add(new(PartitionRole.Data, 1, AlignmentSectors, efiStart - AlignmentSectors, "QUAROVEX"));
            parts.Add(new(PartitionRole.Efi, 2, efiStart, EfiSectors, "QUAROVEX-EFI"));
        }
        else // GPT: data, EFI near the end, BIOS Boot last
        {
            // GPT leaves 33 sectors for the backup table, then aligns down so the BIOS Boot
            // partition ends on a 1 MiB boundary before that area.
            long biosStart = AlignDown(total - GptReservedSectors) - BiosBootSectors;
            long efiStart = biosStart - EfiSectors;
            parts.Add(new(PartitionRole.Data, 1, AlignmentSectors, efiStart - AlignmentSectors, "QUAROVEX"));
            parts.Add(new(PartitionRole.Efi, 2, efiStart, EfiSectors, "QUAROVEX-EFI"));
            parts.Add(new(PartitionRole.BiosBoot, 3, biosStart, BiosBootSectors, "BIOS-BOOT"));
        }

        var plan = new LayoutPlan { Style = style, TotalSectors = total, Partitions = parts };
        // Checks the computed plan against the same invariants used for plans built elsewhere, so
        // a bad calculation throws here instead of reaching a disk.
        plan.Validate();
        return plan;
    }

    /// <summary>Check the invariants; throws <see cref="LayoutException"/> on inconsistency.</summary>
    public void Validate()
    {
        // The limit is the last usable inclusive LBA: one below the backup area on GPT, the final
        // sector on MBR.
        long limit = Style == PartitionStyle.Gpt
            ? TotalSectors - GptReservedSectors - 1
            : TotalSectors - 1;
        // On GPT, LBAs 0..33 hold the protective MBR, header and entry array, so no partition may
        // start at or before 33.
        long prevEnd = Style == PartitionStyle.Gpt ? GptReservedSectors : 0;

        // Partitions are checked in disk order regardless of their list order, so overlap is
        // detected by comparing each start to the previous end.
        foreach (var p in Partitions.OrderBy(p => p.StartLba))
        {
            if (p.SectorCount <= 0) throw new LayoutException($"Partition {p.Name} would have no space.");
            if (p.StartLba % AlignmentSectors != 0)
                throw new LayoutException($"Partition {p.Name} is not aligned to 1 MiB.");
            if (p.StartLba <= prevEnd) throw new LayoutException($"Partition {p.Name} overlaps the previous area.");
            if (p.EndLbaInclusive > limit)
                throw new LayoutException($"Partition {p.Name} extends past the usable end of the disk.");
            prevEnd = p.EndLbaInclusive;
        }
    }

    /// <summary>
    /// Integer division rounds toward zero; LBAs here are non-negative, so this rounds down to a
    /// 2048-sector multiple.
    /// </summary>
    private static long AlignDown(long lba) => lba / AlignmentSectors * AlignmentSectors;
}
