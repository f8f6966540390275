/*
 * Declares the editor's tool set and mirrors the pending tiles horizontally or vertically within
 * the camera's tile area. ApplyFlip shifts the tiles, reflects each position, rebuilds the cells
 * through a scratch Level in X-then-Y order, then shifts them back and restores hasMoved. Small
 * handlers load or import the level at editorContext.PendingPath, run or clear the stored pending
 * action, and reset the cursor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal partial class LevelEditor : DrawableGameComponent, IRenderable
{
    private enum EditorTool
    {
        None = 0,

        FloodFill = 1,
	
        Paint = 2,
	
        Block = 3,
	
        Line = 4,
	
        Erase = 5,
	
        EyeDropper = 6,
	
        AdjustSettings = 7,
	
        Undo = 8,
	
        SelectRegion = 9,

        Cut = 10,
	
        Copy = 11,
	
        Paste = 12,

        FlipHorizontally = 13,

        FlipVertically = 14
    }

    private void ApplyFlip(SpriteEffects spriteEffects)
    {
        // Nothing happens without pending tiles, while a selection is active, or for
        // SpriteEffects.None.
        if (HasPendingTiles && spriteEffects != SpriteEffects.None)
        {
            // Stays set while the tiles are moved out and back, and gets its old value back at the
            // end.
            bool wasMoved = hasMoved;
            hasMoved = true;

            // The camera origin is kept so the tiles can be shifted back once they are mirrored.
            Vector2 startingPoint = ConversionExtensions.RectangleToVector2(cameraBounds);
            MoveSelectionBy(ConversionExtensions.RectangleToVector2(GridHelpers.BoardBounds));

            // Tile counts across the camera; integer division drops a partial tile.
            int width = ((cameraBounds.Width)/GridHelpers.TileSize);
            int height = ((cameraBounds.Height)/GridHelpers.TileSize);

            var list = new List<Point>();
            var bunchy = new Level();

            foreach (ActorState currentLocation in finishedItems)
            {
                Point currentPoint = new Point();

                // With width 10, X 1 becomes 10 and X 10 becomes 1, so columns 1 to width swap end
                // for end; Y works the same way with height.
                currentPoint.X = spriteEffects == SpriteEffects.FlipHorizontally
                                    ? width + (-(currentLocation.Position.X - 1))
                                    : currentLocation.Position.X;

                currentPoint.Y = spriteEffects == SpriteEffects.FlipVertically
                                    ? height  + (-(currentLocation.Position.Y - 1))
                                    : currentLocation.Position.Y;

                currentLocation.Position = currentPoint;
                // Each moved cell goes into a scratch Level, and the final cells are rebuilt from
                // it.
                bunchy.ApplyCell(currentLocation);

                list.Add(currentPoint);
            }

            finishedItems.Clear();

            // Cells are added back sorted by X then Y, not in their old order.
            foreach (
                ActorState targetTile in
                    list.OrderBy(x => x.X).ThenBy(x => x.Y).Select(
                        currentPoint => bunchy.BuildCell(currentPoint.X, currentPoint.Y)))
            {
                finishedItems.Add(targetTile);
            }

            bunchy.Dispose();

            MoveSelectionBy(startingPoint);

            hasMoved = wasMoved;
            isComplete = true;
        }
    }

    private bool HasPendingTiles
    {
        get { return finishedItems.Count > 0 && !hasSelection; }
    }

    private void RefreshFromContext(object sender, EventArgs e)
    {
        LoadLevel2(editorContext.PendingPath);
    }        

    private void CommitContext()
    {
        LoadLevel(editorContext.PendingPath);
    }

    private void PresentContext()
    {
        ImportLevel(editorContext.PendingPath);
    }

    private void InvokePendingAction(object sender, EventArgs e)
    {
        // When no action is pending, nothing runs.
        pendingAction?.Invoke();
    }

    private void ClearPendingAction(object sender, EventArgs e)
    {
        pendingAction = null;
    }

    private void ResetCursor(object sender, EventArgs e)
    {
        cursorPosition = Point.Zero;
    }
}
