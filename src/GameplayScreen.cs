/*
 * A draggable panel for choosing a level file, paging through its maps and starting a game in
 * single-player, multiplayer or online mode. OnInitialize connects the child buttons, playfield
 * and scroller to handlers and creates the settings and file-browser games. SetMode (through
 * ResetSession), ApplySession and a successful file load each replace the LevelState in session
 * and then call RefreshView, which derives session fields from the loaded RecordFile and brings
 * the controls in line with it. Starting raises sessionChanged at once for online play, and
 * otherwise only after a sound callback.
 */
using Microsoft.Xna.Framework;
using System;
using System.Globalization;
using System.IO;

internal class GameplayScreen : DraggablePanel
{
	private TextLabel modeLabel;
	private Button startButton;
	private Button onlineStartButton;
	private TextLabel levelNameLabel;
	private TilePlayfield playfield;
	private SettingsGame settingsGame;
	private TileMapRenderer tileMapRenderer;
	/// <summary>
	/// Replaced as a whole by ResetSession, ApplySession and file loads. RefreshView and the
	/// scroller handler then change it in place, and this same object is what sessionChanged passes
	/// out.
	/// </summary>
	private LevelState session;
	private FileBrowserGame fileBrowser;
	/// <summary>
	/// Set by SetMode or copied from an applied session. RefreshView compares it with the session
	/// phase to decide whether an ONLINE phase is turned into MULTIPLAYER.
	/// </summary>
	private GameMode mode;
	private ScrollGame levelScroller;

	public event EventHandler<LevelState> sessionChanged;

	public event EventHandler<EventArgs> closed;

	public GameplayScreen(Microsoft.Xna.Framework.Game game) : base(game)
	{
	}

	protected override void OnInitialize()
	{
		LoadResource(991);
		this.modeLabel = this._MGA<TextLabel>(Module.p<string>(-2080100745));
		this._MGA<Button>(Module.r<string>(2084450634)).Ticked += new EventHandler<EventArgs>(this.OnBrowseTicked);
		this._MGA<Button>(Module.t<string>(-2046349902)).Ticked += new EventHandler<EventArgs>(this.OnNewTicked);
		this._MGA<Button>(Module.p<string>(605045396)).Ticked += new EventHandler<EventArgs>(this.OnCloseTicked);
		this.onlineStartButton = this._MGA<Button>(Module.t<string>(1970963757));
		this.onlineStartButton.Ticked += new EventHandler<EventArgs>(this.OnStartTicked);
		this.startButton = this._MGA<Button>(Module.t<string>(-755038838));
		this.startButton.Ticked += new EventHandler<EventArgs>(this.OnStartTicked);
		this._MGA<Button>(Module.t<string>(-59171930)).Ticked += new EventHandler<EventArgs>(this.OnSettingsTicked);
		this.levelNameLabel = this._MGA<TextLabel>(Module.s<string>(-1103072480));
		this.playfield = this._MGA<TilePlayfield>(Module.p<string>(-67384755));
		this.tileMapRenderer = this._MGA<TileMapRenderer>(Module.r<string>(-1610476194));
		this.levelScroller = this._MGA<ScrollGame>(Module.p<string>(401310747));
		// Clicking the playfield steps the scroller back and hovering steps it forward, so these
		// gestures go through the scroller rather than setting the playfield map directly.
		this.playfield.Clicked += new EventHandler<EventArgs>(this.levelScroller.StepBackward);
		this.playfield.Hovered += new EventHandler<EventArgs>(this.levelScroller.StepForward);
		this.levelScroller.Dragged += new EventHandler<EventArgs>(this.OnScrollerDragged);
		this.levelScroller.PositionChanged += new EventHandler<EventArgs>(this.OnScrollerPositionChanged);
		this._MGA<Button>(Module.t<string>(1940498423)).Ticked += new EventHandler<EventArgs>(this.OnPreviousTicked);
		this._MGA<Button>(Module.q<string>(-1444395115)).Ticked += new EventHandler<EventArgs>(this.OnNextTicked);
		this.settingsGame = new SettingsGame(Game);
		this.fileBrowser = new FileBrowserGame(Game);
		// A chosen file is loaded only in response to PathChanged. OnBrowseTicked just configures
		// the browser.
		this.fileBrowser.PathChanged += new EventHandler<EventArgs>(this.OnBrowserPathChanged);
	}

