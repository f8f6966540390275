/*
 * Base for readers that each decode one kind of asset from a shared stream. Read stores the
 * asset's reference, wraps the stream, seeks to the reference's start offset and then calls the
 * subclass's ReadContent, which reads fields through Reader and reaches the loader through
 * Services.
 */
using System;
using System.IO;

internal abstract class AssetReader
{
	private AssetReference header;

	private readonly ContentLoader2 loader;

	public BinaryReader Reader;

	public abstract string ReaderKey { get; }

	public abstract bool ResetsStreamPosition { get; }

	protected abstract object ReadContent(ReadOptions options);

	protected AssetReference Header
	{
		get
		{
			return this.header;
		}
		private set
		{
			this.header = value;
		}
	}

	protected ContentLoader2 Services
	{
		get
		{
			return this.loader;
		}
	}

	internal AssetReader(ContentLoader2 loader)
	{
		this.loader = loader;
	}

	public object Read(Stream stream, AssetReference reference, ReadOptions options)
	{
		this.Header = reference;
		this.Reader = new BinaryReader(stream);
		this.SeekToStart();
		return this.ReadContent(options);
	}

	protected bool IsAtExpectedEnd()
	{
		if (this.Reader != null)
		{
			// Version acts as the start offset, so a read ended in the right place when Position
			// equals Version plus Size, e.g. 100 + 48 = 148.
			return this.Reader.BaseStream.Position == (long)(this.Header.Version + this.Header.Size);
		}
		return true;
	}

	protected void SeekToStart()
	{
		if (this.Reader != null)
		{
			if (this.Reader.BaseStream != null)
			{
				this.Reader.BaseStream.Seek((long)this.Header.Version, SeekOrigin.Begin);
			}
		}
	}
}
