/*
 * Polls the keyboard, the mouse and the first gamepad once per frame as a game component, keeping
 * current and previous snapshots so callers can ask for edges (a key newly down, a button just
 * released) as well as held states. Update polls the gamepad first, then the mouse, then the
 * keyboard; the mouse step reads the gamepad snapshot taken just before it, so the triggers act as
 * mouse buttons, and the stick can move the system pointer. Pointer positions are converted from
 * window pixels into game coordinates through DisplayManager scale and viewport. It also builds
 * key labels, draws a two-frame cursor sprite and merges timed rumble requests into per-player
 * motor levels.
 */
using LodeRunner;

internal class InputHandler : Microsoft.Xna.Framework.GameComponent {
	/// <summary>
	/// Keyboard snapshot from the latest Update; UpdateKeyboard shifts it into previousKeyboard
	/// before re-polling, and edge queries compare the two.
	/// </summary>
	private Microsoft.Xna.Framework.Input.KeyboardState currentKeyboard;
	private Microsoft.Xna.Framework.Input.KeyboardState previousKeyboard;
	private Microsoft.Xna.Framework.Input.MouseState currentMouse;
	/// <summary>
	/// True while the left mouse button or, with the gamepad cursor on, the left trigger is down;
	/// its false-to-true change is what records PressPosition.
	/// </summary>
	private bool leftHeld;
	private bool rightHeld;
	/// <summary>
	/// leftClicked, doubleClicked, rightClicked and middleClicked describe release edges and hold
	/// only until the next Update recomputes them.
	/// </summary>
	private bool leftClicked;
	private bool doubleClicked;
	private bool rightClicked;
	private bool middleClicked;
	private bool doubleClickDetected;
	/// <summary>
	/// Set by a single left release and cleared when a second release within 250 ms turns it into a
	/// double click.
	/// </summary>
	private bool clickPending;
	private double lastClickTime;
	/// <summary>
	/// Pointer in game coordinates, recomputed at the end of each UpdateMouse.
	/// </summary>
	private Microsoft.Xna.Framework.Point pointerPosition;
	private Microsoft.Xna.Framework.Graphics.Texture2D cursorTexture;
	/// <summary>
	/// 0 for the idle cursor frame, 1 while either mouse button is held.
	/// </summary>
	private int cursorFrame;
	private Microsoft.Xna.Framework.Input.GamePadState currentGamePad;
	private Microsoft.Xna.Framework.Input.GamePadState previousGamePad;
	/// <summary>
	/// Gamepad-driven pointer in window pixels, moved by the left stick and clamped to the client
	/// area.
	/// </summary>
	private Microsoft.Xna.Framework.Vector2 gamePadCursor;
	/// <summary>
	/// Lets ResetRumble ask for a clear that UpdateRumble performs on its next run.
	/// </summary>
	private bool rumbleResetRequested;
	private bool isEnabled;
	private Microsoft.Xna.Framework.Point lastClickPosition;
	private Microsoft.Xna.Framework.Point pressPosition;
	private bool isPointerLocked;
	private bool hasPendingInput;
	/// <summary>
	/// Seeded from the live mouse at construction so the first Update does not see a release edge
	/// against an all-released default state.
	/// </summary>
	private Microsoft.Xna.Framework.Input.MouseState previousMouse = InputHandler.GetMouseState();
	private int previousScrollValue = InputHandler.GetMouseState().ScrollWheelValue;
	/// <summary>
	/// Replaced in Initialize by the loaded array; frames 0 and 1 index it by cursorFrame.
	/// </summary>
	private Element[] cursorFrames = new Element[2];
	/// <summary>
	/// Active rumble requests; several can run at once and are combined per player by taking the
	/// maximum of each channel.
	/// </summary>
	private readonly System.Collections.Generic.List<RumbleEntry> rumbles = new System.Collections.Generic.List<RumbleEntry>();
	private bool rumbleEnabled = true;
	private bool useGamePadCursor = true;

	/// <summary>
	/// Registers itself under its own type so other components can fetch it from Game.Services.
	/// </summary>
	public InputHandler(Microsoft.Xna.Framework.Game game) : base(game) {
		game.Services.AddService(typeof(InputHandler), this);
	}

	/// <summary>
	/// Calls base initialization first, then pulls the AssetLoader service, so that service must
	/// already be registered. Texture and frame array come from the same asset id, and the array
	/// must hold at least two entries. Each frame keeps its loaded X and Y but gets a fixed 21 by
	/// 20 size.
	/// </summary>
	public override void Initialize() {
		this.InitializeBase();
		AssetLoader loader = (AssetLoader)this.Game.Services.GetService(typeof(AssetLoader));
		this.cursorTexture = loader.Load<Microsoft.Xna.Framework.Graphics.Texture2D>(740);
		this.cursorFrames = loader.Load<Element[]>(740);
		this.cursorFrames[0] = new Element { X = this.cursorFrames[0].X, Y = this.cursorFrames[0].Y, Width = 21, Height = 20 };
		this.cursorFrames[1] = new Element { X = this.cursorFrames[1].X, Y = this.cursorFrames[1].Y, Width = 21, Height = 20 };
	}

	/// <summary>
	/// Order matters: the gamepad is polled before the mouse, so trigger-as-button checks in
	/// UpdateLeftButton and UpdateRightButton see this frame's trigger values.
	/// </summary>
	public override void Update(Microsoft.Xna.Framework.GameTime gameTime) {
		this.UpdateGamePad(gameTime);
		this.UpdateMouse(gameTime);
		this.UpdateKeyboard();
	}

