/*
 * A level-editor game component that edits a record of tile-map levels. Initialize fetches shared
 * services, LoadContent builds the toolbar and toolbox and wires their events, and LoadLevel then
 * creates the dialog windows, resets tools and input, loads or creates a record and selects a
 * level before it enables itself. Update turns the mouse into a grid cell each frame and edits
 * only while no modal window is open; Draw renders the grid, the map, tool previews and link
 * labels. ClearState undoes LoadLevel, and the isLoaded flag makes each of the two take effect
 * only once per cycle.
 */
#pragma warning disable
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

internal partial class LevelEditor : DrawableGameComponent, IUpdatable
{
    private InputManager             input;
    private TileMapRenderer2         atlas;
    private WindowManager            componentManager;
    private AudioManager             fader;
    private LevelScreen              inputState;
    private bool                     isUnloading;
    private bool                     isLoaded;
    private DrawContext              canvas;
    private EventHandler<EventArgs>  changedHandler;
    private Point                    anchorCell;
    private BorderDrawer             cursorRenderer;
    private bool                     hasRegion;
    private int                      levelNumber;
    private int                      moveCount;
    private bool                     gridVisible;
    private Point                    cursorTile;
    private Vector2                  cursorPosition;
    private TileTypes                selectedTile;
    private RecordFile               currentLevel;
    private TileMap                  board;
    private TileMapRenderer          dashboard;
    private bool                     isDragging;
    private EditTool                 currentTool;
    private EditTool                 previousTool;
    private float                    repeatTimer;
    private bool                     fastRepeat;
    private bool                     isHovering;
    private LineSprite               cursor;
    private bool                     isAnimating;
    private Rectangle                dirtyRegion;
    private Point                    dragOrigin2;

    private const int       MaxLayers = 15;

    private LevelEditor2             cursorState;
    private MenuScreen               palette;
    private LevelSelectScreen        historyTool;
    private MainGame3                tools;
    private FileBrowserGame          blockEditor;
    private PlaylistScreen           lineEditor;
    private MenuScreen2              camera;
    private Action                   pendingAction;
    private Point                    dragOrigin;
    private bool                     hasClipboard;
    private Rectangle                hoverRect;
    private bool                     isOverlayVisible;
    private Point                    anchorLocation;
    private bool                     isLevelModified;
    private bool                     isSaveRequested;

    /// <summary>
    /// Raised at the end of ClearState unless the component is unloading.
    /// </summary>
    public  event EventHandler<EventArgs>   Changed
    {
        add
        {
            EventHandler<EventArgs> current = changedHandler;
            EventHandler<EventArgs> previous;

            // Lock-free subscribe: delegates are immutable, so Combine builds a new one, and the
            // loop retries if another thread replaced changedHandler between the read and the
            // swap.
            do
            {
                previous = current;
                EventHandler<EventArgs> combined = (EventHandler<EventArgs>) Delegate.Combine(previous, value);
                // CompareExchange returns the value the field held before; it equals previous only
                // when this thread's swap won, which ends the loop.
                current = Interlocked.CompareExchange<EventHandler<EventArgs>>(ref this.changedHandler, combined, previous);
            }
            while (current != previous);
        }

        remove
        {
            EventHandler<EventArgs> current = changedHandler;
            EventHandler<EventArgs> previous;

            // Same retry loop as add, with Delegate.Remove building the smaller invocation list.
            do
            {
                previous = current;
                EventHandler<EventArgs> reduced = (EventHandler<EventArgs>) Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange<EventHandler<EventArgs>>(ref this.changedHandler, reduced, previous);
            }
            while (current != previous);
        }
    }

    private readonly Queue<Point>                   floodQueue      = new Queue<Point>();
    private readonly List<Point>                    clickedCells    = new List<Point>();
    private          List<Point>                    pathTiles       = new List<Point>();
    /// <summary>
    /// One list of edit queues per level, indexed by level number minus one in SelectLevel.
    /// </summary>
    private readonly List<List<Queue<CellState>>>   historyStacks   = new List<List<Queue<CellState>>>();
    /// <summary>
    /// Points at the historyStacks entry for the current level rather than holding a copy, so edits
    /// recorded here stay with that level when switching levels.
    /// </summary>
    private          List<Queue<CellState>>         currentHistory  = new List<Queue<CellState>>();
    private readonly Queue<CellState>               pendingEdits    = new Queue<CellState>();
    private          Queue<CellState>               edits           = new Queue<CellState>();
    private readonly List<CellState>                appliedEdits    = new List<CellState>();
    private readonly List<CellState>                editLog         = new List<CellState>();

