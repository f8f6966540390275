/*
 * Movement hooks for the guard actor: each override either stops motion by setting
 * Sprite.IsAdvancing (which the code comments say holds the current frame), hands off to the Actor
 * base, or nudges DrawOffset so the drawn sprite lines up with the grid. UpdateMovementState is
 * the main entry point. While the guard is StuckInHole, it defers to ResolveHoleEscape once
 * holeTimer reaches zero. Otherwise it runs a chain of blocking checks against other guards before
 * calling the base version. EnterHole and ResolveHoleEscape chain later steps by subscribing
 * handlers to the sprite's animation End and Update events.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Linq;
using LodeRunner.Tiles;

internal sealed partial class BunglerController : Actor
{
    /// <summary>
    /// Returns true at the first other guard that blocks, so later guards are not examined. It also
    /// sets Sprite.IsAdvancing as a side effect; if no guard matches, it returns false and leaves
    /// the sprite alone.
    /// </summary>
    private bool TouchesOtherRunner()
    {
        foreach (BunglerController other in Actors.OfType<BunglerController>())
        {
            // Comparing ActorId keeps the guard from colliding with itself.
            if (other.ActorId == ActorId)
                continue;

            // Only guards that climb, stand, run or run in goo are in the way.
            if (other.State != ActorState.ClimbLadder && other.State != ActorState.ClimbDownLadder && other.State != ActorState.Run
                && other.State != ActorState.RunInGoo && other.State != ActorState.Idle)
                continue;

            // A one-pixel strip along the edge facing the vertical move: the bottom when moving
            // down, otherwise the top.
            Rectangle bounds = GetBounds();
            // Rectangle.Bottom is Y + Height, so the bottom strip lies just outside the bounds.
            // For example, with Y 32 and Height 16 the strip sits at row 48 and touches a guard
            // whose top is 48.
            Rectangle edge = new Rectangle(bounds.X, Origin2.Y != 1 ? bounds.Top : bounds.Bottom, bounds.Width, 1);
            if (!edge.Intersects(other.GetBounds()))
                continue;

            // The guard holds its frame while the other is in the way.
            Sprite.IsAdvancing = true;
            return true;
        }

        return false;
    }

    protected override void MoveTowards(Point previous)
    {
        // The closure carries this guard and the offset, so the Update handler can use them on
        // later frames.
        MoveClosure closure = new MoveClosure();
        closure.Owner = this;
        closure.Offset = previous;

        base.MoveTowards(closure.Offset);

        // RunSequence is subscribed after the base move and then runs on every animation Update.
        Sprite.Subscribe(SpriteAnimation.AnimationEvent.Update, closure.RunSequence);
    }

    protected override void MoveBySpriteDirection(Point previous)
    {
        if (previous == Home)
        {
            // The nudge is 1 pixel after a non-idle state and 5 pixels after Idle. The sign
            // follows the facing: a flipped sprite idle at Home moves +5.
            int correction = (PreviousState != ActorState.Idle) ? 1 : 5;
            DrawOffset.X += (Sprite.Effects == SpriteEffects.FlipHorizontally) ? correction : -correction;
        }
    }

    protected override void CheckSurroundings(Point previous)
    {
        if (State == ActorState.HHBar)
        {
            // On a hand-over-hand bar, a downward move is held if the neighbouring cell holds a
            // guard overlapping its tile bounds. It is also held if a falling guard above that
            // cell has its bottom edge already in this row.
            if (previous == Down2 || previous == DownDirection)
            {
                if (HasBunglerAt(Position.X + previous.X, Position.Y)
                    && IntersectsTileBounds(Position.X + previous.X, Position.Y, true))
                {
                    Sprite.IsAdvancing = true;
                    return;
                }

                BunglerController layer = null;
                if (HasBunglerAt(Position.X + previous.X, Position.Y - 1, ref layer)
                    && layer.State == ActorState.Fall
                    && GridHelpers.ToGridCell(0, layer.GetBounds().Y + layer.GetBounds().Height).Y == Position.Y
                    && IntersectsTileBounds(Position.X + previous.X, Position.Y, false))
                {
                    Sprite.IsAdvancing = true;
                    return;
                }
            }
            else if (previous == Exit)
            {
                // On Exit, any guard in the cell below holds this one.
                if (HasBunglerAt(Position.X, Position.Y + 1))
                {
                    Sprite.IsAdvancing = true;
                    return;
                }
            }
        }

        base.CheckSurroundings(previous);
    }

    protected override void UpdateDrawOffset(Point previous)
    {
        Sprite.StartFrame = Sprite.FrameTotal;

        // The target is the cell's left pixel, plus one tile width when moving in DownDirection.
        float destination = GridHelpers.GridCellToPosition(Position.X, Position.Y).X
                + (previous == DownDirection ? GridHelpers.TileSize : 0);

        AlignDrawOffset(previous, destination);
    }

    private void EnterHole()
    {
        // The facing is read before SetState and written back after it, so the guard enters the
        // hole facing the same way.
        SpriteEffects direction = Sprite.Effects;

        SetState(ActorState.FallInHole, true);

        Sprite.Effects = direction;

        DropTile();

        // TrapInHole runs only when the fall animation ends.
        Sprite.Subscribe(SpriteAnimation.AnimationEvent.End, TrapInHole);
    }

    private void ResolveHoleEscape(Point previous)
    {
        HoleClosure closure = new HoleClosure();
        closure.Owner = this;
        closure.Offset = previous;

        // The closure is built first, but nothing happens unless the guard is stuck in a hole.
        if (State != ActorState.StuckInHole)
            return;

        // The non-short-circuit | checks both cells above, straight up and diagonally toward the
        // offset; either one blocking keeps the guard in the hole.
        if (TileRules.IsBlocking(Map.GetTileTypeAt(Position.X, Position.Y - 1))
            | TileRules.IsBlocking(Map.GetTileTypeAt(Position.X + closure.Offset.X, Position.Y - 1)))
            return;

        if (!CanMoveTo(Home))
            return;

        // A living guard will not climb into the cell directly above if a runner occupies it.
        if (!IsDead)
        {
            foreach (RunnerActor runner in Actors.OfType<RunnerActor>())
            {
                if (new Point(Position.X, Position.Y - 1) == runner.Position2)
                    return;
            }
        }

        TileTypes tile = Map.GetTileTypeAt(Position.X + closure.Offset.X, Position.Y - 1);

        bool canClimb = CanMoveTo(closure.Offset + Home);
        // While airborne, liquid, a trapdoor or rubble above the side cell also counts as
        // climbable.
        if (IsAirborne)
            canClimb |= tile == TileTypes.Liquid
                || tile == TileTypes.Trapdoor
                || Map.ContainsCell(TileFlag.Rubble, Position.X + closure.Offset.X, Position.Y - 1);

        // With the operator precedence, the guard stays put unless the side move is possible or
        // that cell is a Ladder or LadderBuried.
        if (!canClimb & !(tile == TileTypes.Ladder) && tile != TileTypes.LadderBuried)
            return;

        SetState(ActorState.ClimbOutOfHole, true);
        Sprite.Effects = GridHelpers.DirectionToEffects(closure.Offset);
        // MoveStep finishes the climb when the animation ends, while ChasePlayer runs on every
        // frame of it.
        Sprite.Subscribe(SpriteAnimation.AnimationEvent.End, closure.MoveStep);
        Sprite.Subscribe(SpriteAnimation.AnimationEvent.Update, closure.ChasePlayer);
    }

    protected override bool IsSuspended()
    {
        // A dead guard that is falling but held by IsAdvancing counts as suspended, before the
        // base rule is consulted.
        if (IsDead)
        {
            if (State == ActorState.Fall)
                if (Sprite.IsAdvancing)
                    return true;
        }

        return base.IsSuspended();
    }

    protected override void UpdateMovementState(Point previous)
    {
        BunglerController layer = null;

        if (State == ActorState.StuckInHole)
        {
            // The escape attempt waits for holeTimer to reach zero; until then the stuck guard
            // does nothing else.
            if (holeTimer == 0)
                ResolveHoleEscape(previous);
            return;
        }

        if (previous == Down2 || previous == DownDirection)
        {
            if (State != ActorState.Idle)
            {
                if (!base.CanFallDown())
                    return;

                // A non-idle guard that is free to fall is held only when it does not overlap the
                // next tile's bounds.
                if (!IntersectsTileBounds(Position.X + previous.X, Position.Y, true))
                    Sprite.IsAdvancing = true;
                return;
            }

            if (Map.GetTileTypeAt(Position.X, Position.Y) == TileTypes.HHBar)
            {
                if (!HasBunglerAt(Position.X + previous.X, Position.Y))
                    UpdateRopeMovement(GridHelpers.EffectsToDirection(Sprite.Effects));
                return;
            }

            // A guard in the next cell whose animation is past frame 19 blocks this one.
            if (HasBunglerAt(Position.X + previous.X, Position.Y, ref layer) && layer.Sprite.CurrentFrameIndex > 19)
            {
                Sprite.IsAdvancing = true;
                return;
            }

            if (IntersectsTileBounds(Position.X + previous.X, Position.Y, true))
            {
                Sprite.IsAdvancing = true;
                return;
            }
        }

        if (State == ActorState.Idle && PreviousState == ActorState.EnterPuzzle)
            return;

        if (IsSuspended())
        {
            layer = null;

            // Only the first matching position is examined: two cells ahead, then diagonally
            // above, then below the origin.
            if (HasBunglerAt(Position.X + previous.X * 2, Position.Y, ref layer))
            {
                // Blocking from two cells away happens only when that guard's origin-adjusted
                // position is exactly this guard's.
                if (layer.Position2.X + layer.Origin2.X == Position.X + Origin2.X
                    && layer.Position2.Y + layer.Origin2.Y == Position.Y)
                {
                    Sprite.IsAdvancing = true;
                    return;
                }
            }
            else if (HasBunglerAt(Position.X + previous.X, Position.Y - 1, ref layer))
            {
                if (layer.State != ActorState.Fall)
                {
                    Sprite.IsAdvancing = true;
                    return;
                }
            }
            else if (HasBunglerAt(Position.X + Origin2.X, Position.Y + 1, ref layer))
            {
                if (layer.State == ActorState.ClimbOutOfHole
                    || layer.State == ActorState.FallInHole
                    || layer.Level >= 10)
                {
                    Sprite.IsAdvancing = true;
                    return;
                }
            }
        }

        if (IsDead)
        {
            if (HasBunglerAt(Position.X + Origin2.X, Position.Y - 1, ref layer)
                && layer.State == ActorState.Fall
                && IsBlastedAt(Position.X + Origin2.X, Position.Y + 1))
            {
                if (IntersectsTileBounds(Position.X + previous.X, Position.Y, true))
                {
                    Sprite.IsAdvancing = true;
                    return;
                }
            }

            // A dead guard's direction is forced to LeftDirection unless its Origin2.X equals
            // Down2.X.
            if (Origin2.X != Down2.X)
                previous = LeftDirection;
        }

        if (previous == LeftDirection && !IsIdleOrDead())
        {
            // A pending Left action is consumed here: it holds one frame, clears, and the base
            // update is skipped.
            if (Action == ActorAction.Left)
            {
                Sprite.IsAdvancing = true;
                Action = ActorAction.None;
            }
            return;
        }

        base.UpdateMovementState(previous);
    }

    protected override void RunAlongFloor(Point previous, bool sliding)
    {
        if (State == ActorState.RunInGoo)
        {
            DrawOffset.X = GridHelpers.GridCellToPosition(Position.X, Position.Y).X;
            // The two offsets combine to −9 × previous.X, so with previous.X = 1 the sprite starts
            // 9 pixels left of the cell's X.
            DrawOffset.X += 11 * -previous.X;
            DrawOffset.X += 2 * previous.X;
            StartTransition(previous, ActorState.Run, 0);
            return;
        }

        if (State == ActorState.Idle)
        {
            // Sliding reverses the nudge: Down2 gives +4 when not sliding and −5 when sliding.
            if (!sliding)
                DrawOffset.X += previous == Down2 ? 4 : -4;
            else
                DrawOffset.X += previous == Down2 ? -5 : 5;
        }

        StartTransition(previous, ActorState.Run, 0);
    }
}
