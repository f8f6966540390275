/*
 * Renders the level grid cell by cell. Each cell is built up in layers: an item sprite, the
 * terrain sprite, then several overlays that depend on cell flags and global settings. DrawTiles
 * drives the pass and calls DrawTileAt for item sprites and DrawLegendEdge for hidden blastable
 * cells. All three read the shared level, renderer, themeRenderer and cellSprites state. Order
 * within a cell matters, because later draws paint over earlier ones.
 */
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;

internal partial class Level2 : DrawableGameComponent, IRenderable, IUpdatable, IResettable, ILevelHost
{
    /// <summary>
    /// Walks columns in the outer loop and rows in the inner one. Both count from 1 up to and
    /// including GridHelpers.Columns and GridHelpers.Rows, so cell coordinates are 1-based.
    /// </summary>
    private void DrawTiles()
    {
        int x = 1;
        while (x <= GridHelpers.Columns)
        {
            int y = 1;
            while (y <= GridHelpers.Rows)
            {
                Vector2 position = GridHelpers.GridCellToPosition(x, y);
                // Each cell gets two lookups: tile is the terrain from GetTileTypeAt, and item is
                // what GetTileType returns for the same cell. A value of zero or below counts as
                // empty in the checks below.
                TileTypes tile = level.GetTileTypeAt(x, y);
                TileTypes item = level.GetTileType(x, y);
                bool drawItem = false;
                // A DontDraw flag hides the base terrain sprite, but the item and overlay passes
                // still run for the cell.
                bool visible = !level.ContainsCell(TileFlag.DontDraw, x, y);

                if (item > 0)
                {
                    // Regenerating bomb spawners, flat or 3D, are drawn as the bomb they produce.
                    // For example, BombRegen3DJake becomes BombJake before drawing, while any
                    // other special block keeps its own type.
                    if (TileRules.IsSpecialBlock(item))
                    {
                        switch (item)
                        {
                            case TileTypes.BombRegen:
                            case TileTypes.BombRegen3D:
                                item = TileTypes.Bomb;
                                break;
                            case TileTypes.BombRegenJake:
                            case TileTypes.BombRegen3DJake:
                                item = TileTypes.BombJake;
                                break;
                            case TileTypes.BombRegenWes:
                            case TileTypes.BombRegen3DWes:
                                item = TileTypes.BombWes;
                                break;
                            case TileTypes.BombRegenJane:
                            case TileTypes.BombRegen3DJane:
                                item = TileTypes.BombJane;
                                break;
                            case TileTypes.BombRegenDigmo:
                            case TileTypes.BombRegen3DDigmo:
                                item = TileTypes.BombDigmo;
                                break;
                        }
                    }
                    // An item inside a Blastable cell is drawn here only when the cell is hidden
                    // or has the ToolPeek flag, so a visible, unpeeked Blastable covers it. Items
                    // on any other tile are always passed to DrawTileAt.
                    if (tile == TileTypes.Blastable && (!visible || level.ContainsCell(TileFlag.ToolPeek, x, y)))
                    {
                        drawItem = true;
                    }
                    if (tile != TileTypes.Blastable)
                    {
                        drawItem = true;
                    }
                    if (drawItem)
                    {
                        DrawTileAt(item, x, y);
                    }
                }

                // The switch lets certain tiles replace the standard sprite. If their setting
                // condition fails, handled stays false and the general path below still draws
                // them.
                if (tile > 0)
                {
                    int tileValue = level.GetTileValue(x, y);
                    bool handled = false;
                    switch (tile)
                    {
                        case TileTypes.Blastable:
                            // With UseTlrBlasting on, a hidden Blastable cell shows the edge frame
                            // from DrawLegendEdge instead of nothing.
                            if (SettingsStore.CurrentSettings.UseTlrBlasting && !visible)
                            {
                                DrawLegendEdge(renderer, x, y);
                                handled = true;
                            }
                            break;
                        case TileTypes.LadderExit:
                        case TileTypes.ExitToSecret:
                        case TileTypes.BunglerEntryDoor:
                            if (SettingsStore.UseLoadingFlag)
                            {
                                DrawTexture(renderer, themeRenderer.spriteTexture, position, TileRules.GetRenderer(tile).GetBounds(false), Color.White);
                                handled = true;
                            }
                            break;
                        case TileTypes.ExitDoor:
                        case TileTypes.ExitDoorAll:
                            // Exit doors use the per-cell animated sprite from cellSprites when
                            // tiles are hidden or the loading flag is set.
                            if (hideTiles || SettingsStore.UseLoadingFlag)
                            {
                                cellSprites[new Point(x, y)].Draw(renderer, position, default(Rectangle));
                                handled = true;
                            }
                            break;
                    }
                    if (!handled)
                    {
                        // Liquid is never drawn from the sprite sheet on this path, and hidden
                        // cells skip the base sprite.
                        if (visible && tile != TileTypes.Liquid)
                        {
                            DrawTexture(renderer, themeRenderer.spriteTexture, position, TileRules.GetRenderer(tile).GetBounds(tileValue, false), Color.White);
                        }
                        // Under the loading flag, a trapdoor gets a second frame, the one chosen
                        // by the true argument, drawn over its base frame.
                        if (SettingsStore.UseLoadingFlag && tile == TileTypes.Trapdoor)
                        {
                            DrawTexture(renderer, themeRenderer.spriteTexture, position, TileRules.GetRenderer(tile).GetBounds(tileValue, true), Color.White);
                        }
                        if (TileRules.IsExitDoor(tile) && TileRules.IsCharacterExitDoor(tile))
                        {
                            cellSprites[new Point(x, y)].Draw(renderer, position, default(Rectangle));
                        }
                    }
                }

                // For these tile kinds and for every exit door, the item is drawn again after the
                // terrain, so it ends up above the door or trigger sprite rather than beneath it.
                if ((tile == TileTypes.BombTriggerTimed || tile == TileTypes.BombTriggerVisible || tile == TileTypes.BunglerEntryDoor || tile == TileTypes.Hideout) && item > 0)
                {
                    DrawTileAt(item, x, y);
                }
                if (TileRules.IsExitDoor(tile) && item > 0)
                {
                    DrawTileAt(item, x, y);
                }
                // Loading-flag overlays are drawn last, so they sit above everything else in the
                // cell.
                if (SettingsStore.UseLoadingFlag)
                {
                    Cell cell;
                    // The alternate Bungler frame needs both a Bungler actor in the cell and the
                    // BuriedBungler flag.
                    if (level.TryGetActorAt(x, y, out cell) && cell.TileType == TileTypes.Bungler && level.ContainsCell(TileFlag.BuriedBungler, x, y))
                    {
                        DrawTexture(renderer, themeRenderer.spriteTexture, position, TileRules.GetRenderer(TileTypes.Bungler).GetBounds(true), Color.White);
                    }
                    if (item > 0 && (tile == TileTypes.Blastable || tile == TileTypes.Goo) && visible)
                    {
                        DrawTexture(renderer, themeRenderer.spriteTexture, position, TileRules.GetRenderer(item).GetBounds(true), Color.White);
                    }
                }
                y++;
            }
            x++;
        }
    }

