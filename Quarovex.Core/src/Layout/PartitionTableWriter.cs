/*
 * Lays out a fresh MBR or GPT by building two zero-filled buffers in memory and writing them in
 * one pass. The head buffer covers the first 1 MiB and the tail covers the last GptReservedSectors
 * sectors. For MBR, only sector 0 of the head is filled and everything else is written as zeros.
 * For GPT, the head holds a protective MBR, the primary header and the entry array. The tail holds
 * the backup entry array, with the backup header in its last sector. Write flushes the device only
 * after both buffers are written.
 */
using System.Buffers.Binary;

using Quarovex.Core.Devices;

namespace Quarovex.Core.Layout;

/// <param name="MbrDiskSignature">Four bytes at 440.</param>
/// <param name="GptDiskGuid">Identity of the GPT.</param>
/// <param name="GptPartitionGuids">One per partition.</param>
public sealed record LayoutIds(uint MbrDiskSignature, Guid GptDiskGuid, IReadOnlyList<Guid> GptPartitionGuids)
{
	/// <summary>
	/// NextInt64's upper bound is exclusive, so the signature falls in 1..uint.MaxValue-1 and is
	/// never zero. BuildGpt takes one partition GUID per plan partition by index.
	/// </summary>
	public static LayoutIds NewRandom() => new(
		(uint)Random.Shared.NextInt64(1, uint.MaxValue),
		Guid.NewGuid(),
		[Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid()]
	);
}

/// <summary>
/// Writes whole partition tables.
/// </summary>
public static class PartitionTableWriter
{
	private const int SectorSize = 512;

	public static readonly Guid GptBasicData = new("EBD0A0A2-B9E5-4433-87C0-68B6B72699C7");
	public static readonly Guid GptEfiSystem = new("C12A7328-F81F-11D2-BA4B-00A0C93EC93B");
	public static readonly Guid GptBiosBoot  = new("21686148-6449-6E6F-744E-656564454649");

	public static void Write(IBlockDevice device, LayoutPlan plan, LayoutIds ids)
	{
		if (device.SectorSize != SectorSize)
			throw new LayoutException("Only 512-byte sector devices are supported.");

		// The plan must match the device exactly: TotalSectors × 512 bytes.
		if (device.SizeBytes != plan.TotalSectors * SectorSize)
			throw new LayoutException("The plan was made for a disk of a different size.");

		plan.Validate();

		// 1 MiB is 2048 sectors, LBA 0 to 2047, written in full in both styles.
		byte[] head = new byte[1024 * 1024];
		byte[] tail = new byte[LayoutPlan.GptReservedSectors * SectorSize];

		if (plan.Style == PartitionStyle.Mbr)
			BuildMbr(head.AsSpan(..SectorSize), plan, ids.MbrDiskSignature);
		else
			BuildGpt(head, tail, plan, ids);

		device.Write(0, head);
		// The tail is written even for MBR, where it is all zeros.
		device.Write((plan.TotalSectors - LayoutPlan.GptReservedSectors) * SectorSize, tail);

		device.Flush();
	}

	private static void BuildMbr(Span<byte> sector, LayoutPlan plan, uint signature)
	{
		BinaryPrimitives.WriteUInt32LittleEndian(sector[440..], signature);

		// The data partition goes in slot 1 and is marked active; the EFI partition goes in slot
		// 2. The reader reports them as partitions 1 and 2.
		WriteMbrEntry(sector[446..462], active: true,  type: 0x07, plan.Data.StartLba,   plan.Data.SectorCount);
		WriteMbrEntry(sector[462..478], active: false, type: 0xEF, plan.Efi.StartLba, plan.Efi.SectorCount);

		sector[510] = 0x55;
		sector[511] = 0xAA;
	}

	private static void WriteMbrEntry(Span<byte> entry, bool active, byte type, long startLba, long sectors)
	{
		entry[0] = (byte)(active ? 0x80 : 0x00);
		WriteChs(entry[1..4], startLba);
		entry[4] = type;
		WriteChs(entry[5..8], startLba + sectors - 1);
		// Checked casts throw OverflowException once a start or count needs more than 32 bits,
		// which is beyond 2 TiB at 512-byte sectors.
		BinaryPrimitives.WriteUInt32LittleEndian(entry[8..],  checked((uint)startLba));
		BinaryPrimitives.WriteUInt32LittleEndian(entry[12..], checked((uint)sectors));
	}

	/// <summary>
	/// Past the end of the addressable range this is the conventional fake value.
	/// </summary>
	private static void WriteChs(Span<byte> chs, long lba)
	{
		// Uses a geometry of 255 heads × 63 sectors. For LBA 2048: cylinder 0, head 2048 / 63 =
		// 32, sector 2048 % 63 + 1 = 33. The 1024 clamp only serves the overflow test below.
		int cylinder  = (int)Math.Min(lba / (255 * 63), 1024);
		int head      = (int)((lba / 63) % 255);
		int sector    = (int)(lba % 63) + 1;

		if (cylinder > 1023)
		{
			chs[0] = 0xFE;
			chs[1] = 0xFF;
			chs[2] = 0xFF;
			return;
		}

		chs[0] = (byte)head;
		// Byte 1 holds the 6-bit sector with the two high cylinder bits in bits 6 and 7; byte 2
		// holds the low 8 cylinder bits.
		chs[1] = (byte)(sector | ((cylinder >> 8) & 0x03) << 6);
		chs[2] = (byte)(cylinder & 0xFF);
	}

