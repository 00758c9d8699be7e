/*
 * Wraps one file as a block device with 512-byte sectors and refuses Windows device-namespace
 * paths, so only ordinary image files are opened. Create and Open both check the path first and
 * then pass the FileStream to the private constructor, which Dispose later closes. Create also
 * sets the file's length. Every Read and Write goes through CheckRange and then sets the shared
 * stream Position before transferring.
 */
namespace Quarovex.Core.Layout;

/// <summary>
/// A disk image implemented as a plain file, for the write/read pipeline. Not a
/// physical disk: the path must look like a regular file (no device paths).
/// </summary>
public sealed class ImageFileDevice : IBlockDevice
{
    private readonly FileStream _stream;

    private ImageFileDevice(FileStream stream) => _stream = stream;

    public static void EnsureRegularFilePath(string path)
    {
        // Forward slashes are converted first so "//./x" is caught by the same prefix checks as
        // "\\.\x".
        var normalized = path.Replace('/', '\\');
        bool devicePath =
            normalized.StartsWith(@"\\.\", StringComparison.Ordinal) ||
            normalized.StartsWith(@"\\?\", StringComparison.Ordinal) ||
            normalized.StartsWith(@"\??\", StringComparison.Ordinal);
        if (devicePath)
            throw new LayoutException("Refusing a device path: image files only.");

        // The resolved full path is checked again, since resolving can yield a device form.
        string full = Path.GetFullPath(path);
        // Check the resolved form too.
        if (full.StartsWith(@"\\.\", StringComparison.Ordinal) ||
            full.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            throw new LayoutException("Refusing a device path: image files only.");
        }
        // A path such as "C:\" or one ending in a separator has an empty file name.
        if (string.IsNullOrEmpty(Path.GetFileName(full)))
            throw new LayoutException("The path must name a file, not a drive or folder.");
    }

    public static ImageFileDevice Create(string path, long sizeBytes)
    {
        EnsureRegularFilePath(path);
        // For example, 1 GiB passes this check, while 1000 bytes throws before any file is
        // created.
        if (sizeBytes % 512 != 0)
            throw new ArgumentException("Image size must be a multiple of 512 bytes.", nameof(sizeBytes));
        // FileMode.Create truncates an existing file, and FileShare.None keeps other handles out.
        var stream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
        try
        {
            stream.SetLength(sizeBytes);
        }
        catch
        {
            // A size the file system cannot hold must not leave the file locked.
            stream.Dispose();
            throw;
        }
        return new ImageFileDevice(stream);
    }

    public static ImageFileDevice Open(string path, bool writable = false)
    {
        EnsureRegularFilePath(path);
        // Read-only opens let other readers share the file, while writable opens lock it.
        return new ImageFileDevice(new FileStream(path, FileMode.Open,
            writable ? FileAccess.ReadWrite : FileAccess.Read,
            writable ? FileShare.None : FileShare.Read));
    }

    public long SizeBytes => _stream.Length;
    public int SectorSize => 512;

    public void Read(long offset, Span<byte> buffer)
    {
        CheckRange(offset, buffer.Length);
        _stream.Position = offset;
        // ReadExactly throws at end of stream instead of returning a short read.
        _stream.ReadExactly(buffer);
    }

    public void Write(long offset, ReadOnlySpan<byte> data)
    {
        CheckRange(offset, data.Length);
        _stream.Position = offset;
        _stream.Write(data);
    }

    public void Flush() => _stream.Flush(flushToDisk: true);

    public void Dispose() => _stream.Dispose();

    private void CheckRange(long offset, int length)
    {
        // For example, with size 1048576, offset 1048064 and length 1024 end at 1049088, so this
        // throws.
        if (offset < 0 || length < 0 || offset + length > SizeBytes)
            throw new ArgumentOutOfRangeException(nameof(offset),
                $"I/O outside the device: offset {offset}, length {length}, device size {SizeBytes}.");
        if (offset % SectorSize != 0 || length % SectorSize != 0)
            throw new ArgumentException($"I/O must be sector-aligned: offset {offset}, length {length}.");
    }
}
