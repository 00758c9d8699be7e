using System.Management;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;
using Quarovex.Core.Layout;

namespace Quarovex.Disk;

/// <summary>
/// A physical disk opened for writing: its volumes are locked and dismounted first, so
/// Windows neither blocks the writes nor keeps stale file system caches.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class PhysicalDiskSession : IBlockDevice
{
    private readonly SafeFileHandle _disk;
    private readonly List<SafeFileHandle> _volumes;
    private readonly Action<string> _log;

    private PhysicalDiskSession(SafeFileHandle disk, List<SafeFileHandle> volumes, int diskNumber,
        long sizeBytes, int sectorSize, Action<string> log)
    {
        _disk = disk;
        _volumes = volumes;
        DiskNumber = diskNumber;
        SizeBytes = sizeBytes;
        SectorSize = sectorSize;
        _log = log;
    }

    /// <summary>Windows' number of the disk.</summary>
    public int DiskNumber { get; }

    public long SizeBytes { get; }
    public int SectorSize { get; }

    /// <summary>
    /// Locks and dismounts every volume of the target disk, opens the disk for reading and
    /// writing, and checks that its size is the one the target says.
    /// </summary>
    public static PhysicalDiskSession Open(ValidatedTarget target, Action<string> log)
    {
        var volumes = LockVolumes(target.Disk.Number, log);
        try
        {
            var disk = NativeDisk.Open(target.Disk.PhysicalPath, writable: true);
            var (size, sectorSize) = NativeDisk.Geometry(disk);
            if (size != target.Disk.SizeBytes)
            {
                disk.Dispose();
                throw new DiskAccessException(
                    $"Disk {target.Disk.Number} now reports {size:N0} bytes, not the {target.Disk.SizeBytes:N0} bytes "
                    + "you confirmed. Nothing was written.");
            }
            log($"Opened {target.Disk.PhysicalPath} for writing ({size:N0} bytes, {sectorSize}-byte sectors).");
            return new PhysicalDiskSession(disk, volumes, target.Disk.Number, size, sectorSize, log);
        }
        catch
        {
            Release(volumes);
            throw;
        }
    }

    private static List<SafeFileHandle> LockVolumes(int diskNumber, Action<string> log)
    {
        var locked = new List<SafeFileHandle>();
        try
        {
            using var searcher = new ManagementObjectSearcher(@"\\.\root\Microsoft\Windows\Storage",
                $"SELECT AccessPaths FROM MSFT_Partition WHERE DiskNumber = {diskNumber}");
            using var partitions = searcher.Get();
            foreach (ManagementBaseObject partition in partitions)
            {
                // Every mounted volume has a \\?\Volume{GUID}\ path, with or without a letter.
                foreach (string path in (partition["AccessPaths"] as string[] ?? [])
                             .Where(p => p.StartsWith(@"\\?\Volume", StringComparison.OrdinalIgnoreCase)))
                {
                    var volume = NativeDisk.Open(path.TrimEnd('\\'), writable: true);
                    locked.Add(volume);
                    // A volume that a program keeps busy cannot be locked at once; it gets a few tries.
                    int error = 0;
                    for (int attempt = 0; attempt < 5 && !NativeDisk.TryControl(volume, NativeDisk.FsctlLockVolume, null, out error); attempt++)
                        Thread.Sleep(500);
                    if (error != 0)
                    {
                        throw new DiskAccessException(
                            $"The volume {path} is in use by another program. Close the programs using the drive and try again. Nothing was written.");
                    }
                    NativeDisk.Control(volume, NativeDisk.FsctlDismountVolume, $"dismount the volume {path}");
                    log($"Locked and dismounted {path}.");
                }
            }
            return locked;
        }
        catch
        {
            Release(locked);
            throw;
        }
    }

    private static void Release(List<SafeFileHandle> volumes)
    {
        foreach (var volume in volumes)
        {
            NativeDisk.TryControl(volume, NativeDisk.FsctlUnlockVolume, null, out _);
            volume.Dispose();
        }
        volumes.Clear();
    }

    public void Read(long offset, Span<byte> buffer) => NativeDisk.Read(_disk, offset, buffer);

    public void Write(long offset, ReadOnlySpan<byte> data) => NativeDisk.Write(_disk, offset, data);

    public void Flush() => NativeDisk.Flush(_disk);

    /// <summary>
    /// Lets the volumes go and has Windows read the partition table again, so it mounts what
    /// was written.
    /// </summary>
    public void ReleaseVolumesAndRescan()
    {
        if (_volumes.Count > 0)
            _log($"Released {_volumes.Count} volume(s) of disk {DiskNumber}.");
        Release(_volumes);
        NativeDisk.Control(_disk, NativeDisk.IoctlDiskUpdateProperties, "have Windows read the new partition table");
    }

    public void Dispose()
    {
        if (_disk.IsClosed) return;
        try
        {
            ReleaseVolumesAndRescan();
        }
        catch (DiskAccessException ex)
        {
            _log($"Note: {ex.Message}");
        }
        _disk.Dispose();
    }
}
