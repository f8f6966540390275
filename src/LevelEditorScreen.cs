/*
 * Shows a modal palette of tile sprites, tracks which one the mouse is over, and reports a new
 * tile choice through TileChanged. Update recomputes hoverIndex every frame. Depending on the
 * PressToOpenPartsBin setting, it commits the choice on mouse release or on click, then removes
 * the screen. Draw reads hoverIndex and selectedSprite to outline both. SelectHoveredTile and the
 * SelectedTileType setter both update selectedSprite and selectedTileType.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Runtime.CompilerServices;

internal class LevelEditorScreen : DraggablePanel
{
    public event EventHandler<EventArgs> TileChanged;
    private readonly BorderDrawer borderDrawer;
    private LodeRunner.Tiles.TileTypes selectedTileType;
    /// <summary>
    /// -1 means no child is under the mouse; Update resets it every frame before searching.
    /// </summary>
    private int hoverIndex = -1;
    private Color highlightColor = new Color(251, 243, 119);
    private ImageSprite selectedSprite;
    private Texture2D texture;

    public LevelEditorScreen(Game game) : base(game)
    {
        // LoadResource must fill children before children[0] is read below, so the first child
        // starts out as the selection.
        LoadResource(990);
        borderDrawer = new BorderDrawer();
        selectedSprite = (ImageSprite)children[0];
    }

    public override void Update(GameTime gameTime)
    {
        base.Update(gameTime);
        var i = 0;
        hoverIndex = -1;
        // The first child whose bounds contain the mouse wins, so overlapping children resolve to
        // the lower index.
        for (i = 0; i < children.Count; i++)
        {
            if (Input.IsMouseOver(children[i].Bounds))
            {
                hoverIndex = i;
                break;
            }
        }

        if (SettingsManager.Settings.PressToOpenPartsBin)
        {
            foreach (var widget in children)
            {
                if (Input.IsMouseOver(widget.Bounds))
                {
                    Scene.SetTooltip(true, widget);
                }
            }

            // In this mode the choice is committed when the button is released, and the screen
            // closes even if nothing was hovered.
            if (Input.IsReleased())
            {
                SelectHoveredTile();
                Scene.RemoveScreen(this);
            }
        }
        else if (Input.IsClicked())
        {
            SelectHoveredTile();
            Scene.RemoveScreen(this);
        }
        else if (Input.IsKeyPressed(Keys.Escape))
        {
            Scene.RemoveScreen(this);
        }
    }

    public override void Draw(DrawContext context)
    {
        // Nothing is drawn while another screen is active, so highlights show only while this
        // palette is on top.
        if (!IsEnabled || Scene.ActiveScreen != this)
        {
            return;
        }

        base.Draw(context);
        if (hoverIndex > -1)
        {
            DrawHighlight(context, children[hoverIndex]);
        }

        DrawHighlight(context, selectedSprite);
    }

    private void DrawHighlight(DrawContext context, Widget widget)
    {
        // The outline starts one pixel up and left of the widget and is 24 pixels square, so a
        // sprite at (40, 16) gets the rectangle (39, 15, 24, 24).
        borderDrawer.DrawBorder(context, new Rectangle(widget.PositionX - 1, widget.PositionY - 1, 24, 24), highlightColor);
    }

    private void SelectHoveredTile()
    {
        // A click or release outside the panel leaves the selection unchanged, though the caller
        // still closes the screen.
        if (Input.IsMouseOver(Bounds))
        {
            if (hoverIndex > -1)
            {
                selectedSprite = (ImageSprite)children[hoverIndex];
                // The sprite Id is cast to a tile type and looked up in TileRegistry, so the
                // stored type is the one the renderer reports rather than the raw Id.
                selectedTileType = TileRegistry.GetRenderer((LodeRunner.Tiles.TileTypes)selectedSprite.Id).TileType;
                var eventHandler = TileChanged;
                // Subscribers receive the selected tile type as the sender argument, not this
                // screen.
                eventHandler?.Invoke(SelectedTileType, EventArgs.Empty);
                Scene.SetTooltip(false, selectedSprite);
            }
        }
    }

    public override bool IsModal
    {
        get
        {
            return true;
        }
    }

    public Microsoft.Xna.Framework.Rectangle SelectedBounds
    {
        get
        {
            return selectedSprite.SourceRect;
        }
    }

    public LodeRunner.Tiles.TileTypes SelectedTileType
    {
        get
        {
            return selectedTileType;
        }
        set
        {
            selectedTileType = value;
            // Maps the type to its icon id and picks the first child with that Id; if no child
            // matches, selectedSprite keeps its previous value.
            var iconId = TileRegistry.GetRenderer(selectedTileType).IconId;

            foreach (var widget in children)
            {
                if (widget.Id == iconId)
                {
                    selectedSprite = (ImageSprite)widget;
                    break;
                }
            }
        }
    }

    public Texture2D Texture
    {
        get
        {
            return texture;
        }
        set
        {
            texture = value;
            // Each child is treated as an ImageSprite, so every palette entry draws from the same
            // texture.
            foreach (var widget in children)
            {
                (widget as ImageSprite).Texture = value;
            }
        }
    }
}
