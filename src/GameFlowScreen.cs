/*
 * Runs the title menu, which cycles three pages rendered from the saved score tables and routes
 * each menu button to a game mode, the editor, an online connection or quitting. OnInitialize
 * loads content, looks up shared services and wires button, screen and game events, and most of
 * those events lead back to Uninitialize, which calls ShowTitle. ShowTitle handles the
 * command-line file on the first run, then re-renders the score texture if saves changed and shows
 * the page. On each frame, Update advances the page timer and fade and reads an unlock key
 * sequence, while Draw cross-fades the previous page into the current one through a shader.
 */
using System;
using System.Globalization;
using System.IO;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using LodeRunner;

/// <summary>
///	Represents the title screen that cycles through the score pages and
///	dispatches the menu choices.
/// </summary>
internal class GameFlowScreen : DraggablePanel, IRestartable
{
	/// <summary>
	/// Each value is also the row index of its page inside the score texture, so values are read as
	/// Int32 and must stay 0, 1 and 2 in this order.
	/// </summary>
	private enum ScreenId
	{
		SinglePlayer = 0,
		HeadToHead,
		Logo
	}

	private LevelEditor _levelEditor;
	private LevelScreen _levelScreen;
	private MainScene _mainScene;
	private LevelComponent _levelComponent;
	private PhotonNetworkComponent _network;
	private Texture2D _frameTexture;
	private GameplayScreen _gameplayScreen;
	private MainGame _mainGame;
	/// <summary>
	/// Counts how many keys of _sequence have been pressed in order; a wrong key does not reset it.
	/// </summary>
	private Int32 _sequenceIndex;
	/// <summary>
	/// Set by the keyboard button; key presses only count toward the sequence while this is true.
	/// </summary>
	private Boolean _sequenceArmed;
	private readonly Keys[] _sequence;
	private SpriteAnimator _spinner;
	private Boolean _firstRun;
	private BitmapFont _font;
	/// <summary>
	/// Seconds the current page has been shown; reset by ShowPage and compared with 10 in
	/// UpdatePages.
	/// </summary>
	private Single _pageTime;
	private Texture2D _scoreTexture;
	private Effect _transitionEffect;
	private EffectParameter _maskParameter;
	private EffectParameter _fadeParameter;
	private EffectParameter _offsetParameter;
	private Texture2D _maskTexture;
	/// <summary>
	/// Shader fade amount for the previous page, derived from _fadeProgress on every update.
	/// </summary>
	private Single _fade;
	private Single _fadeProgress;
	/// <summary>
	/// LastSaved stamp that matched when the score texture was last built; RenderScores skips
	/// rebuilding while it still matches.
	/// </summary>
	private DateTime _renderedAt;

	private GameFlowScreen.ScreenId _page;
	private readonly Vector2 _pagePosition;
	private readonly Size _pageSize;

	#region Methods

