/*
 * Decodes an asset's payload into an array of Rectangle values read from fixed 12-byte records.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;

internal class RectangleArrayReader : AssetReader
{
	public override string ReaderKey
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		get
		{
			return "ZALLABEX_DALDENEX_ELVITIA_QUANOLIX.LODERUNN.Reader`1[[Microsoft.Xna.Framework.Rectangle, MonoGame.Framework, Version=3.8.1.303, Culture=neutral, PublicKeyToken=null]]";
		}
	}

	public override bool ResetsStreamPosition
	{
		get
		{
			return false;
		}
	}

	public RectangleArrayReader(ContentLoader2 loader) : base(loader)
	{
	}

	protected override object ReadContent(ReadOptions options)
	{
		// Each record holds X, Y, four skipped bytes, then Width and Height, all 16-bit, so a Size
		// of 36 gives 3 rectangles.
		Rectangle[] array = new Rectangle[this.Header.Size / 12];
		for (int i = 0; i < array.Length; i++)
		{
			short x = this.Reader.ReadInt16();
			short y = this.Reader.ReadInt16();
			// Skipping these 4 bytes brings the stream to Width and Height, keeping every
			// following record aligned.
			this.Reader.BaseStream.Seek(4L, SeekOrigin.Current);
			array[i] = new Rectangle
			{
				X = (int)x,
				Y = (int)y,
				Width = (int)this.Reader.ReadInt16(),
				Height = (int)this.Reader.ReadInt16()
			};
		}
		return array;
	}
}
