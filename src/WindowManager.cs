/*
 * Keeps an ordered stack of ScreenBase windows, where index 0 is the bottom and the last entry is
 * on top, and runs their per-frame update, drawing, modal dimming and deferred removal. Update
 * walks the stack from the top to find the window under the pointer, then deletes windows whose
 * IsMarked flag is set. Draw starts at the topmost active Fullscreen window, dims the screen
 * behind the topmost Modal one and skips RegularPlus windows, which MoveDialogs draws separately.
 * A help balloon gets its target from SetBalloonTarget and its text from Refresh, and its layout
 * is computed lazily by LayoutBalloon and MeasureKeys on the first DrawBalloon call that shows it.
 */
using System;

using System.Collections.Generic;
using System.Linq;
using System.Text;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using System.Runtime.CompilerServices;

using LodeRunner;

sealed class WindowManager : DrawableGameComponent
{
	/// <summary>
	/// Fullscreen stops drawing of everything below it, Modal gets a dark layer behind it and sets
	/// NeedsRefresh, ModalBasic only sets NeedsRefresh, RegularPlus is skipped by Draw and drawn by
	/// MoveDialogs, and Regular gets no special handling.
	/// </summary>
	public enum WindowMode
	{
		Regular,
		RegularPlus,
		Fullscreen,
		Modal,
		ModalBasic,
	}
	
	
	
	/// <summary>
	/// List order is z-order, and hit testing runs from the end of the list, so the last window
	/// gets the pointer first.
	/// </summary>
	readonly List<ScreenBase> windows = new List<ScreenBase>();
	/// <summary>
	/// Index of the Modal window that gets the dimming layer, recomputed by every Draw, with -1
	/// when there is none.
	/// </summary>
	int modalIndex = -1;
	
	InputHandler input;
	PhotonClientComponent network;
	BitmapFont font;
	AssetLoader content;
	FrameRateCounter frameRate;
	TextSpriteBatch spriteBatch;
	/// <summary>
	/// Lowest index Draw renders, which is the topmost active Fullscreen window or 0.
	/// </summary>
	int firstDrawnIndex;
	/// <summary>
	/// Seconds since the balloon was last reset. Update advances it only while it is below
	/// balloonLifetime, and DrawBalloon shows the balloon only between 1 and 7 seconds.
	/// </summary>
	double balloonTimer;
	readonly int margin = 5;
	readonly int lineHeight = 15;
	readonly Color debugColor = Color.PaleVioletRed;
	/// <summary>
	/// Window that was active when the balloon target was last set. A different active window makes
	/// SetBalloonTarget forget lastControl.
	/// </summary>
	ScreenBase balloonWindow;
	UiComponent currentControl;
	/// <summary>
	/// Last control given a balloon. It is kept after the balloon is cleared, so hovering that
	/// control again does not reopen the balloon until the pointer leaves it.
	/// </summary>
	UiComponent lastControl;
	Texture2D frameTexture;
	Texture2D pixelTexture;
	Vector2 tailPosition;
	/// <summary>
	/// Source rectangles inside frameTexture for each frame piece, filled by LoadContent.
	/// </summary>
	Dictionary<FrameSegment, Rectangle> frameParts;
	FrameSegment tailSegment;
	readonly StringBuilder balloonText = new StringBuilder();
	/// <summary>
	/// Rectangle.Empty means the balloon has not been laid out yet, and DrawBalloon then calls
	/// LayoutBalloon.
	/// </summary>
	Rectangle balloonBounds;
	Vector2 textSize;
	Vector2 textPosition;
	readonly int balloonLifetime = 7;
	/// <summary>
	/// Key caps drawn after the balloon text. It is null when the control shows no shortcut.
	/// </summary>
	TextLine[] keyLines;
	public PromptScreen helpOverlay;
	ScreenBase activeWindow;
	UiComponent pressedControl;
	UiComponent focusedControl;
	UiComponent hoverControl;
	UiComponent contextControl;
	/// <summary>
	/// Backing field of NeedsRefresh. Draw sets it when it scans an active Modal or ModalBasic
	/// window.
	/// </summary>
	bool isModalOpen;
	
	
	
	/// <summary>
	/// Nine-slice frame pieces, four tail variants and the left, middle and right pieces of a key
	/// cap.
	/// </summary>
	enum FrameSegment { Left, Right, Top, Bottom, TopLeftCorner, TopRightCorner, BottomLeftCorner, BottomRightCorner, TopLeftTalk, TopRightTalk, BottomLeftTalk, BottomRightTalk, KeyLeft, KeyMiddle, KeyRight }
	
	
	
	public UiComponent CurrentControl
	{
		get { return currentControl; }
		set { currentControl = value; }
	}
	
	public ScreenBase ActiveWindow
	{
		get { return activeWindow; }
		set { activeWindow = value; }
	}
	
	public UiComponent PressedWidget
	{
		get { return pressedControl; }
		set { pressedControl = value; }
	}
	
	public UiComponent FocusedComponent
	{
		get { return focusedControl; }
		set { focusedControl = value; }
	}
	
