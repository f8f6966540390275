/*
 * Runs one level session as a game component that is drawn and updated only while a session is
 * active. The constructor registers the instance as a game service. Initialize fetches the other
 * services and leaves the component disabled and hidden. LoadContent creates the HUD screens,
 * wires their events, loads the font, effect and textures, and maps message ids to handlers on the
 * serializer. StartLevel then takes a GameSession, builds per-session screens and timers, and
 * enables the component. ClearState undoes that work, raises Reset or StatusChanged, and drops the
 * session; the isInitialized flag keeps these two calls paired.
 */
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;

internal partial class Level2 : Microsoft.Xna.Framework.DrawableGameComponent, IRenderable, IUpdatable, IResettable, ILevelHost
{
	private readonly Game game;
	private InputHandler input;
	private ThemeRenderer themeRenderer;
	private AssetLoader contentLoader;
	private WindowManager screenManager;
	private AudioManager soundPlayer;
	private LevelScreen gameSession;
	/// <summary>
	/// Set only by UnloadContent. When it is true, ClearState returns before raising any event and
	/// keeps the session reference.
	/// </summary>
	private bool isLoaded;
	private bool exitRequested;
	private TextSpriteBatch renderer;
	/// <summary>
	/// Backing delegate for StatusChanged. The accessors swap it atomically, and ClearState reads
	/// it into a local before invoking it.
	/// </summary>
	private EventHandler<LevelEventArgs> statusChangedHandler;
	private EventHandler<EventArgs> resetHandler;
	/// <summary>
	/// StartLevel sets this flag and ClearState clears it. Each returns at once if the flag already
	/// has the value it would set, so a second start or a second clear does nothing.
	/// </summary>
	private bool isInitialized;
	private bool isActive;
	/// <summary>
	/// Pointer position captured when the level starts.
	/// </summary>
	private Point cameraOffset;
	private double bonusTimer;
	private float holdTimer;
	private float idleTimer;
	private float actionTimer;
	private BitmapFont font;
	private BorderPainter effectBatch;
	private Texture2D backgroundTexture;
	/// <summary>
	/// Derived from the session's elapsed minutes in StartLevel.
	/// </summary>
	private double bonusStep;
	private Point playerTile;
	private Effect effect;
	private EffectParameter effectParameter;
	private const int InitialLives = 5;
	private bool hasFossil;
	/// <summary>
	/// Number of packet queues the session brought with it, recorded only when the session is
	/// visible.
	/// </summary>
	private int capacity;
	private float musicDelay;
	private AudioManager.AudioTracks currentTrack;
	private EventHandler<EventArgs> sessionChanged;
	private Level level;
	private bool hideTiles;
	private int currentLevel;
	private bool hasPendingSpawn;
	private int frameCounter2;
	private readonly List<SpriteAnimation> actors;
	private readonly List<SpriteAnimation> activeEffects;
	private readonly List<SpriteAnimation> ladders;
	private readonly Dictionary<Point, SpriteAnimation> cells;
	/// <summary>
	/// Holds one entry per grid column.
	/// </summary>
	private readonly int[] columnLimits;
	private int cursor;
	private readonly List<Level2.CacheEntry> pendingTiles;
	private readonly Dictionary<Point, SpriteAnimation> cellSprites;
	private Texture2D spriteSheet;
	private LodeRunner.Size levelSize;
	private Texture2D renderTarget;
	private EffectParameter projectionParameter;
	private EffectParameter worldParameter;
	private GameSession state;
	private readonly Stopwatch frameTimer;
	private bool isFinished;
	private decimal carryMs;
	private bool isCompleted;
	private bool isPending;
	/// <summary>
	/// Recreated on each StartLevel. For a visible session it is replaced by the session's own
	/// packetQueues, and ClearState leaves those queues uncleared.
	/// </summary>
	private ConcurrentDictionary<ushort, List<Packet>> messageQueues;
	private MessageSerializer codec;
	private ushort currentKey;
	private ushort checksumSlot;
	private bool isSaving;
	private bool hasExitOpened;
	private int deathCount;
	private bool isPaused;
	private bool isDirty;
	private int bombCount;
	private int activeCount;
	private int frameTicks;
	private bool hasPendingEdit;
	private bool isFlushed;
	private bool isLocked;
	public List<Actor> Entities;
	private bool hasSpawnedPlayer;
	private int frameCounter;
	private Action clearAction;
	private int stageNumber;
	private const int AudioTrackOffset = 10;
	/// <summary>
	/// Together with the next three fields, this bounds a 1-based grid running from 1 to
	/// GridHelpers.Columns and from 1 to GridHelpers.Rows. ResetLevelData puts the cursor back at
	/// the first column and row.
	/// </summary>
	private readonly int lastRow;
	private readonly int firstColumn;
	private readonly int lastColumn;
	private readonly int firstRow;
	private int column;
	private int cursorY;
	private int speedCounter;
	private Level2.FakeTargetEdge edge;
	private JakePerilScreen jakePerilHud;
	private DualPerilScreen dualPerilHud;
	private LevelScreenBase currentScene;
	private TextEditScreen hudPanel;
	private bool hasCallback;
	private OptionsScreen3 dialog;
	private PageScreen cameraController;
	private Action exitCallback;
	private ScoreBannerScreen pendingScreen;
	private EditorContext popup;
	private MainScreen toolbar;
	private Action onConfirm;
	private int lastSpawnTick;
	private int lastTick;
	private int previousLevel;
	private float alpha;
	private readonly List<SpriteAnimation> enemies;
	private readonly List<SpriteAnimation> actors2;
	private readonly List<SpriteAnimation> digs;
	private readonly List<SpriteAnimation> activeSprites;
	private readonly List<SpriteAnimation> bricks;
	private readonly List<SpriteAnimation> digSprites;
	private PhotonClientComponent photonClient;
	private TileTypes selectedTile;
	private TileTypes exitedFirst;
	private bool isEditing;
	private int lastIndex;
	private SpriteAnimation hoveredTile;
	private readonly int levelNumber;
	private readonly int levelIndex;
	private readonly string levelName;
	private readonly ushort slotCount;
	private ushort exitTileId;
	private ushort ladderTileId;
	private List<uint> frameIds;
	private int lives;
	private int highestLevel;
	private readonly Level2.MessageLine[] messageLines;
	private readonly ushort goldTileId;
	private ushort holeTileId;
	private ushort lastSlot;
	private List<int> frameHistory;
	private ushort currentMarker;

