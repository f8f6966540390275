/*
 * Stores each cell's tile flags as bits in two byte layers (3 and 4), and keeps switch-tile target
 * links in layers 5 to 7 of the same map. Flag edits read both bytes into one 16-bit BitArray, set
 * or clear the bit at each flag's numeric value, then write both bytes back through
 * StoreBitsToCells. A non-receiver switch tile holds a receiver's coordinates in layers 5 and 6,
 * and ClearTransporterTargets finds that receiver from layer 7. When a receiver changes, every
 * sender on the grid is resolved again through ForEachCell and ProcessCell. The remaining members
 * build lazy point sequences or wrap framework calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;

internal partial class TileMap : IDisposable
{
	public void FillTile(TileFlag flag, int x, int y)
	{
		FillTiles(new TileFlag[]
		{
			flag
		}, x, y);
	}

	/// <summary>
	/// Coordinates outside the grid are ignored. CreateBitArray puts layer 3 in bits 0–7 and layer
	/// 4 in bits 8–15, so a flag with value 9 sets bit 1 of layer 4. A value of 16 or more makes
	/// Set throw. Listing the same flag twice is harmless.
	/// </summary>
	public void FillTiles(TileFlag[] flags, int x, int y)
	{
		if (IsOutsideGrid(x, y))
		{
			return;
		}
		BitArray bits = CreateBitArray(new byte[]
		{
			(byte)TileAt(3, x, y),
			(byte)TileAt(4, x, y)
		});
		TileFlag[] array = flags;
		for (int i = 0; i < array.Length; i++)
		{
			TileFlag flag = array[i];
			SetBitAt(bits, (int)flag, true);
		}
		StoreBitsToCells(bits, x, y);
	}

	public void ClearTile(TileFlag flag, int x, int y)
	{
		ClearTiles(new TileFlag[]
		{
			flag
		}, x, y);
	}

	/// <summary>
	/// Does the same read-modify-write as FillTiles but clears bits. Clearing a flag the cell lacks
	/// leaves both bytes unchanged.
	/// </summary>
	public void ClearTiles(TileFlag[] flags, int x, int y)
	{
		if (IsOutsideGrid(x, y))
		{
			return;
		}
		BitArray bits = CreateBitArray(new byte[]
		{
			(byte)TileAt(3, x, y),
			(byte)TileAt(4, x, y)
		});
		TileFlag[] array = flags;
		for (int i = 0; i < array.Length; i++)
		{
			TileFlag flag = array[i];
			SetBitAt(bits, (int)flag, false);
		}
		StoreBitsToCells(bits, x, y);
	}

	/// <summary>
	/// Zeroes both flag bytes at once, which removes every flag. Unlike FillTiles there is no grid
	/// check here, so bounds are left to SetCell.
	/// </summary>
	public void ResetCell(int x, int y)
	{
		SetCell(3, x, y, 0);
		SetCell(4, x, y, 0);
	}

	private IEnumerable<TileFlag> EnumerateTiles(int x, int y)
	{
		return new TileMap.BitFlagEnumerator(-2)
		{
			owner = this,
			InitialX = x,
			InitialY = y
		};
	}

	/// <summary>
	/// CopyTo packs the bits back in the order CreateBitArray read them, so bit 8 becomes bit 0 of
	/// layer 4.
	/// </summary>
	private void StoreBitsToCells(BitArray bits, int x, int y)
	{
		byte[] array = new byte[2];
		CopyBitsTo(bits, array, 0);
		SetCell(3, x, y, array[0]);
		SetCell(4, x, y, array[1]);
	}

	public bool ContainsTile(TileFlag flag, int x, int y)
	{
		return ContainsAnyTile(new TileFlag[]
		{
			flag
		}, x, y);
	}

	/// <summary>
	/// Returns false for a cell outside the grid or an empty flags array. Otherwise it walks the
	/// flags present at the cell and returns on the first one that also appears in flags.
	/// </summary>
	public bool ContainsAnyTile(TileFlag[] flags, int x, int y)
	{
		if (IsOutsideGrid(x, y))
		{
			return false;
		}
		foreach (TileFlag tile in EnumerateTiles(x, y))
		{
			TileFlag[] array = flags;
			for (int i = 0; i < array.Length; i++)
			{
				if (tile == array[i])
				{
					return true;
				}
			}
		}
		return false;
	}

	public IEnumerable<Point> EnumeratePoints(int x, int y)
	{
		return new TileMap.NeighbourScanEnumerator(-2)
		{
			owner = this,
			startX = x,
			startY = y
		};
	}

	/// <summary>
	/// Only switch tiles other than receivers carry a target, read from layers 5 and 6. Point.Zero
	/// is returned both for other tiles and for a stored target that IsOutsideGrid rejects.
	/// </summary>
	public Point FindTileLocation(int x, int y)
	{
		Point result = Point.Zero;
		TileTypes tile = ReadTileType(x, y);
		if (TileRegistry.IsSwitchTile(tile) && tile != TileTypes.TransporterReceiver)
		{
			result = new Point(TileAt(5, x, y), TileAt(6, x, y));
			if (IsOutsideGrid(result.X, result.Y))
			{
				result = Point.Zero;
			}
		}
		return result;
	}

	/// <summary>
	/// For a sender, layer 7 is the key used to look up receivers. The first match's coordinates go
	/// into layers 5 and 6, and when nothing matches both get 255. For a receiver, every sender on
	/// the grid is resolved again instead.
	/// </summary>
	public void ClearTransporterTargets(int x, int y)
	{
		TileTypes tileTypes = ReadTileType(x, y);
		if (!TileRegistry.IsSwitchTile(tileTypes))
		{
			return;
		}
		if (tileTypes == TileTypes.TransporterReceiver)
		{
			ForEachCell(new Action<Point>(this.ProcessCell));
			return;
		}
		IEnumerable<Point> enumerable = FindTilePositions(TileTypes.TransporterReceiver, TileAt(7, x, y));
		if (Enumerable.Count<Point>(enumerable) > 0)
		{
			Point point = enumerable.ElementAt(0);
			SetCell(5, x, y, point.X);
			SetCell(6, x, y, point.Y);
		}
		else
		{
			SetCell(5, x, y, 255);
			SetCell(6, x, y, 255);
		}
	}

	/// <summary>
	/// Returns true when the coordinates stored in layers 5 and 6 of this cell pass IsOutsideGrid's
	/// test as inside.
	/// </summary>
	public bool IsOutOfBounds(int x, int y)
	{
		return !IsOutsideGrid(TileAt(5, x, y), TileAt(6, x, y));
	}

	public IEnumerable<Point> EnumerateMatchingPoints(Point center, TileTypes tileType)
	{
		return new TileMap.MatchingPointIterator(-2)
		{
			owner = this,
			startCenter = center,
			sourceTileType = tileType
		};
	}

	/// <summary>
	/// Each call returns a new sequence object, and nothing is computed until it is enumerated.
	/// </summary>
	public static IEnumerable<Point> EnumerateRegion(Point center, int width, int height)
	{
		return new TileMap.EllipsePointSequence(-2)
		{
			Center = center,
			Width = width,
			Height = height
		};
	}

	public static IEnumerable<Point> EnumerateLine(Point center, int radius)
	{
		return new TileMap.DiamondPointSequence(-2)
		{
			Center = center,
			Radius = radius
		};
	}

	/// <summary>
	/// Visits columns 1–28 with rows 1–16 inside each column, which makes 448 calls. Row 0 and
	/// column 0 are skipped. A null action does nothing.
	/// </summary>
	public void ForEachCell(Action<Point> action)
	{
		if (action == null)
		{
			return;
		}
		for (int i = 1; i <= 28; i++)
		{
			for (int j = 1; j <= 16; j++)
			{
				action(new Point(i, j));
			}
		}
	}

	public uint ComputeChecksum()
	{
		return Crc32.ComputeCrc32(this.data);
	}

	/// <summary>
	/// Splits an index into base-256 digits {high, low}. For 700: floor(700/256) = 2 and 700 − 512
	/// = 188, giving {2, 188}. Any index below 256, negatives included, gives {0, index}.
	/// ComposeIndex reverses this: 2*256 + 188 = 700.
	/// </summary>
	private int[] DecomposeIndex(int index)
	{
		if (index < 256)
		{
			return new int[]
			{
				0,
				index
			};
		}
		int num = ToInt(FloorValue((double)index / 256.0));
		int num2 = index - num * 256;
		return new int[]
		{
			num,
			num2
		};
	}

	private int ComposeIndex(int high, int low)
	{
		return high * 256 + low;
	}

	/// <summary>
	/// A passable cell gives an empty string. Otherwise each tile type in the cell adds one line
	/// with its name. Exit doors add the cell index, switch tiles add the stored target point, and
	/// basic tiles add a suffix once for each entity standing at the same x and y. The lines are
	/// joined with Environment.NewLine.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public string DescribeCell(int x, int y)
	{
		if (IsPassable(x, y, true))
		{
			return string.Empty;
		}
		List<string> list = new List<string>();
		foreach (TileTypes current in this[x, y])
		{
			string text = current.ToString();
			if (TileRegistry.IsExitDoor(current))
			{
				text = ConcatStrings(text, FormatOne(Module.p<string>(416792321), GetTileIndex(x, y)));
			}
			else if (TileRegistry.IsSwitchTile(current))
			{
				text = ConcatStrings(text, FormatOne(Module.s<string>(891583018), new Point(TileAt(5, x, y), TileAt(6, x, y))));
			}
			else if (TileRegistry.IsBasicTile(current))
			{
				foreach (TileInfo2 entity in this.Entities)
				{
					if (entity._Ln == x && entity._se == y)
					{
						text = ConcatStrings(text, Module.t<string>(521764904));
					}
				}
			}
			list.Add(text);
		}
		return JoinStrings(NewLineText(), list);
	}

	/// <summary>
	/// An Offset of -1 means no filter, so every cell matches. Any other value matches only the
	/// cell whose index equals it.
	/// </summary>
	private bool MatchesFilter(int x, int y, ref TileMap.CellFilter filter)
	{
		if (filter.Offset != -1)
		{
			return GetTileIndex(x, y) == filter.Offset;
		}
		return true;
	}

	/// <summary>
	/// Serves as the ForEachCell callback when a receiver changes. It skips receivers, so resolving
	/// from a receiver reaches senders only and goes one level deep.
	/// </summary>
	private void ProcessCell(Point point)
	{
		TileTypes tileTypes = ReadTileType(point.X, point.Y);
		if (TileRegistry.IsSwitchTile(tileTypes) && tileTypes != TileTypes.TransporterReceiver)
		{
			ClearTransporterTargets(point.X, point.Y);
		}
	}

	internal static void CopyArrayRange(Array source, int sourceIndex, Array destination, int destinationIndex, int length)
	{
		Array.Copy(source, sourceIndex, destination, destinationIndex, length);
	}

	internal static void SuppressFinalization(object value)
	{
		GC.SuppressFinalize(value);
	}

	internal static void ClearArrayRange(Array array, int index, int length)
	{
		Array.Clear(array, index, length);
	}

	internal static void CopyArrayElements(Array source, Array destination, int length)
	{
		Array.Copy(source, destination, length);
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

	internal static int MinOf(int first, int second)
	{
		return Math.Min(first, second);
	}

	internal static Type TypeFromHandle(RuntimeTypeHandle handle)
	{
		return Type.GetTypeFromHandle(handle);
	}

	internal static bool IsEnumDefined(Type enumType, object value)
	{
		return Enum.IsDefined(enumType, value);
	}

	internal static short BoolToShort(bool value)
	{
		return Convert.ToInt16(value);
	}

	internal static string FormatTwo(string format, object first, object second)
	{
		return string.Format(format, first, second);
	}

	internal static Random CreateRandom(int seed)
	{
		return new Random(seed);
	}

	internal static float ClampFloat(float value, float min, float max)
	{
		return MathHelper.Clamp(value, min, max);
	}

	internal static int NextRandom(Random random, int min, int max)
	{
		return random.Next(min, max);
	}

	internal static void InitializeArrayFromField(Array array, RuntimeFieldHandle handle)
	{
		RuntimeHelpers.InitializeArray(array, handle);
	}

	/// <summary>
	/// Bit i of the result is bit i%8 of byte i/8, lowest bit first. FillTiles and ClearTiles
	/// depend on this layout.
	/// </summary>
	internal static BitArray CreateBitArray(byte[] bytes)
	{
		return new BitArray(bytes);
	}

	internal static void SetBitAt(BitArray bits, int index, bool value)
	{
		bits.Set(index, value);
	}

	internal static void CopyBitsTo(BitArray bits, Array array, int index)
	{
		bits.CopyTo(array, index);
	}

	internal static double FloorValue(double value)
	{
		return Math.Floor(value);
	}

	internal static int ToInt(double value)
	{
		return Convert.ToInt32(value);
	}

	internal static string FormatOne(string format, object value)
	{
		return string.Format(format, value);
	}

	internal static string ConcatStrings(string first, string second)
	{
		return first + second;
	}

	internal static string NewLineText()
	{
		return Environment.NewLine;
	}

	internal static string JoinStrings(string separator, IEnumerable<string> values)
	{
		return string.Join(separator, values);
	}

	/// <summary>
	/// Holds no state. It exposes _D2 as a tile-type projection and a Bungler test over TileInfo2.
	/// Both static delegate fields start out null.
	/// </summary>
	[Serializable]
	private sealed class OrderCache
	{
		public OrderCache()
		{
		}

		internal TileTypes SelectTileType(TileInfo2 info)
		{
			return info._D2;
		}

		internal bool IsBungler(TileInfo2 info)
		{
			return info._D2 == TileTypes.Bungler;
		}

		public static readonly TileMap.OrderCache Instance = new TileMap.OrderCache();

		public static Func<TileInfo2, TileTypes> TileTypeSelector;

		public static Func<TileInfo2, bool> BunglerPredicate;
	}

	/// <summary>
	/// Matches an entity whose _Ln and _se equal the stored pair, the same test DescribeCell
	/// applies inline.
	/// </summary>
	private sealed class PositionFilter
	{
		public PositionFilter()
		{
		}

		internal bool Matches(TileInfo2 info)
		{
			return info._Ln == this.targetX && info._se == this.targetY;
		}

		public int targetX;

		public int targetY;
	}

	/// <summary>
	/// Uses the same position test as PositionFilter, over its own pair of fields.
	/// </summary>
	private sealed class ColumnSearch
	{
		public ColumnSearch()
		{
		}

		internal bool Matches(TileInfo2 info)
		{
			return info._Ln == this.lookupX && info._se == this.lookupY;
		}

		public int lookupX;

		public int lookupY;
	}

	/// <summary>
	/// Matches entities whose _D2 equals referenceTile's. Calling it while referenceTile is null
	/// throws.
	/// </summary>
	private sealed class ActorHolder
	{
		public ActorHolder()
		{
		}

		internal bool MatchesTileType(TileInfo2 info)
		{
			return info._D2 == this.referenceTile._D2;
		}

		public TileInfo2 referenceTile;
	}

	private sealed partial class TilePointIterator : IEnumerable<Point>, IEnumerable, IEnumerator<Point>, IDisposable, IEnumerator
	{
		/// <summary>
		/// Records the creating thread's id together with the starting state.
		/// </summary>
		[DebuggerHidden]
		public TilePointIterator(int initialState)
		{
			this.state = initialState;
			this.ownerThreadId = GetManagedThreadId();
		}

		/// <summary>
		/// Releases the element enumerator only in states -3 and 1, the states in which it may be
		/// in use. Disposing in any other state does nothing.
		/// </summary>
		[DebuggerHidden]
		void IDisposable.Dispose()
		{
			int num = this.state;
			if (num == -3 || num == 1)
			{
				try
				{
				}
				finally
				{
					this.ReleaseEnumerator();
				}
			}
		}

		private int state;

		private Point current;

		private int ownerThreadId;

		private int index;

		public int baseIndex;

		public TileMap owner;

		private TileTypes tileType;

		public TileTypes sourceTileType;

		private TileMap.CellFilter cursor;

		/// <summary>
		/// A List enumerator struct, so it is held by value in this field.
		/// </summary>
		private List<TileInfo2>.Enumerator elements;

		private int column;

		private int pointY;
	}
}
