/*
 * Handles keyboard and toolbar input for a tile level editor. Arrow keys move the cursor cell,
 * digit keys choose and paint a tile type, and command-key shortcuts and toolbar widget events
 * switch tools or act on the selection. Keyboard and toolbar paths share one handler, because
 * SetTool passes the toolbox child found by tool index to OnToolChanged. Edits reach tileMap
 * through PlaceTile and BlastTile, which call QueueAction on the cell before changing it.
 * ApplyEditAtCursor picks between a single-cell edit, a fill of every matching cell, or a flood
 * fill.
 */
using System;
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

internal partial class LevelEditor : DrawableGameComponent, IRenderable
{
	private void ProcessEditorKeys()
	{
		Point cell = cursorCell;
		if (inputState.WasKeyPressed(Keys.Left))
			cell.X--;
		if (inputState.WasKeyPressed(Keys.Right))
			cell.X++;
		if (inputState.WasKeyPressed(Keys.Up))
			cell.Y--;
		if (inputState.WasKeyPressed(Keys.Down))
			cell.Y++;
		// Clamping holds the cell to 1..Columns and 1..Rows, so Left at X=1 gives 0, then back to
		// 1. The cell then equals cursorCell and the pointer is left alone.
		cell.X = (int)ClampFloat(cell.X, 1f, GridHelpers.Columns);
		cell.Y = (int)ClampFloat(cell.Y, 1f, GridHelpers.Rows);
		// Only the pointer position is moved here, to the cell's screen position; cursorCell
		// itself is not assigned in this method.
		if (cell != cursorCell)
			inputState.PointerPosition = ConversionExtensions.Vector2ToPoint(GridHelpers.GridCellToPosition(cell));

		// None means no digit 1–9 was taken, so the method returns before painting. Key 0 erases
		// and leaves tile as None; in the else-if chain only the first matching digit counts.
		TileTypes tile = TileTypes.None;
		if (inputState.WasKeyPressed(Keys.D0))
		{
			SetTool(EditorTool.Erase);
			// Passing true removes the tile under the cursor rather than redrawing it.
			BlastTile(cursorCell, true);
		}
		else if (inputState.WasKeyPressed(Keys.D1))
			tile = TileTypes.Blastable;
		else if (inputState.WasKeyPressed(Keys.D2))
			tile = TileTypes.Solid;
		else if (inputState.WasKeyPressed(Keys.D3))
			tile = TileTypes.Ladder;
		else if (inputState.WasKeyPressed(Keys.D4))
			tile = TileTypes.HHBar;
		else if (inputState.WasKeyPressed(Keys.D5))
			tile = TileTypes.Trapdoor;
		else if (inputState.WasKeyPressed(Keys.D6))
			tile = TileTypes.LadderExit;
		else if (inputState.WasKeyPressed(Keys.D7))
			tile = TileTypes.GoldCoin;
		else if (inputState.WasKeyPressed(Keys.D8))
			tile = TileTypes.Bungler;
		else if (inputState.WasKeyPressed(Keys.D9))
			tile = TileTypes.JakePeril;

		if (tile == TileTypes.None)
			return;
		if (currentTool != EditorTool.Paint)
			SetTool(EditorTool.Paint);
		// brushTile and the toolbox's TileType are set together so both hold the digit's tile.
		brushTile = activeState.TileType = tile;
		PlaceTile(cursorCell, tile);
	}

	private void ProcessCommandKeys()
	{
		if (inputState.WasKeyPressed(Keys.F8))
			activeState.IsActive = !activeState.IsActive;

		// These shortcuts need the command modifier; F8, Delete and Back below do not.
		if (inputState.IsMacCommandHeld())
		{
			if (inputState.WasKeyPressed(Keys.R))
				ScanLevelTiles();
			if (inputState.WasKeyPressed(Keys.G))
				showGrid = !showGrid;
			if (inputState.WasKeyPressed(Keys.A))
			{
				// Select-all switches to region selection, sets the rectangle to the whole board,
				// then selects the tiles inside it.
				SetTool(EditorTool.SelectRegion);
				SetSelectionRect(GridHelpers.BoardBounds);
				SelectTilesInRect();
			}
			if (inputState.WasKeyPressed(Keys.Y))
				ProcessResultQueue();
		}

		if (inputState.WasKeyPressed(Keys.Delete) || inputState.WasKeyPressed(Keys.Back))
		{
			PlaceSelectedTiles();
			ClearSelection();
		}
	}

