/*
 * Plays a sequenced animation inside a framed viewport, optionally over a strip of world theme
 * tiles or with a scrolling credits list, and reports when it ends. Callers choose a mode with
 * Reset, ApplyTheme, Stop or StartLevel; each of these first releases whatever is loaded, then
 * sets up its state, shows the component and turns off general input. Update handles skip input,
 * moves the credits and advances the animation. Draw paints the black fill, theme tiles,
 * animation, credits and frame in that order. Finish releases everything, records whether playback
 * completed and raises Completed.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

internal class LevelScreen : DrawableGameComponent
{
    public event EventHandler<EventArgs> Completed;

    private ThemeRenderer themeRenderer;

    private InputHandler input;

    private AssetLoader assetLoader;

    private AudioManager audio;

    private TextSpriteBatch spriteBatch;

    /// <summary>
    /// Set by LoadSequence and StartLevel and cleared by ReleaseLevel, so every mode method can
    /// release a loaded sequence before loading the next one.
    /// </summary>
    private bool isLoaded;

    private bool drawFrame;

    private Texture2D blankTexture;

    private bool clearBackground;

    /// <summary>
    /// Clips the animation, theme tiles and credits, and gives the area for the black fill and the
    /// position of the frame texture.
    /// </summary>
    private Rectangle viewport;

    private Texture2D frameTexture;

    private bool drawTheme;

    private Vector2 themeOffset;

    /// <summary>
    /// When true, a finished animation does not end the screen until the music stops; only
    /// ApplyTheme sets it.
    /// </summary>
    private bool waitForMusic;

    private AnimationPlayer animation;

    private Vector2 animationPosition;

    /// <summary>
    /// Y moves downward on screen as its value grows, so the credits rise as it decreases.
    /// </summary>
    private Vector2 creditsPosition;

    private bool scrolling;

    private Element[] creditElements;

    private Texture2D creditsTexture;

    /// <summary>
    /// Holds elapsed milliseconds toward the next scroll step; each step subtracts only
    /// scrollInterval so the leftover time carries over.
    /// </summary>
    private float scrollTimer;

    /// <summary>
    /// Toggled by OnFrameAdvanced; StartLevel starts it paused in credits mode.
    /// </summary>
    private bool scrollPaused;

    private readonly int scrollInterval = 30;

    public LevelScreen(Game game) : base(game)
    {
        // Registers the instance so other components can fetch it by its type.
        game.Services.AddService(typeof(LevelScreen), this);
    }

    public override void Initialize()
    {
        this.DrawOrder = 13;
        this.assetLoader = (AssetLoader)base.Game.Services.GetService(typeof(AssetLoader));
        this.themeRenderer = (ThemeRenderer)base.Game.Services.GetService(typeof(ThemeRenderer));
        this.input = (InputHandler)base.Game.Services.GetService(typeof(InputHandler));
        // Stays disabled and hidden until one of the mode methods loads something.
        this.Enabled = false;
        this.Visible = false;
        this.audio = (AudioManager)base.Game.Services.GetService(typeof(AudioManager));
        base.Initialize();
    }

    protected override void LoadContent()
    {
        this.spriteBatch = new TextSpriteBatch(this.GraphicsDevice);
        this.blankTexture = this.assetLoader.Load<Texture2D>(130);
        this.frameTexture = this.assetLoader.Load<Texture2D>(880);
    }

    protected override void UnloadContent()
    {
        this.ReleaseLevel();
    }

    public void Reset()
    {
        if (this.isLoaded)
        {
            this.ReleaseLevel();
        }
        this.LoadSequence(747);
        // Overrides the position, viewport and frame settings that LoadSequence just applied, so
        // this sequence fills the default display size with no frame.
        this.animationPosition = new Vector2(330f, 240f);
        this.drawFrame = false;
        this.waitForMusic = false;
        this.drawTheme = false;
        this.viewport = new Rectangle(0, 0, DisplayManager.DefaultSize.Width, DisplayManager.DefaultSize.Height);
    }

    public void ApplyTheme(ThemeRenderer.WorldTheme theme)
    {
        if (this.isLoaded)
        {
            this.ReleaseLevel();
        }
        // Theme values map to sequence ids 8010 and up. drawTheme is set below whatever the enum
        // check inside LoadSequence decided.
        this.LoadSequence((short)theme + 8010);
        this.waitForMusic = true;
        this.drawTheme = true;
        int variant;
        // Astral and Reef slow playback to 0.65 and shift the tile strip, and each picks its own
        // variant; every other theme uses variant 1 with no offset.
        if (theme == ThemeRenderer.WorldTheme.Astral)
        {
            this.animation.PlaybackSpeed = 0.65f;
            variant = 5;
            this.themeOffset = new Vector2(-95f, -10f);
        }
        else if (theme == ThemeRenderer.WorldTheme.Reef)
        {
            this.animation.PlaybackSpeed = 0.65f;
            variant = 0;
            this.themeOffset = new Vector2(-9f, -7f);
        }
        else
        {
            variant = 1;
            this.themeOffset = Vector2.Zero;
        }
        if (theme == ThemeRenderer.WorldTheme.Dark)
        {
            // Only the Dark theme masks around the last image of the sequence, through DrawMask.
            this.animation.FrameDrawn = new Action<Frame>(this.DrawMask);
        }
        this.themeRenderer.LoadTheme(theme, variant, true);
        short track = (short)((short)theme + 1000);
        // Music plays only when theme plus 1000 is a defined track. The track actually played is
        // the one 20 above that value.
        if (Enum.IsDefined(typeof(AudioManager.AudioTracks), track))
        {
            this.audio.PlayMusic((AudioManager.AudioTracks)(short)(track + 20), false);
        }
    }

    public void Stop()
    {
        if (this.isLoaded)
        {
            this.ReleaseLevel();
        }
        // Loads sequence 9210 with no theme backdrop and no wait on music.
        this.LoadSequence(9210);
        this.waitForMusic = false;
        this.drawTheme = false;
    }

    public void StartLevel(bool showCredits)
    {
        if (this.isLoaded)
        {
            this.ReleaseLevel();
        }
        // Sets isLoaded itself because it does not go through LoadSequence. Without credits no
        // animation is loaded, so the screen ends only by being skipped or by the credits
        // scrolling out.
        this.isLoaded = true;
        this.drawTheme = false;
        this.waitForMusic = false;
        if (showCredits)
        {
            this.animation = this.assetLoader.Load<AnimationPlayer>(9800);
            this.animation.FrameAdvanced = new Action<Frame>(this.OnFrameAdvanced);
        }
        this.Enabled = true;
        this.Visible = true;
        this.Active = true;
        this.input.IsEnabled = false;
        this.drawFrame = true;
        this.animationPosition = new Vector2(64f, 70f);
        this.viewport = new Rectangle(64, 58, 512, 364);
        this.clearBackground = true;
        this.audio.StopAllSounds();
        this.audio.PlayMusic(showCredits ? AudioManager.AudioTracks.Credits : AudioManager.AudioTracks.Intro, true);
        this.scrolling = true;
        // In credits mode the scroll waits for an audio frame to unpause it, and the column sits
        // at X 278 instead of 171.
        this.scrollPaused = showCredits;
        this.creditsPosition = new Vector2(171f, 400f);
        if (showCredits)
        {
            this.creditsPosition.X = 278f;
        }
        // The same asset id yields both the credits image and the layout of its elements.
        this.creditsTexture = this.assetLoader.Load<Texture2D>(727);
        this.creditElements = this.assetLoader.Load<Element[]>(727);
    }

    private void LoadSequence(int sequenceId)
    {
        this.isLoaded = true;
        this.animationPosition = new Vector2(64f, 70f);
        this.viewport = new Rectangle(64, 58, 512, 364);
        this.clearBackground = false;
        this.drawFrame = true;
        this.scrolling = false;
        this.audio.StopAllSounds();
        this.audio.StopMusic();
        this.animation = this.assetLoader.Load<AnimationPlayer>(sequenceId);
        // Turns on the theme backdrop when the sequence id minus 8000 is a defined world theme.
        if (Enum.IsDefined(typeof(ThemeRenderer.WorldTheme), (short)(sequenceId - 8000)))
        {
            this.drawTheme = true;
        }
        this.Enabled = true;
        this.Visible = true;
        this.Active = true;
        this.input.IsEnabled = false;
    }

    public void ReleaseLevel()
    {
        if (!this.isLoaded)
        {
            return;
        }
        this.audio.StopAllSounds();
        // Cleared here so that Finish can set it afterward and subscribers see the result of this
        // run only.
        this.Finished = false;
        this.scrollTimer = 0f;
        AnimationPlayer current = this.animation;
        if (current != null)
        {
            current.Dispose();
        }
        this.animation = null;
        this.Active = false;
        this.assetLoader.Unload(this.creditsTexture);
        this.isLoaded = false;
        this.Enabled = false;
        this.Visible = false;
        // Hands input back to the rest of the game once the screen is released.
        this.input.IsEnabled = true;
    }

    public override void Update(GameTime gameTime)
    {
        // Space skips only when nothing is scrolling, because during scrolling it speeds things up
        // instead. B, a click in the window or Escape always skip, with Finished left false.
        if ((this.input.IsKeyDown(Keys.Space) && !this.scrolling) || this.input.WasButtonPressed(Buttons.B) || this.input.WasClickedInWindow() || this.input.IsKeyDown(Keys.Escape))
        {
            this.Finish(false);
            return;
        }
        if (this.scrolling)
        {
            // Only the milliseconds part of the elapsed time is added. At about 16 ms a frame, two
            // frames give 32, which makes one step and carries 2.
            this.scrollTimer += (float)gameTime.ElapsedGameTime.Milliseconds;
            if (this.scrollTimer >= (float)this.scrollInterval)
            {
                this.scrollTimer -= (float)this.scrollInterval;
                if (!this.scrollPaused)
                {
                    // Holding Space moves the credits 3 pixels per step instead of 1.
                    this.creditsPosition.Y = this.creditsPosition.Y - (float)(this.input.IsKeyDown(Keys.Space) ? 3 : 1);
                }
            }
            // Space also jumps the animation forward to time 9600 if it has not yet reached it.
            if (this.animation?.CurrentTime < 9600 && this.input.IsKeyDown(Keys.Space))
            {
                this.animation.CurrentTime = 9600;
            }
            bool scrolledOut = this.IsScrolledOut();
            // While credits are still on screen, reaching time 23940 loops the animation back to
            // 9600.
            if (this.animation?.CurrentTime == 23940 && !scrolledOut)
            {
                this.animation.CurrentTime = 9600;
            }
            if (scrolledOut)
            {
                if (this.animation == null)
                {
                    this.Finish(true);
                }
                else if (this.animation.CurrentTime < 23940)
                {
                    // Once the credits are gone, the animation jumps to its closing time 23940,
                    // but only while a frame with image 80 or 82 is current. That tick then
                    // returns without updating the animation.
                    foreach (Frame frame in this.animation)
                    {
                        if (frame.ImageIndex == 80 || frame.ImageIndex == 82)
                        {
                            this.animation.CurrentTime = 23940;
                            return;
                        }
                    }
                }
            }
        }
        if (this.animation == null)
        {
            return;
        }
        if (!this.animation.Finished)
        {
            this.animation.Update(gameTime);
        }
        else if (!this.waitForMusic || !this.audio.IsMusicPlaying())
        {
            this.Finish(true);
        }
    }

    private void Finish(bool completed = true)
    {
        // Releases first because ReleaseLevel clears Finished. Completed subscribers then read
        // true for a natural end and false for a skip.
        this.ReleaseLevel();
        this.Finished = completed;
        this.Completed?.Invoke(this, EventArgs.Empty);
    }

    public override void Draw(GameTime gameTime)
    {
        this.spriteBatch.Begin();
        if (this.clearBackground)
        {
            this.spriteBatch.Draw(this.blankTexture, this.viewport, Color.Black);
        }
        if (this.drawTheme)
        {
            // Draws four tiles, each 154 by 352, from x 76 plus the offset. With the Astral offset
            // of -95, x starts at -19; against viewport left 64, sourceX becomes 95, width 59, x
            // 76, and the next tile starts at 135.
            int x = 76 + (int)this.themeOffset.X;
            for (int tile = 0; tile <= 3; tile++)
            {
                int sourceX = 0;
                int width = 154;
                if (x + width > this.viewport.Right)
                {
                    width = this.viewport.Right - x;
                }
                if (x < this.viewport.Left)
                {
                    sourceX = this.viewport.Left + 12 - x;
                    width = 154 - sourceX;
                    x = 76;
                }
                this.themeRenderer.DrawTile(this.spriteBatch, tile, new Vector2((float)x, 68f + this.themeOffset.Y), new Rectangle(sourceX, 0, width, 352));
                x += width;
            }
        }
        this.animation?.Draw(this.spriteBatch, this.animationPosition, this.viewport);
        if (this.scrolling)
        {
            foreach (Element element in this.creditElements)
            {
                // Each element sits Index times Height below the credits origin. ClipRectangle
                // takes the position by reference and returns the source rectangle that is drawn.
                Vector2 position = new Vector2(this.creditsPosition.X, (float)((int)this.creditsPosition.Y + element.Index * element.Height));
                Rectangle source = GridHelpers.ClipRectangle(ref position, element.Bounds, this.viewport);
                this.spriteBatch.Draw(this.creditsTexture, position, new Rectangle?(source), Color.White);
            }
        }
        if (this.drawFrame)
        {
            // The frame is drawn last so it covers the edges of everything beneath it.
            this.spriteBatch.Draw(this.frameTexture, ConversionExtensions.RectangleToVector2(this.viewport), Color.White);
        }
        this.spriteBatch.End();
    }

    private bool IsScrolledOut()
    {
        // The threshold is the negated total height plus 50, using the first element's height for
        // all of them. For example, 20 elements of height 16 give -320 + 50 = -270. An empty array
        // fails here.
        return this.creditsPosition.Y < (float)(this.creditElements.Length * -this.creditElements[0].Height + 50);
    }

    /// <summary>
    /// Set true by the loading methods and false by ReleaseLevel.
    /// </summary>
    public bool Active { get; private set; }

    public bool Finished { get; private set; }

    private void DrawMask(Frame frame)
    {
        // Acts only on the renderer's last image. Black bars above, below, right and left of that
        // image leave only its rectangle visible inside the viewport.
        if (frame.ImageIndex == this.animation.Renderer.FrameTotal - 1)
        {
            Vector2 position = new Vector2(this.animationPosition.X + frame.OffsetX, this.animationPosition.Y + frame.OffsetY);
            Rectangle source = this.animation.Renderer.Frames[this.animation.Renderer.FrameTotal - 1];
            this.spriteBatch.Draw(this.blankTexture, new Rectangle(this.viewport.X, this.viewport.Y, this.viewport.Width, (int)position.Y - this.viewport.Y), Color.Black);
            this.spriteBatch.Draw(this.blankTexture, new Rectangle(this.viewport.X, (int)position.Y + source.Height, this.viewport.Width, this.viewport.Bottom - (int)(position.Y + source.Height)), Color.Black);
            int x = (int)position.X + source.Width;
            int y = (int)position.Y;
            int width = this.viewport.Right - (int)(position.X + source.Width);
            int height = source.Height;
            // When the image starts above the viewport, the side bars begin at the viewport top
            // and shrink to match.
            if (y < this.viewport.Y)
            {
                y = this.viewport.Y;
                height = (int)(position.Y + source.Height) - this.viewport.Y;
            }
            this.spriteBatch.Draw(this.blankTexture, new Rectangle(x, y, width, height), Color.Black);
            x = this.viewport.X;
            width = (int)position.X - this.viewport.X;
            if (width < 0)
            {
                width = 0;
            }
            this.spriteBatch.Draw(this.blankTexture, new Rectangle(x, y, width, height), Color.Black);
        }
    }

    private void OnFrameAdvanced(Frame frame)
    {
        // An audio frame with image index 5216 flips the pause state, so in credits mode the first
        // one starts the scroll.
        if (frame.Type == Frame.FrameTypes.Audio && frame.ImageIndex == 5216)
        {
            this.scrollPaused = !this.scrollPaused;
        }
    }
}
