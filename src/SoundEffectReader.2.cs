/*
 * ReadCore checks a two-byte marker of 4, reads a 32-bit length and a 16-bit rate field, then
 * reads length + 1 sample bytes. ConvertTo16Bit widens those bytes into little-endian 16-bit
 * samples, which become a mono SoundEffect named after Header.Text.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;

/// <summary>
/// Reads 8-bit unsigned sound data and returns it as a 16-bit mono sound effect.
/// </summary>
internal class SoundEffectReader : ContentReaderBase
{
	public override string TypeTag
	{
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		get
		{
			return Module.n<string>(-42258416);
		}
	}

	public override bool IsOptional
	{
		get
		{
			return true;
		}
	}

	public SoundEffectReader(AssetLoader loader)
		: base(loader)
	{
	}

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	protected override object ReadCore(ReadContext context)
	{
		// A marker other than 4 throws, with Header.Flag appended to the message from Module.r.
		if (ReadUShort(Reader) != 4)
		{
			string message = Module.r<string>(1642695866);
			TextEntry header = Header;
			throw CreateLoadException(Concat(message, header.Flag.ToString()));
		}
		uint length = ReadUInt(Reader);
		// The stored rate is halved with integer division, so 44100 gives 22050 and 11025 gives
		// 5512.
		int sampleRate = ToInt32(ReadUShort(Reader) / 2);
		// The stored length is one less than the byte count, so a stored 999 reads 1000 bytes. A
		// value above int.MaxValue turns negative in the cast, and BinaryReader.ReadBytes then
		// throws.
		length++;
		byte[] data = ReadBytes(Reader, (int)length);
		SoundEffect soundEffect = CreateSoundEffect(ConvertTo16Bit(data), sampleRate, AudioChannels.Mono);
		SetName(soundEffect, Header.Text);
		return soundEffect;
	}

	private byte[] ConvertTo16Bit(byte[] samples)
	{
		// The output is twice the input length, since each 8-bit sample becomes two bytes.
		byte[] result = new byte[samples.Length * 2];
		for (int i = 0; i < samples.Length; i++)
		{
			// Subtraction binds tighter than the shift, so each byte is centred on 128 and then
			// scaled by 256: 255 gives 32512 (0x7F00), 128 gives 0, and 0 gives -32768.
			short sample = (short)(samples[i] - 128 << 8);
			// The low byte comes first, then the high byte, so 0x7F00 is stored as 0x00, 0x7F.
			result[i * 2] = (byte)sample;
			result[i * 2 + 1] = (byte)(sample >> 8);
		}
		return result;
	}

	internal static ushort ReadUShort(BinaryReader reader)
	{
		return reader.ReadUInt16();
	}

	internal static string Concat(string first, string second)
	{
		return first + second;
	}

	internal static ContentLoadException CreateLoadException(string message)
	{
		return new ContentLoadException(message);
	}

	internal static uint ReadUInt(BinaryReader reader)
	{
		return reader.ReadUInt32();
	}

	internal static int ToInt32(int value)
	{
		return Convert.ToInt32(value);
	}

	internal static byte[] ReadBytes(BinaryReader reader, int count)
	{
		return reader.ReadBytes(count);
	}

	internal static SoundEffect CreateSoundEffect(byte[] buffer, int sampleRate, AudioChannels channels)
	{
		return new SoundEffect(buffer, sampleRate, channels);
	}

	internal static void SetName(SoundEffect soundEffect, string name)
	{
		soundEffect.Name = name;
	}
}
