using System;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

/// <summary>
///  A streamed sound that is decoded block by block and can be played, paused etc.
/// </summary>
internal class StreamingSoundPlayer : IDisposable
{
	/// <summary>
	///  Multipliers applied to the scale after each decoded nibble.
	/// </summary>
	private readonly int[] _scaleMultipliers;

	/// <summary>
	///  Prediction coefficients applied to the previous sample.
	/// </summary>
	private readonly int[] _firstCoefficients;

	/// <summary>
	///  Prediction coefficients applied to the sample before the previous one.
	/// </summary>
	private readonly int[] _secondCoefficients;

	/// <summary>
	///  A binary reader for the encoded stream
	/// </summary>
	private readonly BinaryReader _reader;

	/// <summary>
	///  The header describing the encoded stream
	/// </summary>
	private StreamHeader _header;

	/// <summary>
	///  The instance of the platform's sound engine that plays the decoded data
	/// </summary>
	private readonly DynamicSoundEffectInstance _instance;

	/// <summary>
	///  The offset of the clip within the underlying stream.
	/// </summary>
	private readonly long _startOffset;

	/// <summary>
	///  The length of the clip within the underlying stream
	/// </summary>
	private readonly long _length;

	/// <summary>
	///  Raised once the stream has ended and no buffers are pending anymore
	/// </summary>
	public event EventHandler<EventArgs> PlaybackCompleted;

	/// <summary>
	///  Whether or not this stream has been disposed or not
	/// </summary>
	private bool _isDisposed;

	/// <summary>
	///  Creates a player for the encoded data that starts at the stream's current position
	/// </summary>
	/// <param name="header">The format chunk of the stream</param>
	/// <param name="stream">The stream, placed at the first byte of the data</param>
	/// <param name="length">The length of the data in bytes</param>
	public StreamingSoundPlayer(StreamHeader header, Stream stream, int length)
	{
		_header = header;
		_reader = new BinaryReader(stream);
		_startOffset = stream.Position;
		_length = length;
		_firstCoefficients = new int[header.Coefficients.Length];
		_secondCoefficients = new int[header.Coefficients.Length];
		for (int i = 0; i < header.Coefficients.Length; i++)
		{
			_firstCoefficients[i] = header.Coefficients[i].First;
			_secondCoefficients[i] = header.Coefficients[i].Second;
		}
		_scaleMultipliers = new int[] { 230, 230, 230, 230, 307, 409, 512, 614, 768, 614, 512, 409, 307, 230, 230, 230 };
		_instance = new DynamicSoundEffectInstance((int)header.Format.SampleRate, header.Format.Channels == 1 ? AudioChannels.Mono : AudioChannels.Stereo);
	}

	/// <summary>
	///  Releases unmanaged resources before the player is reclaimed by garbage collection.
	/// </summary>
	~StreamingSoundPlayer()
	{
		ReleaseResources(false);
	}

	/// <summary>
	///  Releases unmanaged resources and performs other cleanup operations
	/// </summary>
	public void Dispose()
	{
		ReleaseResources(true);
		GC.SuppressFinalize(this);
	}

	/// <summary>
	///  Releases unmanaged and - optionally - managed resources
	/// </summary>
	/// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.
	/// </param>
	protected virtual void ReleaseResources(bool disposing)
	{
		if (IsDisposed)
		{
			return;
		}
		if (disposing)
		{
			// Managed members are only touched when called from Dispose, never from the finalizer.
			_reader.Dispose();
			_instance.Dispose();
		}
		IsDisposed = true;
	}

	/// <summary>
	///  Whether or not this stream has been disposed or not
	/// </summary>
	public bool IsDisposed
	{
		get
		{
			return _isDisposed;
		}
		private set
		{
			_isDisposed = value;
		}
	}

	/// <summary>
	///  Stops the stream, rewinds it to the start of the clip and plays it again
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Restart()
	{
		if (IsDisposed)
		{
			throw new ObjectDisposedException("<unreadable>");
		}
		// Stop unhooks the handler first, so the subscription below never doubles up across
		// restarts.
		Stop();
		_reader.BaseStream.Seek(_startOffset, SeekOrigin.Begin);
		_instance.BufferNeeded += new EventHandler<EventArgs>(OnBufferNeeded);
		_instance.Play();
	}

