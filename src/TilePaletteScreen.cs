/*
 * A popup tile picker whose children are image boxes, with the first child as the initial
 * selection. Update tracks which child is under the pointer. When the PressToOpenPartsBin setting
 * is on, the choice is committed once input goes idle; otherwise it is committed on a left click
 * or Escape. ApplySelection takes the hovered box only while the pointer is inside the screen,
 * raises SelectionChanged, and resets the hover before the screen is removed. Draw outlines the
 * hovered and selected boxes only while this screen is active and is the manager's top dialog.
 */
using System;
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal class TilePaletteScreen : ScreenBase
{
    private readonly BorderPainter borderPainter;

    private TileTypes selectedTileType;

    private int hoveredIndex = -1;

    private Color highlightColor = new Color(251, 243, 119);

    private ImageBox selectedBox;

    private Texture2D tileset;

    public event EventHandler<EventArgs> SelectionChanged;

    public TilePaletteScreen(Game game)
        : base(game)
    {
        LoadLayout(990);
        borderPainter = new BorderPainter();
        selectedBox = (ImageBox)Children[0];
    }

    public override void Update(GameTime gameTime)
    {
        base.Update(gameTime);
        // hoveredIndex changes only when the pointer is over a child, so leaving all children
        // keeps the last index; ApplySelection therefore also checks the screen bounds.
        for (int i = 0; i < Children.Count; i++)
        {
            if (input.IsPointerInside(Children[i].Bounds))
            {
                hoveredIndex = i;
                break;
            }
        }

        // In this mode, each child under the pointer becomes the balloon target.
        if (SettingsStore.CurrentSettings.PressToOpenPartsBin)
        {
            foreach (UiComponent item in Children)
            {
                if (input.IsPointerInside(item.Bounds))
                {
                    manager.SetBalloonTarget(true, item);
                }
            }

            if (input.IsIdle())
            {
                ApplySelection();
                manager.Remove(this);
            }
        }
        else if (input.WasLeftClicked() || input.WasKeyPressed(Microsoft.Xna.Framework.Input.Keys.Escape))
        {
            ApplySelection();
            manager.Remove(this);
        }
    }

    public override void Draw(TextSpriteBatch spriteBatch)
    {
        if (IsActive)
        {
            if (manager.TopDialog == this)
            {
                base.Draw(spriteBatch);
                if (hoveredIndex > -1)
                {
                    DrawHighlight(spriteBatch, Children[hoveredIndex]);
                }

                DrawHighlight(spriteBatch, selectedBox);
            }
        }
    }

    private void DrawHighlight(TextSpriteBatch spriteBatch, UiComponent component)
    {
        // The square is always 24 by 24 and shifted up-left by one pixel: a child at (10, 20) gets
        // a border starting at (9, 19).
        borderPainter.DrawBorder(spriteBatch, new Rectangle(component.X - 1, component.Y - 1, 24, 24), highlightColor);
    }

    private void ApplySelection()
    {
        if (input.IsPointerInside(Bounds))
        {
            if (hoveredIndex > -1)
            {
                selectedBox = (ImageBox)Children[hoveredIndex];
                // The box's Index is read as a tile type, and the type is taken from that type's
                // renderer.
                selectedTileType = TileRules.GetRenderer((TileTypes)selectedBox.Index).TileType;
                // The sender is the selected tile type, not this screen.
                this.SelectionChanged?.Invoke(SelectedTileType, EventArgs.Empty);
                manager.SetBalloonTarget(false, selectedBox);
            }
        }

        // Cleared on every apply, so a stale hover is not drawn the next time the screen is shown.
        hoveredIndex = -1;
    }

    public override bool IsPopup
    {
        get
        {
            return true;
        }
    }

    public Rectangle SelectedBounds
    {
        get
        {
            return selectedBox.SourceBounds;
        }
    }

    public TileTypes SelectedTileType
    {
        get
        {
            return selectedTileType;
        }

        set
        {
            selectedTileType = value;
            // The selection is matched by the renderer's TileTypeId against each child's Index; if
            // no child matches, the previous box stays selected.
            int tileIndex = TileRules.GetRenderer(selectedTileType).TileTypeId;
            foreach (UiComponent item in Children)
            {
                if (item.Index == tileIndex)
                {
                    selectedBox = (ImageBox)item;
                    break;
                }
            }
        }
    }

    public Texture2D Tileset
    {
        get
        {
            return tileset;
        }

        set
        {
            tileset = value;
            // Every child is expected to be an ImageBox; the texture is set on each one.
            foreach (UiComponent item in Children)
            {
                (item as ImageBox).Texture = value;
            }
        }
    }
}
