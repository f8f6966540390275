/// <summary>
/// Computes the standard reflected CRC-32 of a byte array: the register starts at all ones and is
/// inverted at the end, so empty input yields 0.
/// </summary>
internal static class Crc32
{
	private static uint[] table;

	public static uint ComputeCrc32(byte[] data)
	{
		if (table == null)
		{
			BuildTable();
		}
		uint crc = uint.MaxValue;
		for (int i = 0; i < data.Length; i++)
		{
			byte index = (byte)((crc & 0xFF) ^ data[i]);
			crc = (crc >> 8) ^ table[index];
		}
		return ~crc;
	}

	private static void BuildTable()
	{
		// 3988292384 is 0xEDB88320, reflected 0x04C11DB7.
		uint polynomial = 3988292384u;
		table = new uint[256];
		for (uint i = 0u; i < table.Length; i++)
		{
			uint value = i;
			for (int bit = 8; bit > 0; bit--)
			{
				if ((value & 1) == 1)
				{
					value = (value >> 1) ^ polynomial;
				}
				else
				{
					value >>= 1;
				}
			}
			table[i] = value;
		}
	}
}
