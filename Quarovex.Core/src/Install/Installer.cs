/*
 * Installs onto a whole disk in a fixed order and then proves the result by reading it back.
 * Install checks the device size, the plan, the boot code and the payload size before the first
 * write, so a failed check leaves the disk untouched. It then writes the partition table, boot
 * code and boot partition, flushes, formats the data partition, flushes again, and calls Verify.
 * Verify also works on its own, and ties layout.json to the disk through the disk id.
 */
using Quarovex.Core.Layout;

namespace Quarovex.Core.Install;

/// <summary>
/// Installs Quarovex onto a blank disk.
/// </summary>
/// <remarks>
/// Order: checks first, then the partition table, then the GRUB code, then the files,
/// and finally read back and verify every byte.
/// </remarks>
public static class Installer
{
    public const string DataLabel = "QUAROVEX";

    /// <summary>
    /// Writes the partition table, the boot code and the boot files, formats the data
    /// partition and verifies the result.
    /// </summary>
    public static InstallResult Install(
        IBlockDevice device, LayoutPlan plan, BootPayload payload,
        IDataPartitionFormatter dataFormatter, LayoutIds? ids = null, IProgress<InstallProgress>? progress = null)
    {
        // The same ids go into the partition table and, as text, into layout.json, so Verify can
        // match the two.
        ids ??= LayoutIds.NewRandom();

        if (device.SizeBytes != plan.TotalSectors * LayoutPlan.SectorSize)
        {
            throw new InstallException("The install plan was made for a disk of a different size.");
        }

        plan.Validate();
        BootCodeWriter.Prepare(payload, plan);

        // This is the same three-quarters limit BootPartitionWriter.Write enforces, checked here
        // before anything is written; a 64 MiB boot partition takes at most 48 MiB of files.
        if (payload.BootPartitionBytes > plan.Efi.SizeBytes * 3 / 4)
        {
            throw new InstallException("The boot files do not fit in the boot partition.");
        }

        void Report(InstallStep step, string message, double fraction)
            => progress?.Report(new InstallProgress(step, message, fraction));

        Report(InstallStep.PartitionTable, $"Writing the {plan.Style.ToString().ToUpperInvariant()} partition table", 0.02);
        PartitionTableWriter.Write(device, plan, ids);

        Report(InstallStep.BootCode, "Writing the Legacy BIOS boot code", 0.08);
        BootCodeWriter.Write(device, payload, plan);

        // Verify compares this text for equality with the disk id read back from the table, so it
        // must be in the same form: 8 hex digits for an MBR signature, or an uppercase GUID.
        string diskIdText = plan.Style == Devices.PartitionStyle.Mbr
            ? ids.MbrDiskSignature.ToString("X8")
            : ids.GptDiskGuid.ToString().ToUpperInvariant();

        var info = new LayoutInfo(
            LayoutPlan.LayoutVersion,
            payload.BootVersion,
            plan.Style.ToString().ToUpperInvariant(),
            diskIdText,
            DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"));

        Report(InstallStep.BootPartition, "Creating the boot partition", 0.12);

        // Copying fills the range from 0.12 to 0.60; after 3 of 12 files the fraction is 0.12 +
        // 0.48 * 3 / 12 = 0.24.
        BootPartitionWriter.Write(device, plan, payload, info,
            (done, total) => Report(InstallStep.BootPartition, $"Copying boot files ({done} of {total})",
                0.12 + 0.48 * done / total));

        // Pushes the boot partition writes to the device before the data partition is formatted
        // and the disk is read back.
        device.Flush();

        Report(InstallStep.DataPartition, $"Formatting the data partition ({dataFormatter.FileSystemName})", 0.62);
        dataFormatter.Format(device, plan, DataLabel);
        device.Flush();

        Report(InstallStep.Verify, "Verifying everything that was written", 0.80);
        // Checks what is actually on the device, not what was intended to be written.
        var result = Verify(device, plan, payload, dataFormatter);

        Report(InstallStep.Done, "Quarovex was installed", 1.0);
        return result;
    }

    /// <summary>
    /// Reads the disk back and checks that it is the requested Quarovex installation.
    /// </summary>
    public static InstallResult Verify(IBlockDevice device, LayoutPlan plan, BootPayload payload,
        IDataPartitionFormatter dataFormatter)
    {
        var table = PartitionTableReader.Read(device);

        if (table.Style != plan.Style)
        {
            throw new InstallException($"Verification failed: the partition table is {table.Style}, expected {plan.Style}.");
        }

        // Together with the loop below, this requires each planned partition to be present at its
        // exact start and length, with no extras.
        if (table.Partitions.Count != plan.Partitions.Count)
        {
            throw new InstallException("Verification failed: wrong number of partitions.");
        }

        foreach (var expected in plan.Partitions)
        {
            // SingleOrDefault throws if two read partitions share a number.
            var found = table.Partitions.SingleOrDefault(p => p.Number == expected.Number);
            if (found is null || found.StartLba != expected.StartLba || found.SectorCount != expected.SectorCount)
            {
                throw new InstallException($"Verification failed: partition {expected.Number} ({expected.Name}) is not where it should be.");
            }
        }

        BootCodeWriter.Verify(device, payload, plan);
        // Compares every payload file byte for byte, then returns the layout.json found on the
        // partition.
        LayoutInfo info = BootPartitionWriter.Verify(device, plan, payload);

        // A layout.json left from another disk's install fails here even if all the files match.
        if (info.DiskId != table.DiskId)
        {
            throw new InstallException("Verification failed: layout.json does not belong to this disk.");
        }

        dataFormatter.Verify(device, plan, DataLabel);

        return new InstallResult(plan, table, info);
    }
}
