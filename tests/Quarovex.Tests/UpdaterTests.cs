/*
 * Tests for updating an installed drive. Each test builds a disk image, either with Images.Install
 * or by writing a partition table by hand. It then calls Updater.Update, Inspect or Backup and
 * checks what was written or why the drive was refused. Image files and backup folders go into one
 * TempDir, which is deleted when the test class is disposed.
 */
using DiscUtils.Ntfs;
using Quarovex.Core.Devices;
using Quarovex.Core.Install;
using Quarovex.Core.Layout;

namespace Quarovex.Tests;

public class UpdaterTests : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    [Fact]
    public void Update_writes_new_boot_files_and_keeps_the_users_settings_theme_and_isos()
    {
        var (device, plan, installed) = Images.Install(_dir, PartitionStyle.Gpt);
        using var _device = device;
        BootPayload old = Images.Payload.Value;
        var settings = new BootMenuSettings { HasCustomBackground = true, TimeoutSeconds = 5, TextSize = "xlarge" };
        // These bytes only begin like a JPEG. The test checks that they come back byte for byte
        // after the update, not that they form a valid image.
        byte[] jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 9, 8, 7];
        BootMenu.Apply(device, plan, old, settings, jpeg);
        // Puts a 3-byte file on the data partition so that the end of the test can show the update
        // left user files there alone.
        using (var stream = new PartitionStream(device, plan.Data, writable: true))
        using (var ntfs = new NtfsFileSystem(stream))
        using (var iso = ntfs.OpenFile("linux.iso", FileMode.Create))
            iso.Write([1, 2, 3]);
        // Differs from the installed payload only in BootVersion, so the update should change
        // nothing visible but the version.
        var newer = new BootPayload
        {
            BootVersion = "2.0.0", GrubVersion = old.GrubVersion, BootImage = old.BootImage,
            CoreImage = old.CoreImage, BootPartitionFiles = old.BootPartitionFiles,
        };
        var steps = new List<InstallStep>();

        UpdateResult result = Updater.Update(device, newer, new SyncProgress<InstallProgress>(p => steps.Add(p.Step)));

        Assert.Equal(new UpdateResult(old.BootVersion, "2.0.0"), result);
        // Distinct collapses repeated reports of the same step, so this checks the order in which
        // each step first appears.
        Assert.Equal([InstallStep.BootCode, InstallStep.BootPartition, InstallStep.Verify, InstallStep.Done], steps.Distinct());
        QuarovexDrive drive = Updater.Inspect(device);
        // The with expression requires every other field of the drive info to match the first
        // install.
        Assert.Equal(installed.Info with { BootVersion = "2.0.0" }, drive.Info);
        Assert.Equal(settings, BootMenu.Read(device, plan));
        Assert.Equal(jpeg, BootPartitionWriter.ReadUserFiles(device, plan, newer)["quarovex/themes/custom/background.jpg"]);
        using (var stream = new PartitionStream(device, plan.Data, writable: false))
        using (var ntfs = new NtfsFileSystem(stream))
            Assert.Equal(3, ntfs.GetFileLength("linux.iso"));
        Installer.Verify(device, plan, newer, new ImageNtfsFormatter());
    }

    [Fact]
    public void Inspect_refuses_a_blank_disk_and_a_layout_json_of_another_disk()
    {
        using (var blank = ImageFileDevice.Create(_dir.File("blank.img"), Images.Size))
            Assert.Equal("This is not a Quarovex drive: it has no partition table. Nothing was written.",
                Assert.Throws<InstallException>(() => Updater.Inspect(blank)).Message);

        var (device, plan, _) = Images.Install(_dir, PartitionStyle.Mbr);
        using var _device = device;
        // Rewriting the table with fresh random IDs leaves the layout JSON on the drive describing
        // a disk that no longer matches.
        PartitionTableWriter.Write(device, plan, LayoutIds.NewRandom());

        Assert.Contains("belongs to another disk", Assert.Throws<InstallException>(() => Updater.Inspect(device)).Message);
    }

    [Fact]
    public void Inspect_refuses_partitions_that_are_not_where_the_plan_puts_them()
    {
        using var device = ImageFileDevice.Create(_dir.File("disk.img"), Images.Size);
        LayoutPlan plan = LayoutPlan.Create(Images.Size, PartitionStyle.Mbr);
        // Shrinking the data partition to 4096 sectors gives a table whose partitions differ from
        // what LayoutPlan.Create computes for this size.
        PartitionTableWriter.Write(device, plan with { Partitions = [plan.Data with { SectorCount = 4096 }, plan.Efi] },
            LayoutIds.NewRandom());

        Assert.Contains("not where Quarovex puts them", Assert.Throws<InstallException>(() => Updater.Inspect(device)).Message);
    }

    [Fact]
    public void Backup_holds_exactly_the_areas_an_update_overwrites()
    {
        var (device, plan, _) = Images.Install(_dir, PartitionStyle.Mbr);
        using var _device = device;

        string folder = Updater.Backup(device, Updater.Inspect(device), _dir.File("backup/update"));

        byte[] Area(long offset, long length)
        {
            var bytes = new byte[length];
            device.Read(offset, bytes);
            return bytes;
        }
        Assert.Equal(Area(0, 512), File.ReadAllBytes(Path.Combine(folder, "sector0.bin")));
        // Sectors 1 through 2047, that is 2047 × 512 = 1,048,064 bytes, ending exactly at 1 MiB.
        Assert.Equal(Area(512, 2047 * 512), File.ReadAllBytes(Path.Combine(folder, "core-image-area.bin")));
        // The whole EFI partition is copied, from its offset for its full size.
        Assert.Equal(Area(plan.Efi.OffsetBytes, plan.Efi.SizeBytes), File.ReadAllBytes(Path.Combine(folder, "boot-partition.bin")));
    }
}