    /// <summary>
    /// Draws nothing unless the type is a timed powerup. In that case the cached animation for the
    /// cell goes down first and the static sprite is drawn over it.
    /// </summary>
    private void DrawTileAt(TileTypes tile, int x, int y)
    {
        CacheEntry entry;
        Vector2 position = GridHelpers.GridCellToPosition(x, y);
        if (TileRules.IsTimedPowerup(tile))
        {
            TryFindEntry(x, y, out entry);
            entry.Animation.Draw(renderer, position, default(Rectangle));
            DrawTexture(renderer, themeRenderer.spriteTexture, position, TileRules.GetRenderer(tile).GetBounds(false), Color.White);
        }
    }

    /// <summary>
    /// GetNeighborIndex picks which edge frame to draw. A result of zero or less means there is no
    /// edge, and nothing is drawn.
    /// </summary>
    private void DrawLegendEdge(TextSpriteBatch batch, int x, int y)
    {
        int edge = level.GetNeighborIndex(x, y);
        if (edge > 0)
        {
            Vector2 position = GridHelpers.GridCellToPosition(x, y);
            DrawTexture(batch, themeRenderer.spriteTexture, position, TileRules.GetRenderer(TileTypes.LegendReturnsEdge).GetBounds(edge, false), Color.White);
        }
    }
}
