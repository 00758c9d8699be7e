using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;
using Quarovex.Core.Layout;

namespace Quarovex.Disk;

/// <summary>
/// A physical disk opened for reading only, with no volume locks, to read what is on it
/// while Windows keeps it mounted.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RawDiskReader : IBlockDevice
{
    private readonly SafeFileHandle _disk;

    private RawDiskReader(SafeFileHandle disk)
    {
        _disk = disk;
        (SizeBytes, SectorSize) = NativeDisk.Geometry(disk);
    }

    /// <summary>Opens <c>\\.\PhysicalDrive{diskNumber}</c> for reading.</summary>
    public static RawDiskReader Open(int diskNumber)
    {
        var disk = NativeDisk.Open($@"\\.\PhysicalDrive{diskNumber}", writable: false);
        try
        {
            return new RawDiskReader(disk);
        }
        catch
        {
            disk.Dispose();
            throw;
        }
    }

    public long SizeBytes { get; }
    public int SectorSize { get; }

    public void Read(long offset, Span<byte> buffer) => NativeDisk.Read(_disk, offset, buffer);

    public void Write(long offset, ReadOnlySpan<byte> data) =>
        throw new DiskAccessException("The disk was opened for reading only.");

    public void Flush()
    {
    }

    public void Dispose() => _disk.Dispose();
}
