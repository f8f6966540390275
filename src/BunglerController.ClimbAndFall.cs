/*
 * Overrides the falling, climbing, respawn and animation hooks of Actor for a bungler so that it
 * reacts to other bunglers and to blasted cells. Most overrides look up another BunglerController
 * in a neighbouring cell with HasBunglerAt. When that neighbour is in the way, they set
 * Sprite.IsAdvancing and return before the base logic runs. Several paths move the actor one cell
 * and call EnterHole. BeginFall stores Origin, and Respawn later compares it with Position.
 */
using System;
using System.Linq;
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;

internal sealed partial class BunglerController : Actor
{
    /// <summary>
    /// Returns false to prevent a fall, and otherwise defers to the base rule. A Befuddled bungler
    /// never falls. A dead one resting on another bungler stays put if any RunnerActor shares its
    /// Position2.Y, or if the bungler below is Idle or Fall.
    /// </summary>
    protected override bool CanFallDown()
    {
        if (State == ActorState.Befuddled)
        {
            return false;
        }

        if (IsDead)
        {
            BunglerController below = null;
            if (HasBunglerAt(Position.X, Position.Y + 1, ref below))
            {
                foreach (RunnerActor runner in Actors.OfType<RunnerActor>())
                {
                    if (runner.Position2.Y == Position2.Y)
                    {
                        return false;
                    }
                }

                if (below.State == ActorState.Idle || below.State == ActorState.Fall)
                {
                    return false;
                }
            }
        }

        // An airborne bungler stays put when its cell is blasted but the map still holds a Solid
        // tile there, and another bungler is directly below.
        if (IsAirborne
            && IsBlastedAt(Position.X, Position.Y)
            && Map.ContainsCell(TileFlag.Solid, Position.X, Position.Y)
            && HasBunglerAt(Position.X, Position.Y + 1))
        {
            return false;
        }

        return base.CanFallDown();
    }

    protected override void RefreshAnimation()
    {
        ActorState state = State;
        // States whose integer value is above 5 qualify only as Idle or RunInGoo. Lower values
        // qualify only as the default state or CrossLadders.
        bool canDrop = (int)state > 5
            ? state == ActorState.Idle || state == ActorState.RunInGoo
            : state == default(ActorState) || state == ActorState.CrossLadders;

        if (canDrop && IsBlastedAt(Position.X, Position.Y + 1) && base.CanFallDown())
        {
            // Steps one cell against the facing direction taken from the sprite effects. For
            // example, with a direction X of 1 and Position.X of 7, the actor is placed at 6
            // before EnterHole.
            SetPosition(Position.X - GridHelpers.EffectsToDirection(Sprite.Effects).X, Position.Y);
            EnterHole();
            return;
        }

        base.RefreshAnimation();
    }

    /// <summary>
    /// Only a falling bungler gets special handling here. Every other state uses the base respawn.
    /// </summary>
    protected override void Respawn()
    {
        if (State != ActorState.Fall)
        {
            base.Respawn();
            return;
        }

        BunglerController below = null;
        // A bungler below that is not stuck and overlaps the next tile makes this one wait. If
        // this one's own cell is also blocked, it starts a ladder climb through the Home branch.
        if (HasBunglerAt(Position.X, Position.Y + 1, ref below)
            && below.State != ActorState.StuckInHole
            && IntersectsTileBounds(Position.X, Position.Y + 1, true))
        {
            Sprite.IsAdvancing = true;
            if (IsBlockedAt(Position.X, Position.Y))
            {
                ProcessClimbStep(Home);
            }
            return;
        }

        if (Map.GetTileTypeAt(Position.X, Position.Y) != TileTypes.Blastable)
        {
            base.Respawn();
            return;
        }

        // Origin is set in BeginFall, so equality means the bungler has not changed cell since the
        // fall began.
        if (Origin == Position)
        {
            if (IsBlastedAt(Position.X, Position.Y + 1))
            {
                SetPosition(Position.X - GridHelpers.EffectsToDirection(Sprite.Effects).X, Position.Y);
                EnterHole();
                return;
            }

            if (IsDead)
            {
                base.Respawn();
                return;
            }
        }

        // In any other case it moves back one cell and up one row, then re-enters the hole
        // starting at the climb animation frame.
        SetPosition(Position.X - GridHelpers.EffectsToDirection(Sprite.Effects).X, Position.Y - 1);
        EnterHole();
        Sprite.StartFrame = ClimbAnimationIndex;
    }

