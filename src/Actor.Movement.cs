using System;
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// The movement core of every actor: which states take a new move, running along a floor,
/// climbing ladders, hand-over-hand bars, digging and the transporter.
/// </summary>
internal abstract partial class Actor
{
    /// <summary>
    /// Whether a new move may start from the current state.
    /// </summary>
    protected virtual bool IsInteractable()
    {
        switch (State)
        {
            case ActorState.Swim:
            case ActorState.TeleportReceive:
            case ActorState.BlastedByBomb:
            case ActorState.BuriedUnderRocks:
            case ActorState.CrushedByBrick:
            case ActorState.CrossLadders:
            case ActorState.Fall:
            case ActorState.TeleportTransmit:
                return false;
            case ActorState.Blast:
                // A dig frees the actor only once its animation has ended.
                return Sprite.IsAtEnd() && IsBusy;
            case ActorState.StuckInRopeTrap:
                // A trapped actor may only dig its way out.
                Point direction = LeftDirection;
                if (IsButtonDown(7))
                    direction = Down2;
                else if (IsButtonDown(9))
                    direction = DownDirection;
                return direction != LeftDirection && CanEnterTile(direction);
            default:
                return IsBusy;
        }
    }

    /// <summary>
    /// Up climbs, Down descends. On a ladder a side move crosses to the next cell and no move holds
    /// the climb. On the floor a side move sets off, keeps running, turns or stops at a wall, and
    /// no move stops the run.
    /// </summary>
    protected virtual void ApplyMovement(Point direction)
    {
        bool climbing = State == ActorState.ClimbLadder || State == ActorState.ClimbDownLadder;
        if (direction == Home)
            UpdateState();
        else if (direction == Exit)
            ProcessFall();
        else if (climbing && direction != LeftDirection && CanMoveTo(direction))
            MoveTowards(direction);
        else if (climbing)
            Sprite.IsAdvancing = true;
        else if ((IsSuspended() || IsIdleOrDead()) && Map.GetTileTypeAt(Position.X, Position.Y) != TileTypes.HHBar && !CanFallDown())
        {
            if (direction != LeftDirection)
                Run(direction);
            else if (IsIdleOrDead())
                OnTick(false);
        }
    }

    /// <summary>
    /// One step of a climb up. A climb starts on a ladder with room above and ends on the cell
    /// above the ladder's top, or holds under a blocked cell.
    /// </summary>
    protected virtual void UpdateState()
    {
        if (State != ActorState.ClimbLadder)
        {
            if ((IsSuspended() || IsIdleOrDead() || State == ActorState.ClimbDownLadder) && IsBlockedAt(Position.X, Position.Y) && CanMoveTo(Home))
            {
                SetPosition(Position.X, Position.Y);
                ProcessClimbStep(Home);
            }
            return;
        }
        if (GetBounds().Top <= GridHelpers.GridCellToPosition(Position.X, Position.Y).Y)
        {
            if (!IsBlockedAt(Position.X, Position.Y))
            {
                SetPosition(Position.X, Position.Y);
                AdvanceHorizontal(Home);
                return;
            }
            if (!CanMoveTo(Home))
            {
                Sprite.IsAdvancing = true;
                return;
            }
        }
        Sprite.Resume();
    }

    /// <summary>
    /// One step of a climb down. A climb starts on or above a ladder with room below, ends on the
    /// floor below or turns into a fall when the ladder ends over an open cell.
    /// </summary>
    protected virtual void ProcessFall()
    {
        if (State != ActorState.ClimbDownLadder)
        {
            if ((IsSuspended() || IsIdleOrDead() || State == ActorState.ClimbLadder) && CanMoveTo(Exit)
                && (IsBlockedAt(Position.X, Position.Y) || IsBlockedAt(Position.X, Position.Y + 1)))
            {
                SetPosition(Position.X, Position.Y);
                ProcessClimbStep(Exit);
            }
            return;
        }
        if (GetBounds().Bottom >= GridHelpers.GridCellToPosition(Position.X, Position.Y).Y + GridHelpers.TileSize && !IsBlockedAt(Position.X, Position.Y + 1))
        {
            SetPosition(Position.X, Position.Y);
            if (!IsBlockedAt(Position.X, Position.Y) && CanFallDown())
                BeginFall(0);
            else if (!CanMoveTo(Exit) || !IsBlockedAt(Position.X, Position.Y))
                AdvanceHorizontal(Home);
            else
                Sprite.Resume();
            return;
        }
        Sprite.Resume();
    }

