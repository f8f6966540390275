/*
 * Handles region editing of the level grid, plus page changes, settings sync and the hand-off to
 * play. A selection rectangle in screen pixels (cameraBounds) is captured cell by cell into
 * finishedItems, moved by arrow keys or mouse drag while clamped to the board and snapped to the
 * grid, and written back to tileMap on commit. mouseTile holds the rectangle's starting location,
 * so later steps can tell whether the block moved. activeItems serves as the clipboard for copy
 * and paste. The hasSelection, hasMoved, isActive and isComplete flags carry state between these
 * steps, and ClearSelection resets them.
 */
using Microsoft.Xna.Framework;

internal partial class LevelEditor : DrawableGameComponent, IRenderable
{
	/// <summary>
	/// When cursorPosition is not Point.Zero, only the exit door is written at that cell for the
	/// new page, and the level is not reloaded.
	/// </summary>
	private void RefreshLevelTiles(object sender, PageChangedEventArgs e)
	{
		if (cursorPosition != Point.Zero)
		{
			QueueAction(cursorPosition.X, cursorPosition.Y);
			tileMap.ApplyTileChange(LodeRunner.Tiles.TileTypes.ExitDoor, cursorPosition.X, cursorPosition.Y, e.PageIndex);
			changeCount++;
			return;
		}
		if (tileMap.Revision == e.PageIndex && !e.IsDirty)
		{
			return;
		}
		if (e.IsDirty)
		{
			// Each pair moves a history entry from 1-based index Key to 1-based index Value. For
			// example, Key 3 and Value 1 moves the third entry to the front. Each move shifts the
			// later entries, so the order of the pairs matters.
			foreach (System.Collections.Generic.KeyValuePair<int, int> keyValuePair in e.Changes)
			{
				System.Collections.Generic.List<System.Collections.Generic.Queue<ActorState>> list = history[keyValuePair.Key - 1];
				history.Remove(list);
				history.Insert(keyValuePair.Value - 1, list);
			}
			changeCount++;
		}
		LoadLevel(e.PageIndex);
	}

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	private void SaveLevel(object sender, System.EventArgs e)
	{
		// Mode 0 shows a prompt and aborts before the editor is hidden, so nothing is started.
		if (tileMap.Mode == 0)
		{
			dialogHost.helpOverlay.Open(Strings.Get(95015), PromptScreen.PromptChoice.Yes);
			dialogHost.helpOverlay.SetThresholds(95014, 0, 0);
			return;
		}
		// The editor is disabled, hidden and reset before the play screen takes over.
		SetEnabled(this, false);
		SetVisible(this, false);
		toolbar.Reset();
		activeState.Reset();
		GameSession session = new GameSession
		{
			LevelName = (GetFileStem(currentLevel.FilePath) ?? Module.s<string>(-613924326)),
			CurrentLevel = ((tileMap.Mode != 1) ? ConnectionState.MULTIPLAYER : ConnectionState.SINGLEPLAYER),
			Difficulty = tileMap.Clone(),
			Attempts = tileMap.Mode,
			IsFalling = true,
			QuirksMode = currentLevel.IsWritable,
			IsPaused = currentLevel.IsVisible,
			IsLocked = isDead
		};
		// Only when isDead is set does the session get fresh packet queues and a random
		// SelectedIndex.
		if (session.IsLocked)
		{
			session.packetQueues = new System.Collections.Concurrent.ConcurrentDictionary<ushort, System.Collections.Generic.List<Packet>>();
			session.SelectedIndex = NextInt(GridHelpers.RandomSource);
		}
		// One entry is added per mode count, with tile types 1 to Mode. For example, Mode 2 gives
		// types 1 and 2 with 5 lives each, and Mode 1 gives a single entry with 1 life.
		for (int num = 0; num < tileMap.Mode; num++)
		{
			int lives = (tileMap.Mode == 1) ? 1 : 5;
			session.cells.Add(new TileEntry
			{
				TileType = (LodeRunner.Tiles.TileTypes)(num + 1),
				Lives = lives,
				StartLives = lives
			});
		}
		// isDead is cleared so the next start does not carry the locked state.
		isDead = false;
		playScreen.StartLevel(session);
	}

	private void SyncSettings(object sender, System.EventArgs e)
	{
		// Pushes the level's two flags into doorManager, and LoadSettings below reads them back.
		doorManager.Configure(currentLevel.IsWritable, currentLevel.IsVisible);
	}

	private void LoadSettings(object sender, System.EventArgs e)
	{
		currentLevel.IsWritable = doorManager.IsActive;
		currentLevel.IsVisible = doorManager.IsLocked;
		changeCount++;
	}