    /// <summary>
    /// Stores Origin for Respawn. DrawOffset.Y rises by 1, or by 4 in total when the previous state
    /// was EnterPuzzle.
    /// </summary>
    protected override void BeginFall(int startFrame = 0)
    {
        SetState(ActorState.Fall, true);
        Sprite.StartFrame = startFrame;
        Origin = Position;
        if (PreviousState == ActorState.EnterPuzzle)
        {
            DrawOffset.Y += 3f;
        }
        DrawOffset.Y++;
        Sprite.IsLooping = true;
        Sprite.SetRange(1, Sprite.FrameTotal);
        Sprite.Subscribe(SpriteAnimation.AnimationEvent.End, new Action(SnapFeetToFloor));
    }

    /// <summary>
    /// Adds twice the sprite's origin X to the horizontal draw offset, but only when the target
    /// point is Home or Exit.
    /// </summary>
    protected override void AdvanceHorizontal(Point point = default(Point))
    {
        base.AdvanceHorizontal(point);
        if (point == Home || point == Exit)
        {
            DrawOffset.X += Sprite.OriginPosition.X * 2f;
        }
    }

    /// <summary>
    /// Home starts ClimbLadder and Exit starts ClimbDownLadder. Any other point does nothing.
    /// </summary>
    protected override void ProcessClimbStep(Point point)
    {
        if (point == Home)
        {
            // The bounds are read before SetPosition and SetState, so AlignDrawOffset receives the
            // bottom edge from before the change.
            Rectangle rectangle = GetBounds();
            float bottom = rectangle.Bottom;
            SetPosition(Position.X, Position.Y);
            SetState(ActorState.ClimbLadder, false);
            Sprite.SetRange(0, Sprite.FrameTotal - 1);
            Sprite.IsLooping = true;
            Sprite.Subscribe(SpriteAnimation.AnimationEvent.End, new Action(SnapFeetToTile));
            AlignDrawOffset(Exit, bottom);
            // Coming from CrossLadders or ClimbDownLadder lowers DrawOffset.Y by one.
            if (PreviousState == ActorState.CrossLadders || PreviousState == ActorState.ClimbDownLadder)
            {
                DrawOffset.Y--;
            }
        }
        else if (point == Exit)
        {
            Rectangle rectangle = GetBounds();
            float bottom = rectangle.Bottom;
            SetPosition(Position.X, Position.Y);
            SetState(ActorState.ClimbDownLadder, false);
            Sprite.IsLooping = true;
            Sprite.SetRange(0, Sprite.FrameTotal - 1);
            Sprite.Subscribe(SpriteAnimation.AnimationEvent.End, new Action(AlignFeetToTile));
            AlignDrawOffset(Exit, bottom);
            if (PreviousState == ActorState.ClimbLadder)
            {
                DrawOffset.Y--;
            }
        }
    }