    /// <summary>
    /// Crosses from a ladder to the next cell. At the end the actor holds on a ladder there or
    /// stands, and on the way it takes hold of a bar.
    /// </summary>
    protected virtual void MoveTowards(Point direction)
    {
        BarClimbState step = new BarClimbState();
        step.Owner = this;
        step.Destination = direction;
        SetPosition(Position.X, Position.Y);
        SetState(ActorState.CrossLadders, true);
        Sprite.Effects = GridHelpers.DirectionToEffects(direction);
        Sprite.Subscribe(SpriteAnimation.AnimationEvent.Update, step.UpdateBarHang);
        Sprite.Subscribe(SpriteAnimation.AnimationEvent.End, step.ProcessStateLoop);
    }

    /// <summary>
    /// A standing actor takes hold of a bar or stops short of an edge; a run in goo ends when no
    /// move is asked.
    /// </summary>
    protected virtual void UpdateMovementState(Point direction)
    {
        if (!IsSuspended())
            return;
        if (direction == Down2 || direction == DownDirection)
        {
            if (Map.GetTileTypeAt(Position.X, Position.Y) == TileTypes.HHBar)
            {
                UpdateRopeMovement(direction);
                return;
            }
            if (CanFallDown())
                return;
            Sprite.Resume();
            Rectangle wall;
            if (!FindNeighborTile(direction, out wall) || !IntersectsBounds(wall, false))
                return;
            // Running in goo leaves the actor a few pixels short of the wall.
            int shift = State == ActorState.RunInGoo ? (TileType == TileTypes.Bungler ? 4 : 6) * -direction.X : 0;
            AdvanceHorizontal(default(Point));
            AlignDrawOffset(direction, direction == Down2 ? wall.Right : wall.Left);
            DrawOffset.X += shift;
            if (TileType != TileTypes.Bungler)
                Audio.PlaySound(5007, true, 1f);
        }
        else if (direction == LeftDirection && IsIdleOrDead())
            OnTick(false);
    }

    /// <summary>
    /// One running step: a standing actor sets off, a running one turns round, and the floor kind
    /// chooses between a run and a run in goo.
    /// </summary>
    private void Run(Point direction)
    {
        bool facing = GridHelpers.EffectsToDirection(Sprite.Effects) == direction;
        bool goo = Map.GetTileTypeAt(Position.X, Position.Y + 1) == TileTypes.Goo;
        if (!CanMoveTo(direction))
        {
            // A wall ahead: a standing actor only turns; a running one stops on its cell once it
            // starts to enter the wall's cell.
            Rectangle bounds = GetBounds();
            float left = GridHelpers.GridCellToPosition(Position.X, Position.Y).X;
            if (!IsIdleOrDead())
                Sprite.Effects = GridHelpers.DirectionToEffects(direction);
            else if (direction.X > 0 ? bounds.Right > left + GridHelpers.TileSize : bounds.Left < left)
                OnTick(false);
            return;
        }
        if (State == ActorState.Run)
        {
            if (!facing)
                OnMove(direction);
            else if (goo)
                ApplyMovement(direction, facing);
        }
        else if (State == ActorState.RunInGoo)
        {
            if (!facing)
                OnArrive(direction);
            else if (!goo)
                RunAlongFloor(direction, facing);
        }
        else if (goo)
            ApplyMovement(direction, facing);
        else
            RunAlongFloor(direction, facing);
    }

