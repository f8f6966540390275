using System;
using LodeRunner.Tiles;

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

    public int Count { get; set; }

    public int Lives { get; set; } = 5;

    public int StartLives { get; set; }

    /// <summary>
    /// -1 until a network actor number is assigned.
    /// </summary>
    public int InstanceId { get; set; } = -1;
}