	/// <summary>
	///	Performs initialization tasks that should occur before granting control to the user.
	/// </summary>
	///
	protected override void OnInitialize()
	{
		// Content is loaded before anything else, because RenderScores needs the font and the
		// frame texture.
		this.LoadContent();

		this._levelComponent = (LevelComponent)this.Game.Services.GetService( typeof(LevelComponent) );
		this._levelEditor    = (LevelEditor)this.Game.Services.GetService( typeof(LevelEditor) );
		this._levelScreen    = (LevelScreen)this.Game.Services.GetService( typeof(LevelScreen) );

		this._levelScreen.ConnectionChanged += new System.EventHandler<PhaseChangedArgs>( this.OnConnectionChanged );
		this._levelScreen.Stopped += new System.EventHandler<System.EventArgs>( this.OnLevelStopped );

		this._levelEditor.Changed += new System.EventHandler<System.EventArgs>( this.OnClosed );

		this._mainScene = new MainScene( this.Game );
		this._mainScene.Hidden += new System.EventHandler<System.EventArgs>( this.OnMainSceneHidden );

		// The button lookups below run after LoadResource(940), and each found button's Ticked
		// event is routed to one menu handler.
		this.LoadResource( 940 );
		this.FindControl<Button>( Module.s<String>(715846006) ).Ticked += new EventHandler<EventArgs>( this.OnSinglePlayerClicked );
		this.FindControl<Button>( Module.s<String>(-1213960327) ).Ticked += new EventHandler<EventArgs>( this.OnHeadToHeadClicked );
		this.FindControl<Button>( Module.q<String>(1143344606) ).Ticked += new EventHandler<EventArgs>( this.OnOnlineClicked );
		this.FindControl<Button>( Module.s<String>(454633228) ).Ticked += new EventHandler<EventArgs>( this.OnEditorClicked );
		this.FindControl<Button>( Module.s<String>(-968588670) ).Ticked += new EventHandler<EventArgs>( this.OnMainSceneClicked );
		this.FindControl<Button>( Module.t<String>(1588051594) ).Ticked += new EventHandler<EventArgs>( this.OnQuitClicked );
		this.FindControl<Button>( Module.s<String>(2123226783) ).Ticked += new EventHandler<EventArgs>( this.OnKeyboardClicked );

		this._gameplayScreen   = new GameplayScreen( this.Game );
		this._gameplayScreen.closed += new System.EventHandler<System.EventArgs>( this.OnClosed );
		this._gameplayScreen.sessionChanged += new System.EventHandler<LevelState>( this.OnSessionChanged );

		this._network = (PhotonNetworkComponent)this.Game.Services.GetService( typeof(PhotonNetworkComponent) );

		this._mainGame   = new MainGame( this.Game );

		this._spinner = this.Content.Load<SpriteAnimator>( 757, null );
		this._spinner.Looping = true;

		this._mainGame.Finished += new System.EventHandler<System.EventArgs>( this.OnGameFinished );
		this._mainGame.PresenceChanged += new System.EventHandler<LevelState>( this.OnSessionChanged );
		this._mainGame.Cancelled += new System.EventHandler<System.EventArgs>( this.OnGameCancelled );
	}

	/// <summary>
	/// Returns to the title with the given page, but on the first call it may instead open a file
	/// named on the command line.
	/// </summary>
	private void ShowTitle( GameFlowScreen.ScreenId page )
	{
		if ( this._firstRun )
		{
			this._firstRun = false;

			String     text = String.Empty;
			Int32      id   = 1;

			String[]   array = Environment.GetCommandLineArgs();

			// For the file, the last argument ending with either suffix wins. For the other
			// prefix, every character after the first is read as the level id, and the id falls
			// back to 1 if parsing fails.
			for ( Int32 i = 0; i < array.Length; i++ )
			{
				String text2 = array[i];

				if ( text2.EndsWith( Module.s<String>(19278598), StringComparison.OrdinalIgnoreCase ) )
				{
					text = text2;
				}
				else if ( text2.EndsWith( Module.q<String>(470751201), StringComparison.OrdinalIgnoreCase ) )
				{
					text = text2;
				}
				else if ( text2.StartsWith( Module.p<String>(1164172065), StringComparison.OrdinalIgnoreCase ) )
				{
					if ( !Int32.TryParse( text2.Substring( 1 ), out id ) )
						id = 1;
				}
			}

			if ( !String.IsNullOrEmpty( text ) )
			{
				this.Initialize();

				// A relative name is placed under DataPath and a fixed subfolder, while a path
				// already inside DataPath is used as given.
				if ( !text.StartsWith( SettingsManager.DataPath, StringComparison.OrdinalIgnoreCase ) )
					text = Path.Combine( SettingsManager.DataPath, Module.t<String>(1153235513), text );

				if ( text.EndsWith( Module.t<String>(538367714), StringComparison.OrdinalIgnoreCase ) )
				{
					this._levelEditor.LoadLevel( text, id );
					return;
				}

				if ( text.EndsWith( Module.t<String>(597928239), StringComparison.OrdinalIgnoreCase ) )
				{
					// If loading the save throws, the exception is swallowed and control falls
					// through to the normal title display below.
					try
					{
						LevelState state = GameSaveFile.LoadFromFile( text );
						this._levelScreen.StartSession( state );
						return;
					}
					catch ( Exception )
					{
					}
				}
			}
		}

		// base.Uninitialize is called here, not this.Uninitialize, because the override calls
		// ShowTitle and would recurse.
		base.Uninitialize();
		this.Input.SuppressKeyboard = true;
		this.Input.SuppressMouse = true;
		// Rebuilt before ShowPage so the page about to be drawn uses current scores.
		this.RenderScores();

		this.ShowPage( page, false );

		// Menu music only starts when neither the intro nor the menu track is already playing, so
		// an existing track is not restarted.
		if ( this.Audio.CurrentTrack != AudioManager.AudioTracks.Intro
		     && this.Audio.CurrentTrack != AudioManager.AudioTracks.Menu )
			this.Audio.PlayMusic( AudioManager.AudioTracks.Menu, true );

		this.Scene.Show( this );
	}