    /// <summary>
    /// Hand-over-hand bar: turns on the bar, moves along it while a side is held, stops at a wall,
    /// runs off the bar's end, and lets go downward.
    /// </summary>
    protected virtual void CheckSurroundings(Point direction)
    {
        if (State != ActorState.HHBar)
            return;
        if (direction == Down2 || direction == DownDirection)
        {
            if (TryFaceDirection(direction))
                return;
            if (!Sprite.IsPlaying)
                Sprite.Play(false);
            Sprite.IsAdvancing = false;
            Rectangle wall;
            if (FindNeighborTile(direction, out wall))
            {
                // A cell of rubble that is not solid does not stop the actor.
                bool open = Map.ContainsCell(TileFlag.Rubble, Position.X + direction.X, Position.Y) && !Map.ContainsCell(TileFlag.Solid, Position.X + direction.X, Position.Y);
                if (IntersectsBounds(wall, TileType != TileTypes.Bungler) && !open)
                {
                    UpdateDrawOffset(direction);
                    Sprite.IsAdvancing = true;
                    return;
                }
            }
            if (Map.GetTileTypeAt(Position.X, Position.Y) == TileTypes.HHBar || CanFallDown())
                return;
            if (IsAirborne && IsBlastedAt(Position.X, Position.Y) && !IsBlastedAt(Position.X + direction.X, Position.Y))
                return;
            DrawOffset.X = GridHelpers.GridCellToPosition(Position.X - direction.X, Position.Y).X + 11 * direction.X;
            StartTransition(direction, ActorState.Run, 2);
        }
        else if (direction == Exit)
        {
            if (!CanFallDown())
            {
                CheckSurroundings(LeftDirection);
                return;
            }
            if (Sprite.ElapsedTicks < (IsAirborne ? 1 : 3))
                return;
            TileTypes below = Map.GetTileTypeAt(Position.X, Position.Y + 1);
            if (below == TileTypes.Liquid)
            {
                UpdateSwimming();
                return;
            }
            if (IsAirborne && below == TileTypes.Phaze)
                return;
            SetPosition(Position.X, Position.Y);
            BeginFall(2);
            DrawOffset.Y += TileType == TileTypes.Bungler ? -1 : 2;
        }
        else if (direction == LeftDirection && Sprite.IsPlaying)
            Sprite.IsAdvancing = true;
    }

    /// <summary>
    /// Turns an actor on a bar toward a side move. Returns whether it turned.
    /// </summary>
    private bool TryFaceDirection(Point direction)
    {
        if (State != ActorState.HHBar)
            return false;
        if (direction == DownDirection && Sprite.Effects == SpriteEffects.FlipHorizontally)
        {
            DrawOffset.X = GetBounds().X - Sprite.OriginPosition.X;
            Sprite.Effects = SpriteEffects.None;
        }
        else if (direction == Down2 && Sprite.Effects == SpriteEffects.None)
        {
            DrawOffset.X = GetBounds().X - (TileType == TileTypes.Bungler ? Sprite.OriginPosition.X : 0f);
            Sprite.Effects = SpriteEffects.FlipHorizontally;
        }
        else
            return false;
        Sprite.StartFrame = 0;
        AdjustPosition();
        return true;
    }

    protected virtual void UpdateMovementAnimation(Point direction)
    {
    }

    /// <summary>
    /// Digs the brick beside and below the actor.
    /// </summary>
    private void Blast(Point direction)
    {
        if (!CanEnterTile(direction))
            return;
        SetState(ActorState.Blast, true);
        // The facing is set before the position reset, so the sprite takes the dig's facing.
        Animation.Effects = GridHelpers.DirectionToEffects(direction);
        Animation.Offset = GridHelpers.GridCellToPosition(Position.X, Position.Y);
        SetPosition(Position.X, Position.Y);
        Animation.Reset();
        Sprite.Effects = Animation.Effects;
        Sprite.Subscribe(SpriteAnimation.AnimationEvent.End, UpdateHangingBar);
        Board.DrawBlastEffect(Position.X + direction.X, Position.Y + 1, Sprite.Effects);
        Animation.Play(false);
        Audio.PlaySound(5004);
        // Only the motor on the dig's side shakes, harder while a trigger is bound to the dig.
        ApplyInput(direction == Down2 ? 0.5f : 0f, direction == DownDirection ? 0.5f : 0f,
            direction == Down2 && IsGamepadBindingActive(7) ? 0.7f : 0f,
            direction == DownDirection && IsGamepadBindingActive(9) ? 0.7f : 0f, 250f);
    }

