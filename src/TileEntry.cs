using System;
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;

/// <summary>
/// One player of a game session (GameSession.cells): its runner type, names and counters.
/// </summary>
internal class TileEntry
{
    /// <summary>
    /// Name and label start as the user name of the machine until they are set.
    /// </summary>
    public TileEntry()
    {
        Label = Name = Environment.UserName;
    }

    public TileTypes TileType { get; set; }

    public string Name { get; set; }

    public string Label { get; set; }

    /// <summary>
    /// The score banked from finished levels; Collected holds the gold of the level in play.
    /// </summary>
    public int Count { get; set; }

    public int Collected { get; set; }

    public int Lives { get; set; } = 5;

    public int StartLives { get; set; }

    /// <summary>
    /// -1 until a network actor number is assigned.
    /// </summary>
    public int InstanceId { get; set; } = -1;

    /// <summary>
    /// Whether this machine plays the entry; online, only the local player's entry.
    /// </summary>
    public bool IsLocal { get; set; } = true;

    public Color GetColor()
    {
        return GetColor(TileType);
    }

    /// <summary>
    /// Each runner's own colour; other types get the highlight colour.
    /// </summary>
    public static Color GetColor(TileTypes type)
    {
        switch (type)
        {
            case TileTypes.WesReckless:
                return new Color(79, 107, 235);
            case TileTypes.JakePeril:
                return Color.White;
            case TileTypes.JanePeril:
                return new Color(234, 88, 229);
            case TileTypes.Bungler:
                return new Color(191, 0, 0);
            case TileTypes.Digmo:
                return new Color(31, 199, 31);
            default:
                return GridHelpers.HighlightColor;
        }
    }
}
