/*
 * Streams 4-bit ADPCM audio from a reader into a DynamicSoundEffectInstance, decoding one block
 * each time the instance asks for a buffer. Start rewinds the reader to dataOffset, hooks
 * OnBufferNeeded and plays. Each callback reads one block through ReadBuffer, which decodes every
 * nibble through DecodeNibble using predictor, delta and two-sample history arrays, and then
 * submits the result. Once the reader position reaches dataOffset + dataLength and no submitted
 * buffers are pending, playback stops and BufferRequested is raised.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

internal class AdpcmStreamPlayer : IDisposable
{
	/// <summary>
	/// Handlers are combined with a compare-and-swap retry loop, so concurrent subscribers cannot
	/// overwrite each other's updates without a lock.
	/// </summary>
	public event EventHandler<EventArgs> BufferRequested
	{
		add
		{
			EventHandler<EventArgs> eventHandler = this.bufferRequested;
			for (;;)
			{
				EventHandler<EventArgs> eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)Delegate.Combine(eventHandler2, value);
				// The exchange succeeds only if the field still holds the delegate read before
				// combining; otherwise the loop retries with the newer value.
				eventHandler = Interlocked.CompareExchange<EventHandler<EventArgs>>(ref this.bufferRequested, value2, eventHandler2);
				if (eventHandler == eventHandler2)
				{
					break;
				}
			}
		}
		remove
		{
			EventHandler<EventArgs> eventHandler = this.bufferRequested;
			for (;;)
			{
				EventHandler<EventArgs> eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)Delegate.Remove(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange<EventHandler<EventArgs>>(ref this.bufferRequested, value2, eventHandler2);
				if (eventHandler == eventHandler2)
				{
					break;
				}
			}
		}
	}

	public void Dispose()
	{
		this.Dispose3(true);
		GC.SuppressFinalize(this);
	}

	~AdpcmStreamPlayer()
	{
		this.Dispose3(false);
	}

	/// <summary>
	/// The IsDisposed check makes a second call do nothing. The reader and sound instance are
	/// disposed only on the explicit path, not from the finalizer.
	/// </summary>
	protected virtual void Dispose3(bool disposing)
	{
		if (this.IsDisposed)
		{
			return;
		}
		if (disposing)
		{
			this.reader.Dispose();
			this.soundInstance.Dispose();
		}
		this.IsDisposed = true;
	}

	public bool IsDisposed
	{
		get
		{
			return this.isDisposed;
		}
		private set
		{
			this.isDisposed = value;
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Start()
	{
		if (this.IsDisposed)
		{
			throw new ObjectDisposedException(nameof(AdpcmStreamPlayer));
		}
		// Stopping first removes an earlier handler if the instance was playing, so the
		// subscription below is not doubled. The seek restarts decoding at the first block.
		this.Stop();
		this.reader.BaseStream.Seek(this.dataOffset, SeekOrigin.Begin);
		this.soundInstance.BufferNeeded += this.OnBufferNeeded;
		this.soundInstance.Play();
	}

	public void Pause()
	{
		if (this.soundInstance != null && this.soundInstance.State == SoundState.Playing)
		{
			this.soundInstance.Pause();
		}
	}

	public void Resume()
	{
		if (this.soundInstance != null && this.soundInstance.State == SoundState.Paused)
		{
			this.soundInstance.Resume();
		}
	}

	public void Stop()
	{
		// The handler is detached only when a stop actually takes place.
		if (this.soundInstance.State != SoundState.Stopped)
		{
			this.soundInstance.Stop();
			this.soundInstance.BufferNeeded -= this.OnBufferNeeded;
		}
	}

	private void OnBufferNeeded(object sender, EventArgs e)
	{
		// At end of data nothing more is submitted. The stop and the event wait until no buffers
		// are pending, so the queued tail still plays.
		if (this.IsEndOfData())
		{
			if ((sender as DynamicSoundEffectInstance).PendingBufferCount == 0)
			{
				this.Stop();
				EventHandler<EventArgs> eventHandler = this.bufferRequested;
				if (eventHandler != null)
				{
					eventHandler(this, EventArgs.Empty);
				}
			}
			return;
		}
		byte[] array;
		this.ReadBuffer(out array);
		this.soundInstance.SubmitBuffer(array);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private int ReadBuffer(out byte[] buffer)
	{
		if (this.IsEndOfData())
		{
			throw new EndOfStreamException();
		}
		if (this.IsDisposed)
		{
			throw new ObjectDisposedException(nameof(AdpcmStreamPlayer));
		}
		// The output array holds _tt * _AU._nC bytes, and GetBuffer later hands back this whole
		// array.
		byte[] array = new byte[this.audioData._tt * this.audioData._AU._nC];
		BinaryWriter binaryWriter = new BinaryWriter(new MemoryStream(array, 0, array.Length, true, true));
		int result;
		try
		{
			// num counts the block bytes consumed, header included, and decoding continues until
			// it reaches _AU._Ng.
			int num = 0;
			// The header stores one predictor byte per entry, then 16-bit deltas, then first
			// samples, then second samples, each group stored for all _iB entries in turn.
			int[] predictors = new int[(int)this.audioData._AU._iB];
			short[] deltas = new short[(int)this.audioData._AU._iB];
			short[] samples1 = new short[(int)this.audioData._AU._iB];
			short[] samples2 = new short[(int)this.audioData._AU._iB];
			int i = 0;
			while (i < this.audioData._AU._iB)
			{
				// The clamp keeps the predictor index within 0..6, so the coefficient tables are
				// always indexed in range.
				predictors[i] = (int)MathHelper.Clamp((float)this.reader.ReadByte(), 0f, 6f);
				num++;
				i++;
			}
			int j = 0;
			while (j < this.audioData._AU._iB)
			{
				deltas[j] = this.reader.ReadInt16();
				num += 2;
				j++;
			}
			int k = 0;
			while (k < this.audioData._AU._iB)
			{
				samples1[k] = this.reader.ReadInt16();
				num += 2;
				k++;
			}
			int l = 0;
			while (l < this.audioData._AU._iB)
			{
				samples2[l] = this.reader.ReadInt16();
				num += 2;
				l++;
			}
			// The two header samples are output first, older (samples2) before newer (samples1),
			// interleaved by entry when _iB is 2.
			if (this.audioData._AU._iB == 1)
			{
				binaryWriter.Write(samples2[0]);
				binaryWriter.Write(samples1[0]);
			}
			else
			{
				binaryWriter.Write(samples2[0]);
				binaryWriter.Write(samples2[1]);
				binaryWriter.Write(samples1[0]);
				binaryWriter.Write(samples1[1]);
			}
			// The high nibble of each byte decodes first into index 0. The low nibble goes to
			// index 1, or to index 0 again when _iB is 1. Byte 0x3A yields nibbles 3 and 10.
			int secondChannel = (this.audioData._AU._iB > 1) ? 1 : 0;
			while (num < this.audioData._AU._Ng)
			{
				byte b = this.reader.ReadByte();
				num++;
				binaryWriter.Write(this.DecodeNibble((byte)(b >> 4), 0, ref predictors, ref deltas, ref samples1, ref samples2));
				binaryWriter.Write(this.DecodeNibble((byte)(b & 15), secondChannel, ref predictors, ref deltas, ref samples1, ref samples2));
			}
			buffer = (binaryWriter.BaseStream as MemoryStream).GetBuffer();
			result = num;
		}
		finally
		{
			if (binaryWriter != null)
			{
				((IDisposable)binaryWriter).Dispose();
			}
		}
		return result;
	}

	private short DecodeNibble(byte nibble, int channel, ref int[] predictors, ref short[] deltas, ref short[] samples1, ref short[] samples2)
	{
		// Nibbles 8..15 are two's-complement negatives, so 10 becomes -6.
		int signedNibble = (nibble >= 8) ? (nibble - 16) : nibble;
		// The prediction is a fixed-point blend of the last two samples, scaled by 256. With
		// predictor 1, samples1 = 100 and samples2 = 40, it gives (100*512 + 40*-256)/256 = 160.
		int num = (samples1[channel] * this.coefficients1[predictors[channel]] + samples2[channel] * this.coefficients2[predictors[channel]]) / 256;
		// The signed nibble scales the current delta, and the sum is clamped to the 16-bit range
		// before it enters the history.
		num += signedNibble * deltas[channel];
		num = (int)MathHelper.Clamp((float)num, -32768f, 32767f);
		samples2[channel] = samples1[channel];
		samples1[channel] = (short)num;
		// The delta adapts by table entry / 256 and is floored at 16. For example, delta 100 with
		// nibble 4 gives 307*100/256 = 119.
		deltas[channel] = (short)(this.adaptationTable[(int)nibble] * deltas[channel] / 256);
		if (deltas[channel] < 16)
		{
			deltas[channel] = 16;
		}
		return (short)num;
	}

	private bool IsEndOfData()
	{
		Stream stream = ((this.reader != null) ? this.reader.BaseStream : null);
		long? num = ((stream != null) ? new long?(stream.Position) : null);
		// This sum is the first byte position past the audio data.
		long num2 = this.dataOffset + this.dataLength;
		// A null reader or stream gives a null position, which counts as not at end.
		return num.GetValueOrDefault() >= num2 && num != null;
	}

	public float Volume
	{
		get
		{
			return this.soundInstance.Volume;
		}
		set
		{
			this.soundInstance.Volume = value;
		}
	}

	public SoundState State
	{
		get
		{
			return this.soundInstance.State;
		}
	}

	/// <summary>
	/// Indexed by the raw unsigned nibble 0..15.
	/// </summary>
	private readonly int[] adaptationTable = new int[]
	{
		230, 230, 230, 230, 307, 409, 512, 614,
		768, 614, 512, 409, 307, 230, 230, 230
	};

	/// <summary>
	/// Indexed by predictor 0..6. coefficients1 weights the newer sample and coefficients2 the
	/// older one, both scaled by 256.
	/// </summary>
	private readonly int[] coefficients1 = new int[]
	{
		256, 512, 0, 192, 240, 460, 392
	};

	private readonly int[] coefficients2 = new int[]
	{
		0, -256, 0, 64, 0, -208, -232
	};

	/// <summary>
	/// The reader's stream position serves as the decode cursor, and the reader is disposed with
	/// the player.
	/// </summary>
	private readonly BinaryReader reader;

	private AssetData audioData;

	private readonly DynamicSoundEffectInstance soundInstance;

	/// <summary>
	/// Start seeks to this offset.
	/// </summary>
	private readonly long dataOffset;

	private readonly long dataLength;

	private EventHandler<EventArgs> bufferRequested;

	private bool isDisposed;
}
