/*
 * Reads a sound asset: it checks for format tag 4, reads a size and a rate, takes size + 1 bytes
 * of 8-bit samples, widens them to 16-bit and wraps them as a stereo SoundEffect named by
 * Header.Label.
 */
using System;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;

internal class SoundEffectReader : AssetReader {
	public override string ReaderKey => "SpriteFont's Font.xnb";

	public override bool ResetsStreamPosition => true;

	public SoundEffectReader(ContentLoader2 b)
		: base(b)
	{
	}

	protected override object ReadContent(ReadOptions b) {
		if (Reader.ReadUInt16() != 4)
		{
			throw new ContentLoadException("Unsupported sound format: " + Header.Id.ToString());
		}
		uint size = Reader.ReadUInt32();
		int sampleRate = Convert.ToInt32(Reader.ReadUInt16() / 2);
		size++;
		byte[] data = Reader.ReadBytes((int)size);
		SoundEffect soundEffect = new SoundEffect(ConvertTo16Bit(data), sampleRate, AudioChannels.Stereo);
		soundEffect.Name = Header.Label;
		return soundEffect;
	}

	private byte[] ConvertTo16Bit(byte[] b)
	{
		byte[] array = new byte[b.Length * 2];
		for (int i = 0; i < b.Length; i++)
		{
			// Subtracting 128 and shifting turns an unsigned byte into a signed 16-bit sample,
			// stored low byte first: 200 becomes 18432 and 0 becomes -32768.
			short sample = (short)(b[i] - 128 << 8);
			array[i * 2] = (byte)sample;
			array[i * 2 + 1] = (byte)(sample >> 8);
		}
		return array;
	}
}
