/*
 * Hosts the game: it sets up the window, registers the game components, plays a boot sequence of
 * logos and composes everything onto the screen each frame. The constructor loads settings and
 * registers components. Initialize builds two render targets, one at the design size and one at
 * the display size. LoadContent extracts missing language files on first run and starts the intro
 * sound. Update handles global hotkeys and focus pausing, then advances the intro from a
 * sound-timed splash through a level-driven stage to two timed logos, ending with Uninitialize on
 * a new GameFlowScreen. Draw fills both canvases, then scales them onto the back buffer over a
 * tiled backdrop that appears once EndIntro sets _trailerWaitToFinish.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using SDL2;

public class MainGame2 : Game {
    #region Declarations

    // Used to determine what splash screen / trailer is shown on boot.
    private enum SplashStage {
        Sierra,
        JeffBranedexProductions,
        Presage,
        LodeRunner
    }

    /// <summary>
    /// Starts at Sierra, the enum's default value; UpdateIntro and OnLevelStateChanged change it,
    /// and DrawIntro picks the logo from it.
    /// </summary>
    private SplashStage _whichTrailer;

    /// <summary>
    /// Length in milliseconds of each timed logo stage, compared against _trailerDuration.
    /// </summary>
    private readonly float _trailerTotalDuration = 3000.0f;

    /// <summary>
    /// Design-size target that receives the intro logos and all drawable components; it is
    /// stretched into ScreenManager2.RenderArea at the end of Draw.
    /// </summary>
    private RenderTarget2D _canvasPrimary;
    /// <summary>
    /// Display-size target that receives the window tree; it is drawn at the origin, scaled by
    /// ScreenManager2.RenderScale.
    /// </summary>
    private RenderTarget2D _canvasSecondary;

    /// <summary>
    /// Tiled behind the canvases once the intro has ended.
    /// </summary>
    private Texture2D _backdropTile;
    private Texture2D _skipTxt;

    /// <summary>
    /// Runs from the start of the constructor until the end of LoadContent.
    /// </summary>
    private readonly Stopwatch _stopwatch;

    private readonly GraphicsDeviceManager _graphics;

    // Components
    private readonly WindowManager _windowManager;
    private readonly ContentLoader2 _contentLoader;
    private readonly AudioManager _audioManager;
    private readonly LevelScreen _levelScreen;
    private readonly LevelComponent _levelComponent;
    private readonly InputManager _inputManager;
    private readonly PhotonNetworkComponent _network;

    // Misc
    private DrawContext _spriteBatch;

    // Intro
    private Vector2 _vector = new Vector2(0.0f, 28f);
    /// <summary>
    /// _image1 serves Sierra and JeffBranedexProductions, _image2 Presage and _image3 LodeRunner;
    /// the last two load only when their stage begins, so they stay null if the intro ends earlier.
    /// </summary>
    private Texture2D _image1;
    private Texture2D _image2;
    private Texture2D _image3;
    /// <summary>
    /// Milliseconds elapsed in the current timed stage; reset to zero whenever a timed stage
    /// starts.
    /// </summary>
    private float _trailerDuration;
    /// <summary>
    /// Set by EndIntro and never cleared here; once true, UpdateIntro and DrawIntro return at once
    /// and DrawBackdrop starts drawing.
    /// </summary>
    private bool _trailerWaitToFinish;

    #endregion Declarations

    #region Constructors

    /// <summary>
    /// Settings load before anything else because Initialize and LoadContent read them.
    /// </summary>
    public MainGame2() {

        // Start the stop watch
        _stopwatch = Stopwatch.StartNew();

        // Load the user settings
        SettingsManager.Load();

        // Setting up graphics
        _graphics = new GraphicsDeviceManager(this);

        // The window is not resizable
        Window.AllowUserResizing = false;

        // Setting the title of the game window
        AssemblyTitleAttribute title = (AssemblyTitleAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyTitleAttribute), false);
        // The assembly must carry an AssemblyTitleAttribute, otherwise the cast yields null and
        // reading Title fails.
        SDL.SDL_SetWindowTitle(Window.Handle, title.Title);

        // This sets up our game icon
        SetIcon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets/Images/ICL6_EXE.bmp"));

        // Components this class calls directly are kept in fields; the others are only registered,
        // so the framework alone initializes, updates and draws them.
        _contentLoader = new ContentLoader2(this);
        Components.Add(_contentLoader);
        Components.Add(new FrameRateCounter(this));
        _audioManager = new AudioManager(this);
        Components.Add(_audioManager);
        Components.Add(new TileMapRenderer2(this));
        _inputManager = new InputManager(this);
        Components.Add(_inputManager);
        _windowManager = new WindowManager(this);
        Components.Add(_windowManager);
        _levelComponent = new LevelComponent(this);
        Components.Add(_levelComponent);
        _network = new PhotonNetworkComponent(this);
        Components.Add(_network);
        _levelScreen = new LevelScreen(this);
        Components.Add(_levelScreen);
        Components.Add(new LevelEditor(this));
    }

    /// <summary>
    /// Decodes the image into 32-bit pixel bytes, copies them to unmanaged memory and wraps that
    /// memory in an SDL surface that points at it. The masks take red from the lowest-order byte of
    /// each pixel and alpha from the highest, and the pitch is four bytes per pixel, so a
    /// 32-pixel-wide icon has 128-byte rows. The surface is freed before the pixel block it points
    /// into.
    /// </summary>
    void SetIcon(string path) {
        int width;
        int height;
        byte[] data;

        using (FileStream stream = File.OpenRead(path)) {
            Texture2D.TextureDataFromStreamEXT(stream, out width, out height, out data, -1, -1, false);

            IntPtr pixels = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, pixels, data.Length);

            IntPtr icon = SDL.SDL_CreateRGBSurfaceFrom(pixels, width, height, 32, width * 4, 0xFF, 0xFF00, 0xFF0000, 0xFF000000);
            SDL.SDL_SetWindowIcon(Window.Handle, icon);
            SDL.SDL_FreeSurface(icon);
            Marshal.FreeHGlobal(pixels);
        }
    }

    #endregion Constructors

    #region Initialization

    protected override void Initialize() {
        // Runs first so the device and the registered components are initialized; in the XNA model
        // it also calls LoadContent, so LoadContent runs before the canvases below exist.
        base.Initialize();

        // Apply the window settings to the screen manager
        ScreenManager2.Initialize(_graphics);
        ScreenManager2.ApplyWindowSize(SettingsManager.Settings.WindowSize);

        // Set the graphics profile for the device manager
        _graphics.GraphicsProfile = GraphicsProfile.HiDef;

        // Main canvas at the design size
        _canvasPrimary = new RenderTarget2D(
            GraphicsDevice,
            ScreenManager2.DesignSize.Width,
            ScreenManager2.DesignSize.Height);

        // Secondary canvas at the size of the display
        _canvasSecondary = new RenderTarget2D(
            GraphicsDevice,
            ScreenManager2.CurrentDisplayMode.Width,
            ScreenManager2.CurrentDisplayMode.Height);

        // Pushed after the canvases are created; the secondary canvas takes the display mode's
        // size either way.
        ScreenManager2.ScaleToWindow = SettingsManager.Settings.StretchFullScreen;
        ScreenManager2.FullScreen = SettingsManager.Settings.FullScreen;
    }

    protected override void LoadContent() {
        _spriteBatch = new DrawContext(GraphicsDevice);

        // The flag is cleared before extraction and persisted by SettingsManager.Save in
        // UnloadContent, so extraction runs at most once per saved settings file.
        if (SettingsManager.Settings.FirstRun) {
            SettingsManager.Settings.FirstRun = false;

            DetectSetLanguage();
        }

        _skipTxt = _contentLoader.Load<Texture2D>(130, null);
        _backdropTile = _contentLoader.Load<Texture2D>(810, null);
        _image1 = _contentLoader.Load<Texture2D>(1010, null);

        // Sound 6000 is what the Sierra stage in UpdateIntro waits on; that stage ends when the
        // sound stops playing.
        _audioManager.PlaySound(6000);
        _inputManager.IsCursorDrawn = false;
        // Set after DetectSetLanguage so missing language files are already on disk.
        Strings.SetLanguage(SettingsManager.Settings.Language);
        _stopwatch.Stop();
    }

    #endregion Initialization

    #region Unloading

    protected override void UnloadContent() {
        // CleanupIntro runs here as well as in EndIntro, so on a normal exit it runs twice.
        CleanupIntro();
        _network.Disconnect();

        // We need to release the graphic resources on the gpu
        _canvasPrimary.Dispose();
        _canvasSecondary.Dispose();

        // Saving last keeps settings changed at runtime, such as the full screen, sound, music and
        // balloon help toggles in Update.
        SettingsManager.Save();
    }

    #endregion Unloading

    #region Update Loop

    protected override void Update(GameTime gameTime) {

        // Pause whenever the window loses focus, unless a network game is running
        if (!_network.IsClientActive) {
            // While the window is inactive the method returns before UpdateIntro and base.Update,
            // so no component updates and SuppressDraw skips this frame's Draw; during a network
            // game the check is bypassed and play continues unfocused.
            if (!IsActive) {
                _audioManager.PauseMusic();
                _levelScreen.IsPaused = true;
                SuppressDraw();
                return;
            }

            // Reached on every focused frame, so music resumes as soon as focus returns.
            _audioManager.ResumeMusic();
        }

        // Toggles full screen (ALT + ENTER)
        if (_inputManager.IsAltEnterDown()) {
            ScreenManager2.FullScreen = !ScreenManager2.FullScreen;
            SettingsManager.Settings.FullScreen = ScreenManager2.FullScreen;
        }

        if (_inputManager.IsPlatformModifierDown()) {

            // Toggles sound effects (modifier + E)
            if (_inputManager.IsKeyDown(Keys.E) && !_inputManager.WasKeyDown(Keys.E)) {
                SettingsManager.Settings.PlaySfx = !SettingsManager.Settings.PlaySfx;

                // Turning effects off also stops sounds already playing; turning them on restarts
                // nothing.
                if (!SettingsManager.Settings.PlaySfx) {
                    _audioManager.StopAllSounds();
                }
            }

            // Toggles music (modifier + M)
            if (_inputManager.IsKeyDown(Keys.M) && !_inputManager.WasKeyDown(Keys.M)) {
                SettingsManager.Settings.PlayMusic = !SettingsManager.Settings.PlayMusic;

                if (SettingsManager.Settings.PlayMusic) {
                    _audioManager.ResumeMusic();
                } else {
                    _audioManager.PauseMusic();
                }
            }
        }

        // Takes a screenshot (F11)
        if (_inputManager.WasKeyJustPressed(Keys.F11)) {
            TakeScreenshot();
        }

        // Toggles the developer shortcuts (ALT + modifier + ~)
        if (_inputManager.IsAltDown() && _inputManager.IsPlatformModifierDown() && _inputManager.WasKeyJustPressed(Keys.OemTilde)) {
            // Gates the SHIFT + D toggle and the deliberate exception below.
            SettingsManager.IsAllowed = !SettingsManager.IsAllowed;
        }

        // SHIFT + D
        if (SettingsManager.IsAllowed && _inputManager.IsShiftDown() && _inputManager.WasKeyJustPressed(Keys.D)) {
            SettingsManager.IsHidden = !SettingsManager.IsHidden;
        }

        // Minimizes the window (modifier + F1)
        if (_inputManager.IsPlatformModifierDown() && _inputManager.WasKeyJustPressed(Keys.F1)) {
            SDL.SDL_MinimizeWindow(Window.Handle);
        }

        // Toggles editor balloon help (F1)
        if (_inputManager.WasKeyJustPressed(Keys.F1)) {
            SettingsManager.Settings.EnableBalloonHelp = !SettingsManager.Settings.EnableBalloonHelp;
        }

        // Invokes a deliberate exception (ALT + E)
        if (SettingsManager.IsAllowed && _inputManager.IsAltDown() && _inputManager.IsKeyDown(Keys.E)) {
            // No edge check here, so the exception fires on the first frame the keys are held
            // together.
            throw new ApplicationException();
        }

        UpdateIntro(gameTime);
        base.Update(gameTime);
    }

    /// <summary>
    /// The intro advances through a chain of stages. Sierra waits for sound 6000 to finish.
    /// JeffBranedexProductions has no case here and leaves only through OnLevelStateChanged.
    /// Presage and LodeRunner each last _trailerTotalDuration ms (3000).
    /// </summary>
    private void UpdateIntro(GameTime gameTime) {
        if (_trailerWaitToFinish) {
            return;
        }

        // Skip the intro
        if (_inputManager.IsSelectPressed()) {
            // Skipping from any stage stops the boot sound and ends the intro; EndIntro's flag
            // then makes later calls return at the top.
            _audioManager.StopSound(6000);
            EndIntro();
            return;
        }

        // ElapsedGameTime.Milliseconds is the whole-millisecond part of the frame time, so at 60
        // fps each frame adds 16 rather than 16.67, and a 3000 ms stage lasts 188 frames, about
        // 3.13 seconds.
        _trailerDuration += gameTime.ElapsedGameTime.Milliseconds;

        switch (_whichTrailer) {
            case SplashStage.Sierra:
                if (!_audioManager.IsPlaying(6000)) {
                    _whichTrailer = SplashStage.JeffBranedexProductions;
                    // The handler is attached before Restart so the level's first state change is
                    // caught; it stays attached until CleanupIntro.
                    _levelComponent.StateChanged += OnLevelStateChanged;
                    _levelComponent.Restart();
                }
                break;
            case SplashStage.Presage:
                if (_trailerDuration >= _trailerTotalDuration) {
                    // Load the last logo
                    _trailerDuration = 0.0f;
                    // The timer restarts on entering LodeRunner, giving that logo its own full
                    // 3000 ms.
                    _image3 = _contentLoader.Load<Texture2D>(1030, null);
                    _whichTrailer = SplashStage.LodeRunner;
                }
                break;
            case SplashStage.LodeRunner:
                if (_trailerDuration >= _trailerTotalDuration) {
                    _trailerDuration = 0.0f;
                    EndIntro();
                }
                break;
        }
    }

    /// <summary>
    /// A level change without a transition ends the intro; one with a transition loads the Presage
    /// logo, restarts the timer and starts the intro music. The handler stays attached through
    /// Presage and LodeRunner, so a later change can re-enter either branch.
    /// </summary>
    private void OnLevelStateChanged(object sender, EventArgs e) {
        _inputManager.IsCursorDrawn = false;

        if (!_levelComponent.IsTransitioning) {
            EndIntro();
            return;
        }

        // Load the Presage logo
        _image2 = _contentLoader.Load<Texture2D>(1020, null);

        // Set the next logo to be shown
        _whichTrailer = SplashStage.Presage;
        _trailerDuration = 0.0f;

        _audioManager.PlayMusic(AudioManager.AudioTracks.Intro, false);
    }

    private void EndIntro() {
        // Set first so UpdateIntro, DrawIntro and DrawBackdrop switch over from their next call.
        _trailerWaitToFinish = true;
        CleanupIntro();
        new GameFlowScreen(this).Uninitialize();
    }

    private void CleanupIntro() {
        // Clears the level used by the JeffBranedexProductions stage and detaches the handler, so
        // later level changes no longer drive the intro.
        _levelComponent.ClearLevel();
        _levelComponent.StateChanged -= OnLevelStateChanged;

        _contentLoader.Unload(_image1);
        _contentLoader.Unload(_image2);
        _contentLoader.Unload(_image3);

        _audioManager.PauseSound(6000);
    }

    #endregion Update Loop

    #region Draw Loop

    protected override void Draw(GameTime gameTime) {
        SamplerState samplerState;

        // Window tree at the size of the display
        GraphicsDevice.SetRenderTarget(_canvasSecondary);
        // Cleared to transparent so only window pixels cover what is composed beneath this canvas.
        GraphicsDevice.Clear(Color.Transparent);

        _spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.Default, RasterizerState.CullNone);
        _windowManager.DrawWindowTree(_spriteBatch);
        _spriteBatch.End();

        // Intro and game components at the design size
        GraphicsDevice.SetRenderTarget(_canvasPrimary);
        // Intro logos are drawn first, then base.Draw draws every drawable component over them at
        // design size.
        GraphicsDevice.Clear(Color.Transparent);

        DrawIntro();
        base.Draw(gameTime);

        // Compose both canvases onto the screen
        GraphicsDevice.SetRenderTarget(null);
        // Black shows wherever neither the backdrop nor a canvas covers the back buffer.
        GraphicsDevice.Clear(Color.Black);

        // Wrap addressing lets the backdrop's display-size source rectangle, larger than the tile
        // texture, repeat the tile across the screen.
        samplerState = SettingsManager.Settings.BilinearFiltering ? SamplerState.LinearWrap : SamplerState.PointWrap;
        _spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, samplerState, DepthStencilState.Default, RasterizerState.CullNone);
        // The backdrop is drawn first in its own batch, under the canvases. It shows only once the
        // intro has ended.
        DrawBackdrop(_spriteBatch);
        _spriteBatch.End();

        // Clamp addressing keeps scaled canvas edges from sampling the opposite side under
        // bilinear filtering.
        samplerState = SettingsManager.Settings.BilinearFiltering ? SamplerState.LinearClamp : SamplerState.PointClamp;
        _spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, samplerState, DepthStencilState.Default, RasterizerState.CullNone);
        GraphicsDevice.SamplerStates[0] = samplerState;

        // Layering follows draw order: letterbox, game canvas in RenderArea, windows rendered with
        // the game canvas, window-tree canvas, balloon, debug overlay, and the cursor last so it
        // is on top.
        _windowManager.DrawLetterbox(_spriteBatch);
        _spriteBatch.Draw(_canvasPrimary, ScreenManager2.RenderArea, Color.White);
        _windowManager.RenderWindows(_spriteBatch, _canvasPrimary);

        // The source rectangle spans the whole display-size canvas, scaled by RenderScale from the
        // top-left corner.
        _spriteBatch.Draw(_canvasSecondary, Vector2.Zero, new Rectangle(0, 0, ScreenManager2.CurrentDisplayMode.Width, ScreenManager2.CurrentDisplayMode.Height), Color.White, 0.0f, Vector2.Zero, ScreenManager2.RenderScale, SpriteEffects.None, 0.0f);

        _windowManager.DrawBalloon(_spriteBatch);
        _windowManager.DrawDebugOverlay(_spriteBatch);
        _inputManager.DrawCursor(_spriteBatch);
        _spriteBatch.End();
    }

    private void DrawIntro() {
        if (_trailerWaitToFinish) {
            return;
        }

        _spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);

        switch (_whichTrailer) {
            case SplashStage.Sierra:
            case SplashStage.JeffBranedexProductions:
                // The first logo uses its top-left 640 by 400 region, placed 40 pixels down; the
                // later logos are drawn whole at _vector, 28 pixels down.
                _spriteBatch.Draw(_image1, new Vector2(0.0f, 40f), new Rectangle(0, 0, 640, 400), Color.White);
                break;
            case SplashStage.Presage:
                _spriteBatch.Draw(_image2, _vector, Color.White);
                break;
            case SplashStage.LodeRunner:
                _spriteBatch.Draw(_image3, _vector, Color.White);
                break;
        }

        _spriteBatch.End();
    }

    private void DrawBackdrop(DrawContext spriteBatch) {
        if (!_trailerWaitToFinish) {
            return;
        }

        // The integer divisions count how many scaled tiles fit left of RenderArea, and x backs
        // off that many plus one so a tile edge lands on RenderArea.X. Example: RenderArea.X 160,
        // tile width 32, scale 2 gives 160/32 = 5, 5/2 = 2.5, so columns is 2 and x = 160 - 64 -
        // 128 = -32; tiles then start at -32, 32, 96 and 160.
        int columns = (int)(ScreenManager2.RenderArea.X / _backdropTile.Width / ScreenManager2.RenderScale.X);
        int x = (int)(ScreenManager2.RenderArea.X - _backdropTile.Width * ScreenManager2.RenderScale.X - columns * _backdropTile.Width * ScreenManager2.RenderScale.X);
        // Rows work the same way, but the anchor is 24 scaled pixels above RenderArea.Y instead of
        // a full tile: RenderArea.Y 60, tile height 32, scale 2 gives rows 0 and y = 60 - 48 = 12.
        int rows = (int)(ScreenManager2.RenderArea.Y / _backdropTile.Height / ScreenManager2.RenderScale.Y);
        int y = (int)(ScreenManager2.RenderArea.Y - 24f * ScreenManager2.RenderScale.Y - rows * _backdropTile.Height * ScreenManager2.RenderScale.Y);

        // With wrap sampling the tile repeats over the display-size source area, scaled by
        // RenderScale, starting at (x, y).
        spriteBatch.Draw(_backdropTile, new Vector2(x, y), new Rectangle(0, 0, ScreenManager2.CurrentDisplayMode.Width, ScreenManager2.CurrentDisplayMode.Height), Color.White, 0.0f, Vector2.Zero, ScreenManager2.RenderScale, SpriteEffects.None, 0.0f);
    }

    /// <summary>
    /// Reads an index asset of id=path lines, keeps the ids whose target file is missing under
    /// SettingsManager.DataPath, and writes those files out of archive 13. The index must hold at
    /// least one line, since the do-while reads before it checks EndOfStream; each line needs an
    /// '=' with an integer before it, and each missing id may appear once, or Split, int.Parse or
    /// Dictionary.Add throws.
    /// </summary>
    void DetectSetLanguage() {

        // Create a list for where the value of (int key, string value) - Value
        Dictionary<int, string> languages = new Dictionary<int, string>();

        // Create a filestream to read values - Value
        using (StreamReader sr = new StreamReader(_contentLoader.OpenAsset(1, "Content/MonoGame.pipeline"))) {
            do {
                // Read the value and split at the character '=' - Value
                string[] result = sr.ReadLine().Split(new char[] { '=' });

                // Normalise the directory separator of the file path - Value
                string resultFilePath = result[1].Replace(Convert.ToChar(34), Path.DirectorySeparatorChar);

                // The file lives in the data folder
                resultFilePath = Path.Combine(SettingsManager.DataPath, resultFilePath);

                // Only files that are missing get extracted
                if (!File.Exists(resultFilePath)) {
                    languages.Add(int.Parse(result[0]), resultFilePath);
                }
            } while (!sr.EndOfStream);
        }

        if (languages.Count > 0) {

            // The archive is opened only when something is missing. For each wanted id, the
            // reference's Version is the byte offset to seek to and Size the number of bytes read
            // from there, so entries can be written in any order.
            using (BinaryReader br = new BinaryReader(File.OpenRead(ContentLoader2.GetArchivePath(13)))) {

                foreach (AssetReference idtoFile in _contentLoader.GetAssetReferences(13)) {

                    // Error check to verify key exists before continuing - Value
                    if (languages.ContainsKey((int)idtoFile.Id)) {

                        // Create the directory of the file to be written
                        Directory.CreateDirectory(Path.GetDirectoryName(languages[(int)idtoFile.Id]));

                        // Move to the content of the file within the archive
                        br.BaseStream.Seek(idtoFile.Version, SeekOrigin.Begin);

                        // Write the actual content file
                        File.WriteAllBytes(languages[(int)idtoFile.Id], br.ReadBytes(idtoFile.Size));
                    }
                }
            }
        }
    }

    private void TakeScreenshot() {
        // The captured size is the render area in a window and the whole display in full screen;
        // the pixel array holds one int per pixel of that size.
        LodeRunner.Size size = new LodeRunner.Size(ScreenManager2.RenderArea.Width, ScreenManager2.RenderArea.Height);

        if (ScreenManager2.FullScreen) {
            size = new LodeRunner.Size(ScreenManager2.CurrentDisplayMode.Width, ScreenManager2.CurrentDisplayMode.Height);
        }

        // DataPath is joined by plain concatenation, so it must end with a separator.
        string directory = SettingsManager.DataPath + "Screenshots/";

        if (!Directory.Exists(directory)) {
            Directory.CreateDirectory(directory);
        }

        // Find the first free file name
        int index = 0;
        // Picks the lowest unused number: with Screenshot0.png and Screenshot1.png present, index
        // stops at 2.
        while (File.Exists(string.Format("{0}Screenshot{1}.png", directory, (object)index))) {
            index++;
        }

        string path = string.Format("{0}Screenshot{1}.png", directory, (object)index);

        int[] pixels = new int[size.Width * size.Height];
        GraphicsDevice.GetBackBufferData<int>(pixels);

        // A texture in the back buffer's format takes the pixels so SaveAsPng can encode them; the
        // texture and file stream are disposed on exit.
        using (Texture2D result = new Texture2D(GraphicsDevice, size.Width, size.Height, false, GraphicsDevice.PresentationParameters.BackBufferFormat)) {
            result.SetData<int>(pixels);

            using (FileStream stream = new FileStream(path, FileMode.Create)) {
                result.SaveAsPng(stream, size.Width, size.Height);
            }
        }
    }

    /// <summary>
    /// Encodes the design-size game canvas as PNG into the caller's stream and rewinds it so the
    /// caller reads from the start. Any exception yields false, and then the position is left
    /// wherever writing stopped.
    /// </summary>
    public bool TrySaveScreenshot(MemoryStream buf) {
        try {
            _canvasPrimary.SaveAsPng(buf, ScreenManager2.DesignSize.Width, ScreenManager2.DesignSize.Height);
            buf.Position = 0;
            return true;
        } catch {
            return false;
        }
    }

    #endregion Draw Loop
}