	private static void BuildGpt(byte[] head, byte[] tail, LayoutPlan plan, LayoutIds ids)
	{
		long total = plan.TotalSectors;

		// The protective MBR covers everything from sector one to the end of the device.
		Span<byte> sector = head.AsSpan(..SectorSize);
		Span<byte> entry  = sector[446..];
		// The start CHS is head 0, sector 2, cylinder 0 (LBA 1). The end CHS is all ones. The size
		// is total - 1, capped at 32 bits, so 2097152 sectors give 2097151.
		entry[0] = 0x00;
		entry[1] = 0x00;
		entry[2] = 0x02;
		entry[3] = 0x00;
		entry[4] = 0xEE;
		entry[5] = 0xFF;
		entry[6] = 0xFF;
		entry[7] = 0xFF;
		BinaryPrimitives.WriteUInt32LittleEndian(entry[8..],  1);
		BinaryPrimitives.WriteUInt32LittleEndian(entry[12..], (uint)Math.Min(total - 1, 0xFFFFFFFF));
		sector[510] = 0x55;
		sector[511] = 0xAA;

		// Entries.
		byte[] entries = new byte[128 * 128];

		for (int i = 0; i < plan.Partitions.Count; i++)
		{
			var p = plan.Partitions[i];
			Span<byte> buf = entries.AsSpan(i * 128, 128);

			// Any role other than Data or Efi gets the BIOS boot type.
			Guid typeGuid = p.Role switch
			{
				PartitionRole.Data => GptBasicData,
				PartitionRole.Efi  => GptEfiSystem,
				_                  => GptBiosBoot,
			};

			typeGuid.TryWriteBytes(buf[..16]);
			ids.GptPartitionGuids[i].TryWriteBytes(buf[16..32]);

			BinaryPrimitives.WriteInt64LittleEndian(buf[32..], p.StartLba);
			BinaryPrimitives.WriteInt64LittleEndian(buf[40..], p.EndLbaInclusive);

			// GetBytes throws ArgumentException when the UTF-16 name does not fit the 72 bytes
			// left after offset 56.
			System.Text.Encoding.Unicode.GetBytes(p.Name, buf[56..]);
		}

		// The checksum spans all 16384 bytes, empty slots included, matching the reader's
		// entryCount × entrySize range.
		uint entriesCrc = Crc32.Compute(entries);

		// Headers. The entry array fills sectors 2 to 33, so the usable range starts at 34.
		const long firstUsable = 34;
		// Keeps the final 33 sectors out of use; with 2097152 sectors, lastUsable is 2097118.
		long lastUsable = total - 34;

		// Primary at LBA 1 with its alternate at the last LBA and entries from LBA 2, which is
		// what the reader checks.
		BuildGptHeader(head.AsSpan(SectorSize, SectorSize), 1, total - 1, 2, firstUsable, lastUsable, ids.GptDiskGuid, entryCount: 128, entrySize: 128, entriesCrc);
		entries.CopyTo(head.AsSpan(2 * SectorSize));

		entries.CopyTo(tail.AsSpan(0));
		// The backup header lands in the tail's last sector (LBA total - 1) and points back to LBA
		// 1. Its entries start at the tail's first sector.
		BuildGptHeader(tail.AsSpan(tail.Length - SectorSize, SectorSize), total - 1, 1, total - LayoutPlan.GptReservedSectors, firstUsable, lastUsable, ids.GptDiskGuid, entryCount: 128, entrySize: 128, entriesCrc);
	}

	private static void BuildGptHeader(Span<byte> h, long myLba, long alternateLba, long entriesLba,
		long firstUsable, long lastUsable, Guid diskGuid, int entryCount, int entrySize, uint entriesCrc)
	{
		"EFI PART"u8.CopyTo(h);
		BinaryPrimitives.WriteUInt32LittleEndian(h[8..],  0x00010000); // Revision 1.0.
		BinaryPrimitives.WriteUInt32LittleEndian(h[12..], 92);          // Header size.

		BinaryPrimitives.WriteInt64LittleEndian(h[24..], myLba);
		BinaryPrimitives.WriteInt64LittleEndian(h[32..], alternateLba);
		BinaryPrimitives.WriteInt64LittleEndian(h[40..], firstUsable);
		BinaryPrimitives.WriteInt64LittleEndian(h[48..], lastUsable);

		diskGuid.TryWriteBytes(h[56..]);

		BinaryPrimitives.WriteInt64LittleEndian(h[72..], entriesLba);
		BinaryPrimitives.WriteInt32LittleEndian(h[80..], entryCount);
		BinaryPrimitives.WriteInt32LittleEndian(h[84..], entrySize);
		BinaryPrimitives.WriteUInt32LittleEndian(h[88..], entriesCrc);

		// Computed last over bytes 0..91 while the checksum field is still zero in the fresh
		// buffer, which is the same form the reader rebuilds before comparing.
		BinaryPrimitives.WriteUInt32LittleEndian(h[16..], Crc32.Compute(h[..92]));
	}
}
