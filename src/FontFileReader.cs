/*
 * Walks the block's chunks in order after two header checks, keeping a StreamHeader that the
 * format chunk fills and validates. Unknown chunks are skipped by their declared size, and
 * reaching the block's end first fails the load. The data chunk ends the scan: the result is a new
 * player over a separately opened file stream, while the bundle's own reader stays where the data
 * body begins.
 */
using System.IO;
using System.Text;
using Microsoft.Xna.Framework.Content;

/// <summary>
/// Reads a wave-style container: checks the file signature and the four-byte form tag, reads the
/// format chunk, then returns a player that streams from the data chunk's own file position.
/// </summary>
internal class FontFileReader : ContentReaderBase {
    public override string TypeTag {
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get {
            return "Dialog";
        }
    }

    public override bool IsOptional => false;

    public FontFileReader(AssetLoader @as) : base(@as) { }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    protected override object ReadCore(ReadContext spot) {
        StreamHeader result;
        Stream oldstream;
        int tmp;

        // The signature read first is compared against an unreadable module string, read at that
        // string's length; any other bytes abort the load.
        if (NotEquals(DecodeString(AsciiEncoding(), ReadBytes(Reader, Module.r<string>(-586535994).Length)), Module.r<string>(-586535994)))
            throw CreateLoadException(Concat("Failed to load dialog file. name: ", Header.Flag.ToString()));

        // Skips a four-byte value after the signature without checking it.
        ReadInt32(Reader);

        if (NotEquals(DecodeString(AsciiEncoding(), ReadBytes(Reader, 4)), "WAVE"))
            throw CreateLoadException(Concat("Failed to load dialog file. name: ", Header.Flag.ToString()));

        result = default(StreamHeader);

        // Each pass reads an eight-byte chunk header: a four-character ASCII id and a 32-bit body
        // size.
        while (true) {
            if (IsAtBlockEnd())
                throw CreateLoadException(Concat("Failed to load dialog file. name: ", Header.Flag.ToString()));

            string chunkId = DecodeString(AsciiEncoding(), ReadBytes(Reader, 4));
            int chunkSize = ReadInt32(Reader);

            // A data chunk met before any format chunk returns a StreamHeader still at its default
            // values, with no format check.
            if (AreEqual(chunkId, "fmt ")) {
                result.Format = new WaveFormat {
                    FormatTag = ReadUInt16(Reader),
                    Channels = ReadUInt16(Reader),
                    SampleRate = ReadUInt32(Reader),
                    AverageBytesPerSecond = ReadUInt32(Reader),
                    BlockAlign = ReadUInt16(Reader),
                    BitsPerSample = ReadUInt16(Reader),
                    ExtraSize = ReadUInt16(Reader)
                };
                // The body is parsed field by field and chunkSize isn't used here, so the next
                // header is read right after the last coefficient; with seven coefficients that is
                // 18 + 4 + 28 = 50 bytes.
                result.SamplesPerBlock = ReadUInt16(Reader);
                result.CoefficientCount = ReadUInt16(Reader);
                // Always seven slots, so more than seven entries in CoefficientCount makes the loop below throw
                // IndexOutOfRangeException.
                result.Coefficients = new CoefficientPair[7];

                for (tmp = 0; tmp < result.CoefficientCount; tmp++) {
                    result.Coefficients[tmp].First = ReadInt16(Reader);
                    result.Coefficients[tmp].Second = ReadInt16(Reader);
                }

                // Only FormatTag == 2 and BitsPerSample == 4 are accepted; other values fail the load.
                if (result.Format.FormatTag != 2)
                    throw CreateLoadException(Concat("Failed to load dialog file. name: ", Header.Flag.ToString()));
                if (result.Format.BitsPerSample != 4)
                    throw CreateLoadException(Concat("Failed to load dialog file. name: ", Header.Flag.ToString()));
            } else if (AreEqual(chunkId, "data")) {
                // Opens Header.Note again with shared read access and moves the new stream to the
                // bundle stream's current position, the first byte of the data body; chunkSize is
                // passed as the data length and the stream isn't closed here.
                oldstream = OpenFileStream(Header.Note, FileMode.Open, FileAccess.Read, FileShare.Read);
                SeekStream5(oldstream, GetPosition2(GetBaseStream(Reader)), SeekOrigin.Begin);
                return new StreamingSoundPlayer(result, oldstream, chunkSize);
            } else {
                // Skips an unrecognized chunk's body relative to the current position.
                SeekStream5(GetBaseStream(Reader), chunkSize, SeekOrigin.Current);
            }
        }
    }

    /// <summary>
    /// The helpers below each forward one call to the framework method they wrap.
    /// </summary>
    internal static Encoding AsciiEncoding() => Encoding.ASCII;

    internal static byte[] ReadBytes(BinaryReader stream, int count) => stream.ReadBytes(count);

    internal static string DecodeString(Encoding encoding, byte[] bytes) => encoding.GetString(bytes);

    internal static bool NotEquals(string value, string other) => value != other;

    internal static string Concat(string value, string other) => value + other;

    internal static ContentLoadException CreateLoadException(string message) => new ContentLoadException(message);

    internal static int ReadInt32(BinaryReader stream) => stream.ReadInt32();

    internal static bool AreEqual(string value, string check) => value == check;

    internal static ushort ReadUInt16(BinaryReader stream) => stream.ReadUInt16();

    internal static uint ReadUInt32(BinaryReader stream) => stream.ReadUInt32();

    internal static short ReadInt16(BinaryReader stream) => stream.ReadInt16();
    internal static FileStream OpenFileStream(string path, FileMode mode, FileAccess access, FileShare share) => File.Open(path, mode, access, share);

    internal static Stream GetBaseStream(BinaryReader binaryReader) => binaryReader.BaseStream;

    internal static long GetPosition2(Stream stream) => stream.Position;
    internal static long SeekStream5(Stream source, long offset, SeekOrigin origin) => source.Seek(offset, origin);
}
