using LodeRunner.Tiles;
using Microsoft.Xna.Framework;

/// <summary>
/// The editor's undo snapshot of one cell (Level.BuildCell / Level.ApplyCell): layers 1 to 14 in
/// Values (index = layer), the actor record standing there, and the terrain and item types.
/// </summary>
internal class ActorState
{
    public TileTypes PrimaryTile;

    public TileTypes SecondaryTile;

    /// <summary>
    /// A field, because the Position setter edits its members in place.
    /// </summary>
    public Cell Packed;

    public int[] Values;

    private int x;

    private int y;

    /// <summary>
    /// The setter also moves the actor record to the cell.
    /// </summary>
    public Point Position
    {
        get
        {
            return new Point(x, y);
        }
        set
        {
            x = value.X;
            y = value.Y;
            Packed.X = (byte)x;
            Packed.Y = (byte)y;
        }
    }
}
