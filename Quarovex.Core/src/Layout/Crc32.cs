/*
 * Computes the reflected CRC-32 byte by byte through a 256-entry lookup table that is built once,
 * when the type is first used.
 */
namespace Quarovex.Core.Layout;

/// <summary>
/// CRC-32 as UEFI uses it: reflected, polynomial 0x04C11DB7.
/// </summary>
public static class Crc32
{
	private static uint[] BuildTable()
	{
		uint[] t = new uint[256];

		for (uint i = 0; i < 256; i++)
		{
			uint c = i;
			
			for (int k = 0; k < 8; k++)
				c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
			
			t[i] = c;
		}

		return t;
	}

	private static readonly uint[] Table = BuildTable();

	public static uint Compute(ReadOnlySpan<byte> data)
	{
		// The register starts at all ones and is inverted at the end, so leading zero bytes still
		// change the result.
		uint crc = 0xFFFFFFFF;

		foreach (byte b in data)
			crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);

		return ~crc;
	}
}
