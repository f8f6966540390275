/*
 * Reads a table of records, each with an offset, width and height, and lays them out on one shared
 * sheet. ReadCore reads a two-byte marker: a value of 2 leads to ReadElements, and anything else
 * must be followed by four zero bytes at Header.End and yields an empty array. ReadElements reads
 * the count and offsets and seeks relative to Header.End to read each size. When there is more
 * than one element, ArrangeElements then assigns X and Y by packing the elements into rows. The
 * static members are wrappers over BinaryReader, Stream and string.Format.
 */
using System;
using System.Linq;
using System.IO;
using Microsoft.Xna.Framework.Content;

internal class RecordArrayReader : ContentReaderBase
{
	private readonly byte[] _signature;

	/// <summary>
	/// The amount by which both the width and height limits grow after each failed layout pass in
	/// ArrangeElements.
	/// </summary>
	private readonly int _growStep;

	public RecordArrayReader(AssetLoader loader)
		: base(loader)
	{
		// An entry that starts with four zero bytes is an image with no frames.
		_signature = new byte[4];
		_growStep = 1;
	}

	public override string TypeTag
	{
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		get
		{
			return Module.o<string>(1217674601);
		}
	}

	public override bool IsOptional
	{
		get
		{
			return true;
		}
	}

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	protected override object ReadCore(ReadContext context)
	{
		if (ReadShort(Reader) != 2)
		{
			// Any marker other than 2 seeks to Header.End, measured from the start of the stream.
			SeekStream3(GetBaseStream(Reader), Header.End, System.IO.SeekOrigin.Begin);
			if (!Enumerable.SequenceEqual(_signature, ReadBytes(Reader, 4)))
			{
				// On a mismatch, Header.Text and Header.Flag are formatted into the message from
				// Module.q.
				throw CreateLoadException(FormatString(Module.q<string>(-1983209628), Header.Text, Header.Flag));
			}
			return new Element[0];
		}
		return ReadElements();
	}

	private Element[] ReadElements()
	{
		// A negative count makes the array allocation throw OverflowException; a count of 0 reads
		// no more and returns an empty array.
		int count = ReadShort(Reader);
		ReadShort(Reader);
		Element[] elements = new Element[count];
		// With one element, its width and height follow its offset directly with no seek, and X
		// and Y stay 0 because ArrangeElements is not called.
		if (count == 1)
		{
			elements[0].Index = 0;
			elements[0].Offset = ReadInt(Reader);
			elements[0].Width = ConversionExtensions.SwapByteOrder(ReadShort(Reader));
			elements[0].Height = ConversionExtensions.SwapByteOrder(ReadShort(Reader));
		}
		else
		{
			// All offsets are read first as a table; then each size is read by seeking to
			// Header.End plus that offset.
			for (int i = 0; i < count; i++)
			{
				elements[i].Offset = ReadInt(Reader);
			}
			for (int j = 0; j < count; j++)
			{
				SeekStream3(GetBaseStream(Reader), Header.End + elements[j].Offset, System.IO.SeekOrigin.Begin);
				elements[j].Index = (short)j;
				elements[j].Width = ConversionExtensions.SwapByteOrder(ReadShort(Reader));
				elements[j].Height = ConversionExtensions.SwapByteOrder(ReadShort(Reader));
			}
		}
		if (count > 1)
		{
			ArrangeElements(ref elements);
		}
		return elements;
	}

	/// <summary>
	/// Starts with the largest element width and the largest element height as limits and fills
	/// rows left to right in array order, wrapping when the next element would pass maxWidth. Each
	/// row is as tall as its tallest element. If any element would pass maxHeight, both limits grow
	/// by _growStep and the layout restarts. Three 10x10 elements keep failing until the limits
	/// reach 20x20, where they land at (0,0), (10,0) and (0,10).
	/// </summary>
	private void ArrangeElements(ref Element[] elements)
	{
		int maxWidth = 0;
		int maxHeight = 0;
		Element[] source = elements;
		for (int i = 0; i < source.Length; i++)
		{
			Element element = source[i];
			if (element.Width > maxWidth)
			{
				maxWidth = element.Width;
			}
			if (element.Height > maxHeight)
			{
				maxHeight = element.Height;
			}
		}
		while (true)
		{
			int y = 0;
			int rowHeight = 0;
			int x = 0;
			bool fits = true;
			for (int j = 0; j < elements.Length; j++)
			{
				if (elements[j].Width > maxWidth || elements[j].Height > maxHeight)
				{
					fits = false;
					break;
				}
				if (x + elements[j].Width > maxWidth)
				{
					y += rowHeight;
					rowHeight = 0;
					x = 0;
				}
				if (y + elements[j].Height > maxHeight)
				{
					fits = false;
					break;
				}
				// Coordinates are cast to short; positions written during a failed pass are
				// overwritten on the next pass.
				elements[j].X = (short)x;
				elements[j].Y = (short)y;
				x += elements[j].Width;
				if (elements[j].Height > rowHeight)
				{
					rowHeight = elements[j].Height;
				}
			}
			if (fits)
			{
				return;
			}
			maxWidth += _growStep;
			maxHeight += _growStep;
		}
	}

	internal static short ReadShort(System.IO.BinaryReader reader)
	{
		return reader.ReadInt16();
	}

	internal static System.IO.Stream GetBaseStream(System.IO.BinaryReader reader)
	{
		return reader.BaseStream;
	}

	internal static long SeekStream3(System.IO.Stream stream, long offset, System.IO.SeekOrigin origin)
	{
		return stream.Seek(offset, origin);
	}

	internal static byte[] ReadBytes(System.IO.BinaryReader reader, int count)
	{
		return reader.ReadBytes(count);
	}

	internal static string FormatString(string format, object arg0, object arg1)
	{
		return string.Format(format, arg0, arg1);
	}

	internal static ContentLoadException CreateLoadException(string message)
	{
		return new ContentLoadException(message);
	}

	internal static int ReadInt(System.IO.BinaryReader reader)
	{
		return reader.ReadInt32();
	}
}
