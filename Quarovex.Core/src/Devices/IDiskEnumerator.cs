namespace Quarovex.Core.Devices;

/// <summary>Supplies the disks currently attached to the machine.</summary>
public interface IDiskEnumerator
{
    /// <summary>
    /// Returns a snapshot; disk numbers can change once drives are plugged or removed.
    /// </summary>
    IReadOnlyList<DiskInfo> GetDisks();
}
