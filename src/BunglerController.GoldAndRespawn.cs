/*
 * Runs a bungler that picks up one gold tile it stands on, carries it, and puts it back on the
 * board when it is hit, reset, rope-trapped or sent to respawn. Movement overrides shift
 * DrawOffset and start a RunInGoo transition, and each transition's End event realigns the sprite
 * through an AlignState. The carriedTile field links the parts: OnReset either drops it through
 * OnHit or fills it through TakeTile. PursueTarget clears the carried tile, picks a spawn cell,
 * and then calls ResetAnimation before ResetPosition2, because ResetPosition2 sets the
 * hasPendingReset and IsBusy values that ResetAnimation clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using LodeRunner.Tiles;

internal sealed partial class BunglerController : Actor
{
    /// <summary>
    /// A Run state takes its X offset from the cell it left plus 11 toward the direction and starts
    /// at frame 1; only an Idle state goes on to the smaller nudge, which flips sign between input
    /// and non-input moves.
    /// </summary>
    protected override void ApplyMovement(Point direction, bool fromInput)
    {
        if (State == ActorState.Run)
        {
            DrawOffset.X = GridHelpers.GridCellToPosition(Position.X - direction.X, Position.Y).X;
            DrawOffset.X += 11 * direction.X;
            StartTransition(direction, ActorState.RunInGoo, 1);
        }
        if (State != ActorState.Idle)
            return;

        if (fromInput)
            DrawOffset.X += direction == Down2 ? -5 : 5;
        else
            DrawOffset.X += direction == Down2 ? 3 : -3;
        StartTransition(direction, ActorState.RunInGoo, 0);
    }

    protected override void OnMove(Point direction)
    {
        // Each step of a move runs a tick with false.
        OnTick(false);
    }

    protected override void OnArrive(Point direction)
    {
        // Snapping to the bounds X before the next transition keeps offsets from adding up across
        // cells.
        DrawOffset.X = GetBounds().X;
        StartTransition(direction, ActorState.RunInGoo, 0);
    }

    protected override void StartTransition(Point direction, ActorState state, int frame)
    {
        // The AlignState keeps this transition's owner, direction and state, so the End handler
        // aligns with the values given here and not later ones.
        AlignState align = new AlignState();
        align.State = state;
        align.Owner = this;
        align.Offset = direction;
        base.StartTransition(align.Offset, align.State, frame);
        // Each call subscribes another handler to the End event.
        Sprite.Subscribe(SpriteAnimation.AnimationEvent.End, new Action(align.AlignHorizontal));
    }

    public override TileTypes Tile
    {
        get
        {
            // This is None while nothing is carried.
            return carriedTile;
        }
    }

    protected override bool CanEnter(TileTypes tile)
    {
        // Only gold or switch tiles can be entered; for any other tile this returns false.
        if (!TileRules.IsGold(tile))
            return TileRules.IsSwitchTile(tile);
        return true;
    }

    protected override void OnPlace(int x, int y)
    {
    }

    /// <summary>
    /// Holds at most one tile; the board cell becomes a Bungler tile while the gold type is kept in
    /// carriedTile.
    /// </summary>
    private void TakeTile()
    {
        if (carriedTile != TileTypes.None)
            return;

        TileTypes tile = Map.GetTileType(Position.X, Position.Y);
        if (!TileRules.IsGold(tile))
            return;

        Board.ReplaceTile(TileTypes.Bungler, Position.X, Position.Y);
        carriedTile = tile;
    }

    private void DropTile()
    {
        if (carriedTile == TileTypes.None)
            return;

        // Falling into a hole straight from Fall puts the tile one row up (Y - 1), the cell the
        // bungler fell from, unless a border is there.
        if (State == ActorState.FallInHole
            && PreviousState == ActorState.Fall
            && !Map.HasBorderAt(Position.X, Position.Y - 1))
        {
            Board.SetTile(carriedTile, Position.X, Position.Y - 1, false);
            carriedTile = TileTypes.None;
            return;
        }

        if (Map.HasBorderAt(Position.X, Position.Y))
            return;
        // While the bungler can still fall, it keeps the tile; inside a hole this check is
        // skipped.
        if (base.CanFallDown() && State != ActorState.FallInHole)
            return;

        TileTypes tile = Map.GetTileTypeAt(Position.X, Position.Y);
        // The tile lands in the current cell only when that cell can be entered or is one of these
        // door, ladder, hideout or Phaze kinds.
        if (Map.CanEnter(Position.X, Position.Y, false)
            || tile == TileTypes.Hideout
            || tile == TileTypes.BunglerEntryDoor
            || TileRules.IsExitDoor(tile)
            || tile == TileTypes.Phaze
            || tile == TileTypes.LadderExit
            || TileRules.IsLadder(tile))
        {
            Board.SetTile(carriedTile, Position.X, Position.Y, false);
            carriedTile = TileTypes.None;
        }
    }

    public void ReleaseTile()
    {
        if (carriedTile == TileTypes.None)
            return;

        // The tile is not placed at the bungler's cell; this calls SetTile with None at 0,0 and
        // true, then forgets it.
        Board.SetTile(TileTypes.None, 0, 0, true);
        carriedTile = TileTypes.None;
    }

    protected override void OnReset()
    {
        ActorState state = State;
        // Only Run, HHBar, both climb states, Idle and RunInGoo reach the drop-or-take step; every
        // other state returns.
        switch (state)
        {
            case ActorState.Run:
            case ActorState.HHBar:
            case ActorState.ClimbLadder:
            case ActorState.ClimbDownLadder:
            case ActorState.Idle:
                break;
            case ActorState.Blast:
            case ActorState.CrossLadders:
            case ActorState.JumpOff:
            case ActorState.Fall:
                return;
            default:
                if (state != ActorState.RunInGoo)
                    return;
                break;
        }

        if (carriedTile != TileTypes.None)
            OnHit();
        else
            TakeTile();
    }

    /// <summary>
    /// Drops only when not able to fall (HHBar excepted), when interactable or trapped or eating a
    /// runner, and when there is no border in the cell.
    /// </summary>
    protected override void OnHit()
    {
        if (carriedTile == TileTypes.None)
            return;
        if (base.CanFallDown() && State != ActorState.HHBar)
            return;
        if (!IsInteractable()
            && State != ActorState.StuckInRopeTrap
            && State != ActorState.EatRunner)
            return;
        if (Map.HasBorderAt(Position.X, Position.Y))
            return;

        Board.SetTile(carriedTile, Position.X, Position.Y, false);
        carriedTile = TileTypes.None;
    }

    protected override void StartRopeTrap()
    {
        // These are read before base.StartRopeTrap, so the checks below use the values from before
        // the trap.
        ActorState state = State;
        ActorState previous = PreviousState;
        bool facingLeft = Sprite.Effects == SpriteEffects.FlipHorizontally;

        base.StartRopeTrap();
        Sprite.SetRange(9, 21);
        OnHit();

        if (!IsAirborne)
            return;

        // Sinking needs a left-facing sprite, goo under this cell and the one to the right, and a
        // right cell that cannot be entered.
        bool sinking = facingLeft
            && Map.GetTileTypeAt(Position.X, Position.Y + 1) == TileTypes.Goo
            && Map.GetTileTypeAt(Position.X + 1, Position.Y + 1) == TileTypes.Goo
            && !Map.CanEnter(Position.X + 1, Position.Y);
        if (!sinking
            && !TileRules.IsExitDoor(Map.GetTileTypeAt(Position.X + 1, Position.Y))
            && !IsBlockedAt(Position.X + 1, Position.Y))
            return;

        // Only a RunInGoo that followed Idle is moved one cell right, onto the cell checked above.
        if (state == ActorState.RunInGoo && previous == ActorState.Idle)
            SetPosition(Position.X + 1, Position.Y);
    }

    protected override void OnRopeTrapTick()
    {
        if (State != ActorState.StuckInRopeTrap)
            return;
        if (Sprite.CurrentFrameIndex != CrushAnimationIndex)
            return;

        // At the crush frame, a roll above 4 selects the longer range 9–24; otherwise it selects
        // 9–21.
        if (Level2.NextInRange(PhotonClientComponent.RandomSource, 1, 6) > 4)
            Sprite.SetRange(9, 24);
        else
            Sprite.SetRange(9, 21);
    }

    protected override void ResetAnimation()
    {
        base.ResetAnimation();
        hasPendingReset = false;
        IsBusy = true;
        carriedTile = TileTypes.None;
        holeTimer = 0;
        lastCell = Point.Zero;
    }

    protected override void ResetPosition2()
    {
        base.ResetPosition2();

        // A buried bungler is moved one cell left and up, then put back into a hole and starts
        // from the climb frame.
        if (Map.ContainsCell(TileFlag.BuriedBungler, Position.X, Position.Y))
        {
            hasPendingReset = true;
            IsBusy = false;
            SetState(ActorState.Idle, false);
            SetPosition(Position.X - 1, Position.Y - 1);
            EnterHole();
            Sprite.StartFrame = ClimbAnimationIndex;
            return;
        }

        // A living bungler in a blocking tile waits idle with a pending reset.
        if (!IsDead && TileRules.IsBlocking(Map.GetTileTypeAt(Position.X, Position.Y)))
        {
            SetState(ActorState.Idle, false);
            hasPendingReset = true;
            IsBusy = false;
            return;
        }

        SetState(ActorState.EnterPuzzle, false);
        Sprite.StartFrame = 1;
        // Setting the range to FrameTotal twice pins the entry animation to its last frame.
        Sprite.SetRange(Sprite.FrameTotal, Sprite.FrameTotal);
        Sprite.IsLooping = true;
        // An occupied spawn cell leaves the bungler inactive, so the animation does not play.
        if (HasBunglerAt(SpawnPoint.X, SpawnPoint.Y))
            IsActive = false;
        if (IsActive)
            Sprite.Play(false);

        Sprite.Subscribe(SpriteAnimation.AnimationEvent.Update, new Action(HandleFloorReached));
    }

    protected override void PursueTarget()
    {
        // Any carried tile is dropped, unless the bungler is crushed by a brick, and then
        // released.
        if (carriedTile > TileTypes.None)
        {
            if (State != ActorState.CrushedByBrick)
                DropTile();
            Board.SetTile(TileTypes.None, 0, 0, true);
        }

        List<Point> entries = GetEntryDoorsExcludingCurrent();
        // With no other entry door, dead bunglers use the top free cells and living ones use
        // random free cells.
        if (entries.Count == 0)
            entries = IsDead ? GetTopFreeCells() : GetRandomFreeCells();

        int count = entries.Count;
        int attempts = 0;
        if (count <= 0)
            return;

        // Tries up to count random picks for a free cell. If count is 3 and all three cells hold a
        // bungler, the third pick is kept.
        do
        {
            SpawnPoint = entries[Level2.NextInRange(PhotonClientComponent.RandomSource, 0, count)];
            if (!HasBunglerAt(SpawnPoint.X, SpawnPoint.Y))
                break;
            attempts++;
        }
        while (attempts != count);

        lastEntryDoor = SpawnPoint;
        ResetAnimation();
        ResetPosition2();
    }

    private List<Point> GetEntryDoorsExcludingCurrent()
    {
        List<Point> doors = Map.GetPoints(TileTypes.BunglerEntryDoor, Cell.Value).ToList();
        // The last door is removed only when there are two or more, so a single door is used
        // again.
        if (doors.Count > 1)
        {
            for (int i = doors.Count - 1; i >= 0; i--)
            {
                if (doors[i] == lastEntryDoor)
                    doors.RemoveAt(i);
            }
        }
        return doors;
    }
}