	/// <summary>
	/// Separate from FocusedComponent: this one is stored in hoverControl, and Update deactivates
	/// it when no window is under the pointer.
	/// </summary>
	public UiComponent FocusedWidget
	{
		get { return hoverControl; }
		set { hoverControl = value; }
	}
	
	public UiComponent DraggedWidget
	{
		get { return contextControl; }
		set { contextControl = value; }
	}
	
	/// <summary>
	/// Enumerable.Last throws InvalidOperationException when the list is empty.
	/// </summary>
	public ScreenBase TopDialog
	{
		get { return windows.Last(); }
	}
	
	/// <summary>
	/// Valid only after a Draw. DimOutsideBalloon reads it.
	/// </summary>
	public bool NeedsRefresh
	{
		get { return isModalOpen; }
		private set { isModalOpen = value; }
	}
	
	
	/// <summary>
	/// These contexts are passed by ref, so the cursor Y advanced by one DrawDebugLine call carries
	/// into the next.
	/// </summary>
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
	struct MessageContext { public WindowManager Owner; public TextSpriteBatch Batch; }
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
	struct TextCursor { public Vector2 Position; }
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
	struct DrawContext { public TextSpriteBatch Batch; public WindowManager Owner; }
	
	
	
	/// <summary>
	/// One key cap. X, Y and TextPosition are first set relative to the text origin by MeasureKeys,
	/// then LayoutBalloon shifts them to screen space. Width is the cap width and Size is the
	/// measured label.
	/// </summary>
	struct TextLine
	{
		public float X;
		public float Y;
		public int Width;
		public string Text;
		public Vector2 Size;
		public Vector2 TextPosition;
	}
	
	
	
	public WindowManager(Game game) : base(game)
	{
	}
	
	
	
	public override void Initialize()
	{
		// Registers itself so other components can look it up. InputHandler and AssetLoader must
		// already be registered, because they are resolved here and used later without null
		// checks.
		DrawOrder = 12;  Game.Services.AddService(typeof(WindowManager), this);  input = (InputHandler)Game.Services.GetService(typeof(InputHandler));  content = (AssetLoader)Game.Services.GetService(typeof(AssetLoader));
		
		// DisplayManager.LayoutChanged is static, so this manager stays subscribed for the life of
		// that event.
		base.Initialize();  DisplayManager.LayoutChanged += OnScreenChanged;
		network = (PhotonClientComponent)Game.Services.GetService(typeof(PhotonClientComponent));
		frameRate = (FrameRateCounter)Game.Services.GetService(typeof(FrameRateCounter));
	}
	
	
	
	protected override void LoadContent()
	{
		// content comes from Initialize, which must therefore run before LoadContent.
		spriteBatch = new TextSpriteBatch(Game.GraphicsDevice);  font = content.Load<BitmapFont>(902, null);
		// The asset must hold at least 15 elements. Their Bounds become source rectangles inside
		// the texture loaded under the same id below.
		var frames = content.Load<Element[]>(745, null);
		frameParts = new Dictionary<FrameSegment, Rectangle>()
		{
		{ FrameSegment.Bottom, frames[0].Bounds },
		{ FrameSegment.BottomLeftCorner, frames[1].Bounds },
		{ FrameSegment.BottomLeftTalk, frames[2].Bounds },
		{ FrameSegment.BottomRightCorner, frames[3].Bounds },
		{ FrameSegment.BottomRightTalk, frames[4].Bounds },
		{ FrameSegment.Left, frames[5].Bounds },
		{ FrameSegment.Right, frames[6].Bounds },
		{ FrameSegment.Top, frames[7].Bounds },
		{ FrameSegment.TopLeftCorner, frames[8].Bounds },
		{ FrameSegment.TopLeftTalk, frames[9].Bounds },
		{ FrameSegment.TopRightCorner, frames[10].Bounds },
		{ FrameSegment.TopRightTalk, frames[11].Bounds },
		{ FrameSegment.KeyLeft, frames[12].Bounds },
		{ FrameSegment.KeyMiddle, frames[13].Bounds },
		{ FrameSegment.KeyRight, frames[14].Bounds },
		};
		
		frameTexture = content.Load<Texture2D>(745, null);  pixelTexture = content.Load<Texture2D>(130, null);  helpOverlay = new PromptScreen(Game);
	}
	
	
	
