/*
 * Detects when this actor overlaps a runner and switches it into an eating animation, and
 * overrides the base rules for falling, acting, burial and hole escape. ResolveState first filters
 * on the actor's own state and frame, then checks each runner and captures the first one whose
 * shrunken collision box overlaps. The other members read State, Body frame indices and map tiles
 * or flags to adjust the base checks.
 */
using System.Linq;
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;

internal sealed partial class BunglerActor : Actor
{
	public int Column
	{
		get
		{
			return InitialOffset;
		}
	}

	/// <summary>
	/// States listed with a bare break always go on to the runner scan; CrossLadders and FallInHole
	/// skip it during certain frames; Fall goes on only when disabled; any other state returns at
	/// once.
	/// </summary>
	private void ResolveState()
	{
		switch (State)
		{
			case ActorState.Run:
			case ActorState.HHBar:
			case ActorState.ClimbLadder:
			case ActorState.ClimbDownLadder:
			case ActorState.Idle:
			case ActorState.BuriedUnderRocks:
			case ActorState.RunInGoo:
			case ActorState.ClimbOutOfHole:
			case ActorState.StuckInHole:
				break;
			case ActorState.CrossLadders:
				if (Body.DisplayIndex >= 5 && Body.DisplayIndex <= 7)
				{
					return;
				}
				break;
			case ActorState.Fall:
				if (!IsDisabled)
				{
					return;
				}
				break;
			case ActorState.FallInHole:
				if (Body.DisplayIndex >= 4 && Body.DisplayIndex <= 6)
				{
					return;
				}
				break;
			default:
				return;
		}

		// At most one runner is captured per call, since every capture path returns.
		foreach (var runner in Actors.OfType<RunnerCharacter>())
		{
			if (!runner.CanMoveFreely())
			{
				continue;
			}

			// A runner with a smaller Y is skipped unless this actor is climbing down a ladder.
			if (runner.Location.Y < Position.Y && State != ActorState.ClimbDownLadder)
			{
				continue;
			}

			if (CanHang() && runner.Location != Position)
			{
				continue;
			}

			if (State == ActorState.ClimbOutOfHole && runner.StartPosition.X != Position.X)
			{
				continue;
			}

			if (runner.State == ActorState.Fall)
			{
				if (IsDisabled)
				{
					continue;
				}

				if (State != ActorState.FallInHole && State != ActorState.StuckInHole)
				{
					continue;
				}
			}

			if (runner.Location == Position && CanPassAt(Position.X, Position.Y))
			{
				continue;
			}

			// Inflate with negative amounts trims each side. For example, with a frame width of 25
			// and shrink 0.3, 7.5 truncates to 7, so the box loses 7 on the left and 7 on the
			// right.
			var box = GetCollisionBox();
			decimal shrink = 0.3m;

			if (State == ActorState.RunInGoo)
			{
				shrink = 0.40m;
			}

			if (State == ActorState.ClimbLadder || State == ActorState.ClimbDownLadder)
			{
				shrink = 0.50m;
			}

			box.Inflate(
				(int)(-((decimal)Body.GetCurrentFrameRect().Width * shrink)),
				(int)(-((decimal)Body.GetCurrentFrameRect().Height * shrink)));

			var runnerBox = runner.GetCollisionBox();

			// During ThrowGoo frames 7 to 9, the runner box's left edge moves right by frame 6's
			// width and its right edge stays put.
			if (runner.State == ActorState.ThrowGoo
				&& runner.Body.DisplayIndex >= 7
				&& runner.Body.DisplayIndex <= 9)
			{
				var frame = runner.Body.GetFrameRect(6);

				runnerBox.X += frame.Width;
				runnerBox.Width -= frame.Width;
			}

			if (!box.Intersects(runnerBox))
			{
				continue;
			}

			// State is tested again after ChangeAnimation, so the animation chosen here decides
			// which alignment and end-of-animation callback follow.
			SetTilePosition(runner.Location.X, runner.Location.Y);

			var cell = GridHelper.VectorToCell(DrawOffset);

			if (State == ActorState.HHBar && Map.GetTile(cell.X, cell.Y) == TileTypes.HHBar)
			{
				ChangeAnimation(ActorState.EatRunnerOnMonkeyBar, true);
			}
			else
			{
				ChangeAnimation(ActorState.EatRunner, true);
			}

			runner.HandleLedgeDrop();
			Audio.Play(5011);

			if (State == ActorState.EatRunnerOnMonkeyBar)
			{
				DrawOffset.X = runner.GetCollisionBox().X - 3;
				Body.Subscribe(SpriteAnimator.AnimationEvent.End, MoveToCurrentTarget);
				return;
			}

			SnapToSide(HomePoint, runner.GetCollisionBox().X + 2);
			SnapToSide(MoveDown, runner.GetCollisionBox().Bottom);
			Body.Subscribe(SpriteAnimator.AnimationEvent.End, UpdateFallingMotion);
			return;
		}
	}

