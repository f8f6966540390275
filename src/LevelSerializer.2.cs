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

/// <summary>
/// Writes and reads the session file. Layout: two fixed bytes, a 16-byte MD5 at offset 2, then from
/// offset 18 the format version, app version string, UTC timestamp, XOR key, length-prefixed level
/// data, and finally the deflated, XOR-ed body.
/// </summary>
internal class LevelSerializer
{
    private const byte FormatVersion = 1;
    private const byte MinFormatVersion = 1;

    public static void Save(string path, GameSession session)
    {
        session.Theme = SettingsStore.AssemblyVersion;
        int key;
        byte[] payload;
        using (BinaryWriter payloadWriter = CreateBinaryWriter(CreateMemoryStream()))
        {
            ConnectionState state = session.CurrentLevel;
            // ONLINE is saved as MULTIPLAYER, so a loaded session never starts in the ONLINE
            // state.
            if (state == ConnectionState.ONLINE)
                state = ConnectionState.MULTIPLAYER;
            WriteByte(payloadWriter, ConvertToByte((object) state, InvariantCulture()));
            WriteInt32(payloadWriter, session.SelectedIndex);
            WriteString(payloadWriter, session.LevelName);
            WriteBool(payloadWriter, session.QuirksMode);
            WriteBool(payloadWriter, session.IsPaused);
            WriteInt32(payloadWriter, session.Scale);
            WriteDecimal(payloadWriter, session.Speed);
            WriteInt32(payloadWriter, session.Attempts);
            WriteInt32(payloadWriter, session.cells.Count);
            foreach (TileEntry entry in session.cells)
            {
                WriteByte(payloadWriter, ConvertToByte((object) entry.TileType, InvariantCulture()));
                WriteInt32(payloadWriter, entry.StartLives);
            }
            WriteInt32(payloadWriter, session.packetQueues.Count);
            foreach (KeyValuePair<ushort, List<Packet>> queue in session.packetQueues)
            {
                // Each queue's packet count is stored in one byte, so a queue with more than 255
                // packets makes Convert.ToByte throw an OverflowException and the save fails.
                WriteByte(payloadWriter, ConvertIntToByte(queue.Value.Count));
                foreach (Packet packet in queue.Value)
                {
                    byte[] packetBytes = packet.ToBytes();
                    WriteInt32(payloadWriter, packetBytes.Length);
                    WriteBytes(payloadWriter, packetBytes);
                }
            }
            // ToArray returns only the bytes that were written, not the stream's whole internal
            // buffer.
            payload = ToArray(GetWriterBaseStream(payloadWriter) as MemoryStream);
            // The key returned here is stored in the header, and Load passes it to the same call
            // to undo the scrambling after decompressing.
            key = GridHelpers.XorBytesWithFile(ref payload, -1);
        }
        using (FileStream fileStream = OpenFile(path, FileMode.OpenOrCreate, FileAccess.ReadWrite))
        {
            using (BinaryWriter writer = CreateBinaryWriter(fileStream))
            {
                // OpenOrCreate keeps existing content, so the file is cut to zero first.
                // Otherwise, when a shorter save overwrites a longer file, leftover bytes would
                // stay at the end and be included in the hash and the body.
                SetStreamLength(GetWriterBaseStream(writer), 0);
                WriteByte(writer, ConvertIntToByte(102));
                WriteByte(writer, ConvertIntToByte(0));
                // This is a placeholder for the MD5, filled in once the rest of the file is
                // written.
                WriteBytes(writer, new byte[16]);
                WriteByte(writer, FormatVersion);
                WriteString(writer, SettingsStore.AssemblyVersion);
                WriteInt64(writer, DateTime.UtcNow.ToBinary());
                WriteInt32(writer, key);
                byte[] levelData = session.Difficulty.Compress();
                WriteInt32(writer, levelData.Length);
                WriteBytes(writer, levelData);
                // leaveOpen is true so disposing the deflate stream leaves the file open for the
                // hashing and the seek back to offset 2.
                using (DeflateStream deflateStream = CreateDeflateStream(GetWriterBaseStream(writer), CompressionMode.Compress, true))
                {
                    WriteStreamRange(deflateStream, payload, 0, payload.Length);
                }
                // The hash covers everything from offset 18 to the end, so it must run after the
                // deflate stream is disposed, which flushes its last block. Load hashes the same
                // range.
                SeekWriter(writer, 18, SeekOrigin.Begin);
                using (MD5 md5 = CreateMd5())
                {
                    byte[] hash = ComputeHash(md5, GetWriterBaseStream(writer));
                    SeekWriter(writer, 2, SeekOrigin.Begin);
                    WriteBufferRange(writer, hash, 0, hash.Length);
                }
            }
        }
    }

