/*
 * Adds lazy, hand-written enumerators to Level that walk its raw data array, actor list and tile
 * grid, handing back cells, points or tile types one at a time. Each enumerator keeps an integer
 * state recording where MoveNext should resume. Loop positions live in fields, so the next
 * MoveNext call continues from the exact entry, row or lookup step that yielded last. An instance
 * created in state -2 serves as the enumerable: its GetEnumerator reuses it once on the creating
 * thread and otherwise builds a fresh copy in state 0. Because of this, public fields set on the
 * enumerable act as parameters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;

internal partial class Level : IDisposable {
    /// <summary>
    /// Returns Environment.NewLine, which differs by platform: "\r\n" on Windows and "\n"
    /// elsewhere.
    /// </summary>
    internal static string NewLine() {
        return Environment.NewLine;
    }

    /// <summary>
    /// Delegates to string.Join, so an empty sequence gives an empty string and null elements are
    /// joined as empty text.
    /// </summary>
    internal static string JoinWithSeparator(string separator, IEnumerable<string> values) {
        return string.Join(separator, values);
    }

    /// <summary>
    /// Yields the populated entries of two fixed-size record tables in level.data. It reads first
    /// up to Mode four-value entries after a fixed start index, then up to Slot six-value entries
    /// from a header or footer offset. Entries whose X or Y is zero are skipped rather than ending
    /// the stream.
    /// </summary>
    private sealed class CellStream : IDisposable, IEnumerable<Cell>, IEnumerator<Cell>, IEnumerable, IEnumerator {
        /// <summary>
        /// Resume point: -2 marks an enumerable not yet handed out, 0 not started, 1 paused in the
        /// first table, 2 paused in the second, and -1 finished or running.
        /// </summary>
        private int state;

        private Cell current;

        private int threadId;

        public Level owner;

        /// <summary>
        /// Index of the last value consumed from level.data; every read pre-increments it, so it
        /// points at the previous field, not the next.
        /// </summary>
        private int readIndex;

        /// <summary>
        /// 1-based entry number within the current table; for first-table cells it also becomes the
        /// TileType.
        /// </summary>
        private int cellIndex;

        [System.Diagnostics.DebuggerHidden]
        public CellStream(int initialState) {
            state = initialState;
            // Captured so GetEnumerator can tell whether it runs on the creating thread before
            // reusing this instance.
            threadId = GetManagedThreadId(GetCurrentThread());
        }

        [System.Diagnostics.DebuggerHidden]
        void IDisposable.Dispose() {
        }

        bool IEnumerator.MoveNext() {
            var level = owner;
            switch (state) {
                case 0:
                    state = -1;
                    // A Mode of zero or less skips the first table entirely and goes straight to
                    // the second.
                    if (level.Mode > 0) {
                        // Starts one before the first field because reads pre-increment: entry 1
                        // occupies data[7852..7855], entry 2 data[7856..7859], and so on.
                        readIndex = 7851;
                        cellIndex = 1;
                        if (MoveToNextPlayer(level))
                            return true;
                    }

                    return BeginBunglers(level);
                case 1:
                    state = -1;
                    // MoveToNextPlayer returns from inside its loop before the increment, so the
                    // entry just yielded must be stepped past here.
                    cellIndex++;
                    if (MoveToNextPlayer(level))
                        return true;
                    return BeginBunglers(level);
                case 2:
                    state = -1;
                    cellIndex++;
                    return MoveToNextBungler(level);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Reads four values per entry in the order Variant, Attribute, X, Y. It stops at the first
        /// entry with both coordinates nonzero, leaving cellIndex on it for the resume in state 1.
        /// </summary>
        private bool MoveToNextPlayer(Level level) {
            for (; cellIndex <= level.Mode; cellIndex++) {
                var cell = default(Cell);
                cell.Variant = level.data[++readIndex];
                cell.Attribute = level.data[++readIndex];
                cell.X = level.data[++readIndex];
                cell.Y = level.data[++readIndex];
                // The entry number becomes the tile type, so entry 1 maps to TileTypes value 1 and
                // entry 2 to value 2.
                cell.TileType = (TileTypes)cellIndex;
                // A skipped entry has still consumed its four values, which keeps readIndex
                // aligned to entry boundaries.
                if (cell.X != 0 && cell.Y != 0) {
                    current = cell;
                    state = 1;
                    return true;
                }
            }

            return false;
        }

        private bool BeginBunglers(Level level) {
            if (level.Slot <= 0)
                return false;

            // Mode 2 or less (including zero or negative) reads the second table from
            // headerOffset; Mode 3 or more reads it from footerOffset.
            readIndex = level.Mode <= 2 ? level.headerOffset : level.footerOffset;
            cellIndex = 1;
            return MoveToNextBungler(level);
        }

        /// <summary>
        /// Reads six values per entry in the order Attribute, Variant, Parameter, Value, X, Y;
        /// Attribute precedes Variant here, the reverse of the first table.
        /// </summary>
        private bool MoveToNextBungler(Level level) {
            for (; cellIndex <= level.Slot; cellIndex++) {
                var cell = default(Cell);
                cell.Attribute = level.data[++readIndex];
                cell.Variant = level.data[++readIndex];
                cell.Parameter = level.data[++readIndex];
                cell.Value = level.data[++readIndex];
                cell.X = level.data[++readIndex];
                cell.Y = level.data[++readIndex];
                cell.TileType = TileTypes.Bungler;
                if (cell.X != 0 && cell.Y != 0) {
                    current = cell;
                    state = 2;
                    return true;
                }
            }

            return false;
        }

        Cell IEnumerator<Cell>.Current {
            [System.Diagnostics.DebuggerHidden]
            get { return current; }
        }

        [System.Diagnostics.DebuggerHidden]
        void IEnumerator.Reset() {
            throw CreateNotSupportedException();
        }

        object IEnumerator.Current {
            [System.Diagnostics.DebuggerHidden]
            get { return current; }
        }

        [System.Diagnostics.DebuggerHidden]
        IEnumerator<Cell> IEnumerable<Cell>.GetEnumerator() {
            // The first enumeration on the creating thread reuses this object. Any other call gets
            // a fresh instance in state 0 with the same owner, so repeated or concurrent
            // enumerations keep separate cursors.
            CellStream result;
            if (state == -2 && threadId == GetManagedThreadId(GetCurrentThread())) {
                state = 0;
                result = this;
            } else {
                result = new CellStream(0);
                result.owner = owner;
            }

            return result;
        }

        [System.Diagnostics.DebuggerHidden]
        IEnumerator IEnumerable.GetEnumerator() {
            return ((IEnumerable<Cell>)this).GetEnumerator();
        }

        internal static Thread GetCurrentThread() {
            return Thread.CurrentThread;
        }

        internal static int GetManagedThreadId(Thread thread) {
            return thread.ManagedThreadId;
        }

        internal static NotSupportedException CreateNotSupportedException() {
            return new NotSupportedException();
        }
    }

    /// <summary>
    /// Singleton whose instance methods project a cell to its TileType or test it for Bungler; the
    /// static delegate fields are null until assigned.
    /// </summary>
    [Serializable]
    private sealed class PredicateCache {
        public static readonly PredicateCache Instance = new PredicateCache();

        public static Func<Cell, TileTypes> TileTypeSelector;

        public static Func<Cell, bool> BunglerPredicate;

        internal TileTypes GetTileType(Cell cell) {
            return cell.TileType;
        }

        internal bool IsBungler(Cell cell) {
            return cell.TileType == TileTypes.Bungler;
        }
    }

    /// <summary>
    /// Holds a target coordinate for a cell predicate; a cell matches only when both X and Y are
    /// equal.
    /// </summary>
    private sealed class ClearContext {
        public int TargetX;
        public int TargetY;

        internal bool Matches(Cell cell) {
            return cell.X == TargetX && cell.Y == TargetY;
        }
    }

    /// <summary>
    /// Same exact-coordinate test as ClearContext, as a separate type.
    /// </summary>
    private sealed class CellContext {
        public int TargetX;
        public int TargetY;

        internal bool Matches(Cell cell) {
            return cell.X == TargetX && cell.Y == TargetY;
        }
    }

    /// <summary>
    /// Yields grid coordinates whose content equals TargetType and that pass level.MatchesFilter.
    /// Basic tile types are looked up in the actor list. Other types come from a column-by-column
    /// scan of the 1-based grid, with editor-only and special lookups checked per cell.
    /// </summary>
    private sealed class PointsIterator : IEnumerable<Point>, IEnumerator<Point>, IDisposable, IEnumerable, IEnumerator {
        private int state;

        private Point current;

        private int threadId;

        /// <summary>
        /// Copied from OriginY in GetEnumerator and written into walker.Depth when enumeration
        /// starts.
        /// </summary>
        private int baseY;

        public int OriginY;

        public Level owner;

        private TileTypes targetType;

        public TileTypes TargetType;

        /// <summary>
        /// Filter state passed by ref to MatchesFilter on every check, so changes it makes carry
        /// over to later cells.
        /// </summary>
        private Frame walker;

        /// <summary>
        /// Live actor-list enumerator while state is -3 or 1; Dispose must release it in those
        /// states.
        /// </summary>
        private List<Cell>.Enumerator cells;

        /// <summary>
        /// 1-based scan position with column outer and row inner; both persist so the scan resumes
        /// at the cell that last yielded.
        /// </summary>
        private int column;

        private int row;

        [System.Diagnostics.DebuggerHidden]
        public PointsIterator(int initialState) {
            state = initialState;
            threadId = GetManagedThreadId(GetCurrentThread());
        }

        [System.Diagnostics.DebuggerHidden]
        void IDisposable.Dispose() {
            // Only states -3 and 1 hold an active actor enumerator; other states have nothing to
            // release.
            if (state == -3 || state == 1) {
                try {
                } finally {
                    DisposeCells();
                }
            }
        }

        bool IEnumerator.MoveNext() {
            // Any exception disposes the actor enumerator before the original exception is
            // rethrown unchanged.
            try {
                var level = owner;
                switch (state) {
                    case 0:
                        state = -1;
                        // Seeds the filter before any check so the first MatchesFilter call sees
                        // the depth and owner.
                        walker.Depth = baseY;
                        walker.Owner = owner;
                        // Basic types are found only among actors, never by scanning the grid.
                        if (TileRules.IsBasicTile(targetType)) {
                            cells = level.Actors.GetEnumerator();
                            state = -3;
                            return MoveToNextActor(level);
                        }

                        column = 1;
                        row = 1;
                        return ScanGrid(level);
                    case 1:
                        // Back to -3 so an exception during the resumed walk still disposes the
                        // actor enumerator.
                        state = -3;
                        return MoveToNextActor(level);
                    case 2:
                        state = -1;
                        // Resuming after an editor-only match, the same cell is now tested as
                        // special terrain. One cell can therefore yield the same point twice when
                        // both lookups equal the target.
                        if (TryYieldTerrain(level))
                            return true;
                        row++;
                        return ScanGrid(level);
                    case 3:
                        state = -1;
                        row++;
                        return ScanGrid(level);
                    default:
                        return false;
                }
            } catch {
                ((IDisposable)this).Dispose();
                throw;
            }
        }

        private bool MoveToNextActor(Level level) {
            while (cells.MoveNext()) {
                var cell = cells.Current;
                if (cell.TileType != targetType)
                    continue;
                if (!level.MatchesFilter(cell.X, cell.Y, ref walker))
                    continue;

                current = new Point(cell.X, cell.Y);
                state = 1;
                return true;
            }

            // When the list is exhausted, DisposeCells sets state -1, so a later Dispose does not
            // release it again.
            DisposeCells();
            cells = default(List<Cell>.Enumerator);
            return false;
        }

        private bool ScanGrid(Level level) {
            // The increment resets row to 1 when moving to the next column, and the empty
            // initializer lets a resumed call continue mid-column. If Rows were 3, the order would
            // be (1,1), (1,2), (1,3), (2,1).
            for (; column <= GridHelpers.Columns; column++, row = 1) {
                for (; row <= GridHelpers.Rows; row++) {
                    if (!level.MatchesFilter(column, row, ref walker))
                        continue;

                    // Editor-only types compare against GetTileTypeAt; state 2 makes the next
                    // MoveNext try the terrain check on this same cell before advancing.
                    if (TileRules.IsEditorOnlyTile(targetType) && level.GetTileTypeAt(column, row) == targetType) {
                        current = new Point(column, row);
                        state = 2;
                        return true;
                    }

                    if (TryYieldTerrain(level))
                        return true;
                }
            }

            return false;
        }

        private bool TryYieldTerrain(Level level) {
            // Special types compare against GetTileType, a different lookup from GetTileTypeAt;
            // state 3 resumes by moving to the next row.
            if (TileRules.IsSpecialTile(targetType) && level.GetTileType(column, row) == targetType) {
                current = new Point(column, row);
                state = 3;
                return true;
            }

            return false;
        }

        /// <summary>
        /// State is set to -1 before disposing, so a second Dispose call skips the release.
        /// </summary>
        private void DisposeCells() {
            state = -1;
            cells.Dispose();
        }

        Point IEnumerator<Point>.Current {
            [System.Diagnostics.DebuggerHidden]
            get { return current; }
        }

        [System.Diagnostics.DebuggerHidden]
        void IEnumerator.Reset() {
            throw CreateNotSupportedException();
        }

        object IEnumerator.Current {
            [System.Diagnostics.DebuggerHidden]
            get { return current; }
        }

        [System.Diagnostics.DebuggerHidden]
        IEnumerator<Point> IEnumerable<Point>.GetEnumerator() {
            PointsIterator result;
            if (state == -2 && threadId == GetManagedThreadId(GetCurrentThread())) {
                state = 0;
                result = this;
            } else {
                result = new PointsIterator(0);
                result.owner = owner;
            }

            // Parameters are copied at enumeration time, so later changes to OriginY or TargetType
            // affect only enumerators created afterwards.
            result.baseY = OriginY;
            result.targetType = TargetType;
            return result;
        }

        [System.Diagnostics.DebuggerHidden]
        IEnumerator IEnumerable.GetEnumerator() {
            return ((IEnumerable<Point>)this).GetEnumerator();
        }

        internal static Thread GetCurrentThread() {
            return Thread.CurrentThread;
        }

        internal static int GetManagedThreadId(Thread thread) {
            return thread.ManagedThreadId;
        }

        internal static NotSupportedException CreateNotSupportedException() {
            return new NotSupportedException();
        }
    }

    /// <summary>
    /// Reports what occupies one cell in a fixed order: the GetTileTypeAt value, then the
    /// GetTileType value, then the type of any actor found there. Each tile lookup is yielded only
    /// when positive, so the sequence has zero to three items.
    /// </summary>
    private sealed class TileTypeEnumerator : IDisposable, IEnumerable<TileTypes>, IEnumerator<TileTypes>, IEnumerable, IEnumerator {
        private int state;

        private TileTypes current;

        private int threadId;

        public Level owner;

        private int queryX;

        public int OriginX;

        private int queryY;

        public int OriginY;

        [System.Diagnostics.DebuggerHidden]
        public TileTypeEnumerator(int initialState) {
            state = initialState;
            threadId = GetManagedThreadId(GetCurrentThread());
        }

        [System.Diagnostics.DebuggerHidden]
        void IDisposable.Dispose() {
        }

        bool IEnumerator.MoveNext() {
            var level = owner;
            switch (state) {
                case 0:
                    state = -1;
                    var type = level.GetTileTypeAt(queryX, queryY);
                    // Zero or negative means nothing at this layer, so it falls through to the
                    // next lookup without yielding.
                    if (type > 0) {
                        current = type;
                        state = 1;
                        return true;
                    }

                    return MoveToTileType(level);
                case 1:
                    state = -1;
                    return MoveToTileType(level);
                case 2:
                    state = -1;
                    return MoveToActor(level);
                default:
                    return false;
            }
        }

        private bool MoveToTileType(Level level) {
            var type = level.GetTileType(queryX, queryY);
            if (type > 0) {
                current = type;
                state = 2;
                return true;
            }

            return MoveToActor(level);
        }

        private bool MoveToActor(Level level) {
            Cell cell;
            if (level.TryGetActorAt(queryX, queryY, out cell)) {
                current = cell.TileType;
                // State 3 has no case, so the next MoveNext returns false and at most one actor is
                // reported.
                state = 3;
                return true;
            }

            return false;
        }

        TileTypes IEnumerator<TileTypes>.Current {
            [System.Diagnostics.DebuggerHidden]
            get { return current; }
        }

        [System.Diagnostics.DebuggerHidden]
        void IEnumerator.Reset() {
            throw CreateNotSupportedException();
        }

        object IEnumerator.Current {
            [System.Diagnostics.DebuggerHidden]
            get { return current; }
        }

        [System.Diagnostics.DebuggerHidden]
        IEnumerator<TileTypes> IEnumerable<TileTypes>.GetEnumerator() {
            TileTypeEnumerator result;
            if (state == -2 && threadId == GetManagedThreadId(GetCurrentThread())) {
                state = 0;
                result = this;
            } else {
                result = new TileTypeEnumerator(0);
                result.owner = owner;
            }

            // queryX and queryY are snapshots of OriginX and OriginY taken per enumeration.
            result.queryX = OriginX;
            result.queryY = OriginY;
            return result;
        }

        [System.Diagnostics.DebuggerHidden]
        IEnumerator IEnumerable.GetEnumerator() {
            return ((IEnumerable<TileTypes>)this).GetEnumerator();
        }

        internal static Thread GetCurrentThread() {
            return Thread.CurrentThread;
        }

        internal static int GetManagedThreadId(Thread thread) {
            return thread.ManagedThreadId;
        }

        internal static NotSupportedException CreateNotSupportedException() {
            return new NotSupportedException();
        }
    }

    private sealed partial class NeighborTileEnumerator : IDisposable, IEnumerable<TileTypes>, IEnumerator<TileTypes>, IEnumerable, IEnumerator {
        private int state;

        private TileTypes current;

        private int threadId;

        public Level Grid;

        private int CursorX;

        public int OriginX;

        private int CursorY;

        public int OriginY;

        private IEnumerator<TileTypes> tileEnumerator;

        [System.Diagnostics.DebuggerHidden]
        public NeighborTileEnumerator(int initialState) {
            state = initialState;
            // Stores the creating thread's managed id the same way as the three enumerators above.
            threadId = GetThreadId(GetCurrentThread());
        }
    }
}
