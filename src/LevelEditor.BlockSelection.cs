/*
 * Manages a rectangular block selection on the editor grid: capturing the cells under a rectangle,
 * drawing them, moving them with arrow keys or the mouse, flipping, pasting and writing them back.
 * SetSelectedArea stores the rectangle and raises isOverlayVisible. RebuildSelectedTiles then
 * fills editLog from the board and lowers the flag, which makes HasActiveSelection true.
 * ClampToViewport snaps every move to the 22-pixel grid and rewrites each logged cell's location
 * in the same column-major order used to capture them. ApplyMovement writes the cells back and
 * ResetSelection clears all selection state. The remaining static members are thin wrappers over
 * Delegate and XNA game-service calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

/// <summary>
/// This is a game component that implements IUpdateable.
/// </summary>
internal partial class LevelEditor : DrawableGameComponent, IUpdatable
{
    /// <summary>
    /// Draws each logged cell at its current location: the initial tile first, then either the
    /// active tile or, when that is 0, the record's _D2 value if positive. The selection overlay is
    /// drawn last, on top.
    /// </summary>
    private void DrawTiles(DrawContext context)
    {
        if (HasActiveSelection)
        {
            foreach (CellState cell in editLog)
            {
                Vector2 position = GridHelper.PointToPixel(cell.Location);
                // A tile value of 0 draws nothing for that layer.
                if (cell.InitialTile != 0)
                {
                    context.Draw(atlas.frameTexture, position, TileRegistry.GetRenderer(cell.InitialTile)._Ks(cell.Distances[10], true), Color.White);
                }

                if (cell.ActiveTile != 0)
                {
                    context.Draw(atlas.frameTexture, position, TileRegistry.GetRenderer(cell.ActiveTile)._PIA(cell.InitialTile != 0), Color.White);
                }
                else if (cell.Record._D2 > 0)
                {
                    context.Draw(atlas.frameTexture, position, TileRegistry.GetRenderer(cell.Record._D2)._PIA(cell.InitialTile != 0), Color.White);
                }
            }
        }

        // Runs even with no selection; after ResetSelection hoverRect is empty, so this draws a
        // zero-sized area.
        cursorRenderer._l9(context, hoverRect, Color.CornflowerBlue * 0.3f);
        cursorRenderer._Am(context, hoverRect, true, 2, Color.White);
    }

    /// <summary>
    /// The anchor keeps the original top-left, so ApplyMovement, UpdateSelection and MoveToAnchor
    /// can tell whether the block moved. The visible flag keeps HasActiveSelection false until
    /// RebuildSelectedTiles runs.
    /// </summary>
    private void SetSelectedArea(Rectangle area)
    {
        hoverRect = area;
        anchorLocation = area.Location;
        isOverlayVisible = true;
    }

    private void RebuildSelectedTiles()
    {

        if (isOverlayVisible)
        {
            // Shrinking by one pixel keeps Right and Bottom on the last pixel inside the
            // rectangle: a 44-pixel width gives Right = X + 43, which stays in the second 22-pixel
            // column instead of reaching a third.
            Rectangle area = new Rectangle(hoverRect.X, hoverRect.Y, hoverRect.Width - 1, hoverRect.Height - 1);
            // Cleared even when the rectangle is empty, so an empty area leaves no selection.
            editLog.Clear();
            if (!hoverRect.IsEmpty)
            {
                Point topLeft = GridHelper.PixelToCell(area.Left, area.Top);
                Point topRight = GridHelper.PixelToCell(area.Right, area.Top);
                Point bottomLeft = GridHelper.PixelToCell(area.Left, area.Bottom);
                // X outer and Y inner gives column-major order; ClampToViewport indexes editLog
                // assuming exactly this order.
                for (int x = topLeft.X; x <= topRight.X; x++)
                {
                    for (int y = topLeft.Y; y <= bottomLeft.Y; y++)
                    {
                        editLog.Add(board.CaptureCell(x, y));
                    }
                }
            }

            isOverlayVisible = false;
        }
    }

    private void HandleArrowKeys()
    {
        if (!HasActiveSelection)
        {
            return;
        }

        // Opposite keys pressed together cancel out; clamping only runs when the cell actually
        // changed.
        Point cell = GridHelper.PointToCell(hoverRect.Location);
        if (input.WasKeyJustPressed(Keys.Left))
        {
            cell.X--;
        }

        if (input.WasKeyJustPressed(Keys.Right))
        {
            cell.X++;
        }

        if (input.WasKeyJustPressed(Keys.Up))
        {
            cell.Y--;
        }

        if (input.WasKeyJustPressed(Keys.Down))
        {
            cell.Y++;
        }

        if (cell != GridHelper.PointToCell(hoverRect.Location))
        {
            ClampToViewport(GridHelper.PointToPixel(cell));
        }

        Rectangle bounds;
        // Holding the button outside the selection, when the previous pointer was also outside the
        // cursor bounds, commits the block and ends handling.
        if (input.IsLeftClickHeld() && !hoverRect.Contains(input.MousePosition))
        {
            bounds = cursorState.Bounds;
            if (!bounds.Contains(input.PreviousMousePosition))
            {
                ApplyMovement();
                return;
            }
        }

        if (input.WasLeftClicked())
        {
            // While the cursor is locked, a click commits instead of dragging.
            if (cursorState.CursorLocked)
            {
                ApplyMovement();
                return;
            }

            bounds = cursorState.Bounds;
            if (!bounds.Contains(input.PreviousMousePosition))
            {
                // Keeps the pointer's offset from dragOrigin: with dragOrigin (100,100), previous
                // mouse (110,105) and current mouse (130,125), the target is (120,120).
                ClampToViewport(new Vector2(input.MousePosition.X - (input.PreviousMousePosition.X - dragOrigin.X), input.MousePosition.Y - (input.PreviousMousePosition.Y - dragOrigin.Y)));
            }
        }

        if (input.IsNoInputHeld())
        {
            // dragOrigin refreshes only while nothing is held, so it stays fixed for the whole
            // drag.
            dragOrigin = hoverRect.Location;
        }
    }

    /// <summary>
    /// Returns the block to where it was captured. isSaveRequested forces ApplyMovement to write
    /// back even though the location now equals the anchor.
    /// </summary>
    private void MoveToAnchor()
    {
        ClampToViewport(GraphicsExtensions.ToVector2(anchorLocation));
        isSaveRequested = true;
        ApplyMovement();
    }

    /// <summary>
    /// Keeps the whole rectangle inside PlayArea. With PlayArea X 0 and width 440, a 66-pixel-wide
    /// rectangle at X 400 ends at 466, so X becomes 374 before grid snapping.
    /// </summary>
    private void ClampToViewport(Vector2 position)
    {
        if (position.X < GridHelper.PlayArea.X)
        {
            position.X = GridHelper.PlayArea.X;
        }

        if (position.Y < GridHelper.PlayArea.Y)
        {
            position.Y = GridHelper.PlayArea.Y;
        }

        if (position.X + hoverRect.Width > GridHelper.PlayArea.Width + GridHelper.PlayArea.X)
        {
            position.X = GridHelper.PlayArea.Width + GridHelper.PlayArea.X - hoverRect.Width;
        }

        if (position.Y + hoverRect.Height > GridHelper.PlayArea.Height + GridHelper.PlayArea.Y)
        {
            position.Y = GridHelper.PlayArea.Height + GridHelper.PlayArea.Y - hoverRect.Height;
        }

        // Converting to a cell and back snaps the position to the grid.
        Point cell = GridHelper.VectorToCell(position);
        Vector2 pixel = GridHelper.PointToPixel(cell);
        // On the first real move of a block that has not been modified and is not pasted, the
        // original board cells are cleared with HideTiles so no copy stays behind; isLevelModified
        // stops this from repeating.
        if (!isLevelModified && !hasClipboard)
        {
            if (hoverRect.Location == GraphicsExtensions.ToPoint(pixel))
            {
                return;
            }

            HideTiles();
            isLevelModified = true;
        }

        hoverRect.Location = GraphicsExtensions.ToPoint(pixel);

        // Assumes editLog holds columns × rows entries in column-major order.
        int columns = hoverRect.Width / 22;
        int rows = hoverRect.Height / 22;
        int index = 0;
        for (int i = 0; i < columns; i++)
        {
            for (int j = 0; j < rows; j++)
            {
                cell = GridHelper.PixelToCell(hoverRect.X + i * 22, hoverRect.Y + j * 22);
                editLog[index].Location = cell;
                index++;
            }
        }

        isSaveRequested = true;
    }

    private void ResetSelection()
    {
        // SetSelectedArea raises isOverlayVisible, so the flag is lowered again below.
        SetSelectedArea(Rectangle.Empty);
        hasClipboard = false;
        isLevelModified = false;
        isSaveRequested = false;
        isOverlayVisible = false;
        editLog.Clear();
    }

    private void HideTiles()
    {
        foreach (var cell in editLog)
        {
            // Clears the board cell under every logged location.
            BlastTile(cell.Location, true);
        }
    }

    private void ApplyMovement()
    {
        // The non-short-circuit | evaluates both sides with the same result as ||. The write-back
        // runs only when the block moved or a save was requested.
        if (hoverRect.Location != anchorLocation | isSaveRequested)
        {
            foreach (var cell in editLog)
            {
                _1HA(cell.Location.X, cell.Location.Y);
                board.RefreshCell(cell);
                // Counts cells written, not moves.
                moveCount++;
            }
        }

        ResetSelection();
    }

    /// <summary>
    /// Takes a snapshot of an active selection; if it has moved from its anchor, the selection is
    /// discarded without writing back. Otherwise it ends in StartFade.
    /// </summary>
    private void UpdateSelection()
    {
        if (HasActiveSelection)
        {
            SaveTileSnapshot();
            if (hoverRect.Location != anchorLocation)
            {
                ResetSelection();
                return;
            }
        }

        StartFade();
    }

    private void SaveTileSnapshot()
    {
        if (!HasActiveSelection)
        {
            StartFade();
            return;
        }

        appliedEdits.Clear();
        // Copies references, because CellState is a class: later location changes to these cells
        // also show in appliedEdits.
        appliedEdits.AddRange(editLog);
    }

    /// <summary>
    /// Pastes the snapshot after committing any current block. Example: snapshot x 3..5 and y 2..3
    /// gives 3×2 cells, a 66×44 rectangle at the play area's top-left.
    /// </summary>
    private void ResizeSelection()
    {
        if (appliedEdits.Count <= 0)
        {
            StartFade();
            return;
        }

        ApplyMovement();
        RaiseCommand(EditTool.SelectRegion);
        dragOrigin = GridHelper.PlayArea.Location;
        // hasClipboard makes ClampToViewport skip HideTiles, so pasting clears nothing on the
        // board.
        hasClipboard = true;
        int maxX = 0;
        int maxY = 0;
        int minX = int.MaxValue;
        int minY = int.MaxValue;
        foreach (CellState cell in appliedEdits)
        {
            minX = Math.Min(cell.Location.X, minX);
            minY = Math.Min(cell.Location.Y, minY);
            maxX = Math.Max(cell.Location.X, maxX);
            maxY = Math.Max(cell.Location.Y, maxY);
        }

        maxX = maxX - minX + 1;
        maxY = maxY - minY + 1;
        hoverRect = new Rectangle(GridHelper.PlayArea.X, GridHelper.PlayArea.Y, maxX * 22, maxY * 22);
        editLog.AddRange(appliedEdits);
        // Rewrites the pasted cells' locations to board cells under the new rectangle.
        ClampToViewport(GraphicsExtensions.TopLeftVector(GridHelper.PlayArea));
        isSaveRequested = true;
    }

    /// <summary>
    /// Mirrors the block through a temporary TileMap. isLevelModified is forced true so the clamps
    /// here never call HideTiles, then restored.
    /// </summary>
    private void FlipSelection(SpriteEffects effect)
    {
        if (HasActiveSelection)
        {
            if (effect == SpriteEffects.None)
            {
                return;
            }

            bool wasModified = isLevelModified;
            isLevelModified = true;
            Vector2 origin = GraphicsExtensions.TopLeftVector(hoverRect);
            int width = hoverRect.Width / 22;
            int height = hoverRect.Height / 22;
            // Moves the block to the play area corner so cell locations become relative before
            // mirroring.
            ClampToViewport(GraphicsExtensions.TopLeftVector(GridHelper.PlayArea));
            using (TileMap flipped = new TileMap())
            {
                List<Point> list = new List<Point>();
                foreach (var cell in editLog)
                {
                    // With width 3, columns 1, 2, 3 become 3, 2, 1.
                    Point target = new Point
                    {
                        X = ((effect == SpriteEffects.FlipHorizontally) ? (width + -(cell.Location.X - 1)) : cell.Location.X),
                        Y = ((effect == SpriteEffects.FlipVertically) ? (height + -(cell.Location.Y - 1)) : cell.Location.Y)
                    };
                    cell.Location = target;
                    flipped.RefreshCell(cell);
                    list.Add(target);
                }

                // Recaptured sorted by X then Y to restore the column-major order that
                // ClampToViewport needs.
                editLog.Clear();
                foreach (Point point in list.OrderBy((it) => it.X).ThenBy((it) => it.Y))
                {
                    var cell = flipped.CaptureCell(point.X, point.Y);
                    editLog.Add(cell);
                }
                // Returns the block to its earlier top-left, rewriting locations back to board
                // cells.
                ClampToViewport(origin);
                isLevelModified = wasModified;
                isSaveRequested = true;
            }
        }
    }

    /// <summary>
    /// True only once cells are captured and no rebuild is pending.
    /// </summary>
    private bool HasActiveSelection => editLog.Count > 0 && !isOverlayVisible;
    private void HandlePendingAction(object sender, EventArgs e)
    {
        // Event handler that runs the stored pending action, if any.
        pendingAction?.Invoke();
    }

    private void HandleContextChanged(object sender, EventArgs e)
    {
        // Reloads the level at the block editor's selected path.
        OpenLevel(blockEditor.SelectedPath);
    }

    private void ClearPendingAction(object sender, EventArgs e)
    {
        pendingAction = null;
    }

    private void ResetScrollOffset(object sender, EventArgs e)
    {
        // Resets the anchor cell to zero.
        anchorCell = Point.Zero;
    }

    private void HandleSelectionCommitted()
    {
        _GN(blockEditor.SelectedPath);
    }

    private void HandleSelectionCancelled()
    {
        ImportLevelText(blockEditor.SelectedPath);
    }

    /// <summary>
    /// Static wrappers that each forward to a single framework call with unchanged arguments.
    /// </summary>
    internal static Delegate CombineDelegates(Delegate first, Delegate second)
    {
        return Delegate.Combine(first, second);
    }

    internal static Delegate RemoveDelegate(Delegate source, Delegate value)
    {
        return Delegate.Remove(source, value);
    }

    internal static GameServiceContainer GetGameServices(Game game)
    {
        return game.Services;
    }

    internal static Type GetTypeFromHandle(RuntimeTypeHandle handle)
    {
        return Type.GetTypeFromHandle(handle);
    }

    internal static void AddGameService(GameServiceContainer services, Type type, object provider)
    {
        services.AddService(type, provider);
    }

    internal static Game GetOwnerGame(GameComponent component)
    {
        return component.Game;
    }

    internal static object GetGameService(GameServiceContainer services, Type type)
    {
        return services.GetService(type);
    }

    internal static void SetComponentEnabled(GameComponent component, bool enabled)
    {
        component.Enabled = enabled;
    }

    internal static void SetComponentVisible(DrawableGameComponent component, bool visible)
    {
        component.Visible = visible;
    }

    /// <summary>
    /// Exposes the base component's initialization.
    /// </summary>
    internal void InitializeBase()
    {
        base.Initialize();
    }
}
