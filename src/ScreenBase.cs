using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

/// <summary>
/// A window laid out from a layout resource and shown and closed through the WindowManager. It
/// can be dragged when its layout allows it, and Tab or the D-pad move the focus over its buttons.
/// </summary>
internal abstract class ScreenBase : CompositeComponent
{
    private BorderPainter borderPainter;

    private Point pressPoint;

    private Point windowPosition;

    private bool draggable;

    private WindowManager.WindowMode mode;

    private Texture2D tilesTexture;

    private Rectangle sourceRect;

    private bool isMarked;

    private bool isInitialized;

    private int focusIndex = -1;

    private bool capturesInput = true;

    /// <summary>
    /// Raised when a drag ends, after the screen and its children have moved.
    /// </summary>
    public event EventHandler<EventArgs> Opened;

    /// <summary>
    /// Raised when the screen is hidden, which is how the WindowManager closes it.
    /// </summary>
    public event EventHandler<EventArgs> Closing;

    /// <summary>
    /// The screen starts inactive and stays hidden until it is activated. A press starts a drag,
    /// the release ends it, and pointer moves track it.
    /// </summary>
    public ScreenBase(Game game)
        : base(game)
    {
        this.IsActive = false;
        this.Activated += this.OnPointerPressed;
        this.PressReleased += this.OnClosed;
        this.PointerMoved += this.ClampToScreen;
    }

    public override bool IsVisible
    {
        get => base.IsVisible;
        set
        {
            base.IsVisible = value;
            // Hiding through visibility also cancels any drag in progress.
            if (!value)
                this.Deactivate();
        }
    }

    public WindowManager.WindowMode Mode
    {
        get => this.mode;
        set => this.mode = value;
    }

    /// <summary>
    /// Both Modal and ModalBasic count as modal.
    /// </summary>
    public virtual bool IsPopup
    {
        get => this.Mode == WindowManager.WindowMode.Modal || this.Mode == WindowManager.WindowMode.ModalBasic;
    }

    public bool Draggable
    {
        get => this.draggable;
        set
        {
            this.draggable = value;
            // The outline drawn while dragging exists only once dragging has been enabled.
            if (value)
                this.borderPainter = new BorderPainter { BorderThickness = 2 };
        }
    }

    public Texture2D TilesTexture
    {
        get => this.tilesTexture;
        set => this.tilesTexture = value;
    }

    public Rectangle SourceRect
    {
        get => this.sourceRect;
        set => this.sourceRect = value;
    }

    public bool IsMarked
    {
        get => this.isMarked;
        set => this.isMarked = value;
    }

    public bool IsInitialized
    {
        get => this.isInitialized;
        protected set => this.isInitialized = value;
    }

    protected bool CapturesInput
    {
        get => this.capturesInput;
        set => this.capturesInput = value;
    }