	public void SetMode(GameMode gameMode)
	{
		base.Uninitialize();
		this.mode = gameMode;
		this.ResetSession();
	}

	public void ApplySession(LevelState state)
	{
		base.Uninitialize();
		// RefreshView writes to the object returned by state.Clone() instead of to state itself.
		this.session = state.Clone();
		// The mode is taken from the incoming phase, so RefreshView never turns an applied ONLINE
		// session into MULTIPLAYER.
		this.mode = state.CurrentPhase;
		this.RefreshView();
	}

	private void RefreshView()
	{
		// When CanExit is false, the derived fields are rebuilt from the RecordFile. When it is
		// true, they are kept, except that an ONLINE phase becomes MULTIPLAYER if the panel mode
		// is not ONLINE.
		if (!this.session.CanExit)
		{
			// The two built-in record paths used by ResetSession set HasKey and a fixed title. Any
			// other file is titled by its file name without the extension, so maps/castle.lvl
			// gives castle.
			if (this.session.Player.FilePath == ContentLoader2._jO(9))
			{
				this.session.HasKey = true;
				this.session.Title = Strings._1g(99111);
			}
			else if (this.session.Player.FilePath == ContentLoader2._jO(10))
			{
				this.session.HasKey = true;
				this.session.Title = Strings._1g(99112);
			}
			else
			{
				this.session.HasKey = false;
				this.session.Title = Path.GetFileNameWithoutExtension(this.fileBrowser.SelectedPath);
			}
			// Score starts at 2 in multiplayer, or otherwise at whatever the session already
			// holds, and is then raised to the largest map Mode. For example, multiplayer with map
			// modes 1 and 3 gives 3.
			if (this.mode == GameMode.MULTIPLAYER)
			{
				this.session.Score = 2;
			}
			foreach (TileMap map in this.session.Player)
			{
				this.session.Score = Math.Max(this.session.Score, map.Mode);
			}
			// Tiles is rebuilt with one definition per unit of Score. For Score 3 the types are 1,
			// 2 and 3 (index plus one), each with FrameDelay set to LevelIndex.
			this.session.Tiles.Clear();
			for (int index = 0; index < this.session.Score; index++)
			{
				this.session.Tiles.Add(new TileDefinition
				{
					Type = (LodeRunner.Tiles.TileTypes)(index + 1),
					FrameDelay = this.session.LevelIndex
				});
			}
			this.session.QuirksMode = this.session.Player.IsHidden;
			this.session.IsRunning = this.session.Player.IsLocked;
		}
		else if (this.session.CurrentPhase == GameMode.ONLINE && this.mode != GameMode.ONLINE)
		{
			this.session.CurrentPhase = GameMode.MULTIPLAYER;
		}
		// Author is empty only for a HasKey session that is not timed. Otherwise it is the
		// browser's current selected path.
		this.session.Author = (this.session.HasKey && !this.session.IsTimed) ? string.Empty : this.fileBrowser.SelectedPath;
		this._MGA<ImageSprite>(Module.p<string>(427699432)).IsEnabled = this.session.CanExit;
		this._MGA<Button>(Module.p<string>(1073740898)).IsVisible = !this.session.CanExit;
		this._MGA<Button>(Module.r<string>(1413077138)).IsVisible = !this.session.CanExit;
		this.levelScroller.IsVisible = !this.session.CanExit;
		// The scroller's range is the record count and its position is the stored Multiplier,
		// which also selects the map shown. Multiplier must therefore be a valid index into
		// Player.
		this.levelScroller.MaxPosition = this.session.Player.Count;
		this.levelScroller.Position = this.session.Multiplier;
		this.playfield.SetMap(this.session.Player[this.session.Multiplier], false);
		// Only one start button is shown and enabled: the regular one for non-online phases and
		// the online one for ONLINE. Both call OnStartTicked.
		bool offline = this.session.CurrentPhase != GameMode.ONLINE;
		this.startButton.IsEnabled = offline;
		this.startButton.IsVisible = offline;
		bool online = this.session.CurrentPhase == GameMode.ONLINE;
		this.onlineStartButton.IsVisible = online;
		this.onlineStartButton.IsEnabled = online;
		if (this.session.CurrentPhase == GameMode.SINGLEPLAYER)
		{
			this.modeLabel.Text3 = Strings._1g(9911);
		}
		else if (this.session.CurrentPhase == GameMode.MULTIPLAYER)
		{
			this.modeLabel.Text3 = Strings._1g(9912);
		}
		else if (this.session.CurrentPhase == GameMode.ONLINE)
		{
			this.modeLabel.Text3 = Strings._1g(9913);
		}
		// Of these two checks, the later one wins. When IsHidden is set, Player[1].Level replaces
		// the -1 assigned here, and that lookup needs at least two records.
		if (this.session.HasKey && this.session.Multiplier > 187)
		{
			this.tileMapRenderer.StartIndex = -1;
		}
		if (this.session.IsHidden)
		{
			this.tileMapRenderer.StartIndex = this.session.Player[1].Level;
		}
	}

