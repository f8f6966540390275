/*
 * Holds the level editor's grid editing, undo/redo history, random level generation, file loading
 * and the file menu. Each undoable change snapshots a cell with RecordCell into pendingEdits
 * before altering it, and CommitPendingEdits later groups those snapshots into one batch in
 * currentHistory. Undo restores the newest batch and stores the replaced states in edits, which
 * Redo replays. Selection rectangles are kept in pixels on a 22-pixel grid, offset by
 * GridHelper.PlayArea, with 1-based cells.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using LodeRunner.Tiles;

internal partial class LevelEditor : DrawableGameComponent, IUpdatable
{
	/// <summary>
	/// Spans from the cell under the previous mouse position to cursorTile, in either direction;
	/// the +22 covers both end cells, e.g. cells (2,3) to (5,3) give width 66+22=88, four cells.
	/// </summary>
	private Rectangle GetSelectionBounds()
	{
		Point point = GridHelper.PointToCell(input.PreviousMousePosition);
		Vector2 start = new Vector2((point.X - 1) * 22 + GridHelper.PlayArea.X, (point.Y - 1) * 22 + GridHelper.PlayArea.Y);
		Vector2 end = new Vector2((cursorTile.X - 1) * 22 + GridHelper.PlayArea.X, (cursorTile.Y - 1) * 22 + GridHelper.PlayArea.Y);
		return new Rectangle
		{
			X = (int)Math.Min(start.X, end.X),
			Y = (int)Math.Min(start.Y, end.Y),
			Width = (int)Math.Abs(end.X - start.X) + 22,
			Height = (int)Math.Abs(end.Y - start.Y) + 22
		};
	}

	/// <summary>
	/// Fills only the outline of dirtyRegion with selectedTile, then clears dirtyRegion and
	/// isAnimating so the outline is not placed again.
	/// </summary>
	private void ApplySelection()
	{
		if (dirtyRegion.IsEmpty)
		{
			return;
		}
		Rectangle bounds = dirtyRegion;
		// Shrinks bounds by one cell on every side, since the width works out to Width-44; for 4x3
		// cells the 2x1 interior is skipped and 10 border cells are placed.
		Rectangle inner = new Rectangle(bounds.Left + 22, bounds.Top + 22, bounds.Right - 22 - (bounds.X + 22), bounds.Height - 44);
		// At one or two cells across, the inner rectangle has no area, Intersect gives
		// Rectangle.Empty, and every cell in bounds is placed.
		Rectangle interior = Rectangle.Intersect(bounds, inner);
		for (int x = bounds.Left; x < bounds.Right; x += 22)
		{
			for (int y = bounds.Top; y < bounds.Bottom; y += 22)
			{
				if (!interior.Contains(x, y))
				{
					Point point = GridHelper.PixelToCell(x, y);
					if (isAnimating)
					{
						BlastTile(point, false);
					}
					PlaceTile(point, selectedTile);
				}
			}
		}
		dirtyRegion = Rectangle.Empty;
		isAnimating = false;
	}

	private void CycleTile(bool forward, Point cell)
	{
		// Exit doors open the line editor at this cell and are left unchanged; tiles without _vx
		// are ignored.
		TileInfo info = TileRegistry.GetRenderer(board.GetTopTile(cell.X, cell.Y));
		if (TileRegistry.IsExitDoor(info._DgA))
		{
			anchorCell = cell;
			lineEditor.LoadItems(currentLevel, board.GetTileIndex(cell.X, cell.Y), false);
			return;
		}
		if (!info._vx)
		{
			return;
		}
		RecordCell(cell.X, cell.Y);
		moveCount++;
		// Steps the index and wraps it within _jy.._oP, e.g. with _jy=2 and _oP=5, stepping
		// forward from 5 gives 2.
		int index = board.GetTileIndex(cell.X, cell.Y) + (forward ? 1 : (-1));
		if (index < info._jy)
		{
			index = info._oP;
		}
		else if (index > info._oP)
		{
			index = info._jy;
		}
		board.SetTile(info._DgA, cell.X, cell.Y, index);
		// Cycling a switch tile drops the transporter targets linked to this cell.
		if (TileRegistry.IsSwitchTile(info._DgA))
		{
			board.ClearTransporterTargets(cell.X, cell.Y);
		}
	}

	private void Undo()
	{
		if (currentHistory.Count > 0)
		{
			// Only the newest batch is undone, and edits is cleared, so Redo can repeat just this
			// undo.
			Queue<CellState> queue = currentHistory.Last();
			List<Point> list = new List<Point>();
			edits.Clear();
			while (queue.Count != 0)
			{
				CellState item = queue.Dequeue();
				// Keeps the state being overwritten so Redo can put it back.
				edits.Enqueue(board.CaptureCell(item.Location.X, item.Record._se));
				// A cell recorded more than once in a batch is restored from its first snapshot,
				// which is its state before the whole batch.
				if (!list.Contains(item.Location))
				{
					board.RefreshCell(item);
					list.Add(item.Location);
				}
			}
			currentHistory.Remove(queue);
			return;
		}
		// With no history left, StartFade runs instead.
		StartFade();
	}

	private void Redo()
	{
		if (edits.Count > 0)
		{
			List<Point> list = new List<Point>();
			// Draining edits means a second Redo without a new Undo finds nothing and fades.
			while (edits.Count != 0)
			{
				CellState cellState = edits.Dequeue();
				if (!list.Contains(cellState.Location))
				{
					board.RefreshCell(cellState);
					list.Add(cellState.Location);
				}
			}
			return;
		}
		StartFade();
	}

	private void RecordCell(int x, int y)
	{
		moveCount++;
		// Must run before the cell is changed, because the snapshot is the state Undo restores.
		pendingEdits.Enqueue(board.CaptureCell(x, y));
	}

	/// <summary>
	/// Does nothing when nothing is pending, so no empty batch is added.
	/// </summary>
	private void CommitPendingEdits()
	{
		if (pendingEdits.Count != 0)
		{
			Queue<CellState> queue = new Queue<CellState>();
			while (pendingEdits.Count != 0)
			{
				queue.Enqueue(pendingEdits.Dequeue());
			}
			currentHistory.Add(queue);
			// When a commit brings the list to 15, the oldest batch is dropped, leaving 14.
			if (currentHistory.Count == 15)
			{
				currentHistory.RemoveAt(0);
			}
		}
	}

	private void GenerateRandomLevel()
	{
		// Places 50 horizontal runs: i 0-35 blastable, 36-46 solid, 47-48 goo, 49 liquid; j runs
		// to length inclusive, and only passable cells are filled.
		for (int i = 0; i < 50; i++)
		{
			int x = NextRandom(GridHelper.Rng, 1, 29);
			int y = NextRandom(GridHelper.Rng, 1, 17);
			TileTypes tileTypes = TileTypes.Blastable;
			if (i > 35)
			{
				tileTypes = TileTypes.Solid;
			}
			if (i >= 47)
			{
				tileTypes = TileTypes.Goo;
			}
			if (i >= 49)
			{
				tileTypes = TileTypes.Liquid;
			}
			int length = NextRandom(GridHelper.Rng, 2, 7);
			for (int j = 0; j <= length; j++)
			{
				if (board.IsPassable(x + j, y, false))
				{
					PlaceTile(new Point(x + j, y), tileTypes);
				}
			}
		}
		for (int i = 0; i < 10; i++)
		{
			int x = NextRandom(GridHelper.Rng, 1, 29);
			int y = NextRandom(GridHelper.Rng, 1, 17);
			// The first 8 runs are vertical ladders and the last 2 horizontal hand bars.
			TileTypes tileTypes = TileTypes.Ladder;
			if (i >= 8)
			{
				tileTypes = TileTypes.HHBar;
			}
			int length = NextRandom(GridHelper.Rng, 2, 5);
			for (int j = 0; j <= length; j++)
			{
				int cellX = x + ((tileTypes == TileTypes.HHBar) ? j : 0);
				int cellY = y + ((tileTypes == TileTypes.Ladder) ? j : 0);
				if (board.IsPassable(cellX, cellY, false))
				{
					PlaceTile(new Point(cellX, cellY), tileTypes);
				}
			}
		}
		for (int i = 0; i < MaxLayers; i++)
		{
			int x = NextRandom(GridHelper.Rng, 1, 29);
			int y = NextRandom(GridHelper.Rng, 1, 17);
			int count = NextRandom(GridHelper.Rng, 2, 5);
			for (int j = 0; j < count; j++)
			{
				// A coin goes only on a passable cell that has a blocking tile directly below it.
				if (TileRegistry.IsBlocking(board.GetTileAt(x + j, y + 1)) && board.IsPassable(x + j, y, true))
				{
					PlaceTile(new Point(x + j, y), TileTypes.GoldCoin);
				}
			}
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void LoadFile(string path)
	{
		RecordFile file = new RecordFile();
		// Picks the loader by extension, ignoring case; any other extension is read by the
		// RecordFile constructor.
		if (EqualsWithComparison(GetFileExtension(path), ".fcpl", StringComparison.InvariantCultureIgnoreCase))
		{
			try
			{
				file = BinaryReaderHelpers._sg(path);
			}
			catch (Exception)
			{
				// On a failed read the error dialog reopens the file menu, and the current level
				// stays as it was.
				componentManager.HelpBalloon.ShowDialog(Strings._1g(95033), GameplayScene.DialogChoice.Yes);
				componentManager.HelpBalloon.SetCallbacks(ShowFileMenu, null, null);
				return;
			}
		}
		else if (EqualsWithComparison(GetFileExtension(path), ".fcpk5", StringComparison.InvariantCultureIgnoreCase))
		{
			try
			{
				file = LevelSerializer.LoadLevel(path)._ZW;
			}
			catch (Exception)
			{
				componentManager.HelpBalloon.ShowDialog(Strings._1g(95034), GameplayScene.DialogChoice.Yes);
				componentManager.HelpBalloon.SetCallbacks(ShowFileMenu, null, null);
				return;
			}
		}
		else if (EqualsWithComparison(GetFileExtension(path), ".fcpf", StringComparison.InvariantCultureIgnoreCase))
		{
			try
			{
				file = GameSaveFile.LoadFromFile(path)._ZW;
				// The first record's Level is set to 1 after loading.
				file.Records[0].Level = 1;
			}
			catch (Exception)
			{
				componentManager.HelpBalloon.ShowDialog(Strings._1g(95034), GameplayScene.DialogChoice.Yes);
				componentManager.HelpBalloon.SetCallbacks(ShowFileMenu, null, null);
				return;
			}
		}
		else
		{
			try
			{
				file = new RecordFile(path);
				// Files with IsVisible set are refused unless SettingsManager.IsAllowed.
				if (file.IsVisible && !SettingsManager.IsAllowed)
				{
					componentManager.HelpBalloon.ShowDialog(Strings._1g(95042), GameplayScene.DialogChoice.Yes);
					componentManager.HelpBalloon.SetCallbacks(ShowFileMenu, null, null);
					return;
				}
			}
			catch (Exception)
			{
				componentManager.HelpBalloon.ShowDialog(Strings._1g(95034), GameplayScene.DialogChoice.Yes);
				componentManager.HelpBalloon.SetCallbacks(ShowFileMenu, null, null);
				return;
			}
		}
		// Only a successful load gets here; it swaps the level, rebuilds slot queues, drops any
		// pending menu action, selects level 1 and resets moveCount.
		currentLevel = file;
		RebuildSlotQueues();
		pendingAction = null;
		SelectLevel(1);
		moveCount = 0;
	}

	private void UpdateRegionFlags()
	{
		Stopwatch stopwatch = CreateStopwatch();
		hasRegion = false;
		levelNumber = 0;
		// This pass reads every map before the scan below, which can break early, so levelNumber
		// is the highest Mode of all maps.
		foreach (TileMap item in currentLevel)
		{
			levelNumber = Math.Max(levelNumber, item.Mode);
		}
		foreach (TileMap item2 in currentLevel)
		{
			// hasRegion becomes true on the first map whose Mode exceeds 2 or that holds an active
			// trigger in cells 1-28 by 1-16.
			if (item2.Mode > 2)
			{
				hasRegion = true;
				break;
			}
			for (int x = 1; x <= 28 && !hasRegion; x++)
			{
				for (int y = 1; y <= 16 && !hasRegion; y++)
				{
					foreach (TileTypes tile in item2[x, y])
					{
						if (TileRegistry.IsActiveTrigger(tile))
						{
							hasRegion = true;
							break;
						}
					}
				}
			}
			if (hasRegion)
			{
				break;
			}
		}
		StopStopwatch(stopwatch);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void ShowFileMenu()
	{
		// Without permission and with no debugger attached, the menu offers a single entry.
		if (!SettingsManager.IsAllowed && !Debugger.IsAttached)
		{
			blockEditor.SetSelection(new string[1] { Strings._1g(95029) }, null);
		}
		else
		{
			blockEditor.SetSelection(new string[4] { Strings._1g(95018), Strings._1g(95029), Strings._1g(95021), Strings._1g(95022) }, null);
		}
		blockEditor.SetMargins(95035, 95036);
		blockEditor.StatusText = Strings._1g(95029);
		// The entry the user picks is handled by HandleSelectionCommitted.
		pendingAction = HandleSelectionCommitted;
	}
}
