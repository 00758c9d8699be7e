using System.IO;
using System.Security.Cryptography;

namespace Quarovex.Core.Iso;

/// <summary>Why a library operation could not be completed.</summary>
public sealed class IsoLibraryException(string message) : Exception(message);

/// <summary>
/// A folder of ISO images on a prepared stick, kept beside the boot
/// code so several operating systems can be carried and chosen at start-up.
/// The library is ordinary files: Explorer, or any other machine, can manage them too.
/// </summary>
public sealed class IsoLibrary
{
    /// <summary>How many folder levels below the library are searched for images.</summary>
    public const int MaxDepth = 3;
    /// <summary>
    /// The 1 MiB buffer is used both for the stream buffers and for each read and write chunk.
    /// </summary>
    private const int BufferSize = 1024 * 1024;
    /// <summary>
    /// While copying, the image carries this suffix, so List never sees it: its extension is not
    /// .iso.
    /// </summary>
    private const string PartialSuffix = ".quarovex-partial";

    private readonly string _root;
    private readonly Func<long> _freeSpace;
    private readonly Func<string> _fileSystem;

    public IsoLibrary(string rootPath,
        Func<long>? freeSpaceProvider = null,
        Func<string>? fileSystemProvider = null)
    {
        // The path is normalised once here, so both the prefix check in Remove and the relative
        // paths depend on this exact form.
        _root = Path.GetFullPath(rootPath);
        if (!Directory.Exists(_root))
            throw new IsoLibraryException($"Folder not found: {_root}");

        // These providers are read lazily on every call, so the free space and the format reflect
        // the drive as it is now.
        _freeSpace = freeSpaceProvider ?? (() => new DriveInfo(Path.GetPathRoot(_root)!).AvailableFreeSpace);
        _fileSystem = fileSystemProvider
            ?? (() => new DriveInfo(Path.GetPathRoot(_root)!).DriveFormat);
    }

    public string RootPath => _root;

    /// <summary>Bytes that can still be added.</summary>
    public long FreeBytes => _freeSpace();

