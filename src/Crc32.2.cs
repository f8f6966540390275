/// <summary>
/// Static class Crc32 computes CRC-32 checksums.
/// </summary>
internal static class Crc32 {
    private const uint Polynomial = 0xEDB88320u;

    /// <summary>
    /// Lookup table with 256 entries, one per byte value. It is built on the first ComputeHash
    /// call.
    /// </summary>
    private static uint[] table;

    public static uint ComputeHash(byte[] data) {
        if (table == null) {
            BuildTable();
        }
        // Starts with all bits set and inverts the result, so empty data returns 0.
        var crc = ~0u;
        for (var index = 0; index < data.Length; index++) {
            // The polynomial is bit-reversed, so each byte is folded into the low end and the
            // register shifts right.
            var lookup = (byte)((crc & 0xFF) ^ data[index]);
            crc = crc >> 8 ^ table[lookup];
        }
        return ~crc;
    }

    private static void BuildTable() {
        table = new uint[256];
        for (var value = 0U; (ulong)value < (ulong)table.Length; value++) {
            var entry = value;
            // Runs one shift per bit of the byte, applying the polynomial whenever the dropped bit
            // is 1.
            for (var bit = 8; bit > 0; bit--) {
                if ((entry & 1u) == 1u) {
                    entry = (entry >> 1) ^ Polynomial;
                } else {
                    entry >>= 1;
                }
            }
            table[(int)value] = entry;
        }
    }
}