    /// <summary>
    /// Registers itself so other components can find it through Game.Services; AddService throws if
    /// a LevelEditor is already registered.
    /// </summary>
    public          LevelEditor            (Game game)
        : base(game)
    { game.Services.AddService(typeof(LevelEditor), this); }
    /// <summary>
    /// The five services must already be registered. The component starts disabled and hidden, and
    /// only LoadLevel turns it on.
    /// </summary>
    public override void            Initialize()
    {
        this.atlas              = (TileMapRenderer2)    this.Game.Services.GetService(typeof(TileMapRenderer2));
        this.input              = (InputManager)        this.Game.Services.GetService(typeof(InputManager));
        this.componentManager   = (WindowManager)       this.Game.Services.GetService(typeof(WindowManager));
        this.fader              = (AudioManager)        this.Game.Services.GetService(typeof(AudioManager));
        this.inputState         = (LevelScreen)         this.Game.Services.GetService(typeof(LevelScreen));
        // Static event, so RefreshToolbox can run before any level is loaded; it checks isLoaded
        // for that reason.
        ScreenManager2.ScreenChanged += new EventHandler<EventArgs>(this.RefreshToolbox);
        this.Enabled            = false;
        this.Visible            = false;
        base.Initialize();
    }
    /// <summary>
    /// Must run before LoadLevel, which calls into tools and cursorState created here.
    /// </summary>
    protected override void         LoadContent()
    {
        this.canvas             = new DrawContext(this.Game.GraphicsDevice);
        this.tools              = new MainGame3(this.Game);
        this.tools.Changed      += new EventHandler<EventArgs>(this.OnExitRequested);
        this.tools.Focused      += new EventHandler<EventArgs>(this.SaveLevelAs);
        this.tools.Blurred      += new EventHandler<EventArgs>(this.PromptNewLevel);
        this.tools.Dragged      += new EventHandler<EventArgs>(this.AddNewSlot);
        this.tools.Dropped      += new EventHandler<EventArgs>(this.InsertSlotAfterCurrent);
        this.tools.Selected2    += new EventHandler<EventArgs>(this.RequestExit);
        this.tools.Pressed      += new EventHandler<EventArgs>(this.PromptSaveChanges);
        this.tools.Loaded       += new EventHandler<EventArgs>(this.ApplyPaletteTile);
        this.tools.Unhovered    += new EventHandler<EventArgs>(this.SaveCurrentLevel);
        this.tools.Deselected2  += new EventHandler<EventArgs>(this.ConfirmDeleteSlot);
        this.tools.Expanded     += new EventHandler<EventArgs>(this.SelectPreviousSlot);
        this.tools.Moved2       += new EventHandler<EventArgs>(this.ApplyCameraPosition);
        this.tools.Released3    += new EventHandler<EventArgs>(this.PromptUnsavedChanges);
        this.tools.Hovered3     += new EventHandler<EventArgs>(this.ReopenCurrentFile);
        this.tools.Collapsed    += new EventHandler<EventArgs>(this.SelectNextSlot);
        this.tools.Opened       += new EventHandler<EventArgs>(this.ToggleSlotFlag);
        this.tools.Closed       += new EventHandler<EventArgs>(this.ApplyInspectorValues);
        this.tools.Unloaded     += new EventHandler<EventArgs>(this.PreviewLevel);
        this.tools.Resized      += new EventHandler<EventArgs>(this.ExportLevelToFile);
        this.dashboard          = new TileMapRenderer(this.Game){ UseWideSpacing = false};
        this.cursorState        = new LevelEditor2(this.Game);
        this.cursorState.Refreshed    += new EventHandler<EventArgs>(this.SyncTileBrush);
        this.cursorState.StateChanged += new EventHandler<EventArgs>(this.HandleCommand);
    }
    protected override void UnloadContent()
    {
        // Set before ClearState so that it skips raising Changed during unload.
        this.isUnloading = true;
        this.ClearState();
    }
    public override void            Update(GameTime gameTime)
    {
        // Runs before the modal check so Draw always has the cell under the mouse, even while a
        // modal is open.
        this.cursorTile = GridHelper.PointToCell(this.input.MousePosition);
        this.cursorPosition = GridHelper.CellToPixel(this.cursorTile.X, this.cursorTile.Y);
        if (!this.componentManager.IsModalOpen)
        {
            this.ProcessEditorFrame(gameTime);
            this.HandleArrowKeys();
            this.ProcessKeyboardInput();
        }
        else if (this.HasActiveSelection)
            this.ApplyMovement();
    }
    /// <summary>
    /// Returns at once if already loaded. A null or empty path keeps a new one-record file, and
    /// level is clamped in SelectLevel.
    /// </summary>
    public void                     LoadLevel             (string path = null, int level = 1)
    {
        if (this.isLoaded)
            return;
        Stopwatch stopwatch = Stopwatch.StartNew();
        this.blockEditor = new FileBrowserGame(this.Game);
        this.blockEditor.PathChanged += new EventHandler<EventArgs>(this.HandlePendingAction);
        this.blockEditor.FileOpened += new EventHandler<EventArgs>(this.HandleContextChanged);
        this.blockEditor.ListCleared += new EventHandler<EventArgs>(this.ClearPendingAction);
        this.lineEditor = new PlaylistScreen(this.Game);
        this.lineEditor.SelectionChanged += new EventHandler<SelectionChangedArgs>(this.OnSlotsReordered);
        this.lineEditor.Hidden += new EventHandler<EventArgs>(this.ResetScrollOffset);
        this.palette = new MenuScreen(this.Game);
        this.palette.Finished += new EventHandler<EventArgs>(this.PickPaletteTile);
        this.historyTool = new LevelSelectScreen(this.Game);
        this.historyTool.LevelChanged += new EventHandler<EventArgs>(this.ReadInspectorValues);
        this.camera = new MenuScreen2(this.Game);
        this.camera.Activated2 += new EventHandler<EventArgs>(this.ReadCameraPosition);
        this.tools.Uninitialize();
        // Recreated on every load because ClearState disposes both.
        this.cursorRenderer = new BorderDrawer(){ CornerSize = 22, Opacity = 0.6f };
        this.cursor = new LineSprite(){ Thickness = 2};
        this.cursorState.Uninitialize();
        // Orientation is passed negated from the settings flag; ClearState writes back the
        // negation of IsEditing, so the two calls round-trip the toolbox layout.
        this.cursorState.PlaceActors(!SettingsManager.Settings.HorizontalToolbox,
                        SettingsManager.Settings.ToolboxPosition.X,
                        SettingsManager.Settings.ToolboxPosition.Y);
        // Editor and toolbox start on the same tile so the brush and its display agree.
        this.cursorState.SelectedTile = this.selectedTile = TileTypes.PushableRock;
        this.RefreshToolbox(this, EventArgs.Empty);
        this.RaiseCommand(EditTool.Paint);
        // Set by hand so both the current and the previous tool start as Paint.
        this.previousTool = EditTool.Paint;
        this.fader.StopMusic();
        this.input.IsCursorDrawn = true;
        this.input.IsGamePadEnabled = true;
        // A fresh record with one created entry. OpenLevelFile then loads the given file when a
        // path was passed.
        this.currentLevel = new RecordFile();
        this.currentLevel.CreateRecord();
        if (!String.IsNullOrEmpty(path))
            this.OpenLevelFile(path);
        // Must come before SelectLevel, which reads historyStacks at the selected level's index.
        this.RebuildSlotQueues();
        this.SelectLevel(level);
        stopwatch.Stop();
        // Set last, so RefreshToolbox and ClearState stay no-ops until loading has finished.
        this.isLoaded = true;
        this.Enabled = true;
        this.Visible = true;
    }
    public void ClearState()
    {
        // Guard makes repeated calls harmless and pairs each ClearState with one LoadLevel.
        if (!this.isLoaded)
            return;
        this.isLoaded = false;
        this.Enabled = false;
        this.Visible = false;
        this.currentLevel.DisposeRecords();
        this.board = null;
        this.ResetSelection();
        this.historyStacks.Clear();
        this.edits.Clear();
        this.clickedCells.Clear();
        this.floodQueue.Clear();
        this.appliedEdits.Clear();
        this.cursorRenderer.Dispose();
        this.cursor.Dispose();
        this.hasRegion = false;
        this.levelNumber = 0;
        this.moveCount = 0;
        this.pendingAction = null;
        this.isAnimating = false;
        this.isDragging = false;
        this.componentManager.FlagWindowsExcept(new DraggablePanel[5]
        {
            this.palette,
            this.historyTool,
            this.blockEditor,
            this.lineEditor,
            this.camera
        });
        this.cursorState.RequestClose();
        this.tools.RequestClose();
        // Persists toolbox position and orientation for the next LoadLevel to restore.
        SettingsManager.Settings.ToolboxPosition      = this.cursorState.Location;
        SettingsManager.Settings.HorizontalToolbox    = !this.cursorState.IsEditing;
        if (this.isUnloading)
            return;
        // Copied to a local so a concurrent unsubscribe between the null check and the call cannot
        // leave a null delegate to invoke.
        EventHandler<EventArgs> handler = this.changedHandler;
        if (handler == null)
            return;
        handler(this, EventArgs.Empty);
    }
    /// <summary>
    /// LoadLevel returns early if still loaded, so on a loaded editor this only re-applies the
    /// tool, input and visibility state; after ClearState it reloads level 1 of a new record.
    /// </summary>
    public void Restart()
    {
        this.LoadLevel();
        this.tools.Uninitialize();
        this.cursorState.Uninitialize();
        this.input.IsCursorDrawn = true;
        this.input.IsGamePadEnabled = true;
        this.Enabled = true;
        this.Visible = true;
    }

