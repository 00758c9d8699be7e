/*
 * Checks two things. First, that the disk the user confirmed is looked up again among the disks
 * attached now, before anything is written. Second, that the pre-write backup stores the right
 * byte ranges. A small enumerator stub feeds TargetValidator a fixed list, and the fixtures reuse
 * SafetyTests.UsbStick, which is disk 3 unless another number is given.
 */
using Quarovex.Core.Devices;
using Quarovex.Core.Layout;
using Quarovex.Core.Safety;
using Quarovex.Disk;

namespace Quarovex.Tests;

public class DiskTests
{
    private sealed class Disks(params DiskInfo[] disks) : IDiskEnumerator
    {
        /// <summary>
        /// Returns exactly the disks it was built with, in the given order.
        /// </summary>
        public IReadOnlyList<DiskInfo> GetDisks() => disks;
    }

    [Fact]
    public void An_unchanged_disk_passes_with_its_current_state_and_verdict()
    {
        DiskInfo confirmed = SafetyTests.UsbStick();
        DiskInfo now = confirmed with { Encryption = EncryptionState.Encrypted };

        // The current list holds disk 1 and a disk-3 entry that differs from the confirmed disk
        // only in encryption. Validate must return that current entry, not the confirmed copy, and
        // judge the disk as it is now: Encrypted gives NeedsExtraConfirmation.
        ValidatedTarget target = TargetValidator.Validate(confirmed, new Disks(SafetyTests.UsbStick(1), now), new SafetyOptions());

        Assert.Same(now, target.Disk);
        Assert.Equal(SafetyLevel.NeedsExtraConfirmation, target.Verdict.Level);
    }

    [Theory]
    [InlineData("serial", "changed since you confirmed it")]
    [InlineData("size", "changed since you confirmed it")]
    [InlineData("gone", "no longer attached")]
    [InlineData("blocked", "will not write to disk 3: A Windows page file")]
    public void A_changed_missing_or_now_blocked_disk_is_refused(string change, string message)
    {
        DiskInfo confirmed = SafetyTests.UsbStick();
        // A changed serial number or size counts as a different disk. Disk 3 being absent means it
        // is no longer attached. A page file on it makes the current disk blocked.
        DiskInfo[] now = change switch
        {
            "serial" => [confirmed with { SerialNumber = "OTHER" }],
            "size" => [confirmed with { SizeBytes = 64L << 30 }],
            "gone" => [SafetyTests.UsbStick(4)],
            _ => [confirmed with { HasPageFile = true }],
        };

        var ex = Assert.Throws<DiskAccessException>(() => TargetValidator.Validate(confirmed, new Disks(now), new SafetyOptions()));

        Assert.Contains(message, ex.Message);
        // Every refusal must end by saying that nothing was written.
        Assert.EndsWith("Nothing was written.", ex.Message);
    }

    [Fact]
    public void Disk_backup_holds_the_first_MiB_and_the_last_33_sectors()
    {
        using var dir = new TempDir();
        using var device = ImageFileDevice.Create(dir.File("disk.img"), Images.Size);
        PartitionTableWriter.Write(device, LayoutPlan.Create(Images.Size, PartitionStyle.Gpt), LayoutIds.NewRandom());
        DiskInfo disk = SafetyTests.UsbStick() with { SizeBytes = Images.Size };

        string folder = DiskBackup.Save(device, disk, dir.File("backups"));

        var head = new byte[1 << 20];
        // The tail is the last 33 sectors, which hold the backup GPT: the 32-sector entry array
        // followed by the one-sector header.
        var tail = new byte[33 * 512];
        device.Read(0, head);
        device.Read(Images.Size - tail.Length, tail);
        // The backup folder's name begins with disk3, taken from the disk number.
        Assert.StartsWith(Path.Combine(dir.File("backups"), "disk3"), folder);
        Assert.Equal(head, File.ReadAllBytes(Path.Combine(folder, "first-mib.bin")));
        Assert.Equal(tail, File.ReadAllBytes(Path.Combine(folder, "last-sectors.bin")));
        Assert.Contains(disk.Identity, File.ReadAllText(Path.Combine(folder, "disk.txt")));
    }
}
