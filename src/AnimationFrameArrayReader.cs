/*
 * Decodes an asset's payload into an array of Frame2 records, read one fixed-size record after
 * another from the offset where AssetReader.Read has placed the stream.
 */
using System;
using System.Runtime.CompilerServices;

internal class AnimationFrameArrayReader : AssetReader
{
	public override string ReaderKey
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		get
		{
			return "ZALLABEX_DALDENEX_ELVITIA_QUANOLIX.LODERUNN.Reader`1[[ZALLABEX_DALDENEX_ELVITIA_QUANOLIX.LODERUNN._JI, MonoGame.Framework, Version=3.8.1.303, Culture=neutral, PublicKeyToken=null]]";
		}
	}

	public override bool ResetsStreamPosition
	{
		get
		{
			return false;
		}
	}

	public AnimationFrameArrayReader(ContentLoader2 loader) : base(loader)
	{
	}

	protected override object ReadContent(ReadOptions options)
	{
		// Each record is 16 bytes (2+2+4+4+2+2), so a Size of 48 gives 3 frames; any leftover
		// bytes short of 16 are dropped by the integer division.
		Frame2[] array = new Frame2[this.Header.Size / 16];
		for (int i = 0; i < array.Length; i++)
		{
			Frame2 frame = default(Frame2);
			frame.Type = (Frame2.FrameTypes)this.Reader.ReadInt16();
			frame.CueId = this.Reader.ReadInt16();
			frame.StartTime = this.Reader.ReadInt32();
			frame.Duration = this.Reader.ReadInt32();
			frame.OffsetY = this.Reader.ReadInt16();
			frame.OffsetX = this.Reader.ReadInt16();
			array[i] = frame;
		}
		return array;
	}
}
