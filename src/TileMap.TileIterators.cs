/*
 * Defines two hand-written iterators over a TileMap and a small struct that pairs an offset with a
 * map. DisposableTileTypeSequence chains the tile sequences of four map positions, each one step
 * either way along one index from the centre taken from Columns and Rows. TileEnumerator2 reads
 * the map's data array as fixed-width records. It first reads up to Mode records of four values,
 * then up to ActiveSlot records of six. It yields only records whose _Ln and _se are both
 * non-zero. In both iterators GetEnumerator returns the object itself only when it is in state -2
 * on its creating thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using LodeRunner.Tiles;

internal partial class TileMap : IDisposable
{
    private sealed partial class DisposableTileTypeSequence : IEnumerable<TileTypes>, IEnumerable, IEnumerator<TileTypes>, IDisposable, IEnumerator
    {
        TileTypes IEnumerator<TileTypes>.Current
        {
            [System.Diagnostics.DebuggerHidden]
            get
            {
                return _2V;
            }
        }

        object IEnumerator.Current
        {
            [System.Diagnostics.DebuggerHidden]
            get
            {
                return _2V;
            }
        }

        /// <summary>
        /// _vaA selects where to resume. 0 opens the (_dCA - 1, _pm) sequence, and 1 to 4 re-enter
        /// the block whose enumerator yielded last, through internal states -3 to -6. A block that
        /// runs dry disposes its enumerator and falls through to the next, so one call can pass
        /// several empty sequences before it yields.
        /// </summary>
        bool IEnumerator.MoveNext()
        {
            // Every return sets completed first, so the finally block disposes this object only
            // when an exception escapes.
            bool completed = false;
            try
            {
                switch (_vaA)
                {
                    case 0:
                        _vaA = -1;
                        _t1 = map[_dCA - 1, _pm].GetEnumerator();
                        _vaA = -3;
                        break;
                    case 1:
                        _vaA = -3;
                        break;
                    case 2:
                        _vaA = -4;
                        break;
                    case 3:
                        _vaA = -5;
                        break;
                    case 4:
                        _vaA = -6;
                        break;
                    default:
                        completed = true;
                        return false;
                }

                if (_vaA == -3)
                {
                    if (AdvanceEnumerator(_t1))
                    {
                        _2V = _t1.Current;
                        // State 1 makes the next call continue this same enumerator.
                        _vaA = 1;
                        completed = true;
                        return true;
                    }
                    // _vaA briefly becomes -1 here and is then overwritten with -4 below.
                    FinishLeft();
                    _t1 = null;
                    _t1 = map[_dCA + 1, _pm].GetEnumerator();
                    _vaA = -4;
                }

                if (_vaA == -4)
                {
                    if (AdvanceEnumerator(_t1))
                    {
                        _2V = _t1.Current;
                        _vaA = 2;
                        completed = true;
                        return true;
                    }
                    FinishRight();
                    _t1 = null;
                    // The last two sequences vary the second index instead, first (_dCA, _pm - 1)
                    // and then (_dCA, _pm + 1).
                    _t1 = map[_dCA, _pm - 1].GetEnumerator();
                    _vaA = -5;
                }

                if (_vaA == -5)
                {
                    if (AdvanceEnumerator(_t1))
                    {
                        _2V = _t1.Current;
                        _vaA = 3;
                        completed = true;
                        return true;
                    }
                    FinishAbove();
                    _t1 = null;
                    _t1 = map[_dCA, _pm + 1].GetEnumerator();
                    _vaA = -6;
                }

                if (_vaA == -6)
                {
                    if (AdvanceEnumerator(_t1))
                    {
                        _2V = _t1.Current;
                        _vaA = 4;
                        completed = true;
                        return true;
                    }
                    // _vaA stays -1 after FinishBelow, so later calls reach the default case and
                    // return false at once.
                    FinishBelow();
                    _t1 = null;
                }

                completed = true;
                return false;
            }
            finally
            {
                if (!completed)
                {
                    ((IDisposable)this).Dispose();
                }
            }
        }

        /// <summary>
        /// All four Finish methods are identical: each marks the iterator finished and disposes _t1
        /// if one is open.
        /// </summary>
        private void FinishLeft()
        {
            _vaA = -1;
            if (_t1 != null)
            {
                DisposeEnumerator(_t1);
            }
        }

        private void FinishRight()
        {
            _vaA = -1;
            if (_t1 != null)
            {
                DisposeEnumerator(_t1);
            }
        }

        private void FinishAbove()
        {
            _vaA = -1;
            if (_t1 != null)
            {
                DisposeEnumerator(_t1);
            }
        }

        private void FinishBelow()
        {
            _vaA = -1;
            if (_t1 != null)
            {
                DisposeEnumerator(_t1);
            }
        }

        [System.Diagnostics.DebuggerHidden]
        void IEnumerator.Reset()
        {
            throw NewNotSupportedException();
        }

        [System.Diagnostics.DebuggerHidden]
        IEnumerator<TileTypes> IEnumerable<TileTypes>.GetEnumerator()
        {
            DisposableTileTypeSequence result;
            // A fresh instance starting at state 0 gets its own position and shares only map, so
            // separate or cross-thread enumerations don't disturb each other.
            if (_vaA == -2 && _5u == CurrentThreadId())
            {
                _vaA = 0;
                result = this;
            }
            else
            {
                result = new DisposableTileTypeSequence(0);
                result.map = map;
            }
            // Both the reused and the new instance take their centre from Columns and Rows as they
            // are at this call.
            result._dCA = Columns;
            result._pm = Rows;
            return result;
        }

        [System.Diagnostics.DebuggerHidden]
        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<TileTypes>)this).GetEnumerator();
        }

        internal static int CurrentThreadId()
        {
            return Environment.CurrentManagedThreadId;
        }

        internal static bool AdvanceEnumerator(IEnumerator enumerator)
        {
            return enumerator.MoveNext();
        }

        internal static void DisposeEnumerator(IDisposable disposable)
        {
            disposable.Dispose();
        }

        internal static NotSupportedException NewNotSupportedException()
        {
            return new NotSupportedException();
        }
    }

    /// <summary>
    /// Each yielded record gets its _D2 tile type from its slot number in the first group, and
    /// every record in the second group is Bungler.
    /// </summary>
    private sealed class TileEnumerator2 : IEnumerable<TileInfo2>, IEnumerable, IEnumerator<TileInfo2>, IDisposable, IEnumerator
    {
        /// <summary>
        /// 0 means not started, 1 resumes in ReadModeSlots, 2 resumes in ReadActiveSlots, and -1
        /// means finished.
        /// </summary>
        private int state;

        private int initialThreadId;

        private TileInfo2 current;

        public TileMap map;

        /// <summary>
        /// Index of the last element read from map.data. Every read pre-increments it.
        /// </summary>
        private int index;

        private int slot;

        TileInfo2 IEnumerator<TileInfo2>.Current
        {
            [System.Diagnostics.DebuggerHidden]
            get
            {
                return current;
            }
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
        public TileEnumerator2(int initialState)
        {
            state = initialState;
            initialThreadId = GetOwnerThreadId();
        }

        [System.Diagnostics.DebuggerHidden]
        void IDisposable.Dispose()
        {
        }

        /// <summary>
        /// States 1 and 2 step past the record returned last time and keep scanning from the saved
        /// index and slot.
        /// </summary>
        bool IEnumerator.MoveNext()
        {
            TileMap owner = map;
            switch (state)
            {
                case 0:
                    state = -1;
                    if (owner.Mode > 0)
                    {
                        // With pre-increment, slot 1 reads indexes 7852 to 7855, slot 2 reads 7856
                        // to 7859, and so on in steps of four.
                        index = 7851;
                        slot = 1;
                        return ReadModeSlots(owner);
                    }
                    return StartActiveSlots(owner);
                case 1:
                    state = -1;
                    slot++;
                    return ReadModeSlots(owner);
                case 2:
                    state = -1;
                    slot++;
                    return ReadActiveSlots(owner);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Reads _c8, _DEA, _Ln and _se in that order. A record with a zero _Ln or _se is skipped,
        /// but its four values are still consumed, so index stays aligned. Once slot passes Mode,
        /// scanning moves to the active group.
        /// </summary>
        private bool ReadModeSlots(TileMap owner)
        {
            while (slot <= owner.Mode)
            {
                TileInfo2 info = default(TileInfo2);
                info._c8 = owner.data[++index];
                info._DEA = owner.data[++index];
                info._Ln = owner.data[++index];
                info._se = owner.data[++index];
                info._D2 = (TileTypes)slot;
                if (info._Ln != 0 && info._se != 0)
                {
                    current = info;
                    state = 1;
                    return true;
                }
                slot++;
            }
            return StartActiveSlots(owner);
        }

        private bool StartActiveSlots(TileMap owner)
        {
            // With no active slots the sequence ends here, even after mode records were yielded.
            if (owner.ActiveSlot <= 0)
            {
                return false;
            }
            // Mode 2 or below, zero included, uses primarySlotOffset; higher modes use longOffset.
            // For example, Mode 3 with ActiveSlot 2 reads longOffset+1 through longOffset+12.
            index = (owner.Mode <= 2) ? owner.primarySlotOffset : owner.longOffset;
            slot = 1;
            return ReadActiveSlots(owner);
        }

        /// <summary>
        /// Records here take six values, read in the order _DEA, _c8, _9g, _yR, _Ln, _se. The same
        /// zero filter on _Ln and _se applies.
        /// </summary>
        private bool ReadActiveSlots(TileMap owner)
        {
            while (slot <= owner.ActiveSlot)
            {
                TileInfo2 info = default(TileInfo2);
                info._DEA = owner.data[++index];
                info._c8 = owner.data[++index];
                info._9g = owner.data[++index];
                info._yR = owner.data[++index];
                info._Ln = owner.data[++index];
                info._se = owner.data[++index];
                info._D2 = TileTypes.Bungler;
                if (info._Ln != 0 && info._se != 0)
                {
                    current = info;
                    state = 2;
                    return true;
                }
                slot++;
            }
            return false;
        }

        [System.Diagnostics.DebuggerHidden]
        void IEnumerator.Reset()
        {
            throw NewResetNotSupportedException();
        }

        [System.Diagnostics.DebuggerHidden]
        IEnumerator<TileInfo2> IEnumerable<TileInfo2>.GetEnumerator()
        {
            TileEnumerator2 result;
            // Same reuse rule as DisposableTileTypeSequence. A new instance starts at state 0 and
            // copies only map.
            if (state == -2 && initialThreadId == GetOwnerThreadId())
            {
                state = 0;
                result = this;
            }
            else
            {
                result = new TileEnumerator2(0);
                result.map = map;
            }
            return result;
        }

        [System.Diagnostics.DebuggerHidden]
        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<TileInfo2>)this).GetEnumerator();
        }

        internal static int GetOwnerThreadId()
        {
            return Environment.CurrentManagedThreadId;
        }

        internal static NotSupportedException NewResetNotSupportedException()
        {
            return new NotSupportedException();
        }
    }

    /// <summary>
    /// Auto layout lets the runtime arrange Offset and Owner in any order.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct CellFilter
    {
        public int Offset;

        public TileMap Owner;
    }
}
