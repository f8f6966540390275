/*
 * Turns child controls into public events, loads tile frame rectangles from content and picks a
 * frame for each tile kind. OnInitialize has to run before GetFrame, ShowMessage, IsPaused or
 * IsSuspended are used, because it fetches the child renderer and sprites they touch and fills the
 * frame table. Child activations reach subscribers through private relay methods. The suspended
 * state also blocks Stopped notifications. Subclasses provide the tile placement, spawning,
 * removal and damage behaviour.
 */
using System;
using System.Collections.Generic;

using LodeRunner.Tiles;

using Microsoft.Xna.Framework;

internal abstract class TileSprite : DraggablePanel
{
    public event EventHandler<EventArgs> LevelReset;
    public event EventHandler<EventArgs> Toggled;
    public event EventHandler<EventArgs> TileRaised;
    public event EventHandler<EventArgs> StateChanged;
    public event EventHandler<EventArgs> Stopped;
    public event EventHandler<EventArgs> Collected;
    protected readonly int FrameCount2 = 99;

    /// <summary>
    /// Filled by OnInitialize with Add, which throws on a repeated key, so each listed tile kind
    /// appears once.
    /// </summary>
    private readonly Dictionary<TileTypes, Rectangle> tileFrames = new();

    /// <summary>
    /// Set from frame 11, the same bounds stored for Bomb.
    /// </summary>
    internal Rectangle BaseFrame;
    internal bool isSuspended;
    internal TileMapRenderer Messages;
    private ImageSprite pausedSprite;
    private ImageSprite suspendedSprite;

    public TileSprite(Game b)
        : base(b)
    {
    }

    public abstract void Clear();

    public abstract void Present();

    public abstract void Place(TileTypes p0);

    public abstract void Spawn(TileTypes p0, int p1);

    public abstract void Remove(TileTypes p0, int p1);

    public abstract void Replace(TileTypes p0, TileTypes p1);

    public abstract void Damage(TileTypes p0, int p1);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    protected override void OnInitialize()
    {
        // Each child event is relayed with its original sender, so handlers see the child control
        // as the sender.
        GetChild<Button>("_uRA").Ticked += RaiseLevelReset;
        Messages = GetChild<TileMapRenderer>("_sVA");
        Messages.Activated += RaiseStateChanged;
        pausedSprite = GetChild<ImageSprite>("_KjA");
        pausedSprite.Activated += RaiseToggled;
        suspendedSprite = GetChild<ImageSprite>("_sRA");
        suspendedSprite.Activated += RaiseCollected;
        // The loaded array needs at least 19 entries, since indices up to 18 are read below.
        Frame[] array = Content.Load<Frame[]>(FrameCount, null);
        tileFrames.Add(TileTypes.PickAxe, array[14].Bounds);
        tileFrames.Add(TileTypes.BefuddlementGas, array[15].Bounds);
        tileFrames.Add(TileTypes.Snare, array[16].Bounds);
        tileFrames.Add(TileTypes.SlimeBucket, array[17].Bounds);
        tileFrames.Add(TileTypes.Bomb, array[11].Bounds);
        tileFrames.Add(TileTypes.Jackhammer, array[13].Bounds);
        tileFrames.Add(TileTypes.KeyOrange, array[18].Bounds);
        BaseFrame = array[11].Bounds;
        // The panel starts hidden, disabled and without input until another part of the code turns
        // it on.
        IsEnabled = false;
        IsVisible = false;
        InputEnabled = false;
    }

    public override void Uninitialize()
    {
        base.Uninitialize();
        // The property setters run after base teardown, so the child sprites are hidden and
        // disabled as well as the flags cleared.
        IsSuspended = false;
        IsPaused = false;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ShowMessage(int b, string oh)
    {
        Messages.StartIndex = b;
        // For example, b = 3 and oh = "Caves" give "STAGE 3: Caves". A null or empty oh gives
        // empty text, but StartIndex is still set.
        Messages.Text = (string.IsNullOrEmpty(oh) ? string.Empty : string.Format("STAGE {0}: {1}", b, oh));
        Messages.Layer = 8501;
    }

    internal Rectangle GetFrame(TileTypes b)
    {
        // Key-compatible kinds win first and all use the KeyOrange frame. Other kinds are tested
        // in the order below, the first match wins, and an unmatched kind gives Rectangle.Empty
        // rather than throwing.
        if (!TileRegistry.IsKeyCompatible(b))
        {
            return TileRegistry.IsJackhammer(b) ? tileFrames[TileTypes.Jackhammer] : (
                TileRegistry.IsPickAxe(b) ? tileFrames[TileTypes.PickAxe] : (
                    TileRegistry.IsBefuddlementGas(b) ? tileFrames[TileTypes.BefuddlementGas] : (
                        TileRegistry.IsSnare(b) ? tileFrames[TileTypes.Snare] : (
                            TileRegistry.IsSlimeBucket(b) ? tileFrames[TileTypes.SlimeBucket] : (
                                TileRegistry.IsBigBomb(b) ? tileFrames[TileTypes.Bomb] : Rectangle.Empty
                            )
                        )
                    )
                )
            );
        }
        return tileFrames[TileTypes.KeyOrange];
    }

    internal void OnTileRaised(TileTypes b)
    {
        // The tile kind is passed as the boxed sender, so handlers cast sender to TileTypes.
        TileRaised?.Invoke(b, EventArgs.Empty);
    }

    internal void NotifyStopped(TileTypes b)
    {
        // While suspended, Stopped is dropped, not queued.
        if (!IsSuspended)
        {
            EventHandler<EventArgs> stopped = Stopped;
            if (stopped == null)
            {
                return;
            }
            stopped(b, EventArgs.Empty);
        }
    }

    public bool IsPaused
    {
        get
        {
            // Only the sprite's enabled flag is read, although the setter changes visibility too.
            return pausedSprite.IsEnabled;
        }
        set
        {
            pausedSprite.IsVisible = value;
            pausedSprite.IsEnabled = value;
        }
    }

    public bool IsSuspended
    {
        get
        {
            return isSuspended;
        }
        set
        {
            // The field and the sprite's visibility and enabled state are updated together so they
            // stay in step.
            isSuspended = value;
            suspendedSprite.IsVisible = value;
            suspendedSprite.IsEnabled = value;
        }
    }

    private void RaiseLevelReset(object b, EventArgs oh)
    {
        LevelReset?.Invoke(b, oh);
    }

    private void RaiseStateChanged(object b, EventArgs oh)
    {
        StateChanged?.Invoke(b, oh);
    }

    private void RaiseToggled(object b, EventArgs oh)
    {
        Toggled?.Invoke(b, oh);
    }

    private void RaiseCollected(object b, EventArgs oh)
    {
        Collected?.Invoke(b, oh);
    }
}
