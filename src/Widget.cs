/*
 * Provides the abstract base for screen widgets. It pulls shared managers from the game's service
 * container, decodes a binary header common to every widget, and keeps an absolute position
 * derived from the parent's position plus a relative offset. UnloadContent turns each frame's
 * mouse state into events. Widgets coordinate only through the WindowManager's HoverControl,
 * PressedControl, FocusedControl and ContextControl slots. Parent must be assigned before offsets
 * are set or the header is read, because the absolute position is computed from it at that moment.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

abstract class Widget
{
    protected InputManager Input;
    protected ContentLoader2 Content;
    protected WindowManager Scene;
    protected Game Game;
    protected AudioManager Audio;
    readonly protected int FixedSize = 18;
    string name = string.Empty;
    /// <summary>
    /// These hold this frame's and the previous frame's mouse position. UnloadContent raises
    /// Selected only when the two differ.
    /// </summary>
    Point currentMousePosition;
    Point previousMousePosition;
    /// <summary>
    /// Number of frame entries read from the header. When it is zero, ReadBaseState leaves Frames
    /// unassigned.
    /// </summary>
    internal int FrameCount;
    internal Frame[] Frames;
    string text = string.Empty;
    bool isVisible = true;
    bool isEnabled = true;
    Widget parent;
    int id;
    object tag;
    /// <summary>
    /// Offsets from the parent's absolute position. positionX and positionY hold the resulting
    /// absolute coordinates that Bounds uses.
    /// </summary>
    int relativeX;
    int relativeY;
    int positionX;
    int positionY;
    int width;
    int height;
    int layer;
    protected internal event EventHandler<EventArgs> Activated;
    protected internal event EventHandler<EventArgs> Moved;
    protected internal event EventHandler<EventArgs> Entered;
    protected internal event EventHandler<EventArgs> Exited;
    protected internal event EventHandler<EventArgs> Scrolled;
    protected internal event EventHandler<EventArgs> Deselected;
    protected internal event EventHandler<EventArgs> Selected;
    protected internal event EventHandler<EventArgs> Released;
    protected internal event EventHandler<EventArgs> Clicked;
    protected internal event EventHandler<EventArgs> Hovered;
    protected internal abstract void LoadState(BinaryReader reader);
    public abstract void Draw(DrawContext context);
    /// <summary>
    /// Looks up each manager in game.Services by type. A service that was never registered comes
    /// back null and leaves the matching field null.
    /// </summary>
    public Widget(Game game)
    {
        this.Input = (InputManager)game.Services.GetService(typeof(InputManager));
        this.Content = (ContentLoader2)game.Services.GetService(typeof(ContentLoader2));
        this.Scene = (WindowManager)game.Services.GetService(typeof(WindowManager));
        this.Audio = (AudioManager)game.Services.GetService(typeof(AudioManager));
        this.Game = game;
    }
    /// <summary>
    /// Reads the shared header in a fixed order: frame count, id, name, enabled and visible flags,
    /// x, y, width, height and layer. It then skips 22 bytes and loads FrameCount frames through
    /// the content loader. Changing the order or any size misaligns everything read after it.
    /// </summary>
    protected void ReadBaseState(BinaryReader reader)
    {
        this.FrameCount = reader.ReadInt32();
        this.Id = reader.ReadInt32();
        this.Name = GridHelper.ReadHexString(reader, 18);
        this.IsEnabled = reader.ReadBoolean();
        this.IsVisible = reader.ReadBoolean();
        int x = reader.ReadInt32();
        int y = reader.ReadInt32();
        // Under a SpriteSheet parent, the parent's relative offset is subtracted from the stored
        // values. For example, a parent RelativeX of 10 and a stored x of 30 give RelativeX 20. A
        // null Parent fails the is test and leaves x unchanged.
        if (this.Parent is SpriteSheet)
        {
            x -= this.Parent.RelativeX;
            y -= this.Parent.RelativeY;
        }
        // Assigning the offsets also computes PositionX and PositionY from Parent, so this must
        // run after Parent is set.
        this.RelativeX = x;
        this.RelativeY = y;
        this.Width = reader.ReadInt32();
        this.Height = reader.ReadInt32();
        this.Layer = reader.ReadInt32();
        reader.BaseStream.Seek(22L, SeekOrigin.Current);
        if (this.FrameCount > 0)
        {
            this.Frames = this.Content._zgA<Frame[]>(this.FrameCount, null);
        }
    }
    /// <summary>
    /// An index of -1 means no frame and yields Rectangle.Empty. Any other index outside Frames, or
    /// a null Frames, throws.
    /// </summary>
    protected Rectangle GetFrameRectangle(int index)
    {
        if (index == -1)
        {
            return Rectangle.Empty;
        }
        return this.Frames[index]._Lf;
    }
    /// <summary>
    /// Drops hover state only when this widget is the current hover control: it raises Deselected
    /// and clears the slot. Otherwise nothing changes.
    /// </summary>
    public virtual void Deactivate()
    {
        if (this.Scene.HoverControl == this)
        {
            this.OnDeselected();
            this.Scene.HoverControl = null;
        }
    }
    /// <summary>
    /// Consults only the parent's flags, not this widget's own. The result is true only when the
    /// parent is both enabled and visible.
    /// </summary>
    public virtual bool IsShown()
    {
        if (this.Parent.IsEnabled)
        {
            return this.Parent.IsVisible;
        }
        return false;
    }
    /// <summary>
    /// Raises Released, then empties ContextControl whether or not this widget held it.
    /// UnloadContent calls this on the previous holder before taking the slot.
    /// </summary>
    public void Release()
    {
        EventHandler<EventArgs> handler = this.Released;
        if (handler != null)
        {
            handler(this, EventArgs.Empty);
        }
        this.Scene.ContextControl = null;
    }
    /// <summary>
    /// Private, but UnloadContent invokes it on other Widget instances, which C# allows within the
    /// same class. It raises Deselected, then asks the scene to deselect this widget.
    /// </summary>
    void OnDeselected()
    {
        EventHandler<EventArgs> handler = this.Deselected;
        if (handler != null)
        {
            handler(this, EventArgs.Empty);
        }
        this.Scene.SelectControl(false, this);
    }
    public virtual void Update(GameTime gameTime)
    {
    }
    /// <summary>
    /// Per-frame mouse handling in stages: hover tracking, move and scroll events, press, then
    /// release. Hidden widgets still take part in hover tracking but stop before the later stages.
    /// </summary>
    public virtual void UnloadContent()
    {
        EventHandler<EventArgs> handler;
        // Hover requires the pointer inside the absolute Bounds and the widget to be enabled.
        // Losing either while hovered goes to the else branch, which raises Deselected and clears
        // the slot.
        if (this.Input.ContainsMouse(this.Bounds) && this.IsEnabled)
        {
            if (this.Scene.HoverControl != this)
            {
                if (this.Scene.HoverControl != null && this.IsVisible)
                {
                    this.Scene.HoverControl.OnDeselected();
                }
                // Only widgets with text or a positive layer are selected on hover, and not while
                // this widget is the pressed control.
                if ((this.Text.Length > 0 || this.Layer > 0) && this.Scene.PressedControl != this)
                {
                    this.Scene.SelectControl(true, this);
                }
                if (this.IsVisible)
                {
                    this.Scene.HoverControl = this;
                    handler = this.Scrolled;
                    if (handler != null)
                    {
                        handler(this, EventArgs.Empty);
                    }
                }
            }
        }
        else if (this.Scene.HoverControl == this)
        {
            this.OnDeselected();
            this.Scene.HoverControl = null;
        }
        if (!this.IsVisible)
        {
            return;
        }
        this.currentMousePosition = this.Input.MousePosition;
        if (this.previousMousePosition != this.currentMousePosition)
        {
            handler = this.Selected;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
        this.previousMousePosition = this.currentMousePosition;
        // A rising scroll value raises Clicked and a falling one raises Hovered. Equal values
        // raise neither.
        if (this.Input.GetScrollValue() > this.Input.GetPreviousScrollValue())
        {
            handler = this.Clicked;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
        else if (this.Input.GetScrollValue() < this.Input.GetPreviousScrollValue())
        {
            handler = this.Hovered;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
        Rectangle bounds;
        // A new left click claims the press only if the previous mouse position was inside Bounds.
        // The method returns either way, so press and release never run in the same frame.
        if (this.Input.WasLeftClicked())
        {
            bounds = this.Bounds;
            if (bounds.Contains(this.Input.PreviousMousePosition) && this.Scene.PressedControl != this)
            {
                this.Scene.PressedControl = this;
                this.Scene.FocusedControl = this;
                this.Scene.SelectControl(false, this);
                handler = this.Entered;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }
            return;
        }
        // Release handling runs only for the widget holding PressedControl. It clears the slot and
        // raises Exited even if the pointer has since left Bounds.
        if (this.Scene.PressedControl != this)
        {
            return;
        }
        this.Scene.PressedControl = null;
        handler = this.Exited;
        if (handler != null)
        {
            handler(this, EventArgs.Empty);
        }
        bounds = this.Bounds;
        if (!bounds.Contains(this.Input.MousePosition))
        {
            return;
        }
        // This branch checks the current position, unlike the press branch. While the left button
        // is held, the widget takes over ContextControl, releasing any other holder first, and
        // raises Activated. Otherwise an ended drag raises Moved.
        if (this.Input.IsLeftClickHeld())
        {
            if (this.Scene.ContextControl != this)
            {
                if (this.Scene.ContextControl != null)
                {
                    this.Scene.ContextControl.Release();
                }
                this.Scene.ContextControl = this;
            }
            handler = this.Activated;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
        else if (this.Input.WasDragEnded())
        {
            handler = this.Moved;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
    public virtual void DrawOffscreen(DrawContext context, RenderTarget2D target)
    {
    }
    public Widget Parent
    {
        get
        {
            return this.parent;
        }
        set
        {
            this.parent = value;
        }
    }
    public string Name
    {
        get
        {
            return this.name;
        }
        set
        {
            this.name = value;
        }
    }
    public int Id
    {
        get
        {
            return this.id;
        }
        set
        {
            this.id = value;
        }
    }
    public object Tag
    {
        get
        {
            return this.tag;
        }
        set
        {
            this.tag = value;
        }
    }
    /// <summary>
    /// Built from absolute positions, so it matches screen coordinates only once the offsets were
    /// set with the parent in place.
    /// </summary>
    public Rectangle Bounds
    {
        get
        {
            return new Rectangle(this.PositionX, this.PositionY, this.Width, this.Height);
        }
    }
    public Point Location
    {
        get
        {
            return new Point(this.PositionX, this.PositionY);
        }
    }
    /// <summary>
    /// Setting the offset recomputes the absolute PositionX from the parent's current PositionX;
    /// for example, a parent at 100 plus 20 gives 120. A Container then refreshes its children so
    /// they follow. Setting PositionX directly skips both steps.
    /// </summary>
    public int RelativeX
    {
        get
        {
            return this.relativeX;
        }
        set
        {
            this.relativeX = value;
            if (this.Parent != null)
            {
                this.PositionX = this.Parent.PositionX + value;
            }
            else
            {
                this.PositionX = value;
            }
            Container container = this as Container;
            if (container != null)
            {
                container.RefreshChildren();
            }
        }
    }
    public int RelativeY
    {
        get
        {
            return this.relativeY;
        }
        set
        {
            this.relativeY = value;
            if (this.Parent != null)
            {
                this.PositionY = this.Parent.PositionY + value;
            }
            else
            {
                this.PositionY = value;
            }
            Container container = this as Container;
            if (container != null)
            {
                container.RefreshChildren();
            }
        }
    }
    public int PositionX
    {
        get
        {
            return this.positionX;
        }
        set
        {
            this.positionX = value;
        }
    }
    public int PositionY
    {
        get
        {
            return this.positionY;
        }
        set
        {
            this.positionY = value;
        }
    }
    public int Width
    {
        get
        {
            return this.width;
        }
        set
        {
            this.width = value;
        }
    }
    public int Height
    {
        get
        {
            return this.height;
        }
        set
        {
            this.height = value;
        }
    }
    public string Text
    {
        get
        {
            return this.text;
        }
        set
        {
            this.text = value;
        }
    }
    public int Layer
    {
        get
        {
            return this.layer;
        }
        set
        {
            this.layer = value;
        }
    }
    public virtual bool IsVisible
    {
        get
        {
            return this.isVisible;
        }
        set
        {
            this.isVisible = value;
        }
    }
    public bool IsEnabled
    {
        get
        {
            return this.isEnabled;
        }
        set
        {
            this.isEnabled = value;
        }
    }
    /// <summary>
    /// Returns the runtime type name, with a hyphen and Name appended when a name is set, as in
    /// TypeName-title.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override string ToString()
    {
        string text = this.GetType().Name;
        if (!string.IsNullOrEmpty(this.Name))
        {
            text = text + "-" + this.Name;
        }
        return text;
    }
}
