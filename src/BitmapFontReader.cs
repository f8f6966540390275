/*
 * Parses a binary font made of typed, length-prefixed blocks into a BitmapFont. It checks a
 * three-byte signature and version 3, then reads blocks until IsAtExpectedEnd, collecting the
 * name, line height, glyph rectangles, offsets and kerning into parallel lists.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

internal class BitmapFontReader : AssetReader
{
	private const string AdjustedFontName = "AdjustedFont";

	private readonly byte[] _magic;

	public override string ReaderKey => "Font.xnb";

	public override bool ResetsStreamPosition => true;

	protected override object ReadContent(ReadOptions b)
	{
		if (!Reader.ReadBytes(3).SequenceEqual(_magic))
		{
			throw new ContentLoadException("Invalid font file: " + Header.Id.ToString());
		}
		if (Reader.ReadByte() != 3)
		{
			throw new ContentLoadException("Unsupported font version: " + Header.Id.ToString());
		}
		// The texture is obtained through Header.Id, because the pages block is skipped below.
		Texture2D texture2D = Services._zgA<Texture2D>(Header.Id, null);
		List<Rectangle> list = new List<Rectangle>();
		List<Vector3> list2 = new List<Vector3>();
		List<Vector3> list3 = new List<Vector3>();
		List<char> list4 = new List<char>();
		string text = string.Empty;
		int lineHeight = 0;
		while (!IsAtExpectedEnd())
		{
			BlockType blockType = (BlockType)Reader.ReadByte();
			int length = Reader.ReadInt32();
			switch (blockType)
			{
			case BlockType.info:
				Reader.ReadInt16();
				Reader.BaseStream.Seek(12L, SeekOrigin.Current);
				// Two bytes are read and twelve skipped, fourteen in all, so the name is the
				// remaining length - 14 bytes; its last character is then dropped.
				text = Encoding.UTF8.GetString(Reader.ReadBytes(length - 14));
				text = text.Remove(text.Length - 1);
				break;
			case BlockType.common:
				lineHeight = Reader.ReadUInt16();
				Reader.BaseStream.Seek(length - 2, SeekOrigin.Current);
				break;
			case BlockType.pages:
				Reader.BaseStream.Seek(length, SeekOrigin.Current);
				break;
			case BlockType.chars:
			{
				// Each record is 20 bytes: a 4-byte code, four 2-byte rectangle values, three
				// 2-byte offsets and 2 skipped bytes. A 200-byte block gives 10 characters.
				int count = length / 20;
				for (int i = 0; i < count; i++)
				{
					char c = (char)Reader.ReadUInt32();
					list4.Add(c);
					Rectangle rectangle = default(Rectangle);
					rectangle.X = Reader.ReadUInt16();
					rectangle.Y = Reader.ReadUInt16();
					rectangle.Width = Reader.ReadUInt16();
					rectangle.Height = Reader.ReadUInt16();
					list.Add(rectangle);
					Vector3 vector = default(Vector3);
					vector.X = Reader.ReadInt16();
					vector.Y = Reader.ReadInt16();
					vector.Z = Reader.ReadInt16();
					// Only in the font named AdjustedFont do uppercase letters get their Z offset
					// lowered by one.
					if (text == AdjustedFontName && char.IsLetter(c) && char.IsUpper(c))
					{
						vector.Z -= 1f;
					}
					list2.Add(vector);
					Reader.ReadBytes(2);
				}
				break;
			}
			case BlockType.kerning:
				// Kerning ignores the block length and reads 10-byte entries up to the expected
				// end, so it must be the last block. The do-while always reads at least one entry.
				do
				{
					Vector3 kerning = default(Vector3);
					kerning.X = Reader.ReadUInt32();
					kerning.Y = Reader.ReadUInt32();
					kerning.Z = Reader.ReadInt16();
					list3.Add(kerning);
				}
				while (!IsAtExpectedEnd());
				break;
			}
		}
		return new BitmapFont(text, texture2D, list, list2, list4, lineHeight, list3);
	}

	private enum BlockType : byte
	{
		info = 1,
		common = 2,
		pages = 3,
		chars = 4,
		kerning = 5
	}
}