	/// <summary>
	/// Balloon bookkeeping runs first, then hit testing, then focus cleanup, and removal of flagged
	/// windows comes last.
	/// </summary>
	public override void Update(GameTime gameTime)
	{
		// While the timer runs, moving off the current control clears the balloon. ResetBalloon
		// sets the timer to 0, and the elapsed time of this frame is then added.
		if (balloonTimer < balloonLifetime)
		{
			if (CurrentControl != null  &&  !input.IsPointerInside(CurrentControl.Bounds))  SetBalloonTarget(false, CurrentControl);
			balloonTimer += gameTime.ElapsedGameTime.TotalSeconds;
		}
		
		// With no active window the balloon memory is dropped. Without a pressed widget
		// ActiveWindow is cleared so the scan below picks it again. With a pressed widget the
		// window is kept even if the pointer has left it.
		if (ActiveWindow == null)  {  lastControl = null;  balloonWindow = null;  }
		else if (PressedWidget == null)  ActiveWindow = null;
		else  PressedWidget.Refresh();
		
		// Top-down scan: the first active, visible window containing the pointer becomes active.
		// Windows below it are not updated this frame, but windows above it that missed the
		// pointer are.
		int i = windows.Count - 1;
		
		while (i >= 0)
		{
			if (windows[i].IsActive && windows[i].IsVisible)
			{
				windows[i].Update(gameTime);
				Rectangle bounds = windows[i].Bounds;
				
				if (bounds.Contains(input.PointerPosition))
				{
					ActiveWindow = windows[i];  if (PressedWidget == null)  windows[i].Refresh();
					break;
				}
			}
			
			i--;
		}
		
		// Runs when no window is under the pointer and no widget is pressed, or when a pressed
		// widget has been dropped.
		if (ActiveWindow == null  &&  FocusedWidget != null)
		{
			// Deactivate clears FocusedWidget, so the widget is held here for its Refresh.
			UiComponent focused = FocusedWidget;
			if (focused != PressedWidget)  focused.Deactivate();
			focused.Refresh();
		}
		
		// Done after all window updates, so flags set during them take effect this frame.
		RemoveFlaggedWindows();
	}
	
	
	
	public override void Draw(GameTime gameTime)
	{
		// Point sampling keeps texel edges sharp when the batch is scaled.
		spriteBatch.Begin(SpriteSortMode.Deferred,  BlendState.AlphaBlend,  SamplerState.PointClamp,  DepthStencilState.Default,  RasterizerState.CullNone);  firstDrawnIndex = 0;
		
		// Everything below the topmost active Fullscreen window is skipped.
		for (int i = windows.Count - 1; i >= 0; i--)
		{
			if (windows[i].Mode == WindowMode.Fullscreen  &&  windows[i].IsActive)  {  firstDrawnIndex = i;  break;  }
		}
		
		modalIndex = -1;  NeedsRefresh = false;
		
		// Scanning stops at the first Modal window from the top; ModalBasic windows above it only
		// set NeedsRefresh and get no dimming.
		for (int i = windows.Count - 1; i >= firstDrawnIndex; i--)
		{
			if (!windows[i].IsActive)  continue;
			if (windows[i].Mode == WindowMode.ModalBasic)  NeedsRefresh = true;
			if (windows[i].Mode == WindowMode.Modal)  {  modalIndex = i;  NeedsRefresh = true;  break;  }
		}
		
		for (int i = firstDrawnIndex; i < windows.Count; i++)
		{
			if (!windows[i].IsActive)  continue;
			// The 60% black rectangle is drawn just before the modal window, so it darkens every
			// window beneath it. RegularPlus windows are left for MoveDialogs.
			if (i == modalIndex)  spriteBatch.Draw(pixelTexture, new Rectangle(0, 0, DisplayManager.DefaultSize.Width, DisplayManager.DefaultSize.Height), Color.Black * 0.6f);
			else if (windows[i].Mode == WindowMode.RegularPlus)  continue;
			windows[i].Draw(spriteBatch);
		}
		
		spriteBatch.End();
	}
	
	
	
	/// <summary>
	/// Output appears only when SettingsStore.UseLoadingFlag is set. Lines are right-aligned from
	/// the top margin, and FPS is red at 40 or less, green at 55 or more and yellow in between, so
	/// 50 shows yellow.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void DrawDebugInfo(TextSpriteBatch batch)
	{
		// Отображать состояние игры в виде текста, если включён отладочный режим
		MessageContext context = new MessageContext(){Owner = this, Batch = batch};
		
		if (!SettingsStore.UseLoadingFlag)  return;
		
		TextCursor cursor = new TextCursor(){Position = new Vector2(margin, margin)};
		int fps = frameRate.FramesPerSecond;
		Color fpsColor;
		
		if (fps <= 40)  fpsColor = Color.Red;
		else if (fps >= 55)  fpsColor = Color.Green;
		else  fpsColor = Color.Yellow;
		
		DrawDebugLine(string.Format("FPS: {0}", fps), fpsColor, ref context, ref cursor);
		DrawDebugLine(string.Format("{0} {1} {2} {3}", SettingsStore.CurrentPlatform, SettingsStore.Architecture, SettingsStore.AssemblyVersion, SettingsStore.CurrentSettings.Language), debugColor, ref context, ref cursor);
		DrawDebugLine(string.Format("PlayerX: {0}", input.PointerPosition), debugColor, ref context, ref cursor);
		DrawDebugLine("Talk: " + (network.IsRunning ? network.CloudRegion + "%" : "Null"), debugColor, ref context, ref cursor);
		DrawDebugLine(string.Format("StackCount: {0}", SettingsStore.UseSavingFlag), debugColor, ref context, ref cursor);
		// Leaves one empty line before the queued messages.
		cursor.Position.Y += lineHeight;
		
		// Drains the queue each call, so each message is drawn once.
		string message;  Color messageColor;
		while (ColoredTextQueue.TryDequeue(out message, out messageColor))  DrawDebugLine(message, messageColor, ref context, ref cursor);
		
		ColoredTextQueue.Clear();
	}
	
	
	
