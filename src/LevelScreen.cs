/*
 * Runs one level session as a MonoGame drawable component. Initialize pulls shared services from
 * the game's service container, and LoadContent builds two overlays, a numbered command router, a
 * HUD button and shader and texture resources. StartSession takes a LevelState, loads the level,
 * optionally sets up replay recording or playback, and switches the component on. ResetSession
 * reverses that, clears per-level state through ClearLevel and reports the end through an event.
 * The isActive flag pairs the two calls, so a second StartSession or ResetSession in a row does
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using LodeRunner.Tiles;
using RecordMap = System.Collections.Concurrent.ConcurrentDictionary<ushort, System.Collections.Generic.List<SaveRecord>>;

internal partial class LevelScreen : DrawableGameComponent, IUpdatable, IRestartable, ILevelListener, IPausable
{
    #region Fields
    private readonly Game game;
    private InputManager inputState;
    private TileMapRenderer2 View;
    private ContentLoader2 contentLoader;
    private WindowManager dialogs;
    private AudioManager Audio;
    private LevelComponent assetLoader;
    /// <summary>
    /// isUnloading is set only by UnloadContent. It makes ResetSession stop before raising its
    /// end-of-session events.
    /// </summary>
    private bool isUnloading, exitRequested;
    private DrawContext canvas;
    /// <summary>
    /// isActive is true from StartSession until ResetSession. Both methods return early when it
    /// already has the value they would set.
    /// </summary>
    private bool isActive, isFrozen;
    private Point lastMousePosition;
    private double countdownSeconds;
    private float holdMilliseconds, offsetX, offsetY;
    private BitmapFont font;
    private BorderDrawer animator;
    /// <summary>
    /// The value 10 is reused as the DrawOrder, as command id 10, and as the reset value for
    /// maxDepth in ClearLevel.
    /// </summary>
    private const int CellPadding = 10;
    private Texture2D backgroundTexture;
    private Point cursorCell;
    private Effect ShaderEffect;
    private EffectParameter effectParameter;
    private const int DefaultCapacity = 5;
    private bool ExitOpened;
    private int lastX, itemCount;
    private const decimal ElapsedThreshold = 0.45m;
    private float midiTimerMs;
    private AudioManager.AudioTracks currentTrack;
    private EventHandler<EventArgs> inputHandler;
    private readonly int minRow, minColumn, maxColumn, maxRow;
    private TileMap level;
    private bool forceDraw;
    private int activeLevel;
    private bool isBusy;
    private int deathCount;
    private TileTypes pendingTile;
    private readonly List<SpriteAnimator> activeBricks, enemyTiles, brickTiles;
    private readonly Dictionary<Point, SpriteAnimator> actorsByCell;
    private readonly int[] cellValues;
    private int frameCounter;
    private readonly List<TileEntry> pendingOperations;
    private readonly Dictionary<Point, SpriteAnimator> activeTiles2;
    private int column;
    private int playerY;
    private int maxDepth;
    private EdgeMode edgeMode;
    private Texture2D backTexture;
    private int lastLevelIndex;
    private LodeRunner.Size mapSize;
    private Texture2D foreground;
    private EffectParameter effectParameterTwo, effectParameterThree;
    private JakeOverlay levelView;
    private WesOverlay offlineClient;
    private TileSprite activeScreen;
    private MenuScene chatService;
    private bool isConfirmed;
    private MainScene roomService;
    private LevelState session;
    private PlaylistScreen matchService;
    private Action onExit;
    private NoticeScreen MenuChoices;
    private FileBrowserGame readyService;
    private InteractiveButton hud;
    private Action onContinue;
    private readonly Stopwatch stopwatch;
    private bool isBusy2;
    private decimal elapsedMilliseconds;
    private const decimal FrameStep = 16m;
    private bool isLoading;
    private bool isLoaded;
    /// <summary>
    /// Holds the replay records for the current session. It is either a fresh map or the session's
    /// stored Records when replaying.
    /// </summary>
    private RecordMap actorsByKey;
    private readonly List<SpriteAnimator> completedBricks, effectSprites, doorTiles, activeTiles, hiddenTiles, dyingBricks;
    private MessageSerializer commandRouter;
    /// <summary>
    /// Chunk key of the replay record currently in use. ResetSession resets it, and chunkCount, to
    /// 0.
    /// </summary>
    private ushort currentChunk;
    private ushort chunkCount;
    private bool isFalling, hasPendingUpdate;
    private int pendingCount;
    private bool isPaused, isEnding;
    private PhotonNetworkComponent gameServices;
    private int bonus, checksumSeed;
    private bool isSpeedBoosted, isConnected;
    public List<Actor> guards;
    private bool isGridVisible;
    private int cycleCount;
    private TileTypes currentTile;
    private Action onRetry;
    private bool isHeld;
    private int respawnCount, currentEntityIndex;
    private readonly int maxEnemies, maxAttempts;
    private readonly string levelName;
    private readonly ushort gridWidth;
    private ushort minX, maxX;
    private List<uint> checksums;
    private int attemptCount, lastLevel;
    private readonly FakeTarget[] fakeTargets;
    private readonly ushort borderSize;
    private ushort firstLevel, highestLevel;
    private List<int> pendingIds;
    private ushort bestScore;
    #endregion

    #region Properties
    public event EventHandler<PhaseChangedArgs> ConnectionChanged;
    public event EventHandler<EventArgs> Stopped;
    protected internal Point PlayerTile
    {
        // Builds the cell from column and playerY, so it reads (1, 1) right after ClearLevel.
        get
        {
            return new Point(column, playerY);
        }
    }
    #endregion

    #region Initialization
    /// <summary>
    /// Fetches services in two groups around base.Initialize. DrawableGameComponent.Initialize
    /// calls LoadContent, which loads through contentLoader, so contentLoader has to be fetched
    /// first. The services fetched afterwards are not used inside LoadContent.
    /// </summary>
    public override void Initialize()
    {
        // Sets DrawOrder to 10 through the CellPadding constant.
        DrawOrder = CellPadding;
        contentLoader = (ContentLoader2)Game.Services.GetService(typeof(ContentLoader2));
        inputState = (InputManager)Game.Services.GetService(typeof(InputManager));
        // The component stays idle and hidden until StartSession turns it on.
        Enabled = false;
        Visible = false;
        base.Initialize();
        dialogs = (WindowManager)Game.Services.GetService(typeof(WindowManager));
        Audio = (AudioManager)Game.Services.GetService(typeof(AudioManager));
        View = (TileMapRenderer2)Game.Services.GetService(typeof(TileMapRenderer2));
        assetLoader = (LevelComponent)Game.Services.GetService(typeof(LevelComponent));
        gameServices = (PhotonNetworkComponent)Game.Services.GetService(typeof(PhotonNetworkComponent));
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void LoadContent()
    {
        canvas = new DrawContext(Game.GraphicsDevice);
        font = contentLoader.Load<BitmapFont>(902, null);
        levelView = new JakeOverlay(game);
        // Both overlays wire the same handlers to five of their six events. For Toggled, levelView
        // calls OnSessionClosed and offlineClient calls OnDisconnected.
        levelView.TileRaised += OnRunnerKilled;
        levelView.StateChanged += OnGameStateChanged;
        levelView.Stopped += OnExtraLife;
        levelView.LevelReset += HandleTimeout;
        levelView.Toggled += OnSessionClosed;
        levelView.Collected += OnRestartLevel;
        offlineClient = new WesOverlay(game);
        offlineClient.TileRaised += OnRunnerKilled;
        offlineClient.StateChanged += OnGameStateChanged;
        offlineClient.Stopped += OnExtraLife;
        offlineClient.LevelReset += HandleTimeout;
        offlineClient.Toggled += OnDisconnected;
        offlineClient.Collected += OnRestartLevel;
        // Maps command ids 1 to 12 to handlers with typed parameters. Id 10 is written through
        // CellPadding, whose value is 10. ResetSession empties the router's queue with ClearQueue.
        commandRouter = new MessageSerializer();
        commandRouter.RegisterHandler(1, new Action<bool>(ApplyPause));
        commandRouter.RegisterHandler(2, new Action<short>(SpawnTile));
        commandRouter.RegisterHandler(3, new Action<byte>(ActivatePlayer));
        commandRouter.RegisterHandler(4, new Action(AdvanceTurn));
        commandRouter.RegisterHandler(5, new Action<short, byte, byte>(PlaceTile));
        commandRouter.RegisterHandler(6, new Action(RefreshTiles));
        commandRouter.RegisterHandler(7, new Action<int>(BeginLevel));
        commandRouter.RegisterHandler(8, new Action<short, short>(ReplaceTile));
        commandRouter.RegisterHandler(9, new Action<bool, short>(SetTileFlag));
        commandRouter.RegisterHandler(CellPadding, new Action<decimal>(SetScale));
        commandRouter.RegisterHandler(11, new Action(ClearBoard));
        commandRouter.RegisterHandler(12, new Action<short, byte, byte>(FillTile));
        hud = new InteractiveButton(Game);
        hud.Clicked2 += OnPauseGame;
        hud.Released2 += OnLevelSelected;
        hud.Entered2 += ShowScoreBoard;
        hud.Hovered2 += OnRestartRequested;
        hud.Exited2 += ShowPauseOptions;
        hud.Pressed += ConfirmQuit;
        ShaderEffect = contentLoader.Load<Effect>(871, null);
        // Looks up three shader parameters by the names returned from _DI.
        effectParameterTwo = ShaderEffect.Parameters[_DI(-3055469)];
        effectParameterThree = ShaderEffect.Parameters[_DI(1011931346)];
        effectParameter = ShaderEffect.Parameters[_DI(-1489108543)];
        // A 640 by 480 texture owned by this component and disposed in UnloadContent.
        foreground = new Texture2D(GraphicsDevice, 640, 480);
        backTexture = contentLoader.Load<Texture2D>(1000, null);
        // Reads the size of the first frame in the Frame array loaded under id 1000, the same id
        // used for backTexture. Indexing with [0] throws if the array is empty.
        mapSize = ((Frame[])contentLoader.Load<Frame[]>(1000, null))[0].Size;
    }
    protected override void UnloadContent()
    {
        // Set before ResetSession runs, so ResetSession returns before raising ConnectionChanged
        // or Stopped and leaves session assigned.
        isUnloading = true;
        // The null-conditional calls cover the case where LoadContent never created these
        // textures.
        backTexture?.Dispose();
        foreground?.Dispose();
        ResetSession();
        base.UnloadContent();
    }
    #endregion

    #region Game initialization
    /// <summary>
    /// Välj bana och koppla händelser.
    /// </summary>
    /// <param name="state">Banans beskrivning.</param>
    public void StartSession(LevelState state)
    {
        // Ignores the call while a session is already running; ResetSession has to run first.
        if (isActive)
        {
            return;
        }
        Stopwatch timer = Stopwatch.StartNew();
        session = state;
        MenuChoices = new NoticeScreen(Game);
        // Only non-custom sessions create these five panels. ResetSession passes the same panels
        // to FlagWindowsExcept.
        if (!state.IsCustom)
        {
            readyService = new FileBrowserGame(Game);
            readyService.FileOpened += OnGameReset;
            matchService = new PlaylistScreen(Game);
            matchService.SelectionChanged += SyncLevelIndex;
            matchService.Hidden += OnConnectionChanged;
            roomService = new MainScene(Game);
            roomService.ScreenChanged += OnSpeedChanged;
            roomService.Hidden += OnActivated;
            chatService = new MenuScene(Game);
            chatService.Submitted += SaveProgress;
            chatService.Cancelled += RefreshDisplay;
        }
        // Online sessions call PrepareLevel before LoadLevel. ResetSession makes the matching
        // ResetLevel call for the same mode.
        if (session.CurrentPhase == GameMode.ONLINE)
        {
            PrepareLevel();
        }
        deathCount = 0;
        isGridVisible = false;
        cycleCount = 0;
        LoadLevel(state.Multiplier);
        // Starts each session with an empty record map. Playback replaces it below with the
        // session's own records.
        actorsByKey = new RecordMap();
        animator = new BorderDrawer
        {
            CornerSize = 2
        };
        // A countdown of 5 seconds starts with every session.
        countdownSeconds = 5;
        isEnding = false;
        isActive = true;
        Enabled = true;
        Visible = true;
        activeScreen.IsPaused = false;
        exitRequested = false;
        inputState.IsCursorDrawn = false;
        lastMousePosition = inputState.MousePosition;
        // Playback of a stored session. Seeding the shared Random with the stored SelectedIndex
        // repeats the random sequence of the recorded run. ElementAt(0) throws if the stored map
        // is empty.
        if (session.IsHidden)
        {
            actorsByKey = session.Records;
            var firstRecord = actorsByKey.ElementAt(0);
            PhotonNetworkComponent.RandomSource = new Random(session.SelectedIndex);
            currentChunk = firstRecord.Key;
            itemCount = actorsByKey.Count;
        }
        // Recording: draws a new seed, stores it in SelectedIndex and seeds the shared Random with
        // it. A later playback that seeds from SelectedIndex then gets the same sequence. Here
        // state and session refer to the same object.
        if (CanAutoSaveReplay)
        {
            state.Records = new RecordMap();
            state.SelectedIndex = GridHelper.Rng.Next();
            PhotonNetworkComponent.RandomSource = new Random(session.SelectedIndex);
        }
        timer.Stop();
        // Restarts the session stopwatch from zero; ResetSession resets it.
        stopwatch.Restart();
    }
    /// <summary>
    /// Understöd funktion vid nollställning av banan.
    /// </summary>
    public void ResetSession()
    {
        // Returns at once when no session is running, so the teardown below runs once per session.
        if (!isActive) return;
        isActive = false;
        isFrozen = false;
        Enabled = false;
        Visible = false;
        exitRequested = true;
        inputState.IsGamePadEnabled = true;
        ClearLevel();
        // Player may be null; records are disposed only when a player exists.
        session.Player?.DisposeRecords();
        animator.Dispose();
        onExit = null;
        onRetry = null;
        Audio.StopAllSounds();
        if (session.CurrentPhase == GameMode.ONLINE) ResetLevel();
        isLoaded = false;
        // Records from playback came in with the session and are kept. Records from any other
        // session are cleared, together with the session's own map.
        if (!session.IsHidden)
        {
            actorsByKey.Clear();
            session.Records?.Clear();
        }
        isLoading = false;
        isBusy2 = false;
        commandRouter.ClearQueue();
        currentChunk = 0;
        chunkCount = 0;
        inputState.IsCursorDrawn = true;
        onContinue = null;
        midiTimerMs = 0;
        currentTrack = AudioManager.AudioTracks.None;
        isConfirmed = false;
        respawnCount = 0;
        stopwatch.Reset();
        isSpeedBoosted = false;
        isConnected = false;
        // Detaches the handler stored in inputHandler before clearing the field, so assetLoader
        // stops calling into this screen.
        assetLoader.StateChanged -= this.inputHandler;
        inputHandler = null;
        // Flags the dialog windows, passing this session's panels as the exceptions.
        dialogs.FlagWindowsExcept(new DraggablePanel[] { roomService, matchService, MenuChoices, readyService, chatService });
        hud.RequestClose();
        activeScreen.RequestClose();
        if (!session.IsHidden) { session.Records?.Clear(); }
        // When the game is unloading, no end-of-session event is raised and session is not
        // cleared.
        if (isUnloading) return;
        // Non-custom sessions report the phase, the inverse of HasKey and the playback flag
        // through ConnectionChanged. Custom sessions raise Stopped instead.
        if (!session.IsCustom)
        {
            ConnectionChanged?.Invoke(this, new PhaseChangedArgs(session.CurrentPhase, !session.HasKey, session.IsHidden));
        }
        else
        {
            Stopped?.Invoke(this, EventArgs.Empty);
        }
        // Cleared only after the events above, because their arguments are read from session.
        session = null;
    }
    private void EndGame()
    {
        // Marks the session as exiting and ending before SaveProgress runs.
        exitRequested = true;
        isEnding = true;
        SaveProgress();
    }
    #endregion

    #region Game board
    /// <summary>
    /// Tömmer sattmängdernas samlingar.
    /// </summary>
    private void ClearLevel()
    {
        // Empties every per-level list and dictionary and resets the counters, offsets and flags
        // that go with them. The player cell is reset to (1, 1), maxDepth to 10 and edgeMode to
        // eFakeTargetTopEdgeRight. ResetSession calls it after switching the component off.
        guards.Clear();
        pendingOperations.Clear();
        activeBricks.Clear();
        completedBricks.Clear();
        effectSprites.Clear();
        pendingCount = 0;
        checksumSeed = 0;
        bonus = 0;
        isFalling = false;
        holdMilliseconds = 0;
        enemyTiles.Clear();
        brickTiles.Clear();
        offsetX = offsetY = 0f;
        currentTile = TileTypes.None;
        frameCounter = 0;
        doorTiles.Clear();
        hiddenTiles.Clear();
        dyingBricks.Clear();
        activeTiles2.Clear();
        actorsByCell.Clear();
        activeTiles.Clear();
        forceDraw = false;
        isBusy = false;
        activeLevel = 0;
        pendingTile = TileTypes.None;
        lastLevelIndex = 0;
        column = 1;
        playerY = 1;
        maxDepth = CellPadding;
        edgeMode = EdgeMode.eFakeTargetTopEdgeRight;
        // Asks the input manager to reset controller vibration along with the level state.
        inputState.RequestVibrationReset();
        hasPendingUpdate = false;
        isPaused = false;
    }
    #endregion
}
