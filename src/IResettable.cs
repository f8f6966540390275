/// <summary>
/// A running game: its connection mode, its pause state and a checksum of its board.
/// </summary>
internal interface IResettable
{
    ConnectionState NetworkMode { get; }

    bool Paused { get; set; }

    uint ComputeChecksum();
}
