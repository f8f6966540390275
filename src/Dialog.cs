/*
 * Drives a pre-game screen where the player picks a page set of levels, browses its pages and
 * starts or leaves the game. LoadContent wires the layout's buttons, the level renderer, the seek
 * bar and a file picker to handlers, and SetMode or LoadState then fills the shared session field
 * before ApplySession copies it into the controls. A file chosen in the picker comes back through
 * OnFileSelected, which builds a new session by file extension and reapplies it. Play hands the
 * session to StateChanged subscribers, after a start sound in most modes, and Back raises Closed.
 */
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

internal class Dialog : ScreenBase {
    private TextLabel titleLabel;
    private ImageWidget playButton;
    private ImageWidget onlinePlayButton;
    private TextLabel levelNameLabel;
    private LevelRenderer levelRenderer;
    private OptionsScreen optionsScreen;
    private LevelTileMap tileMap;
    private GameSession session;
    private EditorContext editor;
    private ConnectionState mode;
    private SeekBarScreen seekBar;
    private EventHandler<GameSession> stateChanged;
    private EventHandler<EventArgs> closed;

    /// <summary>
    /// Both custom events swap the delegate with CompareExchange and retry until the field still
    /// held the value read, so concurrent subscribes or unsubscribes are not lost.
    /// </summary>
    public event EventHandler<GameSession> StateChanged {
        add {
            EventHandler<GameSession> current = stateChanged;
            EventHandler<GameSession> previous;
            while (true) {
                previous = current;
                current = System.Threading.Interlocked.CompareExchange(
                    ref stateChanged, (EventHandler<GameSession>)CombineDelegates(previous, value), previous
                );
                if (current == previous) {
                    break;
                }
            }
        }
        remove {
            EventHandler<GameSession> current = stateChanged;
            EventHandler<GameSession> previous;
            while (true) {
                previous = current;
                current = System.Threading.Interlocked.CompareExchange(
                    ref stateChanged, (EventHandler<GameSession>)RemoveDelegate(previous, value), previous
                );
                if (current == previous) {
                    break;
                }
            }
        }
    }

    public event EventHandler<EventArgs> Closed {
        add {
            EventHandler<EventArgs> current = closed;
            EventHandler<EventArgs> previous;
            while (true) {
                previous = current;
                current = System.Threading.Interlocked.CompareExchange(
                    ref closed, (EventHandler<EventArgs>)CombineDelegates(previous, value), previous
                );
                if (current == previous) {
                    break;
                }
            }
        }
        remove {
            EventHandler<EventArgs> current = closed;
            EventHandler<EventArgs> previous;
            while (true) {
                previous = current;
                current = System.Threading.Interlocked.CompareExchange(
                    ref closed, (EventHandler<EventArgs>)RemoveDelegate(previous, value), previous
                );
                if (current == previous) {
                    break;
                }
            }
        }
    }