	private void DrawSelection(TextSpriteBatch batch)
	{
		if (HasPendingTiles)
		{
			// Captured tiles are drawn at their current cell positions in up to three layers. The
			// bounds of the second and third layers depend on whether a primary tile is present.
			foreach (ActorState current in finishedItems)
			{
				Vector2 vector = GridHelpers.GridCellToPosition(current.Position);
				if (current.PrimaryTile != 0)
				{
					DrawTexture(batch, themeRenderer.spriteTexture, vector, TileRules.GetRenderer(current.PrimaryTile).GetBounds(current.Values[10], true), Color.White);
				}
				if (current.SecondaryTile != 0)
				{
					DrawTexture(batch, themeRenderer.spriteTexture, vector, TileRules.GetRenderer(current.SecondaryTile).GetBounds(current.PrimaryTile != 0), Color.White);
				}
				if (current.Packed.TileType > 0)
				{
					DrawTexture(batch, themeRenderer.spriteTexture, vector, TileRules.GetRenderer(current.Packed.TileType).GetBounds(current.PrimaryTile != 0), Color.White);
				}
			}
		}
		burstEffect.FillRectangle(batch, cameraBounds, Color.CornflowerBlue * 0.3f);
		burstEffect.DrawBorder(batch, cameraBounds, true, 2, Color.White);
	}

	private void SetSelectionRect(Rectangle rect)
	{
		cameraBounds = rect;
		// Keeps the starting location so CommitMove and EndDrag can compare against it.
		mouseTile = rect.Location;
		hasSelection = true;
	}

	private void SelectTilesInRect()
	{
		// Capture runs once per SetSelectionRect call, because the flag is cleared right away.
		if (hasSelection)
		{
			hasSelection = false;
			finishedItems.Clear();
			if (cameraBounds.IsEmpty)
			{
				return;
			}
			// Shrinking by one pixel keeps Right and Bottom inside the last cell. A rectangle
			// exactly two cells wide would otherwise reach into a third column.
			Rectangle rectangle = new Rectangle(cameraBounds.X, cameraBounds.Y, cameraBounds.Width - 1, cameraBounds.Height - 1);
			Point topLeft = GridHelpers.ToGridCell(rectangle.Left, rectangle.Top);
			Point topRight = GridHelpers.ToGridCell(rectangle.Right, rectangle.Top);
			Point bottomLeft = GridHelpers.ToGridCell(rectangle.Left, rectangle.Bottom);
			// Cells are added column by column, the same order in which MoveSelectionBy reassigns
			// positions.
			for (int x = topLeft.X; x <= topRight.X; x++)
			{
				for (int y = topLeft.Y; y <= bottomLeft.Y; y++)
				{
					finishedItems.Add(tileMap.BuildCell(x, y));
				}
			}
		}
	}

	private void HandleArrowKeys()
	{
		if (HasPendingTiles)
		{
			Point p = GridHelpers.ToGridCell(cameraBounds.Location);
			if (inputState.WasKeyPressed(Microsoft.Xna.Framework.Input.Keys.Left))
			{
				p.X--;
			}
			if (inputState.WasKeyPressed(Microsoft.Xna.Framework.Input.Keys.Right))
			{
				p.X++;
			}
			if (inputState.WasKeyPressed(Microsoft.Xna.Framework.Input.Keys.Up))
			{
				p.Y--;
			}
			if (inputState.WasKeyPressed(Microsoft.Xna.Framework.Input.Keys.Down))
			{
				p.Y++;
			}
			// Moves only when a key changed the cell, which avoids the first-move side effects in
			// MoveSelectionBy.
			if (p != GridHelpers.ToGridCell(cameraBounds.Location))
			{
				MoveSelectionBy(GridHelpers.GridCellToPosition(p));
			}
			// A click outside both the selection and activeState commits the selection.
			if (inputState.WasLeftClicked() && !cameraBounds.Contains(inputState.PointerPosition) && !activeState.Bounds.Contains(inputState.PressPosition))
			{
				CommitMove();
				return;
			}
			if (inputState.IsLeftButtonHeld())
			{
				if (activeState.IsDisabled)
				{
					CommitMove();
					return;
				}
				if (!activeState.Bounds.Contains(inputState.PressPosition))
				{
					// Keeps the grab offset. With dragOffset (100,50), press (110,60) and pointer
					// (130,60), the new location is (120,50).
					MoveSelectionBy(new Vector2(inputState.PointerPosition.X - (inputState.PressPosition.X - dragOffset.X), inputState.PointerPosition.Y - (inputState.PressPosition.Y - dragOffset.Y)));
				}
			}
			if (inputState.IsIdle())
			{
				// While idle, dragOffset follows the selection, so the next drag starts from where
				// it now sits.
				dragOffset = cameraBounds.Location;
			}
		}
	}

	private void NudgeSelection()
	{
		// Returns the block to its starting location. isComplete forces CommitMove to write the
		// cells anyway.
		MoveSelectionBy(ConversionExtensions.PointToVector2(mouseTile));
		isComplete = true;
		CommitMove();
	}

