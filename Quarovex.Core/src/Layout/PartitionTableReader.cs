/*
 * Sorts a device into raw, MBR or GPT by reading sector 0 and returns its partitions without
 * reading their contents. Read checks the boot signature, then uses the first MBR slot's type byte
 * to pick a path. The MBR path decodes the four slots in place. The GPT path validates the primary
 * header at LBA 1 and the backup at the last LBA separately: signature, size, checksum, own and
 * alternate location, and entry array shape and checksum. It then requires both copies to describe
 * the same disk before returning the primary.
 */
using System.Buffers.Binary;

using Quarovex.Core.Devices;

namespace Quarovex.Core.Layout;

public sealed record ReadPartition(
	int Number,
	long StartLba,
	long SectorCount,
	string Type,
	string Name,
	bool Active
);

public sealed record ReadPartitionTable(
	PartitionStyle Style,
	string DiskId,
	IReadOnlyList<ReadPartition> Partitions
);

/// <summary>
/// Reads the partition table on a device: does not know anything about the content.
/// </summary>
public static class PartitionTableReader
{
	private const int SectorSize = 512;

	public static ReadPartitionTable Read(IBlockDevice device)
	{
		byte[] buffer = new byte[SectorSize];
		device.Read(0, buffer);

		// Without the 0x55 0xAA signature at bytes 510 and 511, the device is reported as raw with
		// no partitions.
		if (buffer[510] != 0x55 || buffer[511] != 0xAA)
			return new ReadPartitionTable(PartitionStyle.Raw, "", []);

		// Byte 450 is the type byte of the first slot (446 + 4); 0xEE there selects the GPT path.
		return buffer[450] != 0xEE
			? ReadMbr(buffer)
			: ReadGpt(device);
	}

	private static ReadPartitionTable ReadMbr(byte[] mbr)
	{
		List<ReadPartition> partitions = new();

		for (int i = 0; i < 4; i++)
		{
			Span<byte> entry = mbr.AsSpan(446 + i * 16, 16);
			// A zero type byte marks an unused slot. Numbers keep the slot index, so used slots 1
			// and 3 come back as partitions 1 and 3.
			if (entry[4] == 0x00) continue;

			partitions.Add(new ReadPartition(
				i + 1,
				BinaryPrimitives.ReadUInt32LittleEndian(entry[8..]),
				BinaryPrimitives.ReadUInt32LittleEndian(entry[12..]),
				"0x" + entry[4].ToString("X2"),
				"",
				entry[0] == 0x80
			));
		}

		uint signature = BinaryPrimitives.ReadUInt32LittleEndian(mbr.AsSpan(440));
		return new ReadPartitionTable(PartitionStyle.Mbr, signature.ToString("X8"), partitions);
	}

	private static ReadPartitionTable ReadGpt(IBlockDevice device)
	{
		// Integer division drops a partial trailing sector; a 2097152-sector device gives lastLba
		// 2097151.
		long lastLba = device.SizeBytes / SectorSize - 1;

		ReadPartitionTable primary = ReadGptCopy(device, 1, lastLba, "primary");
		ReadPartitionTable backup  = ReadGptCopy(device, lastLba, 1, "backup");

		// Records compare member by member, so this checks every field of every partition, numbers
		// included. The backup is only used for this check.
		if (primary.DiskId != backup.DiskId || !primary.Partitions.SequenceEqual(backup.Partitions))
			throw new LayoutException("The primary and backup GPT do not match.");

		return primary;
	}

	private static ReadPartitionTable ReadGptCopy(IBlockDevice device, long headerLba, long expectedAlternate, string which)
	{
		byte[] header = new byte[SectorSize];
		device.Read(headerLba * SectorSize, header);

		if (!header.AsSpan(0, 8).SequenceEqual("EFI PART"u8))
			throw new LayoutException($"The {which} GPT header signature is missing.");

		int headerSize = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(12));
		// The checksum covers headerSize bytes of this one 512-byte buffer, so anything outside
		// 92..512 cannot be checked.
		if (headerSize < 92 || headerSize > SectorSize)
			throw new LayoutException($"The {which} GPT header size is invalid.");

		uint storedCrc = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(16));

		// The stored checksum is taken with its own field zeroed. Zeroing it in a copy keeps the
		// header intact for the reads below.
		byte[] forCrc = header.AsSpan(0, headerSize).ToArray();
		forCrc.AsSpan(16, 4).Clear();
		if (Crc32.Compute(forCrc) != storedCrc)
			throw new LayoutException($"The {which} GPT header checksum is wrong.");

		long myLba = BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(24));
		if (myLba != headerLba)
			throw new LayoutException($"The {which} GPT header is at the wrong location.");

		long alternate = BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(32));
		if (alternate != expectedAlternate)
			throw new LayoutException($"The {which} GPT header points to the wrong alternate header.");

		long entriesLba   = BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(72));
		int entryCount    = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(80));
		int entrySize     = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(84));

		// Entry parsing reads fixed offsets up to 128 bytes. The count cap bounds the buffer at
		// 1024 × 128 = 131072 bytes.
		if (entryCount <= 0 || entryCount > 1024 || entrySize != 128)
			throw new LayoutException($"The {which} GPT entry array is invalid.");

		// Rounds up to whole sectors: 128 entries give 16384 bytes (32 sectors), and 3 entries
		// give 384 bytes, read as 512.
		byte[] entries = new byte[(entryCount * entrySize + SectorSize - 1) / SectorSize * SectorSize];
		device.Read(entriesLba * SectorSize, entries);

		// Only entryCount × entrySize bytes are checksummed, never the rounding padding.
		uint entriesCrc = Crc32.Compute(entries.AsSpan(0, entryCount * entrySize));
		if (entriesCrc != BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(88)))
			throw new LayoutException($"The {which} GPT entry array checksum is wrong.");

		List<ReadPartition> partitions = new();

		for (int i = 0; i < entryCount; i++)
		{
			Span<byte> entry = entries.AsSpan(i * entrySize, entrySize);

			Guid typeGuid = new(entry[..16]);
			// An all-zero type GUID is an unused slot; as with MBR, numbers keep the slot index.
			if (typeGuid == Guid.Empty) continue;

			long start = BinaryPrimitives.ReadInt64LittleEndian(entry[32..]);
			long end   = BinaryPrimitives.ReadInt64LittleEndian(entry[40..]);
			// The name is the last 72 bytes as UTF-16LE, up to 36 code units, with trailing NUL
			// padding removed.
			string name = System.Text.Encoding.Unicode.GetString(entry.Slice(56, 72)).TrimEnd('\0');

			// The end LBA is inclusive, so start 2048 and end 4095 give 2048 sectors. GPT has no
			// active flag, so it is always false.
			partitions.Add(new ReadPartition(i + 1, start, end - start + 1, typeGuid.ToString().ToUpperInvariant(), name, false));
		}

		return new ReadPartitionTable(
			PartitionStyle.Gpt,
			new Guid(header.AsSpan(56, 16)).ToString().ToUpperInvariant(),
			partitions
		);
	}
}
