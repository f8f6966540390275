/*
 * Produces lazy sequences of map cells, each from a hand-written state machine that is both its
 * own IEnumerable and its own IEnumerator. TilePointIterator finds the cells holding a tile type,
 * either from the map's entity list for basic tiles or by scanning the 28 by 16 grid.
 * NeighbourScanEnumerator finds the cells tied to a switch tile. MatchingPointIterator filters the
 * points of EnumerateLine around a center. Public fields hold the parameters, and GetEnumerator
 * copies them into private working fields; it reuses the object only when state is -2 on the
 * creating thread and otherwise returns a fresh copy.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections;
using System.Collections.Generic;
using LodeRunner.Tiles;

internal partial class TileMap : IDisposable
{

    private sealed partial class TilePointIterator : IEnumerable<Point>, IEnumerable, IEnumerator<Point>, IDisposable, IEnumerator
    {
        /// <summary>
        /// Each call resumes from the point recorded in state and returns at the next match,
        /// leaving that match in current.
        /// </summary>
        bool IEnumerator.MoveNext()
        {
            // Every normal return sets this first, so the finally block disposes the iterator only
            // when an exception escapes.
            bool finished = false;
            try
            {
                TileMap map = owner;
                bool resumeAtSpecial = false;
                // Case 0 starts a run, case 1 resumes the entity walk, and cases 2 and 3 resume
                // the grid scan after a match. Any other state, including -1 after the end, yields
                // nothing more.
                switch (state)
                {
                    case 0:
                        state = -1;
                        // MatchesFilter receives this cursor by reference, so its offset and owner
                        // must be set before the first filter call.
                        cursor.Offset = index;
                        cursor.Owner = owner;
                        // Basic tiles are matched against entries in map.Entities rather than grid
                        // cells. State -3 records that the list enumerator is open.
                        if (TileRegistry.IsBasicTile(tileType))
                        {
                            elements = map.Entities.GetEnumerator();
                            state = -3;
                            break;
                        }
                        // Grid coordinates are 1-based: columns run 1 to 28 and rows 1 to 16,
                        // inclusive.
                        column = 1;
                        pointY = 1;
                        break;
                    case 1:
                        state = -3;
                        break;
                    // The editor-only match at this cell was already returned. The flag re-enters
                    // the inner loop at the same cell and goes straight to the special-tile check.
                    case 2:
                        state = -1;
                        resumeAtSpecial = true;
                        break;
                    case 3:
                        state = -1;
                        // The special match at this cell was returned, so the scan moves on to the
                        // next row.
                        pointY++;
                        break;
                    default:
                        finished = true;
                        return false;
                }

                if (state == -3)
                {
                    // An entity is yielded only when its _D2 equals the tile type and
                    // MatchesFilter accepts its _Ln and _se values, which are cast to int for the
                    // point.
                    while (elements.MoveNext())
                    {
                        TileInfo2 entity = elements.Current;
                        if (entity._D2 != tileType || !map.MatchesFilter(entity._Ln, entity._se, ref cursor))
                        {
                            continue;
                        }
                        current = new Point((int)entity._Ln, (int)entity._se);
                        state = 1;
                        finished = true;
                        return true;
                    }
                    // Once the entities are exhausted, this sets state to -1 so that later calls
                    // fall to the default case.
                    ReleaseEnumerator();
                    elements = default(List<TileInfo2>.Enumerator);
                    finished = true;
                    return false;
                }

                // The loop variables are fields, so a resumed call continues in place. For
                // example, a match returned at (3,16) with state 3 bumps pointY to 17, which skips
                // the inner loop, resets pointY to 1 and moves on to column 4.
                for (; column <= 28; column++)
                {
                    for (; pointY <= 16; pointY++)
                    {
                        if (!resumeAtSpecial)
                        {
                            if (!map.MatchesFilter(column, pointY, ref cursor))
                            {
                                continue;
                            }
                            // The editor-only check reads GetTileAt, while the special check below
                            // reads ReadTileType. A type that passes both checks at one cell is
                            // returned twice for that cell.
                            if (TileRegistry.IsEditorOnlyTile(tileType) && map.GetTileAt(column, pointY) == tileType)
                            {
                                current = new Point(column, pointY);
                                state = 2;
                                finished = true;
                                return true;
                            }
                        }
                        // Cleared here so that only the cell being resumed skips the filter and
                        // the editor-only check.
                        resumeAtSpecial = false;
                        if (TileRegistry.IsSpecialTile(tileType) && map.ReadTileType(column, pointY) == tileType)
                        {
                            current = new Point(column, pointY);
                            state = 3;
                            finished = true;
                            return true;
                        }
                    }
                    pointY = 1;
                }
                finished = true;
                return false;
            }
            finally
            {
                // Reached without finished set only when an exception is propagating.
                if (!finished)
                {
                    ((IDisposable)this).Dispose();
                }
            }
        }
        private void ReleaseEnumerator()
        {
            // State becomes -1 before the list enumerator is disposed.
            state = -1;
            elements.Dispose();
        }
        Point IEnumerator<Point>.Current
        {
            [System.Diagnostics.DebuggerHidden]
            get
            {
                return current;
            }
        }
        /// <summary>
        /// Restarting is not supported; call GetEnumerator again for a new pass.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        void IEnumerator.Reset()
        {
            throw NewNotSupportedException();
        }
        object IEnumerator.Current
        {
            [System.Diagnostics.DebuggerHidden]
            get
            {
                return current;
            }
        }
        [System.Diagnostics.DebuggerHidden]
        IEnumerator<Point> IEnumerable<Point>.GetEnumerator()
        {
            TilePointIterator iterator;
            // The object can serve as its own enumerator only once, and only on the thread that
            // created it.
            if (state == -2 && ownerThreadId == GetManagedThreadId())
            {
                state = 0;
                iterator = this;
            }
            else
            {
                // Any other request gets a fresh instance that starts in state 0 and shares the
                // same map.
                iterator = new TilePointIterator(0);
                iterator.owner = owner;
            }
            // Both branches copy the public parameters, so each enumeration starts from them
            // rather than from leftover working values.
            iterator.tileType = sourceTileType;
            iterator.index = baseIndex;
            return iterator;
        }
        [System.Diagnostics.DebuggerHidden]
        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<Point>)this).GetEnumerator();
        }

        internal static int GetManagedThreadId()
        {
            return Environment.CurrentManagedThreadId;
        }

        internal static NotSupportedException NewNotSupportedException()
        {
            return new NotSupportedException();
        }
    }

    /// <summary>
    /// Yields the cells linked to the switch tile at (startX, startY): either one location from
    /// FindTileLocation, or every matching switch cell when the origin is a TransporterReceiver.
    /// </summary>
    private sealed class NeighbourScanEnumerator : IEnumerable<Point>, IEnumerable, IEnumerator<Point>, IDisposable, IEnumerator
    {
        /// <summary>
        /// 0 means ready to start, 1 means resume the scan at the next row, and 2 means the single
        /// location was returned. Other values end the sequence.
        /// </summary>
        private int state;

        private Point current;
        private int ownerThreadId;

        public TileMap owner;

        /// <summary>
        /// The private origin fields are working copies of startX and startY, set by GetEnumerator.
        /// </summary>
        private int originX;
        public int startX;

        private int originY;
        public int startY;

        /// <summary>
        /// The scan position is kept across calls; x runs 1 to 28 and y runs 1 to 16.
        /// </summary>
        private int x;

        private int y;
        [System.Diagnostics.DebuggerHidden]
        public NeighbourScanEnumerator(int initialState)
        {
            state = initialState;
            ownerThreadId = GetManagedThreadId();
        }
        [System.Diagnostics.DebuggerHidden]
        void IDisposable.Dispose()
        {
        }
        bool IEnumerator.MoveNext()
        {
            TileMap map = owner;
            switch (state)
            {
                case 0:
                    {
                        state = -1;
                        TileTypes originType = map.ReadTileType(originX, originY);
                        // A non-switch origin yields an empty sequence.
                        if (!TileRegistry.IsSwitchTile(originType))
                        {
                            return false;
                        }
                        // For a switch that is not a receiver, at most one point is yielded.
                        // Point.Zero from FindTileLocation means no location, which cannot clash
                        // with a real cell because cells start at 1.
                        if (originType != TileTypes.TransporterReceiver)
                        {
                            Point location = map.FindTileLocation(originX, originY);
                            if (location == Point.Zero)
                            {
                                return false;
                            }
                            current = location;
                            // State 2 makes the next call return false.
                            state = 2;
                            return true;
                        }
                        x = 1;
                        y = 1;
                        break;
                    }
                case 1:
                    // Resumes one row below the last match.
                    state = -1;
                    y++;
                    break;
                case 2:
                    state = -1;
                    return false;
                default:
                    return false;
            }

            for (; x <= 28; x++)
            {
                for (; y <= 16; y++)
                {
                    TileTypes tileTypes = map.ReadTileType(x, y);
                    // A cell qualifies when it is a switch but not a receiver, its TileAt value
                    // for index 7 equals the origin's, and its values for indexes 5 and 6 equal
                    // the origin coordinates. For an origin of (4,9), TileAt(5,x,y) must be 4 and
                    // TileAt(6,x,y) must be 9.
                    if (TileRegistry.IsSwitchTile(tileTypes)
                        && tileTypes != TileTypes.TransporterReceiver
                        && map.TileAt(7, x, y) == map.TileAt(7, originX, originY)
                        && map.TileAt(5, x, y) == originX
                        && map.TileAt(6, x, y) == originY)
                    {
                        current = new Point(x, y);
                        state = 1;
                        return true;
                    }
                }
                y = 1;
            }
            return false;
        }
        Point IEnumerator<Point>.Current
        {
            [System.Diagnostics.DebuggerHidden]
            get
            {
                return current;
            }
        }
        [System.Diagnostics.DebuggerHidden]
        void IEnumerator.Reset()
        {
            throw NewNotSupportedException();
        }
        object IEnumerator.Current
        {
            [System.Diagnostics.DebuggerHidden]
            get
            {
                return current;
            }
        }
        [System.Diagnostics.DebuggerHidden]
        System.Collections.Generic.IEnumerator<Point> System.Collections.Generic.IEnumerable<Point>.GetEnumerator()
        {
            NeighbourScanEnumerator enumerator;
            // Uses the same reuse rule as the other iterators, then copies startX and startY into
            // the working origin.
            if (state == -2 && ownerThreadId == GetManagedThreadId())
            {
                state = 0;
                enumerator = this;
            }
            else
            {
                enumerator = new NeighbourScanEnumerator(0);
                enumerator.owner = owner;
            }
            enumerator.originX = startX;
            enumerator.originY = startY;
            return enumerator;
        }
        [System.Diagnostics.DebuggerHidden]
        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<Point>)this).GetEnumerator();
        }

        internal static int GetManagedThreadId()
        {
            return Environment.CurrentManagedThreadId;
        }

        internal static NotSupportedException NewNotSupportedException()
        {
            return new NotSupportedException();
        }
    }

    /// <summary>
    /// Passes through the points of EnumerateLine(center, 2). For bomb tile types, it first drops
    /// edge points whose inward neighbour is Solid.
    /// </summary>
    private sealed class MatchingPointIterator : IEnumerable<Point>, IEnumerable, IEnumerator<Point>, IDisposable, IEnumerator
    {
        private int state;

        private Point current;

        private int ownerThreadId;

        private Point center;
        public Point startCenter;

        private TileTypes tileType;
        public TileTypes sourceTileType;

        public TileMap owner;

        /// <summary>
        /// Open only while state is -3 or 1; this object disposes it.
        /// </summary>
        private IEnumerator<Point> inner;

        [System.Diagnostics.DebuggerHidden]
        public MatchingPointIterator(int initialState)
        {
            state = initialState;
            ownerThreadId = GetManagedThreadId();
        }
        [System.Diagnostics.DebuggerHidden]
        void IDisposable.Dispose()
        {
            // Only states -3 and 1 can have a live inner enumerator, so other states need no
            // cleanup.
            int currentState = state;
            if (currentState == -3 || currentState == 1)
            {
                try
                {
                }
                finally
                {
                    DisposeInner();
                }
            }
        }

        bool IEnumerator.MoveNext()
        {
            bool finished = false;
            try
            {
                TileMap map = owner;
                switch (state)
                {
                    case 0:
                        state = -1;
                        // The inner enumerator is created once per run, and state -3 marks it as
                        // open.
                        inner = EnumerateLine(center, 2).GetEnumerator();
                        state = -3;
                        break;
                    case 1:
                        state = -3;
                        break;
                    default:
                        finished = true;
                        return false;
                }

                while (MoveNextOf(inner))
                {
                    Point point = inner.Current;
                    // Non-bomb types skip this block, so every inner point is yielded.
                    if (TileRegistry.IsBomb(tileType))
                    {
                        // Each test looks at a point two cells from the center along one axis and
                        // the cell between it and the center. With center (10,5), point (8,5) is
                        // dropped when (9,5) is Solid, and (12,5) is dropped when (11,5) is Solid.
                        if (point.X == center.X - 2 && map.GetTileAt(point.X + 1, point.Y) == TileTypes.Solid)
                        {
                            continue;
                        }
                        if (point.X == center.X + 2 && map.GetTileAt(point.X - 1, point.Y) == TileTypes.Solid)
                        {
                            continue;
                        }
                        if (point.Y == center.Y - 2 && map.GetTileAt(point.X, point.Y + 1) == TileTypes.Solid)
                        {
                            continue;
                        }
                        if (point.Y == center.Y + 2 && map.GetTileAt(point.X, point.Y - 1) == TileTypes.Solid)
                        {
                            continue;
                        }
                    }
                    current = point;
                    state = 1;
                    finished = true;
                    return true;
                }
                // When the inner sequence is exhausted, it is disposed and cleared, so later calls
                // hit the default case.
                DisposeInner();
                inner = null;
                finished = true;
                return false;
            }
            finally
            {
                if (!finished)
                {
                    ((IDisposable)this).Dispose();
                }
            }
        }
        private void DisposeInner()
        {
            // State becomes -1 even when there is no inner enumerator to dispose.
            state = -1;
            if (inner != null)
            {
                DisposeOf(inner);
            }
        }
        Point IEnumerator<Point>.Current
        {
            [System.Diagnostics.DebuggerHidden]
            get
            {
                return current;
            }
        }
        [System.Diagnostics.DebuggerHidden]
        void IEnumerator.Reset()
        {
            throw NewNotSupportedException();
        }
        object IEnumerator.Current
        {
            [System.Diagnostics.DebuggerHidden]
            get
            {
                return current;
            }
        }
        [System.Diagnostics.DebuggerHidden]
        IEnumerator<Point> IEnumerable<Point>.GetEnumerator()
        {
            MatchingPointIterator iterator;
            // Uses the same reuse rule as the other iterators; the center and tile type are copied
            // into the working fields for each enumeration.
            if (state == -2 && ownerThreadId == GetManagedThreadId())
            {
                state = 0;
                iterator = this;
            }
            else
            {
                iterator = new MatchingPointIterator(0);
                iterator.owner = owner;
            }
            iterator.center = startCenter;
            iterator.tileType = sourceTileType;
            return iterator;
        }
        [System.Diagnostics.DebuggerHidden]
        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<Point>)this).GetEnumerator();
        }

        internal static int GetManagedThreadId()
        {
            return Environment.CurrentManagedThreadId;
        }

        /// <summary>
        /// Thin static wrappers over MoveNext and Dispose, used by MoveNext and DisposeInner.
        /// </summary>
        internal static bool MoveNextOf(IEnumerator enumerator)
        {
            return enumerator.MoveNext();
        }

        internal static void DisposeOf(IDisposable disposable)
        {
            disposable.Dispose();
        }

        internal static NotSupportedException NewNotSupportedException()
        {
            return new NotSupportedException();
        }
    }

    private sealed partial class BitFlagEnumerator : IEnumerable<TileFlag>, IEnumerable, IEnumerator<TileFlag>, IDisposable, IEnumerator
    {
        /// <summary>
        /// Uses the same state convention as the sibling iterators, passed in through the
        /// constructor.
        /// </summary>
        private int state;

        private TileFlag current;

        private int ownerThreadId;

        public TileMap owner;

        private int position;
        public int InitialX;

        private int bitIndex;
        public int InitialY;

        private System.Collections.BitArray bits;

        private int count;
        /// <summary>
        /// Stores the starting state and the id returned by GetThreadId.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        public BitFlagEnumerator(int initialState)
        {
            state = initialState;
            ownerThreadId = GetThreadId();
        }
        [System.Diagnostics.DebuggerHidden]
        void IDisposable.Dispose()
        {
        }
    }
}
