using Quarovex.Core.Devices;
using Quarovex.Core.Install;
using Quarovex.Core.Layout;
using Quarovex.Core.Safety;
using Microsoft.Win32.SafeHandles;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Quarovex.Disk;

/// <summary>
/// The whole-disk operations: install, update, boot menu settings, and reading the boot menu back.
/// </summary>
[SupportedOSPlatform("windows")]
public static class DiskOperations
{
    private const string StorageScope = @"\\.\root\Microsoft\Windows\Storage";

    /// <summary>
    /// Folder that receives the partition table and boot partition backups.
    /// </summary>
    public static string BackupRoot { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Quarovex",
        "backups");

    /// <summary>
    /// Full install: re-validate the target, back up the disk's partition table, run the
    /// installer for the selected layout, then hide the boot partition's drive letter.
    /// </summary>
    public static InstallResult Install(
        DiskInfo confirmedByUser,
        SafetyOptions options,
        PartitionStyle style,
        BootPayload payload,
        Action<string> log,
        IProgress<InstallProgress>? progress = null)
    {
        var enumerator = new WindowsDiskEnumerator();
        // Check the disk again immediately before writing, because the user's confirmation may be
        // stale. Validate is expected to throw if the disk changed, so nothing is written to a
        // different disk.
        var target = TargetValidator.Validate(confirmedByUser, enumerator, options);
        log($"Re-validated disk {target.Disk.Number}: unchanged since confirmation, verdict {target.Verdict.Level}.");

        var plan = LayoutPlan.Create(target.Disk.SizeBytes, style);
        using var device = PhysicalDiskSession.Open(target, log);
        // Back up the partition table before the installer overwrites it, because the layout
        // replaces whatever was on the disk.
        var backupDir = DiskBackup.Save(device, target.Disk, BackupRoot);
        log($"Backup of the old partition table areas: {backupDir}");

        // Passing null leaves that installer argument unset, while progress is forwarded as given.
        var result = Installer.Install(
            device, plan, payload, new WindowsDataFormatter(device), null, progress);

        // Hide the boot partition's drive letter so it is not modified by accident.
        HideBootPartition(device.DiskNumber, plan, log);
        return result;
    }

    /// <summary>
    /// Update: verify the disk carries a Quarovex installation, back up the existing boot code
    /// and boot partition, then run the updater with the payload from this app.
    /// </summary>
    public static UpdateResult Update(
        DiskInfo confirmedByUser,
        SafetyOptions options,
        BootPayload payload,
        Action<string> log,
        IProgress<InstallProgress>? progress = null)
    {
        var enumerator = new WindowsDiskEnumerator();
        var target = TargetValidator.Validate(confirmedByUser, enumerator, options);
        log($"Re-validated disk {target.Disk.Number}: unchanged since confirmation, verdict {target.Verdict.Level}.");

        using var device = PhysicalDiskSession.Open(target, log);
        // Inspect runs before anything is written, so a disk without a recognisable installation
        // fails here before any backup or change.
        var drive = Updater.Inspect(device);
        log($"Quarovex drive found: boot version {drive.Info.BootVersion}, {drive.Table.Style}, disk id {drive.Table.DiskId}.");

        // Each update gets its own timestamped folder under the disk number, so repeated updates
        // never overwrite earlier backups.
        var backupDir = Path.Combine(
            BackupRoot,
            $"disk{target.Disk.Number}-update",
            DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        log($"Backup of the boot code and boot partition: {Updater.Backup(device, drive, backupDir)}");

        // Update takes no plan and relies on the layout already on the disk, found by Inspect.
        var result = Updater.Update(device, payload, progress);

        // Remount the boot partition so we can hide its letter again.
        device.ReleaseVolumesAndRescan();
        HideBootPartition(device.DiskNumber, drive.Plan, log);
        return result;
    }

    /// <summary>
    /// Boot menu only: verify the disk carries a Quarovex installation with the same boot
    /// version as this app, then write the menu settings and background.
    /// </summary>
    public static void ApplyBootMenu(
        DiskInfo confirmedByUser,
        SafetyOptions options,
        BootPayload payload,
        BootMenuSettings settings,
        byte[]? backgroundJpeg,
        Action<string> log)
    {
        var enumerator = new WindowsDiskEnumerator();
        var target = TargetValidator.Validate(confirmedByUser, enumerator, options);
        using var device = PhysicalDiskSession.Open(target, log);
        var drive = Updater.Inspect(device);
        // Menu settings are written in the format of this app's payload, so a drive with a
        // different boot version must be updated first.
        if (drive.Info.BootVersion != payload.BootVersion)
        {
            throw new InstallException(
                $"This drive has boot system {drive.Info.BootVersion}, but this app carries " +
                $"{payload.BootVersion}. Use \"Update boot system\" on the Devices page first, " +
                "then save the boot menu settings.");
        }

        BootMenu.Apply(device, drive.Plan, payload, settings, backgroundJpeg);
        // Flush before releasing volumes so the settings and background reach the disk ahead of
        // the rescan.
        device.Flush();
        log($"Boot menu settings written: theme {settings.ThemeId}, background " +
            $"{(settings.HasCustomBackground ? "custom picture" : "none")}, " +
            $"resolution {settings.Resolution}, timeout {settings.TimeoutSeconds}.");

        device.ReleaseVolumesAndRescan();
        HideBootPartition(device.DiskNumber, drive.Plan, log);
    }

    /// <summary>
    /// Read-only: the boot menu settings and background.
    /// </summary>
    public static (QuarovexDrive Drive, BootMenuSettings Settings) ReadBootMenu(int diskNumber)
    {
        // Opened through a reader, not a validated session, because this path only reads.
        using var device = RawDiskReader.Open(diskNumber);
        var drive = Updater.Inspect(device);
        return (drive, BootMenu.Read(device, drive.Plan));
    }

    /// <summary>
    /// Find the boot partition Windows mounted (by its exact offset on this disk) and
    /// remove its drive letter.
    /// </summary>
    private static void HideBootPartition(
        int diskNumber, LayoutPlan plan, Action<string> log)
    {
        try
        {
            // Poll up to ten times at 500 ms, so Windows gets about five seconds to surface the
            // partition after the rescan. A missing partition uses the whole budget, while an
            // unmounted one stops after attempt 4.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                using var searcher = new ManagementObjectSearcher(
                    StorageScope,
                    $"SELECT * FROM MSFT_Partition WHERE DiskNumber = {diskNumber}");
                using var partition = searcher.Get().Cast<ManagementObject>()
                    .FirstOrDefault(p => Convert.ToInt64(p["Offset"]) == plan.Efi.OffsetBytes);
                if (partition is null)
                {
                    // The partition may not be visible yet; wait and poll again.
                    Thread.Sleep(500);
                    continue;
                }
                // DriveLetter comes back as a char, and an unassigned letter is not a letter
                // character, so only a real mount point is removed.
                if (partition["DriveLetter"] is char letter && char.IsLetter(letter))
                {
                    using var method = partition.GetMethodParameters("RemoveAccessPath");
                    method["AccessPath"] = $"{letter}:\\";
                    using var result = partition.InvokeMethod("RemoveAccessPath", method, null);
                    log($"Boot partition: removed drive letter {letter}: " +
                        $"(result {result?["ReturnValue"]}).");
                    return;
                }
                // Partition found but not mounted yet — keep polling.
                if (attempt >= 4) return; // Fine: nothing mounted it.
                Thread.Sleep(500);
            }
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or COMException)
        {
            log($"Note: could not hide the boot partition's drive letter: {ex.Message}");
        }
    }
}

