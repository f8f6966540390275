/*
 * Runs a timed screen inside a fixed viewport, layering a frame player animation, optional tile
 * strips, an optional scrolling text crawler and an overlay. Restart, SetTheme, StopScrolling and
 * StartLevel each clear the current screen through ClearLevel, then set up new state and enable
 * the component. ShowScreen holds the setup they share, but StartLevel does its own. Update moves
 * the crawler and the frame player, and calls Finish on a skip or when playback ends. Finish
 * clears the screen, records success in IsTransitioning and raises StateChanged; Draw paints the
 * layers in a fixed order within screenBounds.
 */
using System;
using Microsoft.Xna.Framework; // Vector2
using Microsoft.Xna.Framework.Graphics; //SpriteBatch, Texture2D
using Microsoft.Xna.Framework.Input;

internal class LevelComponent : Microsoft.Xna.Framework.DrawableGameComponent
{
  /// <summary>
  /// Backing delegate for StateChanged. Finish invokes it after the screen is cleared, so handlers
  /// see IsTransitioning already set.
  /// </summary>
  private EventHandler<EventArgs> stateChanged;
  public event EventHandler<EventArgs> StateChanged
  {
    // Lock-free subscribe: combine with the delegate last read, then swap it in only if the field
    // still holds that delegate; if another thread changed it in between, retry with the newer
    // value.
    add
    {
       EventHandler<EventArgs> original = null;
       EventHandler<EventArgs> current = stateChanged;
       do
       {
          original = current;
          EventHandler<EventArgs> combined = ((EventHandler<EventArgs>)System.Delegate.Combine(original, value));
          current = System.Threading.Interlocked.CompareExchange(ref stateChanged, combined, original);
       }
       while (current != original);
    }
    // Same retry loop as add, using Delegate.Remove, so a concurrent unsubscribe is not lost.
    remove
    {
        EventHandler<EventArgs> original = null;
        EventHandler<EventArgs> current = stateChanged;
        do
        {
            original = current;
            EventHandler<EventArgs> reduced = ((EventHandler<EventArgs>)System.Delegate.Remove(original, value));
            current = System.Threading.Interlocked.CompareExchange(ref stateChanged, reduced, original);
        }
        while (current != original);
    }
  }

  private TileMapRenderer2 tileRenderer; //Tile strips
  private InputManager input; //Input
  private ContentLoader2 content; //Content manager
  private AudioManager audio; //Audio
  private DrawContext drawContext; //SpriteBatch

  /// <summary>
  /// Milliseconds of accumulated game time per crawler step.
  /// </summary>
  private const int StepInterval = 30;

  private bool isActive; // Screen shown
  private bool isOverlayVisible; // Overlay visible
  private Texture2D blackTexture; //Black

  private bool isBackgroundFilled;
  private Rectangle screenBounds; //Screen area
  private Texture2D overlayTexture;

  /// <summary>
  /// When true, a finished frame player still waits for music to stop before Finish. Only SetTheme
  /// sets it.
  /// </summary>
  private bool waitForMusic;
  private bool isTilesVisible;
  private Vector2 tileOffset; //Tile strip offset

  private FramePlayer framePlayer; //Frame player

  private Vector2 playerPosition; //Frame player position
  private Vector2 crawlerPosition; //Text crawler position
  private bool isCrawling;
  private Frame[] crawlerFrames; //Text crawler lines
  private Texture2D crawlerTexture;
  private float scrollTimer; //Text crawler timer

  private bool isCrawlerPaused;

  private bool loading;
  private bool transitioning;

  /// <summary>
  /// Registers this instance in the game's services so other components can look it up by type.
  /// </summary>
  public LevelComponent(Microsoft.Xna.Framework.Game game) : base(game) 
  {
    Game.Services.AddService(typeof(LevelComponent), this);
  }

  public override void Initialize()
  {
    DrawOrder = 13;

    content = ((ContentLoader2)Game.Services.GetService(typeof(ContentLoader2)));
    tileRenderer = ((TileMapRenderer2)Game.Services.GetService(typeof(TileMapRenderer2)));
    input = ((InputManager)Game.Services.GetService(typeof(InputManager)));
    audio = ((AudioManager)Game.Services.GetService(typeof(AudioManager)));

    // Stays idle and hidden until one of the setup methods enables it.
    Enabled = false;
    Visible = false;

    base.Initialize();
  }