    public static GameSession Load(string path)
    {
        GameSession session = new GameSession();
        using (FileStream fileStream = OpenFileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            using (BinaryReader reader = CreateBinaryReader(fileStream))
            {
                SeekStream(GetReaderBaseStream(reader), 2L, SeekOrigin.Begin);
                byte[] storedHash = new byte[16];
                ReadBytesInto(reader, storedHash, 0, storedHash.Length);
                using (MD5 md5 = CreateMd5())
                {
                    // After reading the stored hash the stream sits at offset 18, so this hashes
                    // exactly the range Save hashed. Any difference, including a truncated file,
                    // throws.
                    byte[] actualHash = ComputeHash(md5, GetReaderBaseStream(reader));
                    if (!Enumerable.SequenceEqual<byte>((IEnumerable<byte>) storedHash, (IEnumerable<byte>) actualHash))
                        throw CreateException();
                }
                // Hashing read the stream to the end, so it has to seek back before reading the
                // header fields.
                SeekStream(GetReaderBaseStream(reader), 18L, SeekOrigin.Begin);
                // Only versions from MinFormatVersion to FormatVersion are accepted. With both set
                // to 1, only version 1 loads.
                int version = ReadByte(reader);
                if (version < MinFormatVersion)
                    throw CreateException();
                if (version > FormatVersion)
                    throw CreateException();
                session.Theme = ReadString(reader);
                // The timestamp is read only to move past it. Its value is not used.
                DateTime.FromBinary(ReadInt64(reader));
                int key = ReadInt32(reader);
                // ReadLength rejects a negative length or one longer than the bytes left, before
                // any buffer is allocated.
                byte[] levelData = ReadByteArray(reader, ReadLength(reader));
                // The body is everything after the level data up to the end of the file.
                byte[] payload = ReadByteArray(reader, (int) (GetStreamLength(GetReaderBaseStream(reader)) - GetStreamPosition(GetReaderBaseStream(reader))));
                StartStopwatch();
                using (DeflateStream deflateStream = CreateDeflateStream(CreateMemoryStreamFrom(payload), CompressionMode.Decompress, true))
                {
                    using (MemoryStream memoryStream = CreateMemoryStream())
                    {
                        CopyStream(deflateStream, memoryStream);
                        payload = ToArray(memoryStream);
                    }
                }
                GridHelpers.XorBytesWithFile(ref payload, key);
                using (BinaryReader payloadReader = CreateBinaryReader(CreateMemoryStreamFrom(payload)))
                {
                    session.CurrentLevel = (ConnectionState) ReadByte(payloadReader);
                    session.SelectedIndex = ReadInt32(payloadReader);
                    session.LevelName = ReadString(payloadReader);
                    // Visibility and lives are not stored in the file. Every load sets them to
                    // these fixed values.
                    session.IsVisible = true;
                    session.Lives = 1;
                    session.QuirksMode = ReadBool(payloadReader);
                    session.IsPaused = ReadBool(payloadReader);
                    session.Scale = ReadInt32(payloadReader);
                    session.Speed = ReadDecimal(payloadReader);
                    session.Attempts = ReadInt32(payloadReader);
                    int cellCount = ReadInt32(payloadReader);
                    for (int index = 0; index < cellCount; ++index)
                    {
                        session.cells.Add(new TileEntry()
                        {
                            TileType = (TileTypes) ReadByte(payloadReader),
                            Lives = ReadInt32(payloadReader)
                        });
                    }
                    session.packetQueues = new ConcurrentDictionary<ushort, List<Packet>>();
                    int queueCount = ReadInt32(payloadReader);
                    for (int queueIndex = 0; queueIndex < queueCount; ++queueIndex)
                    {
                        // Packets are regrouped by their own Id, not by the key they were saved
                        // under. The count stored per group only says how many packets to read.
                        int packetCount = ReadByte(payloadReader);
                        for (int packetIndex = 0; packetIndex < packetCount; ++packetIndex)
                        {
                            byte[] packetBytes = new byte[ReadLength(payloadReader)];
                            ReadBytesInto(payloadReader, packetBytes, 0, packetBytes.Length);
                            Packet packet = new Packet(packetBytes);
                            // The first packet with a given Id starts a new list, and later
                            // packets with that Id are appended in file order.
                            session.packetQueues.AddOrUpdate(packet.Id, new List<Packet>()
                            {
                                packet
                            }, (id, queue) =>
                            {
                                queue.Add(packet);
                                return queue;
                            });
                        }
                    }
                }
                Level level = new Level(levelData);
                // The revision is taken from the level before it is moved into the page set and is
                // then set again on page 1.
                short revision = level.Revision;
                session.Hero = new PageSet();
                session.Hero.MovePage(level, 1);
                session.Hero[1].Revision = revision;
            }
        }
        return session;
    }