    /// <summary>
    /// In full-screen mode the toolbox is left alone; otherwise it is placed again from its stored
    /// relative coordinates.
    /// </summary>
    private void RefreshToolbox(object sender, EventArgs e)
    {
        if (!this.isLoaded)
            return;
        if (!ScreenManager2.FullScreen)
            this.cursorState.PlaceCursor(this.cursorState.RelativeX, this.cursorState.RelativeY);
    }
    /// <summary>
    /// Commits a pending selection move first so it lands on the level it was made on.
    /// </summary>
    private void SelectLevel                (int level)
    {
        if (this.HasActiveSelection)
            this.ApplyMovement();
        // Keeps the index within 1..Count: with five records, 0 becomes 1 and 9 becomes 5.
        level = (int) MathHelper.Clamp(level, 1f, this.currentLevel.Count);
        this.board = this.currentLevel[level];
        this.atlas.LoadTextures(this.board.Scene, this.board.Lives, true);
        this.RefreshLevelView();
        this.tools.SetMenuVisible(this.board.IsEnabled);
        this.tools.SetHudValue(this.board.Level);
        // Pending edits belong to the previous level and are dropped.
        this.edits.Clear();
        // Assumes board.Level is 1-based and that a history entry exists for it.
        this.currentHistory = this.historyStacks[this.board.Level - 1];
        this.cursorState.SetCursorTexture(this.atlas.frameTexture);
    }
    public override void            Draw(GameTime gameTime)
    {
        this.canvas.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);
        this.atlas.DrawGrid(this.canvas, this.gridVisible);
        // While historyTool is enabled, the tile map is not drawn.
        if (!this.historyTool.IsEnabled)
            this.DrawTileMap();
        if (!this.componentManager.IsModalOpen)
        {
            if (this.currentTool == EditTool.Line)
            {
                if (this.pathTiles.Count != 0)
                {
                    int index = 0;
                    // With Shift held, the loop steps by two and outlines every second path cell:
                    // five cells give borders at indices 0, 2 and 4.
                    while (index < this.pathTiles.Count)
                    {
                        Vector2 position = GridHelper.PointToPixel(this.pathTiles[index]);
                        // 22 is the cell size in pixels used for every cell border here.
                        this.cursorRenderer.DrawBorder(this.canvas, new Rectangle((int) position.X, (int) position.Y, 22, 22), true, Color.White);
                        index += this.input.IsShiftDown() ? 2 : 1;
                    }
                    if (SettingsManager.IsAllowed)
                        this.cursor.Draw(this.canvas, Color.PaleVioletRed);
                }
            }
            else if (this.currentTool == EditTool.Block)
            {
                this.cursorRenderer.DrawBorder(this.canvas, this.dirtyRegion, true, Color.White);
                // Inset by 11 (half a cell) on each side and shrunk by 22, so the thick outline
                // runs through the centres of the region's corner cells.
                if (SettingsManager.IsAllowed)
                    this.cursorRenderer.DrawThickBorder(this.canvas, new Rectangle(this.dirtyRegion.X + 11, this.dirtyRegion.Y + 11, this.dirtyRegion.Width - 22, this.dirtyRegion.Height - 22), false, 2, Color.PaleVioletRed);
            }
            else if (this.currentTool == EditTool.SelectRegion)
                this.DrawTiles(this.canvas);
            // The non-short-circuit | makes both TryAdjustTiles and TryShowMoveHints run every
            // frame; the plain hover border appears only when neither returns true.
            if (this.CanEditAtCursor() && !(this.TryAdjustTiles() | this.TryShowMoveHints()))
                this.cursorRenderer.DrawBorder(this.canvas, new Rectangle((int) this.cursorPosition.X, (int) this.cursorPosition.Y, 22, 22), true, Color.WhiteSmoke);
            // Link and index overlays appear only with AdjustSettings active and the mouse inside
            // the play area.
            if (this.currentTool == EditTool.AdjustSettings && GridHelper.PlayArea.Contains(this.input.MousePosition))
            {
                // A switch tile draws a link to each point the board returns for it, each labelled
                // with that point's index.
                if (TileRegistry.IsSwitchTile(this.board.ReadTileType(this.cursorTile.X, this.cursorTile.Y)))
                {
                    foreach (Point link in this.board.EnumeratePoints(this.cursorTile.X, this.cursorTile.Y))
                    {
                        this.DrawCursorLink(this.cursorTile, link);
                        this.DrawTileLabel(link.X, link.Y, this.board.GetTileIndex(link.X, link.Y));
                    }
                }
                // A door links to every Bungler sharing its index, and all are labelled with the
                // door's index.
                if (this.board.GetTileAt(this.cursorTile.X, this.cursorTile.Y) == TileTypes.BunglerEntryDoor)
                {
                    int doorIndex = this.board.GetTileIndex(this.cursorTile.X, this.cursorTile.Y);
                    foreach (Point enemy in this.board.FindTilePositions(TileTypes.Bungler, doorIndex))
                    {
                        this.DrawCursorLink(this.cursorTile, enemy);
                        this.DrawTileLabel(enemy.X, enemy.Y, doorIndex);
                    }
                }
                TileInfo2 actor;
                // The reverse direction: a Bungler under the cursor links to the doors with its
                // index.
                if (this.board.TryGetActorAt(this.cursorTile.X, this.cursorTile.Y, out actor))
                {
                    if (actor.TileType == TileTypes.Bungler)
                    {
                        foreach (Point door in this.board.FindTilePositions(TileTypes.BunglerEntryDoor, actor.Index))
                        {
                            this.DrawCursorLink(this.cursorTile, door);
                            this.DrawTileLabel(door.X, door.Y, actor.Index);
                        }
                    }
                }
                // Impassable tiles whose renderer has HasIndex show their own index label.
                if (!this.board.IsPassable(this.cursorTile.X, this.cursorTile.Y, true))
                {
                    TileInfo info = TileRegistry.GetRenderer(this.board.GetTopTile(this.cursorTile.X, this.cursorTile.Y));
                    if (info.HasIndex)
                        this.DrawTileLabel(this.cursorTile.X, this.cursorTile.Y, this.board.GetTileIndex(this.cursorTile.X, this.cursorTile.Y));
                }
            }
        }
        // Drawn last in the batch so it sits on top; End then flushes the deferred sprites.
        this.DrawDebugOverlay();
        this.canvas.End();
    }
}