	/// <summary>
	/// The balloon needs help enabled, a current control and a timer between 1 and 7 seconds, so
	/// the first second of hovering shows nothing.
	/// </summary>
	public void DrawBalloon(TextSpriteBatch batch)
	{
		if (!SettingsStore.CurrentSettings.EnableBalloonHelp)  return;
		{
			if (CurrentControl == null)  return;
			if (balloonTimer < 1d  ||  balloonTimer > 7d)  return;
			// Layout is computed once per target, because ResetBalloon sets the bounds back to
			// Empty.
			if (balloonBounds == Rectangle.Empty)  LayoutBalloon();
		}
		
		// Corners are drawn at their natural size, edges are stretched between them and the centre
		// is filled with the white pixel.
		batch.Draw(frameTexture, ConversionExtensions.RectangleToVector2(balloonBounds), frameParts[FrameSegment.TopLeftCorner], Color.White);
		batch.Draw(frameTexture, new Rectangle(balloonBounds.X, balloonBounds.Y + frameParts[FrameSegment.TopLeftCorner].Height, frameParts[FrameSegment.Left].Width, balloonBounds.Height - frameParts[FrameSegment.TopLeftCorner].Height - frameParts[FrameSegment.BottomLeftCorner].Height),  frameParts[FrameSegment.Left],  Color.White);
		batch.Draw(frameTexture, new Vector2(balloonBounds.X, balloonBounds.Bottom - frameParts[FrameSegment.BottomLeftCorner].Height), frameParts[FrameSegment.BottomLeftCorner], Color.White);
		batch.Draw(frameTexture, new Vector2(balloonBounds.Right - frameParts[FrameSegment.BottomRightCorner].Width, balloonBounds.Bottom - frameParts[FrameSegment.BottomRightCorner].Height), frameParts[FrameSegment.BottomRightCorner], Color.White);
		
		// The top, bottom and centre strips all use this width, measured between the side pieces.
		int inner = balloonBounds.Width - frameParts[FrameSegment.Left].Width - frameParts[FrameSegment.Right].Width;
		
		batch.Draw(frameTexture, new Rectangle(balloonBounds.X + frameParts[FrameSegment.TopLeftCorner].Width, balloonBounds.Y, inner, frameParts[FrameSegment.Top].Height),  frameParts[FrameSegment.Top],  Color.White);
		batch.Draw(frameTexture, new Vector2(balloonBounds.Right - frameParts[FrameSegment.TopRightCorner].Width, balloonBounds.Y), frameParts[FrameSegment.TopRightCorner], Color.White);  batch.Draw(frameTexture, new Rectangle(balloonBounds.Right - frameParts[FrameSegment.Right].Width, balloonBounds.Y + frameParts[FrameSegment.TopRightCorner].Height, frameParts[FrameSegment.Right].Width, balloonBounds.Height - frameParts[FrameSegment.TopRightCorner].Height - frameParts[FrameSegment.BottomRightCorner].Height),  frameParts[FrameSegment.Right],  Color.White);
		batch.Draw(pixelTexture, new Rectangle(balloonBounds.X + frameParts[FrameSegment.Left].Width, balloonBounds.Y + frameParts[FrameSegment.Top].Height, inner, balloonBounds.Height - frameParts[FrameSegment.Top].Height - frameParts[FrameSegment.Bottom].Height),  Color.White);
		batch.Draw(frameTexture, new Rectangle(balloonBounds.X + frameParts[FrameSegment.BottomLeftCorner].Width, balloonBounds.Bottom - frameParts[FrameSegment.Bottom].Height, inner, frameParts[FrameSegment.Bottom].Height),  frameParts[FrameSegment.Bottom],  Color.White);
		// The tail is drawn after the frame, so it overlaps the border on the chosen side.
		batch.Draw(frameTexture, tailPosition, frameParts[tailSegment], Color.White);  batch.DrawString(font, balloonText, textPosition, Color.Black);
		
		// Each cap is drawn as a left piece, a stretched middle piece and a right piece, and its
		// label goes at the position LayoutBalloon computed.
		if (keyLines == null)  return;
		
		var lines = keyLines;  int index = 0;
		
		while (index < lines.Length)
		{
			TextLine key = lines[index];
			batch.Draw(frameTexture, new Vector2(key.X, key.Y), frameParts[FrameSegment.KeyLeft], Color.White);
			batch.Draw(frameTexture, new Rectangle((int)key.X + frameParts[FrameSegment.KeyLeft].Width, (int)key.Y, key.Width - frameParts[FrameSegment.KeyLeft].Width - frameParts[FrameSegment.KeyRight].Width, frameParts[FrameSegment.KeyMiddle].Height), frameParts[FrameSegment.KeyMiddle], Color.White);
			batch.Draw(frameTexture, new Vector2(key.X + key.Width - frameParts[FrameSegment.KeyRight].Width, key.Y), frameParts[FrameSegment.KeyRight], Color.White);
			batch.DrawString(font, key.Text, key.TextPosition, Color.Black);  index++;
		}
	}
	
	
	
