/*
 * Chooses a bungler actor's action each time it is called, and plans its route toward a target
 * cell. DecideNextAction picks between CollectTool and None from what the actor carries, its
 * state, the tiles around it and a random draw. TrackNearestCollectible puts a target cell into
 * FrameCounter and ScratchValue, either an interactable runner's location or the level's target
 * point. It then calls MoveTowardTarget, which tries a step toward a runner in the actor's own
 * cell, then a straight walk along the current row, and otherwise scans the row's reachable span
 * before the three planning calls. LastX and LastY are read as the actor's current cell
 * throughout.
 */
using System.Linq;
using Microsoft.Xna.Framework;

internal sealed partial class BunglerActor : Actor
{
	private void DecideNextAction()
	{
		// With nothing carried, CollectTool is only possible when gold lies at the actor's cell; a
		// reachable ladder returns early and leaves CurrentAction as it was.
		if (carriedTile == LodeRunner.Tiles.TileTypes.Nothing)
		{
			if (!TileRegistry.IsGold(Map.GetObjectAt(Position.X, Position.Y)))
			{
				CurrentAction = ActorCommand.None;
				return;
			}

			if (IsDisabled && State == ActorState.Fall && TileRegistry.IsGold(Map.GetObjectAt(Position.X, Position.Y)))
			{
				CurrentAction = ActorCommand.CollectTool;
				return;
			}

			if (!CanMoveTo())
			{
				CurrentAction = ActorCommand.None;
				return;
			}

			if (base.CanReachLadder())
			{
				return;
			}

			// Random gate: CollectTool only when the draw is under 1638; the carrying branch below
			// uses 364, so there CollectTool is chosen less often for the same draw range.
			if (NextBelow(PhotonNetworkComponent.RandomSource, 32767) < 1638)
			{
				CurrentAction = ActorCommand.CollectTool;
				return;
			}

			CurrentAction = ActorCommand.None;
			return;
		}

		// While carrying, a falling, hole or active rope-trap state, a solid tile in or under the
		// actor's cell, or an HHBar cell rules out CollectTool before any random draw.
		if (State == ActorState.Fall)
		{
			CurrentAction = ActorCommand.None;
		}
		else if (State == ActorState.StuckInHole)
		{
			CurrentAction = ActorCommand.None;
		}
		else if (State == ActorState.ClimbOutOfHole)
		{
			CurrentAction = ActorCommand.None;
		}
		else if (State == ActorState.FallInHole)
		{
			CurrentAction = ActorCommand.None;
		}
		else if (State == ActorState.StuckInRopeTrap && IsActive)
		{
			CurrentAction = ActorCommand.None;
		}
		else if (IsTileSolidAt(Position.X, Position.Y))
		{
			CurrentAction = ActorCommand.None;
		}
		else if (IsTileSolidAt(Position.X, Position.Y + 1))
		{
			CurrentAction = ActorCommand.None;
		}
		else if (Map.GetTileAt(Position.X, Position.Y) == LodeRunner.Tiles.TileTypes.HHBar)
		{
			CurrentAction = ActorCommand.None;
		}
		else if (NextBelow(PhotonNetworkComponent.RandomSource, 32767) >= 364)
		{
			CurrentAction = ActorCommand.None;
		}
		else
		{
			CurrentAction = ActorCommand.CollectTool;
		}
	}
	private void TrackNearestCollectible()
	{
		bool specialBlockFound = false;
		// Each interactable runner triggers its own planning pass on the shared target fields, so
		// with several runners the last one's pass runs last.
		foreach (RunnerCharacter player in Actors.OfType<RunnerCharacter>())
		{
			if (player.IsInteractable())
			{
				FrameCounter = player.Location.X;
				ScratchValue = player.Location.Y;
				MoveTowardTarget();
				specialBlockFound = true;
			}
		}

		// With no interactable runner, the level's target point becomes the target cell.
		if (!specialBlockFound)
		{
			FrameCounter = Level.TargetPoint.X;
			ScratchValue = Level.TargetPoint.Y;
			MoveTowardTarget();
		}
	}
	private void MoveTowardTarget()
	{
		if (TryFindPathToTarget())
		{
			return;
		}

		if (CanStepOntoTile())
		{
			return;
		}

		ScanLadderPath();
		PlanVerticalMoves();
		PlanLeftwardMoves();
		PlanRightwardMoves();
	}
	private bool TryFindPathToTarget()
	{
		// Only acts when the target cell is the actor's own cell, meaning a runner shares its
		// square.
		if (FrameCounter != LastX)
		{
			return false;
		}

		if (ScratchValue != LastY)
		{
			return false;
		}

		Rectangle target = new Rectangle();
		Rectangle startingBounds = new Rectangle();
		int obstaclePositionY = 0, playerPositionY = 0, playerPositionX = 0, obstaclePositionX = 0;
		foreach (RunnerCharacter playerObstacle in Actors.OfType<RunnerCharacter>())
		{
			if (!playerObstacle.IsInteractable())
			{
				continue;
			}

			if (playerObstacle.Location == new Point(FrameCounter, ScratchValue))
			{
				startingBounds = playerObstacle.GetCollisionBox();
				break;
			}
		}

		// startingBounds starts as an empty rectangle, so still being Empty means no interactable
		// runner stands at the target cell.
		if (startingBounds == Rectangle.Empty)
		{
			return false;
		}

		target = GetCollisionBox();
		obstaclePositionY = (startingBounds.Bottom - startingBounds.Top) / 2 + startingBounds.Top;
		obstaclePositionX = (startingBounds.Right - startingBounds.Left) / 2 + startingBounds.Left;
		playerPositionY = (target.Bottom - target.Top) / 2 + target.Top;
		playerPositionX = (target.Right - target.Left) / 2 + target.Left;
		// Compares center offsets; ties go horizontal, and equal X centers give Left. Example:
		// runner center (40,20) and own center (30,28) give |-8| <= |10|, so Right.
		if (AbsoluteValue(obstaclePositionY - playerPositionY) <= AbsoluteValue(obstaclePositionX - playerPositionX))
		{
			if (obstaclePositionX > playerPositionX)
			{
				QueuedAction = ActorCommand.Right;
			}
			else
			{
				QueuedAction = ActorCommand.Left;
			}
		}
		else if (obstaclePositionY <= playerPositionY)
		{
			QueuedAction = ActorCommand.Up;
		}
		else
		{
			QueuedAction = ActorCommand.Down;
		}

		SavedTimer = 0;
		return true;
	}
	private bool CanStepOntoTile()
	{
		// Only handles a target on the actor's row; being already at the target column queues
		// None.
		if (LastY == ScratchValue)
		{
			int startX = LastX;
			LodeRunner.Tiles.TileTypes tile = LodeRunner.Tiles.TileTypes.Nothing;
			if (startX == FrameCounter)
			{
				QueuedAction = ActorCommand.None;
				return true;
			}

			if (startX < FrameCounter)
			{
				// Walks one column at a time up to FrameCounter. Ladder, buried-ladder and HHBar
				// cells, and every cell when the row is at or past DefaultDelay, pass without a
				// floor check. Other cells fail when the cell below is Nothing, Liquid, Trapdoor
				// or a flagged PhazeExit. Example: LastX 3 and FrameCounter 6 check columns 4, 5
				// and 6.
				do
				{
					startX++;
					tile = Map.GetTileAt(startX, LastY);
					if (tile == LodeRunner.Tiles.TileTypes.Ladder)
					{
						continue;
					}

					if (tile == LodeRunner.Tiles.TileTypes.LadderBuried)
					{
						continue;
					}

					if (tile == LodeRunner.Tiles.TileTypes.HHBar)
					{
						continue;
					}

					if (LastY >= DefaultDelay)
					{
						continue;
					}

					tile = Map.GetTileAt(startX, LastY + 1);
					if (tile == LodeRunner.Tiles.TileTypes.Nothing)
					{
						return false;
					}

					if (tile == LodeRunner.Tiles.TileTypes.Liquid)
					{
						return false;
					}

					if (tile == LodeRunner.Tiles.TileTypes.Trapdoor)
					{
						return false;
					}

					if (tile == LodeRunner.Tiles.TileTypes.PhazeExit && Map.HasFlag(TileFlag.DontDraw, startX, LastY))
					{
						return false;
					}
				}
				while (startX < FrameCounter);

				// The loop leaves startX equal to FrameCounter, so the move is queued to the
				// target column.
				QueueMove(startX, LastY, ActorCommand.Right);
				return true;
			}

			// Leftward mirror of the walk above, ending with startX at FrameCounter.
			do
			{
				startX--;
				tile = Map.GetTileAt(startX, LastY);
				if (tile == LodeRunner.Tiles.TileTypes.Ladder)
				{
					continue;
				}

				if (tile == LodeRunner.Tiles.TileTypes.LadderBuried)
				{
					continue;
				}

				if (tile == LodeRunner.Tiles.TileTypes.HHBar)
				{
					continue;
				}

				if (LastY >= DefaultDelay)
				{
					continue;
				}

				tile = Map.GetTileAt(startX, LastY + 1);
				if (tile == LodeRunner.Tiles.TileTypes.Nothing)
				{
					return false;
				}

				if (tile == LodeRunner.Tiles.TileTypes.Liquid)
				{
					return false;
				}

				if (tile == LodeRunner.Tiles.TileTypes.Trapdoor)
				{
					return false;
				}

				if (tile == LodeRunner.Tiles.TileTypes.PhazeExit && Map.HasFlag(TileFlag.DontDraw, startX, LastY + 1))
				{
					return false;
				}
			}
			while (startX > FrameCounter);

			QueueMove(startX, LastY, ActorCommand.Left);
			return true;
		}

		return false;
	}
	private void ScanLadderPath()
	{
		// Scans left from the actor's column. It stops before a blocking cell, or steps onto the
		// first plain cell whose cell below is neither a ladder nor blocking, so PendingCount ends
		// on that drop column; column 1 bounds the scan. Example: LastX 5, cells below 4 and 3
		// blocking, below 2 open, gives PendingCount 2.
		PendingCount = LastX;
		while (true)
		{
			LodeRunner.Tiles.TileTypes tile = Map.GetTileAt(PendingCount - 1, LastY);
			if (IsBlockingTile(PendingCount - 1, LastY))
			{
				break;
			}

			if (tile != LodeRunner.Tiles.TileTypes.Ladder
				&& tile != LodeRunner.Tiles.TileTypes.LadderBuried
				&& tile != LodeRunner.Tiles.TileTypes.HHBar
				&& LastY < DefaultDelay)
			{
				tile = Map.GetTileAt(PendingCount - 1, LastY + 1);
				if (tile != LodeRunner.Tiles.TileTypes.Ladder
					&& tile != LodeRunner.Tiles.TileTypes.LadderBuried
					&& !IsBlockingTile(PendingCount - 1, LastY + 1))
				{
					PendingCount--;
					break;
				}
			}

			PendingCount--;
			if (PendingCount <= 1)
			{
				break;
			}
		}

		// Same scan rightward into RetryCount, bounded by HangOffset; it returns instead of
		// breaking since nothing follows.
		RetryCount = LastX;
		while (RetryCount < HangOffset)
		{
			LodeRunner.Tiles.TileTypes tile = Map.GetTileAt(RetryCount + 1, LastY);
			if (IsBlockingTile(RetryCount + 1, LastY))
			{
				return;
			}

			if (tile != LodeRunner.Tiles.TileTypes.Ladder
				&& tile != LodeRunner.Tiles.TileTypes.LadderBuried
				&& tile != LodeRunner.Tiles.TileTypes.HHBar
				&& LastY < DefaultDelay)
			{
				tile = Map.GetTileAt(RetryCount + 1, LastY + 1);
				if (tile != LodeRunner.Tiles.TileTypes.Ladder
					&& tile != LodeRunner.Tiles.TileTypes.LadderBuried
					&& !IsBlockingTile(RetryCount + 1, LastY + 1))
				{
					RetryCount++;
					return;
				}
			}

			RetryCount++;
		}
	}
}
