/*
 * Polls the gamepad, mouse and keyboard on each game update and turns the raw states into queries
 * for the rest of the game, along with cursor drawing, key captions and controller vibration.
 * Update must run before any query in a frame. UpdateGamePad runs first because the mouse step
 * reads the fresh pad state to treat trigger releases as clicks, and it may move the OS pointer
 * from the left stick. Each of the three update steps moves the current state into the previous
 * one, so the just-pressed queries compare two snapshots and hold for a single update. The
 * instance registers itself as a game service, and Initialize needs a ContentLoader2 service for
 * the cursor art.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;

internal class InputManager : GameComponent
{
    /// <summary>
    /// One queued rumble order for one controller. UpdateVibration keeps it until Duration, counted
    /// down in milliseconds of game time, reaches zero or below.
    /// </summary>
    private class VibrationRequest
    {
        public PlayerIndex Player;

        public float LeftMotor;

        public float RightMotor;

        public float LeftTriggerMotor;

        public float RightTriggerMotor;

        public float Duration;
    }

    private MouseState previousMouse = Mouse.GetState();

    private KeyboardState currentKeyboard;

    private KeyboardState previousKeyboard;

    private MouseState currentMouse;

    /// <summary>
    /// Wheel reading from the previous update. IsScrollUp and IsScrollDown compare the live
    /// ScrollWheelValue against it, so a scroll reports for one update only.
    /// </summary>
    private int previousScrollValue = Mouse.GetState().ScrollWheelValue;

    /// <summary>
    /// leftHeld and rightHeld are level flags. Each is true while its mouse button is down or the
    /// matching pad trigger is above zero, and WasLeftClicked and WasRightClicked return them.
    /// </summary>
    private bool leftHeld;

    private bool rightHeld;

    /// <summary>
    /// leftClicked, rightClicked and middleClicked are set only on the update where the button is
    /// released, so they are true for one update per release.
    /// </summary>
    private bool leftClicked;

    /// <summary>
    /// Set instead of leftClicked on the update that completes a double click; WasDragEnded returns
    /// it.
    /// </summary>
    private bool doubleClicked;

    private bool rightClicked;

    private bool middleClicked;

    private bool isDoubleClick;

    /// <summary>
    /// awaitingDoubleClick and lastClickTime hold a pending first click. A second release within
    /// 250 ms of lastClickTime counts as a double click.
    /// </summary>
    private bool awaitingDoubleClick;

    private double lastClickTime;

    /// <summary>
    /// Cursor position in render space. It is recomputed at the end of each UpdateMouse, so during
    /// the button updates it still holds the previous update's value.
    /// </summary>
    private Point mousePosition;

    private Texture2D cursorTexture;

    private int cursorFrameIndex;

    private GamePadState currentGamePad;

    private GamePadState previousGamePad;

    /// <summary>
    /// Pointer position in window pixels, driven by the left thumbstick. When the stick is idle it
    /// is resynced to the mouse, so stick movement resumes from wherever the mouse left the
    /// pointer.
    /// </summary>
    private Vector2 gamePadCursor;

    /// <summary>
    /// Defers clearing the vibration queue to the next UpdateVibration.
    /// </summary>
    private bool vibrationResetRequested;

    private readonly List<VibrationRequest> vibrationRequests = new List<VibrationRequest>();

    /// <summary>
    /// When false, queued requests neither count down nor drive the motors.
    /// </summary>
    private bool vibrationActive = true;

    private bool isCursorDrawn;

    /// <summary>
    /// Render-space point captured when a press begins or a click is released. IsMouseOverWindow
    /// tests it, and ResetInputState zeroes it.
    /// </summary>
    private Point cursorOffset;

    private Point previousMousePosition;

    /// <summary>
    /// Gates the trigger-as-click logic and the stick cursor. UpdateGamePad forces it off when the
    /// platform is PlatformKind's default value.
    /// </summary>
    private bool isGamePadEnabled = true;

    private bool isInputLocked;

    private bool isMouseCaptured;

    /// <summary>
    /// Two cursor sprites: entry 0 normally and entry 1 while the left or right button or trigger
    /// is held. Initialize replaces this array with loaded data.
    /// </summary>
    private Frame[] cursorFrames = new Frame[2];

    public bool IsCursorDrawn
    {
        get
        {
            return isCursorDrawn;
        }
        set
        {
            isCursorDrawn = value;
        }
    }

    /// <summary>
    /// Built from the _ie and _sM members of frame 0, truncated toward zero by the int casts.
    /// </summary>
    public Point CursorOrigin => new Point((int)cursorFrames[0]._ie, (int)cursorFrames[0]._sM);

    public Point MousePosition
    {
        get
        {
            return mousePosition;
        }
        set
        {
            // Converts render space to window pixels by adding RenderOffset and then multiplying
            // by RenderScale. For example, value (100, 50), offset (10, 0) and scale (2, 2) move
            // the OS pointer to (220, 100). The stored mousePosition only changes on the next
            // UpdateMouse.
            Mouse.SetPosition((int)((value.X + ScreenManager2.RenderOffset.X) * ScreenManager2.RenderScale.X), (int)((value.Y + ScreenManager2.RenderOffset.Y) * ScreenManager2.RenderScale.Y));
        }
    }

    public Point CursorOffset
    {
        get
        {
            return cursorOffset;
        }
        private set
        {
            cursorOffset = value;
        }
    }

    public Point PreviousMousePosition
    {
        get
        {
            return previousMousePosition;
        }
        private set
        {
            previousMousePosition = value;
        }
    }

    public bool IsGamePadEnabled
    {
        get
        {
            return isGamePadEnabled;
        }
        set
        {
            isGamePadEnabled = value;
        }
    }

    public bool IsInputLocked
    {
        get
        {
            return isInputLocked;
        }
        private set
        {
            isInputLocked = value;
        }
    }

    public bool IsMouseCaptured
    {
        get
        {
            return isMouseCaptured;
        }
        private set
        {
            isMouseCaptured = value;
        }
    }

    public KeyboardState CurrentKeyboard => currentKeyboard;

    public KeyboardState PreviousKeyboard => previousKeyboard;

    public InputManager(Game game)
        : base(game)
    {
        // Registered under its own type so other components can fetch it from Game.Services. A
        // second instance in the same game would collide on that type key.
        game.Services.AddService(typeof(InputManager), this);
    }

    public override void Initialize()
    {
        base.Initialize();
        // A ContentLoader2 must be registered before this runs. The same id, 740, is loaded twice:
        // once as the texture and once as the frame array.
        ContentLoader2 obj = (ContentLoader2)base.Game.Services.GetService(typeof(ContentLoader2));
        cursorTexture = obj._zgA<Texture2D>(740);
        cursorFrames = obj._zgA<Frame[]>(740);
        // Both frames are rebuilt, keeping _ie and _sM and forcing _VgA to 21 and _Eh to 20. The
        // loaded array needs at least two entries or the index 1 access throws.
        cursorFrames[0] = new Frame
        {
            _ie = cursorFrames[0]._ie,
            _sM = cursorFrames[0]._sM,
            _VgA = 21,
            _Eh = 20
        };
        cursorFrames[1] = new Frame
        {
            _ie = cursorFrames[1]._ie,
            _sM = cursorFrames[1]._sM,
            _VgA = 21,
            _Eh = 20
        };
    }

    public override void Update(GameTime gameTime)
    {
        // Order matters. The mouse step reads currentGamePad triggers, so the pad must be polled
        // first, and the pad step reads currentMouse before it is refreshed.
        UpdateGamePad(gameTime);
        UpdateMouse(gameTime);
        UpdateKeyboard();
    }

    public void DrawCursor(DrawContext context)
    {
        if (IsCursorDrawn)
        {
            // Frame 1 is used while leftHeld or rightHeld is set, because those two methods return
            // the held flags; frame 0 is used otherwise.
            cursorFrameIndex = ((WasLeftClicked() || WasRightClicked()) ? 1 : 0);
            // Drawn at the raw window pointer read from Mouse.GetState rather than the
            // render-space MousePosition, scaled by RenderScale.
            context.Draw(cursorTexture, new Vector2(Mouse.GetState().X, Mouse.GetState().Y), cursorFrames[cursorFrameIndex]._Lf, Color.White, 0f, Vector2.Zero, ScreenManager2.RenderScale, SpriteEffects.None, 0f);
        }
    }

    public void ResetInputState()
    {
        // Clears the click and hold flags so that queries made before the next Update report
        // nothing.
        rightClicked = false;
        leftClicked = false;
        leftHeld = false;
        rightHeld = false;
        middleClicked = false;
        // Copying current into previous makes WasKeyJustPressed, IsAltEnterDown and the pad edge
        // queries see no change until a device changes again, so a press already reported is not
        // reported twice.
        previousMouse = currentMouse;
        CursorOffset = Point.Zero;
        previousKeyboard = currentKeyboard;
        previousGamePad = currentGamePad;
    }

    private void UpdateKeyboard()
    {
        previousKeyboard = currentKeyboard;
        currentKeyboard = Keyboard.GetState();
    }

    public bool WasKeyJustPressed(Keys key)
    {
        // With RemoveFKey set, F1 to F9 queries are redirected to the number row: F3 becomes D1 +
        // 2 = D3, which relies on both ranges being consecutive in Keys. F10 and above are
        // unchanged.
        if (SettingsManager.Settings.RemoveFKey)
        {
            if (key >= Keys.F1 && key <= Keys.F9)
            {
                key = Keys.D1 + (key - Keys.F1);
            }
        }
        // True only on the update where the key goes from up to down; holding it yields false
        // afterwards.
        if (currentKeyboard.IsKeyDown(key))
        {
            return !previousKeyboard.IsKeyDown(key);
        }
        return false;
    }

    public bool IsKeyDown(Keys key)
    {
        return currentKeyboard.IsKeyDown(key);
    }

    public bool WasKeyDown(Keys key)
    {
        return previousKeyboard.IsKeyDown(key);
    }

    public bool IsKeyUp(Keys key)
    {
        return currentKeyboard.IsKeyUp(key);
    }

    public bool IsPlatformModifierDown()
    {
        // On OSX the Windows keys act as the modifier; elsewhere either Control key does.
        if (SettingsManager.Platform == PlatformKind.OSX)
        {
            if (!currentKeyboard.IsKeyDown(Keys.LeftWindows))
            {
                return currentKeyboard.IsKeyDown(Keys.RightWindows);
            }
            return true;
        }
        if (!currentKeyboard.IsKeyDown(Keys.LeftControl))
        {
            return currentKeyboard.IsKeyDown(Keys.RightControl);
        }
        return true;
    }

    public bool IsShiftDown()
    {
        if (!currentKeyboard.IsKeyDown(Keys.LeftShift))
        {
            return currentKeyboard.IsKeyDown(Keys.RightShift);
        }
        return true;
    }

    public bool IsAltDown()
    {
        if (!currentKeyboard.IsKeyDown(Keys.LeftAlt))
        {
            return currentKeyboard.IsKeyDown(Keys.RightAlt);
        }
        return true;
    }

    public bool IsAnyKeyDown()
    {
        return currentKeyboard.GetPressedKeys().Length != 0;
    }

    /// <summary>
    /// The three keys are checked as held, not as edges, so this stays true for as long as one is
    /// down. Enter does not count while Alt is held. The IsMouseOverWindow fallback also counts any
    /// mouse release over the client area.
    /// </summary>
    public bool IsSelectPressed()
    {
        if (currentKeyboard.IsKeyDown(Keys.Space))
        {
            return true;
        }
        if (currentKeyboard.IsKeyDown(Keys.Enter) && !IsAltDown())
        {
            return true;
        }
        if (currentKeyboard.IsKeyDown(Keys.Escape))
        {
            return true;
        }
        if (IsButtonNewlyPressed(Buttons.B))
        {
            return true;
        }
        return IsMouseOverWindow();
    }

    /// <summary>
    /// Fires once per Enter press, and only if Alt is held at that moment.
    /// </summary>
    public bool IsAltEnterDown()
    {
        if (currentKeyboard.IsKeyDown(Keys.Enter))
        {
            if (!previousKeyboard.IsKeyDown(Keys.Enter))
            {
                return IsAltDown();
            }
            return false;
        }
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetKeyName(Keys key, bool shift)
    {
        // The digit, OEM and letter ranges don't overlap, so at most one of the three pieces is
        // non-empty and the concatenation is just that piece.
        string text = GetDigitKeyName(key, shift);
        text += GetOemKeyName(key, shift);
        if (key >= Keys.A && key <= Keys.Z)
        {
            // Letters are reported as their enum name in upper case, whatever the shift state.
            text += key.ToString().ToUpperInvariant();
        }
        if (!string.IsNullOrEmpty(text))
        {
            return text;
        }
        // Keys up to PageDown get a fixed caption for Escape, Space, PageUp and PageDown. Any
        // other key in that range falls back to its enum name.
        if (key <= Keys.PageDown)
        {
            if (key == Keys.Escape)
            {
                return Module.q<string>(1648380252);
            }
            switch (key)
            {
                case Keys.Space:
                    return Module.s<string>(-818153260);
                case Keys.PageUp:
                    return Module.t<string>(875581876);
                case Keys.PageDown:
                    return Module.r<string>(1729198055);
            }
            return key.ToString();
        }
        if (key == Keys.Add)
        {
            return Module.q<string>(-1713432477);
        }
        if (key == Keys.Subtract)
        {
            return Module.s<string>(445172747);
        }
        switch (key)
        {
            case Keys.LeftShift:
            case Keys.RightShift:
                return Module.s<string>(9818117);
            case Keys.LeftControl:
            case Keys.RightControl:
                // On OSX the Control keys are captioned with the ⌘ symbol; other platforms use the
                // Module.t caption.
                if (SettingsManager.Platform == PlatformKind.OSX)
                {
                    return "⌘";
                }
                return Module.t<string>(-771641648);
            case Keys.LeftAlt:
            case Keys.RightAlt:
                return Module.t<string>(-1756929229);
        }
        // Anything not handled above, such as function keys, uses its enum name.
        return key.ToString();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private string GetDigitKeyName(Keys key, bool shift)
    {
        // Without shift, the number row shows the enum name with the Module.s text removed. With
        // shift, each digit maps to its own caption, and D9 goes through the default branch.
        if (key >= Keys.D0 && key <= Keys.D9)
        {
            if (!shift)
            {
                return key.ToString().Replace(Module.s<string>(1852553524), string.Empty);
            }
            switch (key)
            {
                case Keys.D0:
                    return Module.s<string>(633560560);
                case Keys.D1:
                    return Module.r<string>(-543438405);
                case Keys.D2:
                    return Module.t<string>(-124938372);
                case Keys.D3:
                    return Module.q<string>(1460930576);
                case Keys.D4:
                    return Module.q<string>(-780277910);
                case Keys.D5:
                    return Module.q<string>(-1464864180);
                case Keys.D6:
                    return Module.t<string>(-1125458620);
                case Keys.D7:
                    return Module.p<string>(79698153);
                case Keys.D8:
                    return Module.q<string>(-1587101422);
                default:
                    return Module.t<string>(1845636790);
            }
        }
        if (key >= Keys.NumPad0 && key <= Keys.NumPad9)
        {
            // Numpad digits become their offset from NumPad0: NumPad7 − NumPad0 = 7, formatted
            // with the invariant culture to give "7".
            int num = key - Keys.NumPad0;
            return num.ToString(CultureInfo.InvariantCulture);
        }
        return string.Empty;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private string GetOemKeyName(Keys key, bool shift)
    {
        // Each OEM key has separate shifted and unshifted captions. Other keys return an empty
        // string, which GetKeyName treats as not handled here.
        switch (key)
        {
            case Keys.OemSemicolon:
                return shift ? Module.q<string>(523682196) : Module.q<string>(-1089964828);
            case Keys.OemPlus:
                return shift ? Module.t<string>(-2080280867) : Module.r<string>(1343796697);
            case Keys.OemComma:
                return shift ? Module.p<string>(-1847161133) : Module.q<string>(466657388);
            case Keys.OemMinus:
                return shift ? Module.p<string>(1580790289) : Module.q<string>(-1028846207);
            case Keys.OemPeriod:
                return shift ? Module.t<string>(-1851790862) : Module.t<string>(-201101707);
            case Keys.OemQuestion:
                return shift ? Module.p<string>(-1795083855) : Module.s<string>(1795569680);
            case Keys.OemTilde:
                return shift ? Module.r<string>(918623651) : Module.s<string>(1969711532);
            case Keys.OemOpenBrackets:
                return shift ? Module.t<string>(1168468180) : Module.p<string>(-1317239427);
            case Keys.OemPipe:
                return shift ? Module.s<string>(-1976972060) : Module.r<string>(668318027);
            case Keys.OemCloseBrackets:
                return shift ? Module.r<string>(1594102321) : Module.r<string>(-1564546745);
            case Keys.OemQuotes:
                return shift ? Module.r<string>(1844407945) : Module.t<string>(1491819818);
            case Keys.OemBackslash:
                return shift ? Module.q<string>(523682196) : Module.r<string>(1804636257);
            default:
                return string.Empty;
        }
    }

    private void UpdateMouse(GameTime gameTime)
    {
        // previousScrollValue is taken from currentMouse before it is replaced, so it holds the
        // last update's wheel reading.
        previousMouse = currentMouse;
        previousScrollValue = currentMouse.ScrollWheelValue;
        currentMouse = Mouse.GetState();
        // The button updates run after the new state is read but before mousePosition is
        // recomputed below, so whatever they capture from MousePosition is the previous update's
        // position.
        UpdateLeftButton(gameTime);
        UpdateRightButton();
        // A middle release sets middleClicked for this one update. The next update clears it,
        // because a new release edge needs a press in between.
        if (previousMouse.MiddleButton == ButtonState.Pressed && currentMouse.MiddleButton == ButtonState.Released)
        {
            if (!middleClicked)
            {
                CursorOffset = MousePosition;
            }
            middleClicked = true;
        }
        else
        {
            middleClicked = false;
        }
        // Window pixels become render space by dividing by RenderScale and subtracting the scaled
        // RenderArea offset. For example, X = 500, scale 2 and RenderArea.X = 100 give 500/2 −
        // 100/2 = 200. The int cast truncates.
        mousePosition = new Point((int)(currentMouse.X / ScreenManager2.RenderScale.X - ScreenManager2.RenderArea.X / ScreenManager2.RenderScale.X), (int)(currentMouse.Y / ScreenManager2.RenderScale.Y - ScreenManager2.RenderArea.Y / ScreenManager2.RenderScale.Y));
    }

    private void UpdateLeftButton(GameTime gameTime)
    {
        leftClicked = false;
        doubleClicked = false;
        // A release is either the mouse edge or, with the pad enabled and connected, the left
        // trigger dropping from any positive value to exactly 0.
        bool released = (currentMouse.LeftButton == ButtonState.Released && previousMouse.LeftButton == ButtonState.Pressed) || (IsGamePadEnabled && currentGamePad.IsConnected && currentGamePad.Triggers.Left == 0f && previousGamePad.Triggers.Left > 0f);
        // Example: a release at 1000 ms arms awaitingDoubleClick with lastClickTime 1000. A
        // release at 1200 ms (200 < 250) is a double click and disarms it. A release at 1300 ms
        // would instead count as a new single click and restart the window at 1300.
        isDoubleClick = awaitingDoubleClick && gameTime.TotalGameTime.TotalMilliseconds - lastClickTime < 250.0 && released;
        if (isDoubleClick)
        {
            awaitingDoubleClick = false;
            doubleClicked = true;
        }
        else if (released)
        {
            lastClickTime = gameTime.TotalGameTime.TotalMilliseconds;
            awaitingDoubleClick = true;
            leftClicked = true;
        }
        // On the first update of a press, the press point goes into both CursorOffset and
        // PreviousMousePosition. Later updates leave them alone until both the button and the
        // trigger are released.
        if (currentMouse.LeftButton == ButtonState.Pressed || (IsGamePadEnabled && currentGamePad.IsConnected && currentGamePad.Triggers.Left > 0f))
        {
            if (!leftHeld)
            {
                CursorOffset = MousePosition;
                PreviousMousePosition = MousePosition;
                leftHeld = true;
            }
        }
        else
        {
            leftHeld = false;
        }
    }

    private void UpdateRightButton()
    {
        bool triggerReleased = IsGamePadEnabled && currentGamePad.IsConnected && currentGamePad.Triggers.Right == 0f && previousGamePad.Triggers.Right > 0f;
        if ((previousMouse.RightButton == ButtonState.Pressed && currentMouse.RightButton == ButtonState.Released) || triggerReleased)
        {
            // CursorOffset is moved only when no left click was registered this same update.
            if (!leftClicked)
            {
                CursorOffset = MousePosition;
            }
            rightClicked = true;
        }
        else
        {
            rightClicked = false;
        }
        if (currentMouse.RightButton == ButtonState.Pressed || (IsGamePadEnabled && currentGamePad.IsConnected && currentGamePad.Triggers.Right > 0f))
        {
            // The press start is captured once, while rightHeld is set on each update the button
            // or trigger is down.
            if (!rightHeld)
            {
                CursorOffset = MousePosition;
                PreviousMousePosition = MousePosition;
            }
            rightHeld = true;
        }
        else
        {
            rightHeld = false;
        }
    }

    public bool ContainsMouse(Rectangle area)
    {
        // Tests the render-space MousePosition, so area must be in that same space.
        return area.Contains(MousePosition);
    }

    public bool IsNoInputHeld()
    {
        // Idle means both mouse buttons are up and, if a pad is connected, both triggers are at 0.
        // A disconnected pad counts as idle, and IsGamePadEnabled is not consulted.
        bool num = currentMouse.LeftButton == ButtonState.Released && currentMouse.RightButton == ButtonState.Released;
        bool flag = currentGamePad.IsConnected && currentGamePad.Triggers.Left == 0f && currentGamePad.Triggers.Right == 0f;
        bool flag2 = flag;
        if (!currentGamePad.IsConnected)
        {
            flag2 = true;
        }
        return num & flag2;
    }

    public bool IsMouseOverWindow()
    {
        // Can be true only on an update with a left, right or middle release; in full screen any
        // such release counts.
        bool result = leftClicked || rightClicked || middleClicked;
        if (!result)
        {
            return false;
        }
        if (ScreenManager2.FullScreen)
        {
            return true;
        }
        Rectangle bounds = base.Game.Window.ClientBounds;
        Rectangle bounds2 = base.Game.Window.ClientBounds;
        // CursorOffset is shifted by the window's location and then tested against the client
        // rectangle.
        return bounds.Contains(bounds2.Location + CursorOffset);
    }

    /// <summary>
    /// Returns the one-update left release flag, which stays false on a double-click release.
    /// </summary>
    public bool IsLeftClickHeld()
    {
        return leftClicked;
    }

    /// <summary>
    /// Returns the double-click flag set by UpdateLeftButton.
    /// </summary>
    public bool WasDragEnded()
    {
        return doubleClicked;
    }

    /// <summary>
    /// Returns leftHeld, which is true on each update the left button or left trigger is down.
    /// </summary>
    public bool WasLeftClicked()
    {
        return leftHeld;
    }

    /// <summary>
    /// Returns the one-update right release flag, set by the mouse or the right trigger.
    /// </summary>
    public bool IsRightClickHeld()
    {
        return rightClicked;
    }

    /// <summary>
    /// Returns rightHeld, which is true while the right button or trigger is down.
    /// </summary>
    public bool WasRightClicked()
    {
        return rightHeld;
    }

    /// <summary>
    /// Returns the one-update middle-button release flag.
    /// </summary>
    public bool IsMouseHeld()
    {
        return middleClicked;
    }

    public bool IsScrollUp()
    {
        // Any increase since the previous update counts, whatever its size. GetScrollValue minus
        // GetPreviousScrollValue gives this update's change.
        if (currentMouse.ScrollWheelValue <= previousScrollValue)
        {
            return false;
        }
        return true;
    }

    public bool IsScrollDown()
    {
        if (currentMouse.ScrollWheelValue >= previousScrollValue)
        {
            return false;
        }
        return true;
    }

    public int GetScrollValue()
    {
        return currentMouse.ScrollWheelValue;
    }

    public int GetPreviousScrollValue()
    {
        return previousScrollValue;
    }

    private void UpdateGamePad(GameTime gameTime)
    {
        previousGamePad = currentGamePad;
        // Only PlayerIndex.One drives the cursor and the edge queries.
        currentGamePad = GamePad.GetState(PlayerIndex.One);
        Vector2 vector = currentGamePad.ThumbSticks.Left;
        // Stick Y is positive upward while window Y grows downward, so it is flipped.
        vector.Y *= -1f;
        // Diagonals can exceed length 1. Scaling them to unit length keeps diagonal speed equal to
        // straight speed: (1, 1) becomes about (0.707, 0.707).
        if (vector.LengthSquared() > 1f)
        {
            vector.Normalize();
        }
        // Speed is GamepadCursorSpeed × 1000 pixels per second, scaled per axis by RenderScale.
        // With speed 0.5, scale 1, a full-right stick and 1/60 s per update, the pointer moves
        // about 8.3 pixels per update.
        gamePadCursor += vector * (SettingsManager.Settings.GamepadCursorSpeed * 1000f * ScreenManager2.RenderScale) * (float)gameTime.ElapsedGameTime.TotalSeconds;
        // Clamped to the client area's width and height.
        gamePadCursor.X = MathHelper.Clamp(gamePadCursor.X, 0f, base.Game.Window.ClientBounds.Width);
        gamePadCursor.Y = MathHelper.Clamp(gamePadCursor.Y, 0f, base.Game.Window.ClientBounds.Height);
        // This check runs on every update, so on the default platform setting IsGamePadEnabled
        // back to true only lasts until the next update.
        if (SettingsManager.Platform == default(PlatformKind))
        {
            IsGamePadEnabled = false;
        }
        // The OS pointer moves only while the stick is deflected. Otherwise gamePadCursor follows
        // currentMouse, which still holds last update's state here.
        if (IsGamePadEnabled && currentGamePad.IsConnected && vector != Vector2.Zero)
        {
            Mouse.SetPosition((int)gamePadCursor.X, (int)gamePadCursor.Y);
        }
        else
        {
            gamePadCursor.X = currentMouse.X;
            gamePadCursor.Y = currentMouse.Y;
        }
        // Vibration runs from here, so requests age only while Update runs.
        UpdateVibration(gameTime);
    }

    /// <summary>
    /// Maps Escape to B and the arrow keys to the D-pad, reporting only a fresh press. Other keys
    /// return false without reading the pad.
    /// </summary>
    public bool IsKeyMappedGamePadDown(Keys key)
    {
        Buttons button;
        switch (key)
        {
            case Keys.Escape:
                button = Buttons.B;
                break;
            case Keys.Left:
                button = Buttons.DPadLeft;
                break;
            case Keys.Right:
                button = Buttons.DPadRight;
                break;
            case Keys.Up:
                button = Buttons.DPadUp;
                break;
            case Keys.Down:
                button = Buttons.DPadDown;
                break;
            default:
                return false;
        }
        if (!currentGamePad.IsConnected)
        {
            return false;
        }
        if (currentGamePad.IsButtonDown(button))
        {
            return !previousGamePad.IsButtonDown(button);
        }
        return false;
    }

    public bool IsButtonNewlyPressed(Buttons button)
    {
        if (currentGamePad.IsConnected)
        {
            return currentGamePad.IsButtonDown(button) && !previousGamePad.IsButtonDown(button);
        }
        return false;
    }

    /// <summary>
    /// Ordinary buttons defer to GamePadState. The eight thumbstick directions are recomputed here,
    /// using a dead zone from settings clamped to 0 to 1.
    /// </summary>
    public bool IsGamePadButtonDown(GamePadState state, Buttons button)
    {
        bool flag = false;
        bool flag2 = false;
        if (button == Buttons.LeftThumbstickLeft || button == Buttons.LeftThumbstickRight || button == Buttons.LeftThumbstickUp || button == Buttons.LeftThumbstickDown)
        {
            flag = true;
        }
        else if (button == Buttons.RightThumbstickLeft || button == Buttons.RightThumbstickRight || button == Buttons.RightThumbstickUp || button == Buttons.RightThumbstickDown)
        {
            flag2 = true;
        }
        if (!(flag | flag2))
        {
            return state.IsButtonDown(button);
        }
        Vector2 vector = flag ? state.ThumbSticks.Left : state.ThumbSticks.Right;
        float num = Math.Abs(vector.X);
        float num2 = Math.Abs(vector.Y);
        float deadZone = MathHelper.Clamp(SettingsManager.Settings.DeadZoneThreshold, 0f, 1f);
        bool result = false;
        // Only the dominant axis can report, so a diagonal never counts as two directions, and
        // ties go to the vertical axis. Example: stick (0.6, −0.3) with dead zone 0.25 has |x| 0.6
        // > 0.3 and > 0.25, so Right is true and Down is false.
        if (num > num2)
        {
            if (num > deadZone)
            {
                if (button == Buttons.LeftThumbstickLeft || button == Buttons.RightThumbstickLeft)
                {
                    result = vector.X < 0f;
                }
                if (button == Buttons.LeftThumbstickRight || button == Buttons.RightThumbstickRight)
                {
                    result = vector.X > 0f;
                }
            }
        }
        else if (num2 > deadZone)
        {
            if (button == Buttons.LeftThumbstickUp || button == Buttons.RightThumbstickUp)
            {
                result = vector.Y > 0f;
            }
            if (button == Buttons.LeftThumbstickDown || button == Buttons.RightThumbstickDown)
            {
                result = vector.Y < 0f;
            }
        }
        return result;
    }

    /// <summary>
    /// Lazily yields the held buttons in this fixed order, so a caller taking the first result gets
    /// the earliest listed button, for example DPadDown before B. Thumbstick directions use
    /// GamePadState's own test, not the dead zone of IsGamePadButtonDown.
    /// </summary>
    public IEnumerable<Buttons> GetPressedButtons(GamePadState state)
    {
        if (state.IsButtonDown(Buttons.DPadDown))
        {
            yield return Buttons.DPadDown;
        }
        if (state.IsButtonDown(Buttons.B))
        {
            yield return Buttons.B;
        }
        if (state.IsButtonDown(Buttons.X))
        {
            yield return Buttons.X;
        }
        if (state.IsButtonDown(Buttons.DPadUp))
        {
            yield return Buttons.DPadUp;
        }
        if (state.IsButtonDown(Buttons.LeftTrigger))
        {
            yield return Buttons.LeftTrigger;
        }
        if (state.IsButtonDown(Buttons.LeftShoulder))
        {
            yield return Buttons.LeftShoulder;
        }
        if (state.IsButtonDown(Buttons.DPadRight))
        {
            yield return Buttons.DPadRight;
        }
        if (state.IsButtonDown(Buttons.RightShoulder))
        {
            yield return Buttons.RightShoulder;
        }
        if (state.IsButtonDown(Buttons.DPadLeft))
        {
            yield return Buttons.DPadLeft;
        }
        if (state.IsButtonDown(Buttons.Back))
        {
            yield return Buttons.Back;
        }
        if (state.IsButtonDown(Buttons.LeftStick))
        {
            yield return Buttons.LeftStick;
        }
        if (state.IsButtonDown(Buttons.A))
        {
            yield return Buttons.A;
        }
        if (state.IsButtonDown(Buttons.LeftThumbstickLeft))
        {
            yield return Buttons.LeftThumbstickLeft;
        }
        if (state.IsButtonDown(Buttons.Y))
        {
            yield return Buttons.Y;
        }
        if (state.IsButtonDown(Buttons.LeftThumbstickUp))
        {
            yield return Buttons.LeftThumbstickUp;
        }
        if (state.IsButtonDown(Buttons.RightStick))
        {
            yield return Buttons.RightStick;
        }
        if (state.IsButtonDown(Buttons.LeftThumbstickRight))
        {
            yield return Buttons.LeftThumbstickRight;
        }
        if (state.IsButtonDown(Buttons.RightThumbstickDown))
        {
            yield return Buttons.RightThumbstickDown;
        }
        if (state.IsButtonDown(Buttons.RightThumbstickLeft))
        {
            yield return Buttons.RightThumbstickLeft;
        }
        if (state.IsButtonDown(Buttons.LeftThumbstickDown))
        {
            yield return Buttons.LeftThumbstickDown;
        }
        if (state.IsButtonDown(Buttons.RightTrigger))
        {
            yield return Buttons.RightTrigger;
        }
        if (state.IsButtonDown(Buttons.RightThumbstickRight))
        {
            yield return Buttons.RightThumbstickRight;
        }
        if (state.IsButtonDown(Buttons.Start))
        {
            yield return Buttons.Start;
        }
        if (state.IsButtonDown(Buttons.RightThumbstickUp))
        {
            yield return Buttons.RightThumbstickUp;
        }
    }

    public void SetLightBar(PlayerIndex player, Color color)
    {
        GamePad.SetLightBarEXT(player, color);
    }

    public int CountConnectedGamePads()
    {
        int num = 0;
        // Polls the four player slots.
        for (int i = 0; i < 4; i++)
        {
            GamePadState state = GamePad.GetState((PlayerIndex)i);
            if (state.IsConnected)
            {
                num++;
            }
        }
        return num;
    }

    private void UpdateVibration(GameTime gameTime)
    {
        // While paused, durations don't count down, so queued requests survive the pause.
        if (vibrationActive)
        {
            foreach (VibrationRequest current in vibrationRequests)
            {
                // Duration is counted in milliseconds.
                current.Duration -= gameTime.ElapsedGameTime.Milliseconds;
            }
        }
        // Expired requests are dropped even while paused. A request added with zero or negative
        // duration is removed on the next update without ever being applied.
        vibrationRequests.RemoveAll((VibrationRequest request) => request.Duration <= 0f);
        // The reset runs after the countdown and expiry pass of the same update.
        if (vibrationResetRequested)
        {
            vibrationRequests.Clear();
            vibrationResetRequested = false;
        }
        // With force feedback off, the method returns before any motor is written.
        if (!SettingsManager.Settings.EnableForceFeedback)
        {
            return;
        }
        for (int i = 0; i < 4; i++)
        {
            PlayerIndex player = (PlayerIndex)i;
            float num = 0f;
            float num2 = 0f;
            float num3 = 0f;
            float num4 = 0f;
            // When paused, every player's motors get 0 while the requests stay queued.
            if (vibrationActive)
            {
                foreach (VibrationRequest current in vibrationRequests)
                {
                    if (current.Player == player)
                    {
                        // Overlapping requests combine by per-motor maximum. For player One with
                        // (0.3, 0.8) and (0.6, 0.2) active, SetVibration receives 0.6 and 0.8.
                        num = Math.Max(num, current.LeftMotor);
                        num2 = Math.Max(num2, current.RightMotor);
                        num3 = Math.Max(num3, current.LeftTriggerMotor);
                        num4 = Math.Max(num4, current.RightTriggerMotor);
                    }
                }
            }
            // All four player slots are written on each update, so a player with no requests gets
            // zeros.
            GamePad.SetVibration(player, num, num2);
            GamePad.SetTriggerVibrationEXT(player, num3, num4);
        }
    }

    /// <summary>
    /// Trigger motors stay at 0, and duration is in milliseconds, as UpdateVibration counts it.
    /// </summary>
    public void AddVibration(PlayerIndex player, float leftMotor, float rightMotor, float duration)
    {
        VibrationRequest item = new VibrationRequest
        {
            Player = player,
            LeftMotor = leftMotor,
            RightMotor = rightMotor,
            Duration = duration
        };
        vibrationRequests.Add(item);
    }

    /// <summary>
    /// Same as AddVibration, but also drives the trigger motors.
    /// </summary>
    public void AddTriggerVibration(PlayerIndex player, float leftMotor, float rightMotor, float leftTriggerMotor, float rightTriggerMotor, float duration)
    {
        VibrationRequest item = new VibrationRequest
        {
            Player = player,
            LeftMotor = leftMotor,
            RightMotor = rightMotor,
            LeftTriggerMotor = leftTriggerMotor,
            RightTriggerMotor = rightTriggerMotor,
            Duration = duration
        };
        vibrationRequests.Add(item);
    }

    /// <summary>
    /// Takes effect at the next UpdateVibration, which then sends zeros.
    /// </summary>
    public void PauseVibration()
    {
        vibrationActive = false;
    }

    public void ResumeVibration()
    {
        vibrationActive = true;
    }

    /// <summary>
    /// The queue is emptied on the next UpdateVibration, after that update's countdown. This call
    /// also lifts any pause.
    /// </summary>
    public void RequestVibrationReset()
    {
        vibrationResetRequested = true;
        vibrationActive = true;
    }
}
