/*
 * Runs the online lobby before a multiplayer game: chat, four player slots and room options, all
 * kept in step with the room and player custom properties held by `photon`. The room master edits
 * options, which PublishSession and SetRoomProperty push out, and every client reacts to those
 * changes in ApplySettings and OnPlayerPropertiesChanged. Start locks the UI, builds one TileEntry
 * per player, and gzips and uploads the session. The text handed back in OnDownloadData becomes
 * the DownloadUrl room property, which the other clients download and decompress while reporting
 * progress through a player property. Update then waits until AllPlayersHaveProperty holds, binds
 * session cells to actor numbers, closes the screen and raises StateChanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Xna.Framework;
using LodeRunner.Tiles;
using SDL2;

internal class LodeRunnerGame : ScreenBase, IUpdatable, IRefreshable, ILevelHost, IConnectionAware
{
	private readonly PhotonClientComponent photon;

	private ListMenu chatList;
	private TextBox chatInput;
	private ListMenu playerList;
	private Dialog settingsDialog;

	private int masterButtonX;
	private SeekBarScreen chatScrollBar;
	private int progressBarWidth;

	private GameSession session;

	private bool uploadRetried;
	private bool downloadRetried;

	private Dictionary<SettingKey, string> propertyKeys;

	public event EventHandler<GameSession> StateChanged;

	public event EventHandler<EventArgs> Closed;

	public event EventHandler<EventArgs> Disconnected;

	/// <summary>
	/// Per-slot controls indexed by GetSlot, so slot 0 is the first entry of playerList.
	/// </summary>
	private readonly ImageBox[] playerIcons = new ImageBox[4];
	private readonly ImageBox[] progressBars = new ImageBox[4];
	/// <summary>
	/// Index 0 is the source image for a bar still in progress and index 1 is the one for a bar at
	/// 100, as chosen in OnPlayerPropertiesChanged.
	/// </summary>
	private readonly Rectangle[] progressSources = new Rectangle[2];

	/// <summary>
	/// Makes the first ApplySettings call rebuild the player list even if no player-related key
	/// changed.
	/// </summary>
	private bool firstSettings = true;
	private readonly double blinkInterval = 500.0;
	/// <summary>
	/// Game time in milliseconds at which each slot's icon toggles next; 0 means that slot is not
	/// blinking.
	/// </summary>
	private readonly double[] blinkTimes = new double[4];

	public LodeRunnerGame(Game game)
		: base(game)
	{
		photon = (PhotonClientComponent)game.Services.GetService(typeof(PhotonClientComponent));
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	protected override void LoadContent()
	{
		// Elements 29 and 30 of the loaded array supply the two progress bar sources, so the array
		// must hold at least 31 entries.
		LoadLayout(993);
		Element[] elements = loader.Load<Element[]>(Index);
		// Maps each SettingKey to the string used as its key in the room and player property
		// hashtables; every property helper below goes through this map.
		propertyKeys = new Dictionary<SettingKey, string>
		{
			{ SettingKey.AllowCheats, Module.q<string>(37949854) },
			{ SettingKey.QuirksMode, Module.q<string>(-1009113744) },
			{ SettingKey.ClassicMode, Module.o<string>(-184320397) },
			{ SettingKey.LimitedLives, Module.n<string>(-736563676) },
			{ SettingKey.DownloadUrl, Module.n<string>(896677862) },
			{ SettingKey.PuzzleNumber, Module.p<string>(945912795) },
			{ SettingKey.PuzzleSetTitle, Module.n<string>(-1062304814) },
			{ SettingKey.PuzzleTitle, Module.n<string>(2064670172) },
			{ SettingKey.DownloadProgress, Module.q<string>(-96122546) },
			{ SettingKey.PlayerTyping, Module.r<string>(-1732368191) },
			{ SettingKey.LockUI, Module.r<string>(190229256) },
			{ SettingKey.IsRestoredGame, Module.r<string>(-286687726) }
		};
		chatList = GetControl<ListMenu>(Module.q<string>(658161836));
		for (int i = 0; i < 4; i++)
		{
			playerIcons[i] = GetControl<ImageBox>(Module.r<string>(-82474432) + i.ToString());
			progressBars[i] = GetControl<ImageBox>(Module.o<string>(-1590847818) + i.ToString());
		}
		chatScrollBar = GetControl<SeekBarScreen>(Module.o<string>(289245584));
		// The chat list is bound to its scroll bar before the first layout, so scrolling reflects
		// the list's content height.
		chatList.AttachHost(chatScrollBar);
		chatList.RefreshLayout();
		playerList = GetControl<ListMenu>(Module.q<string>(-388901762));
		chatInput = GetControl<TextBox>(Module.o<string>(-26465070));
		progressSources[0] = elements[29].Bounds;
		progressSources[1] = elements[30].Bounds;
		// The design-time width of the first bar is kept as the full-scale width, because
		// RefreshPlayers and ApplyState set all bar widths to 0.
		progressBarWidth = progressBars[0].Width;
		GetControl<ImageWidget>(Module.o<string>(-417560757)).Activated2 += OnSendClicked;
		GetControl<ImageWidget>(Module.r<string>(1746474214)).Activated2 += OnScrollDownClicked;
		GetControl<ImageWidget>(Module.o<string>(34749441)).Activated2 += OnSettingsClicked;
		// The start button's position is saved so ApplyState can move the leave button there for
		// the master and to another control's position for the others.
		masterButtonX = GetControl<ImageWidget>(Module.o<string>(2105571637)).LocalX;
		// Only the player-count buttons for 2, 3 and 4 are hooked here; RefreshPlayers hides
		// button 1 for the master.
		for (int i = 2; i < 5; i++)
		{
			GetControl<ImageWidget>(Module.r<string>(-575678162) + i.ToString(CultureInfo.InvariantCulture) + Module.o<string>(2079783431)).Activated2 += OnPlayerCountClicked;
		}
		GetControl<ImageWidget>(Module.o<string>(-1041896804)).Activated2 += OnVisibleClicked;
		GetControl<ImageWidget>(Module.r<string>(1827907954)).Activated2 += OnAllowCheatsClicked;
		GetControl<ImageWidget>(Module.r<string>(633215513)).Activated2 += OnQuirksModeClicked;
		GetControl<ImageWidget>(Module.r<string>(-563463101)).Activated2 += OnLimitedLivesClicked;
		GetControl<ImageWidget>(Module.n<string>(1213330849)).Activated2 += OnClassicModeClicked;
		GetControl<ImageWidget>(Module.q<string>(244989968)).Activated2 += OnLeaveClicked;
		GetControl<ImageWidget>(Module.o<string>(225478235)).Activated2 += OnScrollUpClicked;
		Closing += OnHidden;
		GetControl<ImageWidget>(Module.q<string>(-25439319)).Activated2 += OnStartClicked;
	}

	/// <summary>
	/// Runs on Closing: it stops room callbacks, re-arms the one-time upload and download retries,
	/// clears chat and cancels any transfer in flight.
	/// </summary>
	private void OnHidden(object sender, EventArgs e)
	{
		photon.RemoveListener(this);
		uploadRetried = false;
		downloadRetried = false;
		chatList.Clear();
		chatInput.Text = string.Empty;
		photon.CancelUpload();
		photon.CancelDownload();
	}

	/// <summary>
	/// The lobby stays open until every player has the property checked here; after that, each
	/// session cell is matched to a player by UserId and takes that player's actor number and local
	/// flag.
	/// </summary>
	public override void Update(GameTime gameTime)
	{
		base.Update(gameTime);
		UpdateBlinking(gameTime);
		if (!photon.Properties.AllPlayersHaveProperty())
		{
			return;
		}
		foreach (PlayerProperties player in photon.Properties.OrderedPlayers)
		{
			foreach (TileEntry entry in session.cells)
			{
				if (entry.Label == player.UserId)
				{
					entry.InstanceId = player.ActorNumber;
					entry.IsLocal = player.IsLocalPlayer;
				}
			}
		}
		// Attempts is set to the live player count before the screen removes itself and passes the
		// session on through StateChanged.
		session.Attempts = photon.Properties.PlayerCount;
		photon.LocalPlayer.FlagEnabled = false;
		manager.Remove(this);
		StateChanged?.Invoke(this, session);
	}

	/// <summary>
	/// Starts a fresh session marked ONLINE; ApplyState is also the entry point for a session that
	/// already exists, such as a restored game.
	/// </summary>
	public override void Activate()
	{
		session = new GameSession();
		session.CurrentLevel = ConnectionState.ONLINE;
		ApplyState(session);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void ApplyState(GameSession state)
	{
		// When this client is master, PublishSession writes the session to the room before the
		// listener is added, so later room callbacks already see these values.
		base.Activate();
		session = state;
		PublishSession();
		photon.AddListener(this);
		ApplyOption(Module.r<string>(-1559371164), photon.Properties.IsVisible);
		GetControl<ImageBox>(Module.r<string>(2097897184)).IsActive = false;
		GetControl<ImageBox>(Module.o<string>(-1171411087)).IsActive = !photon.Properties.IsLocalMaster;
		GetControl<ImageWidget>(Module.n<string>(1377502076)).IsVisible = photon.Properties.IsLocalMaster && !state.HasStarted;
		// The leave button takes the start button's slot for the master and another control's
		// position for the others.
		GetControl<ImageWidget>(Module.q<string>(244989968)).LocalX = (photon.Properties.IsLocalMaster ? masterButtonX : GetControl<ImageWidget>(Module.r<string>(-1034951167)).LocalX);
		GetControl<ImageBox>(Module.r<string>(-1401303656)).IsActive = !photon.Properties.IsLocalMaster || state.HasStarted;
		GetControl<ImageBox>(Module.n<string>(1687668228)).IsActive = false;
		GetControl<TextLabel>(Module.n<string>(1163370701)).Text = string.Format(CultureInfo.InvariantCulture, Strings.Get(9936), photon.Properties.CurrentMaster.NickName);
		if (photon.Properties.IsLocalMaster)
		{
			if (!state.HasStarted)
			{
				// The settings dialog is created once and reused; its StateChanged feeds
				// OnSettingsChanged, which republishes the session.
				if (settingsDialog == null)
				{
					settingsDialog = new Dialog(GameInstance);
					settingsDialog.StateChanged += OnSettingsChanged;
				}
			}
			else
			{
				// When a started game is reopened, the room name is announced in chat and copied
				// to the clipboard instead of opening settings.
				AnnounceRoom();
			}
		}
		else
		{
			AddChatLine(Strings.Get(99323), GridHelpers.HighlightColor);
			// Non-masters read the four options from room properties; the casts expect each
			// property to be present with its bool type.
			ApplyOption(Module.n<string>(1236693328), (bool)GetRoomProperty(SettingKey.AllowCheats));
			ApplyOption(Module.q<string>(1151595472), (bool)GetRoomProperty(SettingKey.QuirksMode));
			ApplyOption(Module.o<string>(974796142), (bool)GetRoomProperty(SettingKey.ClassicMode));
			ApplyOption(Module.o<string>(1050181175), (bool)GetRoomProperty(SettingKey.LimitedLives));
		}
		GetControl<TextLabel>(Module.o<string>(934837414)).Text = (string)GetRoomProperty(SettingKey.PuzzleSetTitle);
		GetControl<TextLabel>(Module.q<string>(-1293222779)).Text = (string)GetRoomProperty(SettingKey.PuzzleTitle);
		GetControl<LevelTileMap>(Module.q<string>(-375222014)).Level = (int)GetRoomProperty(SettingKey.PuzzleNumber);
		RefreshPlayers();
		for (int i = 0; i < 4; i++)
		{
			progressBars[i].Width = 0;
		}
	}

	private void LeaveLobby()
	{
		photon.Properties.LeaveRoom();
		manager.Remove(this);
		Closed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// A session that has already started can go on only when the room holds exactly as many
	/// players as it has cells. A new one needs more than one player, and then it builds one cell
	/// per player, in OrderedPlayers order, before uploading.
	/// </summary>
	private void OnStartClicked(object sender, EventArgs e)
	{
		audio.PlaySound(7001);
		if (session.HasStarted)
		{
			if (photon.Properties.PlayerCount != session.cells.Count())
			{
				manager.helpOverlay.Open(Strings.Get(99337), PromptScreen.PromptChoice.Yes);
				manager.helpOverlay.SetThresholds(9933, 0, 0);
				return;
			}
		}
		else
		{
			if (photon.Properties.PlayerCount == 1)
			{
				manager.helpOverlay.Open(Strings.Get(99336), PromptScreen.PromptChoice.Yes);
				manager.helpOverlay.SetThresholds(9933, 0, 0);
				return;
			}
			AddChatLine(Strings.Get(99338), GridHelpers.HighlightColor);
			// Locking the UI and closing the room before the upload stops options and membership
			// from changing while the session is transferred.
			SetRoomProperty(SettingKey.LockUI, true);
			photon.Properties.IsOpen = false;
			session.cells.Clear();
			foreach (PlayerProperties player in photon.Properties.OrderedPlayers)
			{
				session.cells.Add(new TileEntry
				{
					Name = player.NickName,
					Label = player.UserId,
					Lives = session.Scale,
					TileType = (TileTypes)(GetSlot(player.ActorNumber) + 1)
				});
			}
			// This decimal constructor uses scale 2, so 55 becomes 0.55.
			session.Speed = new decimal(55, 0, 0, isNegative: false, 2);
		}
		UploadSession();
	}

	private void OnLeaveClicked(object sender, EventArgs e)
	{
		audio.PlaySound(7002);
		LeaveLobby();
	}

	private void OnSettingsClicked(object sender, EventArgs e)
	{
		audio.PlaySound(7000);
		settingsDialog.Initialize();
		settingsDialog.Mode = WindowManager.WindowMode.Modal;
		settingsDialog.LoadState(session);
		chatInput.Deactivate();
	}

	private void OnSettingsChanged(object sender, GameSession state)
	{
		session = state;
		PublishSession();
	}

	/// <summary>
	/// A particular input text clears the local chat instead of being sent. Any other text is
	/// raised as event code 2, which OnEvent handles on other clients, and is shown locally in the
	/// sender's slot colour.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private void OnSendClicked(object sender, EventArgs e)
	{
		if (string.IsNullOrEmpty(chatInput.Text))
		{
			return;
		}
		if (chatInput.Text == Module.r<string>(1461555465))
		{
			chatList.Clear();
		}
		else
		{
			photon.RaiseEvent(2, chatInput.Text, true);
			AddChatLine(chatInput.Text, TileEntry.GetColor((TileTypes)(GetSlot(photon.LocalPlayer.ActorNumber) + 1)));
		}
		chatInput.Text = string.Empty;
	}

	private void AddChatLine(string text, Color color)
	{
		if (string.IsNullOrEmpty(text))
		{
			return;
		}
		// Long messages are wrapped to the list's content width and each wrapped line becomes its
		// own item, all in the same colour.
		string[] lines = chatList.Font.WrapLines(text, chatList.GetContentWidth(), true);
		foreach (string line in lines)
		{
			chatList.AddItem(line, color);
		}
		chatList.RefreshLayout();
		chatList.ScrollToBottom();
	}

	/// <summary>
	/// Publishes the local typing state every frame. For each armed slot, once game time reaches
	/// its stored time, the icon flips and the next toggle is set blinkInterval (500 ms) later, so
	/// an armed icon flips about twice a second.
	/// </summary>
	private void UpdateBlinking(GameTime gameTime)
	{
		SetPlayerProperty(SettingKey.PlayerTyping, chatInput.Length > 0);
		for (int i = 0; i < blinkTimes.Length; i++)
		{
			if (!(blinkTimes[i] == 0.0) && !(gameTime.TotalGameTime.TotalMilliseconds < blinkTimes[i]))
			{
				playerIcons[i].IsActive = !playerIcons[i].IsActive;
				blinkTimes[i] = gameTime.TotalGameTime.TotalMilliseconds + blinkInterval;
			}
		}
	}

	private void OnScrollUpClicked(object sender, EventArgs e)
	{
		chatScrollBar.StepBackward(this, EventArgs.Empty);
	}

	private void OnScrollDownClicked(object sender, EventArgs e)
	{
		chatScrollBar.StepForward(this, EventArgs.Empty);
	}

	/// <summary>
	/// The gzip stream must be disposed before ToArray so its footer is written; leaveOpen keeps
	/// the memory stream usable after that.
	/// </summary>
	private void UploadSession()
	{
		using (MemoryStream memoryStream = new MemoryStream())
		{
			using (GZipStream stream = new GZipStream(memoryStream, CompressionMode.Compress, leaveOpen: true))
			{
				LevelFile.Save(stream, session);
			}
			photon.UploadData(memoryStream.ToArray());
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void SetLocked(bool locked)
	{
		GetControl<ImageWidget>(Module.p<string>(-428832697)).IsVisible = !locked;
		GetControl<ImageBox>(Module.n<string>(1687668228)).IsActive = locked;
		if (!photon.Properties.IsLocalMaster)
		{
			return;
		}
		GetControl<ImageBox>(Module.o<string>(859452381)).IsActive = locked;
		string[] names = new string[5]
		{
			Module.r<string>(-1559371164),
			Module.q<string>(-823047432),
			Module.r<string>(-245970856),
			Module.o<string>(974796142),
			Module.n<string>(209509766)
		};
		for (int i = 0; i < names.Length; i++)
		{
			string name = names[i];
			ImageWidget checkbox = GetControl<ImageWidget>(Module.r<string>(-575678162) + name);
			if (checkbox.IsFocused)
			{
				GetControl<ImageBox>(Module.o<string>(1717028788) + name).IsActive = locked;
			}
			checkbox.IsActive = !locked;
		}
		ResetSelection();
		for (int j = 1; j < 5; j++)
		{
			ImageWidget button = GetControl<ImageWidget>(Module.p<string>(139892337) + j.ToString(CultureInfo.InvariantCulture) + Module.p<string>(1326369457));
			button.IsVisible = !locked;
			button.IsActive = !locked || j == photon.Properties.MaxPlayers;
			// When unlocking, the button matching the current MaxPlayers gets its focus back after
			// ResetSelection cleared it.
			if (!locked && button.Index == photon.Properties.MaxPlayers)
			{
				button.IsFocused = true;
			}
		}
	}

	/// <summary>
	/// Returns the position in playerList of the item tagged with the actor number, or -1 if none
	/// is; placeholder rows have no tag and are skipped but still counted.
	/// </summary>
	private int GetSlot(int actorNumber)
	{
		int slot = 0;
		using (List<LabelStyle>.Enumerator enumerator = playerList.Items.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				LabelStyle current = enumerator.Current;
				if (current.Tag != null && (int)current.Tag == actorNumber)
				{
					return slot;
				}
				slot++;
			}
		}
		return -1;
	}

	private void AnnounceRoom()
	{
		AddChatLine(string.Format(CultureInfo.InvariantCulture, Strings.Get(99329), photon.Properties.RoomName), GridHelpers.HighlightColor);
		SDL.SDL_SetClipboardText(photon.Properties.RoomName);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void RefreshPlayers()
	{
		for (int i = 0; i < 4; i++)
		{
			playerIcons[i].IsActive = false;
			progressBars[i].Width = 0;
		}
		playerList.Clear();
		PlayerProperties[] players = photon.Properties.OrderedPlayers.ToArray();
		if (!(bool)photon.Properties.RoomCustomProperties[propertyKeys[SettingKey.IsRestoredGame]])
		{
			for (int slot = 1; slot < 5; slot++)
			{
				if (slot <= players.Length)
				{
					playerList.Items.Add(new LabelStyle
					{
						Text = players[slot - 1].NickName,
						Tag = players[slot - 1].ActorNumber
					});
				}
				else if (slot > photon.Properties.MaxPlayers)
				{
					playerList.AddItem(Strings.Get(99331));
				}
				else
				{
					playerList.AddItem(Strings.Get(99330));
				}
				// With 2 players present, icons 1 and 2 are lit and icons 3 and 4 are dark.
				playerIcons[slot - 1].IsActive = slot <= photon.Properties.PlayerCount;
			}
		}
		else
		{
			string[] expectedUsers = photon.Properties.ExpectedUsers;
			for (int k = 0; k < expectedUsers.Length; k++)
			{
				string userId = expectedUsers[k];
				if (TryFindPlayer(userId, out PlayerProperties player))
				{
					playerList.Items.Add(new LabelStyle
					{
						Text = player.NickName,
						Tag = player.ActorNumber
					});
					// The row was just added with this actor's tag, so GetSlot finds it here.
					playerIcons[GetSlot(player.ActorNumber)].IsActive = true;
				}
				else
				{
					playerList.AddItem(string.Format(CultureInfo.InvariantCulture, Strings.Get(99332), userId));
				}
			}
			// For example, 3 expected users leave 1 row padded as closed.
			int freeSlots = 4 - playerList.ItemCount;
			for (int n = 0; n < freeSlots; n++)
			{
				playerList.AddItem(Strings.Get(99331));
			}
		}
		for (int count = 1; count < 5; count++)
		{
			ImageWidget button = GetControl<ImageWidget>(string.Format(Module.q<string>(-1613361491), count));
			// Non-masters and started games see no player-count buttons, and only the counts up to
			// MaxPlayers are active. The master sees buttons 2 to 4, with the current maximum
			// focused.
			if (!photon.Properties.IsLocalMaster || session.HasStarted)
			{
				button.IsVisible = false;
				button.IsFocused = false;
				button.IsActive = count <= photon.Properties.MaxPlayers;
			}
			else
			{
				button.IsVisible = !(count == 1);
				button.IsFocused = count == photon.Properties.MaxPlayers;
				button.IsActive = true;
			}
		}

		bool TryFindPlayer(string userId, out PlayerProperties found)
		{
			for (int i = 0; i < players.Length; i++)
			{
				PlayerProperties candidate = players[i];
				if (candidate.UserId == userId)
				{
					found = candidate;
					return true;
				}
			}
			found = null;
			return false;
		}
	}

	/// <summary>
	/// Only the master writes these. The puzzle title is read as Pages[Lives - 1], so Lives acts as
	/// a 1-based puzzle number: Lives 3 reads Pages[2] and publishes 3 as PuzzleNumber.
	/// </summary>
	private void PublishSession()
	{
		if (photon.Properties.IsLocalMaster)
		{
			RoomController room = photon.Properties;
			Hashtable properties = new Hashtable();
			properties.Add(propertyKeys[SettingKey.PuzzleSetTitle], session.LevelName);
			properties.Add(propertyKeys[SettingKey.PuzzleTitle], session.Hero.Pages[session.Lives - 1].Title);
			properties.Add(propertyKeys[SettingKey.PuzzleNumber], session.Lives);
			properties.Add(propertyKeys[SettingKey.LimitedLives], session.IsMuted);
			properties.Add(propertyKeys[SettingKey.QuirksMode], session.QuirksMode);
			properties.Add(propertyKeys[SettingKey.ClassicMode], session.IsPaused);
			properties.Add(propertyKeys[SettingKey.AllowCheats], session.ShowHints);
			// HasStarted is published under IsRestoredGame, which RefreshPlayers reads to choose
			// between the new-game and restored-game slot layouts.
			properties.Add(propertyKeys[SettingKey.IsRestoredGame], session.HasStarted);
			room.SetRoomProperties(properties);
		}
	}

	private void SetPlayerProperty(SettingKey key, object value)
	{
		photon.LocalPlayer.SetLocalProperty(propertyKeys[key], value);
	}

	private void SetRoomProperty(SettingKey key, object value)
	{
		Hashtable hashtable = new Hashtable();
		hashtable.Add(propertyKeys[key], value);
		Hashtable properties = hashtable;
		photon.Properties.SetRoomProperties(properties);
	}

	private object GetRoomProperty(SettingKey key)
	{
		return photon.Properties.RoomCustomProperties[propertyKeys[key]] ?? null;
	}

	/// <summary>
	/// Reports a key as found even when its value is null, which lets ApplySettings tell a cleared
	/// DownloadUrl apart from one that did not change.
	/// </summary>
	private bool TryGetValue(Hashtable values, SettingKey key, out object value)
	{
		if (values.ContainsKey(propertyKeys[key]))
		{
			value = values[propertyKeys[key]];
			return true;
		}
		value = null;
		return false;
	}

	/// <summary>
	/// Only the master can change the size before the start, and clicking the already-selected
	/// count does nothing. Lowering the maximum below the current player count asks for
	/// confirmation first: with 3 players, choosing 2 prompts, while choosing 3 or 4 applies at
	/// once.
	/// </summary>
	private void OnPlayerCountClicked(object sender, EventArgs e)
	{
		if (!photon.Properties.IsLocalMaster)
		{
			return;
		}
		if (session.HasStarted)
		{
			return;
		}
		ImageWidget button = sender as ImageWidget;
		if (button.IsFocused)
		{
			return;
		}
		Action apply = delegate
		{
			ResetSelection();
			button.IsFocused = !button.IsFocused;
			photon.Properties.MaxPlayers = (byte)button.Index;
		};
		if (button.Index >= photon.Properties.PlayerCount)
		{
			apply();
			return;
		}
		manager.helpOverlay.Open(Strings.Get(99333), PromptScreen.PromptChoice.YesCancel);
		manager.helpOverlay.SetThresholds(99334, 0, 99335);
		manager.helpOverlay.SetCallbacks(apply, null, null);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void ApplyOption(string name, bool value)
	{
		ImageBox icon = GetControl<ImageBox>(Module.r<string>(188872027) + name);
		ImageWidget checkbox = GetControl<ImageWidget>(Module.r<string>(-575678162) + name);
		if (!photon.Properties.IsLocalMaster)
		{
			checkbox.IsActive = false;
			icon.IsActive = value;
		}
		else
		{
			checkbox.IsFocused = value;
			icon.IsActive = session.HasStarted & value;
			checkbox.IsActive = !session.HasStarted;
		}
	}

	/// <summary>
	/// Making the room visible also announces it and copies its name to the clipboard.
	/// </summary>
	private void OnVisibleClicked(object sender, EventArgs e)
	{
		ImageWidget checkbox = sender as ImageWidget;
		checkbox.IsFocused = !checkbox.IsFocused;
		photon.Properties.IsVisible = checkbox.IsFocused;
		if (checkbox.IsFocused)
		{
			AnnounceRoom();
		}
	}

	/// <summary>
	/// Flips the checkbox and pushes the new state as a room property; every client, including this
	/// one, then updates through ApplySettings.
	/// </summary>
	private void ToggleOption(object sender, SettingKey key)
	{
		ImageWidget checkbox = sender as ImageWidget;
		checkbox.IsFocused = !checkbox.IsFocused;
		SetRoomProperty(key, checkbox.IsFocused);
	}

	public void OnPlayerJoined(PlayerProperties player)
	{
		RefreshPlayers();
		AddChatLine(string.Format(CultureInfo.InvariantCulture, Strings.Get(99324), player.NickName), GridHelpers.HighlightColor);
		// The notification sound plays only while the game window is not active.
		if (!GameInstance.IsActive)
		{
			audio.PlaySound(7004);
		}
	}

	public void OnPlayerLeft(PlayerProperties player)
	{
		// Transfers are cancelled on any departure. If the player who left is the first actor, the
		// user is offered only a button that leaves the lobby.
		photon.CancelUpload();
		photon.CancelDownload();
		if (player.IsFirstActor)
		{
			manager.helpOverlay.Open(Strings.Get(9932), PromptScreen.PromptChoice.Yes);
			manager.helpOverlay.SetCallbacks(LeaveLobby, null, null);
			manager.helpOverlay.SetThresholds(9934, 0, 0);
			return;
		}
		RefreshPlayers();
		AddChatLine(string.Format(CultureInfo.InvariantCulture, Strings.Get(99325), player.NickName), GridHelpers.HighlightColor);
		if (!GameInstance.IsActive)
		{
			audio.PlaySound(7004);
		}
	}

	public void OnEvent(int actorNumber, byte code, object content)
	{
		if (code == 2)
		{
			AddChatLine((string)content, TileEntry.GetColor((TileTypes)(GetSlot(actorNumber) + 1)));
			if (!GameInstance.IsActive)
			{
				audio.PlaySound(7004);
			}
		}
	}

	public void OnPlayerPropertiesChanged(PlayerProperties player, Hashtable changed)
	{
		if (changed.ContainsKey(propertyKeys[SettingKey.DownloadProgress]))
		{
			object rawProgress = changed[propertyKeys[SettingKey.DownloadProgress]];
			int slot = GetSlot(player.ActorNumber);
			// Progress is clamped to 0..100 and scaled to the bar: with a full width of 200, a
			// value of 40 gives 80 pixels, and a value of 150 is clamped to 100, giving full width
			// with the completed image.
			if (rawProgress is int && slot >= 0 && slot < progressBars.Length)
			{
				int progress = Math.Max(0, Math.Min(100, (int)rawProgress));
				progressBars[slot].Width = progress * progressBarWidth / 100;
				progressBars[slot].SourceBounds = progressSources[(progress == 100) ? 1 : 0];
			}
		}
		if (changed.ContainsKey(propertyKeys[SettingKey.PlayerTyping]))
		{
			// The typing value is read from the player's current properties rather than the change
			// table. True arms blinking and false stops it and leaves the icon lit.
			object rawTyping = player.CustomProperties[propertyKeys[SettingKey.PlayerTyping]];
			int slot = GetSlot(player.ActorNumber);
			if (!(rawTyping is bool) || slot < 0 || slot >= blinkTimes.Length || slot >= playerIcons.Length)
			{
				return;
			}
			bool typing = (bool)rawTyping;
			if (typing)
			{
				// Stores 500 as an absolute game time, so the first flip happens on the first
				// frame after game time passes 500 ms.
				blinkTimes[slot] = blinkInterval;
			}
			else
			{
				playerIcons[slot].IsActive = true;
				blinkTimes[slot] = 0.0;
			}
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void ApplySettings(Hashtable changed)
	{
		object value;
		if (firstSettings)
		{
			firstSettings = false;
			RefreshPlayers();
		}
		// When this key changes, a player whose slot number now exceeds MaxPlayers is shown a
		// prompt whose only choice leaves the lobby; for example, slot 4 once MaxPlayers drops to
		// 3.
		if (changed.ContainsKey((byte)255))
		{
			if (GetSlot(photon.LocalPlayer.ActorNumber) + 1 > photon.Properties.MaxPlayers)
			{
				manager.helpOverlay.Open(Strings.Get(9932), PromptScreen.PromptChoice.Yes);
				manager.helpOverlay.SetCallbacks(LeaveLobby, null, null);
				manager.helpOverlay.SetThresholds(9934, 0, 0);
				return;
			}
			RefreshPlayers();
		}
		if (changed.ContainsKey((byte)254))
		{
			ApplyOption(Module.p<string>(-918304433), photon.Properties.IsVisible);
		}
		if (TryGetValue(changed, SettingKey.AllowCheats, out value))
		{
			ApplyOption(Module.r<string>(506364272), (bool)value);
		}
		if (TryGetValue(changed, SettingKey.QuirksMode, out value))
		{
			ApplyOption(Module.p<string>(-830746829), (bool)value);
		}
		if (TryGetValue(changed, SettingKey.ClassicMode, out value))
		{
			ApplyOption(Module.r<string>(-86546119), (bool)value);
		}
		if (TryGetValue(changed, SettingKey.LimitedLives, out value))
		{
			ApplyOption(Module.n<string>(209509766), (bool)value);
		}
		if (TryGetValue(changed, SettingKey.PuzzleSetTitle, out value))
		{
			GetControl<TextLabel>(Module.o<string>(934837414)).Text = (string)value;
		}
		if (TryGetValue(changed, SettingKey.PuzzleTitle, out value))
		{
			GetControl<TextLabel>(Module.p<string>(-1265711028)).Text = (string)value;
		}
		if (TryGetValue(changed, SettingKey.PuzzleNumber, out value))
		{
			GetControl<LevelTileMap>(Module.q<string>(-375222014)).Level = (int)value;
		}
		if (TryGetValue(changed, SettingKey.LockUI, out value))
		{
			SetLocked((bool)value);
		}
		if (TryGetValue(changed, SettingKey.DownloadUrl, out value))
		{
			// A non-null URL starts the download on every client except the master, which uploaded
			// the data. A null URL clears the local flag, as ResetDownload does.
			if (value != null)
			{
				if (!photon.Properties.IsLocalMaster)
				{
					AddChatLine(Strings.Get(99339), GridHelpers.HighlightColor);
					photon.DownloadData(new Uri((string)value));
				}
			}
			else
			{
				photon.LocalPlayer.FlagEnabled = false;
			}
		}
	}

	public void OnPause()
	{
	}

	public void OnResume()
	{
	}

	public void OnDisconnect()
	{
	}

	public void OnShutdown()
	{
	}

	public void OnDisconnected(string reason)
	{
		manager.Remove(this);
		// The lobby stops listening while its room is open, so the room hands the drop on to it.
		Disconnected?.Invoke(this, EventArgs.Empty);
	}

	public void OnConnected()
	{
	}

	public void OnDisconnectedByClient()
	{
	}

	/// <summary>
	/// The returned bytes are decoded as UTF-8 and published as the download URL, and the local
	/// flag is set so the master counts as ready.
	/// </summary>
	public void OnDownloadData(byte[] data)
	{
		SetRoomProperty(SettingKey.DownloadUrl, Encoding.UTF8.GetString(data));
		photon.LocalPlayer.FlagEnabled = true;
	}

	public void SetDownloadProgress(int progress)
	{
		SetPlayerProperty(SettingKey.DownloadProgress, progress);
	}

	/// <summary>
	/// Undoes a start: clears the URL and progress, reopens the room and unlocks the UI so settings
	/// can change again.
	/// </summary>
	public void ResetDownload()
	{
		SetRoomProperty(SettingKey.DownloadUrl, null);
		SetPlayerProperty(SettingKey.DownloadProgress, 0);
		photon.LocalPlayer.FlagEnabled = false;
		photon.Properties.IsOpen = true;
		SetLocked(false);
	}

	/// <summary>
	/// Despite its name, this retries the upload once. A second call before OnHidden resets
	/// uploadRetried shows an error whose only choice leaves the lobby.
	/// </summary>
	public void BeginDownload(string message)
	{
		if (uploadRetried)
		{
			audio.PlaySound(6007, 0.2f);
			manager.helpOverlay.Open(Strings.Get(99342), PromptScreen.PromptChoice.Yes);
			manager.helpOverlay.SetThresholds(9934, 0, 0);
			manager.helpOverlay.SetCallbacks(LeaveLobby, null, null);
			return;
		}
		uploadRetried = true;
		SetPlayerProperty(SettingKey.DownloadProgress, 0);
		AddChatLine(Strings.Get(99340), GridHelpers.HighlightColor);
		UploadSession();
	}

	/// <summary>
	/// The whole download is decompressed into memory and rewound before LevelFile reads it. Any
	/// exception, from bad gzip data or a failed load, goes to ShowDownloadError and leaves the
	/// flag unset.
	/// </summary>
	public void LoadCompressedState(byte[] data)
	{
		using MemoryStream stream = new MemoryStream(data);
		using MemoryStream memoryStream = new MemoryStream();
		try
		{
			using GZipStream gZipStream = new GZipStream(stream, CompressionMode.Decompress, leaveOpen: true);
			gZipStream.CopyTo(memoryStream);
			memoryStream.Position = 0L;
			session = LevelFile.Load(memoryStream);
			photon.LocalPlayer.FlagEnabled = true;
		}
		catch (Exception ex)
		{
			ShowDownloadError(ex.Message);
		}
	}

	public void UpdateProgress(int progress)
	{
		SetPlayerProperty(SettingKey.DownloadProgress, progress);
	}

	public void CancelDownload()
	{
		SetPlayerProperty(SettingKey.DownloadProgress, 0);
		photon.LocalPlayer.FlagEnabled = false;
		SetLocked(false);
	}

	/// <summary>
	/// The first failure retries the download from the URL still in the room properties. A second
	/// failure before OnHidden shows an error whose only choice leaves the lobby.
	/// </summary>
	public void ShowDownloadError(string message)
	{
		if (downloadRetried)
		{
			audio.PlaySound(6007, 0.2f);
			manager.helpOverlay.Open(Strings.Get(99343), PromptScreen.PromptChoice.Yes);
			manager.helpOverlay.SetThresholds(9934, 0, 0);
			manager.helpOverlay.SetCallbacks(LeaveLobby, null, null);
			return;
		}
		downloadRetried = true;
		SetPlayerProperty(SettingKey.DownloadProgress, 0);
		AddChatLine(Strings.Get(99341), GridHelpers.HighlightColor);
		photon.DownloadData(new Uri((string)photon.Properties.RoomCustomProperties[propertyKeys[SettingKey.DownloadUrl]]));
	}

	private void OnAllowCheatsClicked(object sender, EventArgs e)
	{
		ToggleOption(sender, SettingKey.AllowCheats);
	}

	private void OnQuirksModeClicked(object sender, EventArgs e)
	{
		ToggleOption(sender, SettingKey.QuirksMode);
	}

	private void OnLimitedLivesClicked(object sender, EventArgs e)
	{
		ToggleOption(sender, SettingKey.LimitedLives);
	}

	private void OnClassicModeClicked(object sender, EventArgs e)
	{
		ToggleOption(sender, SettingKey.ClassicMode);
	}

	/// <summary>
	/// Stored as bytes; each value reaches the network only through the string it maps to in
	/// propertyKeys.
	/// </summary>
	private enum SettingKey : byte
	{
		AllowCheats = 0,
		QuirksMode = 1,
		ClassicMode = 2,
		LimitedLives = 3,
		PuzzleSetTitle = 4,
		PuzzleTitle = 5,
		PuzzleNumber = 6,
		DownloadUrl = 7,
		DownloadProgress = 8,
		PlayerTyping = 9,
		LockUI = 10,
		IsRestoredGame = 11
	}
}