	/// <summary>
	/// Pauses the audio stream while it is playing
	/// </summary>
	public void Pause()
	{
		if (_instance?.State == SoundState.Playing)
		{
			_instance.Pause();
		}
	}

	/// <summary>
	/// Resumes the audio stream while it is paused
	/// </summary>
	public void Resume()
	{
		if (_instance?.State == SoundState.Paused)
		{
			_instance.Resume();
		}
	}

	/// <summary>
	/// Stops the audio stream and stops feeding it with decoded data
	/// </summary>
	public void Stop()
	{
		if (_instance?.State != SoundState.Stopped)
		{
			_instance.Stop();
			// Unhooking here is skipped when the instance is already stopped, which leaves any
			// existing subscription in place.
			_instance.BufferNeeded -= new EventHandler<EventArgs>(OnBufferNeeded);
		}
	}

	/// <summary>
	///  Submits the next decoded block, or finishes playback once the stream has ended
	/// </summary>
	/// <param name="sender">sender</param>
	/// <param name="e">e</param>
	private void OnBufferNeeded(object sender, EventArgs e)
	{
		// At the end of the clip, completion waits until the engine has drained all submitted
		// buffers, so the event fires only after the last audio has played.
		if (IsEndOfStream())
		{
			if ((sender as DynamicSoundEffectInstance).PendingBufferCount == 0)
			{
				Stop();
				PlaybackCompleted?.Invoke(this, EventArgs.Empty);
			}
			return;
		}
		byte[] buffer;
		DecodeNextBlock(out buffer);
		_instance.SubmitBuffer(buffer);
	}

	/// <summary>
	///  Reads and decodes the next block of the stream into 16-bit PCM data
	/// </summary>
	/// <param name="buffer">The decoded PCM data</param>
	/// <returns>The number of encoded bytes read</returns>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public int DecodeNextBlock(out byte[] buffer)
	{
		if (IsEndOfStream())
		{
			throw new EndOfStreamException();
		}
		if (IsDisposed)
		{
			throw new ObjectDisposedException("<unreadable>");
		}
		// The output holds the header's sample count per block for each channel, two bytes a
		// sample; bytes not written stay zero, and the whole backing array is returned.
		byte[] data = new byte[_header.SamplesPerBlock * _header.Format.Channels * 2];
		int bytesRead;
		using (BinaryWriter writer = new BinaryWriter(new MemoryStream(data, 0, data.Length, true, true)))
		{
			bytesRead = 0;
			int channels = (int)_header.Format.Channels;
			int[] coefficientIndices = new int[channels];
			short[] scales = new short[channels];
			short[] history1 = new short[channels];
			short[] history2 = new short[channels];
			for (int i = 0; i < channels; i++)
			{
				// The index selects a coefficient pair and is clamped into 0..6 so a corrupt
				// header byte cannot index past the coefficient tables.
				coefficientIndices[i] = (int)MathHelper.Clamp(_reader.ReadByte(), 0f, 6f);
				bytesRead++;
			}
			for (int i = 0; i < channels; i++)
			{
				scales[i] = _reader.ReadInt16();
				bytesRead += 2;
			}
			for (int i = 0; i < channels; i++)
			{
				history1[i] = _reader.ReadInt16();
				bytesRead += 2;
			}
			for (int i = 0; i < channels; i++)
			{
				history2[i] = _reader.ReadInt16();
				bytesRead += 2;
			}
			if (channels == 1)
			{
				// The block header's two history samples are emitted as the first output samples,
				// the older one first, so they are not lost from the decoded audio.
				writer.Write(history2[0]);
				writer.Write(history1[0]);
			}
			else
			{
				// In the interleaved stereo layout both channels' older samples come first, then
				// both channels' newer samples.
				writer.Write(history2[0]);
				writer.Write(history2[1]);
				writer.Write(history1[0]);
				writer.Write(history1[1]);
			}
			// Decoding stops once the block's encoded byte count reaches the header's block size;
			// each byte yields two samples, high nibble first, so the high nibble always goes to
			// channel 0 and the low nibble to the last channel (channel 1 in stereo).
			while (bytesRead < _header.Format.BlockAlign)
			{
				byte value = _reader.ReadByte();
				bytesRead++;
				writer.Write(DecodeSample((byte)(value >> 4), 0, ref coefficientIndices, ref scales, ref history1, ref history2));
				writer.Write(DecodeSample((byte)(value & 0xF), channels - 1, ref coefficientIndices, ref scales, ref history1, ref history2));
			}
			// GetBuffer hands back the full array rather than only the bytes written, with no
			// copy.
			buffer = (writer.BaseStream as MemoryStream).GetBuffer();
		}
		return bytesRead;
	}

