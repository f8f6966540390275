/*
 * Parses a binary bitmap-font description from Reader into a BitmapFont. ReadCore checks the
 * signature and a version byte, loads the glyph texture through Services using Header.Flag, and
 * then walks a run of typed, size-prefixed blocks. From these blocks it fills parallel lists of
 * glyph rectangles, glyph metrics and characters, plus a list of kerning triples. The font name
 * comes from the info block, the line height from the common block, and the pages block is
 * skipped. The static members at the end are thin wrappers over the BinaryReader, Stream, Encoding
 * and string calls that ReadCore uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

internal class BitmapFontReader : ContentReaderBase
{
	/// <summary>
	/// Block ids as stored in the stream: info is 1 and each later member counts up by one, so
	/// kerning is 5.
	/// </summary>
	private enum BlockType : byte
	{
		info = 1,

		common,

		pages,

		chars,

		kerning
	}

	private readonly byte[] _signature;

	public BitmapFontReader(AssetLoader loader)
		: base(loader)
	{
		// The binary font layout read below starts with the three letters "BMF".
		_signature = Encoding.ASCII.GetBytes("BMF");
	}

	public override string TypeTag
	{
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		get
		{
			return Module.q<string>(-659331049);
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
		if (!Enumerable.SequenceEqual(ReadBytes(Reader, 3), _signature))
		{
			string message = Module.p<string>(1310392472);
			TextEntry header = Header;
			throw CreateLoadException(Concat(message, header.Flag.ToString()));
		}
		// The byte after the signature must be 3; any other value throws a ContentLoadException
		// whose message ends with Header.Flag.
		if (ReadByte(Reader) != 3)
		{
			string message = Module.r<string>(51162954);
			TextEntry header = Header;
			throw CreateLoadException(Concat(message, header.Flag.ToString()));
		}
		// The texture is loaded by the integer value of Header.Flag rather than from the pages
		// block, which is why that block can be skipped below.
		Texture2D texture = Services.Load<Texture2D>((int)Header.Flag, null);
		// glyphBounds, glyphMetrics and characters each gain one entry per glyph record, so index
		// i in each list refers to the same glyph.
		List<Rectangle> glyphBounds = new List<Rectangle>();
		List<Vector3> glyphMetrics = new List<Vector3>();
		List<Vector3> kerningPairs = new List<Vector3>();
		List<char> characters = new List<char>();
		string fontName = string.Empty;
		int lineHeight = 0;
		do
		{
			// Every block starts with a one-byte type and a four-byte size that counts only the
			// bytes after this header.
			BlockType blockType = (BlockType)ReadByte(Reader);
			int blockSize = ReadInt(Reader);
			switch (blockType)
			{
			case BlockType.info:
				// The info block consumes 2 + 12 bytes of fixed fields that are not kept, which
				// leaves blockSize - 14 bytes for the name; a blockSize of 24 gives 10 name bytes.
				ReadShort(Reader);
				SeekStream2(GetBaseStream(Reader), 12L, SeekOrigin.Current);
				fontName = GetString(GetUtf8Encoding(), ReadBytes(Reader, blockSize - 14));
				// The last decoded character is dropped, so 10 single-byte name characters give a
				// 9-character fontName. An empty decode gives index -1, and String.Remove then
				// throws ArgumentOutOfRangeException.
				fontName = TruncateString(fontName, GetLength(fontName) - 1);
				break;
			case BlockType.common:
				// Only the first two bytes are kept; seeking blockSize - 2 further places the
				// stream at the next block header.
				lineHeight = ReadUShort(Reader);
				SeekStream2(GetBaseStream(Reader), blockSize - 2, SeekOrigin.Current);
				break;
			case BlockType.pages:
				SeekStream2(GetBaseStream(Reader), blockSize, SeekOrigin.Current);
				break;
			case BlockType.chars:
			{
				// Each glyph record is 20 bytes: a 4-byte id, four 2-byte rectangle values, three
				// 2-byte metrics and 2 trailing bytes, so a 200-byte block holds 10 glyphs.
				int charCount = blockSize / 20;
				for (int index = 0; index < charCount; index++)
				{
					// The cast keeps only the low 16 bits of the 32-bit id; for example, 0x1F600
					// becomes 0xF600.
					char character = (char)ReadUInt(Reader);
					characters.Add(character);
					Rectangle bounds = default(Rectangle);
					bounds.X = ReadUShort(Reader);
					bounds.Y = ReadUShort(Reader);
					bounds.Width = ReadUShort(Reader);
					bounds.Height = ReadUShort(Reader);
					glyphBounds.Add(bounds);
					Vector3 metrics = default(Vector3);
					metrics.X = ReadShort(Reader);
					metrics.Y = ReadShort(Reader);
					metrics.Z = ReadShort(Reader);
					Vector3 item = metrics;
					// Z drops by one only for uppercase letters, and only when the name already
					// read from the info block equals the string from Module.n.
					if (StringEquals(fontName, Module.n<string>(1916724260)) && char.IsLetter(character) && char.IsUpper(character))
					{
						item.Z--;
					}
					glyphMetrics.Add(item);
					// These two bytes complete the 20-byte record and are discarded.
					ReadBytes(Reader, 2);
				}
				break;
			}
			case BlockType.kerning:
				// Each kerning entry is 10 bytes: two 4-byte ids stored as floats in X and Y, and
				// a 2-byte amount in Z. Because this is a do-while loop, at least one entry is
				// read before IsAtBlockEnd is checked.
				do
				{
					Vector3 pair = default(Vector3);
					pair.X = (float)ReadUInt(Reader);
					pair.Y = (float)ReadUInt(Reader);
					pair.Z = ReadShort(Reader);
					kerningPairs.Add(pair);
				}
				while (!IsAtBlockEnd());
				break;
			}
		}
		while (!IsAtBlockEnd());
		// lineHeight stays 0 and fontName stays empty if the stream has no common or info block.
		return new BitmapFont(fontName, texture, glyphBounds, glyphMetrics, characters, lineHeight, kerningPairs);
	}

	internal static byte[] ReadBytes(BinaryReader reader, int count)
	{
		return reader.ReadBytes(count);
	}

	internal static string Concat(string first, string second)
	{
		return first + second;
	}

	internal static ContentLoadException CreateLoadException(string message)
	{
		return new ContentLoadException(message);
	}

	internal static byte ReadByte(BinaryReader reader)
	{
		return reader.ReadByte();
	}

	internal static int ReadInt(BinaryReader reader)
	{
		return reader.ReadInt32();
	}

	internal static short ReadShort(BinaryReader reader)
	{
		return reader.ReadInt16();
	}

	internal static Stream GetBaseStream(BinaryReader reader)
	{
		return reader.BaseStream;
	}

	internal static long SeekStream2(Stream stream, long offset, SeekOrigin origin)
	{
		return stream.Seek(offset, origin);
	}

	internal static Encoding GetUtf8Encoding()
	{
		return Encoding.UTF8;
	}

	internal static string GetString(Encoding encoding, byte[] bytes)
	{
		return encoding.GetString(bytes);
	}

	internal static int GetLength(string value)
	{
		return value.Length;
	}

	internal static string TruncateString(string value, int startIndex)
	{
		return value.Remove(startIndex);
	}

	internal static ushort ReadUShort(BinaryReader reader)
	{
		return reader.ReadUInt16();
	}

	internal static uint ReadUInt(BinaryReader reader)
	{
		return reader.ReadUInt32();
	}

	internal static bool StringEquals(string first, string second)
	{
		return first == second;
	}
}