	/// <summary>
	/// Shifts each RegularPlus window and its direct Children by DisplayManager.Offset, draws it,
	/// then subtracts the same offset, so positions are unchanged after the call.
	/// </summary>
	public void MoveDialogs(TextSpriteBatch batch)
	{
		for (int i = 0; i < windows.Count; i++)
		{
			if (windows[i].Mode != WindowMode.RegularPlus)  continue;
			
			windows[i].X += DisplayManager.Offset.X;  windows[i].Y += DisplayManager.Offset.Y;  foreach (UiComponent w in windows[i].Children)  {  w.X += DisplayManager.Offset.X;  w.Y += DisplayManager.Offset.Y;  }  windows[i].Draw(batch);
			foreach (UiComponent w in windows[i].Children)  {  w.X -= DisplayManager.Offset.X;  w.Y -= DisplayManager.Offset.Y;  }  windows[i].X -= DisplayManager.Offset.X;  windows[i].Y -= DisplayManager.Offset.Y;
		}
	}
	
	
	
	///<summary>Добавляет Ваше сообщение в очередь</summary>
	public void AddDialog(ScreenBase window)
	{
		// Duplicates are ignored, and a new window goes on top.
		if (!windows.Contains(window))  windows.Add(window);
	}
	
	
	
	/// <summary>
	/// Flagging only marks the window. Removal happens at the end of the next Update.
	/// </summary>
	public void FlagWindow(ScreenBase window)  {  window.IsMarked = true;  }
	
	
	
	public void MarkRemoved(params ScreenBase[] windowsToFlag)
	{
		// The if guards the loop below. Windows passed in that are not in the stack are ignored.
		if (windowsToFlag.Count() > 0)
		
		for (int i = windows.Count - 1; i >= 0; i--)
		{
			if (!windowsToFlag.Contains(windows[i])) continue;
			
			windows[i].IsMarked = true;
		}
	}
	
	
	public void MarkAllRemoved()
	{
		foreach (ScreenBase window in windows)  window.IsMarked = true;
	}
	
	
	/// <summary>
	/// Runs from the end, so RemoveAt never shifts an index still to be visited.
	/// </summary>
	private void RemoveFlaggedWindows()
	
	{
		int i = windows.Count - 1;
		
		while (i >= 0)
		{
			if (windows[i].IsMarked)  windows.RemoveAt(i);
			
			i--;
		}
	}
	
	
	
	/// <summary>
	/// Works only on windows already added. The window moves to the top, and input is reset so a
	/// press from before does not carry over.
	/// </summary>
	public void ShowDialog(ScreenBase window)
	{
		if (!windows.Contains(window))  return;
		
		input.ResetInputState();  windows.Remove(window);  windows.Add(window);
		
		// A Fullscreen or popup window makes every other window invisible, and Fullscreen also
		// calls Hide on them.
		if (window.Mode == WindowMode.Fullscreen  ||  window.IsPopup)
		{
			foreach (ScreenBase other in windows)
			{
				if (other == window)  continue;
				
				other.IsVisible = false;
				if (window.Mode == WindowMode.Fullscreen)  other.Hide();
			}
		}
		
		window.Show();  PressedWidget = null;
	}
	
	
	
	/// <summary>
	/// The window is not deleted. It moves to the bottom (index 0) and is hidden, and the pressed
	/// widget is cleared even when the window is unknown.
	/// </summary>
	public void Remove(ScreenBase window)
	{
		PressedWidget = null;
		
		if (!windows.Contains(window))  return;
		
		input.ResetInputState();  windows.Remove(window);  windows.Insert(0, window);
		
		// If a Modal window is sent down and the new top is also Modal, that top window is made
		// visible again.
		bool sentModal = window.Mode == WindowMode.Modal, topModal = windows[windows.Count - 1].Mode == WindowMode.Modal;
		if (sentModal & topModal)  windows[windows.Count - 1].IsVisible = true;
		
		// Undoes ShowDialog: for a stack [A, B, P] with popup P, Remove(P) gives [P, A, B] with A
		// and B visible and P hidden.
		if (window.Mode == WindowMode.Fullscreen  ||  window.IsPopup)
			foreach (ScreenBase other in windows)  if (other != window)  other.IsVisible = true;
		
		window.Hide();
	}
	
	
	
