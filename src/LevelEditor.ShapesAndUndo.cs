internal partial class LevelEditor : Microsoft.Xna.Framework.DrawableGameComponent, IRenderable
{
	/// <summary>
	/// Colours one cell of a flood fill and queues its four neighbours on pendingTiles, so it must
	/// be called repeatedly with points taken from that queue. Each point is added to visitedTiles
	/// before any other check, so cells that are out of bounds or of another type are also checked
	/// only once. When blast is set, toType is not used.
	/// </summary>
	private void FloodFill2(int x, int y, LodeRunner.Tiles.TileTypes fromType, LodeRunner.Tiles.TileTypes toType, bool blast)
	{
		if (!visitedTiles.Contains(new Microsoft.Xna.Framework.Point(x, y)))
		{
			visitedTiles.Add(new Microsoft.Xna.Framework.Point(x, y));
			if (!Level.IsOutOfBounds2(x, y) && tileMap.LastTile(x, y) == fromType)
			{
				if (blast)
				{
					BlastTile(new Microsoft.Xna.Framework.Point(x, y), true);
				}
				else
				{
					PlaceTile(new Microsoft.Xna.Framework.Point(x, y), toType);
				}
				pendingTiles.Enqueue(new Microsoft.Xna.Framework.Point(x + 1, y));
				pendingTiles.Enqueue(new Microsoft.Xna.Framework.Point(x - 1, y));
				pendingTiles.Enqueue(new Microsoft.Xna.Framework.Point(x, y + 1));
				pendingTiles.Enqueue(new Microsoft.Xna.Framework.Point(x, y - 1));
			}
		}
	}

	/// <summary>
	/// Pixel positions are turned into grid cells first, so the stored path is a list of cells.
	/// </summary>
	private void ComputePath(Microsoft.Xna.Framework.Point start, Microsoft.Xna.Framework.Point end)
	{
		Microsoft.Xna.Framework.Point startCell = GridHelpers.ToGridCell(start);
		Microsoft.Xna.Framework.Point endCell = GridHelpers.ToGridCell(end);
		pathPoints = System.Linq.Enumerable.ToList(LineDrawer.GetLinePoints(startCell.X, startCell.Y, endCell.X, endCell.Y));
		// lineDrawer keeps the raw pixel end points, not the grid cells.
		if (SettingsStore.UseLoadingFlag)
		{
			lineDrawer.Start = ConversionExtensions.PointToVector2(start);
			lineDrawer.End = ConversionExtensions.PointToVector2(end);
		}
	}

	private void StepAlongPath()
	{
		if (pathPoints.Count > 0)
		{
			// The shift key is checked on every step, so holding it makes later steps skip every
			// other cell: five points give indices 0, 2 and 4.
			for (int index = 0; index < pathPoints.Count; index += inputState.IsShiftHeld() ? 2 : 1)
			{
				if (isWaiting)
				{
					BlastTile(pathPoints[index], false);
				}
				else
				{
					PlaceTile(pathPoints[index], brushTile);
				}
			}
			// Clearing the path and isWaiting makes each stroke apply once, and the blast mode
			// lasts only for that stroke.
			pathPoints.Clear();
			isWaiting = false;
		}
	}

	private Microsoft.Xna.Framework.Rectangle GetTargetBounds()
	{
		// The box runs from the cell where the button went down to the cursor cell.
		Microsoft.Xna.Framework.Point mouseCell = GridHelpers.ToGridCell(inputState.PressPosition);
		// Cells count from 1, so a cell's top-left pixel is (cell - 1) * TileSize past the board
		// origin.
		Microsoft.Xna.Framework.Vector2 mouseCorner = new Microsoft.Xna.Framework.Vector2((float)((mouseCell.X - 1) * GridHelpers.TileSize + GridHelpers.BoardBounds.X), (float)((mouseCell.Y - 1) * GridHelpers.TileSize + GridHelpers.BoardBounds.Y));
		Microsoft.Xna.Framework.Vector2 cursorCorner = new Microsoft.Xna.Framework.Vector2((float)((cursorCell.X - 1) * GridHelpers.TileSize + GridHelpers.BoardBounds.X), (float)((cursorCell.Y - 1) * GridHelpers.TileSize + GridHelpers.BoardBounds.Y));
		Microsoft.Xna.Framework.Rectangle bounds = default(Microsoft.Xna.Framework.Rectangle);
		bounds.X = (int)MinFloat(mouseCorner.X, cursorCorner.X);
		bounds.Y = (int)MinFloat(mouseCorner.Y, cursorCorner.Y);
		// Adding one TileSize to the gap includes both end cells: cells 3 and 5 give corners 2T
		// and 4T, so the width is 3T, or three cells.
		bounds.Width = (int)AbsFloat(cursorCorner.X - mouseCorner.X) + GridHelpers.TileSize;
		bounds.Height = (int)AbsFloat(cursorCorner.Y - mouseCorner.Y) + GridHelpers.TileSize;
		return bounds;
	}

	private void RedrawDirtyRegion()
	{
		if (!dirtyRegion.IsEmpty)
		{
			Microsoft.Xna.Framework.Rectangle area = dirtyRegion;
			// The inner rectangle starts one tile in from the left and top and is 2 * TileSize
			// narrower, so it marks the part of the box to leave alone.
			Microsoft.Xna.Framework.Rectangle inner = new Microsoft.Xna.Framework.Rectangle(area.Left + GridHelpers.TileSize, area.Top + GridHelpers.TileSize, area.Right - GridHelpers.TileSize - (area.X + GridHelpers.TileSize), area.Height - 44);
			Microsoft.Xna.Framework.Rectangle interior = Microsoft.Xna.Framework.Rectangle.Intersect(area, inner);
			for (int x = area.Left; x < area.Right; x += GridHelpers.TileSize)
			{
				for (int y = area.Top; y < area.Bottom; y += GridHelpers.TileSize)
				{
					// Only positions outside the inner rectangle are painted, which draws the
					// box's outline rather than filling it.
					if (!interior.Contains(x, y))
					{
						Microsoft.Xna.Framework.Point cell = GridHelpers.ToGridCell(x, y);
						if (isWaiting)
						{
							BlastTile(cell, false);
						}
						else
						{
							PlaceTile(cell, brushTile);
						}
					}
				}
			}
			// Emptying dirtyRegion stops the same box from being drawn again on a later call.
			dirtyRegion = Microsoft.Xna.Framework.Rectangle.Empty;
			isWaiting = false;
		}
	}

	private void ApplyTileAction(bool increase, Microsoft.Xna.Framework.Point cell)
	{
		Tile tile = TileRules.GetRenderer(tileMap.LastTile(cell.X, cell.Y));
		// An exit door opens its pages using the cell's stored score instead of changing that
		// score.
		if (TileRules.IsExitDoor(tile.TileType))
		{
			cursorPosition = cell;
			actorController.LoadPages(currentLevel, tileMap.ScoreAt(cell.X, cell.Y), false);
		}
		else if (tile.IsSolid)
		{
			// The cell is snapshotted before the change, so undo can restore it.
			QueueAction(cell.X, cell.Y);
			changeCount++;
			int value = tileMap.ScoreAt(cell.X, cell.Y) + (increase ? 1 : -1);
			// The value wraps around within Attribute4..Attribute5. With 1..3, increasing from 3
			// gives 1, and decreasing from 1 gives 3.
			if (value < tile.Attribute4)
			{
				value = tile.Attribute5;
			}
			else if (value > tile.Attribute5)
			{
				value = tile.Attribute4;
			}
			tileMap.ApplyTileChange(tile.TileType, cell.X, cell.Y, value);
			if (TileRules.IsSwitchTile(tile.TileType))
			{
				tileMap.MoveThroughTransporter(cell.X, cell.Y);
			}
		}
	}

	private void ProcessPendingQueues()
	{
		if (currentLane.Count > 0)
		{
			// Undo takes the newest batch, which is the last one in currentLane.
			System.Collections.Generic.Queue<ActorState> lane = System.Linq.Enumerable.Last(currentLane);
			System.Collections.Generic.List<Microsoft.Xna.Framework.Point> seen = new System.Collections.Generic.List<Microsoft.Xna.Framework.Point>();
			// Only the latest undo can be redone, because activeQueue is rebuilt on every undo.
			activeQueue.Clear();
			while (lane.Count != 0)
			{
				ActorState state = lane.Dequeue();
				// The cell's current state is captured before it is restored, so redo can return
				// to it.
				activeQueue.Enqueue(tileMap.BuildCell(state.Position.X, state.Position.Y));
				// Snapshots run in the order they were recorded, so the first one for a position
				// is its state before the whole batch. Later duplicates are skipped.
				if (!seen.Contains(state.Position))
				{
					tileMap.ApplyCell(state);
					seen.Add(state.Position);
				}
			}
			currentLane.Remove(lane);
		}
		else
		{
			PlayAlertSound();
		}
	}

	private void ProcessResultQueue()
	{
		// Redo applies the snapshots captured by the last undo, again keeping only the first one
		// per position. The queue is emptied, so each undo can be redone once.
		if (activeQueue.Count > 0)
		{
			System.Collections.Generic.List<Microsoft.Xna.Framework.Point> seen = new System.Collections.Generic.List<Microsoft.Xna.Framework.Point>();
			while (activeQueue.Count != 0)
			{
				ActorState state = activeQueue.Dequeue();
				if (!seen.Contains(state.Position))
				{
					tileMap.ApplyCell(state);
					seen.Add(state.Position);
				}
			}
		}
		else
		{
			PlayAlertSound();
		}
	}

	/// <summary>
	/// Records the cell's state before an edit. The snapshot waits in pendingActions until
	/// SplitPendingQueue closes the batch.
	/// </summary>
	private void QueueAction(int x, int y)
	{
		changeCount++;
		pendingActions.Enqueue(tileMap.BuildCell(x, y));
	}

	private void SplitPendingQueue()
	{
		// All pending snapshots become one lane, so a single undo reverts the whole batch. When
		// nothing is pending, no lane is added.
		if (pendingActions.Count != 0)
		{
			System.Collections.Generic.Queue<ActorState> lane = new System.Collections.Generic.Queue<ActorState>();
			while (pendingActions.Count != 0)
			{
				lane.Enqueue(pendingActions.Dequeue());
			}
			// When history is full, the oldest batch at index 0 is dropped to keep at most
			// MaxStackDepth lanes.
			if (currentLane.Count == MaxStackDepth)
			{
				currentLane.RemoveAt(0);
			}
			currentLane.Add(lane);
		}
	}

	private void ScanLevelTiles()
	{
		// Makes 50 horizontal runs: 36 Blastable (i 0..35), 11 Solid (36..46), 2 Goo (47, 48) and
		// 1 Liquid (49).
		for (int i = 0; i < 50; i++)
		{
			int x = NextInRange(GridHelpers.RandomSource, 1, 29);
			int y = NextInRange(GridHelpers.RandomSource, 1, 17);
			LodeRunner.Tiles.TileTypes type = LodeRunner.Tiles.TileTypes.Blastable;
			if (i > 35)
			{
				type = LodeRunner.Tiles.TileTypes.Solid;
			}
			if (i >= 47)
			{
				type = LodeRunner.Tiles.TileTypes.Goo;
			}
			if (i >= 49)
			{
				type = LodeRunner.Tiles.TileTypes.Liquid;
			}
			int length = NextInRange(GridHelpers.RandomSource, 2, 7);
			// The test is <=, so a run covers length + 1 cells, counted from x.
			for (int offset = 0; offset <= length; offset++)
			{
				if (tileMap.CanEnter(x + offset, y, false))
				{
					PlaceTile(new Microsoft.Xna.Framework.Point(x + offset, y), type);
				}
			}
		}
		// Makes 10 runs: the first 8 are vertical Ladders and the last 2 are horizontal HHBars.
		for (int j = 0; j < 10; j++)
		{
			int x = NextInRange(GridHelpers.RandomSource, 1, 29);
			int y = NextInRange(GridHelpers.RandomSource, 1, 17);
			LodeRunner.Tiles.TileTypes type = LodeRunner.Tiles.TileTypes.Ladder;
			if (j >= 8)
			{
				type = LodeRunner.Tiles.TileTypes.HHBar;
			}
			int length = NextInRange(GridHelpers.RandomSource, 2, 5);
			for (int offset = 0; offset <= length; offset++)
			{
				int tileX = x + (type == LodeRunner.Tiles.TileTypes.HHBar ? offset : 0);
				int tileY = y + (type == LodeRunner.Tiles.TileTypes.Ladder ? offset : 0);
				if (tileMap.CanEnter(tileX, tileY, false))
				{
					PlaceTile(new Microsoft.Xna.Framework.Point(tileX, tileY), type);
				}
			}
		}
		// Makes 15 runs of gold, each with length cells. A coin is placed only where the tile
		// below is blocking and the cell can be entered.
		for (int k = 0; k < 15; k++)
		{
			int x = NextInRange(GridHelpers.RandomSource, 1, 29);
			int y = NextInRange(GridHelpers.RandomSource, 1, 17);
			int length = NextInRange(GridHelpers.RandomSource, 2, 5);
			for (int offset = 0; offset < length; offset++)
			{
				if (TileRules.IsBlocking(tileMap.GetTileTypeAt(x + offset, y + 1)) && tileMap.CanEnter(x + offset, y, true))
				{
					PlaceTile(new Microsoft.Xna.Framework.Point(x + offset, y), LodeRunner.Tiles.TileTypes.GoldCoin);
				}
			}
		}
	}

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	private void LoadLevel(string path)
	{
		// The extension is compared without regard to case, and it picks the loader.
		if (EqualsWith(GetFileExtension(path), ".fcpl", System.StringComparison.InvariantCultureIgnoreCase))
		{
			try
			{
				// currentLevel is assigned only when loading succeeds, so a failure keeps the
				// previous level and returns before history is reset.
				currentLevel = LevelLoader.Load(path);
			}
			catch (System.Exception)
			{
				dialogHost.helpOverlay.Open(Strings.Get(95033), PromptScreen.PromptChoice.Yes);
				dialogHost.helpOverlay.SetCallbacks(new System.Action(ReportFailure), null, null);
				return;
			}
		}
		else if (EqualsWith(GetFileExtension(path), ".fcpk5", System.StringComparison.InvariantCultureIgnoreCase))
		{
			try
			{
				currentLevel = LevelFile.Load(path).Hero;
			}
			catch (System.Exception)
			{
				dialogHost.helpOverlay.Open(Strings.Get(95034), PromptScreen.PromptChoice.Yes);
				dialogHost.helpOverlay.SetCallbacks(new System.Action(ReportFailure), null, null);
				return;
			}
		}
		else if (EqualsWith(GetFileExtension(path), ".fcpf", System.StringComparison.InvariantCultureIgnoreCase))
		{
			try
			{
				currentLevel = LevelSerializer.Load(path).Hero;
				// Levels from this format have their first page's Revision set to 1.
				currentLevel.Pages[0].Revision = 1;
			}
			catch (System.Exception)
			{
				dialogHost.helpOverlay.Open(Strings.Get(95034), PromptScreen.PromptChoice.Yes);
				dialogHost.helpOverlay.SetCallbacks(new System.Action(ReportFailure), null, null);
				return;
			}
		}
		else
		{
			try
			{
				// Any other extension is read through the PageSet constructor.
				currentLevel = new PageSet(path);
			}
			catch (System.Exception)
			{
				dialogHost.helpOverlay.Open(Strings.Get(95034), PromptScreen.PromptChoice.Yes);
				dialogHost.helpOverlay.SetCallbacks(new System.Action(ReportFailure), null, null);
				return;
			}
		}
		// A loaded level starts with no undo history, no pending action and zero changes before
		// its first page is loaded.
		ResetHistory();
		pendingAction = null;
		changeCount = 0;
		LoadLevel(1);
	}
}
