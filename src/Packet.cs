/*
 * Holds a packet with a six-byte header and an optional payload, and converts it to and from bytes
 * through thin static wrappers around MemoryStream, BinaryReader and BinaryWriter. ToBytes writes
 * Id, Channel, Sequence and Priority in that order, then Data. ReadFrom reads them back in the
 * same order, so the two must change together. Timestamp and Tag live only in memory and are not
 * part of the byte form.
 */
using System.IO;

internal class Packet
{
    private ushort _id;
    private int _sequence;
    private byte[] _data;
    private byte _priority;
    private uint _timestamp;
    private byte _tag;
    /// <summary>
    /// Starts at 0xFF, so IsEmpty is true for a new packet until a channel is assigned or read.
    /// </summary>
    private byte _channel = 0xFF;

    public Packet()
    {
    }

    public Packet(byte[] data)
    {
        ReadFrom(data);
    }

    public byte[] ToBytes()
    {
        // The header is 2 bytes for Id, 1 for Channel, 2 for Sequence and 1 for Priority, so a
        // 10-byte payload gives a 16-byte array. The stream wraps this array at a fixed size and
        // is publicly visible, which lets GetBuffer return it afterwards.
        byte[] data = new byte[6 + (HasData ? Data.Length : 0)];
        BinaryWriter writer = CreateBinaryWriter(CreateBufferStream(data, 0, data.Length, true, true));

        try
        {
            WriteUInt16(writer, Id);
            WriteByte(writer, Channel);
            // Sequence is cut to 16 bits, so 70000 is written as 4464 and ReadFrom will not
            // recover the original.
            WriteInt16(writer, (short)Sequence);
            WriteByte(writer, Priority);

            if (HasData)
            {
                WriteBytes(writer, Data);
            }

            // GetBuffer hands back the array allocated above, which the writes fill exactly, and
            // it stays valid after the writer and its stream are disposed in finally.
            return ExtractBuffer(GetWriterStream(writer) as MemoryStream);
        }
        finally
        {
            if (writer != null)
            {
                Release(writer);
            }
        }
    }

    public void ReadFrom(byte[] data)
    {
        BinaryReader reader = CreateBinaryReader(CreateMemoryStream(data));
        try
        {
            // Fields are read in the order ToBytes wrote them; input shorter than six bytes makes
            // BinaryReader throw EndOfStreamException.
            Id = ReadUShort(reader);
            Channel = ReadByteValue(reader);
            // The 16-bit value is sign-extended into the int, so bytes FF FF come back as -1.
            Sequence = ReadShort(reader);
            Priority = ReadByteValue(reader);
            // Any bytes after the header become Data; with exactly six bytes, Data keeps whatever
            // value it had before.
            if (GetPosition(GetReaderStream(reader)) != GetLength(GetReaderStream(reader)))
            {
                Data = ReadByteArray(reader, (int)(GetLength(GetReaderStream(reader)) - GetPosition(GetReaderStream(reader))));
            }
        }
        finally
        {
            if (reader != null)
            {
                Release(reader);
            }
        }
    }

    public bool HasData => _data != null;
    public bool IsEmpty => _channel == 255;
    public ushort Id { get => _id; set => _id = value; }
    public byte Channel { get => _channel; set => _channel = value; }
    public int Sequence { get => _sequence; set => _sequence = value; }
    public byte[] Data { get => _data; set => _data = value; }
    public byte Priority { get => _priority; set => _priority = value; }
    public uint Timestamp { get => _timestamp; set => _timestamp = value; }
    public byte Tag { get => _tag; set => _tag = value; }

    internal static MemoryStream CreateBufferStream(byte[] buffer, int offset, int length, bool writable, bool publiclyVisible)
    {
        return new MemoryStream(buffer, offset, length, writable, publiclyVisible);
    }

    internal static BinaryWriter CreateBinaryWriter(Stream stream)
    {
        return new BinaryWriter(stream);
    }

    internal static void WriteUInt16(BinaryWriter writer, ushort value)
    {
        writer.Write(value);
    }

    internal static void WriteByte(BinaryWriter writer, byte value)
    {
        writer.Write(value);
    }

    internal static void WriteInt16(BinaryWriter writer, short value)
    {
        writer.Write(value);
    }

    internal static void WriteBytes(BinaryWriter writer, byte[] value)
    {
        writer.Write(value);
    }

    internal static Stream GetWriterStream(BinaryWriter writer)
    {
        return writer.BaseStream;
    }

    internal static byte[] ExtractBuffer(MemoryStream stream)
    {
        return stream.GetBuffer();
    }

    internal static void Release(System.IDisposable resource)
    {
        resource.Dispose();
    }

    internal static MemoryStream CreateMemoryStream(byte[] data)
    {
        return new MemoryStream(data);
    }

    internal static BinaryReader CreateBinaryReader(Stream stream)
    {
        return new BinaryReader(stream);
    }

    internal static ushort ReadUShort(BinaryReader reader)
    {
        return reader.ReadUInt16();
    }

    internal static byte ReadByteValue(BinaryReader reader)
    {
        return reader.ReadByte();
    }

    internal static short ReadShort(BinaryReader reader)
    {
        return reader.ReadInt16();
    }

    internal static Stream GetReaderStream(BinaryReader reader)
    {
        return reader.BaseStream;
    }

    internal static long GetPosition(Stream stream)
    {
        return stream.Position;
    }

    internal static long GetLength(Stream stream)
    {
        return stream.Length;
    }

    internal static byte[] ReadByteArray(BinaryReader reader, int count)
    {
        return reader.ReadBytes(count);
    }
}
