/// <summary>
/// The format chunk of a streamed MS-ADPCM wave: the common fields, the samples per block, and the
/// prediction coefficient pairs.
/// </summary>
internal struct StreamHeader
{
    public WaveFormat Format;
    public ushort SamplesPerBlock;
    public ushort CoefficientCount;
    public CoefficientPair[] Coefficients;
}

/// <summary>
/// Format tag, channels, sample rate, bytes per second, block size, bits per sample, extra size.
/// </summary>
internal struct WaveFormat
{
    public ushort FormatTag;
    public ushort Channels;
    public uint SampleRate;
    public uint AverageBytesPerSecond;
    public ushort BlockAlign;
    public ushort BitsPerSample;
    public ushort ExtraSize;
}

/// <summary>
/// One pair of prediction coefficients, 256 meaning 1.0.
/// </summary>
internal struct CoefficientPair
{
    public short First;
    public short Second;
}