	/// <summary>
	/// Does nothing unless IsEnabled. The sprite is drawn at the raw mouse position in window
	/// pixels, not at PointerPosition, with a zero origin so its top-left corner sits on the
	/// pointer, and is scaled by DisplayManager.Scale. The caller must have begun the batch.
	/// </summary>
	public void DrawCursor(TextSpriteBatch sb) {
		if (this.IsEnabled) {
			this.cursorFrame = ((this.IsLeftButtonHeld() || this.IsRightButtonHeld()) ? 1 : 0);
			InputHandler.DrawSprite(
				sb,
				this.cursorTexture,
				new Microsoft.Xna.Framework.Vector2((float)InputHandler.GetMouseState().X, (float)InputHandler.GetMouseState().Y),
				new System.Nullable<Microsoft.Xna.Framework.Rectangle>(this.cursorFrames[this.cursorFrame].Bounds),
				Microsoft.Xna.Framework.Color.White,
				0f,
				Microsoft.Xna.Framework.Vector2.Zero,
				DisplayManager.Scale,
				Microsoft.Xna.Framework.Graphics.SpriteEffects.None,
				0f
			);
		}
	}

	/// <summary>
	/// Clears click and held flags and copies each current snapshot into its previous one, so every
	/// edge query (key, mouse or gamepad button) reports false until input really changes again.
	/// doubleClicked, clickPending and previousScrollValue are left as they are.
	/// </summary>
	public void ResetInputState() {
		this.leftClicked = false;
		this.rightClicked = false;
		this.middleClicked = false;
		this.leftHeld = false;
		this.rightHeld = false;
		this.LastClickPosition = Microsoft.Xna.Framework.Point.Zero;
		this.previousMouse = this.currentMouse;
		this.previousKeyboard = this.currentKeyboard;
		this.previousGamePad = this.currentGamePad;
	}

	private void UpdateKeyboard() {
		this.previousKeyboard = this.currentKeyboard;
		this.currentKeyboard = InputHandler.GetKeyboardState();
	}

	/// <summary>
	/// With the RemoveFKey setting on, F1 to F9 are remapped by enum offset to the number row: F3
	/// gives F3 minus F1 = 2, then D1 plus 2 = D3. This relies on both ranges being contiguous in
	/// the Keys enum.
	/// </summary>
	public bool WasKeyPressed(Microsoft.Xna.Framework.Input.Keys key) {
		if (SettingsStore.CurrentSettings.RemoveFKey) {
			if (key >= Microsoft.Xna.Framework.Input.Keys.F1 && key <= Microsoft.Xna.Framework.Input.Keys.F9) {
				key = key - Microsoft.Xna.Framework.Input.Keys.F1 + Microsoft.Xna.Framework.Input.Keys.D1;
			}
		}

		// This is true only on the first frame the key is down.
		if (this.currentKeyboard.IsKeyDown(key)) {
			return !this.previousKeyboard.IsKeyDown(key);
		}
		return false;
	}

	/// <summary>
	/// Level check against the current snapshot, true on every frame the key is held.
	/// </summary>
	public bool IsKeyDown(Microsoft.Xna.Framework.Input.Keys key) {
		return this.currentKeyboard.IsKeyDown(key);
	}

	public bool WasKeyDown(Microsoft.Xna.Framework.Input.Keys key) {
		return this.previousKeyboard.IsKeyDown(key);
	}

	public bool IsKeyUp(Microsoft.Xna.Framework.Input.Keys key) {
		return this.currentKeyboard.IsKeyUp(key);
	}