    /// <summary>
    /// Reads the layout stream: a 55-byte header, then records of an 18-byte type name followed by
    /// that widget's data, until the stream ends.
    /// </summary>
    public void LoadLayout(int id)
    {
        using (BinaryReader reader = new BinaryReader(this.loader.OpenRawStream(id, Module.t<string>(-1198156324))))
        {
            GridHelpers.ReadHexString(reader, 55);
            CompositeComponent parent = this;
            while (reader.BaseStream.Position != reader.BaseStream.Length)
            {
                string typeName = GridHelpers.ReadHexString(reader, 18);
                UiComponent widget = null;
                // This record holds the screen's own settings, not a child widget.
                if (typeName == Module.s<string>(259975254))
                {
                    this.Deserialize(reader);
                    continue;
                }
                // A sheet goes on the screen itself, and every later record becomes its child.
                if (typeName == Module.q<string>(-197459817))
                {
                    BackgroundSprite sheet = new BackgroundSprite(this.GameInstance);
                    this.AddChild(sheet);
                    sheet.Deserialize(reader);
                    parent = sheet;
                    continue;
                }
                if (typeName == Module.q<string>(-10010141))
                    widget = new ImageWidget(this.GameInstance);
                if (typeName == Module.q<string>(-943164708))
                    widget = new TextLabel(this.GameInstance);
                if (typeName == Module.s<string>(-2105185709))
                    widget = new ListMenu(this.GameInstance);
                if (typeName == Module.q<string>(-1627750978))
                    widget = new TextBox(this.GameInstance);
                if (typeName == Module.s<string>(-784875858))
                    widget = new DropDown(this.GameInstance);
                if (typeName == Module.p<string>(1547010863))
                    widget = new ImageBox(this.GameInstance);
                if (typeName == Module.q<string>(-1937437896))
                    widget = new SeekBarScreen(this.GameInstance);
                if (typeName == Module.p<string>(926657990))
                    widget = new LevelTileMap(this.GameInstance);
                if (typeName == Module.t<string>(-1567205963))
                    widget = new LevelRenderer(this.GameInstance);
                // An unknown type name stops loading, because its data length is unknown.
                if (widget == null)
                    throw new InvalidDataException(Module.r<string>(-1493213717));
                // Children are added before their data is read, because positions follow the parent.
                parent.AddChild(widget);
                widget.Deserialize(reader);
            }
        }
    }

    protected internal override void Deserialize(BinaryReader reader)
    {
        this.ReadLayout(reader);
        Color color = new Color(reader.ReadByte(), reader.ReadByte(), reader.ReadByte());
        // Magenta acts as the colour key and is passed on as transparent.
        if (color == Color.Magenta)
            color = Color.Transparent;
        if (reader.ReadBoolean())
            this.CenterOnScreen();
        this.Mode = (WindowManager.WindowMode)reader.ReadByte();
        this.Draggable = reader.ReadBoolean();
        reader.BaseStream.Seek(reader.ReadInt32(), SeekOrigin.Current);
        this.SourceRect = this.GetItemBounds(reader.ReadInt32());
        this.TilesTexture = this.loader.Load<Texture2D>(this.itemCount, new SpriteOptions { MaskColor = color });
        // Registered with the window stack only once the skin and mode are set.
        this.manager.AddDialog(this);
        this.IsInitialized = true;
    }

    public override void Configure()
    {
    }

    public override void Update(GameTime gameTime)
    {
        base.Update(gameTime);
        if (!this.IsVisible)
            return;
        int direction = 0;
        // The D-pad is ignored while input is not captured, but Tab still cycles the focus.
        if (this.CapturesInput && this.input.WasButtonPressed(Buttons.DPadRight))
            direction = 1;
        else if (this.CapturesInput && this.input.WasButtonPressed(Buttons.DPadLeft))
            direction = -1;
        else if (this.input.WasKeyPressed(Keys.Tab))
            direction = 1;
        if (direction == 0)
            return;
        List<UiComponent> list = this.CollectDescendants(new List<UiComponent>());
        if (list.Count <= 0)
            return;
        // The focus index starts at -1, so the first step right lands on the first control. It
        // wraps at both ends.
        this.focusIndex += direction;
        if (this.focusIndex > list.Count - 1)
            this.focusIndex = 0;
        else if (this.focusIndex < 0)
            this.focusIndex = list.Count - 1;
        // The pointer moves to the centre of the focused control, so the focus follows the pointer.
        UiComponent focused = list[this.focusIndex];
        this.input.PointerPosition = new Point(focused.X + focused.Width / 2, focused.Y + focused.Height / 2);
    }

    public override void Draw(TextSpriteBatch spriteBatch)
    {
        // An inactive screen draws neither its skin nor its children.
        if (!this.IsActive)
            return;
        if (!this.SourceRect.IsEmpty && this.TilesTexture != null)
            spriteBatch.Draw(this.TilesTexture, this.Bounds, this.SourceRect, Color.White);
        base.Draw(spriteBatch);
        if (this.IsClosing)
            this.borderPainter.DrawBorder(spriteBatch, new Rectangle(this.windowPosition.X, this.windowPosition.Y, this.Width, this.Height), true, new Color(160, 99, 62));
    }

