/*
 * Implements a window panel that builds its child widgets from a binary resource, draws an
 * optional skin, and can be dragged with the pointer or stepped through with Tab and D-pad input.
 * A drag starts in OnPointerPressed, which sets the inherited isLoaded flag and records the press
 * point. ClampToScreen then tracks a clamped WindowPosition on each Selected event, and
 * OnPointerReleased commits that position to RelativeX and RelativeY. Show, Hide, Deactivate and
 * the IsVisible setter all clear that flag or rely on it, so a hidden panel never keeps dragging.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

internal abstract class DraggablePanel : Container
{
	private EventHandler<EventArgs> dragEnded;

	private EventHandler<EventArgs> repositioned;

	private EventHandler<EventArgs> shown;

	private EventHandler<EventArgs> hidden;

	/// <summary>
	/// Pointer position captured when a drag began; ClampToScreen subtracts the panel's position
	/// from it to keep the grab offset.
	/// </summary>
	protected Point PressPoint;

	/// <summary>
	/// Live drag position in screen space, clamped to the virtual size; it becomes the relative
	/// position only on release.
	/// </summary>
	protected Point WindowPosition;

	/// <summary>
	/// Position from the previous ClampToScreen call, used to raise Repositioned only when the
	/// panel actually moved.
	/// </summary>
	private Point previousPosition;

	private BorderDrawer borderDrawer;

	private bool draggable;

	private WindowManager.WindowKind modality;

	private Texture2D skin;

	private Microsoft.Xna.Framework.Rectangle sourceRect;

	private bool isMarked;

	private bool isInitialized;

	/// <summary>
	/// Index into the collected children for keyboard focus; -1 means none yet, so the first
	/// forward step lands on index 0.
	/// </summary>
	private int focusIndex = -1;

	private bool inputEnabled = true;

	public event EventHandler<EventArgs> DragEnded
	{
		add
		{
			// Lock-free subscribe: if another thread replaced the delegate between the read and
			// the exchange, the loop retries with the newer value. The other three events use the
			// same pattern.
			EventHandler<EventArgs> eventHandler = dragEnded;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)Delegate.Combine(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref dragEnded, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
		remove
		{
			EventHandler<EventArgs> eventHandler = dragEnded;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)Delegate.Remove(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref dragEnded, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
	}

	public event EventHandler<EventArgs> Repositioned
	{
		add
		{
			EventHandler<EventArgs> eventHandler = repositioned;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)Delegate.Combine(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref repositioned, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
		remove
		{
			EventHandler<EventArgs> eventHandler = repositioned;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)Delegate.Remove(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref repositioned, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
	}

	public event EventHandler<EventArgs> Shown
	{
		add
		{
			EventHandler<EventArgs> eventHandler = shown;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)Delegate.Combine(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref shown, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
		remove
		{
			EventHandler<EventArgs> eventHandler = shown;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)Delegate.Remove(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref shown, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
	}

	public event EventHandler<EventArgs> Hidden
	{
		add
		{
			EventHandler<EventArgs> eventHandler = hidden;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)Delegate.Combine(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref hidden, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
		remove
		{
			EventHandler<EventArgs> eventHandler = hidden;
			EventHandler<EventArgs> eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler<EventArgs> value2 = (EventHandler<EventArgs>)Delegate.Remove(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref hidden, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
	}

	public DraggablePanel(Microsoft.Xna.Framework.Game game)
		: base(game)
	{
		// Starts disabled, so Draw and Hide do nothing until Show is called.
		IsEnabled = false;
		// Enter starts a drag, exit ends it, and each selection updates the drag position.
		Entered += OnPointerPressed;
		Exited += OnPointerReleased;
		Selected += ClampToScreen;
	}

	public override bool IsVisible
	{
		get
		{
			return base.IsVisible;
		}
		set
		{
			base.IsVisible = value;
			// Hiding through visibility also ends any drag in progress.
			if (!value)
			{
				Deactivate();
			}
		}
	}

	public WindowManager.WindowKind Modality
	{
		get
		{
			return modality;
		}
		set
		{
			modality = value;
		}
	}

	public virtual bool IsModal
	{
		get
		{
			if (Modality == WindowManager.WindowKind.Modal)
			{
				return true;
			}
			// Both modal kinds count as modal; every other kind does not.
			return Modality == WindowManager.WindowKind.ModalBasic;
		}
	}

	public bool Draggable
	{
		get
		{
			return draggable;
		}
		set
		{
			draggable = value;
			if (draggable)
			{
				// The border is only drawn during a drag, and a drag can only start when Draggable
				// is true, so creating the drawer here guarantees it exists when Draw uses it.
				borderDrawer = new BorderDrawer
				{
					CornerSize = 2
				};
			}
		}
	}

	public Texture2D Skin
	{
		get
		{
			return skin;
		}
		set
		{
			skin = value;
		}
	}

	public Microsoft.Xna.Framework.Rectangle SourceRect
	{
		get
		{
			return sourceRect;
		}
		set
		{
			sourceRect = value;
		}
	}

	public bool IsMarked
	{
		get
		{
			return isMarked;
		}
		set
		{
			isMarked = value;
		}
	}

	public bool IsInitialized
	{
		get
		{
			return isInitialized;
		}
		protected set
		{
			isInitialized = value;
		}
	}

	protected bool InputEnabled
	{
		get
		{
			return inputEnabled;
		}
		set
		{
			inputEnabled = value;
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void LoadResource(int id)
	{
		using (BinaryReader reader = new BinaryReader(Content._3O(id, Module.t<string>(-1198156324))))
		{
			// Reads and discards a fixed-length header before the widget records.
			GridHelper.ReadHexString(reader, 55);
			Container parent = this;
			// Each pass reads an 18-character type tag and then hands the reader to that widget's
			// LoadState, which must consume exactly its own record so the next tag lines up.
			while (reader.BaseStream.Position != reader.BaseStream.Length)
			{
				string typeName = GridHelper.ReadHexString(reader, 18);
				Widget widget = null;
				if (typeName == Module.s<string>(259975254))
				{
					// This tag carries the panel's own settings rather than a child, so no widget
					// is added.
					LoadState(reader);
				}
				else if (typeName == Module.q<string>(-10010141))
				{
					widget = new Button(Game);
				}
				else if (typeName == Module.q<string>(-943164708))
				{
					widget = new TextLabel(Game);
				}
				else if (typeName == Module.s<string>(-2105185709))
				{
					widget = new ScrollableList(Game);
				}
				else if (typeName == Module.q<string>(-1627750978))
				{
					widget = new TextBox(Game);
				}
				else if (typeName == Module.s<string>(-784875858))
				{
					widget = new ListMenu(Game);
				}
				else if (typeName == Module.p<string>(1547010863))
				{
					widget = new ImageSprite(Game);
				}
				else if (typeName == Module.p<string>(926657990))
				{
					widget = new TileMapRenderer(Game);
				}
				else if (typeName == Module.q<string>(-197459817))
				{
					// This kind is added to the panel itself and then becomes the parent for every
					// widget read after it.
					widget = new SpriteSheet(Game);
					AddChild(widget);
					widget.LoadState(reader);
					parent = widget as Container;
					continue;
				}
				else if (typeName == Module.q<string>(-1937437896))
				{
					widget = new ScrollGame(Game);
				}
				else if (typeName == Module.t<string>(-1567205963))
				{
					widget = new TilePlayfield(Game);
				}
				else
				{
					// Any unrecognised tag aborts loading, because the rest of the stream could
					// not be aligned.
					throw new InvalidDataException(Module.r<string>(-1493213717));
				}
				if (widget != null)
				{
					parent.AddChild(widget);
					widget.LoadState(reader);
				}
			}
		}
	}

	protected internal override void LoadState(BinaryReader reader)
	{
		_Qm(reader);
		// Magenta read here is turned into transparent before being passed to the skin load.
		Color color = new Color(reader.ReadByte(), reader.ReadByte(), reader.ReadByte());
		if (color == Color.Magenta)
		{
			color = Color.Transparent;
		}
		if (reader.ReadBoolean())
		{
			// Centering uses the Width and Height in effect at this point.
			CenterOnScreen();
		}
		Modality = (WindowManager.WindowKind)reader.ReadByte();
		Draggable = reader.ReadBoolean();
		// Skips a block whose byte length is stored just before it.
		reader.BaseStream.Seek(reader.ReadInt32(), SeekOrigin.Current);
		int frame = reader.ReadInt32();
		SourceRect = _d4(frame);
		Skin = Content._zgA<Texture2D>(FrameCount, new LoadOptions
		{
			_Dp = color
		});
		// Registers the window and marks it initialized, so a later Initialize call will not run
		// OnInitialize.
		Scene.AddWindow(this);
		IsInitialized = true;
	}

	public override void Reset()
	{
	}

	public override void Update(GameTime gameTime)
	{
		base.Update(gameTime);
		if (!IsVisible)
		{
			return;
		}
		int direction = 0;
		// The D-pad is honoured only while InputEnabled is true; Tab always moves forward.
		if (InputEnabled && Input._5k(Buttons.DPadRight))
		{
			direction = 1;
		}
		else if (InputEnabled && Input._5k(Buttons.DPadLeft))
		{
			direction = -1;
		}
		else if (Input._NgA(Keys.Tab))
		{
			direction = 1;
		}
		if (direction == 0)
		{
			return;
		}
		List<Widget> list = new List<Widget>();
		CollectChildren(list);
		if (list.Count <= 0)
		{
			return;
		}
		// Wraps around: with 3 children, index 2 plus 1 becomes 0, and index 0 minus 1 becomes 2;
		// from the starting -1, a left step gives -2, which also wraps to 2.
		focusIndex += direction;
		if (focusIndex > list.Count - 1)
		{
			focusIndex = 0;
		}
		else if (focusIndex < 0)
		{
			focusIndex = list.Count - 1;
		}
		// Moves the point to the focused widget's centre, the same point ClampToScreen reads; a
		// widget at (10,20) sized 40x10 gives (30,25).
		Input._e5 = new Point(list[focusIndex].PositionX + list[focusIndex].Width / 2, list[focusIndex].PositionY + list[focusIndex].Height / 2);
	}

	public override void Draw(DrawContext context)
	{
		if (!IsEnabled)
		{
			return;
		}
		// The skin region is stretched over the full bounds before the children are drawn on top.
		if (!SourceRect.IsEmpty && Skin != null)
		{
			context.Draw(Skin, Bounds, SourceRect, Color.White);
		}
		base.Draw(context);
		// While dragging, the border is drawn at the pending drag position, not at the committed
		// bounds.
		if (isLoaded)
		{
			borderDrawer._CX(context, new Microsoft.Xna.Framework.Rectangle(WindowPosition.X, WindowPosition.Y, Width, Height), true, new Color(160, 99, 62));
		}
	}

	protected virtual void OnInitialize()
	{
	}

	/// <summary>
	/// Runs OnInitialize at most once per instance.
	/// </summary>
	public void Initialize()
	{
		if (!IsInitialized)
		{
			IsInitialized = true;
			OnInitialize();
		}
	}

	/// <summary>
	/// Runs one-time initialization if needed, then brings the window to the front and clears
	/// keyboard focus, so the next forward step starts at the first child.
	/// </summary>
	public virtual void Uninitialize()
	{
		if (!IsInitialized)
		{
			IsInitialized = true;
			OnInitialize();
		}
		Scene.BringWindowToFront(this);
		focusIndex = -1;
	}

	public virtual void RequestClose()
	{
		Scene.SendWindowToBack(this);
	}

	public virtual void Show()
	{
		// IsEnabled is set before IsVisible so the panel reports itself shown by the time Shown is
		// raised.
		IsEnabled = true;
		IsVisible = true;
		IsShown();
		shown?.Invoke(this, EventArgs.Empty);
	}

	public virtual void Hide()
	{
		// The guard keeps Hidden from being raised again for a panel that is already hidden.
		if (!IsEnabled)
		{
			return;
		}
		Deactivate();
		IsEnabled = false;
		isLoaded = false;
		hidden?.Invoke(this, EventArgs.Empty);
	}

	public override bool IsShown()
	{
		if (IsVisible)
		{
			return IsEnabled;
		}
		return false;
	}

	public override void Deactivate()
	{
		base.Deactivate();
		isLoaded = false;
	}

	public void RefreshItems()
	{
		foreach (Widget current in children)
		{
			// Assigning each child's relative coordinates back to themselves reruns their setters,
			// so any position work those setters do is redone.
			current.RelativeX = current.RelativeX;
			current.RelativeY = current.RelativeY;
		}
	}

	public void CenterOnScreen()
	{
		// Centres within the design size using integer division; for example, a 320-wide design
		// and a 100-wide panel give an X of 110.
		RelativeX = ScreenManager2.DesignSize.Width / 2 - Width / 2;
		RelativeY = ScreenManager2.DesignSize.Height / 2 - Height / 2;
	}

	protected void ClampToScreen(object sender, EventArgs e)
	{
		if (!isLoaded)
		{
			return;
		}
		previousPosition = WindowPosition;
		// Keeps the grab offset: a panel at (100,50) pressed at (110,60) with the point now at
		// (200,90) moves to (190,80).
		WindowPosition.X = Input._e5.X - (PressPoint.X - PositionX);
		WindowPosition.Y = Input._e5.Y - (PressPoint.Y - PositionY);
		if (ScreenManager2.FullScreen)
		{
			// In full screen the render offset is added here and subtracted again on release.
			WindowPosition.X += ScreenManager2.RenderOffset.X;
			WindowPosition.Y += ScreenManager2.RenderOffset.Y;
		}
		// Clamps to the virtual size; a 300-wide panel at X 40 with a virtual width of 320 is
		// pulled back to 20.
		if (WindowPosition.X < 0)
		{
			WindowPosition.X = 0;
		}
		else if (WindowPosition.X + Width > ScreenManager2.VirtualSize.Width)
		{
			WindowPosition.X = ScreenManager2.VirtualSize.Width - Width;
		}
		if (WindowPosition.Y < 0)
		{
			WindowPosition.Y = 0;
		}
		else if (WindowPosition.Y + Height > ScreenManager2.VirtualSize.Height)
		{
			WindowPosition.Y = ScreenManager2.VirtualSize.Height - Height;
		}
		// Fires only when the position changed since the last call and also differs from the
		// committed bounds.
		if (WindowPosition != previousPosition && WindowPosition != Bounds.Location)
		{
			repositioned?.Invoke(this, EventArgs.Empty);
		}
	}

	protected void OnPointerPressed(object sender, EventArgs e)
	{
		if (Draggable)
		{
			isLoaded = true;
			// Records the press point before the first ClampToScreen call, which needs it for the
			// grab offset.
			PressPoint = Input._iO;
			ClampToScreen(sender, e);
		}
	}

	protected virtual void OnPointerReleased(object sender, EventArgs e)
	{
		// A release without an active drag changes nothing and raises no event.
		if (!isLoaded)
		{
			return;
		}
		isLoaded = false;
		if (ScreenManager2.FullScreen)
		{
			WindowPosition.X -= ScreenManager2.RenderOffset.X;
			WindowPosition.Y -= ScreenManager2.RenderOffset.Y;
		}
		// Commits the drag position, then refreshes the children so they follow the panel before
		// DragEnded is raised.
		RelativeX = WindowPosition.X;
		RelativeY = WindowPosition.Y;
		foreach (Widget current in children)
		{
			current.RelativeX = current.RelativeX;
			current.RelativeY = current.RelativeY;
		}
		dragEnded?.Invoke(this, EventArgs.Empty);
	}
}
