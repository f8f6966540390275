/*
 * Plays a frame-by-frame sprite animation from a sheet texture. Each frame has a source rectangle
 * on the sheet and an offset rectangle, kept in parallel arrays; Update2 moves a current index one
 * step per call, and DrawAt draws the frame at DisplayIndex. Playback runs only after Play, which
 * sets Stopped true and Running false. Update2 advances only in that state and flips both flags
 * back when a non-looping run ends. LoopCount works as a delay counted in updates before stepping
 * starts, and callbacks registered through Subscribe and OnFrame are fired from Update2 by
 * RaiseEvent.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;

/// <summary>
/// All cell and mirroring arithmetic assumes 22-pixel frames, both in Create and in the flipped
/// draw position.
/// </summary>
internal class SpriteAnimator : IDisposable
{
    /// <summary>
    /// Effect parameters looked up once in BindEffect and given values on every DrawWithEffect
    /// call.
    /// </summary>
    private EffectParameter textureParam;

    private EffectParameter frameOffsetParam;

    private EffectParameter outlineOffsetParam;

    private EffectParameter flipParam;

    private EffectParameter scaleParam;

    /// <summary>
    /// When an effect is bound, this texture and outlineRect are drawn instead of the sheet frame.
    /// </summary>
    private Texture2D outlineTexture;

    private Rectangle outlineRect;

    /// <summary>
    /// Set by BindEffect and never cleared here, so after binding every DrawAt takes the effect
    /// path.
    /// </summary>
    private bool effectBound;

    /// <summary>
    /// Can sit one past either end (-1 or FrameCount) after a non-looping run; DisplayIndex clamps
    /// it for drawing.
    /// </summary>
    private int currentIndex;

    /// <summary>
    /// Updates still to wait before frames step; Reset restores it from initialLoopCount.
    /// </summary>
    private int loopCount;

    private int startIndex;

    private int initialLoopCount;

    private List<CallbackEntry> callbacks;

    /// <summary>
    /// Source rectangles on Texture; Clone shares this array rather than copying it.
    /// </summary>
    public Rectangle[] frameRects;

    /// <summary>
    /// Per-frame position offset (X, Y) and drawn size (Width, Height), indexed like frameRects.
    /// </summary>
    private Rectangle[] frameOffsets;

    private bool disposed;

    private bool stopped;

    private bool reversed;

    private Vector2 position;

    private int updateCount;

    private bool dirty;

    private bool suspended;

    private int cycleCount;

    private int frameCount;

    private bool looping;

    private int repeatCount;

    private int rangeEnd;

    private int rangeStart;

    private ClipInfo origin;

    private bool owned;

    private Texture2D texture;

    private SpriteEffects effects;

    private bool visible;

    private object tag;

    /// <summary>
    /// Starts true so a new animator does not step in Update2 until Play clears it.
    /// </summary>
    public bool running = true;

    private string name = string.Empty;

    /// <summary>
    /// Takes each frame's _Lf as its sheet rectangle and uses the whole frame list as the loop
    /// range; offsets is stored as given and is indexed by DisplayIndex, so it needs at least
    /// frames.Length entries.
    /// </summary>
    public SpriteAnimator(Texture2D tex, Frame[] frames, Rectangle[] offsets, ClipInfo clipInfo)
    {
        frameRects = new Rectangle[frames.Length];
        for (int i = 0; i < frameRects.Length; i++)
        {
            frameRects[i] = frames[i]._Lf;
        }
        Texture = tex;
        FrameCount = frames.Length;
        RangeStart = 0;
        RangeEnd = frames.Length;
        frameOffsets = offsets;
        Origin = clipInfo;
    }

    private SpriteAnimator()
    {
    }

    /// <summary>
    /// Cuts count cells from a grid of 22-pixel cells, row by row. With columns 8 and firstFrame
    /// 10, the first cell is at X = 10 % 8 * 22 = 44 and Y = 10 / 8 * 22 = 22. Offsets are zero
    /// with the full 22x22 size; columns of zero throws DivideByZeroException once count is
    /// positive.
    /// </summary>
    public static SpriteAnimator Create(string animName, Texture2D sheet, int columns, int firstFrame, int count, int loops = 0)
    {
        SpriteAnimator animator = new SpriteAnimator
        {
            FrameCount = count,
            Texture = sheet,
            RangeStart = 0,
            RangeEnd = count,
            frameOffsets = new Rectangle[count],
            frameRects = new Rectangle[count],
            LoopCount = loops,
            Name = animName,
            Origin = default(ClipInfo),
            Owned = true
        };
        for (int i = 0; i < count; i++)
        {
            int num = firstFrame + i;
            animator.frameRects[i] = new Rectangle
            {
                X = num % columns * 22,
                Y = num / columns * 22,
                Width = 22,
                Height = 22
            };
            animator.frameOffsets[i] = new Rectangle(0, 0, 22, 22);
        }
        return animator;
    }

    /// <summary>
    /// Frame arrays are shared by reference, so disposing either instance zeroes both. Position,
    /// callbacks, effect binding and play state are not carried over. LoopCount is assigned after
    /// initialLoopCount and overwrites it: a source with initial delay 5 and 2 remaining gives a
    /// clone with 2 for both.
    /// </summary>
    public SpriteAnimator Clone()
    {
        return new SpriteAnimator
        {
            FrameCount = FrameCount,
            Texture = Texture,
            frameOffsets = frameOffsets,
            frameRects = frameRects,
            initialLoopCount = initialLoopCount,
            Looping = Looping,
            RangeStart = RangeStart,
            RangeEnd = RangeEnd,
            LoopCount = LoopCount,
            Name = string.Copy(Name),
            Origin = Origin,
            Owned = Owned
        };
    }

    public void Dispose()
    {
        ReleaseResources(disposing: true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Runs once; later calls return at once. Callbacks are cleared only when disposing. The arrays
    /// are zeroed in place rather than dropped, and the texture is left alone.
    /// </summary>
    protected virtual void ReleaseResources(bool disposing)
    {
        if (Disposed)
        {
            return;
        }
        if (disposing)
        {
            ClearCallbacks();
        }
        Array.Clear(frameRects, 0, frameRects.Length);
        Array.Clear(frameOffsets, 0, frameOffsets.Length);
        Position = Vector2.Zero;
        Disposed = true;
    }

    public bool Disposed
    {
        get
        {
            return disposed;
        }
        private set
        {
            disposed = value;
        }
    }

    /// <summary>
    /// Uses Origin.Height as X and Origin.Columns as Y, the same pair DrawAt adds to the draw
    /// position.
    /// </summary>
    public Vector2 Center => new Vector2(Origin.Height, Origin.Columns);

    /// <summary>
    /// Returns the offset rectangle, not the sheet rectangle. Index -1 maps to 0 and anything at or
    /// past FrameCount maps to the last frame; other negatives are not clamped.
    /// </summary>
    public Rectangle GetFrameRect(int index)
    {
        if (index == -1)
        {
            index = 0;
        }
        else if (index >= FrameCount)
        {
            index = FrameCount - 1;
        }
        return frameOffsets[index];
    }

    public Rectangle GetCurrentFrameRect()
    {
        return GetFrameRect(currentIndex);
    }

    /// <summary>
    /// Unflipped, the origin and frame offset are added to pos. Flipped, the frame is mirrored
    /// inside a 22-wide cell: pos.X 100, Origin.Height 0, offset X 3 and width 10 give 100 + 22 - 0
    /// - 3 - 10 = 109.
    /// </summary>
    private Rectangle ComputeDrawRect(Vector2 pos)
    {
        if (Effects == SpriteEffects.None)
        {
            return new Rectangle((int)pos.X + Origin.Height + frameOffsets[DisplayIndex].X, (int)pos.Y + Origin.Columns + frameOffsets[DisplayIndex].Y, GetCurrentFrameRect().Width, GetCurrentFrameRect().Height);
        }
        return new Rectangle((int)pos.X + 22 - Origin.Height - frameOffsets[DisplayIndex].X - frameOffsets[DisplayIndex].Width, (int)pos.Y + Origin.Columns + frameOffsets[DisplayIndex].Y, GetCurrentFrameRect().Width, GetCurrentFrameRect().Height);
    }

    public Rectangle GetDrawRect()
    {
        return ComputeDrawRect(Position);
    }

    public Rectangle GetDrawRectAt(Vector2 tPos)
    {
        return ComputeDrawRect(tPos);
    }

    /// <summary>
    /// Update is raised and UpdateCount grows on every call unless Visible is set, even while the
    /// animation is not playing.
    /// </summary>
    public void Update2()
    {
        if (Visible)
        {
            return;
        }
        RaiseEvent(AnimationEvent.Update);
        UpdateCount++;
        if (Running || !Stopped)
        {
            return;
        }
        // Delay phase: each update uses one count, and Start is raised when it reaches zero,
        // without stepping a frame on that call.
        if (loopCount > 0)
        {
            loopCount--;
            if (loopCount == 0)
            {
                RaiseEvent(AnimationEvent.Start);
            }
            return;
        }
        // Start is raised on every step, but handlers added by Subscribe for Start are once-only,
        // so each fires a single time.
        RaiseEvent(AnimationEvent.Start);
        currentIndex += (Reversed ? (-1) : 1);
        CycleCountValue++;
        // The wrap test triggers at RangeEnd walking forward and below RangeStart walking in reverse.
        // With RangeStart 0 and RangeEnd 4, index 3 steps to 4, which fires End and wraps to 0.
        if (Looping && (Reversed ? currentIndex < RangeStart : currentIndex == RangeEnd))
        {
            RaiseEvent(AnimationEvent.End);
            currentIndex = Reversed ? (RangeEnd - 1) : RangeStart;
            RepeatCount++;
        }
        // Fires OnFrame handlers for the new index, which in a non-looping run can be FrameCount
        // or -1.
        RaiseEvent(AnimationEvent.Custom, currentIndex);
        // Non-looping end: with FrameCount 4, index 3 steps to 4, IsAtEnd is true, End fires, and
        // the flags return to the idle pair so later updates do not step.
        if (IsAtEnd())
        {
            RaiseEvent(AnimationEvent.End);
            Running = true;
            Stopped = false;
        }
    }

    public void Draw(DrawContext drawContext, Rectangle sourceRect = default(Rectangle))
    {
        DrawAt(drawContext, Position, sourceRect);
    }

    /// <summary>
    /// Drawing is skipped while Visible or Suspended is set, and during the LoopCount delay unless
    /// Dirty is set.
    /// </summary>
    public void DrawAt(DrawContext drawContext, Vector2 pos, Rectangle sourceRect = default(Rectangle))
    {
        if (Visible || Suspended)
        {
            return;
        }
        if (loopCount != 0 && !Dirty)
        {
            return;
        }
        if (effectBound)
        {
            DrawWithEffect(drawContext, pos);
            return;
        }
        Rectangle frameRect = frameRects[DisplayIndex];
        if (Effects == SpriteEffects.None)
        {
            pos = new Vector2(pos.X + Origin.Height + frameOffsets[DisplayIndex].X, pos.Y + Origin.Columns + frameOffsets[DisplayIndex].Y);
        }
        else
        {
            pos = new Vector2(pos.X + 22f - Origin.Height - frameOffsets[DisplayIndex].X - frameOffsets[DisplayIndex].Width, pos.Y + Origin.Columns + frameOffsets[DisplayIndex].Y);
        }
        // pos is passed by ref, so this call may move the draw position as well as replace the
        // source rectangle; sourceRect defaults to an empty Rectangle.
        frameRect = GridHelper.ResolveOverlap(ref pos, frameRect, sourceRect);
        drawContext.Draw(Texture, pos, frameRect, Color.White, 0f, Vector2.Zero, 1f, Effects, 0f);
    }

    /// <summary>
    /// Draws the outline region at the raw position, without the origin or frame offsets used by
    /// the plain path. Any nonzero SpriteEffects value becomes a true flip flag, and the scale is
    /// 0.5 when the outline texture's width differs from the sheet's.
    /// </summary>
    private void DrawWithEffect(DrawContext drawContext, Vector2 pos)
    {
        textureParam.SetValue(Texture);
        frameOffsetParam.SetValue(GraphicsExtensions.TopLeftVector(frameRects[DisplayIndex]));
        outlineOffsetParam.SetValue(new Vector2(outlineRect.X, outlineRect.Y));
        flipParam.SetValue(Convert.ToBoolean((object)Effects, CultureInfo.InvariantCulture));
        scaleParam.SetValue((outlineTexture.Width != Texture.Width) ? 0.5f : 1f);
        drawContext.Draw(outlineTexture, pos, outlineRect, Color.White);
    }

    /// <summary>
    /// Reversed play with a start index of 0 or -1 begins at FrameCount, so the first step lands on
    /// the last frame: FrameCount 6 starts at 6 and steps to 5.
    /// </summary>
    public void Play(bool invert = false)
    {
        Reset();
        currentIndex = startIndex;
        Stopped = true;
        Running = false;
        Reversed = invert;
        UpdateCount = 0;
        if (invert)
        {
            if (startIndex != 0 && StartIndex != -1)
            {
                currentIndex = startIndex;
            }
            else
            {
                currentIndex = FrameCount;
            }
        }
    }

    public bool Stopped
    {
        get
        {
            return stopped;
        }
        private set
        {
            stopped = value;
        }
    }

    public bool Reversed
    {
        get
        {
            return reversed;
        }
        private set
        {
            reversed = value;
        }
    }

    public bool IsRunning => Running;

    /// <summary>
    /// When not playing, restarts in the last direction. Otherwise it clears Running, which lets
    /// Update2 step if Stopped is still true.
    /// </summary>
    public void Replay()
    {
        if (!Stopped)
        {
            Play(Reversed);
        }
        else if (IsRunning)
        {
            Running = false;
        }
    }

    /// <summary>
    /// Returns to the idle flag pair and restores the delay, leaving currentIndex and Reversed
    /// unchanged.
    /// </summary>
    public void Reset()
    {
        Running = true;
        Stopped = false;
        RepeatCount = 0;
        CycleCountValue = 0;
        loopCount = initialLoopCount;
        Dirty = false;
    }

    public void Rewind()
    {
        Reset();
        currentIndex = startIndex;
    }

    /// <summary>
    /// Not validated; only the loop wrap in Update2 and GetNextIndex read the range, while IsAtEnd
    /// tests against FrameCount.
    /// </summary>
    public void SetRange(int start, int end)
    {
        RangeStart = start;
        RangeEnd = end;
    }

    /// <summary>
    /// A looping animation never reports an end; otherwise the end is one step past either side of
    /// the frame list.
    /// </summary>
    public bool IsAtEnd()
    {
        if (Looping)
        {
            return false;
        }
        if (Reversed)
        {
            return currentIndex == -1;
        }
        return currentIndex == FrameCount;
    }

    /// <summary>
    /// Ignores Reversed. A non-looping result can be FrameCount, and past that it equals
    /// currentIndex - FrameCount: FrameCount 4 and currentIndex 6 give -(4 - 7) - 1 = 2.
    /// </summary>
    public int GetNextIndex()
    {
        if (Looping && currentIndex + 1 >= RangeEnd)
        {
            return RangeStart;
        }
        if (currentIndex + 1 <= FrameCount)
        {
            return currentIndex + 1;
        }
        return -(FrameCount - (currentIndex + 1)) - 1;
    }

    /// <summary>
    /// Stores the outline source and resolves five parameters by name once, so draws only set
    /// values.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BindEffect(Effect effect, Texture2D tex, Rectangle outline_uv_Rect)
    {
        outlineTexture = tex;
        outlineRect = outline_uv_Rect;
        effectBound = true;
        textureParam = effect.Parameters[_a9.r(-3055469)];
        frameOffsetParam = effect.Parameters[_a9.t(1369958482)];
        outlineOffsetParam = effect.Parameters[_a9.r(1826574688)];
        flipParam = effect.Parameters[_a9.s(1634078629)];
        scaleParam = effect.Parameters[_a9.s(1721149555)];
    }

    /// <summary>
    /// Changes only the outline region drawn on the effect path; sheet frames are unaffected.
    /// </summary>
    public void SetSourceRect(Rectangle uv)
    {
        outlineRect = uv;
    }

    private void AddCallback(AnimationEvent e, Action a, int i, bool b)
    {
        if (callbacks == null)
        {
            callbacks = new List<CallbackEntry>();
        }
        callbacks.Add(new CallbackEntry
        {
            Kind = e,
            Callback = a,
            FrameIndex = i,
            Once = b
        });
    }

    /// <summary>
    /// Matches on FrameIndex whatever the kind, and Subscribe entries carry 0, so
    /// RemoveCallbacks(0) drops them too. It walks backwards so RemoveAt does not skip entries.
    /// </summary>
    public void RemoveCallbacks(int i)
    {
        if (callbacks == null)
        {
            return;
        }
        for (int index = callbacks.Count - 1; index >= 0; index--)
        {
            if (callbacks[index].FrameIndex == i)
            {
                callbacks.RemoveAt(index);
            }
        }
    }

    public void RemoveCallbacksFor(AnimationEvent e)
    {
        callbacks?.RemoveAll((CallbackEntry a) => a.Kind == e);
    }

    public void ClearCallbacks()
    {
        callbacks?.Clear();
    }

    /// <summary>
    /// Walks the list from the end, so the newest handlers fire first and removing a once-only
    /// entry at num leaves earlier indices valid. Custom entries must match frame; other kinds
    /// ignore it.
    /// </summary>
    private void RaiseEvent(AnimationEvent type, int frame = 0)
    {
        if (callbacks == null)
        {
            return;
        }
        for (int num = callbacks.Count - 1; num >= 0; num--)
        {
            Action callback;
            if (callbacks[num].Kind == type && (type != AnimationEvent.Custom || frame == callbacks[num].FrameIndex) && !callbacks[num].Fired)
            {
                // Once entries are marked fired before the callback runs and are removed after it.
                callbacks[num].Fired = callbacks[num].Once;
                callback = callbacks[num].Callback;
                if (callback != null)
                {
                    callback();
                }
                if (callbacks[num].Once)
                {
                    callbacks.RemoveAt(num);
                }
            }
        }
    }

    /// <summary>
    /// Start handlers are once-only, while Update and End handlers persist; per-frame handlers must
    /// go through OnFrame or OnFrameOnce.
    /// </summary>
    public void Subscribe(AnimationEvent e, Action a)
    {
        if (e != AnimationEvent.Custom)
        {
            AddCallback(e, a, 0, e == AnimationEvent.Start);
            return;
        }
        throw new NotSupportedException();
    }

    public void OnFrame(int f, Action a)
    {
        AddCallback(AnimationEvent.Custom, a, f, b: false);
    }

    /// <summary>
    /// e decides whether the handler is removed after its first call.
    /// </summary>
    public void OnFrameOnce(int f, bool e, Action a)
    {
        AddCallback(AnimationEvent.Custom, a, f, e);
    }

    public Vector2 Position
    {
        get
        {
            return position;
        }
        set
        {
            position = value;
        }
    }

    public int UpdateCount
    {
        get
        {
            return updateCount;
        }
        protected set
        {
            updateCount = value;
        }
    }

    public int LoopCount
    {
        get
        {
            return loopCount;
        }
        // Sets both counters so Reset and Play restore the same delay.
        set
        {
            initialLoopCount = value;
            loopCount = value;
        }
    }

    public bool Dirty
    {
        get
        {
            return dirty;
        }
        set
        {
            dirty = value;
        }
    }

    public bool Suspended
    {
        get
        {
            return suspended;
        }
        set
        {
            suspended = value;
        }
    }

    public int CycleCountValue
    {
        get
        {
            return cycleCount;
        }
        private set
        {
            cycleCount = value;
        }
    }

    public int FrameCount
    {
        get
        {
            return frameCount;
        }
        private set
        {
            frameCount = value;
        }
    }

    public bool Running
    {
        get
        {
            return running;
        }
        set
        {
            running = value;
        }
    }

    public int StartIndex
    {
        get
        {
            return startIndex;
        }
        // Also moves the current frame at once, not only on the next Play or Rewind.
        set
        {
            currentIndex = value;
            startIndex = value;
        }
    }

    /// <summary>
    /// The frame arrays keep their length when the count changes.
    /// </summary>
    public int TotalFrames
    {
        get
        {
            return FrameCount;
        }
        set
        {
            FrameCount = value;
        }
    }

    public bool Looping
    {
        get
        {
            return looping;
        }
        set
        {
            looping = value;
        }
    }

    public int RepeatCount
    {
        get
        {
            return repeatCount;
        }
        protected set
        {
            repeatCount = value;
        }
    }

    public int RangeEnd
    {
        get
        {
            return rangeEnd;
        }
        protected set
        {
            rangeEnd = value;
        }
    }

    public int RangeStart
    {
        get
        {
            return rangeStart;
        }
        protected set
        {
            rangeStart = value;
        }
    }

    /// <summary>
    /// FrameCount 4 with index 4 shows frame 3; -1 shows frame 0.
    /// </summary>
    public int DisplayIndex
    {
        get
        {
            if (currentIndex == -1)
            {
                return 0;
            }
            if (currentIndex >= FrameCount)
            {
                return FrameCount - 1;
            }
            return currentIndex;
        }
    }

    public ClipInfo Origin
    {
        get
        {
            return origin;
        }
        private set
        {
            origin = value;
        }
    }

    public bool Owned
    {
        get
        {
            return owned;
        }
        private set
        {
            owned = value;
        }
    }

    public Texture2D Texture
    {
        get
        {
            return texture;
        }
        set
        {
            texture = value;
        }
    }

    public SpriteEffects Effects
    {
        get
        {
            return effects;
        }
        set
        {
            effects = value;
        }
    }

    public bool Visible
    {
        get
        {
            return visible;
        }
        set
        {
            visible = value;
        }
    }

    public object Tag
    {
        get
        {
            return tag;
        }
        set
        {
            tag = value;
        }
    }

    public string Name
    {
        get
        {
            return name;
        }
        set
        {
            name = value;
        }
    }

    /// <summary>
    /// Returns Name, which starts as an empty string; the fallback is used only if Name has been
    /// set to null.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override string ToString()
    {
        return Name ?? "*** GURO SDK : error CS0023: 演算子 '??' は、オペランド型 'string' を適用できません ***";
    }

    /// <summary>
    /// AddCallback always sets FrameIndex, so the -1 default is never seen in the list.
    /// </summary>
    private class CallbackEntry
    {
        public AnimationEvent Kind;

        public bool Once;

        public bool Fired;

        public Action Callback;

        public int FrameIndex = -1;
    }

    /// <summary>
    /// Custom means a per-frame event matched by FrameIndex; the other kinds are matched on kind
    /// alone.
    /// </summary>
    public enum AnimationEvent
    {
        Custom = 0,
        Start = 1,
        End = 2,
        Update = 3
    }
}
