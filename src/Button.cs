/*
 * Button is a widget that raises Ticked when it is clicked, when its keyboard shortcut fires in
 * Update, or when the base widget raises Activated. The constructor subscribes to the base
 * widget's events so that entering, exiting, scrolling while focused and deselection keep a
 * private highlight flag current. Draw uses that flag together with IsBusy to choose which
 * rectangle of PageTexture to draw. LoadState restores the flags, the shortcut key, both
 * rectangles and the texture from a binary stream in a fixed order.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

class Button : Widget
{
    public event EventHandler<EventArgs> Ticked;
    /// <summary>
    /// Set by Entered, and by Scrolled while this button has focus; cleared by Exited and
    /// Deselected. Only Draw reads it.
    /// </summary>
    private bool isHighlighted;

    public Keys PressedKey
    {
        get { return pressedKey; }
        set { pressedKey = value; }
    }

    public bool ModifierHeld
    {
        get { return modifierHeld; }
        set { modifierHeld = value; }
    }

    private Keys pressedKey;
    private bool modifierHeld;

    public bool IsLocked
    {
        get { return isLocked; }
        set { isLocked = value; }
    }

    public bool IsBusy
    {
        get { return isBusy; }
        set { isBusy = value; }
    }

    public bool IsVisible2
    {
        get { return isVisible2; }
        set { isVisible2 = value; }
    }

    public Texture2D PageTexture
    {
        get { return pageTexture; }
        set { pageTexture = value; }
    }

    public Rectangle SourceRect
    {
        get { return sourceRect; }
        set { sourceRect = value; }
    }

    public Rectangle TargetRect
    {
        get { return targetRect; }
        set { targetRect = value; }
    }

    private bool isLocked;
    private bool isBusy;
    /// <summary>
    /// Starts true, so a button whose state is never loaded still counts as collectable in
    /// Container whenever it is enabled and visible.
    /// </summary>
    private bool isVisible2 = true;

    private Texture2D pageTexture;
    private Rectangle sourceRect;
    private Rectangle targetRect;

    public Button(Game game) : base(game)
    {
        Activated += OnActivated;
        Entered += OnEntered;
        Exited += OnExited;
        Scrolled += OnScrolled;
        Deselected += OnDeselected;
    }

    protected internal override void LoadState(BinaryReader reader)
    {
        // The base state is read first, and the reads below must keep this order and width (four
        // booleans, then one byte for the key) to match the stream layout.
        ReadBaseState(reader);
        {
            IsLocked = reader.ReadBoolean();
            IsBusy = reader.ReadBoolean();
            IsVisible2 = reader.ReadBoolean();
            ModifierHeld = reader.ReadBoolean();
            PressedKey = (Keys)reader.ReadByte();
            // Each rectangle is preceded by an Int32 byte count, which is skipped from the current
            // position before the rectangle's own Int32 is read.
            reader.BaseStream.Seek(reader.ReadInt32(), SeekOrigin.Current);
            TargetRect = ToRectangle(reader.ReadInt32());
            reader.BaseStream.Seek(reader.ReadInt32(), SeekOrigin.Current);
            SourceRect = ToRectangle(reader.ReadInt32());
            // When FrameCount is zero or negative no texture is loaded and PageTexture keeps its
            // current value.
            if (FrameCount > 0)
            {
                PageTexture = Content.Load<Texture2D>(FrameCount, null);
            }
        }
    }

    public override void Update(GameTime gameTime)
    {
        if (IsVisible)
        {
            // A click ticks and returns at once, so the keyboard branch cannot tick a second time
            // in the same frame.
            if (Input.IsMouseOver(Bounds) && Input.IsButtonPressed(Buttons.A))
            {
                Ticked?.Invoke(this, EventArgs.Empty);
                return;
            }
            // A key value of zero or less means the button has no shortcut.
            if ((int)PressedKey <= 0)
            {
                return;
            }
            // With ModifierHeld set, the shortcut needs the modifier down and a fresh press, and
            // repeats do not count. Without it, a fresh press with no modifier ticks, and so does
            // any auto-repeat of the key.
            if (ModifierHeld)
            {
                if (Input.IsModifierDown() && Input.IsKeyPressed(PressedKey))
                {
                    Ticked?.Invoke(this, EventArgs.Empty);
                }
            }
            else if ((!Input.IsModifierDown() && Input.IsKeyPressed(PressedKey)) || Input.IsKeyRepeated(PressedKey))
            {
                // The one exception is Enter while Alt is down, so Alt+Enter never ticks, whether
                // from a press or a repeat.
                if (PressedKey != Keys.Enter || !Input.IsAltDown())
                {
                    Ticked?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }

    public override void Draw(DrawContext context)
    {
        if (IsEnabled)
        {
            if (PageTexture != null)
            {
                // SourceRect is used only when it is non-empty and the button is highlighted or
                // busy. For example, a highlighted button with an empty SourceRect still draws
                // TargetRect.
                if (SourceRect != Rectangle.Empty && (isHighlighted || IsBusy))
                {
                    context.Draw(PageTexture, new Vector2(PositionX, PositionY), SourceRect, Color.White);
                }
                else
                {
                    context.Draw(PageTexture, new Vector2(PositionX, PositionY), TargetRect, Color.White);
                }
            }
        }
    }

    void OnActivated(Object sender, EventArgs e)
    {
        Ticked?.Invoke(this, EventArgs.Empty);
    }

    void OnEntered(Object sender, EventArgs e)
    {
        isHighlighted = true;
    }

    void OnExited(Object sender, EventArgs e)
    {
        isHighlighted = false;
    }

    void OnScrolled(Object sender, EventArgs e)
    {
        // Scrolling sets the highlight only on the focused button and never clears it.
        if(Scene.FocusedWidget == this)
        {
            isHighlighted = true;
        }
    }

    void OnDeselected(Object sender, EventArgs e)
    {
        isHighlighted = false;
    }
}