	/// <summary>
	///	Returns to the title screen and shows the logo page.
	/// </summary>
	///
	public override void Uninitialize()
	{
		this.ShowTitle( GameFlowScreen.ScreenId.Logo );
	}

	/// <summary>
	///	Allows the game to run logic such as updating the world, checking for
	///	collisions, gathering input, and playing audio.
	/// </summary>
	/// <param name="gameTime">
	///	Provides a snapshot of timing values.
	/// </param>
	///
	public override void Update( GameTime gameTime )
	{
		this.UpdatePages( gameTime );

		// Once IsLocked is true this block is skipped, so _sequenceIndex never goes past the last
		// element.
		if ( !SettingsManager.IsLocked && this._sequenceArmed )
		{
			if ( this.Input.IsKeyPressed( this._sequence[this._sequenceIndex] ) )
				this._sequenceIndex++;

			if ( this._sequenceIndex == this._sequence.Length )
			{
				this._sequenceArmed = true;
				SettingsManager.IsLocked = true;
				this.Audio.PlaySound( 6007 );
			}
		}

		// A debug-style shortcut: holding the shortcut modifier and pressing A runs the demo
		// level.
		if ( this.Input.IsShortcutHeld() && this.Input.IsKeyPressed( Keys.A ) )
			this.StartDemo();

		base.Update( gameTime );
	}

	/// <summary>
	///	Override that draws every object in scene.
	/// </summary>
	/// <param name="context">
	///	The <see cref="T:DrawContext"/> class used for drawing the scene and
	///	all its elements.
	/// </param>
	///
	public override void Draw( DrawContext context )
	{
		this.DrawPages( context );

		base.Draw( context );
	}

	private void OnSinglePlayerClicked( Object sender, EventArgs e )
	{
		this.Audio.PlaySound( 7003 );
		this.Scene.Hide( this );
		this._gameplayScreen.SetMode( GameMode.SINGLEPLAYER );
	}

	private void OnHeadToHeadClicked( Object sender, EventArgs e )
	{
		this.Audio.PlaySound( 7003 );
		this.Scene.Hide( this );
		this._gameplayScreen.SetMode( GameMode.MULTIPLAYER );
	}

	/// <summary>
	/// If online play is enabled, a cancellable spinner dialog is shown and this screen registers
	/// as a network listener before connecting. Otherwise a dialog with a single Yes choice is
	/// shown instead.
	/// </summary>
	private void OnOnlineClicked( Object sender, EventArgs e )
	{
		if ( SettingsManager.IsEnabled )
		{
			this.Audio.PlaySound( 7003 );
			this.Scene.Dialog.AttachPanel( this._spinner );
			this._spinner.StartIndex = Convert.ToByte( 2 );
			// Spinner frames 2 through 18 form the connecting animation, whereas ShowGameResult
			// uses frames 0 through 2.
			this._spinner.SetRange( 2, 18 );
			// Cancelling the dialog runs OnConnectCancelled, which unregisters and disconnects.
			this.Scene.Dialog.SetCallbacks( null, null, new System.Action(this.OnConnectCancelled) );
			this.Scene.Dialog.ShowDialog( Strings.Get( 94014 ), GameplayScene.DialogChoice.Cancel );
			this.Scene.Dialog.ApplyButtonValues( 0, 0, 94015 );
			this._network.RegisterListener( this );
			this._network.EnsureConnected();
		}
		else
		{
			this.Scene.Dialog.ShowDialog( Strings.Get( 94016 ), GameplayScene.DialogChoice.Yes );
		}
	}