	private void MoveSelectionBy(Vector2 position)
	{
		// Clamps so the whole rectangle stays on the board, then snaps to the cell grid.
		if (position.X < (float)GridHelpers.BoardBounds.X)
		{
			position.X = GridHelpers.BoardBounds.X;
		}
		if (position.X + (float)cameraBounds.Width > (float)(GridHelpers.BoardBounds.Width + GridHelpers.BoardBounds.X))
		{
			position.X = GridHelpers.BoardBounds.Width + GridHelpers.BoardBounds.X - cameraBounds.Width;
		}
		if (position.Y < (float)GridHelpers.BoardBounds.Y)
		{
			position.Y = GridHelpers.BoardBounds.Y;
		}
		if (position.Y + (float)cameraBounds.Height > (float)(GridHelpers.BoardBounds.Height + GridHelpers.BoardBounds.Y))
		{
			position.Y = GridHelpers.BoardBounds.Height + GridHelpers.BoardBounds.Y - cameraBounds.Height;
		}
		Point p = GridHelpers.ToGridCell(position);
		Vector2 snapped = GridHelpers.GridCellToPosition(p);
		// On the first real move of a captured selection, BlastTile runs on each original cell. A
		// paste sets isActive and skips this step. A move that lands on the same cell returns
		// without changes.
		if (!hasMoved && !isActive)
		{
			if (cameraBounds.Location == ConversionExtensions.Vector2ToPoint(snapped))
			{
				return;
			}
			PlaceSelectedTiles();
			hasMoved = true;
		}
		cameraBounds.Location = ConversionExtensions.Vector2ToPoint(snapped);
		// Assumes finishedItems holds width times height entries in column order.
		int width = cameraBounds.Width / GridHelpers.TileSize;
		int height = cameraBounds.Height / GridHelpers.TileSize;
		int num = 0;
		for (int j = 0; j < width; j++)
		{
			for (int i = 0; i < height; i++)
			{
				p = GridHelpers.ToGridCell(cameraBounds.X + j * GridHelpers.TileSize, cameraBounds.Y + i * GridHelpers.TileSize);
				finishedItems[num++].Position = p;
			}
		}
		isComplete = true;
	}

	private void ClearSelection()
	{
		SetSelectionRect(Rectangle.Empty);
		finishedItems.Clear();
		hasSelection = false;
		hasMoved = false;
		isComplete = false;
		isActive = false;
	}

	private void PlaceSelectedTiles()
	{
		foreach (ActorState current in finishedItems)
		{
			BlastTile(current.Position, true);
		}
	}

	private void CommitMove()
	{
		// Cells are written only if the block moved or isComplete is set, and each cell is queued
		// before it is applied. The selection is cleared in every case.
		if (cameraBounds.Location != mouseTile || isComplete)
		{
			foreach (ActorState current in finishedItems)
			{
				QueueAction(current.Position.X, current.Position.Y);
				tileMap.ApplyCell(current);
				changeCount++;
			}
		}
		ClearSelection();
	}

	private void EndDrag()
	{
		if (HasPendingTiles)
		{
			// The selection goes to the clipboard. If the block never left its start,
			// PlaceSelectedTiles runs on the original cells.
			CopySelection();
			if (cameraBounds.Location == mouseTile)
			{
				PlaceSelectedTiles();
			}
			ClearSelection();
		}
		else
		{
			PlayAlertSound();
		}
	}

	private void CopySelection()
	{
		if (HasPendingTiles)
		{
			// Replaces the clipboard contents with the current selection.
			activeItems.Clear();
			activeItems.AddRange(finishedItems);
		}
		else
		{
			PlayAlertSound();
		}
	}

	private void PasteClipboard()
	{
		if (activeItems.Count <= 0)
		{
			PlayAlertSound();
			return;
		}
		// Any pending selection is committed first, so the paste starts from an empty
		// finishedItems.
		CommitMove();
		SetTool(EditorTool.SelectRegion);
		dragOffset = GridHelpers.BoardBounds.Location;
		isActive = true;
		int num = 0;
		int num2 = 0;
		int num3 = int.MaxValue;
		int num4 = int.MaxValue;
		foreach (ActorState current in activeItems)
		{
			num3 = MinInt(current.Position.X, num3);
			num4 = MinInt(current.Position.Y, num4);
			num = MaxInt(current.Position.X, num);
			num2 = MaxInt(current.Position.Y, num2);
		}
		// Converts the extremes into a cell count. X positions 3 to 5 give a width of 3.
		num = num - num3 + 1;
		num2 = num2 - num4 + 1;
		finishedItems.AddRange(activeItems);
		cameraBounds = new Rectangle(GridHelpers.BoardBounds.X, GridHelpers.BoardBounds.Y, num * GridHelpers.TileSize, num2 * GridHelpers.TileSize);
		// Positions the pasted block at the board origin and assigns cell positions to the pasted
		// entries.
		MoveSelectionBy(ConversionExtensions.RectangleToVector2(GridHelpers.BoardBounds));
		isComplete = true;
	}
}
