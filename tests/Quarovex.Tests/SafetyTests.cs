/*
 * Checks the safety rules that decide whether a disk may be written to, the disk report built from
 * them, the wording of drive errors and how boot versions are compared. UsbStick is the baseline:
 * a removable 32 GiB USB disk with one partition that passes every rule. Each entry in Cases
 * changes one property or option, so exactly one rule can fire. DiskTests reuses UsbStick as its
 * confirmed disk.
 */
using Quarovex.Core.Devices;
using Quarovex.Core.Install;
using Quarovex.Core.Safety;

namespace Quarovex.Tests;

public class SafetyTests
{
    /// <summary>
    /// Number defaults to 3; passing another number gives a second disk that is otherwise
    /// identical.
    /// </summary>
    internal static DiskInfo UsbStick(int number = 3) => new()
    {
        Number = number,
        FriendlyName = "SanDisk Ultra",
        SerialNumber = "4C530001",
        SizeBytes = 32L << 30,
        Bus = BusKind.Usb,
        PartitionStyle = PartitionStyle.Mbr,
        IsRemovableMedia = true,
        Encryption = EncryptionState.NotEncrypted,
        Partitions =
        [
            new PartitionInfo { Number = 1, OffsetBytes = 1 << 20, SizeBytes = (32L << 30) - (1 << 20),
                TypeName = "FAT32 (0x0C)", DriveLetter = 'E', Label = "STICK", FileSystem = "FAT32" },
        ],
    };

    /// <summary>
    /// Each entry pairs a change to the baseline disk with the options it is judged under. Entries
    /// ending in -allowed or -test differ from their twins only in the option that relaxes the
    /// rule.
    /// </summary>
    private static readonly Dictionary<string, (Func<DiskInfo, DiskInfo> Change, SafetyOptions Options)> Cases = new()
    {
        ["sata"] = (d => d with { Bus = BusKind.Sata }, new()),
        ["virtual"] = (d => d with { Bus = BusKind.Virtual }, new()),
        ["virtual-test"] = (d => d with { Bus = BusKind.Virtual }, new() { AllowVirtualDisksForTesting = true }),
        ["boot"] = (d => d with { IsBoot = true }, new()),
        ["system-partition"] = (d => d with { Partitions = [d.Partitions[0] with { IsSystem = true }] }, new()),
        ["windows-drive"] = (d => d with { HostsWindowsDrive = true }, new()),
        ["pagefile"] = (d => d with { HasPageFile = true }, new()),
        ["bitlocker"] = (d => d with { Encryption = EncryptionState.Encrypted }, new()),
        ["encryption-unknown"] = (d => d with { Encryption = EncryptionState.Unknown }, new()),
        ["encryption-unknown-allowed"] = (d => d with { Encryption = EncryptionState.Unknown },
            new() { RequireKnownEncryptionState = false }),
        ["dynamic"] = (d => d with { IsDynamicOrPooled = true }, new()),
        ["offline"] = (d => d with { IsOffline = true }, new()),
        ["read-only"] = (d => d with { IsReadOnly = true }, new()),
        ["too-small"] = (d => d with { SizeBytes = 512L << 20 }, new()),
        ["too-large"] = (d => d with { SizeBytes = 5L << 40 }, new()),
        ["large"] = (d => d with { SizeBytes = 300L << 30 }, new()),
        ["fixed-usb"] = (d => d with { IsRemovableMedia = false }, new()),
        ["fixed-usb-allowed"] = (d => d with { IsRemovableMedia = false }, new() { AllowFixedUsbDisks = true }),
        ["plain"] = (d => d, new()),
    };

    [Theory]
    [InlineData("plain", "", SafetyLevel.Eligible)]
    [InlineData("sata", "S1", SafetyLevel.Blocked)]
    [InlineData("virtual", "S1", SafetyLevel.Blocked)]
    [InlineData("virtual-test", "S1", SafetyLevel.NeedsExtraConfirmation)]
    [InlineData("boot", "S2", SafetyLevel.Blocked)]
    [InlineData("system-partition", "S2", SafetyLevel.Blocked)]
    [InlineData("windows-drive", "S2", SafetyLevel.Blocked)]
    [InlineData("pagefile", "S3", SafetyLevel.Blocked)]
    [InlineData("bitlocker", "S4", SafetyLevel.NeedsExtraConfirmation)]
    [InlineData("encryption-unknown", "S4", SafetyLevel.Blocked)]
    [InlineData("encryption-unknown-allowed", "", SafetyLevel.Eligible)]
    [InlineData("dynamic", "S7", SafetyLevel.Blocked)]
    [InlineData("offline", "S5", SafetyLevel.Blocked)]
    [InlineData("read-only", "S5", SafetyLevel.Blocked)]
    [InlineData("too-small", "S6", SafetyLevel.Blocked)]
    [InlineData("too-large", "S6", SafetyLevel.Blocked)]
    [InlineData("large", "S6", SafetyLevel.NeedsExtraConfirmation)]
    [InlineData("fixed-usb", "S8", SafetyLevel.Blocked)]
    [InlineData("fixed-usb-allowed", "S8", SafetyLevel.NeedsExtraConfirmation)]
    public void Each_rule_fires_alone_and_sets_the_verdict(string name, string rule, SafetyLevel level)
    {
        var (change, options) = Cases[name];

        // The baseline is rebuilt for every case, so changes never build up between cases.
        SafetyVerdict verdict = SafetyPolicy.Evaluate(change(UsbStick()), options);

        Assert.Equal(level, verdict.Level);
        // CanBeTarget must be false exactly when the level is Blocked; disks that only carry
        // warnings can still be targets.
        Assert.Equal(level != SafetyLevel.Blocked, verdict.CanBeTarget);
        if (rule == "")
            Assert.Empty(verdict.Findings);
        else
            Assert.All(verdict.Findings, f => Assert.Equal((rule, level), (f.RuleId, f.Level)));
        // A rule case has exactly one finding and a clean case has none, so no other rule fires as
        // a side effect.
        Assert.Equal(rule == "" ? 0 : 1, verdict.Findings.Count);
    }

