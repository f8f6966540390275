using System;
using System.Globalization;
using System.IO;
using System.Linq;
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

/// <summary>
/// The program's options (layout 920), opened from the title screen and from the game: four pages
/// of general, video, audio and control settings behind tabs. The sliders and toggles change
/// SettingsStore.CurrentSettings at once; OK saves them and Cancel reloads the saved ones.
/// A tab is named "tab" plus its page's name, and the page's sheet "page" plus that name.
/// </summary>
internal class OptionsScreen3 : ScreenBase
{
    private const string GeneralPage = "4902";
    private const string VideoPage = "4904";
    private const string AudioPage = "4900";
    private const string ControlsPage = "4905";

    private PhotonClientComponent photon;
    private BackgroundSprite generalPage;
    private BackgroundSprite videoPage;
    private BackgroundSprite audioPage;
    private BackgroundSprite controlsPage;
    private bool generalPageReady;
    private bool videoPageReady;
    private bool audioPageReady;
    private bool controlsPageReady;
    private Color speedTextColor;
    private WindowManager.WindowMode defaultMode;
    private SeekBarScreen speedSlider;
    private SeekBarScreen windowSizeSlider;
    private Action<int, TextLabel> keyAssigned;
    private TextLabel capturingLabel;
    private float blinkTimer;
    private float captureTimer;
    private bool captureKeyboard;
    private bool savedMouseState;
    private ThemeRenderer tileRenderer;
    private Level previewMap;
    private SpriteAnimation firstPreviewSprite;
    private SpriteAnimation secondPreviewSprite;
    private SpriteAnimation thirdPreviewSprite;
    private readonly char unmappedGlyph = '\uF311';
    private readonly int blinkInterval = 50;
    private int lastGamePadCount = -1;

    /// <summary>
    /// Raised on OK, after the language and screen mode are applied and before the settings are
    /// saved.
    /// </summary>
    public event EventHandler<EventArgs> ScreenChanged;

    public OptionsScreen3(Game game)
        : base(game)
    {
    }

    protected override void LoadContent()
    {
        this.photon = (PhotonClientComponent)this.GameInstance.Services.GetService(typeof(PhotonClientComponent));
        this.LoadLayout(920);
        // The layout's window mode is the one used when the screen is not opened as modal.
        this.defaultMode = this.Mode;
        this.GetControl<ImageWidget>("ok").Activated2 += this.OnAccept;
        this.GetControl<ImageWidget>("cancel").Activated2 += this.OnCancel;
        this.GetControl<ImageWidget>("reset_defaults").Activated2 += this.OnResetDefaults;
        foreach (string page in new[] { GeneralPage, VideoPage, AudioPage, ControlsPage })
            this.GetControl<ImageWidget>("tab" + page).Activated2 += this.OnTabClicked;
        this.generalPage = this.GetControl<BackgroundSprite>("page" + GeneralPage);
        this.videoPage = this.GetControl<BackgroundSprite>("page" + VideoPage);
        this.audioPage = this.GetControl<BackgroundSprite>("page" + AudioPage);
        this.controlsPage = this.GetControl<BackgroundSprite>("page" + ControlsPage);
        this.Closing += this.OnHidden;
        // The level the previews show.
        using (Stream input = this.loader.OpenRawStream(920, "LODERUNN"))
        {
            byte[] buffer = new byte[input.Length];
            input.Read(buffer, 0, buffer.Length);
            this.previewMap = Level.FromBytes(buffer);
        }
        this.tileRenderer = (ThemeRenderer)this.GameInstance.Services.GetService(typeof(ThemeRenderer));
    }

    /// <summary>
    /// Opens the screen from the title screen: not modal, with the intro music.
    /// </summary>
    public override void Activate() => this.Activate(false);

    /// <summary>
    /// Opens the screen on its general page; in the game it opens modal and the music is left as
    /// it is.
    /// </summary>
    public void Activate(bool modal)
    {
        this.Initialize();
        this.Mode = modal ? WindowManager.WindowMode.Modal : this.defaultMode;
        // The pointer state is kept while the screen is open, for OnHidden to restore.
        if (!this.IsActive)
            this.savedMouseState = this.input.UseGamePadCursor;
        base.Activate();
        this.ShowPage(GeneralPage);
        if (!modal)
            this.audio.PlayMusic(AudioManager.AudioTracks.Intro, true);
    }

