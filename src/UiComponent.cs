/*
 * Abstract base for UI widgets. The constructor takes the input, asset, window-manager and audio
 * services from the game's service container. ReadLayout fills position, size and state from a
 * binary layout record. Refresh runs the per-frame state machine: it reads the pointer, button and
 * scroll state from the input handler and updates the shared WindowManager slots FocusedWidget,
 * PressedWidget and DraggedWidget, raising this widget's events as it goes. Absolute X and Y come
 * from LocalX and LocalY added to the parent's position, so a parent must be placed before its
 * children.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal abstract class UiComponent
{
    protected InputHandler input;
    protected AssetLoader loader;
    protected WindowManager manager;
    protected Microsoft.Xna.Framework.Game GameInstance;
    protected AudioManager audio;
    /// <summary>
    /// Holds the pointer position sampled by the current Refresh. It is compared with
    /// lastPointerPosition to detect movement.
    /// </summary>
    private Microsoft.Xna.Framework.Point pointerPosition;
    private Microsoft.Xna.Framework.Point lastPointerPosition;
    /// <summary>
    /// Number of Element records that ReadLayout loads into items. items stays unassigned when this
    /// is zero.
    /// </summary>
    internal int itemCount;
    internal Element[] items;
    private UiComponent _parent;
    private int _index;
    private object _tag;
    private int _localX;
    private int _localY;
    private int _x;
    private int _y;
    private int _width;
    private int _height;
    private int _rowCount;
    /// <summary>
    /// Length passed to GridHelpers.ReadHexString when ReadLayout reads Name.
    /// </summary>
    protected readonly int maxNameLength = 18;
    private string _name = string.Empty;
    private string _label = string.Empty;
    private bool _visible = true;
    private bool _active = true;

    /// <summary>
    /// These events are raised by Refresh, by Leave (Exited) and by RaiseChanged (Changed), each
    /// with EventArgs.Empty.
    /// </summary>
    protected internal event EventHandler<EventArgs> Clicked;
    protected internal event EventHandler<EventArgs> DoubleClicked;
    protected internal event EventHandler<EventArgs> Activated;
    protected internal event EventHandler<EventArgs> PressReleased;
    protected internal event EventHandler<EventArgs> Entered;
    protected internal event EventHandler<EventArgs> Exited;
    protected internal event EventHandler<EventArgs> PointerMoved;
    protected internal event EventHandler<EventArgs> Changed;
    protected internal event EventHandler<EventArgs> ScrolledUp;
    protected internal event EventHandler<EventArgs> ScrolledDown;

    /// <summary>
    /// Each GetService result is cast directly, so a service that was never registered is held as
    /// null.
    /// </summary>
    public UiComponent(Microsoft.Xna.Framework.Game game)
    {
        this.GameInstance = game;
        this.input = (InputHandler)this.GameInstance.Services.GetService(typeof(InputHandler));
        this.loader = (AssetLoader)this.GameInstance.Services.GetService(typeof(AssetLoader));
        this.manager = (WindowManager)this.GameInstance.Services.GetService(typeof(WindowManager));
        this.audio = (AudioManager)this.GameInstance.Services.GetService(typeof(AudioManager));
    }

    protected internal abstract void Deserialize(BinaryReader binaryReader);

    public abstract void Draw(TextSpriteBatch spriteBatch);

    /// <summary>
    /// The reads must stay in this order, because each one consumes the next field of the record.
    /// After RowCount, the stream is advanced 22 bytes before any item data is loaded.
    /// </summary>
    protected void ReadLayout(BinaryReader binaryReader)
    {
        this.itemCount = binaryReader.ReadInt32();
        this.Index = binaryReader.ReadInt32();
        this.Name = GridHelpers.ReadHexString(binaryReader, this.maxNameLength);
        this.IsActive = binaryReader.ReadBoolean();
        this.IsVisible = binaryReader.ReadBoolean();
        int num1 = binaryReader.ReadInt32();
        int num2 = binaryReader.ReadInt32();
        // For a BackgroundSprite parent, the stored coordinates are taken as relative to that
        // parent's own local offset. For example, a stored X of 50 with Parent.LocalX of 30 gives
        // LocalX 20. The LocalX setter then sets X to Parent.X + 20.
        if (this.Parent is BackgroundSprite)
        {
            num1 -= this.Parent.LocalX;
            num2 -= this.Parent.LocalY;
        }
        this.LocalX = num1;
        this.LocalY = num2;
        this.Width = binaryReader.ReadInt32();
        this.Height = binaryReader.ReadInt32();
        this.RowCount = binaryReader.ReadInt32();
        binaryReader.BaseStream.Seek(22L, SeekOrigin.Current);
        if (this.itemCount > 0)
            this.items = this.loader.Load<Element[]>(this.itemCount);
    }

    /// <summary>
    /// Passing -1 gives Rectangle.Empty instead of indexing. Any other index reads items directly.
    /// </summary>
    protected Microsoft.Xna.Framework.Rectangle GetItemBounds(int index)
    {
        if (index == -1)
            return Microsoft.Xna.Framework.Rectangle.Empty;
        return this.items[index].Bounds;
    }

    /// <summary>
    /// Does nothing unless this widget holds focus. Otherwise it raises Exited, hides the balloon
    /// and releases focus.
    /// </summary>
    public virtual void Deactivate()
    {
        if (this.manager.FocusedWidget != this)
            return;
        this.Leave();
        this.manager.FocusedWidget = (UiComponent)null;
    }

    public virtual bool IsInteractable()
    {
        if (this.Parent.IsActive)
            return this.Parent.IsVisible;
        return false;
    }

    /// <summary>
    /// Clearing DraggedWidget after Changed lets Refresh hand the dragged slot to another widget.
    /// There, the previous holder's RaiseChanged clears the slot before the new widget takes it.
    /// </summary>
    public void RaiseChanged()
    {
        EventHandler<EventArgs> eventHandler = this.Changed;
        if (eventHandler != null)
            eventHandler(this, EventArgs.Empty);
        this.manager.DraggedWidget = (UiComponent)null;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public override string ToString()
    {
        // The result is the runtime type name, with ", Name: " and the name appended only when
        // Name is non-empty.
        string str = this.GetType().Name;
        if (!string.IsNullOrEmpty(this.Name))
            str = str + ", Name: " + this.Name;
        return str;
    }

    /// <summary>
    /// Raises Exited and hides this widget's balloon. Callers clear FocusedWidget themselves.
    /// </summary>
    private void Leave()
    {
        if (this.Exited != null)
            this.Exited(this, EventArgs.Empty);
        this.manager.SetBalloonTarget(false, this);
    }

    public virtual void Update(Microsoft.Xna.Framework.GameTime gameTime)
    {
    }

    /// <summary>
    /// Focus is updated first, even for hidden widgets. Focus changes only on entry and exit
    /// transitions, so Entered fires once per entry, not every frame.
    /// </summary>
    public virtual void Refresh()
    {
        if (this.input.IsPointerInside(this.Bounds) && this.IsActive)
        {
            if (this.manager.FocusedWidget != this)
            {
                // The old focus holder gets its Exited and balloon hide before this widget takes
                // focus.
                if (this.manager.FocusedWidget != null && this.IsVisible)
                    this.manager.FocusedWidget.Leave();
                // The balloon is requested only when there is a label or rows to show and the
                // widget is not the one currently pressed.
                if ((this.Label.Length > 0 || this.RowCount > 0) && this.manager.PressedWidget != this)
                    this.manager.SetBalloonTarget(true, this);
                if (this.IsVisible)
                {
                    this.manager.FocusedWidget = this;
                    if (this.Entered != null)
                        this.Entered(this, EventArgs.Empty);
                }
            }
        }
        else if (this.manager.FocusedWidget == this)
        {
            this.Leave();
            this.manager.FocusedWidget = (UiComponent)null;
        }
        // Hidden widgets stop here and get no movement, scroll or button events.
        if (!this.IsVisible)
            return;
        this.pointerPosition = this.input.PointerPosition;
        // PointerMoved fires on any change in pointer position.
        if (this.lastPointerPosition != this.pointerPosition)
        {
            if (this.PointerMoved != null)
                this.PointerMoved(this, EventArgs.Empty);
            // The stored position is updated only on change, so a still pointer raises nothing on
            // later frames.
            this.lastPointerPosition = this.pointerPosition;
        }
        // ScrolledUp and ScrolledDown track the scroll value rising or falling compared with the
        // previous one.
        if (this.input.GetScrollValue() > this.input.GetPreviousScrollValue())
        {
            if (this.ScrolledUp != null)
                this.ScrolledUp(this, EventArgs.Empty);
        }
        else if (this.input.GetScrollValue() < this.input.GetPreviousScrollValue())
        {
            if (this.ScrolledDown != null)
                this.ScrolledDown(this, EventArgs.Empty);
        }
        if (!this.input.IsLeftButtonHeld())
        {
            // Only the widget that took the press handles the release. PressReleased fires on any
            // release of that press, even outside the bounds.
            if (this.manager.PressedWidget != this)
                return;
            this.manager.PressedWidget = (UiComponent)null;
            if (this.PressReleased != null)
                this.PressReleased(this, EventArgs.Empty);
            // Bounds is recomputed, so a widget moved during PressReleased is tested at its new
            // place.
            Microsoft.Xna.Framework.Rectangle bounds = this.Bounds;
            if (!bounds.Contains(this.input.PointerPosition))
                return;
            // A release inside the bounds that does not count as a left click can still raise
            // DoubleClicked.
            if (!this.input.WasLeftClicked())
            {
                if (this.input.WasDoubleClicked() && this.DoubleClicked != null)
                    this.DoubleClicked(this, EventArgs.Empty);
                return;
            }
            // A click moves the DraggedWidget slot to this widget. The previous holder receives
            // RaiseChanged first.
            if (this.manager.DraggedWidget != this)
            {
                if (this.manager.DraggedWidget != null)
                    this.manager.DraggedWidget.RaiseChanged();
                this.manager.DraggedWidget = this;
            }
            if (this.Clicked != null)
                this.Clicked(this, EventArgs.Empty);
        }
        else
        {
            // Press branch: the press must start inside the bounds. The PressedWidget guard makes
            // Activated fire once per press while the button stays held.
            Microsoft.Xna.Framework.Rectangle bounds = this.Bounds;
            if (!bounds.Contains(this.input.PressPosition) || this.manager.PressedWidget == this)
                return;
            this.manager.PressedWidget = this;
            // A press sets FocusedComponent, which is a separate slot from FocusedWidget. It also
            // hides the balloon.
            this.manager.FocusedComponent = this;
            this.manager.SetBalloonTarget(false, this);
            if (this.Activated != null)
                this.Activated(this, EventArgs.Empty);
        }
    }

    public virtual void DrawToTarget(TextSpriteBatch spriteBatch, RenderTarget2D target)
    {
    }

    public UiComponent Parent
    {
        get => this._parent;
        set => this._parent = value;
    }

    public string Name
    {
        get => this._name;
        set => this._name = value;
    }

    public int Index
    {
        get => this._index;
        set => this._index = value;
    }

    public object Tag
    {
        get => this._tag;
        set => this._tag = value;
    }

    /// <summary>
    /// Built fresh from X, Y, Width and Height on each read. It is used by Refresh for hit testing.
    /// </summary>
    public Microsoft.Xna.Framework.Rectangle Bounds
    {
        get
        {
            return new Microsoft.Xna.Framework.Rectangle(this.X, this.Y, this.Width, this.Height);
        }
    }

    public Microsoft.Xna.Framework.Point Location
    {
        get
        {
            return new Microsoft.Xna.Framework.Point(this.X, this.Y);
        }
    }

    /// <summary>
    /// Setting this recomputes absolute X from Parent.X, for example 100 + 20 gives 120. Without a
    /// parent, X equals the local value. CompositeComponent instances also run Refresh2, but only
    /// when a parent exists.
    /// </summary>
    public int LocalX
    {
        get => this._localX;
        set
        {
            this._localX = value;
            if (this.Parent != null)
            {
                this.X = this.Parent.X + value;
                if (this as CompositeComponent != null)
                    ((CompositeComponent)this).Refresh2();
            }
            else
                this.X = value;
        }
    }

    /// <summary>
    /// Same rule as LocalX, applied to the vertical axis with Parent.Y.
    /// </summary>
    public int LocalY
    {
        get => this._localY;
        set
        {
            this._localY = value;
            if (this.Parent != null)
            {
                this.Y = this.Parent.Y + value;
                if (this as CompositeComponent != null)
                    ((CompositeComponent)this).Refresh2();
            }
            else
                this.Y = value;
        }
    }

    public int X
    {
        get => this._x;
        set => this._x = value;
    }

    public int Y
    {
        get => this._y;
        set => this._y = value;
    }

    public int Width
    {
        get => this._width;
        set => this._width = value;
    }

    public int Height
    {
        get => this._height;
        set => this._height = value;
    }

    public string Label
    {
        get => this._label;
        set => this._label = value;
    }

    public int RowCount
    {
        get => this._rowCount;
        set => this._rowCount = value;
    }

    public virtual bool IsVisible
    {
        get => this._visible;
        set => this._visible = value;
    }

    public bool IsActive
    {
        get => this._active;
        set => this._active = value;
    }
}
