/*
 * Keeps an ordered list of TileMap records with a tier and three flags, and reads or writes them
 * as one binary file: a 112-byte header (43-byte signature, then five little-endian 16-bit fields
 * from offset 100) followed by each record's bytes. Records are numbered from 1 through their
 * Level. RenumberRecords resets that numbering after every insert or removal, and the indexer and
 * RemoveRecord depend on it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

internal class RecordFile : IEnumerable<TileMap>, IEnumerable
{
	[StructLayout(LayoutKind.Auto)]
	private struct Header
	{
		public byte[] buffer;
	}

	public enum TierLevel : short
	{
			Basic = 3,
			Standard = 4,
			Extended = 5
	}

	private readonly byte[] signature;

	public string FilePath
	{
		get;
		private set;
	}

	public bool IsVisible
	{
		get;
		set;
	}

	public bool IsHidden
	{
		get;
		set;
	}

	public bool IsLocked
	{
		get;
		set;
	}

	public TierLevel Tier
	{
		get;
		set;
	}

	public List<TileMap> Records
	{
		get;
		private set;
	}

	public short Count => (short)Records.Count;

	/// <summary>
	/// Takes a 1-based id, so id 1 returns Records[0].
	/// </summary>
	public TileMap this[int id] => Records[id - 1];

	public bool HasFilePath => !string.IsNullOrEmpty(FilePath);

	public void DisposeRecords()
	{
		foreach (TileMap record in Records)
		{
			record.Dispose();
		}
		Records.Clear();
		FilePath = string.Empty;
	}

	public void RenumberRecords()
	{
		for (int index = 0; index < Records.Count; index++)
		{
			Records[index].Level = (short)(index + 1);
		}
	}

	public RecordFile Clone()
	{
		RecordFile copy = new RecordFile
		{
			FilePath = FilePath,
			Tier = Tier,
			IsVisible = IsVisible,
			IsLocked = IsLocked,
			IsHidden = IsHidden
		};
		foreach (TileMap record in Records)
		{
			copy.Records.Add(record.Duplicate());
		}
		return copy;
	}

	public IEnumerator<TileMap> GetEnumerator()
	{
		return Records.GetEnumerator();
	}

	IEnumerator IEnumerable.GetEnumerator()
	{
		return GetEnumerator();
	}

	private void Load(string path)
	{
		ReadFrom(File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
		// FilePath is kept only for writable files, so a read-only file is not remembered as a
		// save target.
		if (!new FileInfo(path).IsReadOnly)
		{
			FilePath = path;
		}
	}

	private void ReadFrom(Stream stream)
	{
		long start = stream.Position;
		using (BinaryReader reader = new BinaryReader(stream))
		{
			if (!reader.ReadBytes(43).SequenceEqual(signature))
			{
				throw new Exception("The file signature is not valid.");
			}
			reader.BaseStream.Seek(start + 100, SeekOrigin.Begin);
			short version = reader.ReadInt16();
			if (version < 3 || version > 5)
			{
				throw new Exception("Unsupported file version " + version.ToString(CultureInfo.InvariantCulture) + ".");
			}
			Tier = (TierLevel)version;
			short count = reader.ReadInt16();
			IsVisible = reader.ReadInt16() != 0;
			// The hidden flag is stored inverted: a zero field means hidden, and WriteTo writes
			// !IsHidden to match.
			IsHidden = reader.ReadInt16() == 0;
			IsLocked = reader.ReadInt16() != 0;
			reader.BaseStream.Seek(start + 112, SeekOrigin.Begin);
			for (int index = 0; index < count; index++)
			{
				byte[] recordHeader = reader.ReadBytes(6);
				// The first 16-bit value of the 6-byte record header is the payload length, and
				// the stored array includes the header: a length of 100 gives a 106-byte array.
				int size = BitConverter.ToInt16(recordHeader, 0) + 6;
				// Checks the bytes left in the stream against the payload length before
				// allocating, so a corrupt length fails here instead of producing a short record.
				if (reader.BaseStream.Length - reader.BaseStream.Position < size - 6)
				{
					throw new Exception(string.Format("Record {0} extends past the end of the file.", index));
				}
				if (size > 16000)
				{
					throw new Exception(string.Format("Record {0} is too large.", index));
				}
				if (BitConverter.ToInt16(recordHeader, 2) != 0)
				{
					throw new Exception(string.Format("Record {0} has an invalid header.", index));
				}
				byte[] data = new byte[size];
				Array.Copy(recordHeader, data, recordHeader.Length);
				// A partial read is accepted here; only a read of zero bytes is rejected.
				if (reader.Read(data, 6, size - 6) == 0)
				{
					throw new Exception(string.Format("Record {0} could not be read.", index));
				}
				// The last byte of each record must be zero.
				if (data[data.Length - 1] != 0)
				{
					throw new Exception(string.Format("Record {0} is not terminated.", index));
				}
				Records.Add(new TileMap(data));
			}
		}
	}

	public void Save(string path)
	{
		using (FileStream stream = new FileStream(path, FileMode.Create))
		{
			WriteTo(stream);
		}
		FilePath = path;
	}

	public void WriteTo(Stream stream)
	{
		Header header;
		// Bytes 43 to 99 and 110 to 111 stay zero.
		header.buffer = new byte[112];
		Array.Copy(signature, header.buffer, 43);
		WriteInt16((short)Tier, 100, ref header);
		WriteInt16(Count, 102, ref header);
		WriteInt16(Convert.ToInt16(IsVisible), 104, ref header);
		WriteInt16(Convert.ToInt16(!IsHidden), 106, ref header);
		WriteInt16(Convert.ToInt16(IsLocked), 108, ref header);
		stream.Write(header.buffer, 0, header.buffer.Length);
		foreach (TileMap record in Records)
		{
			byte[] data = record.Pack();
			stream.Write(data, 0, data.Length);
		}
	}

	public TileMap CreateRecord()
	{
		TileMap record = new TileMap();
		AddAt(record, Records.Count + 1);
		return record;
	}

	public void RemoveRecord(TileMap record)
	{
		if (!Records.Remove(record))
		{
			// If this exact instance is not in the list, the record at its Level position is
			// removed instead.
			Records.RemoveAt(record.Level - 1);
		}
		RenumberRecords();
	}

	public void InsertRecordAt(TileMap record, int position)
	{
		// Removing first moves a record that is already listed rather than duplicating it. The
		// 1-based position then applies to the shortened list.
		Records.Remove(record);
		AddAt(record, position);
	}

	private void AddAt(TileMap record, int position)
	{
		Records.Insert(position - 1, record);
		RenumberRecords();
	}

	private static void WriteInt16(short value, int offset, ref Header header)
	{
		// Writes little-endian: the value 258 puts 2 at offset and 1 at offset + 1, which matches
		// what BinaryReader.ReadInt16 expects on load.
		header.buffer[offset + 1] = (byte)(value >> 8);
		header.buffer[offset] = (byte)(value & 255);
	}
}