    public override void Update(GameTime gameTime)
    {
        base.Update(gameTime);
        int padCount = this.input.CountConnectedGamePads();
        // Controls-page widgets refresh only when the pad count changes. The starting value of -1
        // forces a refresh on the first frame.
        if (padCount != this.lastGamePadCount)
        {
            this.lastGamePadCount = padCount;
            this.controlsPage.GetControl<ImageWidget>("4908").IsVisible = this.lastGamePadCount != 0;
            this.controlsPage.GetControl<ImageBox>("4906").IsActive = this.lastGamePadCount == 0;
        }
        this.blinkTimer += gameTime.ElapsedGameTime.Milliseconds;
        this.captureTimer += gameTime.ElapsedGameTime.Milliseconds;
        // Escape first ends an active capture. It cancels the whole window only when nothing is being
        // captured.
        if (this.input.WasKeyPressed(Keys.Escape))
        {
            if (this.capturingLabel != null)
                this.EndCapture();
            else
                this.OnCancel(null, EventArgs.Empty);
        }
        if (this.capturingLabel != null)
        {
            // Toggles the label between highlight and transparent every blinkInterval milliseconds
            // while capturing.
            if (this.blinkTimer > this.blinkInterval)
            {
                this.blinkTimer = 0.0f;
                this.capturingLabel.Color = this.capturingLabel.Color == GridHelpers.HighlightColor ? Color.Transparent : GridHelpers.HighlightColor;
            }
            // A click outside the capturing label ends the capture without changing the binding.
            if (!this.capturingLabel.Bounds.Contains(this.input.PointerPosition) && this.input.WasLeftClicked())
            {
                this.EndCapture();
            }
            else if (this.captureKeyboard)
            {
                // Backspace unbinds the action by storing code 0 with the unmapped glyph.
                if (this.input.WasKeyPressed(Keys.Back))
                {
                    this.AssignBinding(0, this.unmappedGlyph, true);
                }
                else
                {
                    // AssignBinding ends the capture after the first accepted key, so later keys
                    // of the same frame are not assigned.
                    foreach (Keys key in this.input.CurrentKeyboard.GetPressedKeys())
                    {
                        char glyph = this.GetKeyGlyph(key);
                        if (this.capturingLabel != null && key != Keys.Back && glyph != this.unmappedGlyph)
                            this.AssignBinding((int)key, glyph, true);
                    }
                }
            }
            else if (this.input.WasButtonPressed(Buttons.Back))
            {
                this.AssignBinding(0, this.unmappedGlyph, false);
            }
            else
            {
                // Only the first button with a glyph is taken.
                foreach (Buttons button in this.input.PressedButtons(GamePad.GetState(PlayerIndex.One)))
                {
                    char glyph = this.GetButtonGlyph(button);
                    if (glyph != this.unmappedGlyph)
                    {
                        this.AssignBinding((int)button, glyph, false);
                        break;
                    }
                }
            }
        }
        // Speed hotkeys adjust the slider only while the general page is showing.
        if (!this.generalPage.IsActive)
            return;
        if (this.input.WasKeyPressed(SettingsStore.CurrentSettings.IncreaseSpeed))
            this.speedSlider.Value += this.speedSlider.Step;
        else if (this.input.WasKeyPressed(SettingsStore.CurrentSettings.DecreaseSpeed))
            this.speedSlider.Value -= this.speedSlider.Step;
    }

    public override void Draw(TextSpriteBatch spriteBatch)
    {
        base.Draw(spriteBatch);
        if (this.videoPage.IsActive)
            this.DrawVideoPreviews(spriteBatch);
        else if (this.generalPage.IsActive)
            this.DrawGeneralPreviews(spriteBatch);
    }

    /// <summary>
    /// The video page shows the rendered screen twice: with point sampling in the first frame and
    /// with linear sampling in the second. Each sampler state is set before its draw.
    /// </summary>
    public override void DrawToTarget(TextSpriteBatch spriteBatch, RenderTarget2D target)
    {
        if (!this.videoPage.IsActive)
            return;
        this.GameInstance.GraphicsDevice.SamplerStates[0] = SamplerState.PointWrap;
        this.DrawScaled(spriteBatch, target, this.videoPage.GetControl<ImageWidget>("og_font_png"));
        this.GameInstance.GraphicsDevice.SamplerStates[0] = SamplerState.LinearWrap;
        this.DrawScaled(spriteBatch, target, this.videoPage.GetControl<ImageWidget>("new_font_png"));
    }

    /// <summary>
    /// Draws the frame's inner area (inset 3 pixels a side) of the target at its place on the
    /// window: the render offset added and the render scale applied; in windowed mode 2 pixels
    /// further right.
    /// </summary>
    private void DrawScaled(TextSpriteBatch spriteBatch, RenderTarget2D target, ImageWidget frame)
    {
        Rectangle source = new Rectangle(frame.X + 3, frame.Y + 3, frame.Width - 6, frame.Height - 6);
        Rectangle scaled = new Rectangle((int)((source.X + DisplayManager.Offset.X) * DisplayManager.Scale.X), (int)((source.Y + DisplayManager.Offset.Y) * DisplayManager.Scale.Y), (int)(source.Width * DisplayManager.Scale.X), (int)(source.Height * DisplayManager.Scale.Y));
        if (!DisplayManager.NeedsRefresh)
            scaled.X += 2;
        spriteBatch.Draw(target, scaled, source, Color.White);
    }

    /// <summary>
    /// The inner frame starts 3 pixels in. Preview cells are 22 pixels, shown 5 by 5 from map cell
    /// (cell.X+1, cell.Y+1), and tiles are clipped to the inner frame.
    /// </summary>
    private void DrawLevelPreview(TextSpriteBatch spriteBatch, ImageWidget frame, Vector2 offset, Point cell)
    {
        Vector2 origin = new Vector2(frame.X + 3, frame.Y + 3);
        Rectangle clip = new Rectangle((int)origin.X, (int)origin.Y, frame.Width - 6, frame.Height - 6);
        this.tileRenderer.DrawTile(spriteBatch, 0, origin, new Rectangle(0, 0, clip.Width, clip.Height));
        for (int column = 0; column < 5; ++column)
        {
            for (int row = 0; row < 5; ++row)
            {
                int x = column + 1 + cell.X, y = row + 1 + cell.Y;
                foreach (TileTypes tile in this.previewMap[x, y])
                {
                    Vector2 position = new Vector2(origin.X + offset.X + column * GridHelpers.TileSize, origin.Y + offset.Y + row * GridHelpers.TileSize);
                    Rectangle source = GridHelpers.ClipRectangle(ref position, TileRules.GetRenderer(tile).GetBounds(this.previewMap.GetTile(10, x, y), false), clip);
                    spriteBatch.Draw(this.tileRenderer.spriteTexture, position, source, Color.White);
                }
            }
        }
    }

