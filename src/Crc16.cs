/// <summary>
/// Computes a reflected 16-bit CRC of a byte array, starting at zero with no final inversion, using
/// a 256-entry table built on the first call.
/// </summary>
internal static class Crc16
{
	private static ushort[] table;

	public static ushort ComputeCrc16(byte[] data)
	{
		if (table == null)
		{
			BuildTable();
		}
		ushort crc = 0;
		for (int i = 0; i < data.Length; i++)
		{
			byte index = (byte)(crc ^ data[i]);
			crc = (ushort)((crc >> 8) ^ table[index]);
		}
		return crc;
	}

	private static void BuildTable()
	{
		// 40961 is 0xA001, the bit-reversed 0x8005 polynomial.
		ushort polynomial = 40961;
		table = new ushort[256];
		for (ushort i = 0; i < table.Length; i++)
		{
			ushort value = 0;
			ushort temp = i;
			for (byte bit = 0; bit < 8; bit++)
			{
				if (((value ^ temp) & 1) == 0)
				{
					value >>= 1;
				}
				else
				{
					value = (ushort)((value >> 1) ^ polynomial);
				}
				temp >>= 1;
			}
			table[i] = value;
		}
	}
}
