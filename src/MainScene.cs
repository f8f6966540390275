/*
 * Runs a tabbed options window. Each tab's controls are wired once and then refreshed from
 * SettingsManager.Settings every time that page is shown, and most handlers write straight into
 * those settings as controls change. Accept applies language and screen mode, raises
 * ScreenChanged, saves and sends the window back. Cancel reloads the stored settings and reapplies
 * volumes. Rebinding is a capture mode: a binding label starts it, Update polls the keyboard or
 * gamepad one each frame, and AssignBinding clears duplicates, stores the code through keyAssigned
 * and ends the capture. Draw and DrawOffscreen paint level previews from a tile map loaded in
 * OnInitialize, plus sprite previews and the offscreen target inside the page frames.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

/// <summary>
/// Hosts the option pages as child SpriteSheets. The state of a key capture lives in
/// capturingLabel, captureKeyboard and keyAssigned, and every capture path ends through EndCapture.
/// </summary>
internal class MainScene : DraggablePanel
{
  private PhotonNetworkComponent photon;
  private SpriteSheet generalPage;
  private SpriteSheet videoPage;
  private SpriteSheet audioPage;
  private SpriteSheet controlsPage;
  /// <summary>
  /// Each page flag is set after that page's first initialisation, so its event handlers are
  /// attached only once. Later visits only copy values from settings into the controls.
  /// </summary>
  private bool generalPageReady;
  private bool videoPageReady;
  private bool audioPageReady;
  private bool controlsPageReady;
  private Rectangle captureArea;
  /// <summary>
  /// Original colour of the speed caption, taken on the first general-page visit so it can be
  /// restored whenever the slider is not locked.
  /// </summary>
  private Color speedTextColor;
  /// <summary>
  /// Modality the window had at initialisation; ApplyInputMode falls back to it when the window is
  /// not opened modally.
  /// </summary>
  private WindowManager.WindowKind defaultModality;
  private ScrollGame speedSlider;
  /// <summary>
  /// Run by AssignBinding with the captured code and the capturing label. Whichever label started
  /// the capture sets it, and OnHidden clears it.
  /// </summary>
  private Action<int, TextLabel> keyAssigned;
  /// <summary>
  /// Non-null exactly while a capture is running; Update, BeginCapture and EndCapture all branch on
  /// it.
  /// </summary>
  private TextLabel capturingLabel;
  /// <summary>
  /// Milliseconds since the capturing label last flipped colour.
  /// </summary>
  private float blinkTimer;
  /// <summary>
  /// Milliseconds since the last capture ended, reset in EndCapture. BeginCapture ignores
  /// activations until it passes 250, so a click arriving within 250 ms of the end does not start a
  /// new capture.
  /// </summary>
  private float captureTimer;
  private GamePadState gamePadState;
  /// <summary>
  /// Picks the source that Update polls during capture: true for the keyboard, false for gamepad
  /// one.
  /// </summary>
  private bool captureKeyboard;
  /// <summary>
  /// Value of Input._a0 stored when the window opens and put back in OnHidden; capture turns _a0
  /// off and on in between.
  /// </summary>
  private bool savedMouseState;
  private TileMapRenderer2 tileRenderer;
  private TileMap previewMap;
  private SpriteAnimator firstPreviewSprite;
  private SpriteAnimator secondPreviewSprite;
  private SpriteAnimator thirdPreviewSprite;
  /// <summary>
  /// Placeholder glyph returned by GetKeyGlyph and GetButtonGlyph for anything without a mapping.
  /// It is also written into a label whose binding is cleared.
  /// </summary>
  private readonly char unmappedGlyph = '\uF311';
  /// <summary>
  /// Blink period of the capturing label, in milliseconds.
  /// </summary>
  private readonly int blinkInterval = 50;
  /// <summary>
  /// Starts at -1 so that the first Update refreshes the gamepad-dependent controls for any
  /// non-negative pad count. It also serves as the cap on gamepad players in
  /// OnGamepadPlayerToggled.
  /// </summary>
  private int lastGamePadCount = -1;

  /// <summary>
  /// Raised by OnAccept with a null sender, after language and screen mode have been applied and
  /// before settings are saved.
  /// </summary>
  public event EventHandler<EventArgs> ScreenChanged;

  public MainScene(Game game)
    : base(game)
  {
  }

  /// <summary>
  /// Resolves the network and tile renderer services, wires the action and tab buttons, caches the
  /// four page sheets and loads previewMap from resource 920. IsInitialized is set last, so
  /// ApplyInputMode runs this only until it has completed once.
  /// </summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  protected override void OnInitialize()
  {
    this.photon = (PhotonNetworkComponent) this.Game.Services.GetService(typeof (PhotonNetworkComponent));
    this._MGA<Button>("4902").Ticked += new EventHandler<EventArgs>(this.OnAccept);
    this._MGA<Button>("back").Ticked += new EventHandler<EventArgs>(this.OnTabClicked);
    this._MGA<Button>("4905").Ticked += new EventHandler<EventArgs>(this.OnTabClicked);
    this._MGA<Button>("new").Ticked += new EventHandler<EventArgs>(this.OnTabClicked);
    this._MGA<Button>("4903_4904").Ticked += new EventHandler<EventArgs>(this.OnTabClicked);
    this._MGA<Button>("4900").Ticked += new EventHandler<EventArgs>(this.OnCancel);
    this._MGA<Button>("reset_defaults").Ticked += new EventHandler<EventArgs>(this.OnResetDefaults);
    this.generalPage = this._MGA<SpriteSheet>("4904");
    this.videoPage = this._MGA<SpriteSheet>("video_page");
    this.audioPage = this._MGA<SpriteSheet>("4905");
    this.controlsPage = this._MGA<SpriteSheet>("new");
    this.defaultModality = this.Modality;
    this.LoadResource(920);
    this.Hidden += new EventHandler<EventArgs>(this.OnHidden);
    // The whole stream is read into one buffer sized from its length and passed to TileMap.Load.
    // DrawLevelPreview reads the resulting previewMap on every draw.
    using (Stream input = this.Content._3O(920, "LODERUNN"))
    {
      byte[] buffer = new byte[input.Length];
      input.Read(buffer, 0, buffer.Count<byte>());
      this.previewMap = TileMap.Load(buffer);
    }
    this.tileRenderer = (TileMapRenderer2) this.Game.Services.GetService(typeof (TileMapRenderer2));
    this.IsInitialized = true;
  }

  /// <summary>
  /// Routes through ApplyInputMode in non-modal mode, which reshows the first page and starts the
  /// intro music.
  /// </summary>
  public override void Uninitialize() => this.ApplyInputMode(false);

  /// <summary>
  /// Initialises lazily, chooses the modality and then shows page 4902, so every opening starts on
  /// that page with values freshly copied from settings.
  /// </summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void ApplyInputMode(bool modal)
  {
    if (!this.IsInitialized)
      this.OnInitialize();
    this.Modality = modal ? WindowManager.WindowKind.Modal : this.defaultModality;
    base.Uninitialize();
    this.ShowPage("4902");
    // The mouse flag is stored only when the window is not already enabled. This keeps a second
    // call on an open window from overwriting the value that OnHidden restores.
    if (!this.IsEnabled)
    {
      this.savedMouseState = this.Input._a0;
      this.Scene.BringWindowToFront(this);
    }
    // Only non-modal openings start the intro track.
    if (!modal)
      this.Audio.PlayMusic(AudioManager.AudioTracks.Intro, true);
  }

  /// <summary>
  /// Runs once per frame. It reacts to changes in the pad count, advances both timers, handles
  /// Escape, polls input while a capture runs, and on the general page lets the speed hotkeys move
  /// the slider.
  /// </summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  public override void Update(GameTime gameTime)
  {
    base.Update(gameTime);
    int padCount = this.Input._HP();
    // Acts only when the connected pad count changes. The 4908 button shows when any pad is
    // present, and the 4906 image is enabled when none is.
    if (padCount != this.lastGamePadCount)
    {
      this.lastGamePadCount = padCount;
      this.controlsPage._MGA<Button>("4908").IsVisible = this.lastGamePadCount != 0;
      this.controlsPage._MGA<ImageSprite>("4906").IsEnabled = this.lastGamePadCount == 0;
    }
    // Both timers add only the Milliseconds component of the frame time. With 16 ms frames the
    // totals go 16, 32, 48, 64, so the label flips on every fourth frame against blinkInterval 50.
    this.blinkTimer += (float) gameTime.ElapsedGameTime.Milliseconds;
    this.captureTimer += (float) gameTime.ElapsedGameTime.Milliseconds;
    // Escape first cancels an active capture. Only when no capture is running does it act as
    // Cancel, which reloads the stored settings.
    if (this.Input._NgA(Keys.Escape))
    {
      if (this.capturingLabel != null)
        this.EndCapture();
      else
        this.OnCancel((object) null, EventArgs.Empty);
    }
    if (this.capturingLabel != null)
    {
      if (this.blinkTimer > (float) this.blinkInterval)
      {
        this.blinkTimer = 0.0f;
        // Alternates between the highlight colour and transparent. EndCapture restores the
        // highlight, so a finished capture does not leave the label invisible.
        this.capturingLabel.TextColor = this.capturingLabel.TextColor == GridHelper.HighlightColor ? Color.Transparent : GridHelper.HighlightColor;
      }
      Rectangle bounds = this.capturingLabel.Bounds;
      // When _iO lies outside the label's bounds and _6w() is true, the capture ends without
      // assigning anything.
      if (!bounds.Contains(this.Input._iO) && this.Input._6w())
      {
        this.EndCapture();
      }
      else if (this.captureKeyboard)
      {
        // Keys.Back clears the binding by assigning code 0 with the unmapped glyph;
        // ClearDuplicateBinding skips code 0, so nothing else is cleared.
        if (this.Input._yX(Keys.Back))
        {
          this.AssignBinding(0, this.unmappedGlyph, true);
        }
        else
        {
          Keys[] pressedKeys = this.Input._v5.GetPressedKeys();
          // The loop stops as soon as capturingLabel becomes null, because AssignBinding ends the
          // capture. With several keys held, only the first mapped key in GetPressedKeys order is
          // taken. Unmapped keys are skipped and the capture keeps running.
          for (int index = 0; index < pressedKeys.Length && this.capturingLabel != null; ++index)
          {
            Keys key = pressedKeys[index];
            // Back is skipped here because it is handled above as the clear action.
            if (key == Keys.Back)
              continue;
            char glyph = this.GetKeyGlyph(key);
            if (glyph != this.unmappedGlyph)
              this.AssignBinding((int) key, glyph, true);
          }
        }
      }
      else
      {
        // Gamepad capture reads only player one's state.
        this.gamePadState = GamePad.GetState(PlayerIndex.One);
        if (this.Input._5k(Buttons.Back))
        {
          this.AssignBinding(0, this.unmappedGlyph, false);
        }
        else
        {
          // The first button that has a glyph wins, and break stops a second assignment in the
          // same frame.
          foreach (Buttons button in this.Input._yt(this.gamePadState))
          {
            char glyph = this.GetButtonGlyph(button);
            if (glyph != this.unmappedGlyph)
            {
              this.AssignBinding((int) button, glyph, false);
              break;
            }
          }
        }
      }
    }
    // Speed hotkeys act only while the general page sheet is enabled. Each press moves the slider
    // by one StepSize.
    if (!this.generalPage.IsEnabled)
      return;
    if (this.Input._NgA(SettingsManager.Settings.IncreaseSpeed))
      this.speedSlider.Position += this.speedSlider.StepSize;
    else if (this.Input._NgA(SettingsManager.Settings.DecreaseSpeed))
      this.speedSlider.Position -= this.speedSlider.StepSize;
  }

  /// <summary>
  /// Previews are drawn after the base pass so they sit over the page controls. The video page
  /// takes precedence over the general page.
  /// </summary>
  public override void Draw(DrawContext context)
  {
    base.Draw(context);
    if (this.videoPage.IsEnabled)
      this.DrawVideoPreviews(context);
    else if (this.generalPage.IsEnabled)
      this.DrawGeneralPreviews(context);
  }

  /// <summary>
  /// Copies the render target into two frames of the video page: the first with point sampling, the
  /// second with linear sampling, so the same image appears under both filters. The sampler is left
  /// at LinearWrap afterwards.
  /// </summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  public override void DrawOffscreen(DrawContext context, RenderTarget2D target)
  {
    if (!this.videoPage.IsEnabled)
      return;
    MainScene.LayoutRects rects = new MainScene.LayoutRects();
    this.Game.GraphicsDevice.SamplerStates[0] = SamplerState.PointWrap;
    MainScene.GetLayoutRects(this.videoPage._MGA<Button>("og_font_png"), ref rects);
    context.Draw((Texture2D) target, rects.scaledRect, new Rectangle?(rects.sourceRect), Color.White);
    this.Game.GraphicsDevice.SamplerStates[0] = SamplerState.LinearWrap;
    MainScene.GetLayoutRects(this.videoPage._MGA<Button>("new_font_png"), ref rects);
    context.Draw((Texture2D) target, rects.scaledRect, new Rectangle?(rects.sourceRect), Color.White);
  }

  /// <summary>
  /// Fills the frame interior, inset 3 px on each side, with tile 0 and then draws a 5x5 block of
  /// previewMap on a 22 px grid. Map cells start at cell + (1,1): for cell (5,0), column 0 and row
  /// 0 read map cell (6,1), placed at origin + offset. Every tile layer listed for a cell is drawn
  /// in turn.
  /// </summary>
  private void DrawLevelPreview(DrawContext context, Button frame, Vector2 offset, Point cell)
  {
    Vector2 origin = new Vector2((float) (frame.PositionX + 3), (float) (frame.PositionY + 3));
    this.tileRenderer.DrawTile(context, 0, new Vector2(origin.X, origin.Y), new Rectangle(0, 0, frame.Width - 6, frame.Height - 6));
    for (int column = 0; column < 5; ++column)
    {
      for (int row = 0; row < 5; ++row)
      {
        Vector2 position = new Vector2(origin.X + offset.X + (float) (column * 22), origin.Y + offset.Y + (float) (22 * row));
        foreach (TileTypes tile in this.previewMap[column + 1 + cell.X, row + 1 + cell.Y])
        {
          // The tile's renderer supplies a source rectangle for that cell's count. ResolveOverlap
          // receives it with the interior bounds, can move position through ref, and its result is
          // the source actually drawn.
          Rectangle source = GridHelper.ResolveOverlap(ref position, TileRegistry.GetRenderer(tile)._Ks(this.previewMap.ReadCountAt(column + 1 + cell.X, row + 1 + cell.Y), false), new Rectangle((int) origin.X, (int) origin.Y, frame.Width - 6, frame.Height - 6));
          context.Draw(this.tileRenderer.frameTexture, position, new Rectangle?(source), Color.White);
        }
      }
    }
  }

  /// <summary>
  /// Two frames show neighbouring areas of the map. Cells (0,0) and (5,0) cover columns 1–5 and
  /// 6–10 of rows 1–5, with the grid shifted 15 px left and 12 px up.
  /// </summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  private void DrawGeneralPreviews(DrawContext context)
  {
    Vector2 offset = new Vector2(-15f, -12f);
    this.DrawLevelPreview(context, this.generalPage._MGA<Button>("zp1_gos_png"), offset, new Point(0, 0));
    this.DrawLevelPreview(context, this.generalPage._MGA<Button>("zp2_gos_png"), offset, new Point(5, 0));
  }

  /// <summary>
  /// Both video frames share one state value, passed by ref into DrawPreviewSprites.
  /// </summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  private void DrawVideoPreviews(DrawContext context)
  {
    MainScene.CursorDrawState state;
    state.owner = this;
    state.context = context;
    state.offset = new Vector2(-20f, -12f);
    this.DrawPreviewSprites(this.videoPage._MGA<Button>("og_bilinear_checkbox_png"), ref state);
    this.DrawPreviewSprites(this.videoPage._MGA<Button>("new_3ep_checkbox_png"), ref state);
  }

  /// <summary>
  /// Language and screen mode are applied before ScreenChanged fires, so listeners see the new
  /// state. Settings are saved before the window is sent back.
  /// </summary>
  private void OnAccept(object sender, EventArgs e)
  {
    this.Audio.PlaySound(7001);
    this.ApplyLanguage();
    this.ApplyScreenMode();
    EventHandler<EventArgs> screenChanged = this.ScreenChanged;
    if (screenChanged != null)
      screenChanged((object) null, EventArgs.Empty);
    SettingsManager.Save();
    this.Scene.SendWindowToBack(this);
  }

  /// <summary>
  /// Handlers write SettingsManager.Settings as controls change, so Cancel reloads the stored
  /// settings to undo those edits. Volumes are reapplied because the sliders have already pushed
  /// their values into the audio manager.
  /// </summary>
  private void OnCancel(object sender, EventArgs e)
  {
    SettingsManager.Load();
    this.Audio.ApplyVolumes();
    this.Audio.PlaySound(7002);
    this.Scene.SendWindowToBack(this);
  }

  /// <summary>
  /// Asks for confirmation through the help balloon. ResetToDefaults is registered only as the
  /// first callback; the other two are null.
  /// </summary>
  private void OnResetDefaults(object sender, EventArgs e)
  {
    this.Audio.PlaySound(7000);
    this.Scene.HelpBalloon.ShowDialog(Strings._1g(9208), GameplayScene.DialogChoice.YesCancel);
    this.Scene.HelpBalloon.ApplyButtonValues(9209, 0, 92010);
    this.Scene.HelpBalloon.SetCallbacks(new Action(this.ResetToDefaults), (Action) null, (Action) null);
  }

  /// <summary>
  /// Puts back the saved _a0 value, ends any capture and drops the capture callback and capture
  /// area.
  /// </summary>
  private void OnHidden(object sender, EventArgs e)
  {
    this.Input._a0 = this.savedMouseState;
    this.EndCapture();
    this.keyAssigned = (Action<int, TextLabel>) null;
    this.captureArea = Rectangle.Empty;
  }

  /// <summary>
  /// Ends any capture, hides and disables every child SpriteSheet, and refreshes the matching
  /// page's controls. It then enables the sheet named "page" + page and marks the "tab" + page
  /// button busy. The refresh runs while every sheet is disabled, which keeps checks such as the
  /// one in OnSfxVolumeChanged from firing.
  /// </summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  private void ShowPage(string page)
  {
    Button tabButton = this._MGA<Button>("tab" + page);
    this.EndCapture();
    foreach (SpriteSheet sheet in this.children.OfType<SpriteSheet>())
      sheet.IsEnabled = sheet.IsVisible = false;
    if (page == "4900")
      this.InitializeAudioPage();
    else if (page == "4905")
      this.InitializeControlsPage();
    else if (page == "4904")
      this.InitializeVideoPage();
    else if (page == "4902")
      this.InitializeGeneralPage();
    this.ResetBusyFlags();
    SpriteSheet current = this._MGA<SpriteSheet>("page" + page);
    current.IsEnabled = current.IsVisible = true;
    tabButton.IsBusy = true;
  }

  /// <summary>
  /// A click on a tab that is already busy is ignored. Otherwise the page key is the button name
  /// with its first three characters removed.
  /// </summary>
  private void OnTabClicked(object sender, EventArgs e)
  {
    Button button = sender as Button;
    if (button.IsBusy)
      return;
    this.Audio.PlaySound(7003);
    this.ShowPage(button.Name.Remove(0, 3));
  }

  /// <summary>
  /// Fills the language list once from Strings._Hn and selects the item whose tag equals
  /// Strings._yAA, ignoring case. It then syncs the toggles, the speed slider and the hotkey labels
  /// from settings, attaching handlers only on the first call.
  /// </summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  private void InitializeGeneralPage()
  {
    ListMenu languageList = this.generalPage._MGA<ListMenu>("new_language_list_png");
    if (!this.generalPageReady)
    {
      foreach (CultureInfo culture in Strings._Hn())
        languageList.AddItem(culture.NativeName, (object) culture.TwoLetterISOLanguageName);
    }
    foreach (ListMenu.ListItem item in languageList.Items)
    {
      if (string.Equals((string) item.Tag, Strings._yAA, StringComparison.OrdinalIgnoreCase))
      {
        languageList.SelectedItem = item;
        break;
      }
    }
    Button button = this.generalPage._MGA<Button>("new_bio_graphic_color_png");
    if (!this.generalPageReady)
      button.Ticked += new EventHandler<EventArgs>(this.OnColorGraphicsToggled);
    // The two graphics buttons form a pair on one setting: the first is busy when UseTlrBlasting
    // is false, the second when it is true.
    button.IsBusy = !SettingsManager.Settings.UseTlrBlasting;
    button = this.generalPage._MGA<Button>("new_bio_teleport_graphic_png");
    if (!this.generalPageReady)
      button.Ticked += new EventHandler<EventArgs>(this.OnTeleportGraphicsToggled);
    button.IsBusy = SettingsManager.Settings.UseTlrBlasting;
    button = this.generalPage._MGA<Button>("new_balloons_png");
    if (!this.generalPageReady)
      button.Ticked += new EventHandler<EventArgs>(this.OnBalloonHelpToggled);
    button.IsBusy = SettingsManager.Settings.EnableBalloonHelp;
    this.speedSlider = this.generalPage._MGA<ScrollGame>("new_game_speed_slider_png");
    // The slider works in hundredths, so a GameSpeed of 1.25 becomes position 125.
    this.speedSlider.Position = (int) (SettingsManager.Settings.GameSpeed * 100.0M);
    if (!this.generalPageReady)
    {
      this.speedTextColor = this.generalPage._MGA<TextLabel>("new_custom_speed_text_png").TextColor;
      this.speedSlider.PositionChanged += new EventHandler<EventArgs>(this.OnGameSpeedChanged);
      this.speedSlider.Dragged += new EventHandler<EventArgs>(this.OnGameSpeedChanged);
    }
    // Speed is locked when a network client is active and Lobby._4HA is false. The slider is then
    // hidden and the caption gets the fixed colour (123, 107, 83) instead of speedTextColor.
    bool locked = this.photon.IsClientActive && !this.photon.Lobby._4HA;
    this.speedSlider.IsVisible = !locked;
    TextLabel label = this.generalPage._MGA<TextLabel>("new_custom_speed_getKey_png");
    if (!this.generalPageReady)
      label.Activated += new EventHandler<EventArgs>(this.OnIncreaseKeyClicked);
    // Hotkey labels show the glyph of the bound key. Activating one starts a keyboard capture
    // through OnIncreaseKeyClicked or OnDecreaseKeyClicked.
    label.Text3 = this.GetKeyGlyph(SettingsManager.Settings.IncreaseSpeed).ToString();
    label = this.generalPage._MGA<TextLabel>("new_custom_speed_2_bkd_png");
    if (!this.generalPageReady)
      label.Activated += new EventHandler<EventArgs>(this.OnDecreaseKeyClicked);
    label.Text3 = this.GetKeyGlyph(SettingsManager.Settings.DecreaseSpeed).ToString();
    label = this.generalPage._MGA<TextLabel>("new_custom_speed_text_png");
    label.TextColor = locked ? new Color(123, 107, 83) : this.speedTextColor;
    this.generalPageReady = true;
  }

  /// <summary>
  /// Reads the selected item's tag, the two-letter ISO name stored in InitializeGeneralPage, then
  /// passes it to Strings._Co and relocalises the scene. An item must be selected, since
  /// SelectedItem is dereferenced.
  /// </summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  private void ApplyLanguage()
  {
    SettingsManager.Settings.Language = (string) this.generalPage._MGA<ListMenu>("new_language_list_png").SelectedItem.Tag;
    Strings._Co(SettingsManager.Settings.Language);
    this.Scene.LocalizeAllItems();
  }

  /// <summary>
  /// Converts the position into a speed snapped to 0.05. Position 37 gives 0.37, 0.37 / 0.05 = 7.4,
  /// rounded to 7, so 0.35. The label shows the raw position, 37.
  /// </summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  private void OnGameSpeedChanged(object sender, EventArgs e)
  {
    ScrollGame slider = sender as ScrollGame;
    double value = (double) slider.Position / 100.0;
    SettingsManager.Settings.GameSpeed = (Decimal) (Math.Round(value / 0.05) * 0.05);
    this.generalPage._MGA<TextLabel>("new_custom_speed_2_text_png").Text3 = slider.Position.ToString();
  }

  /// <summary>
  /// Builds a DisplayOptionHandlers holder on every call, but only the first call's instance is
  /// attached to events because later calls skip the subscriptions. State set on later instances is
  /// not seen by those handlers.
  /// </summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  private void InitializeVideoPage()
  {
    MainScene.DisplayOptionHandlers handlers = new MainScene.DisplayOptionHandlers();
    handlers.owner = this;
    handlers.fullScreenOption = this.videoPage._MGA<ScrollGame>("OG_game_speed_slider_png");
    LoadOptions options = new LoadOptions(){ _7iA = false, _bV = false, _6g = 200 };
    Button button = this.videoPage._MGA<Button>("og_fullscreen_checkbox_png");
    if (!this.videoPageReady)
      button.Ticked += new EventHandler<EventArgs>(handlers.OnFullScreenChanged);
    button.IsBusy = ScreenManager2.FullScreen;
    handlers.fullScreenOption.IsVisible = !ScreenManager2.FullScreen;
    // The window-size slider is hidden in full screen, and its caption switches between the fixed
    // colour and the highlight. OnFullScreenChanged repeats this rule.
    this.videoPage._MGA<TextLabel>("OG_game_speed_text_png").TextColor = !handlers.fullScreenOption.IsVisible ? new Color(123, 107, 83) : GridHelper.HighlightColor;
    button = this.videoPage._MGA<Button>("og_stretch_checkbox_png");
    if (!this.videoPageReady)
      button.Ticked += new EventHandler<EventArgs>(handlers.OnStretchChanged);
    button.IsBusy = SettingsManager.Settings.StretchFullScreen;
    button = this.videoPage._MGA<Button>("og_bilinear_checkbox_png");
    if (!this.videoPageReady)
      button.Ticked += new EventHandler<EventArgs>(handlers.OnBilinearChanged);
    // Bilinear pair: the first button is busy when filtering is off, the second when it is on.
    button.IsBusy = !SettingsManager.Settings.BilinearFiltering;
    button = this.videoPage._MGA<Button>("new_3ep_checkbox_png");
    if (!this.videoPageReady)
      button.Ticked += new EventHandler<EventArgs>(handlers.OnBilinearToggled);
    button.IsBusy = SettingsManager.Settings.BilinearFiltering;
    int sizeIndex = ScreenManager2.AvailableSizes.IndexOf(SettingsManager.Settings.WindowSize);
    // A saved size missing from AvailableSizes falls back to position 0.
    handlers.fullScreenOption.Position = sizeIndex != -1 ? sizeIndex : 0;
    if (!this.videoPageReady)
    {
      handlers.fullScreenOption.Dragged += new EventHandler<EventArgs>(this.OnWindowSizeChanged);
      handlers.fullScreenOption.PositionChanged += new EventHandler<EventArgs>(this.OnWindowSizeChanged);
      // ScreenManager2.ScreenChanged is static, so this subscription keeps the first handlers
      // instance, and through owner this scene, referenced.
      ScreenManager2.ScreenChanged += new EventHandler<EventArgs>(handlers.OnWindowModeChanged);
    }
    // MaxPosition is set from the count taken before AddAvailableSize runs.
    handlers.fullScreenOption.MaxPosition = ScreenManager2.AvailableSizes.Count - 1;
    ScreenManager2.AddAvailableSize(SettingsManager.Settings.WindowSize);
    // Clone is called on every visit, so each visit replaces the three preview sprites used by
    // DrawPreviewSprites.
    this.firstPreviewSprite = this.Content._zgA<SpriteAnimator>(4002, options).Clone();
    this.secondPreviewSprite = this.Content._zgA<SpriteAnimator>(6002, options).Clone();
    this.thirdPreviewSprite = this.Content._zgA<SpriteAnimator>(5000, options).Clone();
    this.videoPageReady = true;
  }

  /// <summary>
  /// The window size is applied only in windowed mode. FullScreen is flipped only when the setting
  /// differs, so accepting without a mode change leaves the mode as it is.
  /// </summary>
  private void ApplyScreenMode()
  {
    if (!SettingsManager.Settings.FullScreen)
      ScreenManager2.ApplyWindowSize(SettingsManager.Settings.WindowSize);
    if (SettingsManager.Settings.FullScreen != ScreenManager2.FullScreen)
      ScreenManager2.FullScreen = !ScreenManager2.FullScreen;
  }

  /// <summary>
  /// The slider position indexes AvailableSizes directly. Sizes that fail IsMultipleOfDesignWidth
  /// get Layer 92078 and a trailing " *", as in "1000x700 *"; the others get Layer 0 and no marker.
  /// </summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  private void OnWindowSizeChanged(object sender, EventArgs e)
  {
    ScrollGame slider = sender as ScrollGame;
    LodeRunner.Size size = ScreenManager2.AvailableSizes[slider.Position];
    SettingsManager.Settings.WindowSize = size;
    bool fits = ScreenManager2.IsMultipleOfDesignWidth(size);
    TextLabel label = this.videoPage._MGA<TextLabel>("og_aspect_text_png");
    label.Layer = fits ? 0 : 92078;
    label.Text3 = string.Format("{0}x{1}{2}", (object) size.Width, (object) size.Height, !fits ? (object) " *" : (object) "");
  }

  /// <summary>
  /// Volume sliders use hundredths, so a MusicVolume of 0.5 sets position 50. The MIDI checkbox is
  /// synced only while the audio manager reports AudioReady, and its companion image is enabled
  /// only when it does not.
  /// </summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  private void InitializeAudioPage()
  {
    ScrollGame slider = this.audioPage._MGA<ScrollGame>("new_music_slider_png");
    if (!this.audioPageReady)
    {
      slider.Dragged += new EventHandler<EventArgs>(this.OnMusicVolumeChanged);
      slider.PositionChanged += new EventHandler<EventArgs>(this.OnMusicVolumeChanged);
    }
    slider.Position = (int) (SettingsManager.Settings.MusicVolume * 100f);
    slider = this.audioPage._MGA<ScrollGame>("new_sfx_slider_png");
    if (!this.audioPageReady)
    {
      slider.PositionChanged += new EventHandler<EventArgs>(this.OnSfxVolumeChanged);
      slider.Dragged += new EventHandler<EventArgs>(this.OnSfxVolumeChanged);
      slider.AutoScroll = false;
    }
    slider.Position = (int) (SettingsManager.Settings.SfxVolume * 100f);
    Button button = this.audioPage._MGA<Button>("new_en_music_checkbox_png");
    if (!this.audioPageReady)
      button.Ticked += new EventHandler<EventArgs>(this.OnMusicToggled);
    button.IsBusy = SettingsManager.Settings.PlayMusic;
    button = this.audioPage._MGA<Button>("new_en_sfx_checkbox_png");
    if (!this.audioPageReady)
      button.Ticked += new EventHandler<EventArgs>(this.OnSfxToggled);
    button.IsBusy = SettingsManager.Settings.PlaySfx;
    this.audioPage._MGA<ImageSprite>("new_sync_en_midi_checkbox_png").IsEnabled = !this.Audio.AudioReady;
    if (this.Audio.AudioReady)
    {
      button = this.audioPage._MGA<Button>("new_en_midi_checkbox_png");
      if (!this.audioPageReady)
        button.Ticked += new EventHandler<EventArgs>(this.OnMidiToggled);
      button.IsBusy = SettingsManager.Settings.PlayMidi;
    }
    this.audioPageReady = true;
  }

  /// <summary>
  /// Uses the same 0.05 snapping as game speed, so position 37 stores 0.35. The value is pushed to
  /// the audio manager at once.
  /// </summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  private void OnMusicVolumeChanged(object sender, EventArgs e)
  {
    ScrollGame slider = sender as ScrollGame;
    double value = (double) slider.Position / 100.0;
    SettingsManager.Settings.MusicVolume = (float) (Math.Round(value / 0.05) * 0.05);
    this.audioPage._MGA<TextLabel>("new_music_volume_text_png").Text3 = slider.Position.ToString();
    this.Audio.SetMusicVolume(SettingsManager.Settings.MusicVolume);
  }

  /// <summary>
  /// Plays cue 5005 at the new volume only while the audio sheet is enabled. ShowPage refreshes
  /// pages with every sheet disabled, so positions set there stay silent. The label uses invariant
  /// culture.
  /// </summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  private void OnSfxVolumeChanged(object sender, EventArgs e)
  {
    ScrollGame slider = sender as ScrollGame;
    double value = (double) slider.Position / 100.0;
    SettingsManager.Settings.SfxVolume = (float) (Math.Round(value / 0.05) * 0.05);
    this.audioPage._MGA<TextLabel>("new_sfx_volume_text_png").Text3 = slider.Position.ToString((IFormatProvider) CultureInfo.InvariantCulture);
    if (this.audioPage.IsEnabled)
      this.Audio.PlayCue(5005, true, SettingsManager.Settings.SfxVolume);
    this.Audio.SetSfxVolume(SettingsManager.Settings.SfxVolume);
  }

  /// <summary>
  /// Starts in keyboard mode with player 0's usage toggles. The mode buttons, the four slot buttons
  /// and the ten binding labels are wired only once, and the labels share one cached handler. The
  /// page ends by showing player 0's bindings.
  /// </summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  private void InitializeControlsPage()
  {
    MainScene.ControlOptionHandlers handlers = new MainScene.ControlOptionHandlers();
    handlers.owner = this;
    handlers.keyboardToggle = this.controlsPage._MGA<Button>("1085");
    handlers.keyboardToggle.IsBusy = true;
    handlers.gamepadToggle = this.controlsPage._MGA<Button>("1086");
    handlers.gamepadToggle.IsBusy = false;
    handlers.keyboardPlayerToggle = this.controlsPage._MGA<Button>("you_key");
    handlers.keyboardPlayerToggle.IsBusy = SettingsManager.Settings.PlayerUsingKeyboard[0];
    handlers.gamepadPlayerToggle = this.controlsPage._MGA<Button>("new_using_bank_JS");
    handlers.gamepadPlayerToggle.IsBusy = SettingsManager.Settings.PlayerUsingGamepad[0];
    if (!this.controlsPageReady)
    {
      handlers.keyboardToggle.Ticked += new EventHandler<EventArgs>(handlers.OnKeyboardSlotEnabled);
      handlers.gamepadToggle.Ticked += new EventHandler<EventArgs>(handlers.OnKeyboardSlotDisabled);
      handlers.keyboardPlayerToggle.Ticked += new EventHandler<EventArgs>(handlers.OnKeyboardPlayerToggled);
      handlers.gamepadPlayerToggle.Ticked += new EventHandler<EventArgs>(handlers.OnGamepadPlayerToggled);
      // One BindingSlot per slot 0–3 carries its index into the shared handlers.
      for (int slot = 0; slot <= 3; ++slot)
      {
        MainScene.BindingSlot bindingSlot = new MainScene.BindingSlot();
        bindingSlot.parent = handlers;
        bindingSlot.slotIndex = slot;
        this.controlsPage._MGA<Button>("1085_rbtn_" + bindingSlot.slotIndex.ToString()).Ticked += new EventHandler<EventArgs>(bindingSlot.OnSlotToggled);
      }
      for (int key = 0; key < 10; ++key)
      {
        TextLabel label = this.controlsPage._MGA<TextLabel>("set_key_" + key.ToString());
        if (handlers.bindingClickHandler == null)
          handlers.bindingClickHandler = new EventHandler<EventArgs>(handlers.OnBindingClicked);
        label.Activated += handlers.bindingClickHandler;
      }
    }
    Button button = this.controlsPage._MGA<Button>("1128");
    if (!this.controlsPageReady)
      button.Ticked += new EventHandler<EventArgs>(handlers.OnRemoveFKeyChanged);
    button.IsBusy = SettingsManager.Settings.RemoveFKey;
    button = this.controlsPage._MGA<Button>("new_enable_forcefeedback");
    if (!this.controlsPageReady)
      button.Ticked += new EventHandler<EventArgs>(handlers.OnForceFeedbackChanged);
    button.IsBusy = SettingsManager.Settings.EnableForceFeedback;
    // The gamepad view is chosen only when at least one pad is connected and player 0 uses a
    // gamepad.
    bool usingGamepad = this.Input._HP() > 0 && SettingsManager.Settings.PlayerUsingGamepad[0];
    this.ShowBindings(0, !usingGamepad);
    this.controlsPageReady = true;
  }

  /// <summary>
  /// Sets flags[index] and, when enabling, clears other set flags from the start until at most
  /// maxEnabled remain. For [T,T,F,F] with index 2 and max 2, the count is 3, index 0 is cleared
  /// and the result is [F,T,T,F]. Disabling only clears the one flag.
  /// </summary>
  private void LimitEnabled(ref bool[] flags, int index, int maxEnabled, bool enabled)
  {
    flags[index] = enabled;
    int count = 0;
    for (int i = 0; i < flags.Length; ++i)
      count += flags[i] ? 1 : 0;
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

  /// <summary>
  /// Marks the player's slot button and sets the mode and usage buttons. The ten labels are filled
  /// from the flat arrays at slotButton.Id * 10 + key, so Id 2 and key 3 read index 23. Glyphs come
  /// from GetKeyGlyph or GetButtonGlyph depending on the mode.
  /// </summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  private void ShowBindings(int player, bool keyboard)
  {
    Button slotButton = this.controlsPage._MGA<Button>("1085_rbtn_" + player.ToString());
    (slotButton.Parent as Container).ResetBusyFlags();
    slotButton.IsBusy = true;
    this.controlsPage._MGA<Button>("1085").IsBusy = keyboard;
    this.controlsPage._MGA<Button>("1086").IsBusy = !keyboard;
    this.controlsPage._MGA<Button>("you_key").IsBusy = SettingsManager.Settings.PlayerUsingKeyboard[player];
    this.controlsPage._MGA<Button>("new_using_bank_JS").IsBusy = SettingsManager.Settings.PlayerUsingGamepad[player];
    for (int key = 0; key < 10; ++key)
    {
      TextLabel label = this.controlsPage._MGA<TextLabel>("set_key_" + key.ToString());
      int index = slotButton.Id * 10 + key;
      label.Text3 = keyboard ? this.GetKeyGlyph(SettingsManager.Settings.KeyboardBindings[index]).ToString() : this.GetButtonGlyph(SettingsManager.Settings.GamepadBindings[index]).ToString();
    }
  }

  /// <summary>
  /// Before a code is stored, every slot already holding it is cleared and its label reset to the
  /// unmapped glyph. Keyboard codes are searched across the whole KeyboardBindings array, gamepad
  /// codes only in the selected player's ten slots. Code 0, the clear action, is skipped.
  /// </summary>
  private void ClearDuplicateBinding(int code, bool keyboard)
  {
    if (code == 0)
      return;
    if (keyboard)
    {
      for (int index = 0; index < SettingsManager.Settings.KeyboardBindings.Length; ++index)
      {
        if ((int) SettingsManager.Settings.KeyboardBindings[index] == code)
        {
          this.ClearGlyphFromLabels(this.GetKeyGlyph((Keys) code));
          SettingsManager.Settings.KeyboardBindings[index] = Keys.None;
        }
      }
    }
    else
    {
      int start = this.GetSelectedPlayer() * 10;
      for (int index = start; index < start + 10; ++index)
      {
        if ((int) SettingsManager.Settings.GamepadBindings[index] == code)
        {
          this.ClearGlyphFromLabels(this.GetButtonGlyph((Buttons) code));
          SettingsManager.Settings.GamepadBindings[index] = default (Buttons);
        }
      }
    }
  }

  /// <summary>
  /// Returns the Id of the first busy slot button among slots 0–3, or -1 when none is busy. Callers
  /// multiply it by 10 to find a player's block of bindings.
  /// </summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  private int GetSelectedPlayer()
  {
    for (int index = 0; index <= 3; ++index)
    {
      Button button = this.controlsPage._MGA<Button>("1085_rbtn_" + index.ToString());
      if (button.IsBusy)
        return button.Id;
    }
    return -1;
  }

  /// <summary>
  /// Writes the option before changing the button. A locked button stores its Id as a boolean (0 is
  /// false, anything else true); otherwise the IsBusy value at the time of the click is stored. It
  /// then plays sound 7000, resets the parent's busy flags and inverts IsBusy.
  /// </summary>
  private void ToggleOption(object sender, ref bool option)
  {
    Button button = sender as Button;
    option = button.IsLocked ? Convert.ToBoolean(button.Id) : button.IsBusy;
    this.Audio.PlaySound(7000);
    (button.Parent as Container).ResetBusyFlags();
    button.IsBusy = !button.IsBusy;
  }

  /// <summary>
  /// Maps a key to its display character. Codes 65–90 return themselves, so Keys.A (65) gives 'A'.
  /// Number-row keys give their shifted symbols, and codes 96–105 give digits, so NumPad3 (99)
  /// gives '3'. Anything unlisted yields unmappedGlyph, which capture treats as not bindable.
  /// </summary>
  private char GetKeyGlyph(Keys key)
  {
    if ((int) key < 65)
    {
      switch (key)
      {
        case Keys.Space:
          return '\uF304';
        case Keys.PageUp:
          return '\uF302';
        case Keys.PageDown:
          return '\uF303';
        case Keys.End:
          return '\uF306';
        case Keys.Home:
          return '\uF305';
        case Keys.Left:
          return '←';
        case Keys.Up:
          return '↑';
        case Keys.Right:
          return '→';
        case Keys.Down:
          return '↓';
        case Keys.Insert:
          return '\uF30F';
        case Keys.Delete:
          return '\uF30E';
        case Keys.D0:
          return ')';
        case Keys.D1:
          return '!';
        case Keys.D2:
          return '@';
        case Keys.D3:
          return '#';
        case Keys.D4:
          return '$';
        case Keys.D5:
          return '%';
        case Keys.D6:
          return '^';
        case Keys.D7:
          return '&';
        case Keys.D8:
          return '*';
        case Keys.D9:
          return '(';
        default:
          return this.unmappedGlyph;
      }
    }
    if ((int) key <= 90)
      return (char) key;
    // Subtracts 96 and parses the one-digit string into a char.
    if ((int) key >= 96 && (int) key <= 105)
      return char.Parse(((int) key - 96).ToString());
    switch (key)
    {
      case Keys.Add:
        return '+';
      case Keys.Subtract:
        return '\uF312';
      case Keys.LeftShift:
        return '\uF30B';
      case Keys.RightShift:
        return '\uF30C';
      case Keys.LeftAlt:
        return '\uF307';
      case Keys.RightAlt:
        return '\uF308';
      case Keys.OemSemicolon:
        return ':';
      case Keys.OemPlus:
        return '+';
      case Keys.OemComma:
        return '<';
      case Keys.OemMinus:
        return '_';
      case Keys.OemPeriod:
        return '>';
      case Keys.OemQuestion:
        return '?';
      case Keys.OemOpenBrackets:
        return '{';
      case Keys.OemPipe:
        return '|';
      case Keys.OemCloseBrackets:
        return '}';
      case Keys.OemQuotes:
        return '"';
      case Keys.OemBackslash:
        return '|';
      default:
        return this.unmappedGlyph;
    }
  }

  /// <summary>
  /// Face buttons and the D-pad give readable characters, while sticks, triggers and shoulders give
  /// private-use glyphs. Every other button, including Back, which capture uses to clear, yields
  /// unmappedGlyph.
  /// </summary>
  private char GetButtonGlyph(Buttons button)
  {
    switch (button)
    {
      case Buttons.DPadUp:
        return '↑';
      case Buttons.DPadDown:
        return '↓';
      case Buttons.DPadLeft:
        return '←';
      case Buttons.DPadRight:
        return '→';
      case Buttons.A:
        return 'A';
      case Buttons.B:
        return 'B';
      case Buttons.X:
        return 'X';
      case Buttons.Y:
        return 'Y';
      case Buttons.LeftThumbstickUp:
        return '\uF314';
      case Buttons.LeftThumbstickDown:
        return '\uF315';
      case Buttons.LeftThumbstickLeft:
        return '\uF316';
      case Buttons.LeftThumbstickRight:
        return '\uF317';
      case Buttons.RightThumbstickUp:
        return '\uF318';
      case Buttons.RightThumbstickDown:
        return '\uF319';
      case Buttons.RightThumbstickLeft:
        return '\uF31A';
      case Buttons.RightThumbstickRight:
        return '\uF31B';
      case Buttons.LeftTrigger:
        return '\uF31C';
      case Buttons.LeftShoulder:
        return '\uF31D';
      case Buttons.RightShoulder:
        return '\uF31E';
      case Buttons.RightTrigger:
        return '\uF31F';
      default:
        return this.unmappedGlyph;
    }
  }

  /// <summary>
  /// Ignores activations within 250 ms of the last capture ending. Activating the label that is
  /// already capturing just ends the capture. Any other label ends the current capture and starts
  /// its own, with _a0 and InputEnabled off until EndCapture.
  /// </summary>
  private void BeginCapture(object sender, EventArgs e)
  {
    if ((double) this.captureTimer <= 250.0)
      return;
    bool sameLabel = this.capturingLabel == sender;
    this.EndCapture();
    if (sameLabel)
      return;
    this.Input._a0 = false;
    this.InputEnabled = false;
    this.capturingLabel = sender as TextLabel;
  }

  /// <summary>
  /// With no capture running it only nulls capturingLabel, so ShowPage and OnHidden can call it
  /// unconditionally. Otherwise it restores the label colour, resets captureTimer and turns input
  /// back on.
  /// </summary>
  private void EndCapture()
  {
    if (this.capturingLabel != null)
    {
      this.capturingLabel.TextColor = GridHelper.HighlightColor;
      this.captureTimer = 0.0f;
      this.Input._a0 = true;
      this.InputEnabled = true;
    }
    this.capturingLabel = (TextLabel) null;
  }

  /// <summary>
  /// Duplicates are cleared first, because ClearGlyphFromLabels matches label text and would blank
  /// the capturing label if it already showed the new glyph. The callback runs while capturingLabel
  /// is still set, since it receives that label. EndCapture comes last.
  /// </summary>
  private void AssignBinding(int code, char glyph, bool keyboard)
  {
    this.ClearDuplicateBinding(code, keyboard);
    Action<int, TextLabel> handler = this.keyAssigned;
    if (handler != null)
      handler(code, this.capturingLabel);
    this.capturingLabel.Text3 = glyph.ToString();
    this.EndCapture();
  }

  /// <summary>
  /// Insets the frame by 3 px, then maps the result through RenderOffset and RenderScale, with 2 px
  /// added to X when windowed. A frame at (100,50), sized 60x40, with offset 0 and scale 2 gives
  /// source (103,53,54,34) and scaled (206,106,108,68), with X 208 when windowed.
  /// </summary>
  private static void GetLayoutRects(Button frame, ref MainScene.LayoutRects rects)
  {
    rects.sourceRect = new Rectangle(frame.PositionX + 3, frame.PositionY + 3, frame.Width - 6, frame.Height - 6);
    rects.scaledRect = new Rectangle((int) (((float) rects.sourceRect.X + ScreenManager2.RenderOffset.X) * ScreenManager2.RenderScale.X), (int) (((float) rects.sourceRect.Y + ScreenManager2.RenderOffset.Y) * ScreenManager2.RenderScale.Y), (int) ((float) rects.sourceRect.Width * ScreenManager2.RenderScale.X), (int) ((float) rects.sourceRect.Height * ScreenManager2.RenderScale.Y));
    if (!ScreenManager2.FullScreen)
      rects.scaledRect.X += 2;
  }

  /// <summary>
  /// Draws map rows 6–10 into the frame, then places three sprites on the 22 px grid. With offset
  /// (-20,-12), the first two sit at origin + (2, 34), and the third at origin + (51, 34) flipped
  /// horizontally. The first and third are raised by their Center.Y less 1.
  /// </summary>
  private void DrawPreviewSprites(Button frame, ref MainScene.CursorDrawState state)
  {
    this.DrawLevelPreview(state.context, frame, state.offset, new Point(0, 5));
    Vector2 origin = new Vector2((float) (frame.PositionX + 3), (float) (frame.PositionY + 3));
    this.secondPreviewSprite.Position = new Vector2(origin.X + 22f + state.offset.X, origin.Y + 22f - state.offset.Y);
    this.secondPreviewSprite.StartIndex = 3;
    this.secondPreviewSprite.Draw(state.context, new Rectangle());
    this.firstPreviewSprite.Position = new Vector2(origin.X + 22f + state.offset.X, origin.Y + 22f - state.offset.Y - this.firstPreviewSprite.Center.Y + 1f);
    this.firstPreviewSprite.StartIndex = 3;
    this.firstPreviewSprite.Draw(state.context, new Rectangle());
    this.thirdPreviewSprite.Position = new Vector2(origin.X + 22f + 22f + 22f + state.offset.X + 5f, origin.Y + 22f - state.offset.Y - this.thirdPreviewSprite.Center.Y + 1f);
    this.thirdPreviewSprite.StartIndex = 5;
    this.thirdPreviewSprite.Effects = SpriteEffects.FlipHorizontally;
    this.thirdPreviewSprite.Draw(state.context, new Rectangle());
  }

  /// <summary>
  /// Runs from the help balloon's confirm callback. Uninitialize reopens through ApplyInputMode,
  /// which reloads the first page from the new defaults.
  /// </summary>
  private void ResetToDefaults()
  {
    SettingsManager.ResetToDefaults();
    this.Audio.ApplyVolumes();
    this.Uninitialize();
  }

  private void OnBalloonHelpToggled(object sender, EventArgs e) => this.ToggleOption(sender, ref SettingsManager.Settings.EnableBalloonHelp);

  /// <summary>
  /// Speed hotkey labels capture from the keyboard and store through cached static delegates.
  /// captureKeyboard is set after BeginCapture, before the next Update polls input.
  /// </summary>
  private void OnDecreaseKeyClicked(object sender, EventArgs e)
  {
    this.BeginCapture(sender, e);
    this.captureKeyboard = true;
    this.keyAssigned = MainScene.DelegateCache.decreaseSpeedHandler ?? (MainScene.DelegateCache.decreaseSpeedHandler = new Action<int, TextLabel>(MainScene.DelegateCache.instance.SetDecreaseSpeed));
  }

  private void OnIncreaseKeyClicked(object sender, EventArgs e)
  {
    this.BeginCapture(sender, e);
    this.captureKeyboard = true;
    this.keyAssigned = MainScene.DelegateCache.increaseSpeedHandler ?? (MainScene.DelegateCache.increaseSpeedHandler = new Action<int, TextLabel>(MainScene.DelegateCache.instance.SetIncreaseSpeed));
  }

  /// <summary>
  /// Both graphics buttons write UseTlrBlasting; ToggleOption decides the value from the button's
  /// lock state or its busy flag.
  /// </summary>
  private void OnColorGraphicsToggled(object sender, EventArgs e) => this.ToggleOption(sender, ref SettingsManager.Settings.UseTlrBlasting);

  private void OnTeleportGraphicsToggled(object sender, EventArgs e) => this.ToggleOption(sender, ref SettingsManager.Settings.UseTlrBlasting);

  private void OnSfxToggled(object sender, EventArgs e) => this.ToggleOption(sender, ref SettingsManager.Settings.PlaySfx);

  /// <summary>
  /// Enabling restarts the intro only when another track is current, then resumes playback.
  /// Disabling pauses the music.
  /// </summary>
  private void OnMusicToggled(object sender, EventArgs e)
  {
    this.ToggleOption(sender, ref SettingsManager.Settings.PlayMusic);
    if (SettingsManager.Settings.PlayMusic)
    {
      if (this.Audio.CurrentTrack != AudioManager.AudioTracks.Intro)
        this.Audio.PlayMusic(AudioManager.AudioTracks.Intro, true);
      this.Audio.ResumeMusic();
      return;
    }
    this.Audio.PauseMusic();
  }

  /// <summary>
  /// After PlayMidi is switched, the music is stopped and the intro is started again.
  /// </summary>
  private void OnMidiToggled(object sender, EventArgs e)
  {
    this.ToggleOption(sender, ref SettingsManager.Settings.PlayMidi);
    this.Audio.StopMusic();
    this.Audio.PlayMusic(AudioManager.AudioTracks.Intro, true);
  }

  /// <summary>
  /// Resets every set_key_ label on the controls page whose text matches the glyph, ignoring case,
  /// to the unmapped glyph. It matches by displayed text, not by binding index.
  /// </summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  private void ClearGlyphFromLabels(char glyph)
  {
    foreach (TextLabel label in this.controlsPage.children.OfType<TextLabel>())
    {
      if (label.Name.StartsWith("set_key_", StringComparison.InvariantCultureIgnoreCase) && string.Equals(label.Text3, glyph.ToString((IFormatProvider) CultureInfo.InvariantCulture), StringComparison.InvariantCultureIgnoreCase))
        label.Text3 = this.unmappedGlyph.ToString((IFormatProvider) CultureInfo.InvariantCulture);
    }
  }

  /// <summary>
  /// Single instance with lazily created static delegates for the two speed hotkeys. The label
  /// argument is ignored and the code is cast to Keys.
  /// </summary>
  [Serializable]
  private sealed class DelegateCache
  {
    public static readonly MainScene.DelegateCache instance = new MainScene.DelegateCache();
    public static Action<int, TextLabel> decreaseSpeedHandler;
    public static Action<int, TextLabel> increaseSpeedHandler;

    internal void SetDecreaseSpeed(int code, TextLabel label) => SettingsManager.Settings.DecreaseSpeed = (Keys) code;

    internal void SetIncreaseSpeed(int code, TextLabel label) => SettingsManager.Settings.IncreaseSpeed = (Keys) code;
  }

  /// <summary>
  /// Holder for the video page handlers. fullScreenOption is the window-size slider set in
  /// InitializeVideoPage.
  /// </summary>
  private sealed class DisplayOptionHandlers
  {
    public MainScene owner;
    public ScrollGame fullScreenOption;

    /// <summary>
    /// Stores the full-screen choice, then hides the size slider in full screen and sets the fixed
    /// caption colour, matching the rule in InitializeVideoPage.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void OnFullScreenChanged(object sender, EventArgs e)
    {
      this.owner.ToggleOption(sender, ref SettingsManager.Settings.FullScreen);
      this.fullScreenOption.IsVisible = !SettingsManager.Settings.FullScreen;
      this.owner.videoPage._MGA<TextLabel>("OG_game_speed_text_png").TextColor = !this.fullScreenOption.IsVisible ? new Color(123, 107, 83) : GridHelper.HighlightColor;
    }

    /// <summary>
    /// Runs on ScreenManager2.ScreenChanged and re-syncs the checkbox and slider with the actual
    /// mode. It colours og_aspect_text_png, whereas OnFullScreenChanged colours
    /// OG_game_speed_text_png.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void OnWindowModeChanged(object sender, EventArgs e)
    {
      this.owner.videoPage._MGA<Button>("og_fullscreen_checkbox_png").IsBusy = ScreenManager2.FullScreen;
      this.fullScreenOption.IsVisible = !ScreenManager2.FullScreen;
      this.owner.videoPage._MGA<TextLabel>("og_aspect_text_png").TextColor = !this.fullScreenOption.IsVisible ? new Color(123, 107, 83) : GridHelper.HighlightColor;
    }

    /// <summary>
    /// Applies stretching at once through ScaleToWindow as well as storing it.
    /// </summary>
    internal void OnStretchChanged(object sender, EventArgs e)
    {
      this.owner.ToggleOption(sender, ref SettingsManager.Settings.StretchFullScreen);
      ScreenManager2.ScaleToWindow = SettingsManager.Settings.StretchFullScreen;
    }

    internal void OnBilinearChanged(object sender, EventArgs e) => this.owner.ToggleOption(sender, ref SettingsManager.Settings.BilinearFiltering);

    internal void OnBilinearToggled(object sender, EventArgs e) => this.owner.ToggleOption(sender, ref SettingsManager.Settings.BilinearFiltering);
  }

  /// <summary>
  /// Shared state for the controls page. The busy flags of keyboardToggle and gamepadToggle define
  /// the current mode, read both when a capture starts and when its code is stored.
  /// </summary>
  private sealed class ControlOptionHandlers
  {
    public MainScene owner;
    public Button keyboardToggle;
    public Button gamepadToggle;
    public Button keyboardPlayerToggle;
    public Button gamepadPlayerToggle;
    public Action<int, TextLabel> bindingCallback;
    public EventHandler<EventArgs> bindingClickHandler;

    /// <summary>
    /// Only when force feedback is enabled does it call Input._Hm for player one with 1, 1 and 250.
    /// </summary>
    internal void OnForceFeedbackChanged(object sender, EventArgs e)
    {
      this.owner.ToggleOption(sender, ref SettingsManager.Settings.EnableForceFeedback);
      if (!SettingsManager.Settings.EnableForceFeedback)
        return;
      this.owner.Input._Hm(PlayerIndex.One, 1f, 1f, 250f);
    }

    internal void OnRemoveFKeyChanged(object sender, EventArgs e) => this.owner.ToggleOption(sender, ref SettingsManager.Settings.RemoveFKey);

    internal void OnKeyboardSlotEnabled(object sender, EventArgs e) => this.owner.ShowBindings(this.owner.GetSelectedPlayer(), true);

    internal void OnKeyboardSlotDisabled(object sender, EventArgs e) => this.owner.ShowBindings(this.owner.GetSelectedPlayer(), false);

    /// <summary>
    /// The mode is latched into captureKeyboard before BeginCapture runs. The storing callback is
    /// created on first use and reused afterwards.
    /// </summary>
    internal void OnBindingClicked(object sender, EventArgs e)
    {
      this.owner.captureKeyboard = this.keyboardToggle.IsBusy;
      this.owner.BeginCapture(sender, e);
      this.owner.keyAssigned = this.bindingCallback ?? (this.bindingCallback = new Action<int, TextLabel>(this.OnBindingKeyPressed));
    }

    /// <summary>
    /// The index is the selected player times 10 plus the label Id, so player 1 and label Id 4 give
    /// 14. With neither mode button busy nothing is stored.
    /// </summary>
    internal void OnBindingKeyPressed(int code, TextLabel label)
    {
      int index = this.owner.GetSelectedPlayer() * 10 + label.Id;
      if (this.keyboardToggle.IsBusy)
      {
        SettingsManager.Settings.KeyboardBindings[index] = (Keys) code;
      }
      else
      {
        if (!this.gamepadToggle.IsBusy)
          return;
        SettingsManager.Settings.GamepadBindings[index] = (Buttons) code;
      }
    }

    /// <summary>
    /// Flips the button first, then caps keyboard players at two through LimitEnabled, clearing
    /// earlier players if needed.
    /// </summary>
    internal void OnKeyboardPlayerToggled(object sender, EventArgs e)
    {
      this.keyboardPlayerToggle.IsBusy = !this.keyboardPlayerToggle.IsBusy;
      this.owner.LimitEnabled(ref SettingsManager.Settings.PlayerUsingKeyboard, this.owner.GetSelectedPlayer(), 2, this.keyboardPlayerToggle.IsBusy);
    }

    /// <summary>
    /// Caps gamepad players at the last seen pad count.
    /// </summary>
    internal void OnGamepadPlayerToggled(object sender, EventArgs e)
    {
      this.gamepadPlayerToggle.IsBusy = !this.gamepadPlayerToggle.IsBusy;
      this.owner.LimitEnabled(ref SettingsManager.Settings.PlayerUsingGamepad, this.owner.GetSelectedPlayer(), this.owner.lastGamePadCount, this.gamepadPlayerToggle.IsBusy);
    }
  }

  /// <summary>
  /// Selecting a slot shows the keyboard view when that player uses the keyboard, otherwise the
  /// gamepad view.
  /// </summary>
  private sealed class BindingSlot
  {
    public int slotIndex;
    public MainScene.ControlOptionHandlers parent;

    internal void OnSlotToggled(object sender, EventArgs e) => this.parent.owner.ShowBindings(this.slotIndex, SettingsManager.Settings.PlayerUsingKeyboard[this.slotIndex]);
  }

  /// <summary>
  /// Per-draw values shared by both video previews; the offset is applied to both frames.
  /// </summary>
  private struct CursorDrawState
  {
    public MainScene owner;
    public DrawContext context;
    public Vector2 offset;
  }

  /// <summary>
  /// sourceRect is the frame interior; scaledRect is the same area after RenderOffset and
  /// RenderScale.
  /// </summary>
  private struct LayoutRects
  {
    public Rectangle sourceRect;
    public Rectangle scaledRect;
  }
}
