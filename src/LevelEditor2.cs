using System;
using System.Linq;
using LodeRunner;
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

/// <summary>
/// Dockable tile palette with two layouts: an expanded editing grid (frame 0, IsEditing true) and a
/// collapsed one-row strip (frame 2, IsEditing false). The panel is expanded by dragging or
/// hovering, and collapsed after resting at the top or bottom edge. It keeps PlayerActor showing
/// the same texture and selected region as the LevelEditorScreen it owns.
/// </summary>
internal class LevelEditor2 : DraggablePanel
{
    protected Button PlayerActor;
    /// <summary>
    /// Its IsEnabled state is what CursorLocked reports. OnDragEnded keeps it positioned next to
    /// this panel.
    /// </summary>
    protected LevelEditorScreen Cursor;
    /// <summary>
    /// Only grows while the panel touches the top or bottom edge; any other position resets it, so
    /// it measures the unbroken time spent docked.
    /// </summary>
    private float elapsed_ms;

    public event EventHandler<EventArgs> StateChanged;

    /// <summary>
    /// Distance in pixels the pointer must move from the press point, on either axis, before
    /// OnRepositioned treats the motion as a drag.
    /// </summary>
    private readonly int DragThreshold = 8;

    public event EventHandler<EventArgs> Refreshed;

    public bool IsEditing = true;

    public LevelEditor2(Game game) : base(game)
    {
        this.IsVisible = false;
        this.IsEnabled = false;
    }

    protected override void OnInitialize()
    {
        this.LoadResource(960);
        this.Repositioned += new EventHandler<EventArgs>(OnRepositioned);
        this.DragEnded += new EventHandler<EventArgs>(OnDragEnded);
        this.Moved += new EventHandler<EventArgs>(OnMoved);
        // Only buttons with a positive Id forward their Ticked event as StateChanged.
        foreach (Button button in this.children.OfType<Button>())
        {
            if (button.Id > 0)
            {
                button.Ticked += new EventHandler<EventArgs>(OnButtonTicked);
            }
        }
        this.PlayerActor = this.FindChild<Button>("PlayerTile");
        this.PlayerActor.Entered += new EventHandler<EventArgs>(OnPlayerEntered);
        this.PlayerActor.Ticked += new EventHandler<EventArgs>(OnPlayerTicked);

        this.Cursor = new LevelEditorScreen(this.Game);
        this.Cursor.TileChanged += new EventHandler<EventArgs>(OnTileChanged);
    }

    public override void Draw(DrawContext context)
    {
        if (this.IsEnabled)
        {
            // While another modal screen is active the palette is hidden. A modal Cursor still
            // lets it draw.
            if (this.Scene.ActiveScreen.IsModal && (this.Scene.ActiveScreen != this.Cursor))
            {
                return;
            }
            base.Draw(context);
        }
    }

    public override void Update(GameTime gameTime)
    {
        int x;
        int y;
        base.Update(gameTime);
        if (!this.isLoaded || !this.IsEditing)
        {
            return;
        }
        // The timer is reset unless the panel sits at Y 0 or reaches the bottom of the virtual
        // area.
        if ((this.WindowPosition.Y != 0) && (this.WindowPosition.Y + this.Height < ScreenManager2.VirtualSize.Height))
        {
            this.elapsed_ms = 0f;
            return;
        }
        this.elapsed_ms += gameTime.ElapsedGameTime.Milliseconds;
        // After more than 500 ms docked, the panel collapses and is centred horizontally. For a
        // 640-wide design with a 200-wide frame, x = 220. It goes to y 10 if it was near the top
        // (Y < 100), otherwise to y 444. PlaceActors(false, ...) clears IsEditing, so later
        // Updates return early until the panel is expanded again.
        if (this.elapsed_ms > 500f)
        {
            this.elapsed_ms = 0f;
            this.isLoaded = false;
            this.SourceRect = GetFrame(2);
            this.Width = this.SourceRect.Width;
            this.Height = this.SourceRect.Height;
            Size size = ScreenManager2.DesignSize;
            x = (size.Width - this.Width) / 2;
            y = this.WindowPosition.Y < 100 ? 10 : 444;
            this.PlaceActors(false, x, y);
        }
    }

