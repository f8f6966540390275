/*
 * Enumerates a cell's flags and tile types, and the cells inside an ellipse or diamond around a
 * point. FlagsAt and TilesAt read one cell's layers and actor; the static queries scan a square of
 * offsets and filter by shape and IsOutsideGrid.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;

internal partial class TileMap
{

    #region enumerables

    public IEnumerable<TileFlag> FlagsAt(int gridX, int gridY)
    {
        // Layer 3 supplies flags 0 to 7 and layer 4 flags 8 to 15, lowest bit first, so a layer-3
        // byte of 5 yields flags 0 and 2.
        BitArray bits = new BitArray(new byte[] { (byte)TileAt(3, gridX, gridY), (byte)TileAt(4, gridX, gridY) });
        for (int i = 0; i < bits.Length; i++)
            if (bits[i])
                yield return (TileFlag)i;
    }

    public IEnumerable<TileTypes> TilesAt(int gridX, int gridY)
    {
        TileTypes t;
        // Zero-valued types are skipped, so up to three entries come back.
        if ((t = GetTileAt(gridX, gridY)) > 0)
            yield return t;
        if ((t = ReadTileType(gridX, gridY)) > 0)
            yield return t;
        TileInfo2 info;
        if (TryGetActorAt(gridX, gridY, out info))
            yield return info._D2;
    }

    /// <param name="center">center point</param>
    /// <param name="width">horizontal radius</param>
    /// <param name="height">vertical radius</param>
    /// <returns>all coordinates on the map within the ellipse around the center</returns>
    public static IEnumerable<Point> PlayerVisibleArea(Point center, int width, int height)
    {
        int rx = width;
        int ry = height;

        for (int y = -ry; y <= ry; y++)
            for (int x = -rx; x <= rx; x++)
            {
                // This is x²/rx² + y²/ry² <= 1 scaled by rx²ry²; for rx=2, ry=1, (2,0) gives 4 <=
                // 4 and is kept, while (1,1) gives 5 and is dropped.
                if (x * ry * x * ry + y * rx * y * rx > rx * ry * rx * ry)
                    continue;
                Point p = new Point(center.X + x, center.Y + y);
                if (IsOutsideGrid(p.X, p.Y))
                    yield return p;
            }
    }

    public static IEnumerable<Point> NeighbourTiles(Point center, int maxDistance)
    {
        for (int distX = maxDistance; distX >= -maxDistance; distX--)
            for (int distY = maxDistance; distY >= -maxDistance; distY--)
            {
                Point p = new Point(center.X - distX, center.Y - distY);
                // The Manhattan distance must be at most maxDistance, so maxDistance 1 gives the
                // center and four orthogonal cells.
                if (Math.Abs(p.X - center.X) + Math.Abs(p.Y - center.Y) < maxDistance + 1 && IsOutsideGrid(p.X, p.Y))
                    yield return p;
            }
    }

    #endregion
}