    private void DrawGeneralPreviews(TextSpriteBatch spriteBatch)
    {
        Vector2 offset = new Vector2(-15f, -12f);
        this.DrawLevelPreview(spriteBatch, this.generalPage.GetControl<ImageWidget>("zp1_gos_png"), offset, new Point(0, 0));
        // The second preview shows the five map columns to the right of the first.
        this.DrawLevelPreview(spriteBatch, this.generalPage.GetControl<ImageWidget>("zp2_gos_png"), offset, new Point(5, 0));
    }

    private void DrawVideoPreviews(TextSpriteBatch spriteBatch)
    {
        Vector2 offset = new Vector2(-20f, -12f);
        this.DrawPreviewSprites(spriteBatch, this.videoPage.GetControl<ImageWidget>("og_bilinear"), offset);
        this.DrawPreviewSprites(spriteBatch, this.videoPage.GetControl<ImageWidget>("new_3ep"), offset);
    }

    /// <summary>
    /// Draws a level preview from map row 5 on, then three sprites one cell in. The third sprite
    /// sits three cells across plus 5 pixels and is flipped horizontally.
    /// </summary>
    private void DrawPreviewSprites(TextSpriteBatch spriteBatch, ImageWidget frame, Vector2 offset)
    {
        this.DrawLevelPreview(spriteBatch, frame, offset, new Point(0, 5));
        Vector2 origin = new Vector2(frame.X + 3, frame.Y + 3);
        this.secondPreviewSprite.Offset = new Vector2(origin.X + GridHelpers.TileSize + offset.X, origin.Y + GridHelpers.TileSize - offset.Y);
        this.secondPreviewSprite.StartFrame = 3;
        this.secondPreviewSprite.Draw(spriteBatch, new Rectangle());
        this.firstPreviewSprite.Offset = new Vector2(origin.X + GridHelpers.TileSize + offset.X, origin.Y + GridHelpers.TileSize - offset.Y - this.firstPreviewSprite.OriginPosition.Y + 1f);
        this.firstPreviewSprite.StartFrame = 3;
        this.firstPreviewSprite.Draw(spriteBatch, new Rectangle());
        this.thirdPreviewSprite.Offset = new Vector2(origin.X + 66f + offset.X + 5f, origin.Y + GridHelpers.TileSize - offset.Y - this.thirdPreviewSprite.OriginPosition.Y + 1f);
        this.thirdPreviewSprite.StartFrame = 5;
        this.thirdPreviewSprite.Effects = SpriteEffects.FlipHorizontally;
        this.thirdPreviewSprite.Draw(spriteBatch, new Rectangle());
    }

    /// <summary>
    /// The language is applied before the screen mode, and listeners are told about the change
    /// before the settings are written.
    /// </summary>
    private void OnAccept(object sender, EventArgs e)
    {
        this.audio.PlaySound(7001);
        this.ApplyLanguage();
        this.ApplyScreenMode();
        this.ScreenChanged?.Invoke(null, EventArgs.Empty);
        SettingsStore.Save();
        this.manager.Remove(this);
    }

    /// <summary>
    /// Reloads the saved settings to drop the edits. Volumes are reapplied because the sliders
    /// changed them live.
    /// </summary>
    private void OnCancel(object sender, EventArgs e)
    {
        SettingsStore.Load();
        this.audio.ApplyVolumeSettings();
        this.audio.PlaySound(7002);
        this.manager.Remove(this);
    }

    private void OnResetDefaults(object sender, EventArgs e)
    {
        this.audio.PlaySound(7000);
        this.manager.helpOverlay.Open(Strings.Get(9208), PromptScreen.PromptChoice.YesCancel);
        this.manager.helpOverlay.SetThresholds(9209, 0, 92010);
        this.manager.helpOverlay.SetCallbacks(this.ResetToDefaults, null, null);
    }

    /// <summary>
    /// Restores the pointer state saved when the screen opened, ends any capture and drops the
    /// pending binding callback.
    /// </summary>
    private void OnHidden(object sender, EventArgs e)
    {
        this.input.UseGamePadCursor = this.savedMouseState;
        this.EndCapture();
        this.keyAssigned = null;
    }

    /// <summary>
    /// Hides every page, refreshes the requested page from the settings, then shows it and marks
    /// its tab.
    /// </summary>
    private void ShowPage(string page)
    {
        this.EndCapture();
        foreach (BackgroundSprite sheet in this.Children.OfType<BackgroundSprite>())
            sheet.IsActive = sheet.IsVisible = false;
        if (page == AudioPage)
            this.InitializeAudioPage();
        else if (page == ControlsPage)
            this.InitializeControlsPage();
        else if (page == VideoPage)
            this.InitializeVideoPage();
        else if (page == GeneralPage)
            this.InitializeGeneralPage();
        this.ResetSelection();
        BackgroundSprite current = this.GetControl<BackgroundSprite>("page" + page);
        current.IsActive = current.IsVisible = true;
        this.GetControl<ImageWidget>("tab" + page).IsFocused = true;
    }

    private void OnTabClicked(object sender, EventArgs e)
    {
        ImageWidget tab = sender as ImageWidget;
        // The tab of the page showing is marked, and clicking it again does nothing.
        if (tab.IsFocused)
            return;
        this.audio.PlaySound(7003);
        this.ShowPage(tab.Name.Remove(0, 3));
    }