	private void ResetSession()
	{
		// Single-player loads one built-in record path and every other mode loads the other.
		// RefreshView then recognises that path and sets HasKey and the title.
		this.session = new LevelState
		{
			CurrentPhase = this.mode
		};
		if (this.session.CurrentPhase != GameMode.SINGLEPLAYER)
		{
			this.session.Player = new RecordFile(ContentLoader2._jO(10));
		}
		else
		{
			this.session.Player = new RecordFile(ContentLoader2._jO(9));
		}
		this.RefreshView();
	}

	private void OnStartTicked(object sender, EventArgs e)
	{
		// Online start raises sessionChanged immediately. Otherwise the panel hides, startButton
		// is marked busy, and sessionChanged is deferred to OnStartSoundFinished, which is
		// registered as the sound callback.
		if (this.session.CurrentPhase == GameMode.ONLINE)
		{
			Audio._ZI(7001);
			Scene._0s(this);
			this.sessionChanged?.Invoke(this, this.session);
			return;
		}
		IsVisible = false;
		Audio._JBA();
		Audio._ZI(5027);
		this.startButton.IsBusy = true;
		Audio._Up(5027, new Action(this.OnStartSoundFinished));
	}

	private void OnCloseTicked(object sender, EventArgs e)
	{
		Audio._ZI(7002);
		// The records are disposed before the panel is removed and closed is raised. A null Player
		// is skipped.
		RecordFile player = this.session.Player;
		if (player != null)
		{
			player.DisposeRecords();
		}
		Scene._0s(this);
		this.closed?.Invoke(this, EventArgs.Empty);
	}

	private void OnNewTicked(object sender, EventArgs e)
	{
		Audio._ZI(7000);
		this.ResetSession();
	}

	private void OnSettingsTicked(object sender, EventArgs e)
	{
		Audio._ZI(7000);
		// settingsGame receives the live session, not a copy.
		this.settingsGame.LoadSettings(this.session);
	}

	private void OnBrowseTicked(object sender, EventArgs e)
	{
		Audio._ZI(7000);
		this.fileBrowser.SetSelection(new string[]
		{
			Module.r<string>(-756024928),
			Module.t<string>(-1387879590),
			Module.t<string>(-1064527952)
		}, null);
		this.fileBrowser.SetMargins(99119, 9917);
		this.fileBrowser.StatusText = Strings._1g(99113);
	}

