/// <summary>
/// The format chunk of a streamed MS-ADPCM wave: the common fields, the samples per block, and the
/// prediction coefficient pairs.
/// </summary>
internal struct StreamHeader
{
    public _YJ _Yo;
    public ushort _yK;
    public ushort _LD;
    public _aO[] _FO;
}

/// <summary>
/// Format tag, channels, sample rate, bytes per second, block size, bits per sample, extra size.
/// </summary>
internal struct _YJ
{
    public ushort _tX;
    public ushort _kY;
    public uint _WO;
    public uint _PP;
    public ushort _mj;
    public ushort _GJ;
    public ushort _ak;
}

/// <summary>
/// One pair of prediction coefficients, 256 meaning 1.0.
/// </summary>
internal struct _aO
{
    public short _pC;
    public short _no;
}
