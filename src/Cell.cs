using LodeRunner.Tiles;

/// <summary>
/// A start record of the level: a player (4 bytes: Variant, Attribute, X, Y) or a bungler (6 bytes:
/// Attribute, Variant, Parameter, Value, X, Y). Value is the bungler's entry-door index.
/// </summary>
public struct Cell
{
    public byte Variant;

    public byte Attribute;

    public byte Parameter;

    public byte Value;

    public byte X;

    public byte Y;

    public TileTypes TileType;
}
