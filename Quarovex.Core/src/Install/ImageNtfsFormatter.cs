/*
 * Formats the plan's data partition as NTFS through a writable stream over that partition, then
 * reopens it read-only to confirm the label. Format passes the partition's start LBA and sector
 * count along with a geometry for the whole device, so the volume records where it sits on the
 * disk. Verify turns low-level read failures into InstallException, so callers handle a single
 * exception type.
 */
using Quarovex.Core.Layout;
using DiscUtils.Ntfs;

namespace Quarovex.Core.Install;

/// <summary>
/// Formats the data partition as NTFS with DiscUtils.
/// </summary>
public sealed class ImageNtfsFormatter : IDataPartitionFormatter
{
    public string FileSystemName => "NTFS";

    public void Format(IBlockDevice device, LayoutPlan plan, string label)
    {
        using var stream = new PartitionStream(device, plan.Data, writable: true);

        using var fs = NtfsFileSystem.Format(
            stream, label,
            DiscUtils.Geometry.FromCapacity(device.SizeBytes),
            plan.Data.StartLba, plan.Data.SectorCount);
    }

    public void Verify(IBlockDevice device, LayoutPlan plan, string label)
    {
        // The label mismatch below throws InstallException, which is not one of the filtered
        // types, so it passes through this catch with its own message.
        try
        {
            using var stream = new PartitionStream(device, plan.Data, writable: false);
            using var fs = new NtfsFileSystem(stream);

            if (!string.Equals(fs.VolumeLabel, label, StringComparison.Ordinal))
            {
                throw new InstallException($"Verification failed: the data partition label is \"{fs.VolumeLabel}\", expected \"{label}\".");
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException)
        {
            throw new InstallException($"Verification failed: the data partition does not contain a readable NTFS file system. {ex.Message}");
        }
    }
}
