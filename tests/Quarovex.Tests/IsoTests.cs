/*
 * Covers the ISO library kept in a folder on a drive. That includes adding images with copy,
 * verification and progress reports, listing, removing, refusals, cleanup after a failure, and
 * classifying images by the files inside them. Each test gets a source folder and a drive folder.
 * Library builds an IsoLibrary over the drive folder with callbacks for free space and file
 * system, so low space or a FAT32 drive can be faked. Progress is captured with Reports, whose
 * callback can also cancel the copy or delete the drive folder in the middle of it.
 */
using DiscUtils.Iso9660;
using Quarovex.Core.Iso;
using Quarovex.Core.Safety;

namespace Quarovex.Tests;

public class IsoTests : IDisposable
{
    private readonly TempDir _source = new();
    private readonly TempDir _drive = new();

    public void Dispose()
    {
        _source.Dispose();
        _drive.Dispose();
    }

    /// <summary>Reports on the caller's thread, so the test sees every report before it checks.</summary>
    private sealed class Reports<T>(Action<T>? onReport = null) : IProgress<T>
    {
        public List<T> All { get; } = [];

        public void Report(T value)
        {
            All.Add(value);
            // The callback runs after the report has been recorded, inside the copy, so it can
            // interfere with the copy as early as the first report.
            onReport?.Invoke(value);
        }
    }

    /// <summary>
    /// The default size of 3 MiB plus 17 bytes is not a whole number of MiB. The byte pattern
    /// repeats every 251 bytes, so a block written at the wrong offset would not compare equal.
    /// </summary>
    private string SourceIso(string name, int bytes = 3 * 1024 * 1024 + 17)
    {
        string path = _source.File(name);
        File.WriteAllBytes(path, Enumerable.Range(0, bytes).Select(i => (byte)(i % 251)).ToArray());
        // Sets a fixed modification time that Add must carry over to the copy.
        File.SetLastWriteTime(path, new DateTime(2024, 5, 6, 7, 8, 10));
        return path;
    }

    private IsoLibrary Library(long free = long.MaxValue, string fileSystem = "exFAT")
        => new(_drive.Path, () => free, () => fileSystem);

