/*
 * Runs the level editor component's lifecycle. The constructor registers it as a game service, and
 * Initialize gathers the shared services and leaves the component disabled and hidden. LoadContent
 * builds the toolbar and the two toolbox variants and wires up their events. StartGame creates the
 * per-session screens, selects the paint tool with a Blastable brush, builds a fresh page set,
 * optionally loads a named level, resets history and opens a page before enabling the component.
 * ResetState tears a session down only if StartGame completed. isLogging is the flag both methods
 * use to tell whether a session is open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Xna.Framework;

internal partial class LevelEditor : DrawableGameComponent, IRenderable
{
    private InputHandler inputState;
    private ThemeRenderer themeRenderer;
    private WindowManager dialogHost;
    private AudioManager audio;
    private Level2 playScreen;
    private bool isExiting;
    private bool isLogging;
    private TextSpriteBatch canvas;

    private Point cursorPosition;
    private BorderPainter burstEffect;
    private bool isLevelComplete;

    private int pendingCount;
    private int changeCount;
    private bool showGrid;

    private bool isClimbing;
    private bool isDead;

    private Point cursorCell;
    private Vector2 cursorPixel;
    private LodeRunner.Tiles.TileTypes brushTile;
    private PageSet currentLevel;
    private Level tileMap;

    private LevelTileMap hudOverlay;
    private EditorTool currentTool;
    private EditorTool previousTool;
    private float holdElapsed;
    private bool isDragging;
    private LineDrawer lineDrawer;

    private bool isWaiting;
    private Rectangle dirtyRegion;

    private Point dragOrigin;

    private const int MaxStackDepth = 15;

    private GameplayBase activeState;
    private LevelScreen2 defaultState;
    private MouseController baseState;
    private NameEntryScreen enemyManager;
    private GameplayScreen modeState;
    private PageCacheGame toolbar;
    private EditorContext editorContext;
    private PageScreen actorController;
    private OptionsScreen2 doorManager;
    private Action pendingAction;
    private Point dragOffset;
    private bool isActive;
    private Rectangle cameraBounds;
    private bool hasSelection;
    private Point mouseTile;
    private bool hasMoved;
    private bool isComplete;

    public event EventHandler<EventArgs> Cleared;

    private readonly Queue<Point> pendingTiles = new Queue<Point>();
    private readonly List<Point> visitedTiles = new List<Point>();
    private List<Point> pathPoints = new List<Point>();
    /// <summary>
    /// Holds one list of action queues per page revision. LoadLevel(int) reads the entry at
    /// Revision - 1 as currentLane, so this list must be indexable up to the highest revision that
    /// gets opened.
    /// </summary>
    private readonly List<List<Queue<ActorState>>> history = new List<List<Queue<ActorState>>>();
    private List<Queue<ActorState>> currentLane = new List<Queue<ActorState>>();
    private readonly Queue<ActorState> pendingActions = new Queue<ActorState>();
    private Queue<ActorState> activeQueue = new Queue<ActorState>();
    private readonly List<ActorState> activeItems = new List<ActorState>();
    private readonly List<ActorState> finishedItems = new List<ActorState>();

    /// <summary>
    /// Registers itself under its own type so other components can fetch it from Game.Services.
    /// </summary>
    public LevelEditor(Microsoft.Xna.Framework.Game game) : base(game) { game.Services.AddService(typeof(LevelEditor), this); }
    public override void Initialize()
    {
        themeRenderer = (ThemeRenderer)Game.Services.GetService(typeof(ThemeRenderer));
        inputState = (InputHandler)Game.Services.GetService(typeof(InputHandler));
        dialogHost = (WindowManager)Game.Services.GetService(typeof(WindowManager));
        audio = (AudioManager)Game.Services.GetService(typeof(AudioManager));
        playScreen = (Level2)Game.Services.GetService(typeof(Level2));
        // Keeps the toolbox inside the visible area whenever the display layout changes.
        DisplayManager.LayoutChanged += new EventHandler<EventArgs>(OnViewportChanged);
        // Starts disabled and hidden. StartGame turns both on, so Update and Draw are not called
        // until a session opens.
        Enabled = false;
        Visible = false;
        base.Initialize();
    }

    protected override void LoadContent()
    {
        canvas = new TextSpriteBatch(Game.GraphicsDevice);
        toolbar = new PageCacheGame(Game);
        toolbar.CancelRequested += new EventHandler<EventArgs>(OnExitRequested);
        toolbar.FlipRequested += new EventHandler<EventArgs>(OnApplySettings);
        toolbar.ResetRequested += new EventHandler<EventArgs>(OnExportRequested);
        toolbar.RotateRequested += new EventHandler<EventArgs>(OnToggleGrid);
        toolbar.SelectAllRequested += new EventHandler<EventArgs>(SyncSettings);
        toolbar.ClearRequested += new EventHandler<EventArgs>(OnWindowClosing);
        toolbar.SaveRequested += new EventHandler<EventArgs>(OnLoadRequested);
        toolbar.LoadRequested += new EventHandler<EventArgs>(OnSaveRequested);
        toolbar.ExportRequested += new EventHandler<EventArgs>(OnLevelChanged);
        toolbar.ImportRequested += new EventHandler<EventArgs>(OnCountsChanged);
        toolbar.ZoomInRequested += new EventHandler<EventArgs>(OnAddPage);
        toolbar.ZoomOutRequested += new EventHandler<EventArgs>(OnInsertPage);
        toolbar.PanRightRequested += new EventHandler<EventArgs>(OnConfirmDelete);
        toolbar.RedoRequested += new EventHandler<EventArgs>(SaveLevel);
        toolbar.PanUpRequested += new EventHandler<EventArgs>(OnClearPages);
        toolbar.UndoRequested += new EventHandler<EventArgs>(OnSaveLevel);
        toolbar.PanLeftRequested += new EventHandler<EventArgs>(OnLaunchClicked);
        toolbar.RefreshRequested += new EventHandler<EventArgs>(OnNewLevelRequested);
        toolbar.PanDownRequested += new EventHandler<EventArgs>(OnNextPage);
        defaultState = new LevelScreen2(Game);
        defaultState.Refreshed += new EventHandler<EventArgs>(OnToolChanged);
        defaultState.Changed += new EventHandler<EventArgs>(OnPaintToolSelected);
        defaultState.Completed += new EventHandler<EventArgs>(OnResetState);
        baseState = new MouseController(Game);
        baseState.Refreshed += new EventHandler<EventArgs>(OnToolChanged);
        baseState.Changed += new EventHandler<EventArgs>(OnPaintToolSelected);
        baseState.Completed += new EventHandler<EventArgs>(OnResetState);
        // The saved HorizontalToolbox setting picks which toolbox is active. ResetState writes it
        // back from CanStep, so the choice carries over to the next load.
        activeState = SettingsStore.CurrentSettings.HorizontalToolbox ? (GameplayBase)baseState : defaultState;

        hudOverlay = new LevelTileMap(Game) { WideStride = false };
    }

    protected override void UnloadContent()
    {
        // isExiting is set before ResetState runs, so ResetState skips raising Cleared during
        // unload.
        isExiting = true;
        ResetState();
    }

    public override void Update(GameTime gameTime)
    {
        // The cell and its pixel position are refreshed every frame before any input is read, so
        // the handlers below see the pointer's current cell.
        cursorCell = GridHelpers.ToGridCell(inputState.PointerPosition);
        cursorPixel = GridHelpers.GridCellToPosition(cursorCell.X, cursorCell.Y);

        // When the dialog host needs no refresh, input is handled and the frame ends here.
        // Otherwise input is skipped and only a pending tile move is committed.
        if (!dialogHost.NeedsRefresh)
        {
            ProcessInput(gameTime);
            HandleArrowKeys();
            ProcessCommandKeys();
            return;
        }

        if (HasPendingTiles) CommitMove();
    }

    public void StartGame(string levelId=null, int page=1)
    {
        // isLogging is set only at the end, so a call made while a session is open returns at
        // once.
        if (isLogging) return;

        var stopwatch = Stopwatch.StartNew();

        // These screens are created new for each session. ResetState passes them to
        // dialogHost.MarkRemoved when the session ends.
        editorContext = new EditorContext(Game);
        editorContext.FileChanged += new EventHandler<EventArgs>(InvokePendingAction);
        editorContext.Dismissed += new EventHandler<EventArgs>(RefreshFromContext);
        editorContext.Refreshed += new EventHandler<EventArgs>(ClearPendingAction);

        actorController = new PageScreen(Game);
        actorController.PageChanged += new EventHandler<PageChangedEventArgs>(RefreshLevelTiles);
        actorController.Closing += new EventHandler<EventArgs>(ResetCursor);
        enemyManager = new NameEntryScreen(Game);
        enemyManager.Confirmed += new EventHandler<EventArgs>(OnImportCompleted);
        modeState = new GameplayScreen(Game);
        modeState.Changed += new EventHandler<EventArgs>(OnSettingsChanged);
        doorManager = new OptionsScreen2(Game);
        doorManager.StateChanged += new EventHandler<EventArgs>(LoadSettings);

        toolbar.Activate();

        burstEffect = new BorderPainter() { BorderThickness = 22, Opacity = 0.6f };
        lineDrawer = new LineDrawer() { Height = 2 };

        activeState.Activate();
        activeState.PlaceWithinBounds(SettingsStore.CurrentSettings.ToolboxPosition.X, SettingsStore.CurrentSettings.ToolboxPosition.Y);
        // The chained assignment gives the toolbox and brushTile the same starting tile,
        // Blastable.
        activeState.TileType = brushTile = LodeRunner.Tiles.TileTypes.Blastable;

        // Called directly so the toolbox is placed within the current layout without waiting for a
        // LayoutChanged event.
        OnViewportChanged(this, EventArgs.Empty);
        SetTool(EditorTool.Paint);
        previousTool = EditorTool.Paint;
        audio.StopMusic();

        inputState.IsEnabled = true;
        inputState.UseGamePadCursor = true;

        // A new page set gets one empty page, so LoadLevel(page) has a page to clamp to even when
        // no levelId is given.
        currentLevel = new PageSet();
        currentLevel.AddNewPage();

        if (!string.IsNullOrEmpty(levelId))
        {
            LoadLevel(levelId);
        }
        // History is reset after any named level loads and before a page is opened, because
        // LoadLevel(int) indexes history by the opened page's revision.
        ResetHistory();
        LoadLevel(page);

        stopwatch.Stop();
        isLogging = true;

        Enabled = true;
        Visible = true;
    }

    public void ResetState()
    {
        // Returns unless a session is open, so repeated calls do nothing. This includes the call
        // from UnloadContent after a session has already ended.
        if (!isLogging) return;

        isLogging = false;
        Enabled = false;
        Visible = false;

        currentLevel.Reset();
        tileMap = null;

        ClearSelection();
        history.Clear();
        activeQueue.Clear();
        visitedTiles.Clear();
        pendingTiles.Clear();
        activeItems.Clear();

        burstEffect.Dispose();
        lineDrawer.Dispose();

        isLevelComplete = false;
        pendingCount = 0;
        changeCount = 0;
        pendingAction = null;
        isWaiting = false;
        isClimbing = false;

        dialogHost.MarkRemoved(new ScreenBase[] { enemyManager, modeState, editorContext, actorController, doorManager });

        activeState.Reset();
        toolbar.Reset();
        // The toolbox's position and orientation are saved here. StartGame restores the position
        // and LoadContent restores the orientation.
        SettingsStore.CurrentSettings.ToolboxPosition = activeState.Location;
        SettingsStore.CurrentSettings.HorizontalToolbox = !activeState.CanStep;

        if (!isExiting)
        {
            // Copying the handler to a local before the null check means a subscriber removed in
            // between cannot cause a call through null.
            EventHandler<EventArgs> handler = Cleared;
            if (handler != null) handler(this, EventArgs.Empty);
        }
    }

    public void Restart()
    {
        // StartGame returns early while a session is open, so the toolbar, toolbox, input flags
        // and visibility are set again explicitly afterwards.
        StartGame(null, 1);
        toolbar.Activate();
        activeState.Activate();
        inputState.IsEnabled = true;
        inputState.UseGamePadCursor = true;
        Enabled = true;
        Visible = true;
    }

    private void OnViewportChanged(object sender, EventArgs e)
    {
        // Skipped while the display itself still needs a refresh. Otherwise the toolbox is placed
        // again at its current local position, within the new bounds.
        if (!DisplayManager.NeedsRefresh) activeState.PlaceWithinBounds(activeState.LocalX, activeState.LocalY);
    }

    private void LoadLevel(int page)
    {
        // A pending tile move is committed and the pending queue split before tileMap is switched
        // to another page.
        if (HasPendingTiles)
        {
            CommitMove();
            SplitPendingQueue();
        }
        // Pages are numbered from 1. For example, with 3 pages a request for page 0 becomes 1 and
        // a request for page 7 becomes 3.
        page = (int)MathHelper.Clamp(page, 1f, currentLevel.PageCount);
        tileMap = currentLevel[page];

        themeRenderer.LoadTheme(tileMap.Style, tileMap.Lives, true);
        toolbar.SetToggleState(tileMap.IsLocked);
        toolbar.SetLevel(tileMap.Revision);
        activeState.SetTexture(themeRenderer.spriteTexture);

        // Revision is 1-based, so revision 1 selects history[0]. activeQueue is cleared so queued
        // actions from the previous page are not replayed on this one.
        currentLane = history[tileMap.Revision - 1];
        activeQueue.Clear();
    }
}
