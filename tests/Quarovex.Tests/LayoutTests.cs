/*
 * Pins the disk layout down to exact sector numbers and checks the partition table code that
 * writes it. LayoutPlan.Create turns a disk size and partition style into planned partitions, and
 * Validate checks them. PartitionTableWriter writes the plan to a device, and PartitionTableReader
 * reads it back, checking the checksums of both GPT copies. PartitionStream gives byte access to a
 * window of a device and is tested across sector boundaries. Sector numbers are in 512-byte units,
 * and disks are 1 GiB unless a test says otherwise.
 */
using Quarovex.Core.Devices;
using Quarovex.Core.Install;
using Quarovex.Core.Layout;

namespace Quarovex.Tests;

public class LayoutTests : IDisposable
{
    private const long GiB = 1L << 30;
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    [Fact]
    public void Mbr_plan_puts_data_first_and_the_boot_partition_in_the_last_aligned_32_MiB()
    {
        LayoutPlan plan = LayoutPlan.Create(GiB, PartitionStyle.Mbr);

        // 1 GiB is 2,097,152 sectors. Data starts at the 1 MiB mark, LBA 2048, and runs up to the
        // boot partition, which takes the last 65,536 sectors (32 MiB): 2,097,152 - 65,536 =
        // 2,031,616.
        Assert.Equal((2048L, 2031616L - 2048), (plan.Data.StartLba, plan.Data.SectorCount));
        Assert.Equal((2031616L, 65536L), (plan.Efi.StartLba, plan.Efi.SectorCount));
        Assert.Null(plan.BiosBoot);
        // With no BIOS boot partition, the core image goes into LBAs 1 to 2047, between the MBR
        // and the data partition.
        Assert.Equal((1L, 2047L), plan.CoreImageArea);
        plan.Validate();
    }

    [Fact]
    public void Gpt_plan_keeps_the_backup_area_free_and_puts_core_in_the_bios_boot_partition()
    {
        // The five extra sectors make the disk size unaligned, so the rounding down is exercised.
        long size = GiB + 5 * 512;
        LayoutPlan plan = LayoutPlan.Create(size, PartitionStyle.Gpt);

        // Worked through: 2,097,157 sectors minus the 33 backup GPT sectors gives 2,097,124, which
        // rounds down to 2,095,104 as a multiple of 2048. The 2048-sector BIOS boot partition sits
        // just below that, starting at 2,093,056. The boot partition then starts at 2,027,520, and
        // data, beginning at LBA 2048, has 2,025,472 sectors.
        long biosStart = (size / 512 - 33) / 2048 * 2048 - 2048;
        Assert.Equal(["QUAROVEX", "QUAROVEX-EFI"], plan.Partitions.Take(2).Select(p => p.Name));
        Assert.Equal((biosStart, 2048L), (plan.BiosBoot!.StartLba, plan.BiosBoot.SectorCount));
        Assert.Equal(biosStart - 65536, plan.Efi.StartLba);
        Assert.Equal(plan.Efi.StartLba - 2048, plan.Data.SectorCount);
        Assert.Equal((biosStart, 2048L), plan.CoreImageArea);
        plan.Validate();
    }

    [Theory]
    [InlineData(1L << 30, PartitionStyle.Raw, "MBR or GPT")]
    [InlineData((1L << 30) + 100, PartitionStyle.Mbr, "not a multiple of 512")]
    [InlineData((1L << 30) - 512, PartitionStyle.Gpt, "too small")]
    [InlineData(3L << 40, PartitionStyle.Mbr, "need the GPT")]
    public void Plan_refuses_sizes_and_styles_it_cannot_lay_out(long size, PartitionStyle style, string message)
    {
        var ex = Assert.Throws<LayoutException>(() => LayoutPlan.Create(size, style));
        Assert.Contains(message, ex.Message);
    }

    [Fact]
    public void Validate_refuses_unaligned_overlapping_and_overlong_partitions()
    {
        LayoutPlan plan = LayoutPlan.Create(GiB, PartitionStyle.Mbr);
        PlannedPartition data = plan.Data, efi = plan.Efi;

        // Each case changes one partition of a valid plan: a start one sector off the 2048
        // alignment, data grown 2048 sectors into the boot partition, the boot partition grown one
        // sector past the disk end, and an empty data partition.
        Assert.Contains("aligned", Assert.Throws<LayoutException>(() =>
            (plan with { Partitions = [data with { StartLba = 2049 }, efi] }).Validate()).Message);
        Assert.Contains("overlaps", Assert.Throws<LayoutException>(() =>
            (plan with { Partitions = [data with { SectorCount = data.SectorCount + 2048 }, efi] }).Validate()).Message);
        Assert.Contains("past the usable end", Assert.Throws<LayoutException>(() =>
            (plan with { Partitions = [data, efi with { SectorCount = efi.SectorCount + 1 }] }).Validate()).Message);
        Assert.Contains("no space", Assert.Throws<LayoutException>(() =>
            (plan with { Partitions = [data with { SectorCount = 0 }, efi] }).Validate()).Message);
    }

