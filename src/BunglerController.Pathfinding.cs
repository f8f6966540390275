/*
 * Chooses the bungler's next move by scoring reachable columns and rows around goalX, and adjusts
 * drawing and state when it lands, is trapped in a hole or moves along a rope. ComputeRoute first
 * bounds the walkable stretch of currentRow, leaving its left end in scanX and its right end in
 * digCounter. ScanVertical, ScanLeft and ScanRight then test goalX and each column of that stretch
 * for a way up or down. Every candidate goes through RecordStep, which keeps the cheapest cost in
 * bestCost and its direction in lastDirection, so the scans must follow ComputeRoute.
 */
using System;
using System.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal sealed partial class BunglerController : Actor
{
	private void ComputeRoute()
	{
		LodeRunner.Tiles.TileTypes tileTypes;
		// Walks left from goalX, stopping at column 1, in front of a blocking tile, or one step
		// onto a non-ladder, non-HHBar tile whose tile beneath is open and not a ladder, since
		// that edge ends the stretch.
		this.scanX = this.goalX;
		while (this.scanX > 1)
		{
			tileTypes = this.Map.GetTileTypeAt(this.scanX - 1, this.currentRow);
			if (this.IsBlockingTile(this.scanX - 1, this.currentRow))
			{
				break;
			}
			if (tileTypes != LodeRunner.Tiles.TileTypes.Ladder
				&& tileTypes != LodeRunner.Tiles.TileTypes.LadderBuried
				&& tileTypes != LodeRunner.Tiles.TileTypes.HHBar
				&& this.currentRow < BunglerController.ClimbAnimationIndex
				&& !this.IsBlockingTile(this.scanX - 1, this.currentRow + 1))
			{
				tileTypes = this.Map.GetTileTypeAt(this.scanX - 1, this.currentRow + 1);
				if (tileTypes != LodeRunner.Tiles.TileTypes.Ladder && tileTypes != LodeRunner.Tiles.TileTypes.LadderBuried)
				{
					this.scanX--;
					break;
				}
			}
			this.scanX--;
		}
		// Same walk to the right, stopping at ColumnLimit. Example: with goalX 5, plain floor and
		// a wall at column 8, digCounter ends at 7.
		for (this.digCounter = this.goalX; this.digCounter < BunglerController.ColumnLimit; this.digCounter++)
		{
			tileTypes = this.Map.GetTileTypeAt(this.digCounter + 1, this.currentRow);
			if (this.IsBlockingTile(this.digCounter + 1, this.currentRow))
			{
				return;
			}
			if (tileTypes != LodeRunner.Tiles.TileTypes.Ladder
				&& tileTypes != LodeRunner.Tiles.TileTypes.LadderBuried
				&& tileTypes != LodeRunner.Tiles.TileTypes.HHBar
				&& this.currentRow < BunglerController.ClimbAnimationIndex
				&& !this.IsBlockingTile(this.digCounter + 1, this.currentRow + 1))
			{
				tileTypes = this.Map.GetTileTypeAt(this.digCounter + 1, this.currentRow + 1);
				if (tileTypes != LodeRunner.Tiles.TileTypes.Ladder && tileTypes != LodeRunner.Tiles.TileTypes.LadderBuried)
				{
					this.digCounter++;
					return;
				}
			}
		}
	}

	private void ScanVertical()
	{
		LodeRunner.Tiles.TileTypes tileTypes;
		int num = 0;
		// A downward candidate exists only below ClimbAnimationIndex with an open tile beneath; it
		// is scored at the row FindFloorAbove stops on.
		if (this.currentRow < BunglerController.ClimbAnimationIndex && !this.IsBlockingTile(this.goalX, this.currentRow + 1))
		{
			num = this.FindFloorAbove(this.goalX);
			this.RecordStep(this.goalX, num, Actor.ActorAction.Down);
		}
		if (this.currentRow <= 1)
		{
			return;
		}
		tileTypes = this.Map.GetTileTypeAt(this.goalX, this.currentRow);
		// Standing on a ladder gives an upward candidate at the row FindFloorBelow returns.
		if (tileTypes == LodeRunner.Tiles.TileTypes.Ladder || tileTypes == LodeRunner.Tiles.TileTypes.LadderBuried)
		{
			num = this.FindFloorBelow(this.goalX);
			this.RecordStep(this.goalX, num, Actor.ActorAction.Up);
		}
	}

	private void ScanRight()
	{
		LodeRunner.Tiles.TileTypes tileTypes;
		int num = 0;
		// Visits columns from digCounter down to goalX + 1; goalX itself is left to ScanVertical.
		// The loop uses up digCounter, so a second call does nothing until ComputeRoute runs
		// again.
		while (this.digCounter > this.goalX)
		{
			if (this.currentRow < BunglerController.ClimbAnimationIndex && !this.IsBlockingTile(this.digCounter, this.currentRow + 1))
			{
				num = this.FindFloorAbove(this.digCounter);
				this.RecordStep(this.digCounter, num, Actor.ActorAction.Right);
			}
			if (this.currentRow > 1)
			{
				tileTypes = this.Map.GetTileTypeAt(this.digCounter, this.currentRow);
				if (tileTypes == LodeRunner.Tiles.TileTypes.Ladder || tileTypes == LodeRunner.Tiles.TileTypes.LadderBuried)
				{
					num = this.FindFloorBelow(this.digCounter);
					this.RecordStep(this.digCounter, num, Actor.ActorAction.Right);
				}
			}
			this.digCounter--;
		}
	}

	private void ScanLeft()
	{
		LodeRunner.Tiles.TileTypes tileTypes;
		int num = 0;
		// Mirror of ScanRight, visiting columns from scanX up to goalX - 1 and consuming scanX.
		while (this.scanX < this.goalX)
		{
			if (this.currentRow < BunglerController.ClimbAnimationIndex && !this.IsBlockingTile(this.scanX, this.currentRow + 1))
			{
				num = this.FindFloorAbove(this.scanX);
				this.RecordStep(this.scanX, num, Actor.ActorAction.Left);
			}
			if (this.currentRow > 1)
			{
				tileTypes = this.Map.GetTileTypeAt(this.scanX, this.currentRow);
				if (tileTypes == LodeRunner.Tiles.TileTypes.Ladder || tileTypes == LodeRunner.Tiles.TileTypes.LadderBuried)
				{
					num = this.FindFloorBelow(this.scanX);
					this.RecordStep(this.scanX, num, Actor.ActorAction.Left);
				}
			}
			this.scanX++;
		}
	}

	/// <summary>
	/// Candidates off climbProgress's row cost IndexBaseC plus the row difference when y is at or
	/// past climbProgress, or HalfScreenWidth plus it when short; same-row candidates cost
	/// IndexBaseA plus the column distance. Example: climbProgress 4, y 7 gives IndexBaseC + 3; y
	/// 4, x 2, goalX 6 gives IndexBaseA + 4.
	/// </summary>
	private void RecordStep(int x, int y, Actor.ActorAction action)
	{
		int num = 0;
		if (y != this.climbProgress)
		{
			if (y >= this.climbProgress)
			{
				num = BunglerController.IndexBaseC + (y - this.climbProgress);
			}
			else
			{
				num = BunglerController.HalfScreenWidth + (this.climbProgress - y);
			}
		}
		else if (x >= this.goalX)
		{
			num = BunglerController.IndexBaseA + (x - this.goalX);
		}
		else
		{
			num = BunglerController.IndexBaseA + (this.goalX - x);
		}
		// Only a strictly lower cost replaces the best, so on a tie the candidate recorded first
		// wins.
		if (num >= this.bestCost)
		{
			return;
		}
		this.bestCost = num;
		this.lastDirection = action;
	}

	/// <summary>
	/// Walks from currentRow toward row 1 while column x is ladder, returning the first non-ladder
	/// row, or num - 1 once a side column at num is blocking or ladder, or has an HHBar at num - 1,
	/// and num - 1 is below climbProgress; reaching row 1 returns 1.
	/// </summary>
	private int FindFloorBelow(int x)
	{
		LodeRunner.Tiles.TileTypes tileTypes;
		LodeRunner.Tiles.TileTypes tileTypes2;
		int num = 0;
		num = this.currentRow;
		while (num > 1)
		{
			tileTypes = this.Map.GetTileTypeAt(x, num);
			if (tileTypes != LodeRunner.Tiles.TileTypes.Ladder && tileTypes != LodeRunner.Tiles.TileTypes.LadderBuried)
			{
				return num;
			}
			if (x > 1)
			{
				tileTypes2 = this.Map.GetTileTypeAt(x - 1, num);
				tileTypes = this.Map.GetTileTypeAt(x - 1, num - 1);
				if ((this.IsBlockingTile(x - 1, num)
					|| tileTypes2 == LodeRunner.Tiles.TileTypes.Ladder
					|| tileTypes2 == LodeRunner.Tiles.TileTypes.LadderBuried
					|| tileTypes == LodeRunner.Tiles.TileTypes.HHBar)
					&& num - 1 < this.climbProgress)
				{
					return num - 1;
				}
			}
			if (x < BunglerController.ColumnLimit)
			{
				tileTypes2 = this.Map.GetTileTypeAt(x + 1, num);
				tileTypes = this.Map.GetTileTypeAt(x + 1, num - 1);
				if ((this.IsBlockingTile(x + 1, num)
					|| tileTypes2 == LodeRunner.Tiles.TileTypes.Ladder
					|| tileTypes2 == LodeRunner.Tiles.TileTypes.LadderBuried
					|| tileTypes == LodeRunner.Tiles.TileTypes.HHBar)
					&& num - 1 < this.climbProgress)
				{
					return num - 1;
				}
			}
			num--;
		}
		return num;
	}

	/// <summary>
	/// Walks from currentRow toward ClimbAnimationIndex, returning the first row whose next row in
	/// column x is blocking, or, on a non-EBrick tile at or past climbProgress, where a side column
	/// is blocking or ladder on the next row or holds an HHBar on this row; otherwise returns
	/// ClimbAnimationIndex.
	/// </summary>
	private int FindFloorAbove(int x)
	{
		LodeRunner.Tiles.TileTypes tileTypes;
		LodeRunner.Tiles.TileTypes tileTypes2;
		int num = 0;
		num = this.currentRow;
		while (num < BunglerController.ClimbAnimationIndex)
		{
			if (this.IsBlockingTile(x, num + 1))
			{
				return num;
			}
			tileTypes = this.Map.GetTileTypeAt(x, num);
			if (tileTypes != LodeRunner.Tiles.TileTypes.EBrick)
			{
				if (x > 1)
				{
					tileTypes = this.Map.GetTileTypeAt(x - 1, num + 1);
					tileTypes2 = this.Map.GetTileTypeAt(x - 1, num);
					if ((this.IsBlockingTile(x - 1, num + 1)
						|| tileTypes == LodeRunner.Tiles.TileTypes.Ladder
						|| tileTypes == LodeRunner.Tiles.TileTypes.LadderBuried
						|| tileTypes2 == LodeRunner.Tiles.TileTypes.HHBar)
						&& num >= this.climbProgress)
					{
						return num;
					}
				}
				if (x < BunglerController.ColumnLimit)
				{
					tileTypes = this.Map.GetTileTypeAt(x + 1, num + 1);
					tileTypes2 = this.Map.GetTileTypeAt(x + 1, num);
					if ((this.IsBlockingTile(x + 1, num + 1)
						|| tileTypes == LodeRunner.Tiles.TileTypes.Ladder
						|| tileTypes == LodeRunner.Tiles.TileTypes.LadderBuried
						|| tileTypes2 == LodeRunner.Tiles.TileTypes.HHBar)
						&& num >= this.climbProgress)
					{
						return num;
					}
				}
			}
			num++;
		}
		return num;
	}

	private void SnapFeetToFloor()
	{
		// Sets the vertical draw offset to one less than the top of the bounds.
		this.DrawOffset.Y = (float)(this.GetBounds().Y - 1);
	}

	private void SnapFeetToTile()
	{
		// Subtracting frame 0's top and the sprite origin makes the offset independent of where
		// that frame's image starts within its sheet.
		this.DrawOffset.Y = (this.GetBounds().Y - this.Sprite.GetFrameRect(0).Y - this.Sprite.OriginPosition.Y) - 1f;
	}

	private void AlignFeetToTile()
	{
		// Same calculation as SnapFeetToTile.
		this.DrawOffset.Y = (this.GetBounds().Y - this.Sprite.GetFrameRect(0).Y - this.Sprite.OriginPosition.Y) - 1f;
	}

	private void TrapInHole()
	{
		this.SetPosition(this.Position.X, this.Position.Y - 1);
		// Effects is saved and restored around SetState so the facing shown before trapping stays
		// the same.
		Microsoft.Xna.Framework.Graphics.SpriteEffects bi = this.Sprite.Effects;
		this.SetState(Actor.ActorState.StuckInHole, true);
		this.Sprite.Effects = bi;
		this.Sprite.IsLooping = true;
		this.Sprite.SetRange(0, 1);
		this.Action = Actor.ActorAction.None;
		// The time in the hole starts now, so the guard does not climb out on this same update.
		this.holeTimer = BunglerController.HoleDuration;
	}

	private void HandleFloorReached()
	{
		// Acts only once the animation reaches its last frame; earlier calls return with nothing
		// changed.
		if (this.Sprite.CurrentFrameIndex < this.Sprite.FrameTotal - 1)
		{
			return;
		}
		// Another bungler directly beneath blocks the move; the method returns with CanMove2
		// unchanged and retries on a later call.
		if (this.HasBunglerAt(this.Position.X, this.Position.Y + 1))
		{
			return;
		}
		if (base.CanFallDown())
		{
			this.BeginFall(0);
		}
		else
		{
			// With nothing to fall into, a zero Point is passed to AdvanceHorizontal.
			this.AdvanceHorizontal(default(Microsoft.Xna.Framework.Point));
		}
		this.CanMove2 = true;
	}

	/// <summary>
	/// DebuggerHidden keeps the debugger from stepping into this pass-through to base.OnReset.
	/// </summary>
	[DebuggerHidden]
	private void RelayMove(int x, int y)
	{
		base.OnReset(x, y);
	}

	private void RefreshView()
	{
		// The rope direction comes from the sprite's flip state through
		// GridHelpers.EffectsToDirection.
		this.UpdateRopeMovement(GridHelpers.EffectsToDirection(this.Sprite.Effects));
	}
}
