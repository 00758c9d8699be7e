using Quarovex.Core.Layout;

namespace Quarovex.Core.Install;

/// <summary>
/// A seekable stream over one byte range of a block device, such as a partition, so file
/// system code can work inside it.
/// </summary>
/// <remarks>
/// The stream takes reads and writes of any offset and length, while the device takes whole
/// sectors only: it reads the sectors it touches, patches them and writes them back.
/// </remarks>
public sealed class PartitionStream : Stream
{
    private readonly IBlockDevice _device;
    private readonly long _offset;
    private readonly long _size;
    private readonly bool _writable;
    private long _position;

    /// <summary>A stream over a planned partition.</summary>
    public PartitionStream(IBlockDevice device, PlannedPartition partition, bool writable)
        : this(device, partition.OffsetBytes, partition.SizeBytes, writable)
    {
    }

    /// <summary>A stream over <paramref name="sizeBytes"/> bytes from <paramref name="offsetBytes"/> on the device.</summary>
    public PartitionStream(IBlockDevice device, long offsetBytes, long sizeBytes, bool writable)
    {
        if (offsetBytes < 0 || sizeBytes < 0 || offsetBytes + sizeBytes > device.SizeBytes)
            throw new ArgumentOutOfRangeException(nameof(offsetBytes),
                $"The range {offsetBytes} + {sizeBytes} lies outside the device ({device.SizeBytes} bytes).");

        _device = device;
        _offset = offsetBytes;
        _size = sizeBytes;
        _writable = writable;
    }

    public override bool CanRead => true;
    public override bool CanSeek => true;
    public override bool CanWrite => _writable;
    public override long Length => _size;

    public override long Position
    {
        get => _position;
        set => _position = value >= 0 ? value : throw new ArgumentOutOfRangeException(nameof(value));
    }

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        int count = (int)Math.Clamp(_size - _position, 0, buffer.Length);
        if (count == 0) return 0;

        var (start, sectors) = ReadSectors(_offset + _position, count);
        sectors.AsSpan((int)(_offset + _position - start), count).CopyTo(buffer);
        _position += count;
        return count;
    }

    public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        if (!_writable)
            throw new NotSupportedException("This partition stream is read-only.");
        if (_position + buffer.Length > _size)
            throw new IOException("Attempt to write past the end of the partition.");
        if (buffer.Length == 0) return;

        // Only the first and last sector can be partly covered; reading the sectors first keeps
        // the bytes around the written range as they were.
        var (start, sectors) = ReadSectors(_offset + _position, buffer.Length, forWrite: true);
        buffer.CopyTo(sectors.AsSpan((int)(_offset + _position - start)));
        _device.Write(start, sectors);
        _position += buffer.Length;
    }

    /// <summary>
    /// The whole sectors that hold the given byte range, and where the first one starts. A write
    /// that covers whole sectors replaces them all, so they are not read.
    /// </summary>
    private (long Start, byte[] Sectors) ReadSectors(long absolute, int count, bool forWrite = false)
    {
        int sector = _device.SectorSize;
        long start = absolute / sector * sector;
        long end = (absolute + count + sector - 1) / sector * sector;
        var sectors = new byte[end - start];
        if (!forWrite || start != absolute || end != absolute + count)
            _device.Read(start, sectors);
        return (start, sectors);
    }

    public override long Seek(long offset, SeekOrigin origin) => Position = origin switch
    {
        SeekOrigin.Begin => offset,
        SeekOrigin.Current => _position + offset,
        _ => _size + offset,
    };

    public override void Flush()
    {
        if (_writable) _device.Flush();
    }

    public override void SetLength(long value) =>
        throw new NotSupportedException("A partition stream has a fixed length.");
}