    /// <summary>
    /// The layout is loaded here, once, before the screen is first shown.
    /// </summary>
    protected virtual void LoadContent()
    {
    }

    public void Initialize()
    {
        if (this.IsInitialized)
            return;
        this.IsInitialized = true;
        this.LoadContent();
    }

    /// <summary>
    /// Opens the screen: loads it if needed and brings it to the front of the window stack.
    /// </summary>
    public virtual void Activate()
    {
        this.Initialize();
        this.manager.ShowDialog(this);
        // The next focus step starts from the first control again.
        this.focusIndex = -1;
    }

    /// <summary>
    /// Closes the screen: the WindowManager sends it to the back of the stack and hides it.
    /// </summary>
    public void Reset()
    {
        this.manager.Remove(this);
    }

    public virtual void Show()
    {
        this.IsActive = true;
        this.IsVisible = true;
    }

    public virtual void Hide()
    {
        // Hiding an already hidden screen raises no second Closing event.
        if (!this.IsActive)
            return;
        this.Deactivate();
        this.IsActive = false;
        this.IsClosing = false;
        this.Closing?.Invoke(this, EventArgs.Empty);
    }

    public override bool IsInteractable()
    {
        return this.IsVisible && this.IsActive;
    }

    public override void Deactivate()
    {
        base.Deactivate();
        this.IsClosing = false;
    }

    public void CenterOnScreen()
    {
        this.LocalX = DisplayManager.DefaultSize.Width / 2 - this.Width / 2;
        this.LocalY = DisplayManager.DefaultSize.Height / 2 - this.Height / 2;
        // A screen has no parent, so its children are moved here.
        this.Refresh2();
    }

    protected void ClampToScreen(object sender, EventArgs e)
    {
        if (!this.IsClosing)
            return;
        // The screen keeps the pointer's offset from its top-left corner at press time.
        this.windowPosition.X = this.input.PointerPosition.X - (this.pressPoint.X - this.X);
        this.windowPosition.Y = this.input.PointerPosition.Y - (this.pressPoint.Y - this.Y);
        // In full screen the pointer is offset by the render offset, so the offset is added here
        // and removed again when the drag ends.
        if (DisplayManager.NeedsRefresh)
        {
            this.windowPosition.X += DisplayManager.Offset.X;
            this.windowPosition.Y += DisplayManager.Offset.Y;
        }
        // Clamped so the whole screen stays inside the virtual screen.
        if (this.windowPosition.X < 0)
            this.windowPosition.X = 0;
        else if (this.windowPosition.X + this.Width > DisplayManager.VirtualSize.Width)
            this.windowPosition.X = DisplayManager.VirtualSize.Width - this.Width;
        if (this.windowPosition.Y < 0)
            this.windowPosition.Y = 0;
        else if (this.windowPosition.Y + this.Height > DisplayManager.VirtualSize.Height)
            this.windowPosition.Y = DisplayManager.VirtualSize.Height - this.Height;
    }

    protected void OnPointerPressed(object sender, EventArgs e)
    {
        if (!this.Draggable)
            return;
        // IsClosing marks a drag in progress; Draw outlines the screen only while it is set.
        this.IsClosing = true;
        this.pressPoint = this.input.PressPosition;
        this.ClampToScreen(sender, e);
    }

    /// <summary>
    /// Ends a drag: the screen moves to where its outline was, and its children follow.
    /// </summary>
    protected virtual void OnClosed(object sender, EventArgs e)
    {
        if (!this.IsClosing)
            return;
        this.IsClosing = false;
        if (DisplayManager.NeedsRefresh)
        {
            this.windowPosition.X -= DisplayManager.Offset.X;
            this.windowPosition.Y -= DisplayManager.Offset.Y;
        }
        this.LocalX = this.windowPosition.X;
        this.LocalY = this.windowPosition.Y;
        this.Refresh2();
        this.Opened?.Invoke(this, EventArgs.Empty);
    }
}
