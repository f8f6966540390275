/*
 * Saves and loads a game session as one binary file, using the standard binary, deflate and MD5
 * libraries through one-line wrappers. Save writes the session fields into an in-memory payload
 * and passes it through GridHelpers.XorBytesWithFile, which returns a key. It then builds a header
 * holding that key, the payload and deflated PageSet data, fills an MD5 slot at offset 2, and
 * copies the result out. Load undoes these steps in the same order and reads each field in the
 * same sequence Save wrote it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;

internal class LevelFile
{
    /// <summary>
    /// Writes a session to a file path by opening the file and handing the stream to Save(Stream).
    /// </summary>
    public static void Save(string path, GameSession session)
    {
        using (Stream s = OpenWriteStream(path))
        {
            // File.OpenWrite does not truncate an existing file, so without this a shorter save
            // would leave old trailing bytes, and Load's MD5 would then cover them and fail.
            SetStreamLength(s, 0);
            Save(s, session);
        }
    }

    public static void Save(Stream s, GameSession session)
    {
        // This changes the caller's session as a side effect, and the same version string is
        // written into the header below.
        session.Theme = SettingsStore.AssemblyVersion;
        byte[] payload;
        int key;

        // The payload is written in this field order, and Load must read in the same order because
        // BinaryWriter stores no field names or tags.
        using (BinaryWriter writer = CreateBinaryWriter(CreateMemoryStream()))
        {
            // Convert.ToByte turns the enum into one byte and throws OverflowException for values
            // outside 0–255; Load casts the byte back to ConnectionState.
            WriteByte(writer, ConvertToByte(session.CurrentLevel, GetInvariantCulture()));
            WriteString(writer, session.LevelName);
            WriteInt(writer, session.Lives);
            WriteInt(writer, session.Round);
            WriteBool(writer, session.IsFlipped);
            WriteBool(writer, session.IsCompleted);
            WriteBool(writer, session.QuirksMode);
            WriteBool(writer, session.IsPaused);
            WriteBool(writer, session.IsMuted);
            WriteInt(writer, session.Scale);
            WriteDecimal(writer, session.Speed);
            WriteInt(writer, session.Attempts);
            // The count is written first so Load knows how many five-field tile records follow.
            WriteInt(writer, session.cells.Count);
            foreach (TileEntry entry in session.cells)
            {
                WriteByte(writer, ConvertToByte(entry.TileType, GetInvariantCulture()));
                WriteString(writer, entry.Name);
                WriteString(writer, entry.Label);
                WriteInt(writer, entry.Count);
                WriteInt(writer, entry.Lives);
            }

            payload = ToByteArray(GetWriterStream(writer) as MemoryStream);
            // A key of -1 is passed in, and the int it returns is stored in the header so Load can
            // pass it back to reverse the transform.
            key = GridHelpers.XorBytesWithFile(ref payload, -1);
        }

        using (BinaryWriter header = CreateBinaryWriter(CreateMemoryStream()))
        {
            // Header layout: offset 0 holds 101, offset 1 holds 0, offsets 2–17 hold the MD5 slot,
            // offset 18 holds the marker 17, then the length-prefixed version, an 8-byte
            // timestamp, the key, the payload length, the payload and the deflate data.
            WriteByte(header, IntToByte(101));
            WriteByte(header, IntToByte(0));
            // These 16 zero bytes reserve room for the MD5 hash, which is written over them once
            // the rest of the file exists.
            WriteByteArray(header, new byte[16]);
            WriteByte(header, 17);
            WriteString(header, SettingsStore.AssemblyVersion);
            WriteLong(header, DateTime.UtcNow.ToBinary());
            WriteInt(header, key);
            WriteInt(header, payload.Length);
            WriteByteRange(header, payload, 0, payload.Length);
            // leaveOpen is true so the memory stream survives disposal; disposing the compressor
            // flushes the last deflate block before hashing.
            using (DeflateStream compressor = CreateCompressor(GetWriterStream(header), CompressionMode.Compress, true))
            {
                session.Hero.SaveStream(compressor);
            }

            // ComputeHash reads from the current position to the end, so the hash covers offset 18
            // onward and leaves out the two lead bytes and the hash slot.
            SeekWriter(header, 18, SeekOrigin.Begin);
            using (MD5 md5 = CreateMd5())
            {
                byte[] hash = ComputeHashOf(md5, GetWriterStream(header));
                SeekWriter(header, 2, SeekOrigin.Begin);
                WriteByteRange(header, hash, 0, hash.Length);
            }

            // Without rewinding, CopyTo would start at the end of the hash slot and skip the first
            // 18 bytes.
            SetStreamPosition(GetWriterStream(header), 0);
            CopyStreamTo(GetWriterStream(header), s);
        }
    }

    public static GameSession Load(string path)
    {
        // The reader inside Load(Stream) disposes this file stream when it finishes.
        GameSession session = Load(OpenFileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read));
        // Status is set to the source path only when loading from a file.
        session.Status = path;

        return session;
    }

    public static GameSession Load(Stream s)
    {
        byte[] hash;
        byte[] payload;
        int marker, key, length;
        GameSession session = new GameSession();
        using (BinaryReader reader = CreateBinaryReader(s))
        {
            // Skips the two lead bytes to read the stored hash, then hashes offset 18 to the end,
            // matching the range Save hashed.
            SeekStream(GetReaderStream(reader), 2, SeekOrigin.Begin);
            hash = new byte[16];
            ReadBlock(reader, hash, 0, hash.Length);
            using (MD5 md5 = CreateMd5())
            {
                byte[] actual = ComputeHashOf(md5, GetReaderStream(reader));

                if (!hash.SequenceEqual(actual))
                {
                    // Any mismatch, including a truncated or altered file, throws a plain
                    // Exception with no message.
                    throw CreateError();
                }
            }

            SeekStream(GetReaderStream(reader), 18, SeekOrigin.Begin);
            marker = ReadByte(reader);
            // Only 17 is accepted; the condition is equivalent to marker != 17.
            if (marker < 17 || marker > 17)
            {
                throw CreateError();
            }

            session.Theme = ReadText(reader);
            // The timestamp is read and discarded, which moves the stream past its 8 bytes to the
            // key.
            DateTime.FromBinary(ReadLong(reader));
            key = ReadInt(reader);
            length = ReadInt(reader);
            payload = ReadByteArray(reader, length);
            // Passes in the key that Save stored in the header, so the bytes go back to the form
            // the fields were written in.
            GridHelpers.XorBytesWithFile(ref payload, key);

            using (BinaryReader data = CreateBinaryReader(CreateMemoryStreamFrom(payload)))
            {
                session.CurrentLevel = (ConnectionState) ReadByte(data);
                session.LevelName = ReadText(data);
                // HasStarted is not stored in the file and is set to true on every load.
                session.HasStarted = true;
                session.Lives = ReadInt(data);
                session.Round = ReadInt(data);
                session.IsFlipped = ReadBool(data);
                session.IsCompleted = ReadBool(data);
                session.QuirksMode = ReadBool(data);
                session.IsPaused = ReadBool(data);
                session.IsMuted = ReadBool(data);
                session.Scale = ReadInt(data);
                session.Speed = ReadDecimal(data);
                session.Attempts = ReadInt(data);
                int count = ReadInt(data);
                for (int index = 0; index < count; index++)
                {
                    session.cells.Add(new TileEntry
                    {
                        TileType = (LodeRunner.Tiles.TileTypes) ReadByte(data),
                        Name = ReadText(data),
                        Label = ReadText(data),
                        Count = ReadInt(data),
                        Lives = ReadInt(data),
                    });
                }
            }

            // The deflate data starts right after the payload, where the reader now stands, and
            // runs to the end of the stream.
            using (MemoryStream pages = CreateMemoryStream())
            {
                // Without leaveOpen, disposing the decompressor also closes the reader's base
                // stream, so nothing may read from reader after this block.
                using (DeflateStream decompressor = CreateDecompressor(GetReaderStream(reader), CompressionMode.Decompress))
                {
                    CopyStreamTo(decompressor, pages);
                }

                // The stream is rewound so the PageSet constructor reads the decompressed bytes
                // from the start.
                SeekStream(pages, 0, SeekOrigin.Begin);
                session.Hero = new PageSet(pages);
            }
        }
        return session;
    }

    private const byte HeaderMarker = 17;
    private const byte DataMarker = 17;

    internal static FileStream OpenWriteStream(string path) => File.OpenWrite(path);
    internal static void SetStreamLength(Stream stream, long length) => stream.SetLength(length);
    internal static void DisposeResource(IDisposable resource) => resource.Dispose();
    internal static MemoryStream CreateMemoryStream() => new MemoryStream();
    internal static BinaryWriter CreateBinaryWriter(Stream stream) => new BinaryWriter(stream);
    internal static CultureInfo GetInvariantCulture() => CultureInfo.InvariantCulture;
    internal static byte ConvertToByte(object value, IFormatProvider provider) => Convert.ToByte(value, provider);
    internal static void WriteByte(BinaryWriter writer, byte value) => writer.Write(value);
    internal static void WriteString(BinaryWriter writer, string value) => writer.Write(value);
    internal static void WriteInt(BinaryWriter writer, int value) => writer.Write(value);
    internal static void WriteBool(BinaryWriter writer, bool value) => writer.Write(value);
    internal static void WriteDecimal(BinaryWriter writer, decimal value) => writer.Write(value);
    internal static Stream GetWriterStream(BinaryWriter writer) => writer.BaseStream;
    internal static byte[] ToByteArray(MemoryStream stream) => stream.ToArray();
    /// <summary>
    /// Throws OverflowException for any value outside 0–255.
    /// </summary>
    internal static byte IntToByte(int value) => Convert.ToByte(value);
    internal static void WriteByteArray(BinaryWriter writer, byte[] value) => writer.Write(value);
    internal static void WriteLong(BinaryWriter writer, long value) => writer.Write(value);
    internal static void WriteByteRange(BinaryWriter writer, byte[] buffer, int offset, int count) => writer.Write(buffer, offset, count);

    internal static DeflateStream CreateCompressor(Stream stream, CompressionMode mode, bool leaveOpen) =>
        new DeflateStream(stream, mode, leaveOpen);

    /// <summary>
    /// Returns the new position; Save uses it only to move to offset 18 for hashing and to offset 2
    /// for writing the hash.
    /// </summary>
    internal static long SeekWriter(BinaryWriter writer, int offset, SeekOrigin origin) => writer.Seek(offset, origin);
    internal static MD5 CreateMd5() => MD5.Create();
    internal static byte[] ComputeHashOf(HashAlgorithm algorithm, Stream stream) => algorithm.ComputeHash(stream);
    internal static void SetStreamPosition(Stream stream, long position) => stream.Position = position;
    internal static void CopyStreamTo(Stream source, Stream destination) => source.CopyTo(destination);

    internal static FileStream OpenFileStream(string path, FileMode mode, FileAccess access, FileShare share) =>
        new FileStream(path, mode, access, share);

    internal static BinaryReader CreateBinaryReader(Stream stream) => new BinaryReader(stream);
    internal static Stream GetReaderStream(BinaryReader reader) => reader.BaseStream;
    internal static long SeekStream(Stream stream, long offset, SeekOrigin origin) => stream.Seek(offset, origin);

    /// <summary>
    /// Returns how many bytes were read, which BinaryReader.Read allows to be fewer than count.
    /// </summary>
    internal static int ReadBlock(BinaryReader reader, byte[] buffer, int offset, int count) =>
        reader.Read(buffer, offset, count);

    internal static Exception CreateError() => new Exception();
    internal static byte ReadByte(BinaryReader reader) => reader.ReadByte();
    internal static string ReadText(BinaryReader reader) => reader.ReadString();
    internal static long ReadLong(BinaryReader reader) => reader.ReadInt64();
    internal static int ReadInt(BinaryReader reader) => reader.ReadInt32();
    /// <summary>
    /// Returns fewer than count bytes if the stream ends early, rather than throwing.
    /// </summary>
    internal static byte[] ReadByteArray(BinaryReader reader, int count) => reader.ReadBytes(count);
    internal static MemoryStream CreateMemoryStreamFrom(byte[] buffer) => new MemoryStream(buffer);
    internal static bool ReadBool(BinaryReader reader) => reader.ReadBoolean();
    internal static decimal ReadDecimal(BinaryReader reader) => reader.ReadDecimal();
    internal static DeflateStream CreateDecompressor(Stream stream, CompressionMode mode) => new DeflateStream(stream, mode);
}