    private void OnRepositioned(object sender, EventArgs e)
    {
        if (this.IsEditing)
        {
            return;
        }
        // A press that stays within DragThreshold on both axes is not a drag, so the collapsed
        // strip stays as it is.
        if ((Math.Abs(this.Input.PointerPosition.X - this.Input.PressPosition.X) <= DragThreshold) && (Math.Abs(this.Input.PointerPosition.Y - this.Input.PressPosition.Y) <= DragThreshold))
        {
            return;
        }
        this.SourceRect = GetFrame(0);
        this.Width = this.SourceRect.Width;
        this.Height = this.SourceRect.Height;
        int x = this.Input.PointerPosition.X - 5;
        int y;
        // In the lower part of the screen the expanded panel opens upward, with its bottom 5 px
        // below the pointer. For example, pointer Y 250 and Height 180 give y = 75. Otherwise its
        // top sits 5 px above the pointer.
        if (this.Input.PointerPosition.Y > 200)
        {
            y = this.Input.PointerPosition.Y - this.Height + 5;
        }
        else
        {
            y = this.Input.PointerPosition.Y - 5;
        }
        this.PlaceActors(true, x, y);
        // PressPoint is reset to the pointer, so the formula below reduces WindowPosition to
        // PositionX/PositionY. In full screen the render offset is then added.
        this.PressPoint = new Point(this.Input.PointerPosition.X, this.Input.PointerPosition.Y);
        this.WindowPosition.X = this.Input.PointerPosition.X - (this.PressPoint.X - this.PositionX);
        this.WindowPosition.Y = this.Input.PointerPosition.Y - (this.PressPoint.Y - this.PositionY);
        if (ScreenManager2.FullScreen)
        {
            this.WindowPosition.X += ScreenManager2.RenderOffset.X;
            this.WindowPosition.Y += ScreenManager2.RenderOffset.Y;
        }
    }

    /// <summary>
    /// Lays out the child buttons for either mode and places the panel through PlaceCursor. Passing
    /// -1 for x or y asks PlaceCursor for an automatic position.
    /// </summary>
    public void PlaceActors(bool editing, int x, int y)
    {
        if (editing)
        {
            this.IsEditing = true;
            this.SourceRect = GetFrame(0);
            this.Width = this.SourceRect.Width;
            this.Height = this.SourceRect.Height;
            this.PlaceCursor(x, y);
            int column = 0;
            int row = 0;
            int offset = 0;
            // The grid has two columns at x 15 and 39, with rows 22 px apart starting at y 13.
            // From the ninth button on, an extra 13 px gap is added. For example, the ninth button
            // lands at (15, 13 + 4*22 + 13) = (15, 114).
            foreach (Button button in this.children.OfType<Button>())
            {
                button.RelativeX = 15 + column * 24;
                button.RelativeY = 13 + row * 22;
                button.RelativeY += offset;
                column++;
                if (column == 2)
                {
                    column = 0;
                    row++;
                    if (row == 4)
                    {
                        offset = 13;
                    }
                }
            }
            // These nudges run after the loop and add to whatever position PlayerActor already
            // had.
            this.PlayerActor.RelativeX += 11;
            this.PlayerActor.RelativeY += 13;
            return;
        }

        this.IsEditing = false;
        this.SourceRect = GetFrame(2);
        this.Width = this.SourceRect.Width;
        this.Height = this.SourceRect.Height;
        this.PlaceCursor(x, y);

        int i = 0;
        // Collapsed layout puts the buttons in one row 24 px apart (x 3, 27, 51, ...), all at y 3.
        foreach (Button button in this.children.OfType<Button>())
        {
            button.RelativeX = 3 + i;
            button.RelativeY = 3;
            i += 24;
        }
        this.PlayerActor.RelativeX += 1;
        this.PlayerActor.RelativeY -= 1;
    }

    private void OnDragEnded(object sender, EventArgs e)
    {
        Point offset;
        // When collapsed, Cursor is right-aligned with the panel. It goes below the panel when the
        // panel is at the top dock position (RelativeY 10), otherwise above it, with a 2 px gap.
        if (!this.IsEditing)
        {
            this.Cursor.RelativeX = RelativeX + Width - Cursor.Width;
            this.Cursor.RelativeY = this.RelativeY == 10 ? RelativeY + Height + 2 : RelativeY - this.Cursor.Height - 2;
            return;
        }
        offset = new Point(78, 74);
        Size size = ScreenManager2.DesignSize;
        // When expanded, Cursor sits 78,74 from the panel's origin if it fits in the design area.
        // Otherwise it flips to the panel's left side. For example, RelativeX 700, Cursor.Width
        // 150 and width 800 give 928 ≥ 800, so X = 700 - 152 = 548. Vertically it is pinned to the
        // bottom edge instead.
        if (this.RelativeX + offset.X + this.Cursor.Width < size.Width)
        {
            this.Cursor.RelativeX = RelativeX + offset.X;
        }
        else
        {
            this.Cursor.RelativeX = RelativeX + -(this.Cursor.Width + 2);
        }
        if (this.RelativeY + offset.Y + this.Cursor.Height < size.Height)
        {
            this.Cursor.RelativeY = RelativeY + offset.Y;
        }
        else
        {
            this.Cursor.RelativeY = size.Height - this.Cursor.Height;
        }
    }

    protected override void OnPointerReleased(object sender, EventArgs e)
    {
        // A release while collapsed clears isLoaded instead of running the base handling.
        if (this.IsEditing)
        {
            base.OnPointerReleased(sender, e);
            return;
        }
        this.isLoaded = false;
    }

    private void OnMoved(object sender, EventArgs e)
    {
        // Hovering over the panel expands it if collapsed. It then snaps to the automatic spot
        // beside the play area.
        if (this.Bounds.Contains(this.Input.PointerPoint))
        {
            if (!this.IsEditing)
            {
                this.PlaceActors(true, -1, -1);
            }
            this.PlaceCursor(-1, -1);
        }
    }