	/// <summary>
	/// Registers the component as the Level2 service. The fake target runs the 28 by 16 board's
	/// edges; checksums are compared every 60 turns and latency is averaged over 30.
	/// </summary>
	public Level2(Game game) : base(game)
	{
		this.game = game;
		this.actors = new List<SpriteAnimation>();
		this.activeEffects = new List<SpriteAnimation>();
		this.ladders = new List<SpriteAnimation>();
		this.cells = new Dictionary<Point, SpriteAnimation>();
		this.columnLimits = new int[GridHelpers.Columns];
		this.pendingTiles = new List<Level2.CacheEntry>();
		this.cellSprites = new Dictionary<Point, SpriteAnimation>();
		this.frameTimer = new Stopwatch();
		this.Entities = new List<Actor>();
		this.lastRow = GridHelpers.Rows;
		this.firstColumn = 1;
		this.lastColumn = GridHelpers.Columns;
		this.firstRow = 1;
		this.enemies = new List<SpriteAnimation>();
		this.actors2 = new List<SpriteAnimation>();
		this.digs = new List<SpriteAnimation>();
		this.activeSprites = new List<SpriteAnimation>();
		this.bricks = new List<SpriteAnimation>();
		this.digSprites = new List<SpriteAnimation>();
		this.levelNumber = 3000;
		this.levelIndex = 3;
		this.levelName = "GameComplete";
		this.slotCount = 60;
		this.messageLines = new Level2.MessageLine[6];
		this.goldTileId = 30;
		game.Services.AddService(typeof(Level2), this);
	}

