/*
 * Keeps an ordered list of Level pages together with a kind and three flags, and reads or writes
 * them in one binary layout. Loading checks a 43-byte signature at the stream's start, reads the
 * kind (3 to 5), the page count and the flags from offset 100, then reads each page from offset
 * 112 as a 6-byte prefix plus body. Saving writes the same 112-byte block, then each page's
 * Compress output. Page positions are 1-based, and inserting or removing a page calls
 * RenumberPages so each page's Revision equals its position.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal class PageSet : IEnumerable, IEnumerable<Level>
{
	public enum PageKind : short
	{
		Three = 3,
		Four = 4,
		Five = 5
	}

	[StructLayout(LayoutKind.Auto)]
	private struct PageBuffer
	{
		public byte[] Bytes;
	}

	private readonly byte[] Header = new byte[43]
	{
		0, 1, 0, 191, 76, 111, 100, 101, 114, 117, 110, 110, 32, 76, 101, 118,
		101, 108, 70, 105, 108, 101, 32, 118, 101, 114, 115, 105, 111, 110, 10, 58,
		41, 13, 10, 36, 35, 37, 64, 63, 38, 38, 35
	};

	private string filePath;

	private bool isEnabled;

	private bool isWritable;

	private bool isVisible;

	private PageKind kind;

	private List<Level> pages = new List<Level>();

	public PageSet()
	{
	}

	public PageSet(string path)
	{
		Load(path);
	}

	/// <summary>
	/// Reads a level set from the stream's current position; the stream is closed afterwards.
	/// </summary>
	public PageSet(Stream stream)
	{
		Load(stream);
	}

	public string FilePath
	{
		get
		{
			return filePath;
		}
		private set
		{
			filePath = value;
		}
	}

	public bool IsEnabled
	{
		get
		{
			return isEnabled;
		}
		set
		{
			isEnabled = value;
		}
	}

	public bool IsWritable
	{
		get
		{
			return isWritable;
		}
		set
		{
			isWritable = value;
		}
	}

	public bool IsVisible
	{
		get
		{
			return isVisible;
		}
		set
		{
			isVisible = value;
		}
	}

	public PageKind Kind
	{
		get
		{
			return kind;
		}
		set
		{
			kind = value;
		}
	}

	public List<Level> Pages
	{
		get
		{
			return pages;
		}
		private set
		{
			pages = value;
		}
	}

	/// <summary>
	/// Positions are 1-based: page 1 is Pages[0].
	/// </summary>
	public Level this[int pageNumber]
	{
		get
		{
			return Pages[pageNumber - 1];
		}
	}

	/// <summary>
	/// The count is cast to short, so more than 32767 pages would wrap to a negative number.
	/// </summary>
	public short PageCount
	{
		get
		{
			return (short)Pages.Count;
		}
	}

	public bool HasFilePath
	{
		get
		{
			return !string.IsNullOrEmpty(FilePath);
		}
	}

	/// <summary>
	/// Each page is disposed before the list is cleared; the empty FilePath makes HasFilePath
	/// false.
	/// </summary>
	public void Reset()
	{
		foreach (Level page in Pages)
		{
			page.Dispose();
		}
		Pages.Clear();
		FilePath = string.Empty;
	}

	public void RenumberPages()
	{
		// The increment happens inside the assignment, so Pages[0] gets 1 and Pages[2] gets 3.
		for (int i = 0; i < Pages.Count; )
		{
			Pages[i].Revision = (short)++i;
		}
	}

	/// <summary>
	/// The copy gets its own list filled with the results of Level.Clone, so adding, removing or
	/// moving pages in one set leaves the other's order unchanged.
	/// </summary>
	public PageSet Clone()
	{
		PageSet copy = new PageSet
		{
			FilePath = FilePath,
			Kind = Kind,
			IsEnabled = IsEnabled,
			IsVisible = IsVisible,
			IsWritable = IsWritable
		};
		foreach (Level page in Pages)
		{
			copy.Pages.Add(page.Clone());
		}
		return copy;
	}

	public IEnumerator<Level> GetEnumerator()
	{
		return Pages.GetEnumerator();
	}

	IEnumerator IEnumerable.GetEnumerator()
	{
		return GetEnumerator();
	}

	private void Load(string path)
	{
		// The stream overload disposes its reader, which closes this file stream.
		Load(File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
		// FilePath is kept only for a file that is not read-only, so a read-only file leaves
		// HasFilePath false.
		if (!new FileInfo(path).IsReadOnly)
		{
			FilePath = path;
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void Load(Stream stream)
	{
		// Later seeks are relative to this start, so a level set that begins partway into a stream
		// still reads correctly.
		long start = stream.Position;
		using (BinaryReader reader = new BinaryReader(stream))
		{
			if (!reader.ReadBytes(43).SequenceEqual(Header))
			{
				throw new Exception("Unable to find Binary Level File Format header.");
			}
			reader.BaseStream.Seek(start + 100, SeekOrigin.Begin);
			short kindValue = reader.ReadInt16();
			if (kindValue < 3 || kindValue > 5)
			{
				throw new Exception("Unsupported Level Version " + kindValue.ToString(CultureInfo.InvariantCulture) + ".");
			}
			Kind = (PageKind)kindValue;
			short count = reader.ReadInt16();
			IsEnabled = reader.ReadInt16() != 0;
			// Zero on disk means writable; SaveStream writes the inverted value to match.
			IsWritable = reader.ReadInt16() == 0;
			IsVisible = reader.ReadInt16() != 0;
			// This skips bytes 110 and 111.
			reader.BaseStream.Seek(start + 112, SeekOrigin.Begin);
			for (int i = 0; i < count; i++)
			{
				byte[] prefix = reader.ReadBytes(6);
				// The first Int16 is the body length, and the total adds the prefix: a value of
				// 200 gives a 206-byte array and 200 more bytes to read.
				int length = BitConverter.ToInt16(prefix, 0) + 6;
				if (reader.BaseStream.Length - reader.BaseStream.Position < length - 6)
				{
					throw new Exception(string.Format("Error loading Binary Level at Level {0}.", i));
				}
				if (length > 16000)
				{
					throw new Exception(string.Format("Invalid Binary Level Data at Level {0}.", i));
				}
				// The second Int16 of the prefix must be zero.
				if (BitConverter.ToInt16(prefix, 2) != 0)
				{
					throw new Exception(string.Format("Error loading Binary Level (corrupt Version header) at Level {0}.", i));
				}
				byte[] data = new byte[length];
				Array.Copy(prefix, data, prefix.Length);
				// Read may return fewer bytes than asked; only a return of zero is rejected.
				if (reader.Read(data, 6, length - 6) == 0)
				{
					throw new Exception(string.Format("Empty Level at Level {0}.", i));
				}
				// Each page must end with a zero byte.
				if (data[data.Length - 1] != 0)
				{
					throw new Exception(string.Format("Error loading Binary Level at Level {0}.", i));
				}
				Pages.Add(new Level(data));
			}
		}
	}

	public void SaveFile(string path)
	{
		// FileMode.Create truncates an existing file.
		using (FileStream stream = new FileStream(path, FileMode.Create))
		{
			SaveStream(stream);
		}
		FilePath = path;
	}

	public void SaveStream(Stream stream)
	{
		PageBuffer buffer;
		// Bytes 43 to 99 and 110 to 111 stay zero.
		buffer.Bytes = new byte[112];
		Array.Copy(Header, buffer.Bytes, 43);
		WriteInt16((short)Kind, 100, ref buffer);
		WriteInt16(PageCount, 102, ref buffer);
		WriteInt16(Convert.ToInt16(IsEnabled), 104, ref buffer);
		WriteInt16(Convert.ToInt16(!IsWritable), 106, ref buffer);
		WriteInt16(Convert.ToInt16(IsVisible), 108, ref buffer);
		stream.Write(buffer.Bytes, 0, buffer.Bytes.Length);
		foreach (Level page in Pages)
		{
			byte[] data = page.Compress();
			stream.Write(data, 0, data.Length);
		}
	}

	public Level AddNewPage()
	{
		Level page = new Level();
		// Position Count+1 becomes list index Count, which appends the page.
		InsertPage(page, Pages.Count + 1);
		return page;
	}

	public void RemovePage(Level page)
	{
		if (!Pages.Remove(page))
		{
			// When this exact instance is not in the list, the page at its Revision position is
			// removed instead.
			Pages.RemoveAt(page.Revision - 1);
		}
		RenumberPages();
	}

	public void MovePage(Level page, int position)
	{
		Pages.Remove(page);
		// The position is 1-based and counts within the list after the removal.
		InsertPage(page, position);
	}

	private void InsertPage(Level page, int position)
	{
		Pages.Insert(position - 1, page);
		RenumberPages();
	}

	/// <summary>
	/// The low byte goes at offset and the high byte at offset+1.
	/// </summary>
	private static void WriteInt16(short value, int offset, ref PageBuffer buffer)
	{
		buffer.Bytes[offset + 1] = (byte)(value >> 8);
		buffer.Bytes[offset] = (byte)(value & 0xFF);
	}
}