    /// <summary>
    /// The ready flags attach the handlers and list items once; the values are read from the
    /// settings on every visit.
    /// </summary>
    private void InitializeGeneralPage()
    {
        DropDown languageList = this.generalPage.GetControl<DropDown>("language_list");
        if (!this.generalPageReady)
        {
            foreach (string language in Strings.Languages())
                languageList.AddItem(new CultureInfo(language).NativeName, language);
        }
        foreach (DropDown.ListItem item in languageList.Items)
        {
            if (string.Equals((string)item.Tag, SettingsStore.CurrentSettings.Language, StringComparison.OrdinalIgnoreCase))
            {
                languageList.SelectedItem = item;
                break;
            }
        }
        // The two graphics buttons are a pair standing for one setting.
        this.SetUpToggle(this.generalPage, "bio_graphic_color", !SettingsStore.CurrentSettings.UseTlrBlasting, this.generalPageReady, (s, e) => this.ToggleOption(s, ref SettingsStore.CurrentSettings.UseTlrBlasting));
        this.SetUpToggle(this.generalPage, "bio_teleport_gfx", SettingsStore.CurrentSettings.UseTlrBlasting, this.generalPageReady, (s, e) => this.ToggleOption(s, ref SettingsStore.CurrentSettings.UseTlrBlasting));
        this.SetUpToggle(this.generalPage, "new_balloons_png", SettingsStore.CurrentSettings.EnableBalloonHelp, this.generalPageReady, (s, e) => this.ToggleOption(s, ref SettingsStore.CurrentSettings.EnableBalloonHelp));
        this.speedSlider = this.generalPage.GetControl<SeekBarScreen>("game_speed_slider");
        // GameSpeed is a decimal fraction. A speed of 1.25 puts the slider at 125.
        this.speedSlider.Value = (int)(SettingsStore.CurrentSettings.GameSpeed * 100.0M);
        TextLabel label = this.generalPage.GetControl<TextLabel>("custom_speed_text");
        if (!this.generalPageReady)
        {
            this.speedTextColor = label.Color;
            this.speedSlider.Committed += this.OnGameSpeedChanged;
            this.speedSlider.PositionChanged += this.OnGameSpeedChanged;
        }
        // While an online game runs, only a player with the room's flag may change the speed.
        bool locked = false;
        locked = this.photon.IsRunning && !this.photon.Properties.IsLocalMaster;
        this.speedSlider.IsVisible = !locked;
        label.Color = locked ? new Color(123, 107, 83) : this.speedTextColor;
        this.SetUpKeyLabel("speed_getKey", SettingsStore.CurrentSettings.IncreaseSpeed, (code, l) => SettingsStore.CurrentSettings.IncreaseSpeed = (Keys)code);
        this.SetUpKeyLabel("speed_2_bkd", SettingsStore.CurrentSettings.DecreaseSpeed, (code, l) => SettingsStore.CurrentSettings.DecreaseSpeed = (Keys)code);
        this.generalPageReady = true;
    }

    private void SetUpKeyLabel(string name, Keys key, Action<int, TextLabel> assign)
    {
        TextLabel label = this.generalPage.GetControl<TextLabel>(name);
        if (!this.generalPageReady)
        {
            label.Clicked += (sender, e) =>
            {
                this.BeginCapture(sender, e);
                this.captureKeyboard = true;
                this.keyAssigned = assign;
            };
        }
        label.Text = this.GetKeyGlyph(key).ToString();
    }

    /// <summary>
    /// Looks a toggle up on a page, attaches its handler on the first visit and shows the value.
    /// </summary>
    private ImageWidget SetUpToggle(BackgroundSprite page, string name, bool value, bool ready, EventHandler<EventArgs> handler)
    {
        ImageWidget button = page.GetControl<ImageWidget>(name);
        if (!ready)
            button.Activated2 += handler;
        button.IsFocused = value;
        return button;
    }

    private void ApplyLanguage()
    {
        SettingsStore.CurrentSettings.Language = (string)this.generalPage.GetControl<DropDown>("language_list").SelectedItem.Tag;
        Strings.SetLanguage(SettingsStore.CurrentSettings.Language);
        this.manager.LocalizeAllItems();
    }

    /// <summary>
    /// Slider positions are hundredths, and the stored speed is rounded to the nearest 0.05.
    /// Position 37 gives 0.37, then 0.37/0.05 = 7.4, rounded to 7, stored as 0.35. The label still
    /// shows the raw 37.
    /// </summary>
    private void OnGameSpeedChanged(object sender, EventArgs e)
    {
        SeekBarScreen slider = sender as SeekBarScreen;
        SettingsStore.CurrentSettings.GameSpeed = (decimal)(Math.Round(slider.Value / 100.0 / 0.05) * 0.05);
        this.generalPage.GetControl<TextLabel>("speed_2_text").Text = slider.Value.ToString();
    }