    [Fact]
    public void Every_rule_is_reported_and_a_block_outranks_a_warning()
    {
        var disk = UsbStick() with { Encryption = EncryptionState.Encrypted, IsOffline = true, IsReadOnly = true };

        // One warning (S4, encryption) and two blocks (S5, for offline and for read-only) are all
        // reported in the order S4, S5, S5, and the overall level is Blocked.
        SafetyVerdict verdict = SafetyPolicy.Evaluate(disk);

        Assert.Equal(SafetyLevel.Blocked, verdict.Level);
        Assert.Equal(["S4", "S5", "S5"], verdict.Findings.Select(f => f.RuleId));
        // 512 MiB appears in the message as 512 MB.
        Assert.Equal("The disk is too small (512 MB); at least 1 GB is required.",
            SafetyPolicy.Evaluate(UsbStick() with { SizeBytes = 512L << 20 }).Findings[0].Message);
    }

    [Fact]
    public void Disk_report_lists_disks_partitions_and_findings()
    {
        // Disk 4 on NVMe, marked as boot, trips S1 and S2, so the report also shows a blocked disk
        // with its findings.
        var blocked = UsbStick(4) with { Bus = BusKind.Nvme, IsBoot = true, FriendlyName = "Samsung 980" };

        string report = DiskReport.Create([UsbStick(), blocked]);

        // The disk line gives number, name, size, bus, style, a removable flag and the encryption
        // state; the partition line gives number, drive letter, size and type.
        Assert.Contains("Disk 3: SanDisk Ultra  [32 GB, Usb, Mbr, removable, BitLocker: NotEncrypted]", report);
        Assert.Contains("#1 E:       32 GB  FAT32 (0x0C)", report);
        Assert.Contains("=> Eligible", report);
        Assert.Contains("Disk 4: Samsung 980", report);
        Assert.Contains("=> Blocked", report);
        Assert.Contains("S1: Not a USB device (bus: Nvme).", report);
        Assert.Contains("S2: ", report);
    }

    [Fact]
    public void Drive_errors_tell_a_removed_drive_from_another_failure()
    {
        // Two IOExceptions with different messages and HResults: one for an unplugged device and
        // one for a full disk.
        var unplugged = new IOException("The device is not connected.", unchecked((int)0x8007048F));
        var removed = new DriveRemovedException("gone", unplugged);
        var full = new IOException("There is not enough space on the disk.", unchecked((int)0x80070070));

        Assert.True(DriveErrors.LooksRemoved(unplugged));
        Assert.True(DriveErrors.LooksRemoved(removed));
        // An unplugged-device exception wrapped as the inner exception of another type still
        // counts as removed.
        Assert.True(DriveErrors.LooksRemoved(new InvalidOperationException("wrapped", unplugged)));
        Assert.False(DriveErrors.LooksRemoved(full));
        // An InstallException does not count as removed, even when it is about space.
        Assert.False(DriveErrors.LooksRemoved(new InstallException("The boot files do not fit in the boot partition.")));

        Assert.Equal("The drive was removed or stopped responding while copying the file.",
            DriveErrors.Describe(removed, DriveActivity.CopyIso));
        // Other failures get a prefix naming the activity, followed by the exception's own
        // message.
        Assert.Equal("Installing Quarovex failed: There is not enough space on the disk.",
            DriveErrors.Describe(full, DriveActivity.Install));
        Assert.StartsWith("Updating the boot system failed: ", DriveErrors.Describe(full, DriveActivity.Update));
    }

    [Theory]
    [InlineData("1.9", "1.10", BootVersionState.UpdateAvailable)]
    [InlineData("1.10", "1.10", BootVersionState.UpToDate)]
    [InlineData("2.0", "1.10", BootVersionState.DriveIsNewer)]
    [InlineData("dev-b", "dev-a", BootVersionState.DriveIsNewer)]
    public void Boot_versions_compare_as_numbers_or_else_as_text(string onDrive, string inApp, BootVersionState state)
    {
        // 1.9 is older than 1.10 because the parts compare as numbers, 9 below 10, whereas text
        // would sort 1.9 after 1.10. dev-b and dev-a are not numbers, so they compare as text.
        Assert.Equal(state, BootVersionCheck.Compare(onDrive, inApp));
    }
}
