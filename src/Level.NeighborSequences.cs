using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;

/// <summary>
/// Level's nested helpers and sequences that its other pieces use (UpdateItem, PointsIterator,
/// EnumerateCells, EnumerateAdjacent, EnumerateMoves, EnumerateRange, EnumerateNeighbors). Each
/// sequence starts over on every GetEnumerator call.
/// </summary>
internal partial class Level : IDisposable
{
    private sealed class KeyMatchHelper
    {
        public Cell Target;

        internal bool MatchesKey(Cell cell)
        {
            return cell.TileType == Target.TileType;
        }
    }

    /// <summary>
    /// The score filter of PointsIterator: Depth -1 matches every cell.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct Frame
    {
        public int Depth;

        public Level Owner;
    }

    /// <summary>
    /// The flags set on one cell, lowest bit first.
    /// </summary>
    private sealed class CellEnumerator : IEnumerable<TileFlag>
    {
        public Level Grid;

        public int OriginX;

        public int OriginY;

        public CellEnumerator(int initialState)
        {
        }

        public IEnumerator<TileFlag> GetEnumerator()
        {
            BitArray bits = CreateBitArray(new byte[] { (byte)Grid.GetTile(3, OriginX, OriginY), (byte)Grid.GetTile(4, OriginX, OriginY) });
            for (int i = 0; i < bits.Length; i++)
            {
                if (bits[i])
                {
                    yield return (TileFlag)i;
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// The cells linked to a transporter: a sending transporter yields its exit, a receiver every
    /// sending transporter on the grid whose channel (layer 7) and exit (layers 5 and 6) lead to it.
    /// </summary>
    private sealed class CellPointEnumerator : IEnumerable<Point>
    {
        public Level Grid;

        public int OriginX;

        public int OriginY;

        public CellPointEnumerator(int initialState)
        {
        }

        public IEnumerator<Point> GetEnumerator()
        {
            TileTypes origin = Grid.GetTileType(OriginX, OriginY);
            if (!TileRules.IsSwitchTile(origin))
            {
                yield break;
            }
            if (origin != TileTypes.TransporterReceiver)
            {
                Point exit = Grid.FindTransporterExit(OriginX, OriginY);
                if (exit != Point.Zero)
                {
                    yield return exit;
                }
                yield break;
            }
            for (int x = 1; x <= GridHelpers.Columns; x++)
            {
                for (int y = 1; y <= GridHelpers.Rows; y++)
                {
                    TileTypes type = Grid.GetTileType(x, y);
                    if (TileRules.IsSwitchTile(type) && type != TileTypes.TransporterReceiver
                        && Grid.GetTile(7, x, y) == Grid.GetTile(7, OriginX, OriginY)
                        && Grid.GetTile(5, x, y) == OriginX && Grid.GetTile(6, x, y) == OriginY)
                    {
                        yield return new Point(x, y);
                    }
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// The cells within two steps of Anchor. For a bomb, a cell two steps away behind a Solid cell
    /// is left out, so solid blocks stop the blast.
    /// </summary>
    private sealed class EdgeNeighbours : IEnumerable<Point>
    {
        public Level Grid;

        public Point Anchor;

        public TileTypes Kind;

        public EdgeNeighbours(int initialState)
        {
        }

        public IEnumerator<Point> GetEnumerator()
        {
            foreach (Point point in EnumerateRange(Anchor, 2))
            {
                if (TileRules.IsBomb(Kind)
                    && ((point.X == Anchor.X - 2 && Grid.GetTileTypeAt(point.X + 1, point.Y) == TileTypes.Solid)
                    || (point.X == Anchor.X + 2 && Grid.GetTileTypeAt(point.X - 1, point.Y) == TileTypes.Solid)
                    || (point.Y == Anchor.Y - 2 && Grid.GetTileTypeAt(point.X, point.Y + 1) == TileTypes.Solid)
                    || (point.Y == Anchor.Y + 2 && Grid.GetTileTypeAt(point.X, point.Y - 1) == TileTypes.Solid)))
                {
                    continue;
                }
                yield return point;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// The grid cells inside the ellipse with radii RadiusX and RadiusY around anchor, row by row.
    /// </summary>
    private sealed class EllipsePoints : IEnumerable<Point>
    {
        public Point anchor;

        public int RadiusX;

        public int RadiusY;

        public EllipsePoints(int initialState)
        {
        }

        public IEnumerator<Point> GetEnumerator()
        {
            for (int y = -RadiusY; y <= RadiusY; y++)
            {
                for (int x = -RadiusX; x <= RadiusX; x++)
                {
                    // x²/rx² + y²/ry² <= 1, multiplied through by rx²·ry².
                    if (x * RadiusY * x * RadiusY + y * RadiusX * y * RadiusX > RadiusX * RadiusY * RadiusX * RadiusY)
                    {
                        continue;
                    }
                    Point point = new Point(anchor.X + x, anchor.Y + y);
                    if (!IsOutOfBounds2(point.X, point.Y))
                    {
                        yield return point;
                    }
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// The grid cells at most Radius steps (|dx| + |dy|) from anchor; radius 1 gives the anchor and
    /// its four edge neighbours.
    /// </summary>
    private sealed class DiamondPoints : IEnumerable<Point>
    {
        public Point anchor;

        public int Radius;

        public DiamondPoints(int initialState)
        {
        }

        public IEnumerator<Point> GetEnumerator()
        {
            for (int dx = Radius; dx >= -Radius; dx--)
            {
                for (int dy = Radius; dy >= -Radius; dy--)
                {
                    Point point = new Point(anchor.X - dx, anchor.Y - dy);
                    if (Math.Abs(dx) + Math.Abs(dy) <= Radius && !IsOutOfBounds2(point.X, point.Y))
                    {
                        yield return point;
                    }
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// The tile types of the left, right, upper and lower neighbours, each cell's types in turn.
    /// </summary>
    private sealed partial class NeighborTileEnumerator
    {
        bool IEnumerator.MoveNext()
        {
            while (true)
            {
                if (tileEnumerator != null && tileEnumerator.MoveNext())
                {
                    current = tileEnumerator.Current;
                    return true;
                }
                tileEnumerator?.Dispose();
                tileEnumerator = null;
                if (state < 0 || state >= 4)
                {
                    state = -1;
                    return false;
                }
                int dx = state == 0 ? -1 : state == 1 ? 1 : 0;
                int dy = state == 2 ? -1 : state == 3 ? 1 : 0;
                state++;
                tileEnumerator = Grid[CursorX + dx, CursorY + dy].GetEnumerator();
            }
        }

        TileTypes IEnumerator<TileTypes>.Current
        {
            get { return current; }
        }

        object IEnumerator.Current
        {
            get { return current; }
        }

        void IEnumerator.Reset()
        {
            throw new NotSupportedException();
        }

        void IDisposable.Dispose()
        {
            tileEnumerator?.Dispose();
            tileEnumerator = null;
            state = -1;
        }

        IEnumerator<TileTypes> IEnumerable<TileTypes>.GetEnumerator()
        {
            NeighborTileEnumerator result;
            if (state == -2 && threadId == GetThreadId(GetCurrentThread()))
            {
                state = 0;
                result = this;
            }
            else
            {
                result = new NeighborTileEnumerator(0) { Grid = Grid };
            }
            result.CursorX = OriginX;
            result.CursorY = OriginY;
            return result;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<TileTypes>)this).GetEnumerator();
        }

        internal static Thread GetCurrentThread()
        {
            return Thread.CurrentThread;
        }

        internal static int GetThreadId(Thread thread)
        {
            return thread.ManagedThreadId;
        }
    }
}