  protected override void LoadContent()
  {
    drawContext = new DrawContext(Game.GraphicsDevice);

    //Load black
    blackTexture = content._zgA<Texture2D>(130, null);
    overlayTexture = content._zgA<Texture2D>(880, null);
  }

  protected override void UnloadContent() { ClearLevel(); }

  /// <summary>
  /// ShowScreen sets the boxed viewport first; the lines after it replace that with the full
  /// design-size area, a new player position and no overlay.
  /// </summary>
  public void Restart()
  {
    if (isActive)
      ClearLevel();

    ShowScreen(747);

    playerPosition = new Vector2(330, 240);
    isOverlayVisible = false;

    waitForMusic = false;
    isTilesVisible = false;

    screenBounds = new Rectangle(0, 0, ScreenManager2.DesignSize.Width, ScreenManager2.DesignSize.Height);
  }

    /// <summary>
    /// The biome value offsets both the screen id (+8010) and the music check (+1000), so each
    /// biome needs matching entries in those ranges.
    /// </summary>
    public void SetTheme(TileMapRenderer2.Biome biome)
    {
        if (isActive)
            ClearLevel();

        ShowScreen((short)biome + 8010);

        waitForMusic = true;
        isTilesVisible = true;

        // Astral and Reef slow the animation to 0.65 and shift the tile strips; other biomes use
        // layer 1 with no offset.
        int layer;
        if (biome == TileMapRenderer2.Biome.Astral)
        {
            framePlayer.TimeScale = 0.65f;
            layer = 5;
            tileOffset = new Vector2(-95, -10);
        }
        else if (biome == TileMapRenderer2.Biome.Reef)
        {
            framePlayer.TimeScale = 0.65f;
            layer = 0;
            tileOffset = new Vector2(-9, -7);
        }
        else
        {
            layer = 1;
            tileOffset = Vector2.Zero;
        }

        // Only Dark masks around the last frame. The callback attaches to the frame player
        // ShowScreen just loaded, so it is gone on the next screen.
        if (biome == TileMapRenderer2.Biome.Dark)
            framePlayer.FrameDrawn = MaskAroundLastFrame;

        tileRenderer.LoadTextures(biome, layer, true);

        // Plays music only if biome+1000 is a defined track; the track it plays is 20 above that
        // value. It is non-looping, which lets Update end the screen when it stops.
        short track = (short)((short)biome + 1000);
        if (Enum.IsDefined(typeof(AudioManager.AudioTracks), track))
            audio.PlayMusic((AudioManager.AudioTracks)(short)(track + 20), false);
    }
	
	public void StopScrolling()
    {
		if (isActive)
			ClearLevel();

		ShowScreen(9210);
		waitForMusic = false;
		isTilesVisible = false;
    }

    /// <summary>
    /// Does not call ShowScreen. Without credits no frame player is loaded, so in Update the
    /// crawler alone decides when the level ends.
    /// </summary>
    public void StartLevel(bool showCredits)
    {
        if (isActive)
            ClearLevel();

        isActive = true;

        if (showCredits)
        {
            framePlayer = content._zgA<FramePlayer>(9800, null);
            framePlayer.FrameStarted = OnFrameStarted;
        }

        Enabled = true;
        Visible = true;
        IsLoading = true;

        input.IsCursorDrawn = false;

        isOverlayVisible = true;

        playerPosition = new Vector2(64, 70);
        screenBounds = new Rectangle(64, 58, 512, 364);

        isBackgroundFilled = true;
		isTilesVisible = false;

        audio.StopAllSounds();
        audio.PlayMusic(showCredits ? AudioManager.AudioTracks.Credits : AudioManager.AudioTracks.Intro, true);
        isCrawling = true;

        // Credits start with the crawler paused; OnFrameStarted toggles it on a specific audio
        // cue.
        isCrawlerPaused = showCredits;
        crawlerPosition = new Vector2(171, 400);
        // Credits text starts further right than the intro text.
        if (showCredits) crawlerPosition.X = 278;

        crawlerTexture = content._zgA<Texture2D>(727, null);
        crawlerFrames = content._zgA<Frame[]>(727, null);
    }

