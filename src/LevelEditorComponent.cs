/*
 * Draws the level editor's frame: the grid, the tiles, and then overlays that depend on the
 * current tool and the cursor cell. Draw is the entry point and opens and closes one sprite batch
 * on canvas, so every helper here must be called only between those two calls. IsToolAvailable
 * decides whether the plain cursor outline is drawn. TryAdjustTiles and TrySelectNeighbors draw
 * extra highlights while the AdjustSettings tool is selected. DrawLineBetween joins two grid cells
 * with a line from centre to centre, and the AdjustSettings overlays use it to show which cells
 * are linked.
 */
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;
using System.Linq;

internal partial class LevelEditor : DrawableGameComponent, IRenderable
{
    public override void Draw(GameTime gameTime)
    {
        // Every draw call below goes into this one deferred batch, which is flushed at the End
        // call at the bottom of this method.
        canvas.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);

        themeRenderer.DrawGrid(canvas, showGrid); //render base level / grid

        // Tiles are drawn only while the mode state is inactive; the grid above is drawn either
        // way.
        if (!modeState.IsActive)
        {
            DrawTiles();
        }

        // When the dialog host needs a refresh, all tool and cursor overlays are skipped for this
        // frame.
        if (!dialogHost.NeedsRefresh)
        {
            if (currentTool == EditorTool.Line)
            {
                if (pathPoints.Count != 0)
                {
                    // While Shift is held the loop steps by two, so only every other path point is
                    // outlined; with five points, indices 0, 2 and 4 are drawn.
                    for (int index = 0; index < pathPoints.Count; index += inputState.IsShiftHeld() ? 2 : 1)
                    {
                        Vector2 position = GridHelpers.GridCellToPosition(pathPoints[index]);

                        burstEffect.DrawBorder(canvas, new Rectangle((int)position.X, (int)position.Y, GridHelpers.TileSize, GridHelpers.TileSize), true, Color.White); //render pixel
                    }

                    if (SettingsStore.UseLoadingFlag)
                    {
                        lineDrawer.Draw(canvas, Color.PaleVioletRed);
                    }
                }
            }
            else if (currentTool == EditorTool.Block)
            {
                burstEffect.DrawBorder(canvas, dirtyRegion, true, Color.White); //render border

                if (SettingsStore.UseLoadingFlag)
                {
                    // The reticule is inset 11 pixels on every side, so a 64 by 64 region at (0,0)
                    // gives a 42 by 42 rectangle at (11,11).
                    burstEffect.DrawBorder(canvas, new Rectangle(dirtyRegion.X + 11, dirtyRegion.Y + 11, dirtyRegion.Width - 22, dirtyRegion.Height - 22), false, 2, Color.PaleVioletRed); //targeting reticule
                }
            }
            else if (currentTool == EditorTool.SelectRegion)
            {
                DrawSelection(canvas);
            }

            // The single | makes both helpers run and draw even when the first returns true. Both
            // return true whenever the tool is AdjustSettings, so the plain cursor outline never
            // appears with that tool.
            if (IsToolAvailable() && !(TryAdjustTiles() | TrySelectNeighbors()))
            {
                burstEffect.DrawBorder(canvas, new Rectangle((int)cursorPixel.X, (int)cursorPixel.Y, GridHelpers.TileSize, GridHelpers.TileSize), true, Color.WhiteSmoke); //render cursor cell
            }

            Rectangle bounds = GridHelpers.BoardBounds;

            if (currentTool == EditorTool.AdjustSettings && bounds.Contains(inputState.PointerPosition))
            {
                // For a switch tile, each adjacent cell gets a line from the cursor and a label
                // with that cell's score.
                if (TileRules.IsSwitchTile(tileMap.GetTileType(cursorCell.X, cursorCell.Y)))
                {
                    foreach (Point neighbor in tileMap.EnumerateAdjacent(cursorCell.X, cursorCell.Y))
                    {
                        DrawLineBetween(cursorCell, neighbor);
                        ShowFloatingSelection(neighbor.X, neighbor.Y, tileMap.ScoreAt(neighbor.X, neighbor.Y)); //highlight grid contents
                    }
                }

                // An entry door's score is used as its id, and every Bungler registered under the
                // same id is linked to the door.
                if (tileMap.GetTileTypeAt(cursorCell.X, cursorCell.Y) == TileTypes.BunglerEntryDoor)
                {
                    int doorId = tileMap.ScoreAt(cursorCell.X, cursorCell.Y);

                    foreach (Point bungler in tileMap.GetPoints(TileTypes.Bungler, doorId))
                    {
                        DrawLineBetween(cursorCell, bungler);
                        ShowFloatingSelection(bungler.X, bungler.Y, doorId); //highlight grid contents
                    }
                }

                Cell actor;
                // The reverse direction: a bungler's Value picks the entry doors that share its id.
                if (tileMap.TryGetActorAt(cursorCell.X, cursorCell.Y, out actor) && actor.TileType == TileTypes.Bungler)
                {
                    foreach (Point door in tileMap.GetPoints(TileTypes.BunglerEntryDoor, actor.Value))
                    {
                        DrawLineBetween(cursorCell, door);
                        ShowFloatingSelection(door.X, door.Y, actor.Value);
                    }
                }

                // For a cell that cannot be entered, the top tile's renderer decides whether its
                // score label is shown; only solid tiles get one.
                if (!tileMap.CanEnter(cursorCell.X, cursorCell.Y, true))
                {
                    Tile tile = TileRules.GetRenderer(tileMap.LastTile(cursorCell.X, cursorCell.Y));

                    if (TileRules.IsExitDoor(tile.TileType))
                    {
                        tileMap.ScoreAt(cursorCell.X, cursorCell.Y);
                    }

                    if (tile.IsSolid)
                    {
                        ShowFloatingSelection(cursorCell.X, cursorCell.Y, tileMap.ScoreAt(cursorCell.X, cursorCell.Y)); //highlight grid
                    }
                }
            }
        }