    private void InitializeVideoPage()
    {
        this.windowSizeSlider = this.videoPage.GetControl<SeekBarScreen>("window_size_slider");
        ImageWidget button = this.SetUpToggle(this.videoPage, "og_fullscreen", DisplayManager.NeedsRefresh, this.videoPageReady, this.OnFullScreenChanged);
        this.windowSizeSlider.IsVisible = !DisplayManager.NeedsRefresh;
        this.videoPage.GetControl<TextLabel>("window_size_text").Color = !this.windowSizeSlider.IsVisible ? new Color(123, 107, 83) : GridHelpers.HighlightColor;
        this.SetUpToggle(this.videoPage, "og_stretch", SettingsStore.CurrentSettings.StretchFullScreen, this.videoPageReady, (s, e) =>
        {
            this.ToggleOption(s, ref SettingsStore.CurrentSettings.StretchFullScreen);
            DisplayManager.UseLetterbox = SettingsStore.CurrentSettings.StretchFullScreen;
        });
        // The two sampling buttons are a pair standing for one setting.
        this.SetUpToggle(this.videoPage, "og_bilinear", !SettingsStore.CurrentSettings.BilinearFiltering, this.videoPageReady, (s, e) => this.ToggleOption(s, ref SettingsStore.CurrentSettings.BilinearFiltering));
        this.SetUpToggle(this.videoPage, "new_3ep", SettingsStore.CurrentSettings.BilinearFiltering, this.videoPageReady, (s, e) => this.ToggleOption(s, ref SettingsStore.CurrentSettings.BilinearFiltering));
        // A saved window size that is not in the list puts the slider on the first size.
        int sizeIndex = DisplayManager.SortedSizes.IndexOf(SettingsStore.CurrentSettings.WindowSize);
        this.windowSizeSlider.Value = sizeIndex != -1 ? sizeIndex : 0;
        if (!this.videoPageReady)
        {
            this.windowSizeSlider.PositionChanged += this.OnWindowSizeChanged;
            this.windowSizeSlider.Committed += this.OnWindowSizeChanged;
            DisplayManager.LayoutChanged += this.OnWindowModeChanged;
        }
        this.windowSizeSlider.Maximum = DisplayManager.SortedSizes.Count - 1;
        DisplayManager.AddSupportedSize(SettingsStore.CurrentSettings.WindowSize);
        SpriteOptions options = new SpriteOptions { ThemeOffset = 200 };
        this.firstPreviewSprite = this.loader.Load<SpriteAnimation>(4002, options).Clone();
        this.secondPreviewSprite = this.loader.Load<SpriteAnimation>(6002, options).Clone();
        this.thirdPreviewSprite = this.loader.Load<SpriteAnimation>(5000, options).Clone();
        this.videoPageReady = true;
    }

    private void OnFullScreenChanged(object sender, EventArgs e)
    {
        this.ToggleOption(sender, ref SettingsStore.CurrentSettings.FullScreen);
        this.windowSizeSlider.IsVisible = !SettingsStore.CurrentSettings.FullScreen;
        this.videoPage.GetControl<TextLabel>("window_size_text").Color = !this.windowSizeSlider.IsVisible ? new Color(123, 107, 83) : GridHelpers.HighlightColor;
    }

    /// <summary>
    /// Keeps the check box and the size slider in step when the screen mode changes elsewhere.
    /// </summary>
    private void OnWindowModeChanged(object sender, EventArgs e)
    {
        this.videoPage.GetControl<ImageWidget>("og_fullscreen").IsFocused = DisplayManager.NeedsRefresh;
        this.windowSizeSlider.IsVisible = !DisplayManager.NeedsRefresh;
        this.videoPage.GetControl<TextLabel>("og_aspect_text_png").Color = !this.windowSizeSlider.IsVisible ? new Color(123, 107, 83) : GridHelpers.HighlightColor;
    }

    private void ApplyScreenMode()
    {
        if (!SettingsStore.CurrentSettings.FullScreen)
            DisplayManager.ApplyWindowSize(SettingsStore.CurrentSettings.WindowSize);
        if (SettingsStore.CurrentSettings.FullScreen != DisplayManager.NeedsRefresh)
            DisplayManager.NeedsRefresh = !DisplayManager.NeedsRefresh;
    }

    /// <summary>
    /// Sizes that are not a whole multiple of the design width get a " *" suffix and a balloon
    /// text on the label.
    /// </summary>
    private void OnWindowSizeChanged(object sender, EventArgs e)
    {
        LodeRunner.Size size = DisplayManager.SortedSizes[(sender as SeekBarScreen).Value];
        SettingsStore.CurrentSettings.WindowSize = size;
        bool fits = DisplayManager.IsIntegerScale(size);
        TextLabel label = this.videoPage.GetControl<TextLabel>("og_aspect_text_png");
        label.RowCount = fits ? 0 : 92078;
        label.Text = string.Format("{0}x{1}{2}", size.Width, size.Height, fits ? "" : " *");
    }

    private void InitializeAudioPage()
    {
        SeekBarScreen slider = this.audioPage.GetControl<SeekBarScreen>("music_slider");
        if (!this.audioPageReady)
        {
            slider.PositionChanged += this.OnMusicVolumeChanged;
            slider.Committed += this.OnMusicVolumeChanged;
        }
        slider.Value = (int)(SettingsStore.CurrentSettings.MusicVolume * 100f);
        slider = this.audioPage.GetControl<SeekBarScreen>("new_sfx_slider_png");
        if (!this.audioPageReady)
        {
            slider.Committed += this.OnSfxVolumeChanged;
            slider.PositionChanged += this.OnSfxVolumeChanged;
            slider.Interactive = false;
        }
        slider.Value = (int)(SettingsStore.CurrentSettings.SfxVolume * 100f);
        this.SetUpToggle(this.audioPage, "en_music", SettingsStore.CurrentSettings.PlayMusic, this.audioPageReady, this.OnMusicToggled);
        this.SetUpToggle(this.audioPage, "en_sfx", SettingsStore.CurrentSettings.PlaySfx, this.audioPageReady, (s, e) => this.ToggleOption(s, ref SettingsStore.CurrentSettings.PlaySfx));
        // The MIDI option is greyed out unless there is music, and its handler is attached only
        // then.
        this.audioPage.GetControl<ImageBox>("sync_en_midi").IsActive = !this.audio.HasMusic;
        if (this.audio.HasMusic)
            this.SetUpToggle(this.audioPage, "en_midi", SettingsStore.CurrentSettings.PlayMidi, this.audioPageReady, this.OnMidiToggled);
        this.audioPageReady = true;
    }

