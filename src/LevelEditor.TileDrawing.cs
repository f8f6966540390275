/*
 * Draws the editor's tile grid and queues diagnostic text. DrawTiles visits every cell and draws
 * each tile type in it from the shared sprite texture. In the settings tool, solid tiles also show
 * their score through ShowFloatingSelection, which sets up the shared hudOverlay before drawing
 * it. LogDiagnostics queues red text lines about the cursor cell, the pending area and the stack
 * depth.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;

internal partial class LevelEditor : DrawableGameComponent, IRenderable
{
	[MethodImpl(MethodImplOptions.NoInlining)]
	private void LogDiagnostics()
	{
		// Nothing is queued unless the loading flag is set and the active state is playable.
		if (!SettingsStore.UseLoadingFlag || !this.activeState.IsPlayable)
		{
			return;
		}
		ColoredTextQueue.EnqueueRed(string.Format(Module.q<string>(48436755), this.cursorCell));
		if (this.HasPendingTiles)
		{
			Point location = GridHelpers.ToGridCell(this.cameraBounds.Location);
			ColoredTextQueue.EnqueueRed(string.Format(Module.q<string>(1929138143), new Rectangle(location.X, location.Y, this.cameraBounds.Width / GridHelpers.TileSize, this.cameraBounds.Height / GridHelpers.TileSize), this.finishedItems.Count()));
		}
		ColoredTextQueue.EnqueueRed(string.Format(Module.n<string>(267907736), this.currentLane.Count, MaxStackDepth));
		Rectangle boardBounds = GridHelpers.BoardBounds;
		// The cell description is added only when the pointer is on the board and the cursor cell
		// lies outside the camera bounds.
		if (!boardBounds.Contains(this.inputState.PointerPosition))
		{
			return;
		}
		Vector2 position = GridHelpers.GridCellToPosition(this.cursorCell);
		if (this.cameraBounds.Contains((int)position.X, (int)position.Y))
		{
			return;
		}
		string description = this.tileMap.DescribeCell(this.cursorCell.X, this.cursorCell.Y);
		if (description.Length > 0)
		{
			// An empty line separates the description from the lines queued above.
			ColoredTextQueue.EnqueueRed(string.Empty);
			ColoredTextQueue.EnqueueRed(description);
		}
	}

	private void DrawTiles()
	{
		// Cells are 1-based and run inclusively from 1 to Columns and from 1 to Rows.
		for (int x = 1; x <= GridHelpers.Columns; x++)
		{
			for (int y = 1; y <= GridHelpers.Rows; y++)
			{
				Vector2 position = GridHelpers.GridCellToPosition(x, y);
				// While tiles are pending, cells inside the camera rectangle are left undrawn.
				if (this.HasPendingTiles && this.cameraBounds.Contains(ConversionExtensions.Vector2ToPoint(position)))
				{
					continue;
				}
				foreach (TileTypes tileType in this.tileMap[x, y])
				{
					Tile tile = TileRules.GetRenderer(tileType);
					if (tile.IsLadder)
					{
						this.canvas.Draw(this.themeRenderer.spriteTexture, position, new Rectangle?(tile.GetBounds(this.tileMap.GetTileValue(x, y), true)), Color.White);
					}
					else
					{
						// Items and actors take the frame for a cell with terrain under them.
						this.canvas.Draw(this.themeRenderer.spriteTexture, position, new Rectangle?(tile.GetBounds(this.tileMap.IsBlockedAt(x, y))), Color.White);
					}
					if (this.currentTool == EditorTool.AdjustSettings && tile.IsSolid)
					{
						this.ShowFloatingSelection(x, y, this.tileMap.ScoreAt(x, y));
					}
				}
			}
		}
	}

	private void DrawTile(TileTypes tileType, int x, int y)
	{
		if (tileType == TileTypes.None)
		{
			return;
		}
		Tile tile = TileRules.GetRenderer(tileType);
		if (tile.IsLadder)
		{
			this.canvas.Draw(this.themeRenderer.spriteTexture, GridHelpers.GridCellToPosition(x, y), new Rectangle?(tile.GetBounds(this.tileMap.GetTileValue(x, y), true)), Color.White);
		}
		else
		{
			// Unlike DrawTiles, this method always draws non-ladder tiles with the frame used when
			// the cell is not blocked.
			this.canvas.Draw(this.themeRenderer.spriteTexture, GridHelpers.GridCellToPosition(x, y), new Rectangle?(tile.GetBounds(false)), Color.White);
		}
	}

	private void ShowFloatingSelection(int x, int y, int value)
	{
		int[] digits = ConversionExtensions.ToDigits(value, 0);
		Point position = ConversionExtensions.Vector2ToPoint(GridHelpers.GridCellToPosition(x, y));
		position.Y += 5;
		// This centres the digits in the tile. For example, with a TileSize of 32 and three digits
		// 8 wide, the offset is (32 - 24) / 2 = 4.
		position.X += (GridHelpers.TileSize - digits.Length * this.hudOverlay.TileSize.Width) / 2;
		// The hudOverlay is shared, so each call overwrites its columns, value and position.
		this.hudOverlay.ColumnCount = digits.Length;
		this.hudOverlay.Level = value;
		this.hudOverlay.X = position.X;
		this.hudOverlay.Y = position.Y;
		this.hudOverlay.Draw(this.canvas);
	}
}