    /// <summary>
    /// While climbing, the bungler waits if a bungler directly above overlaps the tile bounds. It
    /// also waits if a bungler diagonally above is crossing ladders past frame 4.
    /// </summary>
    protected override void UpdateState()
    {
        if (State == ActorState.ClimbLadder)
        {
            if (HasBunglerAt(Position.X, Position.Y - 1) && IntersectsTileBounds(Position.X, Position.Y - 1, false))
            {
                Sprite.IsAdvancing = true;
                return;
            }

            BunglerController ip = null;
            if (HasBunglerAt(Position.X - 1, Position.Y - 1, ref ip)
                && ip.State == ActorState.CrossLadders
                && ip.Sprite.CurrentFrameIndex > 4)
            {
                Sprite.IsAdvancing = true;
                return;
            }

            if (HasBunglerAt(Position.X + 1, Position.Y - 1, ref ip)
                && ip.State == ActorState.CrossLadders
                && ip.Sprite.CurrentFrameIndex > 4)
            {
                Sprite.IsAdvancing = true;
                return;
            }

            // Returning here also skips base.UpdateState.
            if (TouchesOtherRunner())
            {
                return;
            }

            // Unlike the facing-based steps elsewhere, this step always moves to X - 1 and one row
            // up.
            if (Map.GetTileTypeAt(Position.X, Position.Y) == TileTypes.Blastable && !CanStandAt(Position.X, Position.Y))
            {
                SetPosition(Position.X - 1, Position.Y - 1);
                EnterHole();
                Sprite.StartFrame = ClimbAnimationIndex;
                return;
            }
        }
        else if (State == ActorState.Idle
            && PreviousState == ActorState.ClimbOutOfHole
            && IsBlastedAt(Position.X, Position.Y + 1)
            && IsBlockedAt(Position.X, Position.Y))
        {
            // An Idle bungler that has just climbed out of a hole re-enters it. This happens when
            // the cell below is blasted and its own cell is blocked.
            SetPosition(Position.X - GridHelpers.EffectsToDirection(Sprite.Effects).X, Position.Y);
            EnterHole();
            return;
        }

        base.UpdateState();
    }

    protected override void ProcessFall()
    {
        // Nothing runs for a bungler stuck in a hole, not even the base fall.
        if (State == ActorState.StuckInHole)
        {
            return;
        }

        BunglerController ip = null;
        if (State == ActorState.Idle)
        {
            // An Idle bungler waits when the cell below is blocked by a bungler climbing a ladder.
            if (IsBlockedAt(Position.X, Position.Y + 1)
                && HasBunglerAt(Position.X, Position.Y + 1, ref ip)
                && ip.State == ActorState.ClimbLadder)
            {
                Sprite.IsAdvancing = true;
                return;
            }
        }
        else if (State == ActorState.ClimbLadder)
        {
            if (HasBunglerAt(Position.X, Position.Y + 1, ref ip) && IntersectsTileBounds(Position.X, Position.Y + 1, false))
            {
                Sprite.IsAdvancing = true;
                return;
            }
        }
        else if (State == ActorState.ClimbDownLadder)
        {
            // Going down, the bungler waits for a bungler below that overlaps the tile bounds or
            // is falling into a hole.
            if (HasBunglerAt(Position.X, Position.Y + 1, ref ip)
                && (IntersectsTileBounds(Position.X, Position.Y + 1, false) || ip.State == ActorState.FallInHole))
            {
                Sprite.IsAdvancing = true;
                return;
            }

            if (HasBunglerAt(Position.X - 1, Position.Y + 1, ref ip)
                && ip.State == ActorState.CrossLadders
                && ip.Sprite.CurrentFrameIndex >= 4)
            {
                Sprite.IsAdvancing = true;
                return;
            }

            if (HasBunglerAt(Position.X + 1, Position.Y + 1, ref ip)
                && ip.State == ActorState.CrossLadders
                && ip.Sprite.CurrentFrameIndex >= 4)
            {
                Sprite.IsAdvancing = true;
                return;
            }

            // The right-hand lookup runs only when the left one finds nothing. So the state and
            // frame checks apply to the left neighbour whenever one exists.
            if ((HasBunglerAt(Position.X - 1, Position.Y + 2, ref ip) || HasBunglerAt(Position.X + 1, Position.Y + 2, ref ip))
                && ip.State == ActorState.ClimbOutOfHole
                && ip.Sprite.CurrentFrameIndex > 19)
            {
                Sprite.IsAdvancing = true;
                return;
            }

            if (TouchesOtherRunner())
            {
                return;
            }
        }

        // Every case that did not return above falls through to the base fall logic.
        base.ProcessFall();
    }
}