    /// <summary>
    /// Same rounding as the game speed: position 62 is stored as 0.60.
    /// </summary>
    private void OnMusicVolumeChanged(object sender, EventArgs e)
    {
        SeekBarScreen slider = sender as SeekBarScreen;
        SettingsStore.CurrentSettings.MusicVolume = (float)(Math.Round(slider.Value / 100.0 / 0.05) * 0.05);
        this.audioPage.GetControl<TextLabel>("music_volume_text").Text = slider.Value.ToString();
        this.audio.SetMusicVolume(SettingsStore.CurrentSettings.MusicVolume);
    }

    private void OnSfxVolumeChanged(object sender, EventArgs e)
    {
        SeekBarScreen slider = sender as SeekBarScreen;
        SettingsStore.CurrentSettings.SfxVolume = (float)(Math.Round(slider.Value / 100.0 / 0.05) * 0.05);
        this.audioPage.GetControl<TextLabel>("sfx_volume_text").Text = slider.Value.ToString(CultureInfo.InvariantCulture);
        // The sample sound plays only while the audio page shows, so setting the page up is
        // silent.
        if (this.audioPage.IsActive)
            this.audio.PlaySound(5005, true, SettingsStore.CurrentSettings.SfxVolume);
        this.audio.SetSfxVolume(SettingsStore.CurrentSettings.SfxVolume);
    }

    private void OnMusicToggled(object sender, EventArgs e)
    {
        this.ToggleOption(sender, ref SettingsStore.CurrentSettings.PlayMusic);
        if (SettingsStore.CurrentSettings.PlayMusic)
        {
            // The intro track starts only when another track is current; then the music resumes.
            if (this.audio.CurrentTrack != AudioManager.AudioTracks.Intro)
                this.audio.PlayMusic(AudioManager.AudioTracks.Intro, true);
            this.audio.ResumeMusic();
            return;
        }
        this.audio.PauseMusic();
    }

    /// <summary>
    /// Stopping and restarting the intro makes the MIDI choice take effect at once.
    /// </summary>
    private void OnMidiToggled(object sender, EventArgs e)
    {
        this.ToggleOption(sender, ref SettingsStore.CurrentSettings.PlayMidi);
        this.audio.StopMusic();
        this.audio.PlayMusic(AudioManager.AudioTracks.Intro, true);
    }

    private void InitializeControlsPage()
    {
        ImageWidget keyboardToggle = this.controlsPage.GetControl<ImageWidget>("1085");
        ImageWidget gamepadToggle = this.controlsPage.GetControl<ImageWidget>("1086");
        ImageWidget keyboardPlayerToggle = this.controlsPage.GetControl<ImageWidget>("you_key");
        ImageWidget gamepadPlayerToggle = this.controlsPage.GetControl<ImageWidget>("new_using_bank_JS");
        if (!this.controlsPageReady)
        {
            keyboardToggle.Activated2 += (s, e) => this.ShowBindings(this.GetSelectedPlayer(), true);
            gamepadToggle.Activated2 += (s, e) => this.ShowBindings(this.GetSelectedPlayer(), false);
            // Up to two players use the keyboard, and as many players use a pad as pads are
            // connected.
            keyboardPlayerToggle.Activated2 += (s, e) =>
            {
                keyboardPlayerToggle.IsFocused = !keyboardPlayerToggle.IsFocused;
                this.LimitEnabled(SettingsStore.CurrentSettings.PlayerUsingKeyboard, this.GetSelectedPlayer(), 2, keyboardPlayerToggle.IsFocused);
            };
            gamepadPlayerToggle.Activated2 += (s, e) =>
            {
                gamepadPlayerToggle.IsFocused = !gamepadPlayerToggle.IsFocused;
                this.LimitEnabled(SettingsStore.CurrentSettings.PlayerUsingGamepad, this.GetSelectedPlayer(), this.lastGamePadCount, gamepadPlayerToggle.IsFocused);
            };
            // Switching players opens keyboard or pad bindings as that player uses the keyboard.
            for (int slot = 0; slot <= 3; ++slot)
            {
                int player = slot;
                this.controlsPage.GetControl<ImageWidget>("1085_rbtn_" + slot).Activated2 += (s, e) => this.ShowBindings(player, SettingsStore.CurrentSettings.PlayerUsingKeyboard[player]);
            }
            for (int key = 0; key < 10; ++key)
            {
                this.controlsPage.GetControl<TextLabel>("set_key_" + key).Clicked += (sender, e) =>
                {
                    this.captureKeyboard = keyboardToggle.IsFocused;
                    this.BeginCapture(sender, e);
                    this.keyAssigned = (code, label) =>
                    {
                        // The label's Index picks the action within the player's block of 10.
                        // Player 2's label 4 writes entry 24.
                        int index = this.GetSelectedPlayer() * 10 + label.Index;
                        if (keyboardToggle.IsFocused)
                            SettingsStore.CurrentSettings.KeyboardBindings[index] = (Keys)code;
                        else if (gamepadToggle.IsFocused)
                            SettingsStore.CurrentSettings.GamepadBindings[index] = (Buttons)code;
                    };
                };
            }
        }
        this.SetUpToggle(this.controlsPage, "1128", SettingsStore.CurrentSettings.RemoveFKey, this.controlsPageReady, (s, e) => this.ToggleOption(s, ref SettingsStore.CurrentSettings.RemoveFKey));
        this.SetUpToggle(this.controlsPage, "forcefeedback", SettingsStore.CurrentSettings.EnableForceFeedback, this.controlsPageReady, (s, e) =>
        {
            this.ToggleOption(s, ref SettingsStore.CurrentSettings.EnableForceFeedback);
            // Turning force feedback on rumbles player one's pad as a test.
            if (SettingsStore.CurrentSettings.EnableForceFeedback)
                this.input.AddRumble(PlayerIndex.One, 1f, 1f, 250f);
        });
        // The pad bindings open first only when a pad is connected and player 1 uses one.
        bool usingGamepad = this.input.CountConnectedGamePads() > 0 && SettingsStore.CurrentSettings.PlayerUsingGamepad[0];
        this.ShowBindings(0, !usingGamepad);
        this.controlsPageReady = true;
    }

