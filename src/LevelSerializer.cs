/*
 * Saves and loads a level as one binary file. The header holds two fixed bytes, a 16-byte MD5
 * slot, a version, the assembly version string, a timestamp, an XOR key and the body length. After
 * it come the XOR-scrambled level body and a Deflate-compressed player record. WriteLevel fills
 * the hash slot last, once all later bytes exist. ReadLevel checks that hash first, then reads the
 * fields back in the same order.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using LodeRunner.Tiles;

internal static class LevelSerializer
{
    /// <summary>
    /// Writer and reader both use 17, and ReadLevel accepts only an exact match.
    /// </summary>
    const byte WrittenVersion = 17;
    const byte SupportedVersion = 17;
    /// <summary>
    /// The hash sits after the two leading bytes (1 + 1 = 2) and covers everything from 2 + 16 = 18
    /// onward.
    /// </summary>
    const int HashOffset = 2;
    const int HashedDataOffset = 18;

    public static void SaveLevel(string path, LevelState level)
    {
        using (var stream = File.OpenWrite(path))
        {
            // OpenWrite does not truncate, so without this a shorter save would leave old trailing
            // bytes, which would then enter the hash and the decompressed record.
            stream.SetLength(0L);
            WriteLevel(stream, level);
        }
    }

    public static void WriteLevel(Stream stream, LevelState level)
    {
        // The same string is written into the header below, and ReadLevel restores DefaultName
        // from there.
        level.DefaultName = SettingsManager.AssemblyVersion;

        int key;
        byte[] data;
        using (var body = new BinaryWriter(new MemoryStream()))
        {
            body.Write(Convert.ToByte(level.CurrentPhase, CultureInfo.InvariantCulture));
            body.Write(level.Title);
            body.Write(level.Multiplier);
            body.Write(level.Step);
            body.Write(level.HasKey);
            body.Write(level.IsHeroAlive);
            body.Write(level.QuirksMode);
            body.Write(level.IsRunning);
            body.Write(level.IsLevelComplete);
            body.Write(level.LevelIndex);
            body.Write(level.Speed);
            body.Write(level.Score);
            body.Write(level.Tiles.Count);
            foreach (var tile in level.Tiles)
            {
                body.Write(Convert.ToByte(tile.Type, CultureInfo.InvariantCulture));
                body.Write(tile.Label);
                body.Write(tile.Name);
                body.Write(tile.Column);
                body.Write(tile.FrameDelay);
            }
            data = (body.BaseStream as MemoryStream).ToArray();
            // The returned key is stored in the header so ReadLevel can pass it back to
            // XorBufferWithFile on the same bytes.
            key = GridHelper.XorBufferWithFile(ref data, -1);
        }

        using (var writer = new BinaryWriter(new MemoryStream()))
        {
            writer.Write(Convert.ToByte(101));
            writer.Write(Convert.ToByte(0));
            // This is a zero placeholder for the 16-byte MD5, overwritten once the rest of the
            // stream is written.
            writer.Write(new byte[16]);
            writer.Write(WrittenVersion);
            writer.Write(SettingsManager.AssemblyVersion);
            writer.Write((DateTime.UtcNow).ToBinary());
            writer.Write(key);
            writer.Write(data.Length);
            writer.Write(data, 0, data.Length);
            // leaveOpen keeps the memory stream usable for hashing. Disposing the Deflate stream
            // flushes the compressed record into it.
            using (var deflate = new DeflateStream(writer.BaseStream, CompressionMode.Compress, true))
            {
                level.Player.WriteTo(deflate);
            }
            // ComputeHash reads from the current position to the end, so the hash covers the
            // version byte through the compressed record.
            writer.Seek(HashedDataOffset, SeekOrigin.Begin);
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(writer.BaseStream);
                writer.Seek(HashOffset, SeekOrigin.Begin);
                writer.Write(hash, 0, hash.Length);
            }
            // Rewinds the stream, since CopyTo copies only from the current position.
            writer.BaseStream.Position = 0;
            writer.BaseStream.CopyTo(stream);
        }
    }

    public static LevelState LoadLevel(string path)
    {
        // The BinaryReader inside ReadLevel disposes this file stream.
        LevelState level = ReadLevel(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read));
        level.Author = path;

        return level;
    }

    public static LevelState ReadLevel(Stream stream)
    {
        LevelState level = new LevelState();
        using (var reader = new BinaryReader(stream))
        {
            reader.BaseStream.Seek(HashOffset, SeekOrigin.Begin);
            byte[] storedHash = new byte[16];
            reader.Read(storedHash, 0, storedHash.Length);
            using (var md5 = MD5.Create())
            {
                // Reading the 16 stored bytes from offset 2 leaves the position at 18, so this
                // hashes the same span WriteLevel hashed.
                var computedHash = md5.ComputeHash(reader.BaseStream);
                if (!storedHash.SequenceEqual(computedHash))
                {
                    throw new Exception();
                }
            }
            reader.BaseStream.Seek(HashedDataOffset, SeekOrigin.Begin);
            var version = reader.ReadByte();
            // Both newer and older files are rejected.
            if (version < SupportedVersion || version > SupportedVersion)
            {
                throw new Exception();
            }
            level.DefaultName = reader.ReadString();
            // The timestamp is read only to move past its 8 bytes.
            DateTime.FromBinary(reader.ReadInt64());
            var key = reader.ReadInt32();
            var length = reader.ReadInt32();
            var data = reader.ReadBytes(length);
            GridHelper.XorBufferWithFile(ref data, key);

            using (var body = new BinaryReader(new MemoryStream(data)))
            {
                // The fields are read in exactly the order WriteLevel wrote them, so a change on
                // one side must be made on the other.
                level.CurrentPhase = (GameMode)body.ReadByte();
                level.Title = body.ReadString();
                // IsTimed is not stored in the file and is always set to true on load.
                level.IsTimed = true;
                level.Multiplier = body.ReadInt32();
                level.Step = body.ReadInt32();
                level.HasKey = body.ReadBoolean();
                level.IsHeroAlive = body.ReadBoolean();
                level.QuirksMode = body.ReadBoolean();
                level.IsRunning = body.ReadBoolean();
                level.IsLevelComplete = body.ReadBoolean();
                level.LevelIndex = body.ReadInt32();
                level.Speed = body.ReadDecimal();
                level.Score = body.ReadInt32();
                int tileCount = body.ReadInt32();
                for (int i = 0; i < tileCount; ++i)
                {
                    level.Tiles.Add(new TileDefinition
                    {
                        Type = (TileTypes)body.ReadByte(),
                        Label = body.ReadString(),
                        Name = body.ReadString(),
                        Column = body.ReadInt32(),
                        FrameDelay = body.ReadInt32()
                    });
                }
            }

            using (var record = new MemoryStream())
            {
                // Decompresses everything after the body. Disposing this stream also closes the
                // underlying file stream.
                using (var deflate = new DeflateStream(reader.BaseStream, CompressionMode.Decompress))
                {
                    deflate.CopyTo(record);
                }
                // Rewinds so RecordFile reads the record from its start.
                record.Seek(0, SeekOrigin.Begin);
                level.Player = new RecordFile(record);
            }
        }
        return level;
    }
}
