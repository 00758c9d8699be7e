namespace Quarovex.Core.Layout;

/// <summary>
/// Random-access view of a disk, in bytes and in whole sectors.
/// </summary>
/// <remarks>
/// Nothing above this interface knows whether the bytes live in a file or on a real disk,
/// so the same code can run against a file in tests and against <c>\\.\PhysicalDriveN</c>
/// in production.
/// </remarks>
public interface IBlockDevice : IDisposable
{
    long SizeBytes { get; }

    /// <summary>Bytes per hardware sector (512, 4096, ...).</summary>
    int SectorSize { get; }

    /// <summary>
    /// Offsets are in bytes; callers on a physical disk should keep them and lengths aligned to
    /// SectorSize.
    /// </summary>
    void Read(long offset, Span<byte> buffer);
    void Write(long offset, ReadOnlySpan<byte> data);

    /// <summary>Push everything written so far to stable storage.</summary>
    void Flush();
}