	/// <summary>
	/// Deselecting clears the balloon only if the control is the current one. Selecting shows it
	/// only for a control under the pointer that is not suppressed by lastControl.
	/// </summary>
	public void SetBalloonTarget(bool selected, UiComponent control)
	{
		if (!selected)
		{
			if (CurrentControl != control)  return;
			
			ResetBalloon();  CurrentControl = null;
			return;
		}
		
		if (CurrentControl == control)  return;
		
		// Moving into another window forgets lastControl, so the same control type there can show
		// a balloon again.
		if (balloonWindow != null  &&  balloonWindow != ActiveWindow)  lastControl = null;
		
		if (lastControl != null)
		{
			if (!input.IsPointerInside(lastControl.Bounds))  lastControl = null;
			else if (lastControl == control)  return;
		}
		
		if (control == null  ||  !input.IsPointerInside(control.Bounds))  return;
		
		balloonWindow = ActiveWindow;  lastControl = control;
		// Refresh rebuilds the text and restarts the timer.
		CurrentControl = control;  Refresh();
	}
	
	
	/// <summary>
	/// Text is the control Label or, if that is empty, the string whose id is RowCount, wrapped at
	/// 170 pixels. Without text the control is dropped so no empty balloon appears.
	/// </summary>
	public void Refresh()
	{
		string[] lines;  int wrapWidth = 170;
		
		ResetBalloon();  if (CurrentControl == null)  return;
		
		if (CurrentControl.Label.Length > 0)  lines = font.WrapLines(CurrentControl.Label, wrapWidth, true);  else if (CurrentControl.RowCount > 0)  lines = font.WrapLines(Strings.Get(CurrentControl.RowCount), wrapWidth, true);  else lines = new string[0];
		
		if (lines == null)  return;
		if (lines.Length == 0)  {  CurrentControl = null;  return;  }
		
		// Lines are joined with Environment.NewLine. MeasureKeys later splits on it to find the
		// last line.
		balloonText.Append(string.Join(Environment.NewLine,  lines));  textSize = font.MeasureText(balloonText);
	}
	
	
	private void ResetBalloon()
	{
		balloonText.Clear();  keyLines = null;  balloonBounds = Rectangle.Empty;  textSize = Vector2.Zero;  textPosition = Vector2.Zero;  tailPosition = Vector2.Zero;  balloonTimer = 0d;
	}
	
	
	
	/// <summary>
	/// Starts at the pointer. Width is the side pieces plus the text width, so a Left of 4, text of
	/// 100 and a Right of 4 give 108, and the key area from MeasureKeys is then added.
	/// </summary>
	private void LayoutBalloon()
	{
		balloonBounds = new Rectangle(){X = input.PointerPosition.X, Y = input.PointerPosition.Y, Width = frameParts[FrameSegment.Left].Width + (int)textSize.X + frameParts[FrameSegment.Right].Width, Height = frameParts[FrameSegment.Top].Height + (int)textSize.Y + frameParts[FrameSegment.Bottom].Height};
		var baseSize = new LodeRunner.Size(balloonBounds.Width, balloonBounds.Height);  var keysSize = MeasureKeys();  balloonBounds.Width += keysSize.Width;  balloonBounds.Height += keysSize.Height;
		
		// Right-edge limit that decides which side the tail goes on. It is the default width
		// unless DisplayManager supplies the current mode and scale.
		int limit = DisplayManager.DefaultSize.Width;
		if (!DisplayManager.NeedsRefresh)  limit = (int)(DisplayManager.CurrentDisplayMode.Width / DisplayManager.Scale.X - DisplayManager.Viewport.X / DisplayManager.Scale.Y);
		
		// Controls up to 200 wide centre the balloon on themselves, while wider ones keep the
		// pointer X. For X=50, width 100 and a balloon of 80, X becomes 100 − 40 = 60.
		if (CurrentControl.Width <= 200)
		{
			int center = CurrentControl.X + CurrentControl.Width / 2;
			center -= balloonBounds.Width / 2;
			balloonBounds.X = center;
		}
		
		// Расположение хвоста-указателя сообщения
		if (balloonBounds.Y - balloonBounds.Height - frameParts[FrameSegment.BottomLeftTalk].Height >= 0)
		{
			// There is room above, so the balloon sits above with a bottom tail overlapping by 3
			// pixels. Past the limit it flips to the left of its X.
			if (balloonBounds.Right < limit)  {  tailSegment = FrameSegment.BottomLeftTalk;  balloonBounds.Y -= balloonBounds.Height + frameParts[FrameSegment.BottomLeftTalk].Height - 3;  tailPosition = new Vector2(balloonBounds.X, balloonBounds.Bottom - 3);  }
			else  {  tailSegment = FrameSegment.BottomRightTalk;  balloonBounds.Y -= balloonBounds.Height + frameParts[FrameSegment.BottomRightTalk].Height - 3;  balloonBounds.X -= balloonBounds.Width;  tailPosition = new Vector2(balloonBounds.Right - frameParts[FrameSegment.BottomRightTalk].Width - 2, balloonBounds.Bottom - 3);  }
		}
		else
		{
			// No room above, so the balloon goes below the pointer, shifted by the cursor origin,
			// with a top tail.
			if (balloonBounds.Right < limit)  {  tailSegment = FrameSegment.TopLeftTalk;  balloonBounds.Y += frameParts[FrameSegment.TopLeftTalk].Height;  balloonBounds.X += input.CursorOrigin.X;  tailPosition = new Vector2(balloonBounds.X, balloonBounds.Top - frameParts[FrameSegment.TopLeftTalk].Height + 1);  }
			else  {  tailSegment = FrameSegment.TopRightTalk;  balloonBounds.Y += frameParts[FrameSegment.TopRightTalk].Height;  balloonBounds.X -= balloonBounds.Width;  tailPosition = new Vector2(balloonBounds.Right - frameParts[FrameSegment.TopRightTalk].Width - 2, balloonBounds.Top - frameParts[FrameSegment.TopRightTalk].Height + 1);  }
		}
		
		// Подгонка под расположение
		balloonBounds.X += DisplayManager.Offset.X;  balloonBounds.Y += DisplayManager.Offset.Y;  tailPosition.X += DisplayManager.Offset.X;  tailPosition.Y += DisplayManager.Offset.Y;
		
		// Координаты расположения кнопок
		float offsetX = baseSize.Width - 2;  offsetX = (offsetX - textSize.X) / 2f;
		float offsetY = baseSize.Height - 4;  offsetY = (offsetY - textSize.Y) / 2f;
		// Text is centred within the size measured before keys were added: with base width 108 and
		// text 100, offsetX is (106 − 100) / 2 = 3, so the key space extends past the text.
		textPosition = new Vector2(balloonBounds.X + offsetX,  balloonBounds.Y + offsetY);
		
		if (keyLines == null)  return;
		
		// Moves caps from text-relative to screen space, then centres each label. Width 15 with a
		// label of 8 gives (int)7 / 2 = 3, and this X overrides the one shifted above.
		for (int i = 0; i < keyLines.Length; i++)
		{
			keyLines[i].X += (int)textPosition.X;  keyLines[i].Y += (int)textPosition.Y;
			keyLines[i].TextPosition.X += textPosition.X;  keyLines[i].TextPosition.Y += textPosition.Y;
			float padding = keyLines[i].Width;  padding = (int)(padding - keyLines[i].Size.X) / 2;
			keyLines[i].TextPosition.X = keyLines[i].X + (int)Math.Round(padding, 0, MidpointRounding.AwayFromZero);
		}
	}
	
	
	
