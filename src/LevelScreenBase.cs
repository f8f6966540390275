/*
 * Serves as the shared base for a level screen. LoadContent looks up a HUD tile map, pause and
 * menu image boxes and one more widget by key, and forwards their activation and click events
 * through this class's public events. It also caches the bounds of seven loaded elements by tile
 * type, and GetTileBounds maps any tile onto one of them through TileRules checks. IsPaused and
 * MenuActive keep each box's visibility and activity in step. LoadContent must run first, since
 * the properties, ShowMessage and GetTileBounds use fields it sets.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using LodeRunner.Tiles;
internal abstract class LevelScreenBase : ScreenBase
{
    /// <summary>
    /// Holds the same rectangle as the Bomb entry, elements[11], assigned in LoadContent.
    /// </summary>
    internal Rectangle FallbackBounds;
    internal LevelTileMap HudPanel;
    /// <summary>
    /// Backing field for MenuActive, so menu state is read from here rather than from menuBox.
    /// </summary>
    internal bool menuActiveFlag;
    private ImageBox pauseBox;
    private ImageBox menuBox;
    public event EventHandler<EventArgs> Loaded;
    public event EventHandler<EventArgs> PauseChanged;
    public event EventHandler<EventArgs> TileTriggered;
    public event EventHandler<EventArgs> HudUpdated;
    public event EventHandler<EventArgs> TileChanged;
    public event EventHandler<EventArgs> MenuToggled;
    protected readonly int MaxTileCount = 99;
    /// <summary>
    /// Filled once in LoadContent with seven keys; Dictionary.Add throws on a repeated key, so a
    /// second LoadContent call would throw.
    /// </summary>
    private readonly Dictionary<TileTypes, Rectangle> tileBounds = new Dictionary<TileTypes, Rectangle>();
    public LevelScreenBase(global::Microsoft.Xna.Framework.Game game) : 
            base(game)
    {
    }
    public abstract void ResetLevel();
    public abstract void Redraw();
    public abstract void RedrawTile(TileTypes tile);
    public abstract void AddTiles(TileTypes tile, int count);
    public abstract void RemoveTiles(TileTypes tile, int count);
    public abstract void SwapTiles(TileTypes first, TileTypes second);
    public abstract void SetTileCount(TileTypes tile, int count);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    protected override void LoadContent()
    {
        Element[] elements;
        // The widget's Activated2 is re-raised to subscribers as Loaded.
        this.GetControl<ImageWidget>(Module.q<string>(-1572322247)).Activated2 += (new EventHandler<EventArgs>(this.OnWidgetActivated));
        HudPanel = this.GetControl<LevelTileMap>(Module.p<string>(1689753037));
        HudPanel.Clicked += (new EventHandler<EventArgs>(this.OnHudClicked));
        pauseBox = this.GetControl<ImageBox>(Module.q<string>(-792495089));
        pauseBox.Clicked += (new EventHandler<EventArgs>(this.OnPauseBoxClicked));
        menuBox = this.GetControl<ImageBox>(Module.q<string>(-1369383340));
        menuBox.Clicked += (new EventHandler<EventArgs>(this.OnMenuBoxClicked));
        // The screen starts hidden and inactive until something outside this class activates it.
        IsActive = (false);
        IsVisible = (false);
        // Indices 11 and 13 to 18 are read below, so the loaded array needs at least 19 entries or
        // an IndexOutOfRangeException follows.
        elements = loader.Load<Element[]>(itemCount);
        this.tileBounds.Add(TileTypes.Bomb, elements[11].Bounds);
        this.tileBounds.Add(TileTypes.Jackhammer, elements[13].Bounds);
        this.tileBounds.Add(TileTypes.PickAxe, elements[14].Bounds);
        this.tileBounds.Add(TileTypes.BefuddlementGas, elements[15].Bounds);
        this.tileBounds.Add(TileTypes.Snare, elements[16].Bounds);
        this.tileBounds.Add(TileTypes.SlimeBucket, elements[17].Bounds);
        this.tileBounds.Add(TileTypes.KeyOrange, elements[18].Bounds);
        FallbackBounds = elements[11].Bounds;
        CapturesInput = (false);
    }
    public override void Deactivate()
    {
        base.Deactivate();
        // Clearing both flags hides the pause and menu boxes, so they are not still showing when
        // the screen comes back.
        MenuActive = (false);
        IsPaused = (false);
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ShowMessage(int level, string text)
    {
        HudPanel.Level = (level);
        // The label is cleared first so that null or empty text leaves it blank instead of keeping
        // an older message.
        HudPanel.Label = string.Empty;
        HudPanel.RowCount = 8501;
        if ((!IsEmptyText(text)))
        {
            // Level and text fill format slots 0 and 1; a format using a higher slot makes
            // string.Format throw FormatException.
            HudPanel.Label = FormatText(Module.r<string>(386299176), ((object)(level)), text);
        }
    }
    internal Rectangle GetTileBounds(TileTypes tile)
    {
        // Checks run in this order and the first match wins, so a tile that is both key-compatible
        // and a jackhammer gets the KeyOrange bounds. A tile matching none gets Rectangle.Empty.
        if ((TileRules.IsKeyCompatible(tile)))
        {
            return this.tileBounds[TileTypes.KeyOrange];
        }
        else if ((TileRules.IsJackhammer(tile)))
        {
            return this.tileBounds[TileTypes.Jackhammer];
        }
        else if ((TileRules.IsPickAxe(tile)))
        {
            return this.tileBounds[TileTypes.PickAxe];
        }
        else if ((TileRules.IsBefuddlementGas(tile)))
        {
            return this.tileBounds[TileTypes.BefuddlementGas];
        }
        else if ((TileRules.IsSnare(tile)))
        {
            return this.tileBounds[TileTypes.Snare];
        }
        else if ((TileRules.IsSlimeBucket(tile)))
        {
            return this.tileBounds[TileTypes.SlimeBucket];
        }
        else if ((TileRules.IsBigBomb(tile)))
        {
            return this.tileBounds[TileTypes.Bomb];
        }
        else
        {
            return Rectangle.Empty;
        }
    }
    internal void RaiseTileTriggered(TileTypes tile)
    {
        // Copying to a local means an unsubscribe between the null check and the call cannot leave
        // a null delegate to invoke. The tile is passed, boxed, as the sender.
        EventHandler<EventArgs> handler = (this.TileTriggered);
        if ((handler == null))
        {
            return;
        }
        handler(tile, EventArgs.Empty);
    }
    internal void RaiseTileChanged(TileTypes tile)
    {
        // TileChanged is suppressed while the menu is active, but TileTriggered is not.
        if ((MenuActive))
        {
            return;
        }
        EventHandler<EventArgs> handler = (this.TileChanged);
        if ((handler == null))
        {
            return;
        }
        handler(tile, EventArgs.Empty);
    }
    public bool IsPaused
    {
        get
        {
            // Reads only the box's activity, so the getter ignores its visibility.
            return this.pauseBox.IsActive;
        }
        set
        {
            pauseBox.IsVisible = value;
            pauseBox.IsActive = value;
        }
    }
    public bool MenuActive
    {
        get
        {
            return this.menuActiveFlag;
        }
        set
        {
            // The flag is stored apart from menuBox, which also has its visibility and activity
            // set to the same value.
            this.menuActiveFlag = value;
            menuBox.IsVisible = value;
            menuBox.IsActive = value;
        }
    }
    private void OnWidgetActivated(object sender, EventArgs e)
    {
        EventHandler<EventArgs> handler = this.Loaded;
        if (handler != null)
        {
            handler(sender, e);
        }
    }
    private void OnHudClicked(object sender, EventArgs e)
    {
        EventHandler<EventArgs> handler = this.HudUpdated;
        if (handler != null)
        {
            handler(sender, e);
        }
    }
    private void OnPauseBoxClicked(object sender, EventArgs e)
    {
        EventHandler<EventArgs> handler = this.PauseChanged;
        if (handler != null)
        {
            handler(sender, e);
        }
    }
    private void OnMenuBoxClicked(object sender, EventArgs e)
    {
        EventHandler<EventArgs> handler = this.MenuToggled;
        if (handler != null)
        {
            handler(sender, e);
        }
    }
    internal static Delegate CombineHandlers(Delegate first, Delegate second)
    {
        return Delegate.Combine(first, second);
    }
    /// <summary>
    /// Delegate.Remove returns null once the last handler is taken out.
    /// </summary>
    internal static Delegate RemoveHandler(Delegate source, Delegate value)
    {
        return Delegate.Remove(source, value);
    }
    internal static bool IsEmptyText(string text)
    {
        return string.IsNullOrEmpty(text);
    }
    internal static string FormatText(string format, object first, object second)
    {
        return string.Format(format, first, second);
    }
}
