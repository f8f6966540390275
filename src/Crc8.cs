/// <summary>
/// Computes an MSB-first 8-bit CRC, polynomial 0xD5, from zero with no final xor; null or empty
/// input returns 0.
/// </summary>
internal static class Crc8
{
	private static byte[] table;

	private const byte Polynomial = 213;

	public static byte ComputeCrc8(byte[] data)
	{
		if (table == null)
		{
			BuildTable();
		}
		byte crc = 0;
		if (data == null || data.Length == 0)
		{
			return crc;
		}
		for (int i = 0; i < data.Length; i++)
		{
			crc = table[crc ^ data[i]];
		}
		return crc;
	}

	private static void BuildTable()
	{
		table = new byte[256];
		for (int i = 0; i < 256; i++)
		{
			int value = i;
			for (int bit = 0; bit < 8; bit++)
			{
				if ((value & 0x80) != 0)
				{
					value = (value << 1) ^ Polynomial;
				}
				else
				{
					value <<= 1;
				}
			}
			// Bits shifted past bit 7 never affect the low byte, so truncating keeps the right
			// entry.
			table[i] = (byte)value;
		}
	}
}
