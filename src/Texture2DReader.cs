/*
 * Reads a header and a list of color entries, keeps them in a SpriteData and uploads the colors to
 * a texture one pixel tall with one pixel per entry.
 */
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal class Texture2DReader : AssetReader
{
	public override string ReaderKey
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		get
		{
			return "Microsoft.Xna.Framework.Content.Texture2DReader";
		}
	}

	public override bool ResetsStreamPosition
	{
		get
		{
			return true;
		}
	}

	public Texture2DReader(ContentLoader2 loader) : base(loader)
	{
	}

	protected override object ReadContent(ReadOptions options)
	{
		uint revision = this.Reader.ReadUInt32();
		short width = this.Reader.ReadInt16();
		// The stored count goes through SwapBytes and is one less than the entry count, so a
		// swapped value of 3 yields 4 entries.
		short count = GraphicsExtensions.SwapBytes(this.Reader.ReadInt16());
		count++;

		SpriteData spriteData = default(SpriteData);
		spriteData.Pixels = new Color[(int)count];
		spriteData.Revision = revision;
		spriteData.Width = width;
		spriteData.Height = count;
		spriteData.Name = this.Header.Label;

		for (int i = 0; i < count; i++)
		{
			// Each entry is 8 bytes: a discarded 16-bit value, then red, green and blue as 16-bit
			// values whose high byte becomes the 8-bit channel, e.g. 0xFF00 gives 255.
			this.Reader.ReadUInt16();
			ushort red = (ushort)(this.Reader.ReadUInt16() >> 8);
			ushort green = (ushort)(this.Reader.ReadUInt16() >> 8);
			ushort blue = (ushort)(this.Reader.ReadUInt16() >> 8);
			spriteData.Pixels[i] = new Color((int)red, (int)green, (int)blue);
		}

		// The texture width is the entry count, not the Width read from the header.
		spriteData.Texture = new Texture2D(this.Services.Game.GraphicsDevice, (int)count, 1);
		Color[] colors = new Color[(int)count];
		Color[] pixels = spriteData.Pixels;
		for (int i = 0; i < pixels.Length; i++)
		{
			colors[i] = pixels[i];
		}

		spriteData.Texture.SetData<Color>(colors);
		spriteData.Texture.Name = this.Header.Label;
		return spriteData;
	}
}