    [Fact]
    public async Task Add_copies_verifies_and_reports_progress()
    {
        string source = SourceIso("Ubuntu 24.04.iso");
        var progress = new Reports<CopyProgress>();

        IsoFile added = await Library().AddAsync(source, progress);

        // RelativePath starts with a slash and is measured from the library folder.
        Assert.Equal("/Ubuntu 24.04.iso", added.RelativePath);
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(added.FullPath));
        Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 10), added.ModifiedLocal);
        Assert.Equal("Name contains spaces; booting such names is untested.", added.NameWarning);
        // Copying reports come first and the last of them is at full size; a Verifying report,
        // also at full size, ends the sequence.
        Assert.Equal(CopyPhase.Copying, progress.All[0].Phase);
        Assert.Equal(new CopyProgress(CopyPhase.Copying, added.SizeBytes, added.SizeBytes),
            progress.All.Last(p => p.Phase == CopyPhase.Copying));
        Assert.Equal(new CopyProgress(CopyPhase.Verifying, added.SizeBytes, added.SizeBytes), progress.All[^1]);
        // Only the finished image remains on the drive, with no temporary file beside it.
        Assert.Equal(["Ubuntu 24.04.iso"], Directory.GetFiles(_drive.Path).Select(Path.GetFileName));
    }

    [Fact]
    public void List_goes_three_folders_deep_skips_hidden_folders_and_sorts_by_path()
    {
        // c.ISO checks that the extension is matched regardless of case. a/b/c/deep.iso lies three
        // folders down and is listed, while a/b/c/d/too-deep.iso lies four down and is skipped.
        // notes.txt and the .hidden folder are left out.
        foreach (string rel in new[] { "b.iso", "A/c.ISO", "A/notes.txt", "a/b/c/deep.iso", "a/b/c/d/too-deep.iso", ".hidden/x.iso" })
        {
            string full = Path.Combine(_drive.Path, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllBytes(full, [1, 2]);
        }

        var listed = Library().List().Select(f => f.RelativePath).ToList();

        // /a/b/c/deep.iso sorts before /A/c.ISO, which a plain ordinal comparison would not
        // produce, since it puts upper case first.
        Assert.Equal(["/a/b/c/deep.iso", "/A/c.ISO", "/b.iso"], listed);
    }

    [Fact]
    public void Remove_deletes_an_image_and_refuses_anything_else()
    {
        var library = Library();
        File.WriteAllBytes(_drive.File("old.iso"), [1]);
        File.WriteAllBytes(_drive.File("keep.txt"), [1]);
        IsoFile old = library.List().Single();

        library.Remove(old);

        Assert.False(File.Exists(old.FullPath));
        // Removing the same image a second time is refused because the file is gone.
        Assert.Contains("no longer exists", Assert.Throws<IsoLibraryException>(() => library.Remove(old)).Message);
        Assert.Contains("not an .iso", Assert.Throws<IsoLibraryException>(() =>
            library.Remove(old with { FullPath = _drive.File("keep.txt") })).Message);
        Assert.Contains("outside the library", Assert.Throws<IsoLibraryException>(() =>
            library.Remove(old with { FullPath = _drive.Path + "2/x.iso" })).Message);
        Assert.True(File.Exists(_drive.File("keep.txt")));
    }

    [Fact]
    public async Task Add_refuses_what_cannot_or_should_not_be_copied()
    {
        string iso = SourceIso("linux.iso");
        File.WriteAllBytes(_drive.File("taken.iso"), [1]);
        // taken.iso exists on the drive and, with different content, in the source folder, so
        // there are two distinct kinds of name clash.
        File.Copy(iso, _source.File("taken.iso"));
        File.WriteAllBytes(_source.File("notes.txt"), [1]);
        string huge = _source.File("huge.iso");
        // SetLength makes a 4 GiB file without writing data; that is one byte more than a single
        // FAT32 file can hold.
        using (var f = File.Create(huge)) f.SetLength(4L << 30);

        async Task<string> Refusal(IsoLibrary library, string path) =>
            (await Assert.ThrowsAsync<IsoLibraryException>(() => library.AddAsync(path))).Message;

        Assert.Equal("Only .iso files can be added.", await Refusal(Library(), _source.File("notes.txt")));
        Assert.StartsWith("File not found", await Refusal(Library(), _source.File("missing.iso")));
        // Picking a file that already sits in the library gets a different refusal from a name
        // clash with a file from elsewhere.
        Assert.Equal("This file is already in the library.", await Refusal(Library(), _drive.File("taken.iso")));
        Assert.Contains("already exists on the drive", await Refusal(Library(), _source.File("taken.iso")));
        // The source of 3 MiB plus 17 bytes is shown as 3 MB, against the 1 MiB of free space
        // faked here.
        Assert.Equal("Not enough free space: 3 MB needed, 1 MB available.", await Refusal(Library(free: 1 << 20), iso));
        Assert.Contains("FAT32 drive cannot store", await Refusal(Library(fileSystem: "FAT32"), huge));
        // None of the refusals left anything on the drive.
        Assert.Equal(["taken.iso"], Directory.GetFiles(_drive.Path).Select(Path.GetFileName));
    }

    [Fact]
    public async Task A_cancelled_copy_leaves_no_partial_file()
    {
        string iso = SourceIso("linux.iso");
        using var cancel = new CancellationTokenSource();
        // Cancels at the first progress report, so the copy stops part-way.
        var progress = new Reports<CopyProgress>(_ => cancel.Cancel());

        // ThrowsAnyAsync also accepts TaskCanceledException, which derives from
        // OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Library().AddAsync(iso, progress, true, cancel.Token));

        // Not even a partial file remains after the cancellation.
        Assert.Empty(Directory.GetFileSystemEntries(_drive.Path));
    }

    [Fact]
    public async Task A_library_that_vanishes_during_a_copy_reports_the_drive_as_removed()
    {
        string iso = SourceIso("linux.iso");
        var progress = new Reports<CopyProgress>(_ =>
        {
            // Deletes the whole drive folder at the first report, so the rest of the copy fails
            // with an IOException.
            if (Directory.Exists(_drive.Path)) Directory.Delete(_drive.Path, recursive: true);
        });

        var ex = await Assert.ThrowsAsync<DriveRemovedException>(() => Library().AddAsync(iso, progress, verify: false));

        // The original IOException is kept as the inner exception, and the .quarovex-partial file
        // that the copy was writing is gone.
        Assert.IsAssignableFrom<IOException>(ex.InnerException);
        Assert.False(File.Exists(_drive.File("linux.iso.quarovex-partial")));
        Assert.Equal("The drive was removed or stopped responding while copying the file.",
            DriveErrors.Describe(ex, DriveActivity.CopyIso));
    }

    [Theory]
    [InlineData(IsoKind.WindowsSetup, "sources/boot.wim", "sources/install.esd")]
    [InlineData(IsoKind.WinPe, "sources/boot.wim")]
    [InlineData(IsoKind.UbuntuCasper, "casper/vmlinuz", "boot/grub/loopback.cfg")]
    [InlineData(IsoKind.DebianLive, "live/vmlinuz", "live/initrd.img")]
    [InlineData(IsoKind.LinuxLoopbackCfg, "live/vmlinuz", "boot/grub/loopback.cfg")]
    [InlineData(IsoKind.Unknown, "readme.txt")]
    public void Classifier_recognises_an_image_by_its_marker_files(IsoKind kind, params string[] files)
    {
        // Builds a real ISO 9660 image with Joliet names that contains only the marker files, each
        // holding one byte. CDBuilder takes paths separated by backslashes.
        var builder = new CDBuilder { UseJoliet = true, VolumeIdentifier = "TEST" };
        foreach (string file in files)
            builder.AddFile(file.Replace('/', '\\'), "x"u8.ToArray());
        string path = _source.File("image.iso");
        builder.Build(path);

        IsoClassification result = IsoClassifier.Classify(path);

        Assert.Equal(kind, result.Kind);
        // Only the four named kinds are marked as experimentally bootable; LinuxLoopbackCfg and
        // Unknown get no boot support. An image with both casper/vmlinuz and
        // boot/grub/loopback.cfg is classified as UbuntuCasper.
        Assert.Equal(kind is IsoKind.WindowsSetup or IsoKind.WinPe or IsoKind.UbuntuCasper or IsoKind.DebianLive
            ? BootSupport.Experimental : BootSupport.None, result.Support);
    }

    [Fact]
    public void Classifier_reports_a_file_that_is_not_an_iso()
    {
        string path = SourceIso("fake.iso", 64 * 1024);

        // 64 KiB of pattern bytes with an .iso name, and a file that does not exist, both classify
        // as NotAnIso instead of throwing.
        Assert.Equal(IsoKind.NotAnIso, IsoClassifier.Classify(path).Kind);
        Assert.Equal(IsoKind.NotAnIso, IsoClassifier.Classify(_source.File("missing.iso")).Kind);
    }
}