	private void OnEditorClicked( Object sender, EventArgs e )
	{
		String str;
		this.Audio.PlaySound( 7003 );
		this.Audio.StopMusic();
		this.Scene.Hide( this );

		str = null;
		// Only a debugging session opens the default setup file.
		if ( System.Diagnostics.Debugger.IsAttached )
			str = SettingsManager.DataPath + Module.p<String>(-1485436465);

		this._levelEditor.LoadLevel( str, 1 );
	}

	private void OnMainSceneClicked( Object sender, EventArgs e )
	{
		this.Audio.PlaySound( 7000 );
		this._mainScene.Uninitialize();
	}

	/// <summary>
	/// Runs after the main scene hides: the logo page is shown at once without a fade and the menu
	/// music is resumed.
	/// </summary>
	private void OnMainSceneHidden( Object sender, EventArgs e )
	{
		this.ShowPage( GameFlowScreen.ScreenId.Logo, false );
		this.Audio.PlayMusic( AudioManager.AudioTracks.Menu, false );
		this.Scene.Show( this );
	}

	private void OnSessionChanged( Object sender, LevelState e )
	{
		this._levelScreen.StartSession( e );
	}

	private void OnQuitClicked( Object sender, EventArgs e )
	{
		this.Game.Exit();
	}

	private void OnClosed( Object sender, EventArgs e )
	{
		this.Uninitialize();
	}

	/// <summary>
	/// Stopping a level hands control to the level editor rather than the title.
	/// </summary>
	private void OnLevelStopped( Object sender, EventArgs e )
	{
		this.Audio.StopMusic();
		this._levelEditor.Restart();
	}

	/// <summary>
	/// A new or forced phase change shows the logo. Otherwise the default phase maps to the
	/// single-player score page, MULTIPLAYER maps to head-to-head, and any other phase maps to the
	/// logo.
	/// </summary>
	private void OnConnectionChanged( Object sender, PhaseChangedArgs e )
	{
		GameFlowScreen.ScreenId page = GameFlowScreen.ScreenId.Logo;

		if ( !e.IsNew && !e.IsForced )
		{
			if ( e.Phase == default(GameMode) )
				page = GameFlowScreen.ScreenId.SinglePlayer;
			else if ( e.Phase == GameMode.MULTIPLAYER )
				page = GameFlowScreen.ScreenId.HeadToHead;
		}

		this.ShowTitle( page );
	}

	/// <summary>
	/// The handler is attached before StartLevel so that the first state change is caught.
	/// </summary>
	private void StartDemo()
	{
		this.Scene.Hide( this );
		this._levelComponent.StateChanged += new EventHandler<EventArgs>(this.OnDemoStateChanged);
		this._levelComponent.StartLevel( false );
	}

	private void OnDemoStateChanged( Object sender, EventArgs e )
	{
		// Detaches itself so that only the first state change of the demo returns to the title.
		this._levelComponent.StateChanged -= new System.EventHandler<System.EventArgs>( this.OnDemoStateChanged );
		this.Uninitialize();
	}

	private void OnGameFinished( Object sender, EventArgs e )
	{
		this.Uninitialize();
	}

	private void OnGameCancelled( Object sender, EventArgs e )
	{
		this.ShowGameResult( Module.t<String>(523135047) );
	}

	///	<summary>
	///	Returns to the title screen and shows the result dialog of the last game.
	///	</summary>
	///
	public void ShowGameResult( String message )
	{
		this.Uninitialize();
		this.Audio.PlaySoundAtVolume( 6007, 0.2f );
		this._network.UnregisterListener( this );
		this.Scene.Dialog.AttachPanel( this._spinner );
		
		this._spinner.StartIndex = 0;
		this._spinner.SetRange( 0, 2 );
		this.Scene.Dialog.ShowDialog( Strings.Get(94018), GameplayScene.DialogChoice.Yes );
		this.Scene.Dialog.ApplyButtonValues( 94017, 0, 0 );
	}

	/// <summary>
	/// Leaves the title for the running game: network callbacks stop and the main game is
	/// uninitialized.
	/// </summary>
	public void ReturnToLevel()
	{
		this._network.UnregisterListener( this );
		this.Scene.Hide( this );
		this._mainGame.Uninitialize();
	}

	public void Cleanup()
	{
	}

