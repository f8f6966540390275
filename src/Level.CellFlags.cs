/*
 * Reads and writes the data of single grid cells, where each cell holds several integer layers
 * addressed by number through GetTile and SetTile. Placing a tile type copies its renderer's
 * layer/value pairs into the cell. Layers 3 and 4 together form a 16-bit flag set, which the Set,
 * Clear and Contains methods edit through a BitArray. Layers 5 and 6 hold a transporter's
 * destination and layer 7 the value used to look up receivers; relinking after a receiver changes
 * walks every cell of the grid. The class ends with static one-line wrappers over framework calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;

internal partial class Level : IDisposable
{
    /// <summary>
    /// Applies a tile type to a cell by writing each layer/value pair that the type's renderer
    /// enumerates. When both the old and the new type belong to the group below, layer 10 keeps the
    /// cell's current value instead of the renderer's.
    /// </summary>
    public void SetTile(int x, int y, TileTypes type)
    {
        TileTypes[] tileTypes = new TileTypes[]
        {
            TileTypes.Blastable,
            TileTypes.Solid,
            TileTypes.Goo,
            TileTypes.Phaze,
            TileTypes.PhazeExit
        };
        TileTypes tileType = this.GetTileTypeAt(x, y);
        // A cell whose current type is None is left unchanged, so this method cannot place a tile
        // on such a cell.
        if (tileType == TileTypes.None)
        {
            return;
        }
        if (tileTypes.Contains(tileType) && tileTypes.Contains(type))
        {
            int num = this.GetTile(10, x, y);
            // Going to Goo shifts a stored layer 10 value above 14 down by 14. For example, 20
            // becomes 6, while 14 stays 14.
            if (type == TileTypes.Goo && num > 14)
            {
                num -= 14;
            }
            using (IEnumerator<KeyValuePair<int, int>> enumerator = TileRules.GetRenderer(type).EnumerateAttributes().GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    KeyValuePair<int, int> keyValuePair = enumerator.Current;
                    int num2;
                    if (keyValuePair.Key != 10)
                    {
                        num2 = keyValuePair.Value;
                    }
                    else
                    {
                        // Layer 10 takes the preserved value; every other layer takes the
                        // renderer's value.
                        num2 = num;
                    }
                    int add = num2;
                    this.SetTile(keyValuePair.Key, x, y, add);
                }
                return;
            }
        }
        // When either type is outside the group, the renderer's pairs are written unchanged, so
        // any old layer 10 value is overwritten.
        using (IEnumerator<KeyValuePair<int, int>> enumerator = TileRules.GetRenderer(type).EnumerateAttributes().GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                KeyValuePair<int, int> keyValuePair = enumerator.Current;
                this.SetTile(keyValuePair.Key, x, y, keyValuePair.Value);
            }
        }
    }

    /// <summary>
    /// Visits the four orthogonal neighbours in the order left, right, up, down, and skips those
    /// where IsConnectedAt is false. A null action refreshes each connected neighbour's tile
    /// variant instead.
    /// </summary>
    public void ForEachNeighbor(int x, int y, Action<Point> action = null)
    {
        Point[] collection = new Point[]
        {
            new Point(x - 1, y),
            new Point(x + 1, y),
            new Point(x, y - 1),
            new Point(x, y + 1)
        };
        for (int num = 0; num < collection.Length; num++)
        {
            Point point = collection[num];
            if (this.IsConnectedAt(point.X, point.Y))
            {
                if (action != null)
                {
                    action(point);
                }
                else
                {
                    this.UpdateTileVariant(point.X, point.Y);
                }
            }
        }
    }

    /// <summary>
    /// Zeroes layers 8, 9, 10, 13 and 14 of the cell. Layers 3 to 7 are not touched: the flags and
    /// the transporter data survive. Neighbours are then refreshed by default so their variants
    /// match the emptied cell.
    /// </summary>
    public void ResetCell(int x, int y, bool updateNeighbours = true)
    {
        int z = 8;
        while (z <= 10)
        {
            this.SetTile(z, x, y, 0);
            z++;
        }
        this.SetTile(13, x, y, 0);
        this.SetTile(14, x, y, 0);
        if (updateNeighbours)
        {
            this.ForEachNeighbor(x, y, null);
        }
    }

    public void SetCell(TileFlag segment, int x, int y)
    {
        this.SetCells(new TileFlag[]
        {
            segment
        }, x, y);
    }

    /// <summary>
    /// Layer 3 supplies flag bits 0 to 7 and layer 4 supplies bits 8 to 15, because BitArray puts
    /// the lowest bit of the first byte at index 0. For example, a TileFlag of value 9 sets bit 1
    /// of layer 4. A flag value of 16 or more is out of range for the 16-bit array.
    /// </summary>
    public void SetCells(TileFlag[] segments, int x, int y)
    {
        if (IsOutOfBounds2(x, y))
        {
            return;
        }
        // The byte casts keep only the low 8 bits of each layer value.
        BitArray bitArray = CreateBitArray(new byte[]
        {
            (byte)this.GetTile(3, x, y),
            (byte)this.GetTile(4, x, y)
        });
        foreach (TileFlag segment in segments)
        {
            bitArray.Set((int)segment, true);
        }
        this.WriteBits(bitArray, x, y);
    }

    public void ClearCell(TileFlag segment, int x, int y)
    {
        this.ClearCells(new TileFlag[]
        {
            segment
        }, x, y);
    }

    /// <summary>
    /// Mirror of SetCells that turns the listed bits off. Bits that are not listed keep their
    /// values.
    /// </summary>
    public void ClearCells(TileFlag[] segments, int x, int y)
    {
        if (IsOutOfBounds2(x, y))
        {
            return;
        }
        BitArray bitArray = CreateBitArray(new byte[]
        {
            (byte)this.GetTile(3, x, y),
            (byte)this.GetTile(4, x, y)
        });
        foreach (TileFlag segment in segments)
        {
            bitArray.Set((int)segment, false);
        }
        this.WriteBits(bitArray, x, y);
    }

    /// <summary>
    /// Clears the whole 16-bit flag set at once.
    /// </summary>
    public void ResetSlot(int x, int y)
    {
        this.SetTile(3, x, y, 0);
        this.SetTile(4, x, y, 0);
    }

    private IEnumerable<TileFlag> EnumerateCells(int x, int y)
    {
        return new CellEnumerator(-2) { Grid = this, OriginX = x, OriginY = y };
    }

    /// <summary>
    /// Splits the 16 bits back into two bytes, with bits 0 to 7 going to layer 3 and bits 8 to 15
    /// going to layer 4.
    /// </summary>
    private void WriteBits(BitArray bitArray, int x, int y)
    {
        byte[] array = new byte[2];
        bitArray.CopyTo(array, 0);
        this.SetTile(3, x, y, array[0]);
        this.SetTile(4, x, y, array[1]);
    }

    public bool ContainsCell(TileFlag segment, int x, int y)
    {
        return this.ContainsAnyCell(new TileFlag[]
        {
            segment
        }, x, y);
    }

    /// <summary>
    /// Returns true as soon as any enumerated flag of the cell equals any listed flag. An
    /// out-of-bounds cell or an empty list gives false.
    /// </summary>
    public bool ContainsAnyCell(TileFlag[] segments, int x, int y)
    {
        if (IsOutOfBounds2(x, y))
        {
            return false;
        }
        foreach (TileFlag flag in this.EnumerateCells(x, y))
        {
            for (int i = 0; i < segments.Length; i++)
            {
                if (flag == segments[i])
                {
                    return true;
                }
            }
        }
        return false;
    }

    public IEnumerable<Point> EnumerateAdjacent(int x, int y)
    {
        return new CellPointEnumerator(-2) { Grid = this, OriginX = x, OriginY = y };
    }

    /// <summary>
    /// Gives the stored destination only for switch tiles other than a receiver. Point.Zero stands
    /// for no exit, including a stored pair such as 255,255 whenever IsOutOfBounds2 rejects it.
    /// </summary>
    public Point FindTransporterExit(int x, int y)
    {
        Point point = Point.Zero;
        TileTypes tileTypes = this.GetTileType(x, y);
        if (TileRules.IsSwitchTile(tileTypes) && tileTypes != TileTypes.TransporterReceiver)
        {
            point = new Point(this.GetTile(5, x, y), this.GetTile(6, x, y));
            if (IsOutOfBounds2(point.X, point.Y))
            {
                point = Point.Zero;
            }
        }
        return point;
    }

    /// <summary>
    /// For a receiver, every non-receiver switch tile on the grid is relinked. For any other switch
    /// tile, the first receiver whose points match this cell's layer 7 value is stored as the
    /// destination.
    /// </summary>
    public void MoveThroughTransporter(int x, int y)
    {
        TileTypes tileType = this.GetTileType(x, y);
        if (!TileRules.IsSwitchTile(tileType))
        {
            return;
        }
        if (tileType == TileTypes.TransporterReceiver)
        {
            // ProcessTransporterCell only calls back for non-receivers, so this walk never
            // recurses into another full-grid walk.
            this.ForEachCell(this.ProcessTransporterCell);
            return;
        }
        IEnumerable<Point> points = this.GetPoints(TileTypes.TransporterReceiver, this.GetTile(7, x, y));
        // Count() and ElementAt(0) each enumerate the result of GetPoints.
        if (points.Count() > 0)
        {
            Point point = points.ElementAt(0);
            this.SetTile(5, x, y, point.X);
            this.SetTile(6, x, y, point.Y);
            return;
        }
        // With no matching receiver, 255 is stored in both destination layers.
        this.SetTile(5, x, y, 255);
        this.SetTile(6, x, y, 255);
    }

    public bool IsOutOfBounds(int x, int y)
    {
        // Returns the negation of IsOutOfBounds2 for the point stored in layers 5 and 6, not for x
        // and y themselves.
        return !IsOutOfBounds2(this.GetTile(5, x, y), this.GetTile(6, x, y));
    }

    public IEnumerable<Point> EnumerateMoves(Point point, TileTypes type)
    {
        return new EdgeNeighbours(-2) { Grid = this, Anchor = point, Kind = type };
    }

    /// <summary>
    /// One radius per axis. The overload below takes a single radius.
    /// </summary>
    public static IEnumerable<Point> EnumerateRange(Point point, int radiusX, int radiusY)
    {
        return new EllipsePoints(-2) { anchor = point, RadiusX = radiusX, RadiusY = radiusY };
    }

    public static IEnumerable<Point> EnumerateRange(Point point, int radius)
    {
        return new DiamondPoints(-2) { anchor = point, Radius = radius };
    }

    /// <summary>
    /// Coordinates are 1-based and inclusive, with x as the outer loop, so a 2×2 grid yields (1,1),
    /// (1,2), (2,1), (2,2). A null action does nothing.
    /// </summary>
    public void ForEachCell(Action<Point> action)
    {
        if (action == null)
        {
            return;
        }
        for (int i = 1; i <= GridHelpers.Columns; i++)
        {
            for (int j = 1; j <= GridHelpers.Rows; j++)
            {
                action(new Point(i, j));
            }
        }
    }

    /// <summary>
    /// CRC-32 over the level's data field.
    /// </summary>
    public uint ComputeChecksum()
    {
        return Crc32.ComputeHash(this.data);
    }

    /// <summary>
    /// Inverse of PositionToIndex for y in 0 to 255. For example, 515 gives floor(515/256) = 2 and
    /// 515 - 512 = 3, so the result is [2, 3].
    /// </summary>
    private int[] IndexToPosition(int i)
    {
        if (i < 256)
        {
            return new int[]
            {
                0,
                i
            };
        }
        int num = ToInt(FloorValue((double)i / 256.0));
        return new int[]
        {
            num,
            i - num * 256
        };
    }

    /// <summary>
    /// Packs a position as x * 256 + y, so y must stay below 256 for the index to decode back
    /// correctly.
    /// </summary>
    private int PositionToIndex(int x, int y)
    {
        return x * 256 + y;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string DescribeCell(int x, int y)
    {
        // Cells that CanEnter accepts give an empty description.
        if (this.CanEnter(x, y, true))
        {
            return string.Empty;
        }
        List<string> list = new List<string>();
        // One line per tile type in the cell. Exit doors append the formatted ScoreAt value and
        // switch tiles append their stored destination.
        using (IEnumerator<TileTypes> enumerator = this[x, y].GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                TileTypes tileTypes = enumerator.Current;
                string str = tileTypes.ToString();
                if (TileRules.IsExitDoor(tileTypes))
                {
                    str += FormatOne(Module.o<string>(-629545334), this.ScoreAt(x, y));
                }
                else if (TileRules.IsSwitchTile(tileTypes))
                {
                    str += FormatOne(Module.q<string>(1227756033), new Point(this.GetTile(5, x, y), this.GetTile(6, x, y)));
                }
                else if (TileRules.IsBasicTile(tileTypes))
                {
                    using (List<Cell>.Enumerator enumerator2 = this.Actors.GetEnumerator())
                    {
                        while (enumerator2.MoveNext())
                        {
                            Cell cell = enumerator2.Current;
                            // Basic tiles get a fixed suffix appended once for each actor standing
                            // on this cell, so two actors append it twice.
                            if (cell.X == x && cell.Y == y)
                            {
                                str += Module.q<string>(-2025624999);
                            }
                        }
                    }
                }
                list.Add(str);
            }
        }
        return JoinWithSeparator(NewLine(), list);
    }

    /// <summary>
    /// A Depth of -1 matches any cell; any other Depth must equal the cell's ScoreAt value.
    /// </summary>
    private bool MatchesFilter(int x, int y, ref Frame element)
    {
        return element.Depth == -1 || this.ScoreAt(x, y) == element.Depth;
    }

    private void ProcessTransporterCell(Point neighbour)
    {
        TileTypes tileType = this.GetTileType(neighbour.X, neighbour.Y);
        if (TileRules.IsSwitchTile(tileType) && tileType != TileTypes.TransporterReceiver)
        {
            this.MoveThroughTransporter(neighbour.X, neighbour.Y);
        }
    }

    internal static void CopyArrayRange(Array obj, int sourceIndex, Array destinationArray, int destinationIndex, int length)
    {
        Array.Copy(obj, sourceIndex, destinationArray, destinationIndex, length);
    }

    internal static void SuppressFinalizer(object obj)
    {
        GC.SuppressFinalize(obj);
    }

    internal static void ClearArray(Array array, int index, int length)
    {
        Array.Clear(array, index, length);
    }

    internal static void CopyArray(Array sourceArray, Array destinationArray, int length)
    {
        Array.Copy(sourceArray, destinationArray, length);
    }

    internal static Exception CreateException(string message)
    {
        return new Exception(message);
    }

    internal static bool AdvanceEnumerator(IEnumerator enumerator)
    {
        return enumerator.MoveNext();
    }

    internal static void DisposeObject(IDisposable disposable)
    {
        disposable.Dispose();
    }

    internal static int MinOf(int value1, int value2)
    {
        return Math.Min(value1, value2);
    }

    internal static Type TypeFromHandle(RuntimeTypeHandle handle)
    {
        return Type.GetTypeFromHandle(handle);
    }

    internal static bool IsEnumDefined(Type enumType, object value)
    {
        return Enum.IsDefined(enumType, value);
    }

    /// <summary>
    /// True becomes 1 and false becomes 0.
    /// </summary>
    internal static short BoolToShort(bool value)
    {
        return Convert.ToInt16(value);
    }

    internal static string FormatTwo(string format, object arg0, object arg1)
    {
        return string.Format(format, arg0, arg1);
    }

    internal static Random CreateRandom(int seed)
    {
        return new Random(seed);
    }

    internal static float ClampFloat(float value1, float min, float max)
    {
        return MathHelper.Clamp(value1, min, max);
    }

    /// <summary>
    /// maxValue is exclusive, as in Random.Next.
    /// </summary>
    internal static int NextRandom(Random random, int minValue, int maxValue)
    {
        return random.Next(minValue, maxValue);
    }

    internal static BitArray CreateBitArray(byte[] bytes)
    {
        return new BitArray(bytes);
    }

    internal static void SetBit(BitArray bitArray, int index, bool value)
    {
        bitArray.Set(index, value);
    }

    internal static void CopyBitsTo(BitArray bitArray, Array array, int index)
    {
        bitArray.CopyTo(array, index);
    }

    internal static double FloorValue(double value)
    {
        return Math.Floor(value);
    }

    /// <summary>
    /// Convert.ToInt32 rounds to the nearest even integer, but FloorValue's result is already whole
    /// when the two are used together.
    /// </summary>
    internal static int ToInt(double value)
    {
        return Convert.ToInt32(value);
    }

    internal static string FormatOne(string format, object arg0)
    {
        return string.Format(format, arg0);
    }

    internal static string ConcatStrings(string str0, string str1)
    {
        return str0 + str1;
    }
}