    internal static MemoryStream CreateMemoryStream()
    {
        return new MemoryStream();
    }

    internal static BinaryWriter CreateBinaryWriter(Stream stream)
    {
        return new BinaryWriter(stream);
    }

    internal static CultureInfo InvariantCulture()
    {
        return CultureInfo.InvariantCulture;
    }

    internal static byte ConvertToByte(object value, IFormatProvider provider)
    {
        return Convert.ToByte(value, provider);
    }

    internal static void WriteByte(BinaryWriter writer, byte value)
    {
        writer.Write(value);
    }

    internal static void WriteInt32(BinaryWriter writer, int value)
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

    internal static byte ConvertIntToByte(int value)
    {
        return Convert.ToByte(value);
    }

    internal static void WriteBytes(BinaryWriter writer, byte[] buffer)
    {
        writer.Write(buffer);
    }

    internal static bool AdvanceEnumerator(IEnumerator enumerator)
    {
        return enumerator.MoveNext();
    }

    internal static void DisposeObject(IDisposable disposable)
    {
        disposable.Dispose();
    }

    internal static Stream GetWriterBaseStream(BinaryWriter writer)
    {
        return writer.BaseStream;
    }

    internal static byte[] ToArray(MemoryStream stream)
    {
        return stream.ToArray();
    }

    internal static FileStream OpenFile(string path, FileMode mode, FileAccess access)
    {
        return new FileStream(path, mode, access);
    }

    internal static void SetStreamLength(Stream stream, long length)
    {
        stream.SetLength(length);
    }

    internal static void WriteInt64(BinaryWriter writer, long value)
    {
        writer.Write(value);
    }

    internal static DeflateStream CreateDeflateStream(Stream stream, CompressionMode mode, bool leaveOpen)
    {
        return new DeflateStream(stream, mode, leaveOpen);
    }

    internal static void WriteStreamRange(Stream stream, byte[] buffer, int offset, int count)
    {
        stream.Write(buffer, offset, count);
    }

    internal static long SeekWriter(BinaryWriter writer, int offset, SeekOrigin origin)
    {
        return writer.Seek(offset, origin);
    }

    internal static MD5 CreateMd5()
    {
        return MD5.Create();
    }

    internal static byte[] ComputeHash(HashAlgorithm algorithm, Stream stream)
    {
        return algorithm.ComputeHash(stream);
    }

    internal static void WriteBufferRange(BinaryWriter writer, byte[] buffer, int offset, int count)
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

    internal static int ReadBytesInto(BinaryReader reader, byte[] buffer, int offset, int count)
    {
        return reader.Read(buffer, offset, count);
    }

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

    internal static long ReadInt64(BinaryReader reader)
    {
        return reader.ReadInt64();
    }

    internal static int ReadInt32(BinaryReader reader)
    {
        return reader.ReadInt32();
    }

    internal static byte[] ReadByteArray(BinaryReader reader, int count)
    {
        return reader.ReadBytes(count);
    }

    /// <summary>
    /// Reads an Int32 length and checks it against the bytes left in the stream. For example, a
    /// length of 100 with 40 bytes left throws.
    /// </summary>
    private static int ReadLength(BinaryReader reader)
    {
        int length = ReadInt32(reader);
        Stream stream = GetReaderBaseStream(reader);
        if (length < 0 || length > GetStreamLength(stream) - GetStreamPosition(stream))
            throw CreateException();
        return length;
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