	/// <summary>
	/// On OSX the Left and Right Windows keys are checked, on every other platform the Control
	/// keys.
	/// </summary>
	public bool IsMacCommandHeld() {
		if (SettingsStore.CurrentPlatform == PlatformKind.OSX) {
			return this.currentKeyboard.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.LeftWindows) || this.currentKeyboard.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.RightWindows);
		}
		return this.currentKeyboard.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.LeftControl) || this.currentKeyboard.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.RightControl);
	}

	public bool IsShiftHeld() {
		return this.currentKeyboard.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.LeftShift) || this.currentKeyboard.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.RightShift);
	}

	public bool IsAltHeld() {
		return this.currentKeyboard.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.LeftAlt) || this.currentKeyboard.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.RightAlt);
	}

	/// <summary>
	/// True while any key at all is held, not only on the frame it went down.
	/// </summary>
	public bool AnyKeyPressed() {
		return this.currentKeyboard.GetPressedKeys().Length != 0;
	}

	/// <summary>
	/// Enter edge that also requires Alt to be held, so a plain Enter press returns false.
	/// </summary>
	public bool IsEnterPressed() {
		return this.currentKeyboard.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Enter) && !this.previousKeyboard.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Enter) && this.IsAltHeld();
	}

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	public string GetKeyLabel(Microsoft.Xna.Framework.Input.Keys key, bool shift) {
		string res = this.GetDigitLabel(key, shift);
		res += this.GetOemLabel(key, shift);
		if (key >= Microsoft.Xna.Framework.Input.Keys.A && key <= Microsoft.Xna.Framework.Input.Keys.Z) {
			res += shift ? key.ToString() : key.ToString().ToUpperInvariant();
		}

		if (!string.IsNullOrEmpty(res)) {
			return res;
		}

		// Keys up to PageDown are handled here: Escape, Space, PageUp and PageDown get stored
		// labels, other low keys such as Tab or Enter use the enum name.
		if (key <= Microsoft.Xna.Framework.Input.Keys.PageDown) {
			if (key == Microsoft.Xna.Framework.Input.Keys.Escape) return Module.n<string>(925876847);
			switch (key) {
			case Microsoft.Xna.Framework.Input.Keys.Space: return Module.q<string>(348510025);
			case Microsoft.Xna.Framework.Input.Keys.PageUp: return Module.o<string>(-1829193854);
			case Microsoft.Xna.Framework.Input.Keys.PageDown: return Module.o<string>(-813762120);
			}
			return key.ToString();
		}

		if (key == Microsoft.Xna.Framework.Input.Keys.Add) return Module.r<string>(173942508);
		if (key == Microsoft.Xna.Framework.Input.Keys.Subtract) return Module.p<string>(610098797);

		switch (key) {
		case Microsoft.Xna.Framework.Input.Keys.LeftShift:
		case Microsoft.Xna.Framework.Input.Keys.RightShift: return Module.q<string>(431964640);
		case Microsoft.Xna.Framework.Input.Keys.LeftControl:
		// On OSX the Control keys are labelled with the command symbol, formatted with the
		// invariant culture; elsewhere a stored label is used.
		case Microsoft.Xna.Framework.Input.Keys.RightControl: return SettingsStore.CurrentPlatform != PlatformKind.OSX ? Module.r<string>(-1416233175) : '⌘'.ToString(InputHandler.InvariantCulture());
		case Microsoft.Xna.Framework.Input.Keys.LeftAlt:
		case Microsoft.Xna.Framework.Input.Keys.RightAlt: return Module.p<string>(-687585591);
		}

		return key.ToString();
	}

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	private string GetDigitLabel(Microsoft.Xna.Framework.Input.Keys key, bool shift) {
		if (key >= Microsoft.Xna.Framework.Input.Keys.D0 && key <= Microsoft.Xna.Framework.Input.Keys.D9) {
			if (shift) {
				switch (key) {
				case Microsoft.Xna.Framework.Input.Keys.D0: return Module.q<string>(281928005);
				case Microsoft.Xna.Framework.Input.Keys.D1: return Module.o<string>(1450341708);
				case Microsoft.Xna.Framework.Input.Keys.D2: return Module.q<string>(-358349419);
				case Microsoft.Xna.Framework.Input.Keys.D3: return Module.o<string>(-1047002480);
				case Microsoft.Xna.Framework.Input.Keys.D4: return Module.r<string>(1287201209);
				case Microsoft.Xna.Framework.Input.Keys.D5: return Module.p<string>(1724995298);
				case Microsoft.Xna.Framework.Input.Keys.D6: return Module.p<string>(-669416412);
				case Microsoft.Xna.Framework.Input.Keys.D7: return Module.n<string>(-279101941);
				case Microsoft.Xna.Framework.Input.Keys.D8: return Module.p<string>(1194800816);
				case Microsoft.Xna.Framework.Input.Keys.D9: return Module.q<string>(1222278699);
				}
			}
			string s = key.ToString();
			return s.Replace(Module.o<string>(434909974), string.Empty);
		}

		if (key >= Microsoft.Xna.Framework.Input.Keys.NumPad0 && key <= Microsoft.Xna.Framework.Input.Keys.NumPad9) {
			int digit = key - Microsoft.Xna.Framework.Input.Keys.NumPad0;
			return digit.ToString(InputHandler.InvariantCulture());
		}

		return string.Empty;
	}

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	private string GetOemLabel(Microsoft.Xna.Framework.Input.Keys key, bool shift) {
		switch (key) {
		case Microsoft.Xna.Framework.Input.Keys.OemSemicolon:
			return !shift ? Module.n<string>(1302878791) : Module.n<string>(511888425);
		case Microsoft.Xna.Framework.Input.Keys.OemPlus:
			return !shift ? Module.r<string>(-304331703) : Module.r<string>(173942508);
		case Microsoft.Xna.Framework.Input.Keys.OemComma:
			return !shift ? Module.n<string>(1679880735) : Module.r<string>(1608765141);
		case Microsoft.Xna.Framework.Input.Keys.OemMinus:
			return !shift ? Module.q<string>(-828524766) : Module.p<string>(-1034992186);
		case Microsoft.Xna.Framework.Input.Keys.OemPeriod:
			return !shift ? Module.o<string>(427824713) : Module.q<string>(-444996881);
		case Microsoft.Xna.Framework.Input.Keys.OemQuestion:
			return !shift ? Module.q<string>(708779621) : Module.o<string>(1478682752);
		case Microsoft.Xna.Framework.Input.Keys.OemTilde:
			return !shift ? Module.o<string>(-1567612450) : Module.n<string>(563149231);
		case Microsoft.Xna.Framework.Input.Keys.OemOpenBrackets:
			return !shift ? Module.p<string>(829225042) : Module.q<string>(-38210707);
		case Microsoft.Xna.Framework.Input.Keys.OemPipe:
			return !shift ? Module.n<string>(186147287) : Module.q<string>(-1598773383);
		case Microsoft.Xna.Framework.Input.Keys.OemCloseBrackets:
			return !shift ? Module.n<string>(-1033105829) : Module.r<string>(1603336225);
		case Microsoft.Xna.Framework.Input.Keys.OemQuotes:
			return !shift ? Module.n<string>(-656103885) : Module.p<string>(628267976);
		case Microsoft.Xna.Framework.Input.Keys.OemBackslash:
			return !shift ? Module.n<string>(1354139597) : Module.o<string>(-318940356);
		default:
			return string.Empty;
		}
	}

	/// <summary>
	/// previousScrollValue is taken from last frame's sample before re-polling, so the scroll
	/// queries compare two consecutive Updates.
	/// </summary>
	private void UpdateMouse(Microsoft.Xna.Framework.GameTime gameTime) {
		this.previousMouse = this.currentMouse;
		this.previousScrollValue = this.currentMouse.ScrollWheelValue;
		this.currentMouse = InputHandler.GetMouseState();
		// Buttons are processed before pointerPosition is refreshed, so any LastClickPosition or
		// PressPosition recorded here is the pointer position from the previous Update.
		this.UpdateLeftButton(gameTime);
		this.UpdateRightButton();
		// Middle click is a release edge; LastClickPosition is taken only on the first frame of
		// that flag.
		if (this.previousMouse.MiddleButton == Microsoft.Xna.Framework.Input.ButtonState.Pressed && this.currentMouse.MiddleButton == Microsoft.Xna.Framework.Input.ButtonState.Released) {
			if (!this.middleClicked) this.LastClickPosition = this.PointerPosition;
			this.middleClicked = true;
		} else this.middleClicked = false;
		// Window pixels to game coordinates: divide by scale, then subtract the viewport offset
		// divided by scale. With scale 2, viewport X 40 and mouse X 200, this gives 100 - 20 = 80.
		this.pointerPosition = new Microsoft.Xna.Framework.Point(
			(int)((float)this.currentMouse.X / DisplayManager.Scale.X - DisplayManager.Viewport.X / DisplayManager.Scale.X),
			(int)((float)this.currentMouse.Y / DisplayManager.Scale.Y - DisplayManager.Viewport.Y / DisplayManager.Scale.Y)
		);
	}

	/// <summary>
	/// Clears both click flags every frame, then treats a mouse left release, or the left trigger
	/// falling to 0 while the gamepad cursor is on and a pad is connected, as a release.
	/// </summary>
	private void UpdateLeftButton(Microsoft.Xna.Framework.GameTime gameTime) {
		this.leftClicked = false;
		this.doubleClicked = false;
		bool released = this.currentMouse.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Released && this.previousMouse.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Pressed
			|| this.UseGamePadCursor && this.currentGamePad.IsConnected && this.currentGamePad.Triggers.Left == 0f && this.previousGamePad.Triggers.Left > 0f;
		// A double click needs a pending click, a gap under 250 ms and a release now. Releases at
		// 1000 ms and 1200 ms give a 200 ms gap, so the second sets doubleClicked instead of
		// leftClicked and clears the pending state; a third release at 1300 ms counts as a new
		// single click.
		this.doubleClickDetected = this.clickPending && InputHandler.GetTotalGameTime(gameTime).TotalMilliseconds - this.lastClickTime < 250.0 && released;
		if (this.doubleClickDetected) {
			this.clickPending = false;
			this.doubleClicked = true;
		} else if (released) {
			this.lastClickTime = InputHandler.GetTotalGameTime(gameTime).TotalMilliseconds;
			this.clickPending = released;
			this.leftClicked = true;
		}
		// On the first frame of a hold, both LastClickPosition and PressPosition are recorded;
		// later frames of the same hold leave them alone.
		if (this.currentMouse.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Pressed || this.UseGamePadCursor && this.currentGamePad.IsConnected && this.currentGamePad.Triggers.Left > 0f) {
			if (!this.leftHeld) {
				this.LastClickPosition = this.PointerPosition;
				this.PressPosition = this.PointerPosition;
				this.leftHeld = true;
			}
		} else this.leftHeld = false;
	}

	/// <summary>
	/// Release is the mouse right button edge or the right trigger falling to 0 while the gamepad
	/// cursor is on.
	/// </summary>
	private void UpdateRightButton() {
		bool released = this.previousMouse.RightButton == Microsoft.Xna.Framework.Input.ButtonState.Pressed && this.currentMouse.RightButton == Microsoft.Xna.Framework.Input.ButtonState.Released
			|| this.UseGamePadCursor && this.currentGamePad.Triggers.Right == 0f && this.previousGamePad.Triggers.Right > 0f;
		if (released) {
			// When a left click was recorded this same frame, LastClickPosition keeps the left
			// click's position.
			if (!this.leftClicked) this.LastClickPosition = this.PointerPosition;
			this.rightClicked = true;
		} else this.rightClicked = false;
		if (this.currentMouse.RightButton == Microsoft.Xna.Framework.Input.ButtonState.Pressed || this.UseGamePadCursor && this.currentGamePad.IsConnected && this.currentGamePad.Triggers.Right > 0f) {
			if (!this.rightHeld) {
				this.LastClickPosition = this.PointerPosition;
				this.PressPosition = this.PointerPosition;
				this.rightHeld = true;
			}
		} else this.rightHeld = false;
	}

	/// <summary>
	/// The rectangle must be in game coordinates, the same space as PointerPosition.
	/// </summary>
	public bool IsPointerInside(Microsoft.Xna.Framework.Rectangle rct) {
		return rct.Contains(this.PointerPosition);
	}

	/// <summary>
	/// True when both mouse buttons are up and, if a pad is connected, both triggers read exactly
	/// 0; a disconnected pad is ignored.
	/// </summary>
	public bool IsIdle() {
		return this.currentMouse.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Released && this.currentMouse.RightButton == Microsoft.Xna.Framework.Input.ButtonState.Released && (this.currentGamePad.IsConnected && this.currentGamePad.Triggers.Left == 0f && this.currentGamePad.Triggers.Right == 0f || !this.currentGamePad.IsConnected);
	}

	/// <summary>
	/// True only on a frame with a left, right or middle click. While DisplayManager.NeedsRefresh
	/// is set, the position test is skipped and the answer is true.
	/// </summary>
	public bool WasClickedInWindow() {
		bool result;
		if (this.leftClicked) result = true;
		else if (!this.rightClicked) result = this.middleClicked;
		else result = true;

		if (!result) return false;
		if (DisplayManager.NeedsRefresh) return true;

		Microsoft.Xna.Framework.Rectangle from = InputHandler.GetClientBounds(InputHandler.GetWindow(this.Game));
		Microsoft.Xna.Framework.Rectangle to = InputHandler.GetClientBounds(InputHandler.GetWindow(this.Game));
		// Both rectangles are the client bounds, so this tests LastClickPosition against 0 through
		// the client width and height.
		return from.Contains(to.Location + this.LastClickPosition);
	}

	public bool WasLeftClicked() {
		return this.leftClicked;
	}

	public bool WasDoubleClicked() {
		return this.doubleClicked;
	}

	public bool IsLeftButtonHeld() {
		return this.leftHeld;
	}

	public bool WasRightClicked() {
		return this.rightClicked;
	}

	public bool IsRightButtonHeld() {
		return this.rightHeld;
	}

	public bool WasMiddleClicked() {
		return this.middleClicked;
	}

	/// <summary>
	/// ScrollWheelValue is cumulative, so direction comes from comparing it with the previous
	/// Update's value.
	/// </summary>
	public bool IsScrollUp() {
		return this.currentMouse.ScrollWheelValue > this.previousScrollValue;
	}

	public bool IsScrollDown() {
		return this.currentMouse.ScrollWheelValue < this.previousScrollValue;
	}

	public int GetScrollValue() {
		return this.currentMouse.ScrollWheelValue;
	}

	public int GetPreviousScrollValue() {
		return this.previousScrollValue;
	}

	public Microsoft.Xna.Framework.Point PointerPosition {
		get {
			return this.pointerPosition;
		}
		// Inverts the read mapping: add the offset, then multiply by scale. With offset X 20 and
		// scale 2, a value of 80 moves the system mouse to (80 + 20) * 2 = 200. The getter only
		// reflects the move after the next UpdateMouse.
		set {
			InputHandler.SetMousePosition(
				(int)(((float)value.X + DisplayManager.Offset.X) * DisplayManager.Scale.X),
				(int)(((float)value.Y + DisplayManager.Offset.Y) * DisplayManager.Scale.Y)
			);
		}
	}

	/// <summary>
	/// Only player one is polled. The stick's Y is negated because stick-up is positive while
	/// screen Y grows downward.
	/// </summary>
	private void UpdateGamePad(Microsoft.Xna.Framework.GameTime gameTime) {
		this.previousGamePad = this.currentGamePad;
		this.currentGamePad = InputHandler.GetGamePadState(Microsoft.Xna.Framework.PlayerIndex.One);

		if (this.currentGamePad.IsConnected) {
			Microsoft.Xna.Framework.Input.GamePadThumbSticks thumbs = this.currentGamePad.ThumbSticks;
			Microsoft.Xna.Framework.Vector2 stick = thumbs.Left;
			stick.Y *= -1f;

			// Clamps the stick length to 1, so a full diagonal moves no faster than a full push on
			// one axis.
			if (stick.LengthSquared() > 1f) stick.Normalize();

			if (stick != Microsoft.Xna.Framework.Vector2.Zero) {
				// Distance is speed times 1000 times scale times elapsed seconds: speed 0.5, scale
				// 1 and a 16 ms frame move the pointer 0.5 * 1000 * 0.016 = 8 pixels at full
				// deflection.
				this.gamePadCursor += stick *
				(SettingsStore.CurrentSettings.GamepadCursorSpeed * 1000f * DisplayManager.Scale) * (float)InputHandler.GetElapsedTime(gameTime).TotalSeconds;
			}

			this.gamePadCursor.X = InputHandler.ClampValue(this.gamePadCursor.X, 0f, (float)InputHandler.GetClientBounds(InputHandler.GetWindow(this.Game)).Width);
			this.gamePadCursor.Y = InputHandler.ClampValue(this.gamePadCursor.Y, 0f, (float)InputHandler.GetClientBounds(InputHandler.GetWindow(this.Game)).Height);

			// With UseGamePadCursor off, the stick result is computed but never moves the system
			// pointer.
			if (this.UseGamePadCursor) {
				InputHandler.SetMousePosition((int)this.gamePadCursor.X, (int)this.gamePadCursor.Y);
			}
		}

		// currentMouse still holds the previous Update's sample here, because UpdateMouse runs
		// after this method, so the next stick movement starts from that polled mouse position.
		this.gamePadCursor.X = this.currentMouse.X;
		this.gamePadCursor.Y = this.currentMouse.Y;

		// Runs every frame, connected pad or not, so rumble durations keep counting down.
		this.UpdateRumble(gameTime);
	}

	/// <summary>
	/// Maps Escape to B and the arrow keys to the matching D-pad directions on player one, as press
	/// edges only; other keys return false.
	/// </summary>
	public bool IsKeyMappedToGamePad(Microsoft.Xna.Framework.Input.Keys key) {
		switch (key) {
		case Microsoft.Xna.Framework.Input.Keys.Escape:
			return this.currentGamePad.IsConnected && this.currentGamePad.IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.B) && !this.previousGamePad.IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.B);
		case Microsoft.Xna.Framework.Input.Keys.Left:
			return this.currentGamePad.IsConnected && this.currentGamePad.IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.DPadLeft) && !this.previousGamePad.IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.DPadLeft);
		case Microsoft.Xna.Framework.Input.Keys.Up:
			return this.currentGamePad.IsConnected && this.currentGamePad.IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.DPadUp) && !this.previousGamePad.IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.DPadUp);
		case Microsoft.Xna.Framework.Input.Keys.Right:
			return this.currentGamePad.IsConnected && this.currentGamePad.IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.DPadRight) && !this.previousGamePad.IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.DPadRight);
		case Microsoft.Xna.Framework.Input.Keys.Down:
			return this.currentGamePad.IsConnected && this.currentGamePad.IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.DPadDown) && !this.previousGamePad.IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.DPadDown);
		default:
			break;
		}
		return false;
	}

	public bool WasButtonPressed(Microsoft.Xna.Framework.Input.Buttons bt) {
		return this.currentGamePad.IsConnected && this.currentGamePad.IsButtonDown(bt) && !this.previousGamePad.IsButtonDown(bt);
	}

	/// <summary>
	/// Works on any pad state passed in. For thumbstick directions the stronger axis wins: when |X|
	/// exceeds rawDeadZoneValue, which holds |Y|, only left or right can fire, and only past the
	/// dead-zone setting clamped to 0..1. With threshold 0.3 and stick (-0.5, 0.2),
	/// LeftThumbstickLeft is true and Up is false. Equal axes fire nothing.
	/// </summary>
	public bool IsButtonActive(Microsoft.Xna.Framework.Input.GamePadState pad, Microsoft.Xna.Framework.Input.Buttons bt) {
		bool isLeftStick = bt == Microsoft.Xna.Framework.Input.Buttons.LeftThumbstickLeft || bt == Microsoft.Xna.Framework.Input.Buttons.LeftThumbstickRight || bt == Microsoft.Xna.Framework.Input.Buttons.LeftThumbstickUp || bt == Microsoft.Xna.Framework.Input.Buttons.LeftThumbstickDown;
		bool isRightStick = bt == Microsoft.Xna.Framework.Input.Buttons.RightThumbstickLeft || bt == Microsoft.Xna.Framework.Input.Buttons.RightThumbstickRight || bt == Microsoft.Xna.Framework.Input.Buttons.RightThumbstickUp || bt == Microsoft.Xna.Framework.Input.Buttons.RightThumbstickDown;

		if (isLeftStick || isRightStick) {
			var thumbs = pad.ThumbSticks;
			Microsoft.Xna.Framework.Vector2 stick = isLeftStick ? thumbs.Left : thumbs.Right;
			float value = InputHandler.AbsValue(stick.X);
			float rawDeadZoneValue = InputHandler.AbsValue(stick.Y);

			bool ret = false;

			float deadZoneValue = InputHandler.ClampValue(SettingsStore.CurrentSettings.DeadZoneThreshold, 0f, 1f);

			if (value > rawDeadZoneValue) {
				if (value > deadZoneValue) {
					if ((bt == Microsoft.Xna.Framework.Input.Buttons.LeftThumbstickLeft || bt == Microsoft.Xna.Framework.Input.Buttons.RightThumbstickLeft) && stick.X < 0f) ret = true;
					if ((bt == Microsoft.Xna.Framework.Input.Buttons.LeftThumbstickRight || bt == Microsoft.Xna.Framework.Input.Buttons.RightThumbstickRight) && stick.X > 0f) ret = true;
				}
			} else if (value < rawDeadZoneValue) {
				if (rawDeadZoneValue > deadZoneValue) {
					if ((bt == Microsoft.Xna.Framework.Input.Buttons.LeftThumbstickUp || bt == Microsoft.Xna.Framework.Input.Buttons.RightThumbstickUp) && stick.Y > 0f) ret = true;
					if ((bt == Microsoft.Xna.Framework.Input.Buttons.LeftThumbstickDown || bt == Microsoft.Xna.Framework.Input.Buttons.RightThumbstickDown) && stick.Y < 0f) ret = true;
				}
			}
			return ret;
		}
		// Every other button is a plain down check on the given state.
		return pad.IsButtonDown(bt);
	}

	/// <summary>
	/// Lazy iterator: buttons are tested only while the caller enumerates, and they are yielded in
	/// this fixed order.
	/// </summary>
	public System.Collections.Generic.IEnumerable<Microsoft.Xna.Framework.Input.Buttons> PressedButtons(Microsoft.Xna.Framework.Input.GamePadState pad) {
		if (pad.IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.A)) yield return Microsoft.Xna.Framework.Input.Buttons.A;
		if (pad.IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.B)) yield return Microsoft.Xna.Framework.Input.Buttons.B;
		if (pad.IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.X)) yield return Microsoft.Xna.Framework.Input.Buttons.X;
		if (pad.IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.Y)) yield return Microsoft.Xna.Framework.Input.Buttons.Y;
		if (pad.IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.LeftShoulder)) yield return Microsoft.Xna.Framework.Input.Buttons.LeftShoulder;
		if (pad.IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.LeftTrigger)) yield return Microsoft.Xna.Framework.Input.Buttons.LeftTrigger;
		if (pad.IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.RightTrigger)) yield return Microsoft.Xna.Framework.Input.Buttons.RightTrigger;
		if (pad.IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.RightShoulder)) yield return Microsoft.Xna.Framework.Input.Buttons.RightShoulder;
		if (pad.IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.DPadUp)) yield return Microsoft.Xna.Framework.Input.Buttons.DPadUp;
		if (pad.IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.DPadDown)) yield return Microsoft.Xna.Framework.Input.Buttons.DPadDown;
		if (pad.IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.DPadLeft)) yield return Microsoft.Xna.Framework.Input.Buttons.DPadLeft;
		if (pad.IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.DPadRight)) yield return Microsoft.Xna.Framework.Input.Buttons.DPadRight;
		if (pad.IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.LeftThumbstickLeft)) yield return Microsoft.Xna.Framework.Input.Buttons.LeftThumbstickLeft;
		if (pad.IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.LeftThumbstickRight)) yield return Microsoft.Xna.Framework.Input.Buttons.LeftThumbstickRight;
		if (pad.IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.LeftThumbstickUp)) yield return Microsoft.Xna.Framework.Input.Buttons.LeftThumbstickUp;
		if (pad.IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.LeftThumbstickDown)) yield return Microsoft.Xna.Framework.Input.Buttons.LeftThumbstickDown;
		if (pad.IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.RightThumbstickLeft)) yield return Microsoft.Xna.Framework.Input.Buttons.RightThumbstickLeft;
		if (pad.IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.RightThumbstickRight)) yield return Microsoft.Xna.Framework.Input.Buttons.RightThumbstickRight;
		if (pad.IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.RightThumbstickUp)) yield return Microsoft.Xna.Framework.Input.Buttons.RightThumbstickUp;
		if (pad.IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.RightThumbstickDown)) yield return Microsoft.Xna.Framework.Input.Buttons.RightThumbstickDown;
		if (pad.IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.Back)) yield return Microsoft.Xna.Framework.Input.Buttons.Back;
		if (pad.IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.Start)) yield return Microsoft.Xna.Framework.Input.Buttons.Start;
	}

	public void SetLightBar(Microsoft.Xna.Framework.PlayerIndex player, Microsoft.Xna.Framework.Color color) {
		InputHandler.SetGamePadLight(player, color);
	}

	/// <summary>
	/// Polls all four player slots afresh on each call instead of using the cached snapshot.
	/// </summary>
	public int CountConnectedGamePads() {
		int count = 0;
		for (int i = 0; i < 4; ++i) {
			Microsoft.Xna.Framework.Input.GamePadState pad = InputHandler.GetGamePadState((Microsoft.Xna.Framework.PlayerIndex)i);
			if (pad.IsConnected) ++count;
		}
		return count;
	}

	/// <summary>
	/// While rumble is enabled, each entry's duration drops by the whole-millisecond part of the
	/// frame time, so durations are in milliseconds; a 16.7 ms frame subtracts 16. Expired entries
	/// are removed even while rumble is disabled, but disabled entries do not count down.
	/// </summary>
	private void UpdateRumble(Microsoft.Xna.Framework.GameTime gameTime) {
		if (this.rumbleEnabled) {
			foreach (var p in this.rumbles) {
				p.duration -= (gameTime.ElapsedGameTime).Milliseconds;
			}
		}

		this.rumbles.RemoveAll((p) => p.duration <= 0.0f);

		if (this.rumbleResetRequested) {
			this.rumbles.Clear();
			this.rumbleResetRequested = false;
		}

		// With force feedback off in settings, no motor or trigger levels are sent this frame.
		if (!SettingsStore.CurrentSettings.EnableForceFeedback) return;

		// For each of the four players the strongest request on each channel wins: two entries for
		// player one with left motors 0.3 and 0.8 send 0.8. While rumble is disabled all zeros are
		// sent, which silences every pad.
		for (int j = 0; j < 4; ++j) {
			float leftMotor = 0.0f;
			float rightMotor = 0.0f;
			float leftTrigger = 0.0f;
			float rightTrigger = 0.0f;
			Microsoft.Xna.Framework.PlayerIndex player = (Microsoft.Xna.Framework.PlayerIndex)j;

			if (this.rumbleEnabled) {
				foreach (var p in this.rumbles) {
					if (p.Player != player) continue;
					rightMotor = InputHandler.MaxValue(rightMotor, p.rightMotor);
					leftTrigger = InputHandler.MaxValue(leftTrigger, p.leftTrigger);
					rightTrigger = InputHandler.MaxValue(rightTrigger, p.rightTrigger);
					leftMotor = InputHandler.MaxValue(leftMotor, p.leftMotor);
				}
			}

			InputHandler.SetVibrationSafe(player, leftMotor, rightMotor);
			InputHandler.SetTriggerVibration(player, leftTrigger, rightTrigger);
		}
	}

	/// <summary>
	/// Duration is in milliseconds and the trigger channels stay at 0; repeated calls stack instead
	/// of replacing each other.
	/// </summary>
	public void AddRumble(Microsoft.Xna.Framework.PlayerIndex player, float leftMotor, float rightMotor, float duration) {
		this.rumbles.Add(new RumbleEntry { Player = player, leftMotor = leftMotor, rightMotor = rightMotor, duration = duration });
	}

	public void AddRumble(Microsoft.Xna.Framework.PlayerIndex player, float leftMotor, float rightMotor, float leftTrigger, float rightTrigger, float duration) {
		this.rumbles.Add(new RumbleEntry { Player = player, leftMotor = leftMotor, rightMotor = rightMotor, leftTrigger = leftTrigger, rightTrigger = rightTrigger, duration = duration });
	}

	/// <summary>
	/// Freezes every countdown and makes UpdateRumble send zero levels until rumble is enabled
	/// again.
	/// </summary>
	public void DisableRumble() {
		this.rumbleEnabled = false;
	}

	public void EnableRumble() {
		this.rumbleEnabled = true;
	}

	/// <summary>
	/// Re-enables at once, but the list itself is cleared on the next UpdateRumble.
	/// </summary>
	public void ResetRumble() {
		this.rumbleResetRequested = true;
		this.rumbleEnabled = true;
	}

	/// <summary>
	/// Only gates DrawCursor; input is still polled while this is false.
	/// </summary>
	public bool IsEnabled {
		get {
			return this.isEnabled;
		}
		set {
			this.isEnabled = value;
		}
	}

	/// <summary>
	/// Returns the X and Y stored in the first cursor frame element.
	/// </summary>
	public Microsoft.Xna.Framework.Point CursorOrigin {
		get {
			return new Microsoft.Xna.Framework.Point((int)this.cursorFrames[0].X, (int)this.cursorFrames[0].Y);
		}
	}

	/// <summary>
	/// Game-coordinate point of the latest press or click release, and Point.Zero after
	/// ResetInputState.
	/// </summary>
	public Microsoft.Xna.Framework.Point LastClickPosition {
		get {
			return this.lastClickPosition;
		}
		private set {
			this.lastClickPosition = value;
		}
	}

	/// <summary>
	/// Set only when a left or right hold begins, so it stays fixed during a drag.
	/// </summary>
	public Microsoft.Xna.Framework.Point PressPosition {
		get {
			return this.pressPosition;
		}

		private set {
			this.pressPosition = value;
		}
	}

	/// <summary>
	/// When false, the triggers stop acting as mouse buttons and the stick no longer moves the
	/// system pointer.
	/// </summary>
	public bool UseGamePadCursor {
		get {
			return this.useGamePadCursor;
		}
		set {
			this.useGamePadCursor = value;
		}
	}

	public bool IsPointerLocked {
		get {
			return this.isPointerLocked;
		}
		private set {
			this.isPointerLocked = value;
		}
	}

	public bool HasPendingInput {
		get {
			return this.hasPendingInput;
		}
		private set {
			this.hasPendingInput = value;
		}
	}

	/// <summary>
	/// Exposes the raw snapshots for callers that need keys beyond the helper queries.
	/// </summary>
	public Microsoft.Xna.Framework.Input.KeyboardState CurrentKeyboard {
		get {
			return this.currentKeyboard;
		}
	}

	public Microsoft.Xna.Framework.Input.KeyboardState PreviousKeyboard {
		get {
			return this.previousKeyboard;
		}
	}

	internal static Microsoft.Xna.Framework.Input.MouseState GetMouseState() {
		return Microsoft.Xna.Framework.Input.Mouse.GetState();
	}

	internal static Microsoft.Xna.Framework.GameServiceContainer GetServices(Microsoft.Xna.Framework.Game game) {
		return game.Services;
	}

	internal static System.Type GetTypeOf(System.RuntimeTypeHandle handle) {
		return System.Type.GetTypeFromHandle(handle);
	}

	internal static void RegisterService(Microsoft.Xna.Framework.GameServiceContainer component, System.Type type, object value) {
		component.AddService(type, value);
	}

	internal void InitializeBase() {
		base.Initialize();
	}

	internal static Microsoft.Xna.Framework.Game GetGame(Microsoft.Xna.Framework.GameComponent component) {
		return component.Game;
	}

	internal static object GetService(Microsoft.Xna.Framework.GameServiceContainer serviceContainer, System.Type serviceType) {
		return serviceContainer.GetService(serviceType);
	}

	/// <summary>
	/// Forwards to SpriteBatch.Draw with the full parameter set; DrawCursor passes a
	/// TextSpriteBatch here.
	/// </summary>
	internal static void DrawSprite(Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch, Microsoft.Xna.Framework.Graphics.Texture2D texture, Microsoft.Xna.Framework.Vector2 position, System.Nullable<Microsoft.Xna.Framework.Rectangle> sourceRectangle, Microsoft.Xna.Framework.Color color, float rotation, Microsoft.Xna.Framework.Vector2 origin, Microsoft.Xna.Framework.Vector2 scale, Microsoft.Xna.Framework.Graphics.SpriteEffects effect, float layerDepth) {
		spriteBatch.Draw(texture, position, sourceRectangle, color, rotation, origin, scale, effect, layerDepth);
	}

	internal static Microsoft.Xna.Framework.Input.KeyboardState GetKeyboardState() {
		return Microsoft.Xna.Framework.Input.Keyboard.GetState();
	}

	internal static string ConcatText(string x, string y) {
		return x + y;
	}

	internal static string ToUpperText(string instance) {
		return instance.ToUpperInvariant();
	}

	internal static bool IsEmptyText(string value) {
		return string.IsNullOrEmpty(value);
	}

	internal static System.Globalization.CultureInfo InvariantCulture() {
		return System.Globalization.CultureInfo.InvariantCulture;
	}

	internal static string ReplaceText(string instance, string oldValue, string newValue) {
		return instance.Replace(oldValue, newValue);
	}

	internal static System.TimeSpan GetTotalGameTime(Microsoft.Xna.Framework.GameTime value) {
		return value.TotalGameTime;
	}

	internal static Microsoft.Xna.Framework.GameWindow GetWindow(Microsoft.Xna.Framework.Game game) {
		return game.Window;
	}

	internal static Microsoft.Xna.Framework.Rectangle GetClientBounds(Microsoft.Xna.Framework.GameWindow window) {
		return window.ClientBounds;
	}

	/// <summary>
	/// Takes window pixel coordinates, not game coordinates.
	/// </summary>
	internal static void SetMousePosition(int X, int Y) {
		Microsoft.Xna.Framework.Input.Mouse.SetPosition(X, Y);
	}

	internal static Microsoft.Xna.Framework.Input.GamePadState GetGamePadState(Microsoft.Xna.Framework.PlayerIndex playerIndex) {
		return Microsoft.Xna.Framework.Input.GamePad.GetState(playerIndex);
	}

	internal static System.TimeSpan GetElapsedTime(Microsoft.Xna.Framework.GameTime value) {
		return value.ElapsedGameTime;
	}

	internal static float ClampValue(float value, float min, float max) {
		return Microsoft.Xna.Framework.MathHelper.Clamp(value, min, max);
	}

	internal static float AbsValue(float value) {
		return System.Math.Abs(value);
	}

	internal static void SetGamePadLight(Microsoft.Xna.Framework.PlayerIndex playerIndex, Microsoft.Xna.Framework.Color color) {
		Microsoft.Xna.Framework.Input.GamePad.SetLightBarEXT(playerIndex, color);
	}

	internal static float MaxValue(float val1, float val2) {
		return System.Math.Max(val1, val2);
	}

	/// <summary>
	/// The success flag from the framework is ignored by UpdateRumble.
	/// </summary>
	internal static bool SetVibrationSafe(Microsoft.Xna.Framework.PlayerIndex playerIndex, float leftMotor, float rightMotor) {
		return Microsoft.Xna.Framework.Input.GamePad.SetVibration(playerIndex, leftMotor, rightMotor);
	}

	/// <summary>
	/// Called with trigger levels despite the parameter names.
	/// </summary>
	internal static bool SetTriggerVibration(Microsoft.Xna.Framework.PlayerIndex playerIndex, float leftMotor, float rightMotor) {
		return Microsoft.Xna.Framework.Input.GamePad.SetTriggerVibrationEXT(playerIndex, leftMotor, rightMotor);
	}

	/// <summary>
	/// A class rather than a struct, so the foreach in UpdateRumble can decrease duration on the
	/// stored entries in place.
	/// </summary>
	private class RumbleEntry {
		public Microsoft.Xna.Framework.PlayerIndex Player;

		public float leftMotor;

		public float rightMotor;

		public float leftTrigger;

		public float rightTrigger;

		public float duration;
	}
}