	public event EventHandler<LevelEventArgs> StatusChanged
	{
		add
		{
			// Lock-free subscribe. The loop reads the current list and builds a combined list.
			// CompareExchange stores it only if no other thread changed the field in the meantime;
			// otherwise it retries with the newer list, so concurrent subscriptions are never
			// lost.
			EventHandler<LevelEventArgs> eventHandler = this.statusChangedHandler;
			EventHandler<LevelEventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<LevelEventArgs> value2 = (EventHandler<LevelEventArgs>)Delegate.Combine(eventHandler2, (Delegate)value);
				eventHandler = Interlocked.CompareExchange(ref this.statusChangedHandler, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
		remove
		{
			// Same compare-and-swap loop as add, using Delegate.Remove. Removing the last
			// subscriber leaves the field null.
			EventHandler<LevelEventArgs> eventHandler = this.statusChangedHandler;
			EventHandler<LevelEventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<LevelEventArgs> value2 = (EventHandler<LevelEventArgs>)Delegate.Remove(eventHandler2, (Delegate)value);
				eventHandler = Interlocked.CompareExchange(ref this.statusChangedHandler, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
	}

	public event EventHandler<EventArgs> Reset
	{
		add
		{
			// Same atomic retry loop as StatusChanged, applied to the Reset delegate.
			EventHandler<EventArgs> eventHandler = this.resetHandler;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)Delegate.Combine(eventHandler2, (Delegate)value);
				eventHandler = Interlocked.CompareExchange(ref this.resetHandler, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
		remove
		{
			// Removal uses the same compare-and-swap retry pattern.
			EventHandler<EventArgs> eventHandler = this.resetHandler;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)Delegate.Remove(eventHandler2, (Delegate)value);
				eventHandler = Interlocked.CompareExchange(ref this.resetHandler, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
	}

	protected internal Point CursorPosition
	{
		get
		{
			// Reports the editing cursor as (column, row) in the grid's 1-based coordinates.
			return new Point(this.column, this.cursorY);
		}
	}

	public override void Initialize()
	{
		// Draws after components with a lower DrawOrder.
		base.DrawOrder = 10;
		this.contentLoader = (AssetLoader)base.Game.Services.GetService(typeof(AssetLoader));
		// Stays disabled and invisible until StartLevel turns both flags on.
		base.Enabled = false;
		this.photonClient = (PhotonClientComponent)base.Game.Services.GetService(typeof(PhotonClientComponent));
		this.input = (InputHandler)base.Game.Services.GetService(typeof(InputHandler));
		this.themeRenderer = (ThemeRenderer)base.Game.Services.GetService(typeof(ThemeRenderer));
		this.gameSession = (LevelScreen)base.Game.Services.GetService(typeof(LevelScreen));
		this.screenManager = (WindowManager)base.Game.Services.GetService(typeof(WindowManager));
		this.soundPlayer = (AudioManager)base.Game.Services.GetService(typeof(AudioManager));
		base.Visible = false;
		base.Initialize();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	protected override void LoadContent()
	{
		this.renderer = new TextSpriteBatch(base.Game.GraphicsDevice);
		this.font = this.contentLoader.Load<BitmapFont>(902, null);
		// Both HUD screens share the same handlers for every event except PauseChanged, which goes
		// to a handler for that screen.
		this.jakePerilHud = new JakePerilScreen(this.game);
		this.jakePerilHud.TileTriggered += this.OnRunnerKilled;
		this.jakePerilHud.Loaded += this.OnFadeComplete;
		this.jakePerilHud.HudUpdated += this.OnNextStepRequested;
		this.jakePerilHud.TileChanged += this.OnExtraLifeCollected;
		this.jakePerilHud.PauseChanged += this.OnJakePerilPauseClicked;
		this.jakePerilHud.MenuToggled += this.OnRestartRequested;
		this.dualPerilHud = new DualPerilScreen(this.game);
		this.dualPerilHud.TileTriggered += this.OnRunnerKilled;
		this.dualPerilHud.Loaded += this.OnFadeComplete;
		this.dualPerilHud.HudUpdated += this.OnNextStepRequested;
		this.dualPerilHud.TileChanged += this.OnExtraLifeCollected;
		this.dualPerilHud.PauseChanged += this.OnDualPerilPauseClicked;
		this.dualPerilHud.MenuToggled += this.OnRestartRequested;
		this.toolbar = new MainScreen(base.Game);
		this.toolbar.ReloadRequested += this.OnPauseRequested;
		this.toolbar.SaveRequested += this.OnPlayRestart;
		this.toolbar.ClearRequested += this.OnHelpRequested;
		this.toolbar.PageChanged += this.OnOptionsChosen;
		this.toolbar.RefreshRequested += this.OnAcceptClicked;
		this.toolbar.CloseRequested += this.OnStateChanged;
		this.effect = this.contentLoader.Load<Effect>(871, null);
		// Parameters are looked up by name, so these strings must match the names declared in the
		// loaded effect.
		this.effectParameter = this.effect.Parameters["fRadius"];
		this.spriteSheet = this.contentLoader.Load<Texture2D>(1000, null);
		// Takes the level size from the first element of the element array loaded under the same
		// id as the sprite sheet.
		this.levelSize = this.contentLoader.Load<Element[]>(1000, null)[0].Size;
		this.renderTarget = new Texture2D(this.GraphicsDevice, 640, 480);
		this.projectionParameter = this.effect.Parameters["fTargetRadius"];
		this.worldParameter = this.effect.Parameters["vTargetCenter"];
		this.codec = new MessageSerializer();
		// Ids 1 through 12 each get exactly one handler, registered out of numeric order. Each
		// delegate's parameter list is the argument shape given to the serializer for that id.
		this.codec.RegisterHandler(1, new Action<bool>(this.OnStateChanged));
		this.codec.RegisterHandler(3, new Action<byte>(this.OnActorReleased));
		this.codec.RegisterHandler(5, new Action<short, byte, byte>(this.OnGoldCollected));
		this.codec.RegisterHandler(6, new Action(this.OnMarksCleared));
		this.codec.RegisterHandler(9, new Action<bool, short>(this.OnPlayStateChanged));
		this.codec.RegisterHandler(8, new Action<short, short>(this.OnTileCountsShifted));
		this.codec.RegisterHandler(10, new Action<decimal>(this.OnSpeedChanged));
		this.codec.RegisterHandler(12, new Action<short, byte, byte>(this.SetTileType));
		this.codec.RegisterHandler(11, new Action(this.CommitRefresh));
		this.codec.RegisterHandler(7, new Action<int>(this.SetCurrentLevel));
		this.codec.RegisterHandler(2, new Action<short>(this.SetTileAndMarkDirty));
		this.codec.RegisterHandler(4, new Action(this.AdvanceStep));
	}

	protected override void UnloadContent()
	{
		// Set before ClearState runs, so the teardown below raises no Reset or StatusChanged event
		// and keeps the session reference.
		this.isLoaded = true;
		Texture2D sheet = this.spriteSheet;
		// The textures are null if LoadContent never ran, so each one is disposed only when
		// present.
		if (sheet != null)
		{
			sheet.Dispose();
		}
		Texture2D target = this.renderTarget;
		if (target != null)
		{
			target.Dispose();
		}
		this.ClearState();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void WriteLogEntry()
	{
		// Flags the exit before saving, so the flag is already set while the recording is written.
		this.exitRequested = true;
		this.SaveRecording();
	}

	/// <summary>
	/// Saves the session's recording when the session records (IsLocked).
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private void SaveRecording()
	{
		if (this.state.IsLocked)
		{
			// The folder is built from the data directory plus two fixed segments. The file name
			// combines the level name, the difficulty revision and the current time, formatted
			// with the current culture.
			string directory = Path.Combine(SettingsStore.DataDirectory, Module.p<string>(-1948931621), Module.o<string>(1834352134));
			string fileName = string.Format(Module.n<string>(-848823768), this.state.LevelName, this.state.Difficulty.Revision, DateTime.Now.ToString(Module.q<string>(1779101508), CultureInfo.CurrentCulture));
			// Creates the folder before saving. The call does nothing if the folder already
			// exists.
			Directory.CreateDirectory(directory);
			LevelSerializer.Save(Path.Combine(directory, fileName), this.state);
		}
	}

	public void StartLevel(GameSession newState)
	{
		// Ignored while a session is running; ClearState must run first.
		if (this.isInitialized)
		{
			return;
		}
		this.state = newState;
		this.pendingScreen = new ScoreBannerScreen(base.Game);
		// A falling session gets only the score banner. Any other session also gets the editor,
		// page, options and text-edit screens, along with their event handlers.
		if (!newState.IsFalling)
		{
			this.popup = new EditorContext(base.Game);
			this.popup.Dismissed += this.OnPopupConfirmed;
			this.cameraController = new PageScreen(base.Game);
			this.cameraController.PageChanged += this.OnLevelSkipped;
			this.cameraController.Closing += this.OnNetworkStateChanged;
			this.dialog = new OptionsScreen3(base.Game);
			this.dialog.ScreenChanged += this.OnSpeedChanged;
			this.dialog.Closing += this.OnLevelStarted;
			this.hudPanel = new TextEditScreen(base.Game);
			this.hudPanel.ValueChanged += this.PublishPlayerState;
			this.hudPanel.Saved += this.OnRefreshRequested;
		}
		if (this.state.CurrentLevel == ConnectionState.ONLINE)
		{
			this.BeginOnlineSession();
		}
		TimeSpan elapsed = this.state.Elapsed;
		// Rounds the elapsed minutes down to a multiple of ten, except at exactly ten. For
		// example, 25 minutes gives floor(2.5) * 10 = 20, and 7 minutes gives 0. Exactly 10
		// minutes gives 5 instead of 10. With zero elapsed time, bonusStep keeps its earlier
		// value.
		if (elapsed.TotalMinutes > 0.0)
		{
			this.bonusStep = (int)(Math.Floor(elapsed.TotalMinutes / 10.0) * 10.0);
			if (elapsed.TotalMinutes == 10.0)
			{
				this.bonusStep = 5.0;
			}
		}
		this.frameCounter2 = 0;
		this.UpdateLevel(newState.Lives);
		this.messageQueues = new ConcurrentDictionary<ushort, List<Packet>>();
		this.effectBatch = new BorderPainter
		{
			BorderThickness = 2
		};
		this.bonusTimer = 5.0;
		this.isDirty = false;
		this.isInitialized = true;
		base.Enabled = true;
		base.Visible = true;
		this.currentScene.IsPaused = false;
		this.exitRequested = false;
		// Input stays disabled while the level runs; ClearState turns it back on.
		this.input.IsEnabled = false;
		this.cameraOffset = this.input.PointerPosition;
		// A visible session brings its own queued packets. Seeding the shared random source with
		// the session's SelectedIndex produces the same random sequence for the same index.
		if (this.state.IsVisible)
		{
			this.messageQueues = this.state.packetQueues;
			PhotonClientComponent.RandomSource = new Random(this.state.SelectedIndex);
			this.capacity = this.messageQueues.Count;
		}
		// A recording session is seeded the same way, so its random sequence depends only on
		// SelectedIndex.
		if (this.state.IsLocked)
		{
			PhotonClientComponent.RandomSource = new Random(this.state.SelectedIndex);
		}
		// Restarted last, so the measured time begins only after setup is done.
		this.frameTimer.Restart();
	}

	public void ClearState()
	{
		if (!this.isInitialized)
		{
			return;
		}
		this.isInitialized = false;
		this.isActive = false;
		base.Enabled = false;
		base.Visible = false;
		this.exitRequested = true;
		// Turns gamepad cursor control back on for the screens that follow.
		this.input.UseGamePadCursor = true;
		this.ResetLevelData();
		// The hero page set is optional and is reset only when the session has one.
		PageSet hero = this.state.Hero;
		if (hero != null)
		{
			hero.Reset();
		}
		this.effectBatch.Dispose();
		this.exitCallback = null;
		this.clearAction = null;
		this.soundPlayer.StopAllSounds();
		// Checks the same condition StartLevel used to call BeginOnlineSession, so every online start is
		// matched by a stop.
		if (this.state.CurrentLevel == ConnectionState.ONLINE)
		{
			this.EndOnlineSession();
		}
		this.isPending = false;
		// Clears only queues this component created. Queues owned by the session are left intact.
		if (this.messageQueues != this.state.packetQueues)
		{
			this.messageQueues.Clear();
		}
		this.isCompleted = false;
		this.isFinished = false;
		// Drops any outgoing messages still waiting, so nothing from this session carries into the
		// next one.
		this.codec.ClearOutbox();
		this.currentKey = 0;
		this.checksumSlot = 0;
		this.input.IsEnabled = true;
		this.onConfirm = null;
		this.musicDelay = 0f;
		this.currentTrack = AudioManager.AudioTracks.None;
		this.hasCallback = false;
		this.stageNumber = 0;
		this.frameTimer.Reset();
		this.hasPendingEdit = false;
		this.isFlushed = false;
		// Unsubscribes the stored completion handler and then forgets it, so a later session
		// cannot receive a stale callback.
		this.gameSession.Completed -= this.sessionChanged;
		this.sessionChanged = null;
		// Marks the per-session screens for removal by the window manager.
		this.screenManager.MarkRemoved(this.dialog);
		this.screenManager.MarkRemoved(new ScreenBase[]
		{
			this.cameraController,
			this.pendingScreen,
			this.popup,
			this.hudPanel
		});
		this.toolbar.Reset();
		this.currentScene.Reset();
		// During unload, teardown stops here: no event is raised and the session reference is
		// kept.
		if (this.isLoaded)
		{
			return;
		}
		// A falling session raises Reset. Any other session raises StatusChanged with its
		// connection state, the inverse of IsFlipped, and IsVisible. Each handler is copied to a
		// local first, so it cannot become null between the check and the call.
		if (this.state.IsFalling)
		{
			EventHandler<EventArgs> eventHandler = this.resetHandler;
			if (eventHandler != null)
			{
				eventHandler(this, EventArgs.Empty);
			}
		}
		else
		{
			EventHandler<LevelEventArgs> eventHandler2 = this.statusChangedHandler;
			if (eventHandler2 != null)
			{
				eventHandler2(this, new LevelEventArgs(this.state.CurrentLevel, !this.state.IsFlipped, this.state.IsVisible));
			}
		}
		// The session is dropped only after the event arguments have been built from it.
		this.state = null;
	}

	/// <summary>
	/// Returns all per-level collections, counters, timers and flags to their starting values so a
	/// new level starts empty.
	/// </summary>
	private void ResetLevelData()
	{
		this.Entities.Clear();
		this.pendingTiles.Clear();
		this.actors.Clear();
		this.activeEffects.Clear();
		this.ladders.Clear();
		this.enemies.Clear();
		this.cellSprites.Clear();
		this.digSprites.Clear();
		this.holdTimer = 0f;
		this.currentLevel = 0;
		this.cursor = 0;
		this.selectedTile = TileTypes.None;
		this.exitedFirst = TileTypes.None;
		this.hasSpawnedPlayer = false;
		this.bombCount = 0;
		this.isSaving = false;
		// Speed counter starts at 10, and the cursor returns to grid cell (1, 1).
		this.speedCounter = 10;
		this.frameTicks = 0;
		this.column = 1;
		this.cursorY = 1;
		this.deathCount = 0;
		this.cells.Clear();
		this.activeSprites.Clear();
		this.bricks.Clear();
		this.hasPendingSpawn = false;
		this.frameCounter = 0;
		this.isLocked = false;
		this.actors2.Clear();
		this.digs.Clear();
		this.idleTimer = 0f;
		this.actionTimer = 0f;
		this.activeCount = 0;
		this.hasExitOpened = false;
		this.isPaused = false;
		this.hideTiles = false;
		// The fake-target edge always restarts at the top edge, right side.
		this.edge = Level2.FakeTargetEdge.eFakeTargetTopEdgeRight;
		this.input.ResetRumble();
	}
}
