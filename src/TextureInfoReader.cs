/*
 * Reads a fixed sequence of 16-bit and 32-bit fields into a ClipInfo and names it after the
 * asset's label.
 */
using System.Runtime.CompilerServices;

internal class TextureInfoReader : AssetReader
{
	public override string ReaderKey
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		get
		{
			return "ZALLABEX_DALDENEX_ELVITIA_QUANOLIX.LODERUNN.Reader`1[[ZALLABEX_DALDENEX_ELVITIA_QUANOLIX.LODERUNN._bD, MonoGame.Framework, Version=3.8.1.303, Culture=neutral, PublicKeyToken=null]]";
		}
	}

	public override bool ResetsStreamPosition
	{
		get
		{
			return false;
		}
	}

	public TextureInfoReader(ContentLoader2 loader) : base(loader)
	{
	}

	protected override object ReadContent(ReadOptions options)
	{
		ClipInfo clipInfo = default(ClipInfo);
		// Fields are read in this exact order, 26 bytes in all: Width, Height, Columns, FrameCount
		// (32-bit), Padding, Spacing, Flags (32-bit), Layers, Speed, OriginX, OriginY. Header.Size
		// is not consulted, so changing any field's width or position shifts every field after it.
		clipInfo.Width = this.Reader.ReadInt16();
		clipInfo.Height = this.Reader.ReadInt16();
		clipInfo.Columns = this.Reader.ReadInt16();
		clipInfo.FrameCount = this.Reader.ReadInt32();
		clipInfo.Padding = this.Reader.ReadInt16();
		clipInfo.Spacing = this.Reader.ReadInt16();
		clipInfo.Flags = this.Reader.ReadInt32();
		clipInfo.Layers = this.Reader.ReadInt16();
		clipInfo.Speed = this.Reader.ReadInt16();
		clipInfo.OriginX = this.Reader.ReadInt16();
		clipInfo.OriginY = this.Reader.ReadInt16();
		clipInfo.Name = this.Header.Label;
		return clipInfo;
	}
}
