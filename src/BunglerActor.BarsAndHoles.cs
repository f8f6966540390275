/*
 * Governs how this enemy actor reacts to neighbouring actors and tiles: it stops on contact with
 * certain others, nudges its drawing position, handles hanging bars, falls into holes and climbs
 * back out. Many checks end by setting Body.Running to true and returning. Further work runs
 * through animation callbacks. BeginMove runs move states on every frame, EnterHole calls
 * TrapInHole when its animation ends, and UpdateHoleEscape attaches climb and state callbacks.
 */
using System.Linq;

internal sealed partial class BunglerActor : Actor
{
	private bool ScanNearbyRunners()
	{
		foreach (BunglerActor item in Actors.OfType<BunglerActor>())
		{
			if (item.Slot == Slot)
			{
				continue;
			}
			// Only other actors in one of these five states count as obstacles; actors in any
			// other state are passed over.
			if (item.State != ActorState.ClimbLadder && item.State != ActorState.ClimbDownLadder && item.State != default(ActorState) && item.State != ActorState.RunInGoo && item.State != ActorState.Idle)
			{
				continue;
			}
			Microsoft.Xna.Framework.Rectangle rect = GetCollisionBox();
			// Builds a one-pixel strip along the leading edge. For example, a box at Y 10 with
			// height 20 moving with Direction.Y 1 gives a strip at y 30.
			int num = (Direction.Y != 1) ? rect.Top : rect.Bottom;
			rect = new Microsoft.Xna.Framework.Rectangle(rect.X, num, rect.Width, 1);
			if (!rect.Intersects(item.GetCollisionBox()))
			{
				continue;
			}
			Body.Running = true;
			return true;
		}
		return false;
	}

	protected override void BeginMove(Microsoft.Xna.Framework.Point b)
	{
		MoveContext context = new MoveContext();
		context.Owner = this;
		context.Offset = b;
		base.BeginMove(context.Offset);
		Body.Subscribe(SpriteAnimator.AnimationEvent.Update, context.RunMoveStates);
	}

	protected override void OnStep2(Microsoft.Xna.Framework.Point b)
	{
		if (b == HomePosition)
		{
			// Coming from Idle nudges the sprite 5 pixels, any other state 1 pixel. A horizontally
			// flipped sprite moves right, otherwise left.
			int amount = (LastState != ActorState.Idle) ? 1 : 5;
			DrawOffset.X += ((Body.Effects == Microsoft.Xna.Framework.Graphics.SpriteEffects.FlipHorizontally) ? amount : (-amount));
		}
	}

	protected override void UpdateHangingBar(Microsoft.Xna.Framework.Point b)
	{
		if (State == ActorState.HHBar)
		{
			BunglerActor other = null;
			if (b == HomePoint || b == LeftDirection)
			{
				if (IsBlockedAt(Position.X + b.X, Position.Y) && IntersectsTileAt(Position.X + b.X, Position.Y, true))
				{
					Body.Running = true;
					return;
				}
				// Another actor one row up in the target column is falling, and the bottom of its
				// box lies in this actor's row.
				if (TryGetBunglerAt(Position.X + b.X, Position.Y - 1, ref other) && other.State == ActorState.Fall && GridHelper.PixelToCell(0, other.GetCollisionBox().Y + other.GetCollisionBox().Height).Y == Position.Y && IntersectsTileAt(Position.X + b.X, Position.Y, true))
				{
					Body.Running = true;
					return;
				}
				if (TryGetBunglerAt(Position.X + b.X, Position.Y + 1, ref other) && other.State == ActorState.Fall && IntersectsTileAt(Position.X + b.X, Position.Y, false))
				{
					Body.Running = true;
					return;
				}
			}
			else if (b == MoveDown)
			{
				// When active with rubble below, a zero move is applied instead of stepping down.
				if (IsActive && Map.HasFlag(TileFlag.Rubble, Position.X, Position.Y + 1))
				{
					ApplyMove(default(Microsoft.Xna.Framework.Point));
					return;
				}
				if (IsBlockedAt(Position.X, Position.Y + 1))
				{
					Body.Running = true;
					return;
				}
			}
		}
		base.UpdateHangingBar(b);
	}

	protected override void OnMoveEnd(Microsoft.Xna.Framework.Point b)
	{
		Body.StartIndex = 0;
		// Pixel edge to snap to: the cell's left pixel plus 24 for LeftDirection, minus 2 for any
		// other direction.
		float x = GridHelper.CellToPixel(Position.X, Position.Y).X + ((b == LeftDirection) ? 24 : (-2));
		SnapToSide(b, x);
	}

	private void EnterHole()
	{
		// The facing is saved and restored around the animation change so the fall keeps its
		// direction.
		Microsoft.Xna.Framework.Graphics.SpriteEffects effects = Body.Effects;
		ChangeAnimation(ActorState.FallInHole, true);
		Body.Effects = effects;
		DropTile();
		Body.Subscribe(SpriteAnimator.AnimationEvent.End, TrapInHole);
	}

	private void UpdateHoleEscape(Microsoft.Xna.Framework.Point b)
	{
		HoleExitContext context = new HoleExitContext();
		context.Actor = this;
		context.Direction = b;
		if (State != ActorState.StuckInHole)
		{
			return;
		}
		BunglerActor other = null;
		// Escape waits while a different actor, not itself stuck, shares this cell.
		if (TryGetBunglerAt(Position.X, Position.Y, ref other) && other.State != ActorState.StuckInHole)
		{
			return;
		}
		// Both tiles above, straight up and diagonally toward Direction, are checked; either one
		// blocking stops the climb.
		if (TileRegistry.IsBlocking(Map.GetTileType(Position.X, Position.Y - 1)) | TileRegistry.IsBlocking(Map.GetTileType(Position.X + context.Direction.X, Position.Y - 1)))
		{
			return;
		}
		if (!CanMoveInto(HomePosition))
		{
			return;
		}
		if (!IsDisabled)
		{
			foreach (RunnerCharacter runner in Actors.OfType<RunnerCharacter>())
			{
				// A runner directly above blocks the exit unless this actor is disabled.
				if (new Microsoft.Xna.Framework.Point(Position.X, Position.Y - 1) == runner.Location)
				{
					return;
				}
			}
		}
		LodeRunner.Tiles.TileTypes tileTypes = Map.GetTileType(Position.X + context.Direction.X, Position.Y - 1);
		bool flag = CanMoveInto(context.Direction + HomePosition);
		if (IsActive)
		{
			flag = (tileTypes == LodeRunner.Tiles.TileTypes.Liquid || tileTypes == LodeRunner.Tiles.TileTypes.Trapdoor || Map.HasFlag(TileFlag.Rubble, Position.X + context.Direction.X, Position.Y - 1)) | flag;
		}
		if (!flag && tileTypes != LodeRunner.Tiles.TileTypes.Ladder && tileTypes != LodeRunner.Tiles.TileTypes.LadderBuried)
		{
			return;
		}
		ChangeAnimation(ActorState.ClimbOutOfHole, true);
		Body.Effects = GridHelper.ToFlip(context.Direction);
		Body.Subscribe(SpriteAnimator.AnimationEvent.End, context.UpdateClimb);
		Body.Subscribe(SpriteAnimator.AnimationEvent.Update, context.UpdateState);
	}

	protected override bool IsStanding()
	{
		// A disabled actor that is falling but has Running set is treated as standing.
		if (IsDisabled && State == ActorState.Fall && Body.Running)
		{
			return true;
		}
		return base.IsStanding();
	}
}
