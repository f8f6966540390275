/// <summary>
/// Wraps single framework calls for opening a file, building a BinaryReader over a stream, seeking,
/// reading bytes and integers, filling arrays from field data, creating exceptions and disposing.
/// Each method passes its arguments to one call and returns that call's result, and no state is
/// shared between them.
/// </summary>
internal static class BinaryReaderHelpers {
    internal static System.IO.FileStream OpenReadStream(string path)
    {
        return System.IO.File.OpenRead(path);
    }
    internal static System.IO.BinaryReader CreateBinaryReader(System.IO.Stream stream)
    {
        return new System.IO.BinaryReader(stream);
    }
    internal static void FillArrayFromHandle(System.Array array,  System.RuntimeFieldHandle fieldHandle)
    {
        System.Runtime.CompilerServices.RuntimeHelpers.InitializeArray(array, fieldHandle);
    }
    internal static byte[] ReadByteArray(System.IO.BinaryReader reader,  int count)
    {
        // Near the end of the stream this returns fewer than count bytes instead of throwing.
        return reader.ReadBytes(count);
    }
    internal static System.Exception CreateException(string message)
    {
        return new System.Exception(message);
    }
    internal static System.IO.Stream GetBaseStream(System.IO.BinaryReader reader)
    {
        return reader.BaseStream;
    }
    internal static long SeekStream(System.IO.Stream stream,  long offset,  System.IO.SeekOrigin origin)
    {
        return stream.Seek(offset, origin);
    }
    internal static byte ReadSingleByte(System.IO.BinaryReader reader)
    {
        return reader.ReadByte();
    }
    /// <summary>
    /// Any nonzero byte gives true, so 2 yields true and only 0 yields false.
    /// </summary>
    internal static bool ToBool(byte value)
    {
        return System.Convert.ToBoolean(value);
    }
    internal static int ReadInt(System.IO.BinaryReader reader)
    {
        // Reads four bytes little-endian, so bytes 01 00 00 00 give 1.
        return reader.ReadInt32();
    }
    internal static short ReadShort(System.IO.BinaryReader reader)
    {
        return reader.ReadInt16();
    }
    internal static void DisposeResource(System.IDisposable resource)
    {
        resource.Dispose();
    }
}