	/// <summary>
	/// The sender is cast to ImageWidget and its Index to EditorTool. A checked widget becomes
	/// currentTool and the old one is kept in previousTool; an unchecked one runs a one-shot
	/// command below.
	/// </summary>
	private void OnToolChanged(object sender, EventArgs e)
	{
		var widget = sender as ImageWidget;
		var tool = (EditorTool)widget.Index;
		if (widget.IsChecked)
		{
			activeState.ResetSelection();
			widget.IsFocused = true;
			previousTool = currentTool;
			currentTool = tool;
			// Pending tiles are committed before any tool other than region selection takes over.
			if (currentTool != EditorTool.SelectRegion && HasPendingTiles)
				CommitMove();
			return;
		}

		switch (tool)
		{
			case EditorTool.Undo:
				if (!HasPendingTiles)
					ProcessPendingQueues();
				else if (isActive)
					ClearSelection();
				else
					NudgeSelection();
				break;
			case EditorTool.Cut:
				EndDrag();
				break;
			case EditorTool.Copy:
				CopySelection();
				break;
			case EditorTool.Paste:
				PasteClipboard();
				break;
			case EditorTool.FlipHorizontally:
				if (HasPendingTiles)
					ApplyFlip(SpriteEffects.FlipHorizontally);
				else
					PlayAlertSound();
				break;
			case EditorTool.FlipVertically:
				if (HasPendingTiles)
					ApplyFlip(SpriteEffects.FlipVertically);
				else
					PlayAlertSound();
				break;
		}
	}

	private void OnPaintToolSelected(object sender, EventArgs e)
	{
		brushTile = activeState.TileType;
		// A current tool with index 1 through 4 is kept; any other switches to Paint.
		if ((int)currentTool < 1 || (int)currentTool > 4)
			SetTool(EditorTool.Paint);
	}

	private void OnResetState(object sender, EventArgs e)
	{
		// The toolbox in use closes; the other one opens in its place.
		activeState.Reset();
		if (activeState.CanStep)
			activeState = baseState;
		else
			activeState = defaultState;
		// The newly chosen toolbox gets the sprite texture, the brush tile and focus on the
		// current tool's widget.
		activeState.Activate();
		activeState.SetTexture(themeRenderer.spriteTexture);
		activeState.TileType = brushTile;
		activeState.ResetSelection();
		((ImageWidget)activeState.FindChild((int)currentTool)).IsFocused = true;
		if (activeState.CanStep)
			activeState.PlaceWithinBounds(-1, -1);
		isClimbing = true;
	}

	private void SetTool(EditorTool tool)
	{
		OnToolChanged(activeState.FindChild((int)tool), EventArgs.Empty);
	}

	private void UpdateToolFromTile()
	{
		// Enterable cells are ignored; otherwise the cell's last tile becomes the brush, with a
		// buried ladder read as Ladder.
		if (tileMap.CanEnter(cursorCell.X, cursorCell.Y, true))
			return;

		TileTypes tile = tileMap.LastTile(cursorCell.X, cursorCell.Y);
		if (tile == TileTypes.LadderBuried)
			tile = TileTypes.Ladder;
		activeState.TileType = tile;
		brushTile = activeState.TileType;
		EditorTool tool = EditorTool.Paint;
		// previousTool is restored only when its index is below 5; otherwise Paint is chosen.
		if ((int)previousTool < 5)
			tool = previousTool;
		SetTool(tool);
	}

