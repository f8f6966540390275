/*
 * Saves a LevelState to a binary file and loads it back. SaveToFile serializes the game fields,
 * tiles and grouped records into an in-memory buffer and XORs it through GridHelper. It then
 * writes a header, the packed opponent data and the Deflate-compressed buffer, and finally stores
 * an MD5 hash of everything from offset 18 onward at offset 2. LoadFromFile checks that hash and
 * the format version, reads the header, then decompresses and un-XORs the payload with the stored
 * key. It reads the fields back in the order they were written. The many small internal helpers
 * each wrap one framework call and are shared by both methods.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using LodeRunner.Tiles;

internal class GameSaveFile
{
	/// <summary>
	/// Written at offset 18; the loader accepts only versions from MinFormatVersion to
	/// FormatVersion, so with both at 1 only version 1 files load.
	/// </summary>
	private const byte FormatVersion = 1;

	private const byte MinFormatVersion = 1;

	/// <summary>
	/// The payload is built in a MemoryStream first so it can be XORed as one array and its key
	/// written into the header ahead of it.
	/// </summary>
	public static void SaveToFile(string path, LevelState state)
	{
		// Overwrites DefaultName on the caller's state object as a side effect.
		state.DefaultName = SettingsManager.AssemblyVersion;
		int key;
		byte[] payload;
		using (BinaryWriter binaryWriter = CreateBinaryWriter(CreateMemoryStream()))
		{
			GameMode mode = state.CurrentPhase;
			// ONLINE is stored as MULTIPLAYER, so a loaded file never comes back in ONLINE mode.
			if (mode == GameMode.ONLINE)
			{
				mode = GameMode.MULTIPLAYER;
			}
			WriteByte(binaryWriter, ConvertObjectToByte(mode, GetInvariantCulture()));
			WriteInt(binaryWriter, state.SelectedIndex);
			WriteString(binaryWriter, state.Title);
			WriteBool(binaryWriter, state.QuirksMode);
			WriteBool(binaryWriter, state.IsRunning);
			WriteInt(binaryWriter, state.LevelIndex);
			WriteDecimal(binaryWriter, state.Speed);
			WriteInt(binaryWriter, state.Score);
			// Every count is written before its items so the loader knows how many to read; the
			// field order here must match LoadFromFile exactly.
			WriteInt(binaryWriter, state.Tiles.Count);
			foreach (TileDefinition tile in state.Tiles)
			{
				WriteByte(binaryWriter, ConvertObjectToByte(tile.Type, GetInvariantCulture()));
				WriteInt(binaryWriter, tile.Speed);
			}
			WriteInt(binaryWriter, state.Records.Count);
			foreach (KeyValuePair<ushort, List<SaveRecord>> group in state.Records)
			{
				// The per-group count is a single byte, so a group with more than 255 records
				// makes Convert.ToByte throw OverflowException; the dictionary key itself is not
				// written.
				WriteByte(binaryWriter, ConvertIntToByte(group.Value.Count));
				foreach (SaveRecord record in group.Value)
				{
					// Each record is length-prefixed so the loader can slice it out of the stream.
					byte[] data = record.ToBytes();
					WriteInt(binaryWriter, data.Length);
					WriteBytes(binaryWriter, data);
				}
			}
			payload = ToByteArray(GetWriterBaseStream(binaryWriter) as MemoryStream);
			// Called with -1; the returned int is kept as the key, written into the header, and
			// passed back by the loader to reverse the XOR.
			key = GridHelper.XorBufferWithFile(ref payload, -1);
		}
		using (BinaryWriter fileWriter = CreateBinaryWriter(OpenFileForWrite(path, FileMode.OpenOrCreate, FileAccess.ReadWrite)))
		{
			// OpenOrCreate does not truncate, so the length is reset to stop the tail of a longer
			// earlier file from being hashed and decompressed on load.
			SetStreamLength(GetWriterBaseStream(fileWriter), 0L);
			// Two fixed bytes, then 16 zero bytes reserve offsets 2 to 17 for the MD5 hash filled
			// in at the end, which puts the version byte at offset 18.
			WriteByte(fileWriter, ConvertIntToByte(102));
			WriteByte(fileWriter, ConvertIntToByte(0));
			WriteBytes(fileWriter, new byte[16]);
			WriteByte(fileWriter, FormatVersion);
			WriteString(fileWriter, SettingsManager.AssemblyVersion);
			WriteLong(fileWriter, DateTime.UtcNow.ToBinary());
			WriteInt(fileWriter, key);
			byte[] opponent = state.Opponent.Pack();
			WriteInt(fileWriter, opponent.Length);
			WriteBytes(fileWriter, opponent);
			// leaveOpen keeps the file stream usable; disposing the DeflateStream at the end of
			// this block flushes the last compressed bytes, which must happen before the hash is
			// taken.
			using (DeflateStream deflateStream = CreateDeflateStream(GetWriterBaseStream(fileWriter), CompressionMode.Compress, true))
			{
				WriteCompressedBlock(deflateStream, payload, 0, payload.Length);
			}
			// The hash covers offset 18 to the end of the file, everything after the hash slot;
			// ComputeHash reads to the end, so the writer is then moved back to offset 2 to
			// overwrite the placeholder.
			SeekWriter(fileWriter, 18, SeekOrigin.Begin);
			using (MD5 md5 = CreateMd5())
			{
				byte[] hash = ComputeStreamHash(md5, GetWriterBaseStream(fileWriter));
				SeekWriter(fileWriter, 2, SeekOrigin.Begin);
				WriteBlock(fileWriter, hash, 0, hash.Length);
			}
		}
	}

	/// <summary>
	/// Throws a plain Exception on a hash mismatch, an unsupported version or an out-of-range
	/// length.
	/// </summary>
	public static LevelState LoadFromFile(string path)
	{
		LevelState state = new LevelState();
		using (FileStream fileStream = OpenFileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
		{
			using (BinaryReader binaryReader = CreateBinaryReader(fileStream))
			{
				SeekStream(GetReaderBaseStream(binaryReader), 2L, SeekOrigin.Begin);
				byte[] storedHash = new byte[16];
				ReadIntoBuffer(binaryReader, storedHash, 0, storedHash.Length);
				using (MD5 md5 = CreateMd5())
				{
					// After the 16 hash bytes are read the stream sits at offset 18, so this
					// hashes the same range the saver hashed.
					byte[] actualHash = ComputeStreamHash(md5, GetReaderBaseStream(binaryReader));
					if (!Enumerable.SequenceEqual(storedHash, actualHash))
					{
						throw CreateException();
					}
				}
				// Hashing left the stream at its end, so it is moved back to the version byte.
				SeekStream(GetReaderBaseStream(binaryReader), 18L, SeekOrigin.Begin);
				int version = ReadByte(binaryReader);
				if (version < MinFormatVersion || version > FormatVersion)
				{
					throw CreateException();
				}
				state.DefaultName = ReadString(binaryReader);
				DateTime.FromBinary(ReadLong(binaryReader));
				int key = ReadInt(binaryReader);
				StartStopwatch();
				int opponentLength = ReadInt(binaryReader);
				// The length must be non-negative and fit in the bytes left; for example, with 100
				// bytes remaining a length of 120 throws instead of reading a short array.
				if (opponentLength < 0 || opponentLength > GetStreamLength(GetReaderBaseStream(binaryReader)) - GetStreamPosition(GetReaderBaseStream(binaryReader)))
				{
					throw CreateException();
				}
				byte[] opponent = ReadByteArray(binaryReader, opponentLength);
				// Everything after the opponent block is the compressed payload.
				byte[] payload = ReadByteArray(binaryReader, (int)(GetStreamLength(GetReaderBaseStream(binaryReader)) - GetStreamPosition(GetReaderBaseStream(binaryReader))));
				using (DeflateStream deflateStream = CreateDeflateStream(CreateMemoryStreamFrom(payload), CompressionMode.Decompress, true))
				{
					using (MemoryStream memoryStream = CreateMemoryStream())
					{
						CopyStream(deflateStream, memoryStream);
						payload = ToByteArray(memoryStream);
					}
				}
				GridHelper.XorBufferWithFile(ref payload, key);
				using (BinaryReader dataReader = CreateBinaryReader(CreateMemoryStreamFrom(payload)))
				{
					state.CurrentPhase = (GameMode)ReadByte(dataReader);
					state.SelectedIndex = ReadInt(dataReader);
					state.Title = ReadString(dataReader);
					// IsHidden and Multiplier are not stored in the file and get these fixed
					// values on every load.
					state.IsHidden = true;
					state.Multiplier = 1;
					state.QuirksMode = ReadBool(dataReader);
					state.IsRunning = ReadBool(dataReader);
					state.LevelIndex = ReadInt(dataReader);
					state.Speed = ReadDecimal(dataReader);
					state.Score = ReadInt(dataReader);
					int tileCount = ReadInt(dataReader);
					for (int i = 0; i < tileCount; i++)
					{
						state.Tiles.Add(new TileDefinition
						{
							Type = (TileTypes)ReadByte(dataReader),
							FrameDelay = ReadInt(dataReader)
						});
					}
					// Records are regrouped by each record's own Id; AddOrUpdate appends to the
					// existing list when an Id repeats, so the saved grouping is not reused.
					state.Records = new ConcurrentDictionary<ushort, List<SaveRecord>>();
					int groupCount = ReadInt(dataReader);
					for (int g = 0; g < groupCount; g++)
					{
						int recordCount = ReadByte(dataReader);
						for (int r = 0; r < recordCount; r++)
						{
							int dataLength = ReadInt(dataReader);
							Stream dataStream = GetReaderBaseStream(dataReader);
							// Same bound check as for the opponent block, applied within the
							// decompressed payload.
							if (dataLength < 0 || dataLength > GetStreamLength(dataStream) - GetStreamPosition(dataStream))
							{
								throw CreateException();
							}
							byte[] data = new byte[dataLength];
							ReadIntoBuffer(dataReader, data, 0, data.Length);
							SaveRecord record = new SaveRecord(data);
							state.Records.AddOrUpdate(record.Id, new List<SaveRecord> { record }, delegate(ushort id, List<SaveRecord> list)
							{
								list.Add(record);
								return list;
							});
						}
					}
				}
				// The opponent bytes are parsed as a TileMap and placed into a new RecordFile at
				// index 1, with the map's Level copied onto that entry.
				TileMap tileMap = new TileMap(opponent);
				short level = tileMap.Level;
				state.Player = new RecordFile();
				state.Player.InsertRecordAt(tileMap, 1);
				state.Player[1].Level = level;
			}
		}
		return state;
	}

	internal static MemoryStream CreateMemoryStream()
	{
		return new MemoryStream();
	}

	internal static BinaryWriter CreateBinaryWriter(Stream stream)
	{
		return new BinaryWriter(stream);
	}

	internal static CultureInfo GetInvariantCulture()
	{
		return CultureInfo.InvariantCulture;
	}

	internal static byte ConvertObjectToByte(object value, IFormatProvider provider)
	{
		return Convert.ToByte(value, provider);
	}

	internal static void WriteByte(BinaryWriter writer, byte value)
	{
		writer.Write(value);
	}

	internal static void WriteInt(BinaryWriter writer, int value)
	{
		writer.Write(value);
	}

	internal static void WriteString(BinaryWriter writer, string value)
	{
		writer.Write(value);
	}

	internal static void WriteBool(BinaryWriter writer, bool value)
	{
		writer.Write(value);
	}

	internal static void WriteDecimal(BinaryWriter writer, decimal value)
	{
		writer.Write(value);
	}

	/// <summary>
	/// Convert.ToByte throws OverflowException for values outside 0 to 255.
	/// </summary>
	internal static byte ConvertIntToByte(int value)
	{
		return Convert.ToByte(value);
	}

	internal static void WriteBytes(BinaryWriter writer, byte[] value)
	{
		writer.Write(value);
	}

	internal static bool MoveNextEnumerator(IEnumerator enumerator)
	{
		return enumerator.MoveNext();
	}

	internal static void DisposeResource(IDisposable resource)
	{
		resource.Dispose();
	}

	internal static Stream GetWriterBaseStream(BinaryWriter writer)
	{
		return writer.BaseStream;
	}

	internal static byte[] ToByteArray(MemoryStream stream)
	{
		return stream.ToArray();
	}

	internal static FileStream OpenFileForWrite(string path, FileMode mode, FileAccess access)
	{
		return new FileStream(path, mode, access);
	}

	internal static void SetStreamLength(Stream stream, long length)
	{
		stream.SetLength(length);
	}

	internal static void WriteLong(BinaryWriter writer, long value)
	{
		writer.Write(value);
	}

	internal static DeflateStream CreateDeflateStream(Stream stream, CompressionMode mode, bool leaveOpen)
	{
		return new DeflateStream(stream, mode, leaveOpen);
	}

	internal static void WriteCompressedBlock(Stream stream, byte[] buffer, int offset, int count)
	{
		stream.Write(buffer, offset, count);
	}

	/// <summary>
	/// BinaryWriter.Seek flushes the writer before moving the position.
	/// </summary>
	internal static long SeekWriter(BinaryWriter writer, int offset, SeekOrigin origin)
	{
		return writer.Seek(offset, origin);
	}

	internal static MD5 CreateMd5()
	{
		return MD5.Create();
	}

	/// <summary>
	/// ComputeHash reads from the stream's current position to its end and leaves the stream there.
	/// </summary>
	internal static byte[] ComputeStreamHash(HashAlgorithm algorithm, Stream stream)
	{
		return algorithm.ComputeHash(stream);
	}

	internal static void WriteBlock(BinaryWriter writer, byte[] buffer, int offset, int count)
	{
		writer.Write(buffer, offset, count);
	}

	internal static FileStream OpenFileStream(string path, FileMode mode, FileAccess access, FileShare share)
	{
		return new FileStream(path, mode, access, share);
	}

	internal static BinaryReader CreateBinaryReader(Stream stream)
	{
		return new BinaryReader(stream);
	}

	internal static Stream GetReaderBaseStream(BinaryReader reader)
	{
		return reader.BaseStream;
	}

	internal static long SeekStream(Stream stream, long offset, SeekOrigin origin)
	{
		return stream.Seek(offset, origin);
	}

	/// <summary>
	/// Returns the number of bytes read, which can be less than count near the end of the stream.
	/// </summary>
	internal static int ReadIntoBuffer(BinaryReader reader, byte[] buffer, int offset, int count)
	{
		return reader.Read(buffer, offset, count);
	}

	/// <summary>
	/// Carries no message, so callers cannot tell which check failed.
	/// </summary>
	internal static Exception CreateException()
	{
		return new Exception();
	}

	internal static byte ReadByte(BinaryReader reader)
	{
		return reader.ReadByte();
	}

	internal static string ReadString(BinaryReader reader)
	{
		return reader.ReadString();
	}

	internal static long ReadLong(BinaryReader reader)
	{
		return reader.ReadInt64();
	}

	internal static int ReadInt(BinaryReader reader)
	{
		return reader.ReadInt32();
	}

	/// <summary>
	/// Returns a shorter array if the stream ends before count bytes.
	/// </summary>
	internal static byte[] ReadByteArray(BinaryReader reader, int count)
	{
		return reader.ReadBytes(count);
	}

	internal static long GetStreamLength(Stream stream)
	{
		return stream.Length;
	}

	internal static long GetStreamPosition(Stream stream)
	{
		return stream.Position;
	}

	internal static Stopwatch StartStopwatch()
	{
		return Stopwatch.StartNew();
	}

	internal static MemoryStream CreateMemoryStreamFrom(byte[] buffer)
	{
		return new MemoryStream(buffer);
	}

	internal static void CopyStream(Stream source, Stream destination)
	{
		source.CopyTo(destination);
	}

	internal static bool ReadBool(BinaryReader reader)
	{
		return reader.ReadBoolean();
	}

	internal static decimal ReadDecimal(BinaryReader reader)
	{
		return reader.ReadDecimal();
	}
}