	private void LoadContent()
	{
		// Parameter handles are cached once so that DrawPages can set them every frame without a
		// lookup.
		this._transitionEffect = this.Content.Load<Effect>( 871, null );
		this._maskParameter    = this._transitionEffect.Parameters[Module.r<String>(-3055469)];
		this._fadeParameter    = this._transitionEffect.Parameters[Module.t<String>(-172731861)];
		this._offsetParameter  = this._transitionEffect.Parameters[Module.r<String>(773264982)];
		this._maskTexture      = this.Content.Load<Texture2D>( 941, null );
		this._font             = this.Content.Load<BitmapFont>( 901, null );
		this._frameTexture     = this.Content.Load<Texture2D>( 830, null );
	}

	/// <summary>
	/// Draws in two passes. The first pass uses the default batch to draw the current page's row of
	/// the score texture. The second pass draws the previous page's row through the transition
	/// effect at the current fade.
	/// </summary>
	private void DrawPages( DrawContext context )
	{
		context.End();
		context.Begin();
		context.Draw( this._scoreTexture, this._pagePosition,
		              new Rectangle( 0, this._pageSize.Height * (Int32)this._page, this._pageSize.Width, this._pageSize.Height ),
		              Color.White );
		context.End();

		// Wraps backwards, so page 0 fades in over page 2; for page 1 the previous row starts at y
		// = _pageSize.Height.
		Int32 previous = (Int32)this._page - 1;
		if ( previous < 0 )
			previous = 2;

		Rectangle source = new Rectangle( 0, this._pageSize.Height * previous, this._pageSize.Width, this._pageSize.Height );

		context.Begin( SpriteSortMode.Deferred, BlendState.NonPremultiplied, null, null, null, this._transitionEffect );
		this._transitionEffect.CurrentTechnique = this._transitionEffect.Techniques[Module.s<String>(2051996978)];
		this._maskParameter.SetValue( this._maskTexture );
		this._fadeParameter.SetValue( this._fade );
		// The offset passes the source row's Y so the shader can line the mask up with that page's
		// part of the texture.
		this._offsetParameter.SetValue( new Vector2( 0f, source.Y ) );
		context.Draw( this._scoreTexture, this._pagePosition, source, Color.White );

		context.End();
		// Leaves a default batch open, because base.Draw in Draw continues with the same context.
		context.Begin();
	}

	private void UpdatePages( GameTime gameTime )
	{
		// With Lerp from 0 to 1, _fade equals _fadeProgress. At 0.35 per second a fade takes about
		// 2.86 seconds to reach 1.
		this._fade = MathHelper.Lerp( 0f, 1f, this._fadeProgress );

		if ( this._fade < 1f )
			this._fadeProgress += (Single)gameTime.ElapsedGameTime.TotalSeconds * 0.35f;

		this._pageTime += (Single)gameTime.ElapsedGameTime.TotalSeconds;

		// The page advances after 10 seconds, or earlier when clicked inside a page-sized
		// rectangle at (22, 62). ShowPage wraps Logo + 1 back to SinglePlayer.
		if ( this._pageTime >= 10f )
		{
			this.ShowPage( (GameFlowScreen.ScreenId)((Int32)this._page + 1), true );
		}
		else if ( this.Input.IsMouseClicked()
		          && new Rectangle( 22, 62, this._pageSize.Width, this._pageSize.Height ).Contains( this.Input.MousePosition ) )
		{
			this.ShowPage( (GameFlowScreen.ScreenId)((Int32)this._page + 1), true );
		}
	}