	private void PlaceTile(Point cell, TileTypes tile)
	{
		if (Level.IsOutOfBounds2(cell.X, cell.Y))
			return;

		dragOrigin = cell;
		Tile info = TileRules.GetRenderer(tile);
		QueueAction(cell.X, cell.Y);

		// A rope on a Blastable cell, or a Blastable over a blocking tile, only removes a
		// same-type tile that is already there. A rope or special tile over a buried ladder puts a
		// Blastable back first.
		bool replacesBlock = (info.IsRope && tileMap.GetTileTypeAt(cell.X, cell.Y) == TileTypes.Blastable)
			|| (info.TileType == TileTypes.Blastable && TileRules.IsBlocking(tileMap.LastTile(cell.X, cell.Y)));
		bool buriesLadder = (info.IsRope || TileRules.IsSpecialTile(tile))
			&& tileMap.GetTileTypeAt(cell.X, cell.Y) == TileTypes.LadderBuried;

		if (replacesBlock)
		{
			if (tileMap.ContainsTile(tile, cell.X, cell.Y))
				tileMap.RemoveItemAt(cell.X, cell.Y);
		}
		else if (buriesLadder)
		{
			tileMap.PlaceTile(TileTypes.Blastable, cell.X, cell.Y);
		}
		else
		{
			TileTypes current = tileMap.GetTileTypeAt(cell.X, cell.Y);
			// A Ladder and a Blastable on one cell merge into LadderBuried, in either order.
			if ((tile == TileTypes.Ladder && current == TileTypes.Blastable)
				|| (tile == TileTypes.Blastable && current == TileTypes.Ladder))
				tile = TileTypes.LadderBuried;
			tileMap.RemoveItemAt(cell.X, cell.Y);
		}

		if (info.IsHiddenLadder)
		{
			// For a hidden ladder, every actor cell whose type equals tile is also queued; tile
			// may have become LadderBuried above.
			foreach (Cell actor in tileMap.Actors)
			{
				if (actor.TileType == tile)
					QueueAction(actor.X, actor.Y);
			}
		}

		// IsDirty is false during the placement while command is held, and true afterwards in
		// every case.
		tileMap.IsDirty = !inputState.IsMacCommandHeld();
		tileMap.PlaceTile(tile, cell.X, cell.Y);
		tileMap.IsDirty = true;
	}

	private void BlastTile(Point cell, bool track = true)
	{
		dragOrigin = cell;
		// Enterable cells are left unchanged, are not queued and do not raise changeCount.
		if (tileMap.CanEnter(cell.X, cell.Y, true))
			return;

		QueueAction(cell.X, cell.Y);
		if (track)
		{
			tileMap.RemoveItemAt(cell.X, cell.Y);
		}
		else
		{
			TileTypes before = tileMap.GetTileTypeAt(cell.X, cell.Y);
			tileMap.DrawTile(tileMap.LastTile(cell.X, cell.Y), cell.X, cell.Y);
			// After redrawing the last tile, a cell that held a buried ladder gets its Blastable
			// back through PlaceTile.
			if (before == TileTypes.LadderBuried)
				PlaceTile(cell, TileTypes.Blastable);
		}
		changeCount++;
	}

	private void ApplyEditAtCursor(bool alternate)
	{
		var context = new BlastContext();
		context.Owner = this;
		// Traversable brushes edit only the cursor cell: paint normally, erase when alternate.
		if (TileRules.IsTraversable(brushTile))
		{
			if (!alternate)
				PlaceTile(cursorCell, brushTile);
			else
				BlastTile(cursorCell, true);
			return;
		}

		// The target type comes from the cursor cell's last tile. With Shift, FillMatching runs on
		// every cell of the map.
		context.TargetTileType = tileMap.LastTile(cursorCell.X, cursorCell.Y);
		if (!alternate && inputState.IsShiftHeld())
		{
			tileMap.ForEachCell(new Action<Point>(context.FillMatching));
			return;
		}

		FloodFill2(cursorCell.X, cursorCell.Y, context.TargetTileType, brushTile, alternate);
		// Cells that FloodFill2 leaves in pendingTiles are drained one by one, and both
		// collections are cleared so the next fill starts empty.
		while (pendingTiles.Count != 0)
		{
			Point next = pendingTiles.Dequeue();
			FloodFill2(next.X, next.Y, context.TargetTileType, brushTile, alternate);
		}
		visitedTiles.Clear();
		pendingTiles.Clear();
	}
}