    /// <summary>
    /// Takes hold of a hand-over-hand bar (from below, from the side or falling onto it) and keeps
    /// the bar animation looping.
    /// </summary>
    protected virtual void UpdateRopeMovement(Point direction)
    {
        if (State != ActorState.HHBar)
        {
            if (direction == Home)
            {
                SetState(ActorState.HHBar, false);
                Sprite.Effects = GridHelpers.DirectionToEffects(direction);
                MoveBySpriteDirection(direction);
            }
            else if (direction == Down2 || direction == DownDirection)
            {
                SetPosition(Position.X, Position.Y);
                SetState(ActorState.HHBar, false);
                DrawOffset.X += Sprite.OriginPosition.X * -direction.X;
                Sprite.Effects = GridHelpers.DirectionToEffects(direction);
            }
            else if (direction == Exit)
            {
                // A falling actor grabs the bar once its top reaches the bar's cell, or at once
                // after a falling entry or a climb down.
                bool grab = GetBounds().Top <= GridHelpers.GridCellToPosition(Position.X, Position.Y).Y
                    || PreviousState == ActorState.EnterPuzzleFalling || PreviousState == ActorState.ClimbDownLadder
                    || (!IsAirborne && PreviousState == ActorState.ClimbLadder);
                if (!grab)
                    return;
                SetPosition(Position.X, Position.Y);
                UpdateRopeMovement(Home);
            }
            if (State != ActorState.HHBar)
                return;
        }
        if (Sprite.IsLooping)
            return;
        Sprite.IsLooping = true;
        Sprite.SetRange(1, Sprite.FrameTotal);
        Sprite.Subscribe(SpriteAnimation.AnimationEvent.End, UpdateDrawOffset);
    }

    /// <summary>
    /// Stands the actor still: IdleStraight after a vertical move (runners only), else Idle. A side
    /// move sets the facing.
    /// </summary>
    protected virtual void AdvanceHorizontal(Point direction = default(Point))
    {
        SpriteEffects effects = Sprite.Effects;
        bool vertical = direction == Home || direction == Exit;
        SetState(vertical && TileType != TileTypes.Bungler ? ActorState.IdleStraight : ActorState.Idle, true);
        Sprite.IsLooping = true;
        if (vertical)
            effects = SpriteEffects.None;
        else if (direction != LeftDirection)
            effects = GridHelpers.DirectionToEffects(direction);
        Sprite.Effects = effects;
    }

    protected virtual void ProcessClimbStep(Point direction)
    {
    }

    protected virtual void BeginFall(int startFrame = 0)
    {
    }

    protected virtual void MoveBySpriteDirection(Point direction)
    {
    }

    protected virtual void UpdateDrawOffset(Point direction)
    {
    }

    protected virtual void RunAlongFloor(Point direction, bool facing)
    {
    }

    protected virtual void ApplyMovement(Point direction, bool facing)
    {
    }

    /// <summary>
    /// Standing: a move may start.
    /// </summary>
    protected virtual bool IsSuspended()
    {
        return State == ActorState.Idle || State == ActorState.RunInGoo || State == ActorState.IdleStraight;
    }

    /// <summary>
    /// Running along the floor.
    /// </summary>
    protected virtual bool IsIdleOrDead()
    {
        return State == ActorState.Run || State == ActorState.RunInGoo;
    }

    /// <summary>
    /// Whether the brick one column over and one row down can be dug.
    /// </summary>
    protected virtual bool CanEnterTile(Point direction)
    {
        if (State != ActorState.Idle)
        {
            // Outside Idle a dig starts only from these states, and from a hideout once it is done.
            bool allowed = State == ActorState.IdleStraight || State == ActorState.Run || State == ActorState.HHBar
                || State == ActorState.StuckInRopeTrap || State == ActorState.ClimbLadder || State == ActorState.ClimbDownLadder
                || (State == ActorState.UseHideyHole && Sprite.IsAtEnd());
            if (!allowed)
                return false;
        }
        int x = Position.X + direction.X;
        int y = Position.Y + 1;
        if (Map.GetTileTypeAt(x, y) != TileTypes.Blastable || HasActorAt(x, y))
            return false;
        // The cell above the brick must be open.
        if (Map.ContainsCell(TileFlag.Rubble, x, y - 1) || Map.ContainsCell(TileFlag.Solid, x, y - 1))
            return false;
        if (IsDead && TileRules.IsGold(Map.GetTileType(x, y - 1)))
            return false;
        BunglerController other = null;
        if (HasBunglerAt(x, y - 1, ref other)
            && (other.State == ActorState.StuckInHole || other.State == ActorState.ClimbOutOfHole || other.State == ActorState.FallInHole))
            return false;
        TileTypes above = Map.GetTileTypeAt(x, y - 1);
        if (above == TileTypes.Ladder || above == TileTypes.LadderBuried || above == TileTypes.Hideout
            || above == TileTypes.HHBar || above == TileTypes.Trapdoor || above == TileTypes.Liquid)
            return false;
        if (TileRules.IsBlocking(above) && !Map.ContainsCell(TileFlag.BlastedOrPhazed, x, y - 1))
            return false;
        if (!CanFallDown())
            return true;
        // Over an open cell a dig is only made from a ladder or a bar.
        TileTypes here = Map.GetTileTypeAt(Position.X, Position.Y);
        return here == TileTypes.Ladder || here == TileTypes.LadderBuried || here == TileTypes.HHBar;
    }