    /// <summary>
    /// Setup shared by Restart, SetTheme and StopScrolling: boxed viewport, overlay on, no fill or
    /// crawler, all audio stopped, then a frame player loaded for screenId.
    /// </summary>
    private void ShowScreen(int screenId)
    {
        isActive = true;

        playerPosition = new Vector2(64, 70);
        screenBounds = new Rectangle(64, 58, 512, 364);

        isBackgroundFilled = false;
        isOverlayVisible = true;
        isCrawling = false;

        audio.StopAllSounds();
        audio.StopMusic();

        framePlayer = content._zgA<FramePlayer>(screenId, null);

        Enabled = true;
        Visible = true;
        IsLoading = true;
        input.IsCursorDrawn = false;
    }

    /// <summary>
    /// Calling it again is harmless, because isActive guards it. It resets the success flag, so
    /// Finish must set IsTransitioning only afterwards.
    /// </summary>
    public void ClearLevel()
    {
        if (!isActive)
            return;

        audio.StopAllSounds();
        content._WbA(crawlerTexture);

        isActive = false;
        scrollTimer = 0;
        if (framePlayer != null) framePlayer.Dispose();
        framePlayer = null;

        IsLoading = false;
        IsTransitioning = false;

        Enabled = false;
        Visible = false;
        input.IsCursorDrawn = true;
    }

    /// <summary>
    /// Skip check: select ends the screen as a failure, except when Space is held during the crawl,
    /// where Space speeds up the text instead.
    /// </summary>
    public override void Update(GameTime gameTime)
    {
        if (input.IsSelectPressed() && !(input.IsKeyDown(Keys.Space) && isCrawling))
        {
            Finish(false);
            return;
        }

        if (isCrawling)
        {
            // Only one step is taken per Update, and the remainder is kept. At 16 ms frames the
            // timer goes 16, 32 (step, 2 left), 18, 34 (step, 4 left).
            scrollTimer += gameTime.ElapsedGameTime.Milliseconds;
            if (scrollTimer >= StepInterval)
            {
                scrollTimer -= StepInterval;
                if (!isCrawlerPaused)
                    crawlerPosition.Y -= input.IsKeyDown(Keys.Space) ? 3 : 1; // Text speed
            }

            //Input
            if (framePlayer?.Position < 9600 && input.IsKeyDown(Keys.Space))
                framePlayer.Position = 9600;

            // Before this, while Space is held, a frame player below position 9600 jumps there; a
            // null player compares false and is skipped.
            bool crawlerDone = IsCrawlerDone();
            // Loops the player back to 9600 while text is still scrolling, so its section at 23940
            // waits for the crawler.
            if (framePlayer?.Position == 23940 && !crawlerDone)
                framePlayer.Position = 9600;

            if (crawlerDone)
            {
                if (framePlayer == null)
                {
                    Finish(true);
                }
                else if (framePlayer.Position < 23940)
                {
                    // Once the crawler is done, the first frame with cue 80 or 82 jumps the player
                    // to 23940. Returning skips this tick's player update.
                    foreach (Frame2 frame in framePlayer)
                    {
                        if (frame.CueId == 80 || frame.CueId == 82)
                        {
                            framePlayer.Position = 23940;
                            return;
                        }
                    }
                }
            }
        }

        //Update frame player
        if (framePlayer != null)
        {
            // A finished player ends the screen at once, unless waitForMusic is set and music is
            // still playing.
            if (!framePlayer.IsFinished)
                framePlayer.Update(gameTime);
            else if (!waitForMusic || !audio.IsMusicPlaying())
                Finish(true);
        }
    }

