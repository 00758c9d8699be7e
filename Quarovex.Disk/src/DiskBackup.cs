using Quarovex.Core.Devices;
using Quarovex.Core.Layout;

namespace Quarovex.Disk;

/// <summary>
/// Saves the two areas of a disk that <see cref="PartitionTableWriter"/> overwrites, so the old
/// partition table can be put back by hand.
/// </summary>
public static class DiskBackup
{
    /// <summary>
    /// Writes the first MiB, the last 33 sectors and the disk's identity into a new folder under
    /// <paramref name="root"/> named for this disk and this time, and returns the folder.
    /// </summary>
    public static string Save(IBlockDevice device, DiskInfo disk, string root)
    {
        string folder = Path.Combine(root, $"disk{disk.Number}", DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        Directory.CreateDirectory(folder);

        var head = new byte[Math.Min(1024 * 1024, device.SizeBytes)];
        device.Read(0, head);
        File.WriteAllBytes(Path.Combine(folder, "first-mib.bin"), head);

        // 33 sectors of 512 bytes, rounded up to whole sectors of the device.
        long tailLength = (LayoutPlan.GptReservedSectors * LayoutPlan.SectorSize + device.SectorSize - 1) / device.SectorSize * device.SectorSize;
        var tail = new byte[Math.Min(tailLength, device.SizeBytes)];
        long tailOffset = device.SizeBytes - tail.Length;
        device.Read(tailOffset, tail);
        File.WriteAllBytes(Path.Combine(folder, "last-sectors.bin"), tail);

        File.WriteAllLines(Path.Combine(folder, "disk.txt"),
        [
            $"Identity: {disk.Identity}",
            $"Disk: {disk.Number} {disk.FriendlyName}, serial {disk.SerialNumber}, {disk.SizeBytes} bytes, {disk.PartitionStyle}",
            $"first-mib.bin: bytes 0 to {head.Length - 1}",
            $"last-sectors.bin: bytes {tailOffset} to {device.SizeBytes - 1}",
        ]);
        return folder;
    }
}