	private void OnBrowserPathChanged(object sender, EventArgs e)
	{
		// The extension chooses the loader: one value goes to LevelSerializer, another to
		// GameSaveFile, and anything else is opened as a RecordFile in the current mode. Any
		// exception shows a dialog and returns, so the previous session and view remain.
		string extension = Path.GetExtension(this.fileBrowser.SelectedPath);
		if (string.Equals(extension, Module.t<string>(274576601), StringComparison.OrdinalIgnoreCase))
		{
			try
			{
				this.session = LevelSerializer.LoadLevel(this.fileBrowser.SelectedPath);
			}
			catch (Exception)
			{
				Scene._V4.ShowDialog(Strings._1g(99115), GameplayScene.DialogChoice.Yes);
				return;
			}
		}
		else if (string.Equals(extension, Module.t<string>(597928239), StringComparison.OrdinalIgnoreCase))
		{
			try
			{
				LevelState loaded = GameSaveFile.LoadFromFile(this.fileBrowser.SelectedPath);
				// A save whose DefaultName does not match AssemblyVersion (ignoring case) shows a
				// warning naming it. The save is then used only if SettingsManager.IsAllowed is
				// true.
				if (!string.Equals(loaded.DefaultName, SettingsManager.AssemblyVersion, StringComparison.InvariantCultureIgnoreCase))
				{
					Scene._V4.ShowDialog(string.Format(CultureInfo.InvariantCulture, Strings._1g(99118), loaded.DefaultName), GameplayScene.DialogChoice.Yes);
					if (!SettingsManager.IsAllowed)
					{
						return;
					}
				}
				this.session = loaded;
			}
			catch (Exception)
			{
				Scene._V4.ShowDialog(Strings._1g(99117), GameplayScene.DialogChoice.Yes);
				return;
			}
		}
		else
		{
			try
			{
				this.session = new LevelState
				{
					CurrentPhase = this.mode,
					Player = new RecordFile(this.fileBrowser.SelectedPath)
				};
			}
			catch (Exception)
			{
				Scene._V4.ShowDialog(Strings._1g(99116), GameplayScene.DialogChoice.Yes);
				return;
			}
		}
		this.RefreshView();
	}

	private void OnPreviousTicked(object sender, EventArgs e)
	{
		this.levelScroller.StepBackward(this, EventArgs.Empty);
	}

	private void OnNextTicked(object sender, EventArgs e)
	{
		this.levelScroller.StepForward(this, EventArgs.Empty);
	}

	private void OnScrollerPositionChanged(object sender, EventArgs e)
	{
		// Keeps the playfield, name label, renderer and session in step with the scroller. Step
		// follows Multiplier only while the session is not timed.
		this.playfield.SetMap(this.session.Player[this.levelScroller.Position], false);
		this.levelNameLabel.Text3 = this.session.Player[this.levelScroller.Position].Name;
		this.tileMapRenderer.StartIndex = this.levelScroller.Position;
		this.session.Multiplier = this.levelScroller.Position;
		if (!this.session.IsTimed)
		{
			this.session.Step = this.session.Multiplier;
		}
	}

	private void OnScrollerDragged(object sender, EventArgs e)
	{
		// During a drag only the renderer start index follows the scroller. The map and session
		// change only in OnScrollerPositionChanged.
		this.tileMapRenderer.StartIndex = this.levelScroller.Position;
	}

	private void OnStartSoundFinished()
	{
		// Undoes the hiding and busy flag set by OnStartTicked. sessionChanged is raised before
		// IsBusy is cleared.
		IsVisible = true;
		Scene._0s(this);
		this.sessionChanged?.Invoke(this, this.session);
		this.startButton.IsBusy = false;
	}
}
