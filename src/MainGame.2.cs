/*
 * Runs the title menu: it wires the menu's image controls to single-player, head-to-head, online,
 * custom-level, options, exit and unlock actions, and reopens itself when a level, the level
 * editor, the dialog or an online session ends. Between those actions it shows a rotating display
 * of four high-score tables that are drawn once into a render target and redrawn only when the
 * saved scores change. UpdateTransition moves between display screens on a timer or on clicks.
 * DrawTables then blends the previous screen over the current one through a masked effect. The
 * first activation can skip the menu and open a file named on the command line.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Linq;

internal class MainGame : ScreenBase, IUpdatable
{
	/// <summary>
	/// Display screens in rotation order. SinglePlayer to HeadToHeadCustom match, in order, the
	/// four tables built by RenderTables, so table index = (int)screen - 1.
	/// </summary>
	private enum ScreenId
	{
		Logo,
		SinglePlayer,
		HeadToHead,
		SinglePlayerCustom,
		HeadToHeadCustom,
		Reset
	}

	private LevelEditor _levelEditor;

	private Level2 _level;

	private OptionsScreen3 _optionsScreen;

	private LevelScreen _levelScreen;

	private PhotonClientComponent _photonClient;

	private Texture2D _logoTexture;

	private Dialog _dialog;

	private OnlineGame _onlineGame;

	/// <summary>
	/// Count of keys of _code typed in order so far; other keys neither advance nor reset it.
	/// </summary>
	private int _codeIndex;

	private readonly Keys[] _code = new Keys[3]
	{
		Keys.Y,
		Keys.O,
		Keys.G
	};

	/// <summary>
	/// Lets only the first activation look at the command line.
	/// </summary>
	private bool _firstActivation = true;

	/// <summary>
	/// Set by the unlock control; only then does Update listen for the key sequence.
	/// </summary>
	private bool _codeEnabled;

	private SpriteAnimation _panelAnimation;

	private BitmapFont _font;

	/// <summary>
	/// One table's cell in _tablesTexture. The four tables are stacked 245 px apart, so table n
	/// starts at y = 245 * n.
	/// </summary>
	private LodeRunner.Size _tableSize = new LodeRunner.Size(596, 245);

	/// <summary>
	/// Seconds since the last ShowScreen; at 10 the display advances on its own.
	/// </summary>
	private float _screenTime;

	private Texture2D _tablesTexture;

	private Effect _transitionEffect;

	private EffectParameter _maskParameter;

	private EffectParameter _progressParameter;

	private EffectParameter _offsetParameter;

	private Texture2D _maskTexture;

	/// <summary>
	/// Transition amount passed to the effect. Together with _fade it stays at 1 when no fade runs.
	/// </summary>
	private float _progress = 1f;

	private float _fade = 1f;

	private ScreenId _screen;

	/// <summary>
	/// Scores save time the tables texture was built from. RenderTables compares it with
	/// NetworkClient.LastSaved.
	/// </summary>
	private DateTime _tablesTimestamp = DateTime.Now;

	public MainGame(Game game)
		: base(game)
	{
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	protected override void LoadContent()
	{
		LoadResources();
		// LevelScreen, LevelEditor, Level2 and PhotonClientComponent must already be registered as
		// services, or the event subscriptions below fail on a null reference.
		_levelScreen = (LevelScreen)GameInstance.Services.GetService(typeof(LevelScreen));
		_levelEditor = (LevelEditor)GameInstance.Services.GetService(typeof(LevelEditor));
		_level = (Level2)GameInstance.Services.GetService(typeof(Level2));
		_optionsScreen = new OptionsScreen3(GameInstance);
		_dialog = new Dialog(GameInstance);
		_onlineGame = new OnlineGame(GameInstance);
		_photonClient = (PhotonClientComponent)GameInstance.Services.GetService(typeof(PhotonClientComponent));
		_panelAnimation = loader.Load<SpriteAnimation>(757);
		_panelAnimation.IsLooping = true;
		LoadLayout(940);
		GetControl<ImageWidget>(Module.q<string>(894845933)).Activated2 += OnSinglePlayerClicked;
		_optionsScreen.Closing += OnOptionsClosed;
		// Both the editor's Cleared and the dialog's Closed reopen the menu through OnClosed.
		_levelEditor.Cleared += OnClosed;
		_level.StatusChanged += OnLevelStatusChanged;
		_level.Reset += OnLevelReset;
		GetControl<ImageWidget>(Module.r<string>(-406752822)).Activated2 += OnMultiPlayerClicked;
		GetControl<ImageWidget>(Module.o<string>(-1138537620)).Activated2 += OnOnlineClicked;
		GetControl<ImageWidget>(Module.q<string>(-45504761)).Activated2 += OnCustomClicked;
		GetControl<ImageWidget>(Module.q<string>(-1793042109)).Activated2 += OnOptionsClicked;
		GetControl<ImageWidget>(Module.r<string>(-1691651321)).Activated2 += OnExitClicked;
		GetControl<ImageWidget>(Module.o<string>(267989801)).Activated2 += OnUnlockClicked;
		_onlineGame.Updated += OnOnlineGameUpdated;
		// Both the online game and the dialog hand a ready GameSession to OnSessionReady, which
		// starts the level.
		_onlineGame.StatusChanged += OnSessionReady;
		_onlineGame.Disconnected += OnOnlineGameDisconnected;
		_dialog.Closed += OnClosed;
		_dialog.StateChanged += OnSessionReady;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void Activate(ScreenId screen)
	{
		if (_firstActivation)
		{
			_firstActivation = false;
			string text = string.Empty;
			int num = 1;
			// Scans every argument. For either file ending the last matching argument wins. For
			// the option prefix, the text after the first character is parsed as the start number,
			// falling back to 1.
			string[] array = Environment.GetCommandLineArgs();
			for (int i = 0; i < array.Length; i++)
			{
				string text2 = array[i];
				if (text2.EndsWith(Module.r<string>(235017813), StringComparison.OrdinalIgnoreCase))
				{
					text = text2;
				}
				if (text2.EndsWith(Module.q<string>(-1255376382), StringComparison.OrdinalIgnoreCase))
				{
					text = text2;
				}
				if (text2.StartsWith(Module.r<string>(1764118191), StringComparison.OrdinalIgnoreCase))
				{
					if (!int.TryParse(text2.Substring(1), out num))
					{
						num = 1;
					}
				}
			}
			if (!string.IsNullOrEmpty(text))
			{
				Initialize();
				// Paths not already under the data directory are taken as relative to a subfolder
				// of it.
				if (!text.StartsWith(SettingsStore.DataDirectory, StringComparison.OrdinalIgnoreCase))
				{
					text = Path.Combine(SettingsStore.DataDirectory, Module.r<string>(5017168), text);
				}
				if (text.EndsWith(Module.n<string>(564449889), StringComparison.OrdinalIgnoreCase))
				{
					_levelEditor.StartGame(text, num);
					return;
				}
				if (text.EndsWith(Module.p<string>(-1656032563), StringComparison.OrdinalIgnoreCase))
				{
					// If a session file fails to load, the exception is swallowed and the normal
					// menu opens instead.
					try
					{
						GameSession session = LevelSerializer.Load(text);
						_level.StartLevel(session);
						return;
					}
					catch (Exception)
					{
					}
				}
			}
		}
		base.Activate();
		input.IsEnabled = true;
		input.UseGamePadCursor = true;
		RenderTables();
		ShowScreen(screen, false);
		// Menu music is started only when neither the intro nor the menu track is already playing,
		// so it doesn't restart on every return.
		if (audio.CurrentTrack != AudioManager.AudioTracks.Intro && audio.CurrentTrack != AudioManager.AudioTracks.Menu)
		{
			audio.PlayMusic(AudioManager.AudioTracks.Menu, true);
		}
		manager.ShowDialog(this);
	}

	public override void Activate()
	{
		Activate(ScreenId.Logo);
	}

	public override void Update(GameTime gameTime)
	{
		UpdateTransition(gameTime);
		// The block stops running once UseSavingFlag is set. When all keys of _code have been
		// typed in order, it sets that flag and plays a sound.
		if (!SettingsStore.UseSavingFlag && _codeEnabled)
		{
			if (input.WasKeyPressed(_code[_codeIndex]))
			{
				_codeIndex++;
			}
			if (_codeIndex == _code.Length)
			{
				_codeEnabled = true;
				SettingsStore.UseSavingFlag = true;
				audio.PlaySound(6007);
			}
		}
		// Command plus A opens the level screen straight from the menu.
		if (input.IsMacCommandHeld() && input.WasKeyPressed(Keys.A))
		{
			StartLevelScreen();
		}
		base.Update(gameTime);
	}

	public override void Draw(TextSpriteBatch spriteBatch)
	{
		// Tables are drawn before the base screen, so the menu controls appear on top of them.
		DrawTables(spriteBatch);
		base.Draw(spriteBatch);
	}

	private void OnSinglePlayerClicked(object sender, EventArgs e)
	{
		audio.PlaySound(7003);
		manager.Remove(this);
		_dialog.SetMode(ConnectionState.SINGLEPLAYER);
	}

	private void OnMultiPlayerClicked(object sender, EventArgs e)
	{
		audio.PlaySound(7003);
		manager.Remove(this);
		_dialog.SetMode(ConnectionState.MULTIPLAYER);
	}

	private void OnOnlineClicked(object sender, EventArgs e)
	{
		// Without the ready flag, only a prompt is shown and no connection is attempted.
		if (!SettingsStore.UseReadyFlag)
		{
			manager.helpOverlay.Open(Strings.Get(94016), PromptScreen.PromptChoice.Yes);
			return;
		}
		audio.PlaySound(7003);
		// While connecting, the overlay loops frames 2 to 18 of the shared panel animation. The
		// connection ends in OnConnected, OnDisconnected or, on cancel, OnConnectCancelled, and
		// each of these removes this listener.
		manager.helpOverlay.AttachPanel(_panelAnimation);
		_panelAnimation.StartFrame = 2;
		_panelAnimation.SetRange(2, 18);
		manager.helpOverlay.SetCallbacks(null, null, OnConnectCancelled);
		manager.helpOverlay.Open(Strings.Get(94014), PromptScreen.PromptChoice.Cancel);
		manager.helpOverlay.SetThresholds(0, 0, 94015);
		_photonClient.AddListener(this);
		_photonClient.Connect();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void OnCustomClicked(object sender, EventArgs e)
	{
		string text = null;
		audio.PlaySound(7003);
		audio.StopMusic();
		manager.Remove(this);
		// With a debugger attached the editor gets a fixed path under the data directory;
		// otherwise it gets null.
		if (Debugger.IsAttached)
		{
			text = SettingsStore.DataDirectory + Module.q<string>(488059759);
		}
		_levelEditor.StartGame(text, 1);
	}

	private void OnOptionsClicked(object sender, EventArgs e)
	{
		audio.PlaySound(7000);
		_optionsScreen.Activate();
	}

	private void OnOptionsClosed(object sender, EventArgs e)
	{
		ShowScreen(ScreenId.Logo, false);
		audio.PlayMusic(AudioManager.AudioTracks.Menu, false);
		manager.ShowDialog(this);
	}

	private void OnSessionReady(object sender, GameSession session)
	{
		// The title's music stops as the game starts, as it does for the editor.
		audio.StopMusic();
		_level.StartLevel(session);
	}

	private void OnExitClicked(object sender, EventArgs e)
	{
		GameInstance.Exit();
	}

	private void OnClosed(object sender, EventArgs e)
	{
		Activate();
	}

	private void OnLevelReset(object sender, EventArgs e)
	{
		audio.StopMusic();
		_levelEditor.Restart();
	}

	private void OnLevelStatusChanged(object sender, LevelEventArgs e)
	{
		// Reopens the menu on the table for the game just played. For example, a won multiplayer
		// stage gives HeadToHeadCustom. A restart, or any other stage, gives Logo.
		ScreenId screen = ScreenId.Logo;
		if (e.Stage == ConnectionState.SINGLEPLAYER)
		{
			screen = (e.Won ? ScreenId.SinglePlayerCustom : ScreenId.SinglePlayer);
		}
		else if (e.Stage == ConnectionState.MULTIPLAYER)
		{
			screen = (e.Won ? ScreenId.HeadToHeadCustom : ScreenId.HeadToHead);
		}
		if (e.Restarted)
		{
			screen = ScreenId.Logo;
		}
		Activate(screen);
	}

	private void StartLevelScreen()
	{
		manager.Remove(this);
		// The handler is removed in OnLevelScreenCompleted, so repeated Command+A starts don't
		// stack subscriptions.
		_levelScreen.Completed += OnLevelScreenCompleted;
		_levelScreen.StartLevel(false);
	}

	private void OnLevelScreenCompleted(object sender, EventArgs e)
	{
		_levelScreen.Completed -= OnLevelScreenCompleted;
		Activate();
	}

	private void OnOnlineGameUpdated(object sender, EventArgs e)
	{
		Activate();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void OnOnlineGameDisconnected(object sender, EventArgs e)
	{
		OnDisconnected(Module.p<string>(-409567421));
	}

	public void OnDisconnected(string message)
	{
		// Reopens the menu first, then shows the disconnect prompt over it with frames 0 to 2 of
		// the panel animation.
		Activate();
		audio.PlaySound(6007, 0.2f);
		_photonClient.RemoveListener(this);
		manager.helpOverlay.AttachPanel(_panelAnimation);
		_panelAnimation.StartFrame = 0;
		_panelAnimation.SetRange(0, 2);
		manager.helpOverlay.Open(Strings.Get(94018), PromptScreen.PromptChoice.Yes);
		manager.helpOverlay.SetThresholds(94017, 0, 0);
	}

	public void OnConnected()
	{
		// On success the connecting overlay and the menu are both removed before the online game
		// takes over.
		_photonClient.RemoveListener(this);
		manager.Remove(manager.helpOverlay);
		manager.Remove(this);
		_onlineGame.Activate();
	}

	public void OnDisconnectedByClient()
	{
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void LoadResources()
	{
		_transitionEffect = loader.Load<Effect>(871);
		_maskParameter = _transitionEffect.Parameters[Module.p<string>(-2095381150)];
		_progressParameter = _transitionEffect.Parameters[Module.o<string>(1860713593)];
		_offsetParameter = _transitionEffect.Parameters[Module.r<string>(1029427040)];
		_maskTexture = loader.Load<Texture2D>(941);
		_font = loader.Load<BitmapFont>(901);
		_logoTexture = loader.Load<Texture2D>(830, new SpriteOptions { TextureSize = new LodeRunner.Size(1024, 1024) });
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void DrawTables(TextSpriteBatch spriteBatch)
	{
		// The batch is restarted because the transition effect needs its own Begin. It is left
		// begun without an effect for the caller's base.Draw.
		spriteBatch.End();
		spriteBatch.Begin();
		Vector2 vector = new Vector2(22f, 62f);
		Rectangle rectangle = new Rectangle(0, 0, _tableSize.Width, _tableSize.Height);
		Rectangle rectangle2 = new Rectangle(0, 0, _tableSize.Width, _tableSize.Height);
		if (_screen != ScreenId.Logo)
		{
			// Reset shows the logo, with the fourth table (y = 245 * 3) as the previous screen
			// laid over it.
			if (_screen == ScreenId.Reset)
			{
				spriteBatch.Draw(_logoTexture, vector, rectangle, Color.White);
				rectangle2.Y = _tableSize.Height * 3;
			}
			else
			{
				// For screen s, the current table is at y = 245 * (s - 1) and the previous one at
				// 245 * (s - 2). For example, SinglePlayerCustom (3) uses 490 and 245.
				// SinglePlayer would get -245, so it is clamped to 0.
				rectangle.Y = _tableSize.Height * ((int)_screen - 1);
				rectangle2.Y = _tableSize.Height * ((int)_screen - 2);
				if (rectangle2.Y < 0)
				{
					rectangle2.Y = 0;
				}
				spriteBatch.Draw(_tablesTexture, vector, rectangle, Color.White);
			}
			spriteBatch.End();
			spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, null, null, null, _transitionEffect);
			_transitionEffect.CurrentTechnique = _transitionEffect.Techniques[Module.n<string>(2146430621)];
			_maskParameter.SetValue(_maskTexture);
			_progressParameter.SetValue(_progress);
			_offsetParameter.SetValue(new Vector2(0f, rectangle2.Y));
			// On SinglePlayer the screen before it is Logo, so the logo texture is the one drawn
			// through the effect.
			if (_screen != ScreenId.SinglePlayer)
			{
				spriteBatch.Draw(_tablesTexture, vector, rectangle2, Color.White);
			}
			else
			{
				spriteBatch.Draw(_logoTexture, vector, Color.White);
			}
		}
		else
		{
			spriteBatch.Draw(_logoTexture, vector, rectangle, Color.White);
		}
		spriteBatch.End();
		spriteBatch.Begin();
	}

	private void UpdateTransition(GameTime gameTime)
	{
		Rectangle item = default(Rectangle);
		// Progress follows _fade, which rises at 0.35 per second until progress reaches 1. A fade
		// therefore takes about 2.9 seconds.
		_progress = MathHelper.Lerp(0f, 1f, _fade);
		if (_progress < 1f)
		{
			_fade += (float)gameTime.ElapsedGameTime.TotalSeconds * 0.35f;
		}
		_screenTime += (float)gameTime.ElapsedGameTime.TotalSeconds;
		if (_screenTime >= 10f)
		{
			ShowScreen(_screen + 1, true);
		}
		if (!input.WasLeftClicked())
		{
			return;
		}
		// The three click strips share the table's top (y 62) and height. The right strip steps
		// forward with no fade, the table body steps forward with a fade, and the left strip steps
		// back with no fade.
		item = new Rectangle(593, 62, 25, _tableSize.Height);
		if (item.Contains(input.PointerPosition))
		{
			ShowScreen(_screen + 1, false);
			return;
		}
		item = new Rectangle(47, 62, 546, _tableSize.Height);
		if (item.Contains(input.PointerPosition))
		{
			ShowScreen(_screen + 1, true);
			return;
		}
		item = new Rectangle(22, 62, 24, _tableSize.Height);
		if (item.Contains(input.PointerPosition))
		{
			ShowScreen(_screen - 1, false);
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void RenderTables()
	{
		// Skips the rebuild when the scores haven't been saved since the last build.
		if (_tablesTimestamp == NetworkClient.LastSaved)
		{
			return;
		}
		RenderTarget2D renderTarget2D = new RenderTarget2D(GameInstance.GraphicsDevice, 1024, 1024);
		GameInstance.GraphicsDevice.SetRenderTarget(renderTarget2D);
		GameInstance.GraphicsDevice.Clear(Color.Black);
		TextSpriteBatch batch = new TextSpriteBatch(GameInstance.GraphicsDevice);
		batch.Begin();
		Tuple<ConnectionState, bool>[] array = new Tuple<ConnectionState, bool>[4]
		{
			new Tuple<ConnectionState, bool>(ConnectionState.SINGLEPLAYER, false),
			new Tuple<ConnectionState, bool>(ConnectionState.MULTIPLAYER, false),
			new Tuple<ConnectionState, bool>(ConnectionState.SINGLEPLAYER, true),
			new Tuple<ConnectionState, bool>(ConnectionState.MULTIPLAYER, true)
		};
		int num2 = 0;
		// Pass i draws the table for ScreenId i + 1, offset 245 px down per pass. It draws a
		// centred title, three column headers, then one row per record, 19 px apart, starting 67
		// px into the cell.
		for (int i = 0; i <= 3; i++)
		{
			string text = Strings.Get(94010 + i);
			// Width minus text width is halved in integer arithmetic, so a 200 px title in the 596
			// px cell starts at x = 198.
			int num3 = (int)Math.Round((double)((_tableSize.Width - (int)_font.MeasureText(text).X) / 2), 0, MidpointRounding.AwayFromZero);
			batch.DrawString(_font, text, new Vector2(num3, 14 + num2), GridHelpers.HighlightColor);
			batch.DrawString(_font, Strings.Get(9407), new Vector2(110f, 43 + num2), GridHelpers.HighlightColor);
			batch.DrawString(_font, Strings.Get(9408), new Vector2(348f, 43 + num2), GridHelpers.HighlightColor);
			batch.DrawString(_font, Strings.Get(9409), new Vector2(487f, 43 + num2), GridHelpers.HighlightColor);
			int num4 = 67 + num2;
			int num5 = 1;
			IEnumerator<NetworkClient.ScoreRow> enumerator = NetworkClient.EnumerateRecords(array[i].Item1, array[i].Item2, 8).GetEnumerator();
			try
			{
				NetworkClient.ScoreRow current;
				while (enumerator.MoveNext())
				{
					current = enumerator.Current;
					batch.DrawString(_font, string.Format(Module.n<string>(-396548210), num5, current.Name), new Vector2(55f, num4), GridHelpers.HighlightColor);
					// Levels below 1 are shown as a fixed string instead of a number. The pair is
					// centred in a 90 px column starting at x 330.
					text = string.Format(CultureInfo.CurrentCulture, Module.q<string>(-1242604994), (current.StartLevel >= 1) ? current.StartLevel.ToString(CultureInfo.CurrentCulture) : Module.r<string>(1131848159), (current.Level >= 1) ? current.Level.ToString(CultureInfo.CurrentCulture) : Module.p<string>(-2114646426));
					batch.DrawString(_font, text, new Vector2((float)(330 + (int)((90f - _font.MeasureText(text).X) / 2f)), num4), GridHelpers.HighlightColor);
					text = string.Format(CultureInfo.CurrentCulture, Module.r<string>(1348276514), current.Score);
					// Scores are right-aligned so that they end at x 525.
					batch.DrawString(_font, text, new Vector2(525f - _font.MeasureText(text).X, num4), GridHelpers.HighlightColor);
					num4 += 19;
					num5++;
				}
			}
			finally
			{
				if (enumerator != null)
				{
					enumerator.Dispose();
				}
			}
			num2 += 245;
		}
		batch.End();
		batch.Dispose();
		// The render target is unbound before it is kept as a texture, so the screen is drawn to
		// again.
		GameInstance.GraphicsDevice.SetRenderTarget(null);
		// The old tables are released once the new ones are drawn.
		_tablesTexture?.Dispose();
		_tablesTexture = renderTarget2D;
		_tablesTimestamp = NetworkClient.LastSaved;
	}

	private void ShowScreen(ScreenId screen, bool fade = false)
	{
		// Every screen change restarts the 10 second timer. Without a fade, _fade is set to 1, so
		// the next update sets progress to 1.
		_screenTime = 0f;
		if (fade)
		{
			_progress = 0f;
			_fade = 0f;
			_screen = screen;
		}
		else
		{
			_fade = 1f;
			_screen = screen;
		}
		// Wraps the rotation: past Reset it goes back to SinglePlayer and below Logo to
		// HeadToHeadCustom. Logo is reached only directly or by stepping back from SinglePlayer.
		if ((int)_screen > 5)
		{
			_screen = ScreenId.SinglePlayer;
		}
		if ((int)_screen < 0)
		{
			_screen = ScreenId.HeadToHeadCustom;
		}
	}

	private void OnUnlockClicked(object sender, EventArgs e)
	{
		_codeEnabled = true;
	}

	private void OnConnectCancelled()
	{
		_photonClient.RemoveListener(this);
		// Cancelling the connecting prompt removes this listener before disconnecting.
		_photonClient.DisconnectClient();
	}
}