    /// <summary>
    /// Sets flags[index], then, only when enabling, clears other set flags from the lowest index up
    /// until no more than maxEnabled remain. The flag just set is never cleared. With [T,T,F,F],
    /// index 2, max 2, the count becomes 3 and index 0 is cleared, giving [F,T,T,F].
    /// </summary>
    private void LimitEnabled(bool[] flags, int index, int maxEnabled, bool enabled)
    {
        flags[index] = enabled;
        int count = flags.Count(flag => flag);
        if (!enabled)
            return;
        for (int i = 0; i < flags.Length && count > maxEnabled; ++i)
        {
            if (i != index && flags[i])
            {
                flags[i] = false;
                --count;
            }
        }
    }

    private void ShowBindings(int player, bool keyboard)
    {
        ImageWidget slotButton = this.controlsPage.GetControl<ImageWidget>("1085_rbtn_" + player);
        this.controlsPage.ResetSelection();
        slotButton.IsFocused = true;
        this.controlsPage.GetControl<ImageWidget>("1085").IsFocused = keyboard;
        this.controlsPage.GetControl<ImageWidget>("1086").IsFocused = !keyboard;
        this.controlsPage.GetControl<ImageWidget>("you_key").IsFocused = SettingsStore.CurrentSettings.PlayerUsingKeyboard[player];
        this.controlsPage.GetControl<ImageWidget>("new_using_bank_JS").IsFocused = SettingsStore.CurrentSettings.PlayerUsingGamepad[player];
        for (int key = 0; key < 10; ++key)
        {
            // Player 1's key 3 reads entry 13 of the binding arrays.
            int index = slotButton.Index * 10 + key;
            this.controlsPage.GetControl<TextLabel>("set_key_" + key).Text = (keyboard ? this.GetKeyGlyph(SettingsStore.CurrentSettings.KeyboardBindings[index]) : this.GetButtonGlyph(SettingsStore.CurrentSettings.GamepadBindings[index])).ToString();
        }
    }

    /// <summary>
    /// Unbinds every entry that already holds this code, so one key or button drives one action.
    /// Keyboard codes are checked across all players, pad codes in the selected player's block of
    /// 10. Code 0 means unbound and clears nothing.
    /// </summary>
    private void ClearDuplicateBinding(int code, bool keyboard)
    {
        if (code == 0)
            return;
        Keys[] keys = SettingsStore.CurrentSettings.KeyboardBindings;
        Buttons[] buttons = SettingsStore.CurrentSettings.GamepadBindings;
        int start = keyboard ? 0 : this.GetSelectedPlayer() * 10;
        int end = keyboard ? keys.Length : start + 10;
        for (int index = start; index < end; ++index)
        {
            if (keyboard && (int)keys[index] == code)
            {
                this.ClearGlyphFromLabels(this.GetKeyGlyph((Keys)code));
                keys[index] = Keys.None;
            }
            else if (!keyboard && (int)buttons[index] == code)
            {
                this.ClearGlyphFromLabels(this.GetButtonGlyph((Buttons)code));
                buttons[index] = default(Buttons);
            }
        }
    }

    private int GetSelectedPlayer()
    {
        for (int index = 0; index <= 3; ++index)
        {
            ImageWidget button = this.controlsPage.GetControl<ImageWidget>("1085_rbtn_" + index);
            if (button.IsFocused)
                return button.Index;
        }
        return -1;
    }

    /// <summary>
    /// A button of a pair (IsChecked) stands for its Index as the value, 0 meaning false; any
    /// other toggle for the state it flips to. The marks of the pair are cleared first, so paired
    /// buttons act as a radio group.
    /// </summary>
    private void ToggleOption(object sender, ref bool option)
    {
        ImageWidget button = sender as ImageWidget;
        option = button.IsChecked ? Convert.ToBoolean(button.Index) : !button.IsFocused;
        this.audio.PlaySound(7000);
        (button.Parent as CompositeComponent).ResetSelection();
        button.IsFocused = !button.IsFocused;
    }

