using Quarovex.Core.Layout;

namespace Quarovex.Core.Install;

/// <summary>
/// Formats Quarovex's one real data filesystem: exFAT over the data partition.
/// </summary>
/// <remarks>
/// This exists as a seam so that the geometry layer and the formatter can each be tested
/// on their own instead of every install test having to run a full format.
/// </remarks>
public interface IDataPartitionFormatter
{
    /// <summary>Filesystem name as written into a BPB, e.g. "EXFAT".</summary>
    string FileSystemName { get; }

    /// <summary>
    /// Overwrites the partition's extent with a fresh, empty exFAT volume of exactly the
    /// plan's size, carrying <paramref name="label"/> as its volume label.
    /// </summary>
    void Format(IBlockDevice device, LayoutPlan plan, string label);

    /// <summary>
    /// Reads back what was just written and checks it is a valid, empty volume of the
    /// expected geometry.
    /// </summary>
    void Verify(IBlockDevice device, LayoutPlan plan, string label);
}
