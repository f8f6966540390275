/*
 * Draws the editor's board and cursor feedback onto the shared canvas from atlas.frameTexture,
 * placing every cell through GridHelper. The grid is 28 columns by 16 rows of 22-pixel cells, and
 * the outline rectangles and label centring rely on that size. A full-board pass stacks each
 * cell's layers, and the AdjustSettings tool adds highlights around bombs and actors under the
 * cursor. Debug text goes into ColoredMessageQueue instead of being drawn here.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

internal partial class LevelEditor : DrawableGameComponent, IUpdatable
{
        /// <summary>
        /// Decides whether the mouse may edit. It returns false when the pointer is outside the
        /// play area, editing is disallowed, the pointer is over the enabled cursor-state bounds, a
        /// selection is active, or the tool's enum value lies outside 1 to 9.
        /// </summary>
        private bool CanEditAtCursor()
        {
            Rectangle rectangle = GridHelper.PlayArea;
            if (!rectangle.Contains(input.MousePosition) || !cursorState.CanEdit)
            {
                return false;
            }
            rectangle = cursorState.Bounds;
            if (rectangle.Contains(input.MousePosition) && cursorState.IsEnabled)
            {
                return false;
            }
            if (HasActiveSelection || (int)currentTool < 1 || (int)currentTool > 9)
            {
                return false;
            }
            // With no input held, any tool that passed the checks above qualifies. While input is
            // held, only Paint and Erase pass, so only those two tools can edit by dragging.
            if (input.IsNoInputHeld())
            {
                return true;
            }
            return currentTool == EditTool.Paint || currentTool == EditTool.Erase;
        }

        /// <summary>
        /// Returns false unless the tool is AdjustSettings and the cursor cell reads as a bomb, so
        /// the caller can try another preview.
        /// </summary>
        private bool TryAdjustTiles()
        {
            if (currentTool != EditTool.AdjustSettings)
            {
                return false;
            }
            if (!TileRegistry.IsAnyBomb(board.ReadTileType(cursorTile.X, cursorTile.Y)))
            {
                return false;
            }
            // Outlines each point that EnumerateMatchingPoints yields for the cursor cell and its
            // bomb type, in orange-red at cell size.
            using (IEnumerator<Point> enumerator = board.EnumerateMatchingPoints(cursorTile, board.ReadTileType(cursorTile.X, cursorTile.Y)).GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    Point current = enumerator.Current;
                    Vector2 vector = GridHelper.CellToPixel(current.X, current.Y);
                    cursorRenderer._CX(canvas, new Rectangle((int)vector.X, (int)vector.Y, 22, 22), true, Color.OrangeRed);
                }
            }
            // For a big bomb, the flag is raised when any layer in the cell is non-traversable.
            // For any other bomb, it is raised when the cell is neither Blastable by GetTileAt nor
            // a bomb by ReadTileType.
            bool flag = false;
            if (TileRegistry.IsBigBomb(board.ReadTileType(cursorTile.X, cursorTile.Y)))
            {
                using IEnumerator<TileTypes> enumerator2 = board[cursorTile.X, cursorTile.Y].GetEnumerator();
                while (enumerator2.MoveNext())
                {
                    if (!TileRegistry.IsTraversable(enumerator2.Current))
                    {
                        flag = true;
                    }
                }
            }
            else
            {
                flag = board.GetTileAt(cursorTile.X, cursorTile.Y) != TileTypes.Blastable && !TileRegistry.IsAnyBomb(board.ReadTileType(cursorTile.X, cursorTile.Y));
            }
            DrawTileLabel(cursorTile.X, cursorTile.Y, board.GetTileIndex(cursorTile.X, cursorTile.Y));
            TileTypes topTile = board.GetTopTile(cursorTile.X, cursorTile.Y);
            // A top tile whose renderer lacks _vx is drawn directly. A _vx top tile ends the
            // method here, because only the AdjustSettings tool gets this far.
            if (!TileRegistry.GetRenderer(topTile)._vx)
            {
                DrawTile(topTile, cursorTile.X, cursorTile.Y);
            }
            else if (currentTool == EditTool.AdjustSettings)
            {
                return true;
            }
            // An actor standing on the cell clears the flag.
            if (board.HasActorAt(cursorTile.X, cursorTile.Y))
            {
                flag = false;
            }
            DrawTileLabel(cursorTile.X, cursorTile.Y, board.GetTileIndex(cursorTile.X, cursorTile.Y));
            TileTypes tileTypes = board.GetTopTile(cursorTile.X, cursorTile.Y);
            // An empty top tile leaves nothing more to draw, but the method still reports the
            // preview as handled.
            if (tileTypes == TileTypes.Empty)
            {
                return true;
            }
            if (!TileRegistry.GetRenderer(tileTypes)._vx)
            {
                DrawTile(tileTypes, cursorTile.X, cursorTile.Y);
                return true;
            }
            // The source rectangle comes from _Ks, keyed by the cell's count from ReadCountAt.
            Rectangle source = TileRegistry.GetRenderer(tileTypes)._Ks(board.ReadCountAt(cursorTile.X, cursorTile.Y));
            if (flag)
            {
                DrawTexture(canvas, atlas.frameTexture, GridHelper.CellToPixel(cursorTile.X, cursorTile.Y), source, Color.White);
                flag = false;
            }
            else
            {
                DrawTexture(canvas, atlas.frameTexture, GridHelper.CellToPixel(cursorTile.X, cursorTile.Y), source, Color.White);
            }
            return true;
        }

        /// <summary>
        /// Under AdjustSettings, with the board enabled and an actor other than a Bungler on the
        /// cursor cell, shades a yellow falloff around the actor and then draws the actor's tile
        /// over it.
        /// </summary>
        private bool TryShowMoveHints()
        {
            if (currentTool != EditTool.AdjustSettings)
            {
                return false;
            }
            if (!board.IsEnabled || !board.TryGetActorAt(cursorTile.X, cursorTile.Y, out var neighbors) || neighbors._D2 == TileTypes.Bungler)
            {
                return false;
            }
            // These four offsets of (±1, ±2) from the cursor always get full strength, even where
            // the small region does not cover them.
            Point[] array = new Point[4]
            {
                new Point(cursorTile.X + 1, cursorTile.Y - 2),
                new Point(cursorTile.X - 1, cursorTile.Y - 2),
                new Point(cursorTile.X + 1, cursorTile.Y + 2),
                new Point(cursorTile.X - 1, cursorTile.Y + 2)
            };
            IEnumerable<Point> enumerable = TileMap.EnumerateRegion(cursorTile, 3, 2);
            IEnumerable<Point> collection = TileMap.EnumerateRegion(cursorTile, 4, 3);
            IEnumerable<Point> enumerable2 = TileMap.EnumerateRegion(cursorTile, 5, 4);
            using (IEnumerator<Point> enumerator = enumerable2.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    Point current = enumerator.Current;
                    // Every point starts at 0.3, rises to 0.6 inside the (4, 3) region, and rises
                    // to 1 inside the (3, 2) region or at an offset point. A point in both regions
                    // ends at 1 because the later check wins.
                    float num = 0.3f;
                    if (collection.Contains(current))
                    {
                        num = 0.6f;
                    }
                    if (enumerable.Contains(current) || array.Contains(current))
                    {
                        num = 1f;
                    }
                    Vector2 vector = GridHelper.PointToPixel(current);
                    // Multiplying the colour scales every channel, alpha included, so lower values
                    // fade the outline.
                    cursorRenderer._CX(canvas, new Rectangle((int)vector.X, (int)vector.Y, 22, 22), true, Color.Yellow * num);
                }
            }
            DrawTile(neighbors._D2, cursorTile.X, cursorTile.Y);
            return true;
        }

        /// <summary>
        /// Draws a red line at 70 percent strength between two cell centres. Adding 11 moves from
        /// the cell's corner to the middle of a 22-pixel cell, so a cell at pixel (44, 66) links
        /// from (55, 77).
        /// </summary>
        private void DrawCursorLink(Point pointSelect, Point pointSelectOld)
        {
            Vector2 vector = GridHelper.PointToPixel(pointSelect);
            Vector2 vector2 = GridHelper.PointToPixel(pointSelectOld);
            cursor.Start = new Vector2(vector.X + 11f, vector.Y + 11f);
            cursor.End = new Vector2(vector2.X + 11f, vector2.Y + 11f);
            cursor.Draw(canvas, Color.Red * 0.7f);
        }

        /// <summary>
        /// Queues diagnostic lines only when settings allow it and editing is possible. The lines
        /// are the cursor cell, then the selection size and editLog count if there is a selection,
        /// then the history count against MaxLayers.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DrawDebugOverlay()
        {
            if (!SettingsManager.IsAllowed)
            {
                return;
            }
            if (!cursorState.CanEdit)
            {
                return;
            }
            ColoredMessageQueue.QueueWithDefaultColor(FormatWithArg(Module.r<string>(1208700963), cursorTile));
            if (HasActiveSelection)
            {
                Point point = GridHelper.PointToCell(hoverRect.Location);
                // Dividing by 22 turns the pixel selection into cells: a 66-by-44 hover rectangle
                // reports 3 by 2.
                ColoredMessageQueue.QueueWithDefaultColor(FormatWithArgs(Module.q<string>(-527615800), new Rectangle(point.X, point.Y, hoverRect.Width / 22, hoverRect.Height / 22), editLog.Count()));
            }
            ColoredMessageQueue.QueueWithDefaultColor(FormatWithArgs(Module.t<string>(1275096849), currentHistory.Count, MaxLayers));
            Rectangle rectangle = GridHelper.PlayArea;
            // The cell description is added only when the mouse is in the play area and the cursor
            // cell's pixel lies outside the hover rectangle.
            if (!rectangle.Contains(input.MousePosition))
            {
                return;
            }
            Vector2 vector = GridHelper.PointToPixel(cursorTile);
            if (hoverRect.Contains((int)vector.X, (int)vector.Y))
            {
                return;
            }
            string description = board.DescribeCell(cursorTile.X, cursorTile.Y);
            // An empty description adds nothing, so the blank separator line is queued only when
            // text follows it.
            if (GetLength(description) <= 0)
            {
                return;
            }
            ColoredMessageQueue.QueueWithDefaultColor(string.Empty);
            ColoredMessageQueue.QueueWithDefaultColor(description);
        }

        /// <summary>
        /// Paints columns 1 to 28 and rows 1 to 16, drawing each cell's layers in enumeration order
        /// so that later layers cover earlier ones.
        /// </summary>
        private void DrawTileMap()
        {
            int num = 1;
            do
            {
                Point point = GraphicsExtensions.ToPoint(GridHelper.CellToPixel(num, 1));
                // A column whose row-1 pixel falls inside hoverRect is skipped. In a do-while,
                // continue still jumps to the ++num test, so the loop keeps advancing.
                if (hoverRect.Contains(point))
                {
                    continue;
                }
                for (int i = 1; i <= 16; i++)
                {
                    Vector2 vector = GridHelper.CellToPixel(num, i);
                    using IEnumerator<TileTypes> enumerator = board[num, i].GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        TileTypes current = enumerator.Current;
                        TileInfo tileInfo = TileRegistry.GetRenderer(current);
                        // Layers with _vx take their source from _Ks and the cell count. Other
                        // layers use _PIA, keyed on whether the cell has a tile code, and outside
                        // AdjustSettings they get the index label drawn first.
                        if (tileInfo._vx)
                        {
                            DrawTexture(canvas, atlas.frameTexture, vector, tileInfo._Ks(board.ReadCountAt(num, i), true), Color.White);
                        }
                        else if (currentTool != EditTool.AdjustSettings)
                        {
                            DrawTileLabel(num, i, board.GetTileIndex(num, i));
                            DrawTexture(canvas, atlas.frameTexture, vector, tileInfo._PIA(board.HasTileCodeAt(num, i)), Color.White);
                        }
                        else
                        {
                            DrawTexture(canvas, atlas.frameTexture, vector, tileInfo._PIA(board.HasTileCodeAt(num, i)), Color.White);
                        }
                    }
                }
            }
            while (++num <= 28);
        }

        /// <summary>
        /// Draws one layer at a cell and skips Empty. Renderers with _OX choose a source from the
        /// cell count through _Ks, and the rest use _PIA(false).
        /// </summary>
        private void DrawTile(TileTypes tileType, int iTileX, int iTileY)
        {
            if (tileType == TileTypes.Empty)
            {
                return;
            }
            TileInfo tileInfo = TileRegistry.GetRenderer(tileType);
            if (tileInfo._OX)
            {
                DrawTexture(canvas, atlas.frameTexture, GridHelper.CellToPixel(iTileX, iTileY), tileInfo._Ks(board.ReadCountAt(iTileX, iTileY), true), Color.White);
            }
            else
            {
                DrawTexture(canvas, atlas.frameTexture, GridHelper.CellToPixel(iTileX, iTileY), tileInfo._PIA(false), Color.White);
            }
        }

        /// <summary>
        /// Renders variantIndex as digits through the shared dashboard sprite, 5 pixels down and
        /// centred across the cell. Its start, count and position are overwritten on every call
        /// before Draw.
        /// </summary>
        private void DrawTileLabel(int iX, int iY, int variantIndex)
        {
            int[] array = GraphicsExtensions.ToDigitArray(variantIndex, 0);
            Point point = GraphicsExtensions.ToPoint(GridHelper.CellToPixel(iX, iY));
            point.Y += 5;
            // Integer centring: two digits with 7-pixel frames give (22 - 14) / 2 = 4 pixels of
            // indent.
            point.X += (22 - array.Length * dashboard.FrameSize.Width) / 2;
            dashboard.StartIndex = variantIndex;
            dashboard.TileCount = array.Length;
            dashboard.PositionX = point.X;
            dashboard.PositionY = point.Y;
            dashboard.Draw(canvas);
        }
}
