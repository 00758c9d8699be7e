using System.Buffers.Binary;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Quarovex.Core.Install;
using Quarovex.Core.Layout;

namespace Quarovex.Disk;

/// <summary>
/// Formats the data partition as exFAT with Windows' own formatter (MSFT_Volume.Format), once
/// Windows has read the new partition table.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsDataFormatter(PhysicalDiskSession device) : IDataPartitionFormatter
{
    private const string StorageScope = @"\\.\root\Microsoft\Windows\Storage";

    public string FileSystemName => "EXFAT";

    public void Format(IBlockDevice blockDevice, LayoutPlan plan, string label)
    {
        // Windows must see the new partitions before it can format one.
        device.ReleaseVolumesAndRescan();
        try
        {
            using var partition = FindDataPartition(plan)
                ?? throw new InstallException("Windows did not show the new data partition, so it could not be formatted.");
            using var volume = partition.GetRelated("MSFT_Volume").Cast<ManagementObject>().FirstOrDefault()
                ?? throw new InstallException("Windows shows no volume on the new data partition, so it could not be formatted.");

            using var args = volume.GetMethodParameters("Format");
            args["FileSystem"] = "exFAT";
            args["FileSystemLabel"] = label;
            args["Full"] = false;
            args["Force"] = true;
            using var result = volume.InvokeMethod("Format", args, null);
            uint code = Convert.ToUInt32(result?["ReturnValue"] ?? 1u);
            if (code != 0)
                throw new InstallException($"Windows could not format the data partition as exFAT (error {code}).");
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException)
        {
            throw new InstallException($"Windows could not format the data partition as exFAT: {ex.Message}");
        }
    }

    private ManagementObject? FindDataPartition(LayoutPlan plan)
    {
        // Polled, as HideBootPartition does: Windows takes a moment to surface new partitions.
        for (int attempt = 0; attempt < 20; attempt++)
        {
            using var searcher = new ManagementObjectSearcher(StorageScope,
                $"SELECT * FROM MSFT_Partition WHERE DiskNumber = {device.DiskNumber}");
            var found = searcher.Get().Cast<ManagementObject>()
                .FirstOrDefault(p => Convert.ToInt64(p["Offset"]) == plan.Data.OffsetBytes);
            if (found is not null) return found;
            Thread.Sleep(500);
        }
        return null;
    }

    /// <summary>
    /// Reads the data partition's boot sector back and checks the exFAT signature, and that the
    /// volume starts where the plan puts the partition and fits inside it.
    /// </summary>
    public void Verify(IBlockDevice blockDevice, LayoutPlan plan, string label)
    {
        var boot = new byte[blockDevice.SectorSize];
        blockDevice.Read(plan.Data.OffsetBytes, boot);

        if (!boot.AsSpan(3, 8).SequenceEqual("EXFAT   "u8))
            throw new InstallException("Verification failed: the data partition does not hold an exFAT file system.");

        long sector = 1L << boot[108];
        long offset = BinaryPrimitives.ReadInt64LittleEndian(boot.AsSpan(64)) * sector;
        long length = BinaryPrimitives.ReadInt64LittleEndian(boot.AsSpan(72)) * sector;
        if (offset != plan.Data.OffsetBytes || length <= 0 || length > plan.Data.SizeBytes)
            throw new InstallException("Verification failed: the exFAT volume does not match the data partition.");
    }
}
