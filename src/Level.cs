/*
 * Stores a level as one flat byte array and handles its run-length packing, tile lookup, actor
 * records and a few header settings. The default constructor builds a starter layout with SetTile,
 * while the byte-array constructor unpacks a packed image through Decompress. Compress and
 * Decompress are inverses that both leave the first 8 bytes as a raw header, which is why Clone
 * can round-trip through them. SaveTiles writes actor records into a tail region whose offsets
 * depend on Mode, and Compress reads Mode to decide how much of the array to pack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using LodeRunner.Tiles;

internal partial class Level : IDisposable
{
    private int lastIndex;

    /// <summary>
    /// Unpacked image. It is rawSize + 1 (7924) bytes after the default constructor, dataLength + 2
    /// (7935) after Decompress, and SaveTiles can resize it to dataLength.
    /// </summary>
    private byte[] data;

    private bool isDisposed;

    private Random random;

    public List<Cell> Actors;

    private readonly int rawSize = 7923;

    private readonly int dataLength = 7933;

    private readonly byte fillByte = 38;

    private readonly int headerOffset = 7860;

    private readonly int footerOffset = 7869;

    private readonly int defaultSlot = 10;

    private readonly int tileCount = 4;

    private bool dirty = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Level()
    {
        // Array.Resize on a null reference allocates a new zeroed array of the requested length.
        Array.Resize(ref data, rawSize + 1);
        Tracks = AudioManager.AudioTracks.MossCaverns;
        Style = ThemeRenderer.WorldTheme.Moss;
        Lives = 4;
        Revision = 1;
        Title = Module.n<string>(1443687539);
        LoadItems();
        for (int i = 1; i <= GridHelpers.Rows; i++)
        {
            SetTile(8, 0, i, 1);
            SetTile(8, 29, i, 1);
            SetTile(9, 0, i, 2);
            SetTile(9, 29, i, 2);
            SetTile(10, 0, i, 2);
            SetTile(10, 29, i, 2);
        }
        for (int j = 17; j <= 18; j++)
        {
            for (int k = 0; k <= 29; k++)
            {
                SetTile(8, k, j, 1);
                SetTile(9, k, j, 2);
                SetTile(10, k, j, 2);
            }
        }
        SetTile(7, 29, 18, 1);
        SetTile(8, 29, 18, 2);
        SetTile(9, 29, 18, 2);
        SetTile(10, 29, 18, 0);
        data[6] = 1;
        data[266] = 232;
    }

    public Level(byte[] bytes)
    {
        // lastIndex points at the final byte, which is the 0 terminator that Compress appends, so
        // Decompress's loop stops before reading it.
        lastIndex = bytes.Length - 1;
        data = bytes;
        Decompress();
        LoadItems();
    }

    public static Level FromBytes(byte[] bytes)
    {
        Level level = new Level();
        // The default level is built first, so the caller's bytes overwrite only the region after
        // the 8-byte header.
        Array.Copy(bytes, 0, level.data, 8, bytes.Length);
        level.LoadItems();
        return level;
    }

    public Level Clone()
    {
        // Packing and then unpacking yields a new instance with its own array rather than a shared
        // reference to this one's data.
        return new Level(Compress());
    }

    public void Dispose()
    {
        Dispose4(true);
        GC.SuppressFinalize(this);
    }

    ~Level()
    {
        Dispose4(false);
    }

    /// <summary>
    /// Only an explicit Dispose zeroes the array; the finalizer path just sets the flag.
    /// </summary>
    protected virtual void Dispose4(bool disposing)
    {
        if (IsDisposed)
        {
            return;
        }
        if (disposing)
        {
            Array.Clear(data, 0, data.Length);
            lastIndex = 0;
        }
        IsDisposed = true;
    }

    public bool IsDisposed
    {
        get
        {
            return isDisposed;
        }
        private set
        {
            isDisposed = value;
        }
    }

    public byte[] Compress()
    {
        byte[] output = new byte[dataLength * 2];
        // The first two header bytes are overwritten at the end with the packed length.
        Array.Copy(data, output, 8);
        int readIndex = 8;
        int writeIndex = 8;
        // With Mode at or below 2, indexes 8 to 7921 are packed; otherwise packing extends to
        // 7931.
        int end = (Mode <= 2) ? (rawSize - 1) : (dataLength - 1);
        while (readIndex != end)
        {
            // Equal neighbours start a run group of (count, value) with a count from 2 to 254.
            // Otherwise a literal group of 255, count, bytes is written. For example, 5 5 5 7 9
            // becomes 3 5, then 255 2 7 9.
            if (data[readIndex] == data[readIndex + 1])
            {
                byte value = data[readIndex++];
                byte runLength = 1;
                while (readIndex < end && runLength < 254 && data[readIndex] == value)
                {
                    runLength++;
                    readIndex++;
                }
                output[writeIndex++] = runLength;
                output[writeIndex++] = value;
            }
            else
            {
                output[writeIndex++] = byte.MaxValue;
                // Reserves the count byte and fills it in once the literal length is known.
                int countIndex = writeIndex++;
                byte literalCount = 0;
                while (readIndex < end && data[readIndex] != data[readIndex + 1] && literalCount < 254)
                {
                    output[writeIndex++] = data[readIndex++];
                    literalCount++;
                }
                output[countIndex] = literalCount;
            }
        }
        output[writeIndex++] = 0;
        // Stores the number of bytes that follow the first six, little-endian. Because writeIndex
        // already includes the terminator, the resize to length + 6 keeps exactly the written
        // bytes.
        short length = (short)(writeIndex - 6);
        output[0] = (byte)(length & 255);
        output[1] = (byte)(length >> 8);
        Array.Resize(ref output, length + 6);
        return output;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Decompress()
    {
        int length = dataLength;
        byte[] output = new byte[length + 2];
        // Sentinel bytes. Writing at or past these slots is detected by the check after the loop.
        output[length - 1] = fillByte;
        output[length] = fillByte;
        Array.Copy(data, output, 8);
        bool failed = false;
        int readIndex = 8;
        int writeIndex = 8;
        while (readIndex < lastIndex)
        {
            byte marker = data[readIndex++];
            if (marker == byte.MaxValue)
            {
                byte count = data[readIndex++];
                // Reject a group whose count would read past the input or write past the block
                // instead of throwing an index error partway through.
                if (readIndex + count > data.Length || writeIndex + count > length)
                {
                    failed = true;
                    break;
                }
                for (int i = 0; i < count; i++)
                {
                    output[writeIndex++] = data[readIndex++];
                }
            }
            else if (marker == 0)
            {
                failed = true;
                break;
            }
            else
            {
                if (writeIndex + marker > length)
                {
                    failed = true;
                    break;
                }
                for (int i = 0; i < marker; i++)
                {
                    // A run repeats one input byte, so the read index advances only once after the
                    // loop.
                    output[writeIndex++] = data[readIndex];
                }
                readIndex++;
            }
        }
        output[writeIndex] = 0;
        output[length - 1] = 0;
        // The image is rejected if any group was invalid or the terminator landed on the last
        // sentinel (at index 7933). It is also rejected if the byte at length − 2 equals fillByte.
        // The slot at length − 1 is zeroed beforehand, so its sentinel is not part of the check.
        if (failed || output[length] != fillByte || output[length - 2] == fillByte)
        {
            throw CreateException(Module.n<string>(-1099291292));
        }
        data = output;
    }

    private void WriteBlock(int offset, byte[] bytes)
    {
        for (int i = 0; i < bytes.Length; i++)
        {
            data[offset + i] = bytes[i];
        }
    }

    private void WriteShort(int offset, short value)
    {
        data[offset] = (byte)(value & 255);
        data[offset + 1] = (byte)(value >> 8);
    }

    private short ReadShort(int offset)
    {
        return (short)((data[offset + 1] << 8) + data[offset]);
    }

    public int GetTile(int layer, int x, int y)
    {
        if (IsOutOfBounds2(x, y))
        {
            return -1;
        }
        // Each layer occupies 540 bytes and each column 18 bytes, starting 250 bytes before layer
        // 0. For example, layer 8, x 29, y 18 maps to −250 + 4320 + 522 + 18 = 4610.
        return data[-250 + layer * 540 + x * 18 + y];
    }

    public void SetTile(int layer, int x, int y, int value)
    {
        if (IsOutOfBounds2(x, y))
        {
            return;
        }
        // Coordinates rejected by IsOutOfBounds2 are ignored silently, mirroring GetTile's −1
        // result.
        data[-250 + layer * 540 + x * 18 + y] = (byte)value;
    }

    public void ClearCell(int x, int y)
    {
        // Clears layers 1 through 14 at this coordinate; layer 0 is left untouched.
        for (int i = 1; i <= 14; i++)
        {
            SetTile(i, x, y, 0);
        }
    }

    /// <summary>
    /// In bounds means 1 ≤ x ≤ GridHelpers.Columns and 1 ≤ y ≤ GridHelpers.Rows.
    /// </summary>
    public static bool IsOutOfBounds2(int x, int y)
    {
        if (x >= 1)
        {
            if (y >= 1 && x <= GridHelpers.Columns)
            {
                return y > GridHelpers.Rows;
            }
            return true;
        }
        return true;
    }

    public IEnumerable<Cell> EnumerateTiles()
    {
        return new CellStream(-2) { owner = this };
    }

    public void SaveTiles(IEnumerable<Cell> cells)
    {
        // Every cell that is not a Bungler is counted as a player, and every Bungler as an enemy.
        int playerCount = 0;
        int enemyCount = 0;
        foreach (Cell cell in cells)
        {
            if (cell.TileType != TileTypes.Bungler)
            {
                playerCount++;
            }
            else
            {
                enemyCount++;
            }
        }
        // Mode and Slot receive the counts passed through MinOf with the capacities 4 and 10.
        Mode = (short)MinOf(playerCount, tileCount);
        Slot = (short)MinOf(enemyCount, defaultSlot);
        if (Mode > 2 && !IsComplete)
        {
            Array.Resize(ref data, dataLength);
        }
        // Player records are 4 bytes each starting at 7852, and enemy records are 6 bytes each
        // starting at 7861, or at 7870 when Mode exceeds 2. That leaves room for four player
        // records, 7852 to 7867.
        int playerIndex = 7851;
        int enemyIndex = (Mode > 2) ? footerOffset : headerOffset;
        playerCount = enemyCount = 0;
        // Cells are sorted by TileType, so when a capacity is exceeded it is the later types that
        // are dropped.
        foreach (Cell cell in cells.OrderBy((Cell item) => item.TileType))
        {
            if (cell.TileType == TileTypes.Bungler)
            {
                if (enemyCount++ >= defaultSlot)
                {
                    continue;
                }
                data[++enemyIndex] = cell.Attribute;
                data[++enemyIndex] = cell.Variant;
                data[++enemyIndex] = cell.Parameter;
                data[++enemyIndex] = cell.Value;
                data[++enemyIndex] = cell.X;
                data[++enemyIndex] = cell.Y;
            }
            else
            {
                if (playerCount++ >= tileCount)
                {
                    continue;
                }
                data[++playerIndex] = cell.Variant;
                data[++playerIndex] = cell.Attribute;
                data[++playerIndex] = cell.X;
                data[++playerIndex] = cell.Y;
            }
        }
        if (!IsComplete)
        {
            // Pads empty player records so that at least two slots are written; with Mode of 2 or
            // more this loop runs zero times.
            for (int i = 0; i < 2 - Mode; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    data[++playerIndex] = 0;
                }
            }
        }
        // Zero-fills the remaining enemy records, so exactly ten 6-byte slots (60 bytes) end up
        // written.
        int emptySlots = defaultSlot - Slot;
        for (int i = 0; i < emptySlots; i++)
        {
            for (int j = 0; j < 6; j++)
            {
                data[++enemyIndex] = 0;
            }
        }
    }

    public ThemeRenderer.WorldTheme Style
    {
        get
        {
            short num = ReadShort(268);
            if (Enum.IsDefined(typeof(ThemeRenderer.WorldTheme), num))
            {
                return (ThemeRenderer.WorldTheme)num;
            }
            // A stored value that is not a defined theme is retried multiplied by 100. For
            // example, 3 is tried as 3 and then as 300, and if neither is defined the theme falls
            // back to Moss.
            short scaled = (short)(num * 100);
            if (Enum.IsDefined(typeof(ThemeRenderer.WorldTheme), scaled))
            {
                return (ThemeRenderer.WorldTheme)scaled;
            }
            return ThemeRenderer.WorldTheme.Moss;
        }
        set
        {
            WriteShort(268, (short)value);
        }
    }

    public short Lives
    {
        get
        {
            short num = ReadShort(270);
            // Values outside 0 to 8 read as 4, while the setter stores any value unchecked.
            if (num < 0 || num > 8)
            {
                num = 4;
            }
            return num;
        }
        set
        {
            WriteShort(270, value);
        }
    }

    public bool IsLocked
    {
        get
        {
            // Any nonzero short at offset 264 reads as locked.
            return ReadShort(264) != 0;
        }
        set
        {
            WriteShort(264, BoolToShort(value));
        }
    }
}