    /// <summary>
    /// Maps a key to the single character shown in a binding label. Keys without a mapping give
    /// unmappedGlyph, which capture treats as "ignore this key".
    /// </summary>
    private char GetKeyGlyph(Keys key)
    {
        // Codes 65 to 90 are the letter keys A to Z, and their codes equal the character codes.
        if (key >= Keys.A && key <= Keys.Z)
            return (char)key;
        // Codes 96 to 105 are NumPad0 to NumPad9.
        if (key >= Keys.NumPad0 && key <= Keys.NumPad9)
            return (char)('0' + (key - Keys.NumPad0));
        switch (key)
        {
            case Keys.Space: return '\uF304';
            case Keys.PageUp: return '\uF302';
            case Keys.PageDown: return '\uF303';
            case Keys.End: return '\uF306';
            case Keys.Home: return '\uF305';
            case Keys.Left: return '←';
            case Keys.Up: return '↑';
            case Keys.Right: return '→';
            case Keys.Down: return '↓';
            case Keys.Insert: return '\uF30F';
            case Keys.Delete: return '\uF30E';
            // The digit row shows its shifted symbols, so D1 appears as '!'.
            case Keys.D0: return ')';
            case Keys.D1: return '!';
            case Keys.D2: return '@';
            case Keys.D3: return '#';
            case Keys.D4: return '$';
            case Keys.D5: return '%';
            case Keys.D6: return '^';
            case Keys.D7: return '&';
            case Keys.D8: return '*';
            case Keys.D9: return '(';
            case Keys.Add: return '+';
            case Keys.Subtract: return '\uF312';
            case Keys.LeftShift: return '\uF30B';
            case Keys.RightShift: return '\uF30C';
            case Keys.LeftAlt: return '\uF307';
            case Keys.RightAlt: return '\uF308';
            case Keys.OemSemicolon: return ':';
            case Keys.OemPlus: return '+';
            case Keys.OemComma: return '<';
            case Keys.OemMinus: return '_';
            case Keys.OemPeriod: return '>';
            case Keys.OemQuestion: return '?';
            case Keys.OemOpenBrackets: return '{';
            case Keys.OemPipe: return '|';
            case Keys.OemCloseBrackets: return '}';
            case Keys.OemQuotes: return '"';
            case Keys.OemBackslash: return '|';
            default: return this.unmappedGlyph;
        }
    }

    private char GetButtonGlyph(Buttons button)
    {
        switch (button)
        {
            case Buttons.DPadUp: return '↑';
            case Buttons.DPadDown: return '↓';
            case Buttons.DPadLeft: return '←';
            case Buttons.DPadRight: return '→';
            case Buttons.A: return 'A';
            case Buttons.B: return 'B';
            case Buttons.X: return 'X';
            case Buttons.Y: return 'Y';
            case Buttons.LeftThumbstickUp: return '\uF314';
            case Buttons.LeftThumbstickDown: return '\uF315';
            case Buttons.LeftThumbstickLeft: return '\uF316';
            case Buttons.LeftThumbstickRight: return '\uF317';
            case Buttons.RightThumbstickUp: return '\uF318';
            case Buttons.RightThumbstickDown: return '\uF319';
            case Buttons.RightThumbstickLeft: return '\uF31A';
            case Buttons.RightThumbstickRight: return '\uF31B';
            case Buttons.LeftTrigger: return '\uF31C';
            case Buttons.LeftShoulder: return '\uF31D';
            case Buttons.RightShoulder: return '\uF31E';
            case Buttons.RightTrigger: return '\uF31F';
            default: return this.unmappedGlyph;
        }
    }

    /// <summary>
    /// Clicks within 250 ms of the last capture's end are ignored, so the click that ends a capture
    /// can't start a new one. Clicking the label that is capturing just ends the capture.
    /// </summary>
    private void BeginCapture(object sender, EventArgs e)
    {
        if (this.captureTimer <= 250.0)
            return;
        bool sameLabel = this.capturingLabel == sender;
        this.EndCapture();
        if (sameLabel)
            return;
        // The pad cursor and the screen's pad input stay off while a key is captured, so the
        // pressed key or button isn't also taken as a click or shortcut.
        this.input.UseGamePadCursor = false;
        this.CapturesInput = false;
        this.capturingLabel = sender as TextLabel;
    }

    /// <summary>
    /// Restores the label colour, which blinking may have left transparent, and restarts the
    /// debounce timer of BeginCapture.
    /// </summary>
    private void EndCapture()
    {
        if (this.capturingLabel != null)
        {
            this.capturingLabel.Color = GridHelpers.HighlightColor;
            this.captureTimer = 0.0f;
            this.input.UseGamePadCursor = true;
            this.CapturesInput = true;
        }
        this.capturingLabel = null;
    }

    /// <summary>
    /// Duplicates are cleared before the new code is stored, or the search would also erase the
    /// entry just assigned.
    /// </summary>
    private void AssignBinding(int code, char glyph, bool keyboard)
    {
        this.ClearDuplicateBinding(code, keyboard);
        this.keyAssigned?.Invoke(code, this.capturingLabel);
        this.capturingLabel.Text = glyph.ToString();
        this.EndCapture();
    }

    private void ResetToDefaults()
    {
        SettingsStore.ResetToDefaults();
        this.audio.ApplyVolumeSettings();
        this.Activate();
    }

    /// <summary>
    /// Matching is by glyph, not by code, so keys sharing a glyph, such as Add and OemPlus ('+'),
    /// clear each other's labels.
    /// </summary>
    private void ClearGlyphFromLabels(char glyph)
    {
        foreach (TextLabel label in this.controlsPage.Children.OfType<TextLabel>())
        {
            if (label.Name.StartsWith("set_key_", StringComparison.InvariantCultureIgnoreCase) && string.Equals(label.Text, glyph.ToString(CultureInfo.InvariantCulture), StringComparison.InvariantCultureIgnoreCase))
                label.Text = this.unmappedGlyph.ToString(CultureInfo.InvariantCulture);
        }
    }
}