    /// <summary>Every image in the library, ordered by path.</summary>
    public IReadOnlyList<IsoFile> List()
    {
        var found = new List<IsoFile>();
        Scan(new DirectoryInfo(_root), 0, found);
        // The sort ignores case, so the order does not depend on how each name is capitalised.
        return found.OrderBy(f => f.RelativePath, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private void Scan(DirectoryInfo dir, int depth, List<IsoFile> result)
    {
        try
        {
            foreach (FileInfo f in dir.EnumerateFiles())
            {
                // Any .iso capitalisation counts, even one that is not a valid image.
                if (f.Extension.Equals(".iso", StringComparison.OrdinalIgnoreCase))
                    result.Add(ToIsoFile(f));
            }

            // Files are collected at every level up to MaxDepth; only descending further stops.
            // The root is depth 0, so folders three levels deep are still listed.
            if (depth >= MaxDepth) return;

            foreach (DirectoryInfo sub in dir.EnumerateDirectories())
            {
                // Never descend into hidden or system folders, or reparse points.
                if ((sub.Attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) != 0)
                    continue;
                Scan(sub, depth + 1, result);
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            // An unreadable subfolder is skipped rather than failing the whole listing.
        }
    }

    private IsoFile ToIsoFile(FileInfo f)
    {
        // Paths always start with "/" and use forward slashes, for example "/linux/ubuntu.iso".
        string rel = "/" + Path.GetRelativePath(_root, f.FullName).Replace('\\', '/');
        return new IsoFile(f.FullName, rel, f.Length, f.LastWriteTime);
    }

    /// <summary>
    /// Copy an image into the library folder. The copy is hashed while written and
    /// read back afterwards, so a stick that silently drops or corrupts data is
    /// reported instead of booting a broken file later.
    /// </summary>
    /// <param name="progress">Reports bytes copied, then bytes verified.</param>
    public async Task<IsoFile> AddAsync(string sourcePath, IProgress<CopyProgress>? progress = null,
        bool verify = true, CancellationToken cancellation = default)
    {
        var source = new FileInfo(sourcePath);
        if (!source.Exists)
            throw new IsoLibraryException($"File not found: {sourcePath}");
        if (!source.Extension.Equals(".iso", StringComparison.OrdinalIgnoreCase))
            throw new IsoLibraryException("Only .iso files can be added.");

        string destination = Path.Combine(_root, source.Name);
        // If the source already sits at the library root, copying it would overwrite itself, so it
        // is refused.
        if (string.Equals(Path.GetFullPath(destination), source.FullName, StringComparison.OrdinalIgnoreCase))
            throw new IsoLibraryException("This file is already in the library.");
        if (File.Exists(destination))
            throw new IsoLibraryException($"A file named \"{source.Name}\" already exists on the drive.");

        long free = _freeSpace();
        if (source.Length > free)
            throw new IsoLibraryException(
                $"Not enough free space: {Format.Size(source.Length)} needed, {Format.Size(free)} available.");

        // FAT32 cannot hold a file of 4 GiB or more. Checked up front, because failing
        // partway through a long copy wastes minutes the user already spent.
        if (source.Length >= 4L * 1024 * 1024 * 1024
            && string.Equals(_fileSystem(), "FAT32", StringComparison.OrdinalIgnoreCase))
            throw new IsoLibraryException("This file is 4 GB or larger, which a FAT32 drive cannot store.");

        string partial = destination + PartialSuffix;
        try
        {
            // CopyAsync opens with CreateNew, so a leftover partial file from an earlier run makes
            // this throw; the catch then deletes it.
            byte[] sourceHash = await CopyAsync(source.FullName, partial, source.Length, progress, cancellation);

            if (verify)
            {
                // The hash is recomputed by reading back from the drive, not from the copy buffer,
                // so data dropped on write is caught.
                byte[] written = await HashAsync(partial, source.Length, progress, cancellation);
                if (!sourceHash.AsSpan().SequenceEqual(written))
                    throw new IsoLibraryException(
                        "Verification failed: the copy on the drive does not match the original. The drive may be faulty.");
            }

            // Publish only once the copy is complete, so a crash never leaves a
            // half-written .iso that the boot menu would offer.
            File.Move(partial, destination);
            // The source timestamp is kept, so ModifiedLocal shows when the image was made, not
            // when it was copied.
            File.SetLastWriteTime(destination, source.LastWriteTime);
            return ToIsoFile(new FileInfo(destination));
        }
        catch (IOException ex) when (ex is not Safety.DriveRemovedException
            && (Safety.DriveErrors.LooksRemoved(ex) || !Directory.Exists(_root)))
        {
            TryDelete(partial);
            throw new Safety.DriveRemovedException(
                Safety.DriveErrors.Describe(ex, Safety.DriveActivity.CopyIso), ex);
        }
        catch
        {
            // Any other failure, cancellation included, still removes the partial file before
            // rethrowing.
            TryDelete(partial);
            throw;
        }
    }

    private static async Task<byte[]> CopyAsync(string from, string to, long total,
        IProgress<CopyProgress>? progress, CancellationToken ct)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = new byte[BufferSize];

        await using FileStream input = new(from, FileMode.Open, FileAccess.Read, FileShare.Read,
            BufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
        await using FileStream output = new(to, FileMode.CreateNew, FileAccess.Write, FileShare.None,
            BufferSize, FileOptions.Asynchronous);

        long done = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, ct)) > 0)
        {
            // The hash is taken from the same bytes that are written, so the source is read only
            // once.
            hash.AppendData(buffer, 0, read);
            await output.WriteAsync(buffer.AsMemory(0, read), ct);
            done += read;
            progress?.Report(new CopyProgress(CopyPhase.Copying, done, total));
        }

        await output.FlushAsync(ct);
        // FlushAsync only empties the stream buffer; flushToDisk is needed so the read-back does
        // not just see the OS cache.
        output.Flush(flushToDisk: true);                        // push through to the stick now
        return hash.GetHashAndReset();
    }

    private static async Task<byte[]> HashAsync(string path, long total,
        IProgress<CopyProgress>? progress, CancellationToken ct)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = new byte[BufferSize];

        await using FileStream input = new(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            BufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous);

        long done = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, ct)) > 0)
        {
            hash.AppendData(buffer, 0, read);
            done += read;
            progress?.Report(new CopyProgress(CopyPhase.Verifying, done, total));
        }
        return hash.GetHashAndReset();
    }

    /// <summary>Delete an image from the library. Refuses anything outside it.</summary>
    public void Remove(IsoFile iso)
    {
        string full = Path.GetFullPath(iso.FullPath);
        // A trailing separator stops a sibling folder such as "C:\lib2" from passing the prefix
        // check for "C:\lib".
        string root = _root.EndsWith(Path.DirectorySeparatorChar) ? _root : _root + Path.DirectorySeparatorChar;

        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new IsoLibraryException("Refusing to delete a file outside the library folder.");
        if (Path.GetExtension(full).Equals(".iso", StringComparison.OrdinalIgnoreCase) == false)
            throw new IsoLibraryException("Refusing to delete a file that is not an .iso.");
        if (!File.Exists(full))
            throw new IsoLibraryException("The file no longer exists.");

        // The file is checked before deleting, but it could still vanish in between; File.Delete
        // does not throw for a missing file.
        File.Delete(full);
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