    protected virtual void PursueTarget()
    {
    }

    /// <summary>
    /// Whether the actor is in play and can be buried, crushed or caught.
    /// </summary>
    protected virtual bool IsPlayingBungler()
    {
        if (!IsBusy)
            return false;
        return State != ActorState.Swim && State != ActorState.BlastedByBomb && State != ActorState.CrushedByBrick;
    }

    /// <summary>
    /// Plays the bomb blast; PursueTarget runs when it ends.
    /// </summary>
    protected virtual void UpdateAnimation()
    {
        SetPosition(Position.X, Position.Y);
        SpriteEffects effects = Sprite.Effects;
        SetState(ActorState.BlastedByBomb, true);
        Sprite.Effects = effects;
        Sprite.StartFrame = 1;
        Sprite.Subscribe(SpriteAnimation.AnimationEvent.End, PursueTarget);
    }

    /// <summary>
    /// A bomb blast reaches the actor.
    /// </summary>
    public virtual void HitByBlast()
    {
        if (!IsPlayingBungler() && State != ActorState.EatenByBungler)
            return;
        if (IsAirborne && State == ActorState.TeleportTransmit && CanStandAt(Position.X, Position.Y))
        {
            MoveStep();
            return;
        }
        UpdateAnimation();
    }

    /// <summary>
    /// Leaves through the transporter under the actor; it arrives at the linked exit.
    /// </summary>
    protected void MoveStep()
    {
        SetState(ActorState.TeleportTransmit, true);
        Audio.PlaySound(5131);
        ActionAtLocation arrival = new ActionAtLocation();
        arrival.Target = Map.FindTransporterExit(Position.X, Position.Y);
        arrival.Owner = this;
        SpriteEffects effects = Sprite.Effects;
        // The actor is drawn one row up during the animation.
        SetPosition(Position.X, Position.Y - 1);
        Sprite.Effects = effects;
        Sprite.Subscribe(SpriteAnimation.AnimationEvent.End, arrival.ApplyAtLocation);
    }

    /// <summary>
    /// Arrives at a transporter exit, which stays busy until the arrival animation ends.
    /// </summary>
    protected virtual void OnReset(int x, int y)
    {
        ActionAtCell step = new ActionAtCell();
        step.Owner = this;
        step.Column = x;
        step.Row = y;
        Map.SetCell(TileFlag.TeleportBusy, x, y);
        SetPosition(x, y - 1);
        SetState(ActorState.TeleportReceive, true);
        Sprite.Subscribe(SpriteAnimation.AnimationEvent.End, step.ApplyAtCell);
    }

    private void StartTeleport(int x, int y)
    {
        Map.ClearCell(TileFlag.TeleportBusy, x, y);
        SetPosition(x, y);
        if (Map.IsBlockedAt(x, y) && Map.ContainsCell(TileFlag.Solid, x, y))
            PursueTarget();
        if (!CanFallDown())
        {
            AdvanceHorizontal(Home);
            return;
        }
        SetPosition(x, y + 1);
        BeginFall(0);
    }

    /// <summary>
    /// Swimming, being eaten, blasted or crushed.
    /// </summary>
    protected bool IsInTransit()
    {
        // States 19 and 20 are EatenByBungler and BlastedByBomb.
        return State == ActorState.Swim || ((int)State >= 19 && (int)State <= 20) || State == ActorState.CrushedByBrick;
    }

    protected bool HasElapsedTicks(int ticks)
    {
        return Sprite.ElapsedTicks >= ticks;
    }
}
