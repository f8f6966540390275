/*
 * TileMap holds a whole level in one flat byte buffer: an 8-byte header, a grid of tile layers
 * addressed by layer, column and row, and trailing records for tiles and bungler entries. Pack
 * run-length encodes everything after the header and Unpack reverses it, so Duplicate round-trips
 * a map through both. Properties such as Scene keep little-endian shorts at fixed offsets through
 * ReadShort and WriteShort. WriteTiles rewrites the trailing records and sets Mode, and Mode
 * decides both the buffer length and how far Pack encodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using LodeRunner.Tiles;

internal partial class TileMap : IDisposable
{
	/// <summary>
	/// Index of the last byte of packed input; Unpack decodes only while its read position is below
	/// it.
	/// </summary>
	private int readLimit;

	private byte[] data;

	private bool disposed;

	private Random random;

	public List<TileInfo2> Entities;

	private readonly int bufferSize = 7923;

	/// <summary>
	/// Decoded length Unpack always produces, and the buffer length WriteTiles grows to when Mode
	/// exceeds 2.
	/// </summary>
	private readonly int chunkSize = 7933;

	/// <summary>
	/// Sentinel Unpack plants past the decoded region to detect writes running over the end.
	/// </summary>
	private readonly byte endMarker = 38;

	/// <summary>
	/// Bungler records start one past these offsets; the later one is used when more than two
	/// standard tiles take up the space before it.
	/// </summary>
	private readonly int primarySlotOffset = 7860;

	private readonly int longOffset = 7869;

	private readonly int rowCount = 10;

	private readonly int columnCount = 4;

	private bool isDirty = true;

	[MethodImpl(MethodImplOptions.NoInlining)]
	public TileMap()
	{
		// A new map gets the shorter layout of bufferSize + 1 bytes.
		Array.Resize(ref data, bufferSize + 1);
		Audio = AudioManager.AudioTracks.MossCaverns;
		Scene = TileMapRenderer2.Biome.Moss;
		Lives = 4;
		Level = 1;
		Name = "CAVERN RUN";
		Initialize();
		for (int i = 1; i <= 16; i++)
		{
			SetCell(8, 0, i, 1);
			SetCell(8, 29, i, 1);
			SetCell(9, 0, i, 2);
			SetCell(9, 29, i, 2);
			SetCell(10, 0, i, 2);
			SetCell(10, 29, i, 2);
		}
		for (int y = 17; y <= 18; y++)
		{
			for (int x = 0; x <= 29; x++)
			{
				SetCell(8, x, y, 1);
				SetCell(9, x, y, 2);
				SetCell(10, x, y, 2);
			}
		}
		SetCell(7, 29, 18, 1);
		SetCell(8, 29, 18, 2);
		SetCell(9, 29, 18, 2);
		SetCell(10, 29, 18, 0);
		data[6] = 1;
		data[266] = 232;
	}

	public TileMap(byte[] b)
	{
		// A packed buffer's decoded content is rebuilt by Unpack before Initialize reads it.
		readLimit = b.Length - 1;
		data = b;
		Unpack();
		Initialize();
	}

	public static TileMap Load(byte[] b)
	{
		TileMap map = new TileMap();
		// Raw decoded bytes go straight after the 8-byte header, with no unpacking.
		Array.Copy(b, 0, map.data, 8, b.Length);
		map.Initialize();
		return map;
	}

	public TileMap Duplicate()
	{
		return new TileMap(Pack());
	}

	public void Dispose()
	{
		DisposeCore(disposing: true);
		GC.SuppressFinalize(this);
	}

	~TileMap()
	{
		DisposeCore(disposing: false);
	}

	protected virtual void DisposeCore(bool disposing)
	{
		if (!IsDisposed)
		{
			if (disposing)
			{
				// Only an explicit Dispose wipes the buffer; the finalizer just sets the flag.
				Array.Clear(data, 0, data.Length);
				readLimit = 0;
			}
			IsDisposed = true;
		}
	}

	public bool IsDisposed
	{
		get
		{
			return disposed;
		}
		private set
		{
			disposed = value;
		}
	}

	public byte[] Pack()
	{
		byte[] array = new byte[chunkSize * 2];
		Array.Copy(data, array, 8);
		int write = 8;
		int read = 8;
		// Mode decides how much of the buffer is encoded, matching the length WriteTiles gave it.
		int end = (Mode <= 2) ? (bufferSize - 1) : (chunkSize - 1);
		while (read != end)
		{
			// Differing neighbours start a literal block: 255, a count, then up to 254 bytes
			// copied as they are.
			if (data[read] != data[read + 1])
			{
				array[write++] = 255;
				int countIndex = write++;
				byte literalCount = 0;
				while (read < end && literalCount < 254 && data[read] != data[read + 1])
				{
					array[write++] = data[read++];
					literalCount++;
				}
				array[countIndex] = literalCount;
			}
			else
			{
				// A repeated byte becomes a count and value pair, e.g. bytes 7,7,7 encode as 3,7.
				byte value = data[read++];
				byte runLength = 1;
				while (read < end && runLength < 254 && data[read] == value)
				{
					runLength++;
					read++;
				}
				array[write++] = runLength;
				array[write++] = value;
			}
		}
		// A trailing 0 ends the stream; the length stored in bytes 0-1 excludes the first six
		// bytes, so the array is trimmed back to exactly write bytes.
		array[write++] = 0;
		short length = (short)(write - 6);
		array[0] = (byte)(length & 0xFF);
		array[1] = (byte)(length >> 8);
		Array.Resize(ref array, length + 6);
		return array;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void Unpack()
	{
		int limit = chunkSize;
		byte[] array = new byte[limit + 2];
		array[limit - 1] = endMarker;
		array[limit] = endMarker;
		Array.Copy(data, array, 8);
		bool overflow = false;
		int read = 8;
		int write = 8;
		while (read < readLimit)
		{
			// A code of 255 means a literal block follows; any other code is a repeat count for
			// the next byte.
			byte code = data[read++];
			if (code == byte.MaxValue)
			{
				byte count = data[read++];
				if (read + count > limit || read + count > data.Length || write + count > limit)
				{
					overflow = true;
					break;
				}
				for (int i = 0; i < count; i++)
				{
					array[write++] = data[read++];
				}
			}
			else
			{
				// Bound checks stop the decode instead of writing past limit; a set overflow flag
				// leads to the exception below.
				if (read + code > limit || read >= data.Length || write + code > limit)
				{
					overflow = true;
					break;
				}
				for (int i = 0; i < code; i++)
				{
					array[write++] = data[read];
				}
				read++;
			}
		}
		// Any write that reached index limit replaces the sentinel there, and the check below then
		// throws.
		array[write++] = 0;
		array[limit - 1] = 0;
		if (overflow || array[limit] != endMarker || array[limit - 2] == endMarker)
		{
			throw new OverflowException("NO ENDIAH MARKAH BLAHZORZS");
		}
		data = array;
	}

	private void CopyInto(int i, byte[] arr)
	{
		for (int j = 0; j < arr.Length; j++)
		{
			data[i + j] = arr[j];
		}
	}

	private void WriteShort(int i, short s)
	{
		data[i] = (byte)(s & 0xFF);
		data[i + 1] = (byte)(s >> 8);
	}

	private short ReadShort(int i)
	{
		// Little-endian: the byte at i is the low half, the byte at i + 1 the high half.
		return (short)((data[i + 1] << 8) + data[i]);
	}

	public int TileAt(int i, int xx, int yy)
	{
		if (IsOutsideGrid(xx, yy))
		{
			return -1;
		}
		// Each layer takes 540 bytes and each column 18, e.g. layer 8, column 1, row 1 maps to
		// -250 + 4320 + 18 + 1 = 4089.
		return data[-250 + i * 540 + xx * 18 + yy];
	}

	public void SetCell(int i, int xx, int yy, int v)
	{
		if (!IsOutsideGrid(xx, yy))
		{
			data[-250 + i * 540 + xx * 18 + yy] = (byte)v;
		}
	}

	public void ClearCellLayers(int i, int v)
	{
		for (int j = 1; j <= 14; j++)
		{
			SetCell(j, i, v, 0);
		}
	}

	public static bool IsOutsideGrid(int x, int y)
	{
		// Only columns 1-28 and rows 1-16 are addressable; TileAt returns -1 and SetCell does
		// nothing for the rest.
		if (x >= 1 && x <= 28)
		{
			return y < 1 || y > 16;
		}
		return true;
	}

	public IEnumerable<TileInfo2> EnumerateTiles()
	{
		return new TileEnumerator2(-2) { map = this };
	}

	public void WriteTiles(IEnumerable<TileInfo2> values)
	{
		int standard = 0;
		int bunglers = 0;
		foreach (TileInfo2 tile in values)
		{
			if (tile._D2 == TileTypes.Bungler)
			{
				bunglers++;
			}
			else
			{
				standard++;
			}
		}
		// Counts are capped at 4 standard tiles and 10 bunglers, the number of record slots.
		Mode = (short)Math.Min(standard, columnCount);
		ActiveSlot = (short)Math.Min(bunglers, rowCount);
		if (Mode > 2 && !IsSizeValid)
		{
			Array.Resize(ref data, chunkSize);
		}
		// Standard tile records take 4 bytes each from 7852, since each index is incremented
		// before it is written.
		int tileIndex = 7851;
		int slotIndex = (Mode <= 2) ? primarySlotOffset : longOffset;
		standard = (bunglers = 0);
		// Sorting by type fixes the record order; entries over the caps are skipped.
		foreach (TileInfo2 tile in values.OrderBy((TileInfo2 t) => t._D2))
		{
			if (tile._D2 != TileTypes.Bungler)
			{
				if (standard++ >= columnCount)
				{
					continue;
				}
				data[++tileIndex] = tile._c8;
				data[++tileIndex] = tile._DEA;
				data[++tileIndex] = tile._Ln;
				data[++tileIndex] = tile._se;
			}
			else
			{
				if (bunglers++ >= rowCount)
				{
					continue;
				}
				data[++slotIndex] = tile._DEA;
				data[++slotIndex] = tile._c8;
				data[++slotIndex] = tile._9g;
				data[++slotIndex] = tile._yR;
				data[++slotIndex] = tile._Ln;
				data[++slotIndex] = tile._se;
			}
		}
		int emptySlots = 2 - Mode;
		if (!IsSizeValid)
		{
			for (int i = 0; i < emptySlots; i++)
			{
				for (int j = 0; j < 4; j++)
				{
					data[++tileIndex] = 0;
				}
			}
		}
		// Unused bungler slots are zeroed so that all 10 six-byte records are always written, e.g.
		// 10 × 6 = 60 bytes from 7861 or 7870.
		emptySlots = rowCount - ActiveSlot;
		for (int i = 0; i < emptySlots; i++)
		{
			for (int j = 0; j < 6; j++)
			{
				data[++slotIndex] = 0;
			}
		}
	}

	public TileMapRenderer2.Biome Scene
	{
		get
		{
			short num = ReadShort(268);
			if (Enum.IsDefined(typeof(TileMapRenderer2.Biome), num))
			{
				return (TileMapRenderer2.Biome)num;
			}
			// A stored value that is no Biome is tried again times 100, e.g. 3 as 300, before
			// falling back to Moss.
			if (Enum.IsDefined(typeof(TileMapRenderer2.Biome), (short)(num * 100)))
			{
				return (TileMapRenderer2.Biome)(short)(num * 100);
			}
			return TileMapRenderer2.Biome.Moss;
		}
		set
		{
			WriteShort(268, (short)value);
		}
	}
}
