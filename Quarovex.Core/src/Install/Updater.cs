using Quarovex.Core.Devices;
using Quarovex.Core.Layout;

namespace Quarovex.Core.Install;

/// <summary>
/// A drive that Quarovex already owns, as <see cref="Updater.Inspect"/> found it: its
/// layout.json, its partition table and the plan that table was made from.
/// </summary>
public sealed record QuarovexDrive(LayoutInfo Info, ReadPartitionTable Table, LayoutPlan Plan);

/// <summary>The boot versions before and after an update.</summary>
public sealed record UpdateResult(string OldVersion, string NewVersion);

/// <summary>
/// Updates the boot files of a drive Quarovex already owns: the boot code and the boot
/// partition are written again, the user's own files on the boot partition are carried over,
/// and the data partition with the ISO files is not touched.
/// </summary>
public static class Updater
{
    /// <summary>
    /// Reads the drive and checks that it is a Quarovex drive: its partitions are exactly where
    /// the plan for this disk puts them, and the layout.json on its boot partition belongs to this
    /// disk. Nothing is written.
    /// </summary>
    public static QuarovexDrive Inspect(IBlockDevice device)
    {
        ReadPartitionTable table;
        LayoutPlan plan;
        try
        {
            table = PartitionTableReader.Read(device);
            if (table.Style == PartitionStyle.Raw)
                throw NotQuarovex("it has no partition table");
            plan = LayoutPlan.Create(device.SizeBytes, table.Style);
        }
        catch (LayoutException ex)
        {
            throw NotQuarovex(ex.Message.TrimEnd('.'));
        }

        bool matches = table.Partitions.Count == plan.Partitions.Count
            && plan.Partitions.All(p => table.Partitions.Any(t =>
                t.Number == p.Number && t.StartLba == p.StartLba && t.SectorCount == p.SectorCount));
        if (!matches)
            throw NotQuarovex("its partitions are not where Quarovex puts them");

        LayoutInfo info = BootPartitionWriter.ReadLayoutInfo(device, plan.Efi.OffsetBytes, plan.Efi.SizeBytes)
            ?? throw NotQuarovex("its boot partition has no Quarovex layout.json");
        if (info.DiskId != table.DiskId)
            throw NotQuarovex("the layout.json on its boot partition belongs to another disk");

        return new QuarovexDrive(info, table, plan);
    }

    private static InstallException NotQuarovex(string reason) =>
        new($"This is not a Quarovex drive: {reason}. Nothing was written.");

    /// <summary>
    /// Saves what an update overwrites into <paramref name="directory"/> (created if needed):
    /// the first sector, the core image area and the whole boot partition. Returns the folder.
    /// </summary>
    public static string Backup(IBlockDevice device, QuarovexDrive drive, string directory)
    {
        Directory.CreateDirectory(directory);
        var (coreStart, coreSectors) = drive.Plan.CoreImageArea;

        SaveArea(device, Path.Combine(directory, "sector0.bin"), 0, LayoutPlan.SectorSize);
        SaveArea(device, Path.Combine(directory, "core-image-area.bin"),
            coreStart * LayoutPlan.SectorSize, coreSectors * LayoutPlan.SectorSize);
        SaveArea(device, Path.Combine(directory, "boot-partition.bin"),
            drive.Plan.Efi.OffsetBytes, drive.Plan.Efi.SizeBytes);
        return directory;
    }

    private static void SaveArea(IBlockDevice device, string path, long offset, long length)
    {
        using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        // Read in 1 MiB steps, so a 32 MiB partition never sits in memory whole.
        var buffer = new byte[1024 * 1024];
        for (long done = 0; done < length; done += buffer.Length)
        {
            var chunk = buffer.AsSpan(0, (int)Math.Min(buffer.Length, length - done));
            device.Read(offset + done, chunk);
            file.Write(chunk);
        }
    }

    /// <summary>
    /// Writes the boot code and the boot partition again from <paramref name="payload"/>,
    /// keeping the user's files and the disk's identity, and verifies both by reading them back.
    /// </summary>
    public static UpdateResult Update(IBlockDevice device, BootPayload payload,
        IProgress<InstallProgress>? progress = null)
    {
        QuarovexDrive drive = Inspect(device);
        LayoutPlan plan = drive.Plan;

        // All checks run before the first write, as in Installer.Install.
        BootCodeWriter.Prepare(payload, plan);
        if (payload.BootPartitionBytes > plan.Efi.SizeBytes * 3 / 4)
            throw new InstallException("The boot files do not fit in the boot partition.");
        var userFiles = BootPartitionWriter.ReadUserFiles(device, plan, payload);

        void Report(InstallStep step, string message, double fraction)
            => progress?.Report(new InstallProgress(step, message, fraction));

        Report(InstallStep.BootCode, "Writing the Legacy BIOS boot code", 0.05);
        BootCodeWriter.Write(device, payload, plan);

        Report(InstallStep.BootPartition, "Writing the boot partition", 0.10);
        var info = drive.Info with { BootVersion = payload.BootVersion };
        BootPartitionWriter.Write(device, plan, payload, info,
            (done, total) => Report(InstallStep.BootPartition, $"Copying boot files ({done} of {total})",
                0.10 + 0.70 * done / total),
            userFiles);
        device.Flush();

        Report(InstallStep.Verify, "Verifying everything that was written", 0.85);
        BootCodeWriter.Verify(device, payload, plan);
        if (BootPartitionWriter.Verify(device, plan, payload) != info)
            throw new InstallException("Verification failed: layout.json on the boot partition does not match.");

        Report(InstallStep.Done, "The boot system was updated", 1.0);
        return new UpdateResult(drive.Info.BootVersion, payload.BootVersion);
    }
}