	/// <summary>
	/// Fills keyLines as a side effect and returns the extra size the balloon needs. It returns
	/// zero for anything but an ImageWidget with a PressedKey, and IsActive2 puts a LeftControl cap
	/// first.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private LodeRunner.Size MeasureKeys()
	{
		var button = CurrentControl as ImageWidget;
		if (button == null  ||  button.PressedKey == Keys.None)  return default(LodeRunner.Size);
		
		int count = 1;  if (button.IsActive2)  count++;
		keyLines = new TextLine[count];
		
		int index = 0;  string name;
		
		if (button.IsActive2)
		{
			name = input.GetKeyLabel(Keys.LeftControl, false);
			keyLines[index] = new TextLine(){Text = name, Size = font.MeasureText(name)};
			// Single-character labels get one extra pixel, and every label gets one more.
			if (keyLines[index].Text.Length <= 1)  keyLines[index].Size.X++;
			keyLines[index].Size.X++;  index++;
		}
		
		name = input.GetKeyLabel(button.PressedKey, false);
		// Single letters are shown in upper case.
		if (name.Length == 1)  name = name.ToUpperInvariant();
		keyLines[index] = new TextLine(){Text = name, Size = font.MeasureText(name)};
		if (keyLines[index].Text.Length <= 1)  keyLines[index].Size.X++;
		keyLines[index].Size.X++;
		
		// Caps start 7 pixels after the last text line, and top is that line's Y: textSize.Y minus
		// one LineSpacing.
		int keysWidth = 0;  float left = 7f;  float top = (int)textSize.Y - font.LineSpacing;
		string lastLine = balloonText.ToString().Split(new string[]{Environment.NewLine, "\n"}, StringSplitOptions.None).Last();
		int lastLineWidth = (int)font.MeasureText(lastLine).X;
		
		for (int i = 0; i < keyLines.Length; i++)
		{
			keyLines[i].Width = frameParts[FrameSegment.KeyLeft].Width + (int)keyLines[i].Size.X + frameParts[FrameSegment.KeyRight].Width;
			// Minimum cap width is 15, and the original parity is kept: 9 becomes 15 and 10
			// becomes 16.
			if (keyLines[i].Width < 15)  {  int padding = 15 - keyLines[i].Width;  keyLines[i].Width += keyLines[i].Width % 2 == 0 ? padding + 1 : padding;  }
			// Caps sit after the last line with 2-pixel gaps.
			keyLines[i].X = left + lastLineWidth;  keyLines[i].Y = top + 1f;
			left += keyLines[i].Width + 2;
			keysWidth += keyLines[i].Width;  keyLines[i].TextPosition = new Vector2(0f, top);
		}
		
		// Two caps of 15 need 7 + 30 + 2 = 39. Single-line text, where top is below LineSpacing,
		// compares against the 170 wrap width minus the last line, so a line of 120 leaves 50 and
		// the caps fit.
		int needed = 7 + keysWidth + (keyLines.Length - 1) * 2;
		int available = (top >= font.LineSpacing ? (int)textSize.X : 170) - lastLineWidth;
		int width = 0, height = 0;
		
		// If the caps do not fit they move to a new line starting at x 0, and the balloon grows by
		// one LineSpacing.
		if (needed >= available)
		{
			height += font.LineSpacing;  left = 0f;
			
			for (int i = 0; i < keyLines.Length; i++)
			{
				keyLines[i].Y += font.LineSpacing;  keyLines[i].TextPosition.X = 0f;  keyLines[i].TextPosition.Y += font.LineSpacing;
				keyLines[i].X = left;  left = keyLines[i].X + keyLines[i].Width + 2f;
			}
		}
		else if (frameParts[FrameSegment.Left].Width + lastLineWidth + needed + frameParts[FrameSegment.Right].Width > balloonBounds.Width)  width = needed;
		
		// When the caps fit on the line but overrun the current frame width, width is the full
		// needed amount. Otherwise the size stays zero.
		return new LodeRunner.Size(width, height);
	}
	
	
	
