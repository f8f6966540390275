/*
 * A lobby panel for online play, working through the PhotonNetworkComponent service: it picks a
 * region, renames the player, and creates, loads or joins a room. OnInitialize wires buttons and
 * child screens. Uninitialize registers the panel as a network listener and connects to the saved
 * region, and OnHidden unregisters it. Network callbacks then drive the panel. A joined room
 * removes it and starts ScreenManager3, and a disconnect raises Cancelled. The switchingRegion
 * flag carries a region change across a disconnect and reconnect.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;

internal class MainGame : DraggablePanel, IScreen, IRestartable
{

	/// <summary>
	/// Taken from Game.Services in OnInitialize, which must run before any handler, since every
	/// handler uses it.
	/// </summary>
	private PhotonNetworkComponent network;
	private TextLabel nickNameLabel;
	private TextLabel regionLabel;
	private TileMapRenderer masterPlayersDisplay;
	private TileMapRenderer roomsDisplay;
	private TileMapRenderer roomPlayersDisplay;
	private MenuScreen nameMenu;
	private RegionPingScene regionScene;
	private MenuScene joinForm;
	private ScreenManager3 gameScreens;
	private FileBrowserGame fileBrowser;
	/// <summary>
	/// Set only by OnFileChosen after a save passes its checks; OnJoinedRoom starts it when the
	/// lobby does not use the default level.
	/// </summary>
	private LevelState loadedLevel;
	/// <summary>
	/// Chooses which failure text OnJoinRoomFailed shows: true after a random join, false after a
	/// join by code.
	/// </summary>
	private bool joiningRandom;
	/// <summary>
	/// True from a region pick until OnConnectedToMaster clears it; while set, a closed connection
	/// reconnects, and reaching the master moves to the preferred region.
	/// </summary>
	private bool switchingRegion;
	private SpriteAnimator waitAnimator;

	public event EventHandler<LevelState> PresenceChanged;

	public event EventHandler<EventArgs> Finished;

	public event EventHandler<EventArgs> Cancelled;

	public MainGame(Game game)
		: base(game)
	{
	}

	public override void Update(GameTime gameTime)
	{
		// Network counts are copied into the displays every frame, so they follow the server
		// without events.
		masterPlayersDisplay.StartIndex = network.PlayersOnMasterCount;
		roomsDisplay.StartIndex = network.RoomsCount;
		base.Update(gameTime);
		roomPlayersDisplay.StartIndex = network.PlayersInRoomsCount;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	protected override void OnInitialize()
	{
		LoadResource(985);
		network = (PhotonNetworkComponent)Game.Services.GetService(typeof(PhotonNetworkComponent));
		Hidden += new EventHandler<EventArgs>(OnHidden);
		FindControl<Button>(Module.p<string>(605045396)).Ticked += new EventHandler<EventArgs>(OnBackTicked);
		FindControl<Button>(Module.q<string>(-731152154)).Ticked += new EventHandler<EventArgs>(OnJoinRandomTicked);
		FindControl<Button>(Module.r<string>(137558000)).Ticked += new EventHandler<EventArgs>(OnJoinTicked);
		FindControl<Button>(Module.r<string>(1081175551)).Ticked += new EventHandler<EventArgs>(OnCreateTicked);
		FindControl<Button>(Module.p<string>(-514266035)).Ticked += new EventHandler<EventArgs>(OnLoadTicked);
		masterPlayersDisplay = FindControl<TileMapRenderer>(Module.t<string>(782090386));
		roomsDisplay = FindControl<TileMapRenderer>(Module.p<string>(1971719920));
		roomPlayersDisplay = FindControl<TileMapRenderer>(Module.s<string>(49365680));
		nameMenu = new MenuScreen(Game);
		nameMenu.Finished += new EventHandler<EventArgs>(OnNameFinished);
		nickNameLabel = FindControl<TextLabel>(Module.q<string>(1139250793));
		nickNameLabel.Text3 = network.NickName;
		FindControl<Button>(Module.r<string>(-690849661)).Ticked += new EventHandler<EventArgs>(OnNameTicked);
		FindControl<Button>(Module.q<string>(-1289407369)).Ticked += new EventHandler<EventArgs>(OnRegionTicked);
		regionLabel = FindControl<TextLabel>(Module.p<string>(-1030464352));
		regionScene = new RegionPingScene(Game);
		regionScene.Changed += new EventHandler<EventArgs>(OnRegionChanged);
		gameScreens = new ScreenManager3(Game);
		gameScreens.Closed += new EventHandler<EventArgs>(OnGameClosed);
		gameScreens.Completed += new EventHandler<LevelState>(OnGameCompleted);
		waitAnimator = Content.Load<SpriteAnimator>(757, null);
		waitAnimator.Looping = true;
	}

	public override void Uninitialize()
	{
		bool flag = default(bool);
		base.Uninitialize();
		switchingRegion = false;
		// Paired with OnHidden, which unregisters; between the two, the network callbacks below
		// reach this panel.
		network.RegisterListener(this);
		regionLabel.Text3 = string.Empty;
		// A region is already connected, so the stored preference is not applied again.
		if (!string.IsNullOrEmpty(network.CloudRegion))
		{
			return;
		}
		flag = false;
		// Case-insensitive match of the saved region against the known codes, e.g. a saved "EU"
		// matches code "eu"; no match clears the stale preference.
		foreach (string item in network.GetRegionCodes())
		{
			if (string.Equals(item, SettingsManager.Settings.PreferredRegion, StringComparison.InvariantCultureIgnoreCase))
			{
				flag = true;
				break;
			}
		}
		if (flag)
		{
			network.ConnectToRegion(SettingsManager.Settings.PreferredRegion);
		}
		else
		{
			SettingsManager.Settings.PreferredRegion = string.Empty;
			regionLabel.Text3 = string.Empty;
		}
	}

	private void OnHidden(object sender, EventArgs e)
	{
		network.UnregisterListener(this);
	}

	private void OnBackTicked(object sender, EventArgs e)
	{
		Audio.Play(7002);
		Scene.Remove(this);
		network.Disconnect();
		Finished?.Invoke((object)this, EventArgs.Empty);
	}

	private void OnCreateTicked(object sender, EventArgs e)
	{
		if (!CheckConnected())
		{
			return;
		}
		Audio.Play(7001);
		Scene.MessageBox.ShowDialog(Strings.Get(98531), GameplayScene.DialogChoice.None);
		// The waiting dialog stays up until OnJoinedRoom removes the message box, or a failure
		// callback replaces it.
		network.CreateRoom(true, null);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void OnLoadTicked(object sender, EventArgs e)
	{
		if (!CheckConnected())
		{
			return;
		}
		Audio.Play(7001);
		// A browser already exists, so a further click creates nothing new.
		if (fileBrowser != null)
		{
			return;
		}
		fileBrowser = new FileBrowserGame(Game);
		fileBrowser.SetSelection(new string[1] { Module.r<string>(187592623) }, Module.r<string>(-893173249));
		fileBrowser.PathChanged += new EventHandler<EventArgs>(OnFileChosen);
	}

	private void OnFileChosen(object sender, EventArgs e)
	{
		string[] dataToLoad = default(string[]);
		int i = default(int);
		try
		{
			LevelState obj = LevelSerializer.LoadLevel(fileBrowser.SelectedPath);
			// Only saves in the ONLINE phase can be hosted; any other phase shows a dialog and
			// stops.
			if (obj.CurrentPhase != GameMode.ONLINE)
			{
				Scene.MessageBox.ShowDialog(Strings.Get(98530), GameplayScene.DialogChoice.Yes);
				Scene.MessageBox.ApplyButtonValues(98522, 0, 0);
				return;
			}
			// The first tile's owner must be the current user; otherwise that owner is formatted
			// into the message.
			if (obj.Tiles[0].OwnerId != network.UserId)
			{
				Scene.MessageBox.ShowDialog(string.Format(CultureInfo.InvariantCulture, Strings.Get(98529), obj.Tiles[0].OwnerId), GameplayScene.DialogChoice.Yes);
				Scene.MessageBox.ApplyButtonValues(98522, 0, 0);
				return;
			}
			loadedLevel = obj;
			// Score sets how many tile owners are sent, e.g. Score 3 copies Tiles[0] to Tiles[2];
			// an index past the end of Tiles ends in the catch below.
			dataToLoad = new string[obj.Score];
			for (i = 0; i < dataToLoad.Length; i++)
			{
				dataToLoad[i] = obj.Tiles[i].OwnerId;
			}
			network.CreateRoom(false, dataToLoad);
			Scene.MessageBox.ShowDialog(Strings.Get(98531), GameplayScene.DialogChoice.None);
		}
		catch (Exception)
		{
			// Any failure while reading or checking the file gets this one generic dialog.
			Scene.MessageBox.ShowDialog(Strings.Get(98528), GameplayScene.DialogChoice.Yes);
		}
	}

	private void OnJoinRandomTicked(object sender, EventArgs e)
	{
		if (!CheckConnected())
		{
			return;
		}
		Audio.Play(7001);
		joiningRandom = true;
		network.JoinRandomRoom();
	}

	private void OnJoinTicked(object sender, EventArgs e)
	{
		if (!CheckConnected())
		{
			return;
		}
		Audio.Play(7001);
		if (joinForm == null)
		{
			joinForm = new MenuScene(Game);
			joinForm.ResetForm(string.Empty, Strings.Get(98519));
			joinForm.IsChecked = true;
			joinForm.SetButtonValues(98520, 98521, 98534);
			joinForm.LabelWidth = 36;
			joinForm.Submitted += new EventHandler<EventArgs>(OnJoinSubmitted);
		}
	}

	private void OnJoinSubmitted(object sender, EventArgs e)
	{
		// The code must be exactly LabelWidth characters long (36, as set in OnJoinTicked); other
		// lengths show the failure dialog without a network call.
		if (joinForm.CurrentText.Length != joinForm.LabelWidth)
		{
			OnJoinRoomFailed();
			return;
		}
		joiningRandom = false;
		network.JoinRoom(joinForm.CurrentText);
	}

	private void OnGameClosed(object sender, EventArgs e)
	{
		// Returning from the game screens reruns Uninitialize, so the listener is registered again
		// and the region rechecked.
		Uninitialize();
	}

	private void OnGameCompleted(object sender, LevelState e)
	{
		Scene.Remove(this);
		// Passes on gameScreens as sender together with the finished level.
		PresenceChanged?.Invoke(sender, e);
	}

	private void OnNameTicked(object sender, EventArgs e)
	{
		Audio.Play(7000);
		nameMenu.SetLevel(nickNameLabel.Text3);
		nameMenu.SetCounters(98516, 98517, 98518);
		nameMenu.LevelNumber = 16;
	}

	private void OnNameFinished(object sender, EventArgs e)
	{
		// The new name goes to the network and the label together, so they stay the same.
		network.NickName = nameMenu.LevelName;
		nickNameLabel.Text3 = nameMenu.LevelName;
	}

	private void OnRegionTicked(object sender, EventArgs e)
	{
		Audio.Play(7000);
		regionScene.Uninitialize();
	}

	private void OnRegionChanged(object sender, EventArgs e)
	{
		// Nothing happens when the picked region equals the current one, ignoring case.
		if (!string.Equals(network.CloudRegion, regionScene.CurrentRegionCode, StringComparison.InvariantCultureIgnoreCase))
		{
			Scene.MessageBox.AttachPanel(waitAnimator);
			Scene.MessageBox.ShowDialog(Strings.Get(98535), GameplayScene.DialogChoice.Cancel);
			Scene.MessageBox.ApplyButtonValues(0, 0, 98536);
			// The wait animation loops over frames 2 to 18 while the switch runs.
			waitAnimator.StartIndex = 2;
			waitAnimator.SetRange(2, 18);
			Scene.MessageBox.SetCallbacks(null, null, OnRegionSwitchCancelled);
			regionLabel.Text3 = string.Empty;
			// The preference is stored before the disconnect, because OnConnectedToMaster reads it
			// to pick the new region.
			SettingsManager.Settings.PreferredRegion = regionScene.CurrentRegionCode;
			switchingRegion = true;
			// OnConnectionClosed then calls EnsureConnected, and OnConnectedToMaster connects to
			// the stored region.
			network.Disconnect();
		}
	}

	private bool CheckConnected()
	{
		if (string.IsNullOrEmpty(network.CloudRegion))
		{
			Scene.MessageBox.ShowDialog(Strings.Get(98525), GameplayScene.DialogChoice.Yes);
			// Returning false stops every create, load or join action until a region is connected.
			Scene.MessageBox.ApplyButtonValues(92526, 0, 0);
			return false;
		}
		return true;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnJoinedRoom()
	{
		LevelState obj = default(LevelState);
		Scene.Remove(Scene.MessageBox);
		Scene.Remove(this);
		// When the lobby does not use the default level, the game starts from loadedLevel, which
		// holds whatever OnFileChosen last stored and may be null.
		if (!network.Lobby.UseDefaultLevel)
		{
			gameScreens.Start(loadedLevel);
			return;
		}
		// Default case: a new ONLINE level built from content data 10.
		obj = new LevelState
		{
			CurrentPhase = GameMode.ONLINE,
			Player = new RecordFile(ContentLoader2.LoadData(10)),
			Title = Module.s<string>(1630888309)
		};
		gameScreens.Start(obj);
	}

	public void OnRoomPropertiesUpdate(Hashtable properties)
	{
	}

	public void OnCreateRoomFailed()
	{
		Scene.MessageBox.ShowDialog(Strings.Get(98527), GameplayScene.DialogChoice.Yes);
		Scene.MessageBox.ApplyButtonValues(98522, 0, 0);
	}

	public void OnLeftRoom()
	{
		Scene.Remove(this);
		gameScreens.Uninitialize();
	}

	public void OnJoinRoomFailed()
	{
		// The text depends on whether the last attempt was a random join.
		int num = (joiningRandom ? 98523 : 98524);
		Scene.MessageBox.ShowDialog(Strings.Get(num), GameplayScene.DialogChoice.Yes);
		Scene.MessageBox.ApplyButtonValues(98522, 0, 0);
	}

	public void OnDisconnected(string cause)
	{
		// Any disconnect removes the panel and raises Cancelled.
		Scene.Remove(this);
		Cancelled?.Invoke((object)this, EventArgs.Empty);
	}

	public void OnConnectedToMaster()
	{
		// While switching region, the wait dialog is closed and the connection moves to the
		// preferred region.
		if (switchingRegion)
		{
			Scene.Remove(Scene.MessageBox);
			network.ConnectToRegion(SettingsManager.Settings.PreferredRegion);
			switchingRegion = false;
		}
		else
		{
			// On a normal master connection, the label shows the current region as returned by
			// ParseCommand.
			regionLabel.Text3 = network.ParseCommand(network.CloudRegion);
		}
	}

	public void OnConnectionClosed()
	{
		if (switchingRegion)
		{
			// Only during a region switch is a closed connection reopened.
			network.EnsureConnected();
		}
	}

	private void OnRegionSwitchCancelled()
	{
		// Cancelling the switch leaves like the Back button, only without its sound.
		Scene.Remove(this);
		network.Disconnect();
		Finished?.Invoke((object)this, EventArgs.Empty);
	}
}
