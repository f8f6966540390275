/// <summary>
/// Per-cell flags. The value is a bit index into the 16-bit set that layers 3 (bits 0-7) and 4
/// (bits 8-15) hold (Level.SetCells, Level.EnumerateCells).
/// </summary>
public enum TileFlag
{
    BlastedOrPhazed,
    BuriedBungler,
    DontDraw,
    ExitPortal,
    FadeIn,
    FadeOut,
    RegenUsedPreviously,
    Rubble,
    Solid,
    Squish,
    TeleportBusy,
    ToolPeek
}