	/// <summary>
	/// Draws every active window bottom to top, ignoring the Fullscreen and Modal rules used by
	/// Draw.
	/// </summary>
	public void RenderDialogs(TextSpriteBatch batch, RenderTarget2D target)
	{
		for (int i = 0; i < windows.Count; i++)
		if (windows[i].IsActive)  windows[i].DrawToTarget(batch, target);
	}
	
	
	
	/// <summary>
	/// Reloads text for TextLabels with a non-zero TextId, both direct children and those one level
	/// inside a CompositeComponent. Deeper levels are not visited.
	/// </summary>
	public void LocalizeAllItems()
	{
		for (int i = windows.Count - 1; i >= 0; i--)
		{
			foreach (UiComponent child in windows[i].Children)
			{
				var label = child as TextLabel;
				if (label != null)  {  if (label.TextId != 0)  label.Text = Strings.Get(label.TextId);  continue;  }
				
				var container = child as CompositeComponent;
				if (container == null)  continue;
				
				foreach (UiComponent inner in container.Children)
				{
					var innerLabel = inner as TextLabel;
					if (innerLabel != null  &&  innerLabel.TextId != 0)  innerLabel.Text = Strings.Get(innerLabel.TextId);
				}
			}
		}
	}
	
	
	
	/// <summary>
	/// Drops the balloon target, and DrawBalloon shows nothing while it is null.
	/// </summary>
	private void OnScreenChanged(object sender, EventArgs e)  {  CurrentControl = null;  }
	
	
	
	private void DrawShade(int x, int y, int width, int height, ref DrawContext context) {context.Batch.Draw(pixelTexture, new Rectangle(x, y, width, height), Color.Black * 0.6f);}
	
	
	
	/// <summary>
	/// Shades the bands around DisplayManager.Viewport, but only when both
	/// DisplayManager.NeedsRefresh and this manager's NeedsRefresh are set.
	/// </summary>
	public void DimOutsideBalloon(TextSpriteBatch batch)
	{
		DrawContext context = new DrawContext{Batch = batch, Owner = this};
		
		if (!DisplayManager.NeedsRefresh  ||  !NeedsRefresh)  return;
		
		int height = DisplayManager.CurrentDisplayMode.Height;  Rectangle area = DisplayManager.Viewport;
		
		// The right and bottom bands reuse the left and top margins as their sizes.
		DrawShade(0, 0, area.Left, height, ref context);  DrawShade(area.Right, 0, area.Left, height, ref context);  DrawShade(area.Left, 0, area.Width, area.Top, ref context);  DrawShade(area.Left, area.Bottom, area.Width, area.Top, ref context);
	}
	
	
	
	/// <summary>
	/// Right-aligns text against VirtualSize width minus the margin over a dark backing. The
	/// backing hugs the text, or with UseDirtyFlag spans from x 0. Null or empty text still
	/// advances one line.
	/// </summary>
	private void DrawDebugLine(string text, Color color, ref MessageContext context, ref TextCursor cursor)
	{
		if (!string.IsNullOrEmpty(text))
		{
			int width = (int)font.MeasureText(text).X;
			cursor.Position.X = DisplayManager.VirtualSize.Width - width - margin;
			
			if (!SettingsStore.UseDirtyFlag)  context.Batch.Draw(pixelTexture, new Rectangle((int)cursor.Position.X - margin,
				(int)cursor.Position.Y + 1,
				width + margin + margin,
				font.LineSpacing - 1),
				Color.Black * 0.6f);
			else  context.Batch.Draw(pixelTexture, new Rectangle(0,
				(int)cursor.Position.Y + 1,
				width + (int)cursor.Position.X + margin,
				font.LineSpacing - 1),
				Color.Black * 0.6f);
			
			context.Batch.DrawString(font, text, cursor.Position, color);
		}
		
		cursor.Position.Y += lineHeight;
	}
}