    public Dialog(Microsoft.Xna.Framework.Game game) : base(game) {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void LoadContent() {
        // Runs before any SetMode or LoadState call, which need the controls, seek bar, options
        // screen and editor that are set up here.
        LoadLayout(0x3DF);
        titleLabel = this.GetControl<TextLabel>(Module.o<string>(2044357126));
        this.GetControl<ImageWidget>(Module.p<string>(-428832697)).Activated2 += new EventHandler<EventArgs>(OnBrowseClicked);
        this.GetControl<ImageWidget>(Module.n<string>(422340483)).Activated2 += new EventHandler<EventArgs>(OnResetClicked);
        levelNameLabel = this.GetControl<TextLabel>(Module.r<string>(-1116384907));
        levelRenderer = this.GetControl<LevelRenderer>(Module.o<string>(-865338532));
        seekBar = this.GetControl<SeekBarScreen>(Module.n<string>(688382993));
        // Scrolling over the level preview moves the seek bar one step, the same as the previous
        // and next buttons.
        levelRenderer.ScrolledUp += seekBar.StepBackward;
        this.GetControl<ImageWidget>(Module.p<string>(-740997031)).Activated2 += new EventHandler<EventArgs>(OnNextClicked);
        optionsScreen = new OptionsScreen(GameInstance);
        seekBar.PositionChanged += OnSeekPositionChanged;
        levelRenderer.ScrolledDown += seekBar.StepForward;
        editor = new EditorContext(GameInstance);
        this.GetControl<ImageWidget>(Module.p<string>(556687357)).Activated2 += new EventHandler<EventArgs>(OnPreviousClicked);
        seekBar.Committed += OnSeekCommitted;
        playButton = this.GetControl<ImageWidget>(Module.q<string>(1214984645));
        playButton.Activated2 += OnPlayClicked;
        this.GetControl<ImageWidget>(Module.q<string>(244989968)).Activated2 += new EventHandler<EventArgs>(OnBackClicked);
        tileMap = this.GetControl<LevelTileMap>(Module.r<string>(792640250));
        onlinePlayButton = this.GetControl<ImageWidget>(Module.r<string>(1907256180));
        // Both play buttons share one handler, which picks its behaviour from the session's mode
        // rather than from the sender.
        onlinePlayButton.Activated2 += OnPlayClicked;
        this.GetControl<ImageWidget>(Module.o<string>(863984804)).Activated2 += new EventHandler<EventArgs>(OnOptionsClicked);
        // The picker opened in OnBrowseClicked reports its choice only through this event.
        editor.FileChanged += new EventHandler<EventArgs>(OnFileSelected);
    }
    public void SetMode(ConnectionState connectionState) {
        base.Activate();
        mode = connectionState;
        ResetSession();
    }
    /// <summary>
    /// Mode is taken from the loaded state, so the online-to-multiplayer change in ApplySession
    /// cannot happen on this path.
    /// </summary>
    public void LoadState(GameSession state) {
        base.Activate();
        session = state.Clone();
        mode = state.CurrentLevel;
        ApplySession();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplySession() {
        // Derived fields are rebuilt only for a session that is not active; an active one keeps
        // its values.
        if (!session.IsActive) {
            // The two built-in page sets are recognised by exact, case-sensitive path match; any
            // other set is named after its file without extension.
            if (StringEquals(session.Hero.FilePath, AssetLoader.GetPath(9))) {
                session.IsFlipped = true;
                session.LevelName = Strings.Get(99111);
            }
            else if (StringEquals(session.Hero.FilePath, AssetLoader.GetPath(10))) {
                session.IsFlipped = true;
                session.LevelName = Strings.Get(99112);
            }
            else {
                session.IsFlipped = false;
                session.LevelName = GetFileStem(editor.PendingPath);
            }
            if (mode == ConnectionState.MULTIPLAYER) {
                session.Attempts = 2;
            }
            // Attempts ends as the largest of its current value and each level's Mode, e.g. 2 in
            // multiplayer with modes 1 and 3 gives 3.
            foreach (Level level in session.Hero) {
                session.Attempts = MaxInt(session.Attempts, level.Mode);
            }
            // One entry per attempt, numbered from 1 with the session's Scale as lives; Attempts 3
            // yields tile types 1, 2 and 3.
            session.cells.Clear();
            for (int index = 0; index < session.Attempts; ++index) {
                session.cells.Add(
                    new TileEntry {
                        TileType = (TileTypes)(index + 1),
                        Lives = session.Scale
                    }
                );
            }
            session.QuirksMode = session.Hero.IsWritable;
            session.IsPaused = session.Hero.IsVisible;
        }
        else if (session.CurrentLevel == ConnectionState.ONLINE && mode != ConnectionState.ONLINE) {
            session.CurrentLevel = ConnectionState.MULTIPLAYER;
        }
        // A built-in set that has not started gets an empty status; otherwise the picker's pending
        // path is used.
        session.Status = session.IsFlipped && !session.HasStarted ? string.Empty : editor.PendingPath;
        this.GetControl<ImageBox>(Module.r<string>(1980546546)).IsActive = session.IsActive;
        this.GetControl<ImageWidget>(Module.r<string>(-798892662)).IsVisible = !session.IsActive;
        this.GetControl<ImageWidget>(Module.p<string>(-740997031)).IsVisible = !session.IsActive;
        seekBar.IsVisible = !session.IsActive;
        // The seek bar and preview start at the page stored in Lives, which must be a valid index
        // into the page set.
        seekBar.Maximum = session.Hero.PageCount;
        seekBar.Value = session.Lives;
        levelRenderer.LoadLevel(session.Hero[session.Lives], false);
        // Exactly one of the two play buttons is visible and active: the online one when the mode
        // is online, the other one in every other mode.
        playButton.IsVisible = (playButton.IsActive = !(session.CurrentLevel == ConnectionState.ONLINE));
        onlinePlayButton.IsActive = (onlinePlayButton.IsVisible = (session.CurrentLevel == ConnectionState.ONLINE));
        // Any mode other than these three leaves the title text as it was.
        if (session.CurrentLevel == default(ConnectionState)) {
            titleLabel.Text = Strings.Get(9911);
        }
        else if (session.CurrentLevel == ConnectionState.MULTIPLAYER) {
            titleLabel.Text = Strings.Get(9912);
        }
        else if (session.CurrentLevel == ConnectionState.ONLINE) {
            titleLabel.Text = Strings.Get(9913);
        }
        if (session.IsFlipped && !(session.Lives <= 187)) {
            tileMap.Level = -1;
        }
        // When both conditions hold this assignment comes second, so the revision of page 1
        // replaces the -1.
        if (session.IsVisible) {
            tileMap.Level = session.Hero[1].Revision;
        }
    }
    /// <summary>
    /// Builds a fresh session for the current mode, using the built-in set at asset path 9 for the
    /// default mode and path 10 for all others.
    /// </summary>
    private void ResetSession() {
        session = new GameSession {
            CurrentLevel = mode
        };
        if (session.CurrentLevel != default(ConnectionState)) {
            session.Hero = new PageSet(AssetLoader.GetPath(10));
        }
        else {
            session.Hero = new PageSet(AssetLoader.GetPath(9));
        }
        ApplySession();
    }
    private void OnPlayClicked(object sender, EventArgs e) {
        // Outside online mode the handoff waits for the start sound: the dialog hides and
        // CompleteStart raises StateChanged when that sound finishes.
        if (session.CurrentLevel != ConnectionState.ONLINE) {
            IsVisible = false;
            audio.StopAllSounds();
            audio.PlaySound(5027);
            playButton.IsFocused = true;
            audio.AddCompletionCallback(5027, CompleteStart);
            return;
        }
        audio.PlaySound(7001);
        manager.Remove(this);
        // The handler is copied to a local first so an unsubscribe between the null check and the
        // call cannot leave it null.
        EventHandler<GameSession> handler = stateChanged;
        if (handler != null) {
            handler(this, session);
        }
    }
    private void OnBackClicked(object sender, EventArgs e) {
        audio.PlaySound(7002);
        // The page set is reset before closing; a session without one skips this step.
        PageSet hero = session.Hero;
        if (hero != null) {
            hero.Reset();
        }
        manager.Remove(this);
        EventHandler<EventArgs> handler = closed;
        if (handler != null) {
            handler(this, EventArgs.Empty);
        }
    }
    private void OnResetClicked(object sender, EventArgs e) {
        audio.PlaySound(0x1B58);
        this.ResetSession();
    }
    private void OnOptionsClicked(object sender, EventArgs e) {
        audio.PlaySound(0x1B58);
        optionsScreen.Show(session);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnBrowseClicked(object sender, EventArgs e) {
        audio.PlaySound(0x1B58);
        // The three entries are passed to the picker as they stand; the result arrives later
        // through FileChanged, not from this call.
        editor.OpenFiles(new string[3] {
            Module.r<string>(-785320372),
            Module.r<string>(-1898579073),
            Module.r<string>(1919471241)
        }, null);
        editor.SetStatus(99117, 99118);
        editor.CurrentName = Strings.Get(99113);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnFileSelected(object sender, EventArgs e) {
        GameSession loaded;
        // Extensions are compared ignoring case, and each branch replaces the session only when
        // loading succeeds; on failure a prompt opens and the previous session and controls stay
        // unchanged.
        if (StringsEqual(GetFileExtension(editor.PendingPath), Module.p<string>(-157391109), StringComparison.OrdinalIgnoreCase)) {
            try {
                session = LevelFile.Load(editor.PendingPath);
            }
            catch (Exception) {
                manager.helpOverlay.Open(Strings.Get(99115), PromptScreen.PromptChoice.Yes);
                return;
            }
        }
        else if (StringsEqual(GetFileExtension(editor.PendingPath), Module.r<string>(487363066), StringComparison.OrdinalIgnoreCase)) {
            try {
                loaded = LevelSerializer.Load(editor.PendingPath);
                // A file whose Theme differs from the assembly version shows that value in a
                // prompt and is used only when UseLoadingFlag is set.
                if (!StringsEqual(loaded.Theme, SettingsStore.AssemblyVersion, StringComparison.InvariantCultureIgnoreCase)) {
                    manager.helpOverlay.Open(FormatText(GetInvariantCulture(), Strings.Get(99118), new object[] { loaded.Theme }), PromptScreen.PromptChoice.Yes);
                    if (!SettingsStore.UseLoadingFlag) {
                        return;
                    }
                }
                session = loaded;
            }
            catch (Exception) {
                manager.helpOverlay.Open(Strings.Get(99117), PromptScreen.PromptChoice.Yes);
                return;
            }
        }
        else {
            // Any other extension is treated as a page set file and opened in the dialog's current
            // mode.
            try {
                session = new GameSession {
                    CurrentLevel = mode,
                    Hero = new PageSet(editor.PendingPath)
                };
            }
            catch (Exception) {
                manager.helpOverlay.Open(Strings.Get(99116), PromptScreen.PromptChoice.Yes);
                return;
            }
        }
        ApplySession();
    }
    private void OnPreviousClicked(object sender, EventArgs e)
        => seekBar.StepBackward(this, EventArgs.Empty);
    private void OnNextClicked(object sender, EventArgs e)
        => seekBar.StepForward(this, EventArgs.Empty);
    /// <summary>
    /// A committed seek position becomes the shown page, the tile map level and Lives; Round
    /// follows Lives only until the game has started, e.g. committing 4 before start sets both to
    /// 4.
    /// </summary>
    private void OnSeekCommitted(object sender, EventArgs e) {
        levelRenderer.LoadLevel(session.Hero[seekBar.Value], false);
        levelNameLabel.Text = session.Hero[seekBar.Value].Title;
        tileMap.Level = seekBar.Value;
        session.Lives = seekBar.Value;
        if (!session.HasStarted) {
            session.Round = session.Lives;
        }
    }
    /// <summary>
    /// A position change moves only the tile map; the preview and stored page wait for a commit.
    /// </summary>
    private void OnSeekPositionChanged(object sender, EventArgs e)
         => tileMap.Level = seekBar.Value;
    /// <summary>
    /// Registered by OnPlayClicked as the start sound's completion callback; it makes the dialog
    /// visible again before removing it, then hands over the session and clears the play button's
    /// focus.
    /// </summary>
    private void CompleteStart() {
        IsVisible = true;
        manager.Remove(this);
        EventHandler<GameSession> handler = stateChanged;
        if (handler != null) {
            handler(this, session);
        }
        playButton.IsFocused = false;
    }
    internal static Delegate CombineDelegates(Delegate first, Delegate second)
        => Delegate.Combine(first, second);
    internal static Delegate RemoveDelegate(Delegate source, Delegate value)
        => Delegate.Remove(source, value);
    /// <summary>
    /// Uses the string equality operator, so comparisons are ordinal and case-sensitive, and two
    /// nulls are equal.
    /// </summary>
    internal static bool StringEquals(string left, string right)
        => left == right;
    internal static string GetFileStem(string path)
        => Path.GetFileNameWithoutExtension(path);
    internal static int MaxInt(int left, int right)
        => Math.Max(left, right);
    internal static bool Advance(System.Collections.IEnumerator enumerator)
        => enumerator.MoveNext();
    internal static void DisposeItem(IDisposable item)
        => item.Dispose();
    /// <summary>
    /// The result includes the leading dot, and it is empty for a path with no extension.
    /// </summary>
    internal static string GetFileExtension(string path)
        => Path.GetExtension(path);
    internal static bool StringsEqual(string left, string right, StringComparison comparison)
        => string.Equals(left, right, comparison);
    internal static System.Globalization.CultureInfo GetInvariantCulture()
        => System.Globalization.CultureInfo.InvariantCulture;
    internal static string FormatText(IFormatProvider provider, string format, object[] args)
        => string.Format(provider, format, args);
}
