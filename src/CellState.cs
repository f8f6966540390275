/*
 * Holds a cell's initial and active tile, its coordinates, a tile record and a distances array.
 */
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;

internal class CellState
{
    public TileTypes InitialTile;

    public TileTypes ActiveTile;

    public Point Location
    {
        get
        {
            return new Point(X, Y);
        }
        set
        {
            X = value.X;
            Y = value.Y;
            // Record keeps byte copies of X and Y, so coordinates above 255 keep only their low
            // eight bits.
            Record._Ln = (byte)X;
            Record._se = (byte)Y;
        }
    }

    public TileInfo2 Record;

    public int X;

    public int Y;

    public int[] Distances;
}
