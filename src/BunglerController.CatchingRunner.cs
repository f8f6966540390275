/*
 * Gives the bungler its own behaviour on top of Actor: choosing free cells to reappear on,
 * catching a runner it overlaps, and changing base hooks for rock burial, resets, landing, blasts
 * and tile effects. The two cell finders scan the map row by row, wrapping at ColumnLimit and
 * ClimbAnimationIndex, and return the first row that has qualifying cells. TryEatRunner filters by
 * state and frame, then tests a shrunken copy of its bounds against each runner in an enter state.
 * Rock burial centres on frame 11: StartBuried may clear Solid and wait for that frame,
 * UpdateAnimation sets Solid again there, and ApplyTileEffects holds off until then.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using LodeRunner.Tiles;

internal sealed partial class BunglerController : Actor
{
    /// <summary>
    /// Skips a number of cells derived from position and counters, then collects the free cells of the first row that has any
    /// </summary>
    private List<Point> GetRandomFreeCells()
    {
        List<Point> cells;
        int found;
        int visited;
        int x = 1;
        int y = 1;
        // Seeds the start cell. For example, Position (3,4), FrameCount 10 and ActorId 2 give 24
        // steps. The pre-decrement runs 23 advances, so with ColumnLimit of at least 24 the scan
        // starts at (24,1). A value of 1 or less gives no advances.
        int steps = Position.X * Position.Y + FrameCount + ActorId;

        while (--steps > 0)
        {
            if (++x > ColumnLimit)
            {
                x = 1;
                if (++y > ClimbAnimationIndex) y = 1;
            }
        }

        cells = new List<Point>();
        found = 0;
        visited = 0;
        while (true)
        {
            // The start row is scanned only from the seeded column, so cells to its left are not
            // checked until the scan wraps back to that row.
            if (Map.CanEnter(x, y, false) && !HasActorAt(x, y))
            {
                found++;
                cells.Add(new Point(x, y));
            }
            if (++x > ColumnLimit)
            {
                x = 1;
                // x has already been reset, so this check runs only once a full row has been
                // scanned. A row with any hits ends the search.
                if (found != 0) return cells;
                if (++y > ClimbAnimationIndex) y = 1;
            }
            // At most 449 cells are checked. The list can come back empty.
            if (visited == 448) return cells;
            visited++;
        }
    }

    /// <summary>
    /// Collects the free cells (or ladder exits) of the highest row that has any, starting at row 2
    /// </summary>
    private List<Point> GetTopFreeCells()
    {
        int found = 0;
        List<Point> cells = new List<Point>();
        int x = 1;
        int y = 2;

        while (true)
        {
            // Ladder exits count even when CanEnter refuses them. Only bunglers block a cell here,
            // not other actors.
            if ((Map.CanEnter(x, y, false) || Map.GetTileTypeAt(x, y) == TileTypes.LadderExit) && !HasBunglerAt(x, y))
            {
                found++;
                cells.Add(new Point(x, y));
            }
            if (++x <= ColumnLimit) continue;
            x = 1;
            if (found != 0) return cells;
            // The scan restarts at row 2, so row 1 is never searched.
            if (++y > ClimbAnimationIndex) y = 2;
        }
    }

    protected override bool IsPlayingBungler()
    {
        if (!IsActive) return false;
        return base.IsPlayingBungler();
    }

    /// <summary>
    /// While buried under rocks, the tile turns solid again at frame 11
    /// </summary>
    protected override void UpdateAnimation()
    {
        // The ContainsCell check means Solid is set only if it is missing, while frame 11 plays
        // forward.
        if (!IsAirborne && State == ActorState.BuriedUnderRocks && Sprite.CurrentFrameIndex == 11
            && Sprite.IsAdvancing && !Map.ContainsCell(TileFlag.Solid, Position.X, Position.Y))
        {
            Map.SetCell(TileFlag.Solid, Position.X, Position.Y);
        }
        base.UpdateAnimation();
    }

    protected override void OnReset(int x, int y)
    {
        MoveContext context = new MoveContext();
        context.Owner = this;
        context.TargetX = x;
        context.TargetY = y;
        // If the target is occupied, the move is deferred to the sprite's Update event through the
        // context's Teleport, and the base reset is skipped.
        if (HasActorAt(context.TargetX, context.TargetY))
        {
            Sprite.IsAdvancing = true;
            Sprite.Subscribe(SpriteAnimation.AnimationEvent.Update, context.Teleport);
            return;
        }
        base.OnReset(context.TargetX, context.TargetY);
    }

    protected override void UpdateSwimming()
    {
        base.UpdateSwimming();
        // Sound 6501 plays on every swim update, after the base logic.
        Audio.PlaySound(6501);
    }

    protected override void OnTick()
    {
        // When the actor cannot fall and the cell below intersects, FinishLanding is queued for
        // the sprite's next frame index.
        if (!base.CanFallDown() && IntersectsTileBounds(Position.X, Position.Y + 1, false))
        {
            IntersectsTileBounds(Position.X, Position.Y + 1, false);
            Sprite.SubscribeFrame(Sprite.GetNextIndex(), FinishLanding);
        }
    }

    private void FinishLanding()
    {
        // The facing is saved before SetState and restored after it, and the 3-pixel draw nudge
        // follows that facing.
        SpriteEffects effects = Sprite.Effects;
        SetPosition(Position.X, Position.Y);
        DrawOffset.X += effects == SpriteEffects.None ? 3 : -3;
        SetState(ActorState.Idle, true);
        Sprite.Effects = effects;
    }

    public override void HitByBlast()
    {
        // A pending reset consumes this blast: the actor stays in place and its cell is marked
        // as holding a buried bungler.
        if (hasPendingReset)
        {
            hasPendingReset = false;
            IsBusy = false;
            Map.SetCell(TileFlag.BuriedBungler, Position.X, Position.Y);
            return;
        }
        base.HitByBlast();
    }

    /// <summary>
    /// Catches a runner that overlaps this actor, depending on the current state and animation frame
    /// </summary>
    private void TryEatRunner()
    {
        // Listed states may catch a runner. Some only outside the given frame windows, Fall only
        // while dead, and every other state never.
        switch (State)
        {
            case ActorState.Run:
            case ActorState.HHBar:
            case ActorState.ClimbLadder:
            case ActorState.ClimbDownLadder:
            case ActorState.Idle:
            case ActorState.StuckInHole:
            case ActorState.RunInGoo:
                break;
            case ActorState.Fall:
                if (!IsDead) return;
                break;
            case ActorState.CrossLadders:
                if (Sprite.CurrentFrameIndex >= 5 && Sprite.CurrentFrameIndex <= 7) return;
                break;
            case ActorState.FallInHole:
                if (Sprite.CurrentFrameIndex >= 4 && Sprite.CurrentFrameIndex <= 6) return;
                break;
            case ActorState.ClimbOutOfHole:
                if (Sprite.CurrentFrameIndex >= 25) return;
                break;
            default:
                return;
        }

        foreach (RunnerActor runner in Actors.OfType<RunnerActor>())
        {
            if (!runner.IsInEnterState()) continue;
            // A runner above is skipped unless the bungler is climbing down, or climbing up a
            // ladder at an unblocked cell.
            if (runner.Position2.Y < Position.Y
                && (IsBlockedAt(Position.X, Position.Y) || State != ActorState.ClimbLadder)
                && State != ActorState.ClimbDownLadder) continue;
            if (CanAdvance() && runner.Position2 != Position) continue;
            if (State == ActorState.ClimbOutOfHole && runner.Anchor.X != Position.X) continue;
            if (runner.State == ActorState.Fall && (IsDead || State != ActorState.FallInHole)) continue;

            Rectangle bounds = GetBounds();
            // A fraction of the frame size is trimmed from each side. For example, a 40×30 frame
            // at 0.30 inflates by −12 and −9, so the box shrinks by 24 and 18. In goo,
            // HoleDuration 20 gives 0.20.
            decimal shrink = 0.30m;
            if (State == ActorState.RunInGoo) shrink = HoleDuration / 100m;
            else if (State == ActorState.ClimbLadder || State == ActorState.ClimbDownLadder) shrink = 0.50m;
            bounds.Inflate((int)(-((decimal)Sprite.GetCurrentFrameRect().Width * shrink)),
                (int)(-((decimal)Sprite.GetCurrentFrameRect().Height * shrink)));
            if (!bounds.Intersects(runner.GetBounds())) continue;

            // The bungler snaps to the runner's cell. Only the first overlapping runner is caught.
            SetPosition(runner.Position2.X, runner.Position2.Y);
            if (State != ActorState.HHBar)
            {
                SetState(ActorState.EatRunner, true);
                Sprite.StartFrame = 1;
            }
            else SetState(ActorState.EatRunnerOnMonkeyBar, true);

            runner.SetHanging(true);
            Audio.PlaySound(5011);
            // The monkey-bar catch aligns from the runner's left edge minus 3 and refreshes the
            // view when the animation ends. Other catches align both offsets and rerun behaviour
            // at the end.
            if (State == ActorState.EatRunnerOnMonkeyBar)
            {
                DrawOffset.X = runner.GetBounds().X - 3;
                Sprite.Subscribe(SpriteAnimation.AnimationEvent.End, RefreshView);
                return;
            }
            else
            {
                AlignDrawOffset(Down2, runner.GetBounds().X + 2);
                AlignDrawOffset(Exit, runner.GetBounds().Bottom);
            }
            Sprite.Subscribe(SpriteAnimation.AnimationEvent.End, UpdateBehavior);
            return;
        }
    }

    protected override bool CanAct()
    {
        // While airborne in a rope trap, the bungler may still act before CrushAnimationIndex on
        // the first cycle, ahead of the later refusals.
        if (IsAirborne && State == ActorState.StuckInRopeTrap
            && Sprite.CurrentFrameIndex < CrushAnimationIndex && Sprite.CycleCount == 0) return true;
        if (IsBlockedAt(Position.X, Position.Y) && State == ActorState.ClimbLadder) return false;
        if (State == ActorState.ClimbDownLadder) return false;
        return base.CanAct();
    }

    protected override void StartBefuddled()
    {
        DropTile();
        base.StartBefuddled();
    }

    protected override void StartBuried(int x, int y)
    {
        base.StartBuried(x, y);
        int frame = 4;
        // When airborne and able to fall, the frame-4 callbacks are dropped and the cell loses
        // Solid. FlagFinished then waits for frame 11, where UpdateAnimation sets Solid again.
        if (IsAirborne && base.CanFallDown())
        {
            Sprite.RemoveCallbacks(4);
            frame = 11;
            Map.ClearCell(TileFlag.Solid, x, y);
        }
        Sprite.SubscribeFrame(frame, FlagFinished);
    }

    protected override void ApplyTileEffects()
    {
        if (IsAirborne)
        {
            // While airborne and buried, tile effects apply only on frame 11 once it has stopped
            // advancing.
            if (State == ActorState.BuriedUnderRocks && (Sprite.CurrentFrameIndex != 11 || Sprite.IsAdvancing)) return;
            if (State == ActorState.ClimbOutOfHole && Map.ContainsCell(TileFlag.Rubble, Position.X, Position.Y))
            {
                lastCell = Position;
                return;
            }
            // lastCell marks the rubble cell climbed out of. Effects stay suppressed until the
            // actor leaves that cell, then the mark is cleared.
            if (lastCell != Point.Zero)
            {
                if (Position == lastCell) return;
                lastCell = Point.Zero;
            }
        }
        base.ApplyTileEffects();
    }
}