    /// <summary>
    /// ClearLevel runs first because it clears IsTransitioning; the result is set afterwards and
    /// then StateChanged is raised.
    /// </summary>
    private void Finish(bool success = true)
    {
        ClearLevel();
        IsTransitioning = success;
        stateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Paint order matters: fill, tiles, frames, crawler and then the overlay on top.
    /// </summary>
    public override void Draw(GameTime gameTime)
    {
        drawContext.Begin();

        if (isBackgroundFilled)
            drawContext.Draw(blackTexture, screenBounds, Color.Black);

        if (isTilesVisible)
        {
            // Four strips, each up to 154 wide, laid left to right from x = 76 plus the offset.
            int x = 76 + (int)tileOffset.X;

            for (int tile = 0; tile <= 3; tile++)
            {
                int width = 154;
                int sourceX = 0;

                // Clips the strip at the viewport's right edge. For Reef, x runs 67, 221, 375,
                // 529, and the last strip is cut to 576 - 529 = 47.
                if (x + width > screenBounds.Right)
                    width = screenBounds.Right - x;

                // A strip starting left of the viewport skips source columns and is drawn at 76.
                // For Astral, x = -19, so sourceX = 64 + 12 + 19 = 95, width = 59, and the next
                // strip starts at 135.
                if (x < screenBounds.Left)
                {
                    sourceX = screenBounds.Left + 12 - x;
                    width = 154 - sourceX;
                    x = 76;
                }

                tileRenderer.DrawTile(drawContext, tile, new Vector2(x, 68 + tileOffset.Y),
                new Rectangle(sourceX, 0, width, 352));

                x += width;
            }
        }

        // Drawn after the tiles and before the crawler text. For Dark, this is where
        // MaskAroundLastFrame fires.
        framePlayer?.Draw(drawContext, playerPosition, screenBounds);

        if (isCrawling)
        {
            foreach (Frame line in crawlerFrames)
            {
                // Each line sits below the crawler top at _hAA times _Eh. Position is passed by
                // ref so GridHelper.ResolveOverlap can adjust it along with the source rectangle
                // it returns.
                Vector2 position = new Vector2(crawlerPosition.X, (float)((int)crawlerPosition.Y + line._hAA * line._Eh));
                Rectangle source = GridHelper.ResolveOverlap(ref position, line._Lf, screenBounds);

                drawContext.Draw(crawlerTexture, position, source, Color.White);
            }
        }

        if (isOverlayVisible)
            drawContext.Draw(overlayTexture, GraphicsExtensions.TopLeftVector(screenBounds), Color.White);

        drawContext.End();
    }

    /// <summary>
    /// Uses the first line's _Eh for every line, so crawlerFrames must not be empty. For 20 lines
    /// with _Eh 16, it is done once Y &lt; -270.
    /// </summary>
    private bool IsCrawlerDone()
    {
        return crawlerPosition.Y < crawlerFrames.Length * -crawlerFrames[0]._Eh + 50;
    }

    public bool IsLoading
    {
        get { return loading; }
        private set { loading = value; }
    }
    public bool IsTransitioning //Success/Failure
    {
        get { return transitioning; }
        private set { transitioning = value; }
    }

    /// <summary>
    /// When the last cue's frame is drawn, blacks out the viewport above, below, right and left of
    /// its rectangle, leaving only that frame visible.
    /// </summary>
    private void MaskAroundLastFrame(Frame2 frame)
    {
        if (frame.CueId == framePlayer.Renderer._uQ - 1)
        {
            var position = new Vector2(playerPosition.X + frame.OffsetX, playerPosition.Y + frame.OffsetY);

            Rectangle last = framePlayer.Renderer._Cz[framePlayer.Renderer._uQ - 1];

            // The top band runs from the viewport top down to the frame's top edge.
            drawContext.Draw(blackTexture, new Rectangle(screenBounds.X, screenBounds.Y, screenBounds.Width, (int)position.Y - screenBounds.Y), Color.Black);
            drawContext.Draw(blackTexture, new Rectangle(screenBounds.X, (int)position.Y + last.Height,
                screenBounds.Width, screenBounds.Bottom - (int)(position.Y + last.Height)), Color.Black);

            int x = (int)position.X + last.Width;
            int y = (int)position.Y;
            int width = screenBounds.Right - (int)(position.X + last.Width);
            int height = last.Height;
            // If the frame starts above the viewport, the side bands begin at the viewport top and
            // shrink by the same amount.
            if (y < screenBounds.Y)
            {
                y = screenBounds.Y;
                height = (int)(position.Y + last.Height) - screenBounds.Y;
            }
            drawContext.Draw(blackTexture, new Rectangle(x, y, width, height), Color.Black);

            x = screenBounds.X;
            width = (int)position.X - screenBounds.X;
            // Clamped, so a frame starting left of the viewport gets an empty left band instead of
            // a negative width.
            if (width < 0) width = 0;
            drawContext.Draw(blackTexture, new Rectangle(x, y, width, height), Color.Black);
        }
    }

    /// <summary>
    /// Each start of audio cue 5216 flips the pause, so a second such cue resumes the state before
    /// the first.
    /// </summary>
    private void OnFrameStarted(Frame2 frame) //Toggle crawler pause
    {
        if (frame.Type == Frame2.FrameTypes.Audio && frame.CueId == 5216)
        {
            isCrawlerPaused = !isCrawlerPaused;
        }
    }
}