	/// <summary>
	///  Decodes a 4-bit predictive code to its equivalent sample
	/// </summary>
	/// <param name="nibble">The 4-bit code to decode</param>
	/// <param name="channel">The channel the calculation is performed on</param>
	/// <param name="coefficientIndices">The coefficient index of each channel</param>
	/// <param name="scales">The scale of each channel</param>
	/// <param name="history1">The previous sample of each channel</param>
	/// <param name="history2">The sample before the previous one of each channel</param>
	/// <returns>The decoded sample</returns>
	private short DecodeSample(byte nibble, int channel, ref int[] coefficientIndices, ref short[] scales, ref short[] history1, ref short[] history2)
	{
		// A nibble is a signed two's-complement value: 0..7 stay positive and 8..15 map to -8..-1,
		// for example 0xF gives -1.
		int delta = nibble < 8 ? nibble : nibble - 16;
		// The scale is held at no less than 16 so it cannot shrink to zero and lock the decoder
		// into emitting only predicted values.
		if (scales[channel] < 16)
		{
			scales[channel] = 16;
		}
		// Coefficients are fixed point with 256 meaning 1.0; for example history1 1000 with
		// coefficient 512 and history2 500 with coefficient -256 predicts (512000 - 128000) / 256
		// = 1500.
		int sample = (history1[channel] * _firstCoefficients[coefficientIndices[channel]] + history2[channel] * _secondCoefficients[coefficientIndices[channel]]) / 256;
		sample += delta * scales[channel];
		// Clamping keeps the sum inside the 16-bit range before the cast, so a loud delta
		// saturates instead of wrapping around.
		sample = (int)MathHelper.Clamp(sample, -32768f, 32767f);
		history2[channel] = history1[channel];
		history1[channel] = (short)sample;
		// The scale adapts from the raw unsigned nibble, again in 1/256 units: a multiplier of 512
		// doubles it, 230 shrinks it by about a tenth.
		scales[channel] = (short)(_scaleMultipliers[nibble] * scales[channel] / 256);
		return (short)sample;
	}

	/// <summary>
	///  Checks to see if the current stream has ended or not
	/// </summary>
	/// <returns>If the stream has ended, <c>true</c>, <c>false</c> otherwise</returns>
	private bool IsEndOfStream()
	{
		// The position is nullable; if the reader or stream is missing, the comparison is false
		// and the stream counts as not ended.
		long? position = _reader?.BaseStream?.Position;
		long end = _startOffset + _length;
		return position >= end;
	}

	/// <summary>
	///  The current volume of the sound instance
	/// </summary>
	public float Volume
	{
		get
		{
			return _instance.Volume;
		}
		set
		{
			_instance.Volume = value;
		}
	}

	/// <summary>
	///  The <see cref="P:Microsoft.Xna.Framework.Audio.SoundEffectInstance.State">state</see> of the player, either
	///  <see cref="F:Microsoft.Xna.Framework.Audio.SoundState.Playing" />, <see cref="F:Microsoft.Xna.Framework.Audio.SoundState.Stopped" />, or
	///  <see cref="F:Microsoft.Xna.Framework.Audio.SoundState.Paused" />
	/// </summary>
	public SoundState State
	{
		get
		{
			return _instance.State;
		}
	}
}