	protected override bool CanFall2()
	{
		if (State == ActorState.StuckInRopeTrap)
		{
			return false;
		}

		return base.CanFall2();
	}

	protected override bool CanAct2()
	{
		// This rope-trap case must come first, so that it returns true before the ladder, hole and
		// puzzle checks can refuse.
		if (IsActive
			&& State == ActorState.StuckInRopeTrap
			&& Body.DisplayIndex < ClimbThreshold
			&& Body.RepeatCount == 0)
		{
			return true;
		}

		if (IsTileSolidAt(Position.X, Position.Y) && State == ActorState.ClimbLadder)
		{
			return false;
		}

		if (State == ActorState.ClimbDownLadder)
		{
			return false;
		}

		if (State == ActorState.EnterPuzzle)
		{
			return false;
		}

		if (State == ActorState.FallInHole && Body.DisplayIndex < 7)
		{
			return false;
		}

		return base.CanAct2();
	}

	protected override void StartBefuddled()
	{
		DropTile();
		base.StartBefuddled();
	}

	/// <summary>
	/// A ladder below always counts as ground; the solid-type tiles count only while their Solid
	/// flag is set.
	/// </summary>
	private bool IsOnSolidGround()
	{
		if (!IsActive)
		{
			return false;
		}

		var below = Map.GetTile(Position.X, Position.Y + 1);

		switch (below)
		{
			case TileTypes.Ladder:
			case TileTypes.HiddenLadder:
				return true;
			case TileTypes.Solid:
			case TileTypes.Blastable:
			case TileTypes.Goo:
			case TileTypes.Phaze:
			case TileTypes.PhazeExit:
				return Map.HasFlag(TileFlag.Solid, Position.X, Position.Y + 1);
			default:
				return false;
		}
	}

	protected override void StartBuriedUnderRocks()
	{
		base.StartBuriedUnderRocks();

		// Without ground below, the actor's own cell is flagged Solid, and MarkLevelFinished is
		// registered on frame 11 after RemoveCallbacks(4).
		if (IsActive && !IsOnSolidGround())
		{
			Map.SetFlag(TileFlag.Solid, Position.X, Position.Y);
			Body.RemoveCallbacks(4);
			Body.OnFrame(11, MarkLevelFinished);
		}
	}

	protected override void CheckBurial()
	{
		if (!IsActive)
		{
			base.CheckBurial();
			return;
		}

		if (State == ActorState.BuriedUnderRocks && !IsOnSolidGround())
		{
			return;
		}

		if (State == ActorState.ClimbOutOfHole
			&& Map.HasFlag(TileFlag.Rubble, Position.X, Position.Y)
			&& Body.DisplayIndex >= HangOffset)
		{
			TargetPosition = Position;
			return;
		}

		// Point.Zero means no target. Burial checks are held while the actor stays on its target;
		// once it moves, the target is cleared and the base check runs.
		if (TargetPosition != Point.Zero)
		{
			if (Position == TargetPosition)
			{
				return;
			}

			TargetPosition = Point.Zero;
		}

		base.CheckBurial();
	}

	private bool CanHang()
	{
		switch (State)
		{
			case ActorState.ClimbLadder:
			case ActorState.ClimbDownLadder:
			case ActorState.HHBar:
				if (Body.IsRunning)
				{
					// While running in a ladder or bar state, the result depends on whether the
					// next cell along Direction can be grabbed.
					return CanGrabAt(Position.X + Direction.X, Position.Y + Direction.Y);
				}
				break;
		}

		return Body.IsRunning;
	}

	private bool IsBlockingTile(int x, int y)
	{
		var tile = Map.GetTile(x, y);

		// A blastable tile that is already blasted or phazed does not block a disabled actor.
		if (IsDisabled
			&& tile == TileTypes.Blastable
			&& Map.HasFlag(TileFlag.BlastedOrPhazed, x, y))
		{
			return false;
		}

		return tile == TileTypes.Blastable
			|| tile == TileTypes.Solid
			|| tile == TileTypes.Goo
			|| tile == TileTypes.Phaze
			|| tile == TileTypes.PhazeExit;
	}

	/// <summary>
	/// A countdown that runs only while StuckInHole. With HoleDuration 3, successive calls return
	/// true with the count at 3, 2 and 1; the fourth call reaches 0, decrements LastY and returns
	/// false.
	/// </summary>
	private bool TryEscapeHole()
	{
		if (State != ActorState.StuckInHole)
		{
			return false;
		}

		if (HoldCount == 0)
		{
			HoldCount = HoleDuration;
			return true;
		}

		HoldCount--;

		if (HoldCount != 0)
		{
			return true;
		}

		LastY--;
		return false;
	}
}
