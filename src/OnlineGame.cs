/*
 * Runs the online lobby screen. LoadContent wires the buttons, fetches the shared Photon client
 * and builds the child screens once; Activate registers the screen as a client listener and may
 * connect to the saved region. Button handlers start room requests on the client, and the client's
 * callbacks (OnConnected, OnPause, OnShutdown and the rest) finish them by showing messages or
 * handing a session to the game screen. A region switch takes three callbacks: disconnect,
 * reconnect, then connect to the saved region, with changingRegion steering that path. Update
 * copies the client's player and room counts into three tile maps.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;

/// <summary>
/// Online lobby screen; registers itself with the Photon client while shown so connection callbacks
/// (OnConnected, OnPause, OnShutdown and the rest) arrive here.
/// </summary>
internal class OnlineGame : ScreenBase, IUpdatable, IConnectionAware
{
	private PhotonClientComponent client;
	private TextLabel nameLabel;
	private TextLabel regionLabel;
	private LevelTileMap playersOnMasterMap;
	private LevelTileMap roomsMap;
	private LevelTileMap playersInRoomsMap;
	private NameEntryScreen nameEntry;
	private RegionPingScreen regionScreen;
	private TextEditScreen roomCodeEditor;
	private LodeRunnerGame gameScreen;
	private EditorContext levelPicker;
	/// <summary>
	/// Session loaded from a challenge file by OnLevelFileSelected; OnPause hands it to the game
	/// screen when the created room is not visible.
	/// </summary>
	private GameSession pendingSession;
	/// <summary>
	/// Chooses which join-failed message OnShutdown shows: true after Join Random, false after a
	/// join by code.
	/// </summary>
	private bool joiningRandomRoom;
	private bool changingRegion;
	private SpriteAnimation spinner;

	public event EventHandler<GameSession> StatusChanged;
	public event EventHandler<EventArgs> Updated;
	public event EventHandler<EventArgs> Disconnected;
	public OnlineGame(Game game) : base(game)
	{
	}
	public override void Update(GameTime gameTime)
	{
		// The client's counters are copied into the maps on each update, so the numbers shown
		// follow the server without any extra callback.
		playersOnMasterMap.Level = client.PlayersOnMasterCount;
		roomsMap.Level = client.RoomsCount;
		playersInRoomsMap.Level = client.PlayersInRoomsCount;
		base.Update(gameTime);
	}
	[MethodImpl(MethodImplOptions.NoInlining)]
	protected override void LoadContent()
	{
		// Subscriptions and child screens are set up here, once per load, rather than in Activate,
		// which runs again each time the game screen closes and would otherwise attach every
		// handler twice.
		LoadLayout(985);
		client = (PhotonClientComponent)GameInstance.Services.GetService(typeof(PhotonClientComponent));
		Closing += new EventHandler<EventArgs>(this.OnClosing);
		this.GetControl<ImageWidget>(Module.q<string>(244989968)).Activated2 += new EventHandler<EventArgs>(this.OnBackClicked);
		this.GetControl<ImageWidget>(Module.q<string>(-1819493245)).Activated2 += new EventHandler<EventArgs>(this.OnJoinRandomClicked);
		this.GetControl<ImageWidget>(Module.r<string>(-1039022854)).Activated2 += new EventHandler<EventArgs>(this.OnJoinByCodeClicked);
		this.GetControl<ImageWidget>(Module.n<string>(-1845507687)).Activated2 += new EventHandler<EventArgs>(this.OnCreatePublicClicked);
		this.GetControl<ImageWidget>(Module.o<string>(138475518)).Activated2 += new EventHandler<EventArgs>(this.OnChallengeClicked);
		playersOnMasterMap = this.GetControl<LevelTileMap>(Module.n<string>(1318453777));
		roomsMap = this.GetControl<LevelTileMap>(Module.q<string>(1171660914));
		playersInRoomsMap = this.GetControl<LevelTileMap>(Module.r<string>(1028069811));
		nameEntry = new NameEntryScreen(GameInstance);
		nameEntry.Confirmed += new EventHandler<EventArgs>(this.OnNameConfirmed);
		nameLabel = this.GetControl<TextLabel>(Module.r<string>(-1357872328));
		// Needs client, fetched above, to already be set.
		nameLabel.Text = this.client.NickName;
		this.GetControl<ImageWidget>(Module.q<string>(-345578031)).Activated2 += new EventHandler<EventArgs>(this.OnChangeNameClicked);
		this.GetControl<ImageWidget>(Module.p<string>(193303777)).Activated2 += new EventHandler<EventArgs>(this.OnChangeRegionClicked);
		regionLabel = this.GetControl<TextLabel>(Module.n<string>(-699577198));
		regionScreen = new RegionPingScreen(GameInstance);
		regionScreen.RegionSelected += new EventHandler<EventArgs>(this.OnRegionSelected);
		gameScreen = new LodeRunnerGame(GameInstance);
		gameScreen.Closed += new EventHandler<EventArgs>(this.OnGameClosed);
		gameScreen.StateChanged += new EventHandler<GameSession>(this.OnGameStateChanged);
		// A disconnect inside the game is forwarded to OnDisconnected, which removes this screen
		// and raises Disconnected.
		gameScreen.Disconnected += (sender, e) => this.OnDisconnected(null);
		spinner = loader.Load<SpriteAnimation>(757, null);
		spinner.IsLooping = true;
	}
	public override void Activate()
	{
		base.Activate();
		// A fresh show always starts outside a region switch, so a stale flag cannot make OnConnected
		// reconnect again.
		this.changingRegion = false;
		bool flag = false;
		this.client.AddListener(this);
		this.regionLabel.Text = string.Empty;
		// Already connected to a region: leave the label empty here and let OnConnected fill it in.
		if (!string.IsNullOrEmpty(this.client.CloudRegion))
		{
			return;
		}
		// Matching ignores case, so a saved "eu" still matches an enumerated "EU". If no region
		// matches, the stale preference is cleared and the player has to pick a region before any
		// room button works.
		foreach (string current in this.client.EnumerateRegions())
		{
			if (string.Equals(current, SettingsStore.CurrentSettings.PreferredRegion, StringComparison.InvariantCultureIgnoreCase))
			{
				flag = true;
				break;
			}
		}
		if (!flag)
		{
			SettingsStore.CurrentSettings.PreferredRegion = string.Empty;
			this.regionLabel.Text = string.Empty;
		}
		else
		{
			this.client.ConnectToRegion(SettingsStore.CurrentSettings.PreferredRegion);
		}
	}
	private void OnClosing(object sender, EventArgs e)
	{
		// Pairs with AddListener in Activate, so a closed lobby no longer gets client callbacks.
		this.client.RemoveListener(this);
	}
	private void OnBackClicked(object sender, EventArgs e)
	{
		this.audio.PlaySound(7002);
		// Back removes the screen and drops the connection, then raises Updated for whoever shows
		// the next screen.
		this.manager.Remove(this);
		this.client.DisconnectClient();
		EventHandler<EventArgs> handler = this.Updated;
		if (handler != null)
		{
			handler(this, EventArgs.Empty);
		}
	}
	private void OnCreatePublicClicked(object sender, EventArgs e)
	{
		if (!this.EnsureRegion())
		{
			return;
		}
		this.audio.PlaySound(7001);
		// The wait prompt has no choice button; it stays up until a client callback removes it or
		// replaces its text.
		this.manager.helpOverlay.Open(Strings.Get(98531), PromptScreen.PromptChoice.None);
		// A public room with no expected players; the outcome arrives later through OnPause or
		// OnShutdown.
		this.client.CreateRoom(true, null);
	}
	[MethodImpl(MethodImplOptions.NoInlining)]
	private void OnChallengeClicked(object sender, EventArgs e)
	{
		if (!this.EnsureRegion())
		{
			return;
		}
		this.audio.PlaySound(7001);
		// The picker is created and subscribed on first use only, so repeated clicks reuse one
		// picker and one FileChanged handler.
		if (this.levelPicker == null)
		{
			this.levelPicker = new EditorContext(GameInstance);
			this.levelPicker.FileChanged += new EventHandler<EventArgs>(this.OnLevelFileSelected);
		}
		this.levelPicker.OpenFiles(new string[]
		{
			Module.r<string>(-1898579073)
		}, Module.n<string>(1916073931));
	}
	private void OnLevelFileSelected(object sender, EventArgs e)
	{
		try
		{
			// Any exception from loading the file, or from reading cells below, ends in the
			// generic error prompt in the catch block.
			GameSession session = LevelFile.Load(this.levelPicker.PendingPath);
			if (session.CurrentLevel != ConnectionState.ONLINE)
			{
				this.manager.helpOverlay.Open(Strings.Get(98530), PromptScreen.PromptChoice.Yes);
				this.manager.helpOverlay.SetThresholds(98522, 0, 0);
				return;
			}
			// A challenge whose first cell carries the player's own UserId is refused, and that
			// label is shown in the message.
			if (session.cells[0].Label == this.client.UserId)
			{
				this.manager.helpOverlay.Open(string.Format(CultureInfo.InvariantCulture, Strings.Get(98529), new object[]
				{
					session.cells[0].Label
				}), PromptScreen.PromptChoice.Yes);
				this.manager.helpOverlay.SetThresholds(98522, 0, 0);
				return;
			}
			this.pendingSession = session;
			// The first Attempts cell labels become the room's expected users; with Attempts 2 the
			// array is cells[0].Label, cells[1].Label. If Attempts exceeds the number of cells,
			// the index error is caught below.
			string[] array = new string[session.Attempts];
			for (int i = 0; i < array.Length; i++)
			{
				array[i] = session.cells[i].Label;
			}
			this.manager.helpOverlay.Open(Strings.Get(98531), PromptScreen.PromptChoice.None);
			// A non-visible room, which OnPause later recognises through Properties.IsVisible and
			// answers with pendingSession.
			this.client.CreateRoom(false, array);
		}
		catch (Exception)
		{
			this.manager.helpOverlay.Open(Strings.Get(98528), PromptScreen.PromptChoice.Yes);
		}
	}
	private void OnJoinRandomClicked(object sender, EventArgs e)
	{
		if (!this.EnsureRegion())
		{
			return;
		}
		this.audio.PlaySound(7001);
		this.joiningRandomRoom = true;
		this.client.JoinRandomRoom();
	}
	private void OnJoinByCodeClicked(object sender, EventArgs e)
	{
		if (!this.EnsureRegion())
		{
			return;
		}
		this.audio.PlaySound(7001);
		if (this.roomCodeEditor == null)
		{
			this.roomCodeEditor = new TextEditScreen(this.GameInstance);
			this.roomCodeEditor.ValueChanged += new EventHandler<EventArgs>(this.OnRoomCodeEntered);
		}
		// The editor is reset to empty text on every open, so an earlier code is not shown again.
		this.roomCodeEditor.Configure(string.Empty, Strings.Get(98519));
		this.roomCodeEditor.SetRange(98520, 98521, 98534);
		// Position 36 is the length OnRoomCodeEntered requires of the entered code.
		this.roomCodeEditor.Position = 36;
		this.roomCodeEditor.IsChecked = true;
	}
	private void OnRoomCodeEntered(object sender, EventArgs e)
	{
		// A code of any other length goes straight to the join-failed message without contacting
		// the server.
		if (this.roomCodeEditor.CurrentText.Length != this.roomCodeEditor.Position)
		{
			this.OnShutdown();
			return;
		}
		this.joiningRandomRoom = false;
		this.client.JoinRoom(this.roomCodeEditor.CurrentText);
	}
	private void OnGameClosed(object sender, EventArgs e)
	{
		// Coming back from a game re-registers the listener and refreshes the region state, just
		// as a first show does.
		this.Activate();
	}
	private void OnGameStateChanged(object sender, GameSession e)
	{
		// The lobby removes itself before forwarding, and the game screen's own sender is passed
		// on unchanged.
		this.manager.Remove(this);
		if (this.StatusChanged != null)
		{
			this.StatusChanged(sender, e);
		}
	}
	private void OnChangeNameClicked(object sender, EventArgs e)
	{
		this.audio.PlaySound(7000);
		// The dialog opens with the name currently shown, limited to 16 characters.
		this.nameEntry.SetName(this.nameLabel.Text);
		this.nameEntry.SetLimits(98516, 98517, 98518);
		this.nameEntry.MaxLength = 16;
	}
	private void OnNameConfirmed(object sender, EventArgs e)
	{
		this.client.NickName = this.nameEntry.Name;
		this.nameLabel.Text = this.nameEntry.Name;
	}
	private void OnChangeRegionClicked(object sender, EventArgs e)
	{
		this.audio.PlaySound(7000);
		this.regionScreen.Activate();
	}
	private void OnRegionSelected(object sender, EventArgs e)
	{
		// Choosing the region already connected (ignoring case) does nothing, so no needless
		// disconnect happens.
		if (string.Equals(this.client.CloudRegion, this.regionScreen.SelectedRegionCode, StringComparison.InvariantCultureIgnoreCase))
		{
			return;
		}
		// The spinner loops frames 2 to 18 inside the overlay, and the overlay's cancel action
		// runs OnRegionChangeCancelled.
		this.manager.helpOverlay.AttachPanel(this.spinner);
		this.spinner.StartFrame = 2;
		this.spinner.SetRange(2, 18);
		this.manager.helpOverlay.SetCallbacks(null, null, new Action(this.OnRegionChangeCancelled));
		this.manager.helpOverlay.Open(Strings.Get(98535), PromptScreen.PromptChoice.Cancel);
		this.manager.helpOverlay.SetThresholds(0, 0, 98536);
		this.regionLabel.Text = string.Empty;
		// Saved before disconnecting; once disconnected, OnDisconnectedByClient reconnects and
		// OnConnected then connects to this region.
		SettingsStore.CurrentSettings.PreferredRegion = this.regionScreen.SelectedRegionCode;
		// Setting changingRegion makes the next OnConnected and OnDisconnectedByClient take the
		// switch path.
		this.changingRegion = true;
		this.client.DisconnectClient();
	}
	private bool EnsureRegion()
	{
		// An empty CloudRegion means no region connection yet; the four room buttons all stop here
		// and show a prompt instead.
		if (string.IsNullOrEmpty(this.client.CloudRegion))
		{
			this.manager.helpOverlay.Open(Strings.Get(98525), PromptScreen.PromptChoice.Yes);
			this.manager.helpOverlay.SetThresholds(98522, 0, 0);
			return false;
		}
		return true;
	}
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnPause()
	{
		// The wait overlay and the lobby are removed first, so the game screen starts with nothing
		// left over on top.
		this.manager.Remove(this.manager.helpOverlay);
		this.manager.Remove(this);
		if (!this.client.Properties.IsVisible)
		{
			this.gameScreen.ApplyState(this.pendingSession);
			return;
		}
		// A visible room gets a new online session instead of the stored challenge.
		GameSession value = new GameSession
		{
			CurrentLevel = ConnectionState.ONLINE,
			Hero = new PageSet(AssetLoader.GetPath(10)),
			LevelName = Module.p<string>(759836617)
		};
		this.gameScreen.ApplyState(value);
	}
	public void ApplySettings(Hashtable operationResponse)
	{
	}
	public void OnResume()
	{
		this.manager.helpOverlay.Open(Strings.Get(98527), PromptScreen.PromptChoice.Yes);
		this.manager.helpOverlay.SetThresholds(98522, 0, 0);
	}
	public void OnDisconnect()
	{
		this.manager.Remove(this);
		this.gameScreen.Activate();
	}
	public void OnShutdown()
	{
		// 98523 follows a random join and 98524 a join by code; a wrong-length code from
		// OnRoomCodeEntered also ends up here.
		int messageId = this.joiningRandomRoom ? 98523 : 98524;
		this.manager.helpOverlay.Open(Strings.Get(messageId), PromptScreen.PromptChoice.Yes);
		this.manager.helpOverlay.SetThresholds(98522, 0, 0);
	}
	public void OnDisconnected(string p8)
	{
		// The argument is not used; this sender and empty arguments are always what listeners
		// receive.
		this.manager.Remove(this);
		if (this.Disconnected != null)
		{
			this.Disconnected(this, EventArgs.Empty);
		}
	}
	public void OnConnected()
	{
		if (!this.changingRegion)
		{
			// Outside a switch, a connection only updates the label, using the display name the
			// client resolves from the region code.
			this.regionLabel.Text = this.client.ResolveName(this.client.CloudRegion);
			return;
		}
		// In a switch, this is the reconnect started by OnDisconnectedByClient: the spinner
		// overlay closes and the connection to the saved region begins.
		this.manager.Remove(this.manager.helpOverlay);
		this.client.ConnectToRegion(SettingsStore.CurrentSettings.PreferredRegion);
		// With the flag cleared, the OnConnected that follows the region connection takes the
		// label path above.
		this.changingRegion = false;
	}
	public void OnDisconnectedByClient()
	{
		// Only a region switch reconnects here. Every other disconnect the program asks for is made
		// by a path that has already moved on (Back, a cancelled switch), so it is left alone.
		if (this.changingRegion)
		{
			this.client.Connect();
		}
	}
	private void OnRegionChangeCancelled()
	{
		// Cancelling a region switch leaves the lobby the same way Back does, minus the sound.
		this.manager.Remove(this);
		this.client.DisconnectClient();
		if (this.Updated != null)
		{
			this.Updated(this, EventArgs.Empty);
		}
	}
}