    public void SetCursorTexture(Texture2D texture)
    {
        this.Cursor.Texture = texture;
        this.PlayerActor.PageTexture = texture;
        this.PlayerActor.TargetRect = this.Cursor.SelectedBounds;
    }

    /// <summary>
    /// Positions this panel, not the Cursor screen, and clamps it on screen. -1 for x or y selects
    /// an automatic position 25 px from the play area. It ends with OnDragEnded so Cursor follows
    /// every placement.
    /// </summary>
    public void PlaceCursor(int x, int y)
    {
        int center;
        bool onRight;
        int margin;
        Size size = ScreenManager2.DesignSize;

        center = size.Width / 2;
        if (ScreenManager2.FullScreen)
        {
            // In full screen the midpoint is derived from the display mode width and render scale
            // instead of the design width.
            center = (int)(ScreenManager2.CurrentDisplayMode.Width / ScreenManager2.RenderScale.X - ScreenManager2.RenderArea.X / ScreenManager2.RenderScale.Y) / 2;
        }
        onRight = this.PositionX + this.Width / 2 + ScreenManager2.RenderOffset.X > center;
        margin = 25;
        this.RelativeX = x;
        this.RelativeY = y;
        if (x == -1)
        {
            // The panel goes outside the play area only in full screen, and only when the
            // horizontal render offset is more than the panel width plus 15. Otherwise it is
            // placed inside the play area on the same side.
            if (ScreenManager2.FullScreen && (this.Width + 15 < Math.Abs(ScreenManager2.RenderOffset.X)))
            {
                this.RelativeX = onRight ? GridHelper.PlayArea.Right + margin : GridHelper.PlayArea.X - this.Width - margin;
            }
            else
            {
                this.RelativeX = onRight ? GridHelper.PlayArea.Right - this.Width - margin : GridHelper.PlayArea.X + margin;
            }
            x = this.RelativeX;
        }
        if (y == -1)
        {
            this.RelativeY = GridHelper.PlayArea.Y + margin;
            y = this.RelativeY;
        }
        // In full screen the clamp bounds are widened by the render offset, so the panel may sit
        // in the letterbox border.
        if (ScreenManager2.FullScreen)
        {
            this.RelativeX = (int)MathHelper.Clamp(x, -ScreenManager2.RenderOffset.X, size.Width + ScreenManager2.RenderOffset.X - this.Width);
            this.RelativeY = (int)MathHelper.Clamp(y, -ScreenManager2.RenderOffset.Y, size.Height + ScreenManager2.RenderOffset.Y - this.Height);
        }
        else
        {
            this.RelativeX = (int)MathHelper.Clamp(x, 0f, size.Width - this.Width);
            this.RelativeY = (int)MathHelper.Clamp(y, 0f, size.Height - this.Height);
        }
        this.OnDragEnded(this, EventArgs.Empty);
    }

    private void OnTileChanged(object sender, EventArgs e)
    {
        this.PlayerActor.PageTexture = this.Cursor.Texture;
        this.PlayerActor.TargetRect = this.Cursor.SelectedBounds;
        // Refreshed is raised only after PlayerActor has been resynced from Cursor.
        if (this.Refreshed != null)
        {
            this.Refreshed(this, e);
        }
    }

    private void OnPlayerEntered(object sender, EventArgs e)
    {
        // The PressToOpenPartsBin setting decides which event calls CommitCursorMove. With the
        // setting on, Entered calls it; with it off, Ticked does. Only one of the two ever fires
        // it.
        if (SettingsManager.Settings.PressToOpenPartsBin)
        {
            CommitCursorMove();
        }
    }

    private void OnPlayerTicked(object sender, EventArgs e)
    {
        if (!SettingsManager.Settings.PressToOpenPartsBin)
        {
            CommitCursorMove();
        }
    }

    protected virtual void CommitCursorMove()
    {
        // Uninitialize runs only while Cursor is not enabled.
        if (!this.Cursor.IsEnabled)
        {
            this.Cursor.Uninitialize();
        }
    }

    public bool CanEdit
    {
        get
        {
            // Editing is allowed only while the panel is visible, not loaded, and Cursor is not
            // enabled.
            return this.IsVisible && !this.isLoaded && !this.CursorLocked;
        }
    }

    public TileTypes SelectedTile
    {
        get
        {
            return this.Cursor.SelectedTileType;
        }
        set
        {
            // The type is set first because the Texture and SelectedBounds copied next are read
            // back from Cursor.
            this.Cursor.SelectedTileType = value;
            this.PlayerActor.PageTexture = this.Cursor.Texture;
            this.PlayerActor.TargetRect = this.Cursor.SelectedBounds;
        }
    }

    public bool CursorLocked
    {
        get
        {
            return this.Cursor.IsEnabled;
        }
    }

    private void OnButtonTicked(object sender, EventArgs e)
    {
        if (this.StateChanged != null)
        {
            // The original button is passed as sender, so listeners can tell which button ticked.
            this.StateChanged(sender, e);
        }
    }
}