    [Theory]
    [InlineData(PartitionStyle.Mbr)]
    [InlineData(PartitionStyle.Gpt)]
    public void Partition_table_reads_back_as_written(PartitionStyle style)
    {
        LayoutPlan plan = LayoutPlan.Create(GiB, style);
        LayoutIds ids = LayoutIds.NewRandom();
        using var device = ImageFileDevice.Create(_dir.File("disk.img"), GiB);

        PartitionTableWriter.Write(device, plan, ids);
        ReadPartitionTable table = PartitionTableReader.Read(device);

        Assert.Equal(style, table.Style);
        // The disk id is either the MBR signature as eight hex digits or the GPT disk GUID in
        // upper case.
        Assert.Equal(style == PartitionStyle.Mbr
            ? ids.MbrDiskSignature.ToString("X8")
            : ids.GptDiskGuid.ToString().ToUpperInvariant(), table.DiskId);
        Assert.Equal(plan.Partitions.Select(p => (p.Number, p.StartLba, p.SectorCount)),
            table.Partitions.Select(p => (p.Number, p.StartLba, p.SectorCount)));
        if (style == PartitionStyle.Mbr)
        {
            // The data partition is marked active and the boot partition is not.
            Assert.Equal([("0x07", true), ("0xEF", false)], table.Partitions.Select(p => (p.Type, p.Active)));
        }
        else
        {
            Assert.Equal(plan.Partitions.Select(p => p.Name), table.Partitions.Select(p => p.Name));
            // The second partition carries the EFI system type GUID that the writer exposes.
            Assert.Equal(PartitionTableWriter.GptEfiSystem.ToString().ToUpperInvariant(), table.Partitions[1].Type);
        }
    }

    [Theory]
    [InlineData(1, "primary GPT header checksum")]
    [InlineData(2, "primary GPT entry array checksum")]
    [InlineData(-1, "backup GPT header checksum")]
    [InlineData(-33, "backup GPT entry array checksum")]
    public void A_damaged_gpt_copy_is_refused(long sector, string message)
    {
        using var device = ImageFileDevice.Create(_dir.File("disk.img"), GiB);
        PartitionTableWriter.Write(device, LayoutPlan.Create(GiB, PartitionStyle.Gpt), LayoutIds.NewRandom());
        // Non-negative sectors count from the disk start and negative ones from the end. Sector -1
        // is 2,097,151, the backup header, and -33 is 2,097,119, the first sector of the backup
        // entry array. Sectors 1 and 2 are the primary header and entry array.
        long offset = (sector >= 0 ? sector : GiB / 512 + sector) * 512;

        var buffer = new byte[512];
        device.Read(offset, buffer);
        // Flips every bit of byte 40. Each of the four checksums must catch the change, and the
        // message must say which copy failed.
        buffer[40] ^= 0xFF;
        device.Write(offset, buffer);

        Assert.Contains(message, Assert.Throws<LayoutException>(() => PartitionTableReader.Read(device)).Message);
    }

    [Fact]
    public void A_blank_disk_reads_as_raw_and_a_plan_for_another_size_is_not_written()
    {
        using var device = ImageFileDevice.Create(_dir.File("disk.img"), GiB);

        Assert.Equal(PartitionStyle.Raw, PartitionTableReader.Read(device).Style);
        // A plan made for 2 GiB is refused on the 1 GiB device before anything is written, so the
        // disk still reads as blank Raw afterwards.
        Assert.Throws<LayoutException>(() => PartitionTableWriter.Write(
            device, LayoutPlan.Create(2 * GiB, PartitionStyle.Mbr), LayoutIds.NewRandom()));
        Assert.Equal(PartitionStyle.Raw, PartitionTableReader.Read(device).Style);
    }

    [Fact]
    public void Partition_stream_reads_and_writes_across_sector_edges()
    {
        using var device = ImageFileDevice.Create(_dir.File("disk.img"), 64 * 512);
        var pattern = Enumerable.Range(0, 64 * 512).Select(i => (byte)(i * 7)).ToArray();
        device.Write(0, pattern);
        // The window covers bytes 2048 to 6143 of the 32 KiB device, so stream position 0 is
        // device byte 2048.
        using var stream = new PartitionStream(device, 4 * 512, 8 * 512, writable: true);

        var data = Enumerable.Range(0, 700).Select(i => (byte)(255 - i)).ToArray();
        stream.Position = 300;
        // 700 bytes written from position 300 end at 1000, crossing the sector edge at 512 inside
        // the window.
        stream.Write(data);
        Assert.Equal(1000, stream.Position);

        var expected = (byte[])pattern.Clone();
        data.CopyTo(expected, 4 * 512 + 300);
        var disk = new byte[64 * 512];
        device.Read(0, disk);
        // Only the written range changes; the pattern around it is left untouched.
        Assert.Equal(expected, disk);

        var back = new byte[900];
        stream.Seek(250, SeekOrigin.Begin);
        // Bytes 250 to 1149 cross two sector edges, at 512 and at 1024.
        Assert.Equal(900, stream.Read(back));
        Assert.Equal(expected.AsSpan(4 * 512 + 250, 900).ToArray(), back);

        stream.Seek(-10, SeekOrigin.End);
        // Seeking to position 4086 leaves 10 bytes, so a 100-byte read returns only 10.
        Assert.Equal(10, stream.Read(new byte[100]));
        // An 11-byte write would run past the end of the 4096-byte window, so it is refused with
        // an IOException.
        Assert.Throws<IOException>(() => stream.Write(new byte[11]));
    }

    [Fact]
    public void Read_only_partition_stream_refuses_writes()
    {
        using var device = ImageFileDevice.Create(_dir.File("disk.img"), 64 * 512);
        using var stream = new PartitionStream(device, 512, 1024, writable: false);

        Assert.False(stream.CanWrite);
        Assert.Throws<NotSupportedException>(() => stream.Write(new byte[1]));
        // An offset of 63 * 512 plus 1024 bytes ends past the 64-sector device, so the constructor
        // refuses it.
        Assert.Throws<ArgumentOutOfRangeException>(() => new PartitionStream(device, 63 * 512, 1024, writable: false));
    }
}