/// <summary>
/// Classification of a partition type by its MBR type byte or GPT type GUID.
/// </summary>
internal static class PartitionTypes
{
    public static bool IsDynamicOrPooled(int? mbrType, string? gptType)
    {
        // A GPT type GUID takes precedence, and the MBR byte is checked only when no GUID is
        // given.
        if (!string.IsNullOrEmpty(gptType))
        {
            // Braces are stripped and case is normalised so both "{guid}" and bare forms match the
            // uppercase keys.
            var key = gptType.Trim('{', '}').ToUpperInvariant();
            return key is "5808C8AA-7E8F-42E0-85D2-E1E90434CFB3"    // LDM metadata
                       or "AF9B60A0-1431-4F62-BC68-3311714A69AD"    // LDM data
                       or "E75CAF8F-F680-4CEE-AFA3-B001E56EFC2D";   // Storage Spaces
        }
        // A null MBR type compares unequal, so it yields false.
        return mbrType == 0x42;
    }

    public static string Describe(int? mbrType, string? gptType)
    {
        if (!string.IsNullOrEmpty(gptType))
        {
            var key = gptType.Trim('{', '}').ToUpperInvariant();
            return key switch
            {
                "C12A7328-F81F-11D2-BA4B-00A0C93EC93B" => "EFI System",
                "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7" => "Basic Data",
                "E3C9E316-0B5C-4DB8-817D-F92DF00215AE" => "Microsoft Reserved",
                "DE94BBA4-06D1-4D40-A16A-BFD50179D6AC" => "Windows Recovery",
                "21686148-6449-6E6F-744E-656564454649" => "BIOS Boot",
                "0FC63DAF-8483-4772-8E79-3D69D8477DE4" => "Linux Filesystem",
                _ => "GPT " + key,
            };
        }
        // Neither a GPT GUID nor an MBR byte is available.
        if (mbrType is null) return "Unknown";
        return mbrType.Value switch
        {
            0x07 => "NTFS / exFAT (0x07)",
            0x0B or 0x0C => $"FAT32 (0x{mbrType:X2})",
            0x06 or 0x0E => $"FAT16 (0x{mbrType:X2})",
            0xEF => "EFI System (0xEF)",
            0x83 => "Linux (0x83)",
            0x27 => "Windows Recovery (0x27)",
            0xEE => "GPT Protective (0xEE)",
            _ => $"MBR type 0x{mbrType:X2}",
        };
    }
}
