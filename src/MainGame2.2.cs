/*
 * Runs the game's top-level loop: the constructor registers the asset, audio, input, window,
 * level-screen, network and level components, and LoadContent loads shared fonts and textures and
 * starts the opening sound. Each Update handles pausing while inactive and a set of global key
 * toggles kept in SettingsStore, then steps a credits sequence before the components update. Draw
 * renders dialogs into a display-sized overlay target and the credits plus components into a
 * fixed-size game target, then composites both onto the back buffer using DisplayManager's
 * viewport and scale. The credits go from a sound-timed first screen, through the level screen's
 * Completed event, to three timed images; EndCredits then frees their assets and activates
 * MainGame.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using SDL2;

public class MainGame2 : Game
{
    #region Private Fields

    private readonly WindowManager windowManager;

    private readonly AssetLoader assetLoader;

    private readonly AudioManager audioManager;

    private readonly Level2 level;

    private readonly LevelScreen levelScreen;

    private readonly InputHandler input;

    private readonly PhotonClientComponent photonClient;

    /// <summary>
    /// Fixed-size frame at DisplayManager.DefaultSize that the credits and every component draw
    /// into; Draw later stretches it into DisplayManager.Viewport, and CaptureScreenshotToStream
    /// encodes it directly.
    /// </summary>
    private RenderTarget2D gameTarget;

    /// <summary>
    /// Display-mode-sized layer for moving dialogs, the balloon and debug info; Draw puts it over
    /// the game frame, scaled by DisplayManager.Scale.
    /// </summary>
    private RenderTarget2D overlayTarget;

    /// <summary>
    /// Tiled behind the game frame only after the credits finish, through the wrap sampler in Draw.
    /// </summary>
    private Texture2D pillarBoxTexture;

    private Texture2D pixelTexture;

    /// <summary>
    /// Started in the constructor and stopped at the end of LoadContent, so it spans construction,
    /// Initialize and content loading.
    /// </summary>
    private readonly Stopwatch startupStopwatch;

    private readonly GraphicsDeviceManager graphics;

    private TextSpriteBatch spriteBatch;

    private Texture2D creditsBackground;

    private Texture2D presageTexture;

    private Texture2D studioTexture;

    private Texture2D titleTexture;

    /// <summary>
    /// Milliseconds spent on the current timed credit screen; reset to zero at each switch, so
    /// every timed screen gets a full creditDuration.
    /// </summary>
    private float creditTime;

    /// <summary>
    /// Once true, UpdateCredits and DrawCredits do nothing, and DrawPillarBoxes starts drawing;
    /// nothing here sets it back to false.
    /// </summary>
    private bool creditsFinished;

    private MainGame2.CreditScreen currentCredit;

    /// <summary>
    /// Milliseconds each of the Presage, GallaTra and LodeRunner credit screens stays up before
    /// advancing.
    /// </summary>
    private readonly float creditDuration = 3000f;

    /// <summary>
    /// Top-left corner of the Presage, GallaTra and LodeRunner images inside the game target.
    /// </summary>
    private Vector2 creditPosition = new Vector2(0f, 28f);

    /// <summary>
    /// Credit order is Sierra, then BrinoRexProductions (the level screen), then Presage, GallaTra
    /// and LodeRunner; UpdateCredits only advances forward through this list.
    /// </summary>
    private enum CreditScreen
    {
        Sierra,

        BrinoRexProductions,

        Presage,

        GallaTra,

        LodeRunner,
    }
    #endregion

    #region Constructors

    [MethodImpl(MethodImplOptions.NoInlining)]
    public MainGame2()
    {
        startupStopwatch = Stopwatch.StartNew();
        SettingsStore.Load();
        // Must be created in the constructor so MonoGame can build the graphics device before
        // Initialize.
        graphics = new GraphicsDeviceManager(this);
        // Set before the device exists: MonoGame makes a new device, and loses every texture and
        // target made on the old one, when the profile changes later.
        graphics.GraphicsProfile = GraphicsProfile.HiDef;
        Window.AllowUserResizing = false;
        // The window title comes from the executing assembly's AssemblyTitleAttribute and is set
        // through SDL on the native window handle.
        AssemblyTitleAttribute titleAttribute = ((AssemblyTitleAttribute)(Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyTitleAttribute), false)));
        SDL.SDL_SetWindowTitle(Window.Handle, titleAttribute.Title);
        // Assets, audio, input, window and level screen are kept in fields because this class
        // calls them directly; the frame counter, theme renderer and level editor are only
        // registered.
        assetLoader = new AssetLoader(this);
        Components.Add(assetLoader);
        Components.Add(new FrameRateCounter(this));
        audioManager = new AudioManager(this);
        Components.Add(audioManager);
        Components.Add(new ThemeRenderer(this));
        input = new InputHandler(this);
        Components.Add(input);
        windowManager = new WindowManager(this);
        Components.Add(windowManager);
        levelScreen = new LevelScreen(this);
        Components.Add(levelScreen);
        photonClient = new PhotonClientComponent(this);
        Components.Add(photonClient);
        level = new Level2(this);
        Components.Add(level);
        Components.Add(new LevelEditor(this));
    }
    #endregion

    #region Protected Methods

    protected override void Initialize()
    {
        // MonoGame's base Initialize initializes the components and runs LoadContent, so both
        // render targets below are created after LoadContent has finished.
        base.Initialize();
        DisplayManager.Initialize(graphics);
        DisplayManager.ApplyWindowSize(SettingsStore.CurrentSettings.WindowSize);
        gameTarget = new RenderTarget2D(GraphicsDevice, DisplayManager.DefaultSize.Width, DisplayManager.DefaultSize.Height);
        overlayTarget = new RenderTarget2D(GraphicsDevice, DisplayManager.CurrentDisplayMode.Width, DisplayManager.CurrentDisplayMode.Height);
        DisplayManager.UseLetterbox = SettingsStore.CurrentSettings.StretchFullScreen;
        // NeedsRefresh serves as the full-screen state: it starts from the saved setting, and the
        // Enter toggle in Update writes it back there.
        DisplayManager.NeedsRefresh = SettingsStore.CurrentSettings.FullScreen;
    }

    protected override void LoadContent()
    {
        spriteBatch = new TextSpriteBatch(GraphicsDevice);
        LoadWindowIcon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content", "icon.png"));
        // The flag is cleared before extraction, so even if extraction throws partway, the
        // in-memory settings already read as not first run.
        if (SettingsStore.CurrentSettings.FirstRun)
        {
            SettingsStore.CurrentSettings.FirstRun = false;
            ExtractPlayerFiles();
        }
        assetLoader.Load<BitmapFont>(901, null);
        assetLoader.Load<BitmapFont>(902, null);
        assetLoader.Load<BitmapFont>(903, null);
        // These are kept in fields for DrawPillarBoxes and DrawCredits; the three fonts are only
        // loaded here.
        pixelTexture = assetLoader.Load<Texture2D>(130, null);
        pillarBoxTexture = assetLoader.Load<Texture2D>(810, null);
        creditsBackground = assetLoader.Load<Texture2D>(1010, null);
        // Sound 6000 is the one the Sierra credit waits on in UpdateCredits; the skip path stops
        // it, and ReleaseCredits pauses it.
        audioManager.PlaySound(6000);
        input.IsEnabled = false;
        Strings.SetLanguage(SettingsStore.CurrentSettings.Language);
        startupStopwatch.Stop();
    }

    protected override void UnloadContent()
    {
        ReleaseCredits();
        // ReleaseCredits runs here too, even if EndCredits already ran; removing a handler that is
        // not subscribed leaves the event unchanged.
        photonClient.DisconnectClient();
        windowManager.MarkAllRemoved();
        gameTarget.Dispose();
        overlayTarget.Dispose();
        SettingsStore.Save();
    }

    protected override void Update(GameTime gameTime)
    {
        // While the network client runs, the game keeps updating in the background; otherwise
        // losing focus pauses music and the level and skips drawing, with no input, credits or
        // components updated.
        if (!photonClient.IsRunning)
        {
            if (!IsActive)
            {
                audioManager.PauseMusic();
                level.Paused = true;
                SuppressDraw();
                return;
            }
            audioManager.ResumeMusic();
        }
        if (input.IsEnterPressed())
        {
            // This flips the live full-screen state and stores it in the settings, so the choice
            // is saved by UnloadContent.
            DisplayManager.NeedsRefresh = !DisplayManager.NeedsRefresh;
            SettingsStore.CurrentSettings.FullScreen = DisplayManager.NeedsRefresh;
        }
        // Requiring the key to be down now but not in the last frame makes Command+E toggle once
        // per press, not every frame it is held.
        if (input.IsMacCommandHeld() && input.IsKeyDown(Keys.E) && !input.WasKeyDown(Keys.E))
        {
            SettingsStore.CurrentSettings.PlaySfx = !SettingsStore.CurrentSettings.PlaySfx;
            if (!SettingsStore.CurrentSettings.PlaySfx)
            {
                audioManager.StopAllSounds();
            }
        }
        if (input.IsMacCommandHeld() && input.IsKeyDown(Keys.M) && !input.WasKeyDown(Keys.M))
        {
            SettingsStore.CurrentSettings.PlayMusic = !SettingsStore.CurrentSettings.PlayMusic;
            if (SettingsStore.CurrentSettings.PlayMusic)
            {
                audioManager.ResumeMusic();
            }
            else
            {
                audioManager.PauseMusic();
            }
        }
        if (input.WasKeyPressed(Keys.F11))
        {
            SaveScreenshot();
        }
        if (input.IsAltHeld() && input.IsMacCommandHeld() && input.WasKeyPressed(Keys.OemTilde))
        {
            // This flag gates the Shift+D toggle and the Alt+E throw below; both do nothing until
            // Alt+Command+~ turns it on.
            SettingsStore.UseLoadingFlag = !SettingsStore.UseLoadingFlag;
        }
        if (SettingsStore.UseLoadingFlag && input.IsShiftHeld() && input.WasKeyPressed(Keys.D))
        {
            SettingsStore.UseDirtyFlag = !SettingsStore.UseDirtyFlag;
        }
        if (input.IsMacCommandHeld() && input.WasKeyPressed(Keys.F1))
        {
            SDL.SDL_MinimizeWindow(Window.Handle);
        }
        // Both F1 checks fire on a Command+F1 press, so minimizing also toggles balloon help.
        if (input.WasKeyPressed(Keys.F1))
        {
            SettingsStore.CurrentSettings.EnableBalloonHelp = !SettingsStore.CurrentSettings.EnableBalloonHelp;
        }
        if (SettingsStore.UseLoadingFlag && input.IsAltHeld() && input.IsKeyDown(Keys.E))
        {
            // Throwing here skips UpdateCredits and base.Update for this frame.
            throw new ApplicationException();
        }
        UpdateCredits(gameTime);
        base.Update(gameTime);
    }

    protected override void Draw(GameTime gameTime)
    {
        // Pass one builds the overlay first; Clear to Transparent keeps its empty pixels from
        // hiding the game frame when it is composited later.
        GraphicsDevice.SetRenderTarget(overlayTarget);
        GraphicsDevice.Clear(Color.Transparent);
        spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.Default, RasterizerState.CullNone);
        windowManager.MoveDialogs(spriteBatch);
        windowManager.DrawBalloon(spriteBatch);
        windowManager.DrawDebugInfo(spriteBatch);
        spriteBatch.End();
        GraphicsDevice.SetRenderTarget(gameTarget);
        GraphicsDevice.Clear(Color.Transparent);
        // Credits are drawn before base.Draw, so components such as the level screen draw on top
        // of the credit background.
        DrawCredits();
        base.Draw(gameTime);
        GraphicsDevice.SetRenderTarget(null);
        GraphicsDevice.Clear(Color.Black);
        SamplerState samplerState;
        // The wrap samplers are for the pillar-box pass, where a source rectangle larger than the
        // texture tiles it across the screen.
        if (!SettingsStore.CurrentSettings.BilinearFiltering)
        {
            samplerState = SamplerState.PointWrap;
        }
        else
        {
            samplerState = SamplerState.LinearWrap;
        }
        spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, samplerState, DepthStencilState.Default, RasterizerState.CullNone);
        DrawPillarBoxes(spriteBatch);
        spriteBatch.End();
        if (!SettingsStore.CurrentSettings.BilinearFiltering)
        {
            samplerState = SamplerState.PointClamp;
        }
        else
        {
            samplerState = SamplerState.LinearClamp;
        }
        // Order on the back buffer is: dimming, the game frame stretched into the viewport,
        // dialogs, the scaled overlay, then the cursor on top.
        spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, samplerState, DepthStencilState.Default, RasterizerState.CullNone);
        windowManager.DimOutsideBalloon(spriteBatch);
        spriteBatch.Draw(gameTarget, DisplayManager.Viewport, Color.White);
        windowManager.RenderDialogs(spriteBatch, gameTarget);
        // In Immediate mode each draw goes out at once, so setting sampler slot 0 here makes the
        // overlay draw below use the clamp sampler, whatever RenderDialogs left set.
        GraphicsDevice.SamplerStates[0] = samplerState;
        spriteBatch.Draw(overlayTarget, Vector2.Zero, new Rectangle(0, 0, DisplayManager.CurrentDisplayMode.Width, DisplayManager.CurrentDisplayMode.Height), Color.White, 0f, Vector2.Zero, DisplayManager.Scale, SpriteEffects.None, 0f);
        input.DrawCursor(spriteBatch);
        spriteBatch.End();
    }

    private void DrawPillarBoxes(TextSpriteBatch batch)
    {
        if (!creditsFinished)
        {
            return;
        }
        // Viewport.X / 64 is integer division, done before dividing by the scale; for example,
        // with Viewport.X 160 and scale 1, columns is 2 and x is 160 - 64 - 128 = -32, so tile
        // edges fall at -32, 32, 96 and 160, lining up with the viewport's left edge.
        int columns = (int)(DisplayManager.Viewport.X / 64 / DisplayManager.Scale.X);
        int x = (int)(DisplayManager.Viewport.X - 64f * DisplayManager.Scale.X - columns * 64 * DisplayManager.Scale.X);
        int rows = (int)(DisplayManager.Viewport.Y / 64 / DisplayManager.Scale.Y);
        // Vertically the tiles line up 24 pixels above the viewport top: with Viewport.Y 100 and
        // scale 1, rows is 1 and y is 100 - 24 - 64 = 12, putting a tile edge at 76.
        int y = (int)(DisplayManager.Viewport.Y - 24f * DisplayManager.Scale.Y - rows * 64 * DisplayManager.Scale.Y);
        batch.Draw(pillarBoxTexture, new Vector2((float)x, (float)y), new Rectangle(0, 0, DisplayManager.CurrentDisplayMode.Width, DisplayManager.CurrentDisplayMode.Height), Color.White, 0f, Vector2.Zero, DisplayManager.Scale, SpriteEffects.None, 0f);
        // The black bars cover the area left and right of the viewport, and only appear when
        // pillar boxing is on and the image is not stretched to full screen.
        if (SettingsStore.CurrentSettings.PillarBoxing && !SettingsStore.CurrentSettings.StretchFullScreen)
        {
            batch.Draw(pixelTexture, new Rectangle(0, 0, DisplayManager.Viewport.X, DisplayManager.CurrentDisplayMode.Height), Color.Black);
            batch.Draw(pixelTexture, new Rectangle(DisplayManager.Viewport.Right, 0, DisplayManager.CurrentDisplayMode.Width - DisplayManager.Viewport.Width, DisplayManager.CurrentDisplayMode.Height), Color.Black);
        }
    }

    private void LoadWindowIcon(string path)
    {
        int width;
        int height;
        byte[] pixels;
        using (FileStream fileStream = File.OpenRead(path))
        {
            // Decodes the PNG into 32-bit RGBA bytes at its original size.
            using (Texture2D icon = Texture2D.FromStream(GraphicsDevice, fileStream))
            {
                width = icon.Width;
                height = icon.Height;
                // Four bytes per pixel, matching the 32-bit depth and width * 4 pitch given to SDL
                // below.
                pixels = new byte[width * height * 4];
                icon.GetData(pixels);
            }
            // SDL_CreateRGBSurfaceFrom uses the caller's memory as-is, so the pixels are copied to
            // unmanaged memory, and that buffer is freed only after the surface that points at it.
            IntPtr pixelBuffer = Marshal.AllocHGlobal(pixels.Length);
            Marshal.Copy(pixels, 0, pixelBuffer, pixels.Length);
            // The four masks assign bytes 0 through 3 of each pixel to red, green, blue and alpha.
            IntPtr surface = SDL.SDL_CreateRGBSurfaceFrom(pixelBuffer, width, height, 32, width * 4, 255u, 65280u, 16711680u, 4278190080u);
            SDL.SDL_SetWindowIcon(Window.Handle, surface);
            SDL.SDL_FreeSurface(surface);
            Marshal.FreeHGlobal(pixelBuffer);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ExtractPlayerFiles()
    {
        Dictionary<int, string> files = new Dictionary<int, string>();
        // Each manifest line is "id=relative path"; the do-while reads at least one line before
        // checking for end of stream.
        using (StreamReader streamReader = new StreamReader(assetLoader.OpenRawStream(1, "LodeRunner.Player.dat")))
        {
            do
            {
                string[] parts = streamReader.ReadLine().Split(new char[] { '=' });
                // Backslashes become the platform separator before the path is placed under the
                // data directory, so "7=dir\file" maps to DataDirectory/dir/file on Unix.
                string filePath = parts[1].Replace(Convert.ToChar("\\"), Path.DirectorySeparatorChar);
                filePath = Path.Combine(SettingsStore.DataDirectory, filePath);
                if (!File.Exists(filePath))
                {
                    // Only files missing on disk are queued, so player files already present are
                    // never overwritten; a repeated id among missing files makes Add throw.
                    files.Add(int.Parse(parts[0]), filePath);
                }
            }
            while (!streamReader.EndOfStream);
        }
        if (files.Count > 0)
        {
            // The archive is only opened when at least one file is missing; each entry whose Flag
            // matches a queued id is written out.
            using (BinaryReader binaryReader = new BinaryReader(File.OpenRead(AssetLoader.GetPath(13))))
            {
                foreach (TextEntry entry in assetLoader.GetEntries(13))
                {
                    if (files.ContainsKey((int)entry.Flag))
                    {
                        if (!Directory.Exists(Path.GetDirectoryName(files[(int)entry.Flag])))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(files[(int)entry.Flag]));
                        }
                        binaryReader.BaseStream.Seek(entry.End, SeekOrigin.Begin);
                        // Reads entry.Start bytes beginning at offset entry.End and writes them as
                        // the whole file, creating its directory first if needed.
                        File.WriteAllBytes(files[(int)entry.Flag], binaryReader.ReadBytes(entry.Start));
                    }
                }
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SaveScreenshot()
    {
        LodeRunner.Size size = new LodeRunner.Size(DisplayManager.Viewport.Width, DisplayManager.Viewport.Height);
        // In full screen the back buffer is captured at the display-mode size; otherwise it is
        // captured at the viewport size.
        if (DisplayManager.NeedsRefresh)
        {
            size = new LodeRunner.Size(DisplayManager.CurrentDisplayMode.Width, DisplayManager.CurrentDisplayMode.Height);
        }
        string directory = SettingsStore.DataDirectory + "/Screenshots";
        if (!Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }
        int number = 0;
        // Picks the lowest unused number starting at 0: if Screenshot0 and Screenshot1 exist, this
        // frame is saved as Screenshot2.
        while (File.Exists(string.Format("{0}/Screenshot{1}.png", directory, number)))
        {
            number++;
        }
        string path = string.Format("{0}/Screenshot{1}.png", directory, number);
        int[] array = new int[size.Width * size.Height];
        GraphicsDevice.GetBackBufferData<int>(array);
        // The texture uses the back buffer's own format, so the pixel ints pass through unchanged
        // before PNG encoding.
        using (Texture2D texture2D = new Texture2D(GraphicsDevice, size.Width, size.Height, false, GraphicsDevice.PresentationParameters.BackBufferFormat))
        {
            texture2D.SetData<int>(array);
            using (FileStream fileStream = new FileStream(path, FileMode.Create))
            {
                texture2D.SaveAsPng(fileStream, size.Width, size.Height);
            }
        }
    }
    #endregion

    #region Public Methods

    /// <summary>
    /// Encodes only the unscaled game frame, without overlay, dialogs or cursor, and rewinds the
    /// stream so the caller reads from the start; any exception returns false, and the stream may
    /// then hold partial data.
    /// </summary>
    public bool CaptureScreenshotToStream(MemoryStream stream)
    {
        bool result;
        try
        {
            gameTarget.SaveAsPng(stream, DisplayManager.DefaultSize.Width, DisplayManager.DefaultSize.Height);
            stream.Position = 0L;
            result = true;
        }
        catch
        {
            result = false;
        }
        return result;
    }
    #endregion

    #region Private Methods

    private void UpdateCredits(GameTime gameTime)
    {
        if (creditsFinished)
        {
            return;
        }
        // Keys are checked as held, not newly pressed, and Enter only skips without Alt; any of
        // these ends the credits at once, from any screen.
        if ((input.IsKeyDown(Keys.Enter) && !input.IsAltHeld()) || input.IsKeyDown(Keys.Space) || input.WasClickedInWindow() || input.IsKeyDown(Keys.Escape) || input.WasButtonPressed(Buttons.B))
        {
            audioManager.StopSound(6000);
            EndCredits();
            return;
        }
        TimeSpan elapsedGameTime = gameTime.ElapsedGameTime;
        // Only the millisecond part of the elapsed time is added; at 60 frames per second each
        // frame adds 16, so a 3000 ms screen lasts 188 frames (3008 ms).
        creditTime += (float)elapsedGameTime.Milliseconds;
        switch (currentCredit)
        {
            case MainGame2.CreditScreen.Sierra:
                // The first screen has no timer; it lasts exactly as long as sound 6000 keeps
                // playing.
                if (!audioManager.IsPlaying(6000))
                {
                    currentCredit = MainGame2.CreditScreen.BrinoRexProductions;
                    // The level screen plays the BrinoRexProductions step; its completion advances
                    // to Presage through OnLevelScreenCompleted.
                    levelScreen.Completed += new EventHandler<EventArgs>(this.OnLevelScreenCompleted);
                    levelScreen.Reset();
                }
                break;
            case MainGame2.CreditScreen.Presage:
                if (creditTime >= creditDuration)
                {
                    creditTime = 0f;
                    // Each image is loaded when the previous screen ends, so only the image on
                    // screen and those already shown are held until ReleaseCredits.
                    studioTexture = assetLoader.Load<Texture2D>(1040, null);
                    currentCredit = MainGame2.CreditScreen.GallaTra;
                }
                break;
            case MainGame2.CreditScreen.GallaTra:
                if (creditTime >= creditDuration)
                {
                    creditTime = 0f;
                    titleTexture = assetLoader.Load<Texture2D>(1030, null);
                    currentCredit = MainGame2.CreditScreen.LodeRunner;
                }
                break;
            case MainGame2.CreditScreen.LodeRunner:
                if (creditTime >= creditDuration)
                {
                    creditTime = 0f;
                    EndCredits();
                }
                break;
        }
    }

    private void DrawCredits()
    {
        if (!creditsFinished)
        {
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);
            switch (currentCredit)
            {
                case MainGame2.CreditScreen.Sierra:
                // During BrinoRexProductions the background stays drawn under the level screen,
                // which draws on top of it in base.Draw.
                case MainGame2.CreditScreen.BrinoRexProductions:
                    // The source rectangle is 640 by 400, drawn 40 pixels down from the top of the
                    // game target.
                    spriteBatch.Draw(creditsBackground, new Vector2(0f, 40f), new Rectangle(0, 0, 640, 400), Color.White);
                    break;
                case MainGame2.CreditScreen.Presage:
                    spriteBatch.Draw(presageTexture, creditPosition, Color.White);
                    break;
                case MainGame2.CreditScreen.GallaTra:
                    spriteBatch.Draw(studioTexture, creditPosition, Color.White);
                    break;
                case MainGame2.CreditScreen.LodeRunner:
                    spriteBatch.Draw(titleTexture, creditPosition, Color.White);
                    break;
            }
            spriteBatch.End();
        }
    }

    private void EndCredits()
    {
        // Set first so the next UpdateCredits and DrawCredits return at once; reached by skipping,
        // by the LodeRunner timeout, or when the level screen completes without finishing.
        creditsFinished = true;
        ReleaseCredits();
        // A new MainGame is built on this game instance and activated to take over once the
        // credits end.
        new MainGame(this).Activate();
    }

    private void OnLevelScreenCompleted(object sender, EventArgs e)
    {
        // Input is turned off again here, whichever of the two branches below is taken.
        input.IsEnabled = false;
        // If the level screen completes without Finished set, the remaining credit images are
        // skipped entirely.
        if (!levelScreen.Finished)
        {
            EndCredits();
            return;
        }
        presageTexture = assetLoader.Load<Texture2D>(1020, null);
        // The Intro track starts with the Presage screen, and creditTime restarts so Presage gets
        // its full duration.
        audioManager.PlayMusic(AudioManager.AudioTracks.Intro, false);
        currentCredit = MainGame2.CreditScreen.Presage;
        creditTime = 0f;
    }

    private void ReleaseCredits()
    {
        // Frees the level, detaches the completion handler and returns every credit texture to the
        // asset loader; it is called from both EndCredits and UnloadContent.
        levelScreen.ReleaseLevel();
        levelScreen.Completed -= new EventHandler<EventArgs>(this.OnLevelScreenCompleted);
        assetLoader.Unload(creditsBackground);
        assetLoader.Unload(presageTexture);
        assetLoader.Unload(studioTexture);
        assetLoader.Unload(titleTexture);
        audioManager.PauseSound(6000);
    }
    #endregion
}
