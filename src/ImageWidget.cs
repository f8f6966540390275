/*
 * Draws a region of a texture as a button and raises Activated2 when it is clicked, when gamepad A
 * is pressed over it, or when its bound key is pressed. The constructor hooks the base pointer
 * events so that Activated and Entered set a highlight flag and PressReleased and Exited clear it.
 * Draw uses that flag, or IsFocused, to pick between two source rectangles. Deserialize fills the
 * flags, key binding, rectangles and texture from a binary stream in a fixed order.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

class ImageWidget : UiComponent {
    public event EventHandler<EventArgs> Activated2;

    bool highlighted;

    Keys pressedKey;

    bool isActive2;

    bool isChecked;

    bool isFocused;

    bool isEnabled = true;

    Texture2D texture;

    Rectangle sourceRect;

    Rectangle altSourceRect;

    public ImageWidget(Game game)
        : base(game) {
        Clicked += OnClicked;
        Activated += OnActivated;
        PressReleased += OnPressReleased;
        Entered += OnEntered;
        Exited += OnExited;
    }

    public Keys PressedKey {
        get { return pressedKey; }
        set { pressedKey = value; }
    }

    public bool IsActive2 {
        get { return isActive2; }
        set { isActive2 = value; }
    }

    public bool IsChecked {
        get { return isChecked; }
        set { isChecked = value; }
    }

    public bool IsFocused {
        get { return isFocused; }
        set { isFocused = value; }
    }

    public bool IsEnabled {
        get { return isEnabled; }
        set { isEnabled = value; }
    }

    public Texture2D Texture {
        get { return texture; }
        set { texture = value; }
    }

    public Rectangle SourceRect {
        get { return sourceRect; }
        set { sourceRect = value; }
    }

    public Rectangle AltSourceRect {
        get { return altSourceRect; }
        set { altSourceRect = value; }
    }

    protected internal override void Deserialize(BinaryReader reader) {
        // The reads must match the stream order: layout, four booleans, a one-byte key, then twice
        // a length of bytes to skip followed by an index passed to GetItemBounds.
        ReadLayout(reader);
        IsChecked = reader.ReadBoolean();
        IsFocused = reader.ReadBoolean();
        IsEnabled = reader.ReadBoolean();
        IsActive2 = reader.ReadBoolean();
        PressedKey = (Keys)reader.ReadByte();
        reader.BaseStream.Seek(reader.ReadInt32(), SeekOrigin.Current);
        AltSourceRect = GetItemBounds(reader.ReadInt32());
        reader.BaseStream.Seek(reader.ReadInt32(), SeekOrigin.Current);
        SourceRect = GetItemBounds(reader.ReadInt32());
        // With itemCount zero or below, Texture stays null and Draw draws nothing.
        if (itemCount > 0) {
            Texture = loader.Load<Texture2D>(itemCount, null);
        }
    }

    public override void Update(GameTime gameTime) {
        if (!IsVisible) {
            return;
        }

        // A gamepad press over the widget raises the event and skips the key checks for that
        // frame.
        if (input.IsPointerInside(Bounds) && input.WasButtonPressed(Buttons.A)) {
            RaiseActivated2();
            return;
        }

        // Keys.None is zero, so an unbound widget has no key handling.
        if (PressedKey <= Keys.None) {
            return;
        }

        // With IsActive2 set, the key counts only while Command is held; otherwise it counts only
        // without Command, or whenever the key is mapped to the gamepad.
        if (IsActive2) {
            if (input.IsMacCommandHeld() && input.WasKeyPressed(PressedKey)) {
                RaiseActivated2();
            }
            return;
        }

        if ((!input.IsMacCommandHeld() && input.WasKeyPressed(PressedKey)) || input.IsKeyMappedToGamePad(PressedKey)) {
            // Enter pressed with Alt held never raises the event.
            if (PressedKey == Keys.Enter && input.IsAltHeld()) {
                return;
            }
            RaiseActivated2();
        }
    }

    public override void Draw(TextSpriteBatch spriteBatch) {
        if (!IsActive || Texture == null) {
            return;
        }

        // SourceRect is used only when it is non-empty and the widget is highlighted or focused;
        // every other case draws AltSourceRect.
        if (SourceRect != Rectangle.Empty && (highlighted | IsFocused)) {
            spriteBatch.Draw(Texture, new Vector2(X, Y), SourceRect, Color.White);
        }
        else {
            spriteBatch.Draw(Texture, new Vector2(X, Y), AltSourceRect, Color.White);
        }
    }

    void RaiseActivated2() {
        if (Activated2 != null) Activated2(this, EventArgs.Empty);
    }

    void OnClicked(object sender, EventArgs e) {
        RaiseActivated2();
    }

    void OnActivated(object sender, EventArgs e) {
        highlighted = true;
    }

    void OnPressReleased(object sender, EventArgs e) {
        highlighted = false;
    }

    void OnEntered(object sender, EventArgs e) {
        // Entering highlights the widget only when the manager's focused component is this widget.
        if (manager.FocusedComponent == this) {
            highlighted = true;
        }
    }

    void OnExited(object sender, EventArgs e) {
        highlighted = false;
    }
}