        // Runs before End, so anything it draws still goes into this frame's batch.
        LogDiagnostics();
        canvas.End();
    }

    /// <summary>
    /// Checks in order: the pointer must be on the board and the active state playable; the pointer
    /// must not be inside an active state that is active; there must be no pending tiles; and the
    /// tool's numeric value must lie from 1 to 9. After that, Paint and Erase are always allowed
    /// and every other tool needs idle input.
    /// </summary>
    bool IsToolAvailable()
    {
        Rectangle bounds = GridHelpers.BoardBounds;

        if (!bounds.Contains(inputState.PointerPosition) || !activeState.IsPlayable)
        {
            return false;
        }

        bounds = activeState.Bounds;

        // Inside its bounds the tool is blocked only while IsActive is set on the active state.
        if (bounds.Contains(inputState.PointerPosition) && activeState.IsActive)
        {
            return false;
        }

        if (HasPendingTiles || (int)currentTool < 1 || (int)currentTool > 9)
        {
            return false;
        }

        return inputState.IsIdle() || currentTool == EditorTool.Paint || currentTool == EditorTool.Erase;
    }

    /// <summary>
    /// Each move reported for the cursor tile gets an orange-red outline. A target that passes the
    /// test below also has its top tile redrawn over the outline, plus a score label when that tile
    /// is solid.
    /// </summary>
    bool TryAdjustTiles()
    {
        if (currentTool == EditorTool.AdjustSettings)
        {
            foreach (Point point in tileMap.EnumerateMoves(cursorCell, tileMap.GetTileType(cursorCell.X, cursorCell.Y)))
            {
                Vector2 position = GridHelpers.GridCellToPosition(point.X, point.Y);

                burstEffect.DrawBorder(canvas, new Rectangle((int)position.X, (int)position.Y, GridHelpers.TileSize, GridHelpers.TileSize), true, Color.OrangeRed);

                bool matched = false;

                // For big-bomb tile types, a move target counts when any tile in its stack satisfies
                // IsTraversable; otherwise it must be non-blastable, actor-free and not a bomb.
                if (TileRules.IsBigBomb(tileMap.GetTileType(cursorCell.X, cursorCell.Y)))
                {
                    foreach (TileTypes tileType in tileMap[point.X, point.Y])
                    {
                        if (TileRules.IsTraversable(tileType))
                        {
                            matched = true;
                            break;
                        }
                    }
                }
                else
                {
                    matched = tileMap.GetTileTypeAt(point.X, point.Y) != TileTypes.Blastable
                        && !tileMap.ContainsActorAt(point.X, point.Y)
                        && !TileRules.IsAnyBomb(tileMap.GetTileType(point.X, point.Y));
                }

                if (!matched)
                {
                    continue;
                }

                TileTypes lastTile = tileMap.LastTile(point.X, point.Y);

                DrawTile(lastTile, point.X, point.Y);

                if (currentTool == EditorTool.AdjustSettings && lastTile != default(TileTypes) && TileRules.GetRenderer(lastTile).IsSolid)
                {
                    ShowFloatingSelection(point.X, point.Y, tileMap.ScoreAt(point.X, point.Y));
                }
            }

            return true;
        }

        return false;
    }

    bool TrySelectNeighbors()
    {
        if (currentTool == EditorTool.AdjustSettings)
        {
            Cell actor;
            // It does nothing unless the map is locked and the cursor cell holds an actor other
            // than a Bungler.
            if (!tileMap.IsLocked || !tileMap.TryGetActorAt(cursorCell.X, cursorCell.Y, out actor) || actor.TileType == TileTypes.Bungler)
            {
                return false;
            }

            IEnumerable<Point> innerArea = Level.EnumerateRange(cursorCell, 3, 2);

            Point[] corners = new Point[4]
            {
                new Point(cursorCell.X + 1, cursorCell.Y - 2),
                new Point(cursorCell.X - 1, cursorCell.Y - 2),
                new Point(cursorCell.X + 1, cursorCell.Y + 2),
                new Point(cursorCell.X - 1, cursorCell.Y + 2)
            };

            IEnumerable<Point> outerArea = Level.EnumerateRange(cursorCell, 4, 3);

            // Opacity is layered from outside in: cells in the widest range get 0.3, cells also in
            // the (4,3) range get 0.6, and cells in the (3,2) range or one of the four corner
            // points get full opacity. Later checks override earlier ones.
            foreach (Point point in Level.EnumerateRange(cursorCell, 5, 4))
            {
                float opacity = 0.3f;

                if (outerArea.Contains(point))
                {
                    opacity = 0.6f;
                }

                if (innerArea.Contains(point) || corners.Contains(point))
                {
                    opacity = 1; //full opacity
                }

                Vector2 position = GridHelpers.GridCellToPosition(point);

                burstEffect.DrawBorder(canvas, new Rectangle((int)position.X, (int)position.Y, GridHelpers.TileSize, GridHelpers.TileSize), true, Color.Yellow * opacity); //draw the highlighter
            }

            // The actor is redrawn after the highlight loop so it sits on top of the yellow
            // outlines.
            DrawTile(actor.TileType, cursorCell.X, cursorCell.Y);

            return true;
        }

        return false;
    }

    void DrawLineBetween(Point from, Point to)
    {
        Vector2 target;
        Vector2 origin = GridHelpers.GridCellToPosition(from);

        target = GridHelpers.GridCellToPosition(to);
        // Half a tile is added to each cell's top-left position so the line runs between cell
        // centres; with a tile size of 32, a cell at (64,96) yields (80,112).
        lineDrawer.Start = new Vector2(origin.X + GridHelpers.TileSize * 0.5f, origin.Y + GridHelpers.TileSize * 0.5f);
        lineDrawer.End = new Vector2(target.X + GridHelpers.TileSize * 0.5f, target.Y + GridHelpers.TileSize * 0.5f);

        // The line colour is drawn at 70% opacity, so the tiles underneath stay visible.
        lineDrawer.Draw(canvas, Color.Red * 0.7f);
    }
}