	/// <summary>
	/// Builds one 1024x1024 texture that holds the single-player table, the head-to-head table and
	/// then the frame, each a page height apart, so that the page enum indexes rows.
	/// </summary>
	private void RenderScores()
	{
		if ( this._renderedAt == SaveManager.LastSaved )
			return;

		GraphicsDevice device = this.Game.GraphicsDevice;
		RenderTarget2D target = new RenderTarget2D( device, 1024, 1024 );
		device.SetRenderTarget( target );
		device.Clear( Color.Black );

		DrawContext context = new DrawContext( device );
		context.Begin();
		Int32 top = 0;

		// Mode 0 and mode 1 are cast to GameMode, giving one table per mode with up to 8 records
		// each.
		for ( Int32 mode = 0; mode <= 1; mode++ )
		{
			String title = Strings.Get( 94010 + mode );
			// Centres the title in the page width; for example, a width of 600 and a text width of
			// 200 gives x = 200.
			Int32 x = (Int32)Math.Round( (Double)((this._pageSize.Width - (Int32)this._font.MeasureString( title ).X) / 2),
			                             0, MidpointRounding.AwayFromZero );

			context.DrawString( this._font, title, new Vector2( x, 14 + top ), GridHelper.HighlightColor );
			context.DrawString( this._font, Strings.Get( 9407 ), new Vector2( 110f, 43 + top ), GridHelper.HighlightColor );
			context.DrawString( this._font, Strings.Get( 9408 ), new Vector2( 348f, 43 + top ), GridHelper.HighlightColor );
			context.DrawString( this._font, Strings.Get( 9409 ), new Vector2( 487f, 43 + top ), GridHelper.HighlightColor );

			Int32 y     = 67 + top;
			Int32 place = 1;

			foreach ( SaveManager.SaveRecord record in SaveManager.EnumerateRecords( (GameMode)mode, false, 8 ) )
			{
				context.DrawString( this._font, String.Format( Module.p<String>(366473228), place, record.Label ),
				                    new Vector2( 55f, y ), GridHelper.HighlightColor );

				// A tier or rank below 1 is replaced by a fixed placeholder string, and the result
				// is centred in a 90-pixel column starting at x = 330.
				String rank = String.Format( CultureInfo.CurrentCulture, Module.r<String>(-2135078460),
				                             record.Tier >= 1 ? record.Tier.ToString( CultureInfo.CurrentCulture ) : Module.t<String>(1442656186),
				                             record.Rank >= 1 ? record.Rank.ToString( CultureInfo.CurrentCulture ) : Module.r<String>(-1103707185) );

				context.DrawString( this._font, rank,
				                    new Vector2( 330 + (Int32)((90f - this._font.MeasureString( rank ).X) / 2f), y ),
				                    GridHelper.HighlightColor );

				String score = String.Format( CultureInfo.CurrentCulture, Module.q<String>(-1476857045), record.Score );
				// Scores are right-aligned so that each one ends at x = 525.
				context.DrawString( this._font, score, new Vector2( 525f - this._font.MeasureString( score ).X, y ),
				                    GridHelper.HighlightColor );

				// Rows are 19 pixels apart starting at y = 67 + top, so eight rows end above y =
				// 219 + top.
				y += 19;
				place++;
			}

			top += this._pageSize.Height;
		}

		// After both tables, top equals two page heights, which places the frame in the Logo
		// page's row.
		context.Draw( this._frameTexture, new Vector2( 0f, top ), Color.White );
		context.End();
		device.SetRenderTarget( null );
		context.Dispose();

		// The old texture is disposed only after the new one is complete, and the new target then
		// becomes the cached texture.
		if ( this._scoreTexture != null )
			this._scoreTexture.Dispose();

		this._scoreTexture = target;
		this._renderedAt   = SaveManager.LastSaved;
	}

	/// <summary>
	/// Clamps the page into range by wrapping. A fade restarts the transition from 0, while no fade
	/// sets progress to 1 so the next update shows the page fully.
	/// </summary>
	private void ShowPage( GameFlowScreen.ScreenId page, Boolean fade )
	{
		this._page = page;

		if ( this._page > GameFlowScreen.ScreenId.Logo )
			this._page = GameFlowScreen.ScreenId.SinglePlayer;

		if ( this._page < GameFlowScreen.ScreenId.SinglePlayer )
			this._page = GameFlowScreen.ScreenId.Logo;

		this._pageTime = 0f;

		if ( fade )
		{
			this._fade         = 0f;
			this._fadeProgress = 0f;
		}
		else
		{
			this._fadeProgress = 1f;
		}
	}

	/// <summary>
	/// Only arms key counting; the sequence itself is checked in Update.
	/// </summary>
	private void OnKeyboardClicked( Object sender, EventArgs e )
	{
		this._sequenceArmed = true;
	}

	private void OnConnectCancelled()
	{
		this._network.UnregisterListener( this );
		this._network.Disconnect();
	}

	#endregion
}
