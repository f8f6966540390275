using System;
using System.Linq;
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;

/// <summary>
/// The guard's decisions: climbing out of a hole, picking up and dropping gold, and the route
/// toward the nearest runner, or toward the board's target point when no runner is in play.
/// </summary>
internal sealed partial class BunglerController : Actor
{
    /// <summary>
    /// The guard's column among the level's guards; online, the guard of a player with no lives left.
    /// </summary>
    public int Index
    {
        get { return groundOffset; }
    }

    /// <summary>
    /// Counts down the time in a hole. Returns true while the guard has to wait; on the last count
    /// the route is planned from the row above.
    /// </summary>
    private bool TickHoleEscape()
    {
        if (State != ActorState.StuckInHole)
            return false;
        if (holeTimer == 0)
        {
            holeTimer = HoleDuration;
            return true;
        }
        holeTimer--;
        if (holeTimer != 0)
            return true;
        currentRow--;
        return false;
    }

    /// <summary>
    /// Chooses whether to take the gold underfoot or to drop the gold carried.
    /// </summary>
    private void UpdateActionState()
    {
        if (carriedTile == TileTypes.None)
        {
            TileTypes item = Map.GetTileType(Position.X, Position.Y);
            if (!TileRules.IsGold(item))
                pendingAction = ActorAction.None;
            else if (IsDead && State == ActorState.Fall)
                pendingAction = ActorAction.CollectTool;
            else if (!IsInteractable())
                pendingAction = ActorAction.None;
            else if (!base.CanFallDown())
                // About one decision in twenty takes the gold.
                pendingAction = Level2.NextBelow(PhotonClientComponent.RandomSource, 32767) < 1638 ? ActorAction.CollectTool : ActorAction.None;
            return;
        }
        bool busy = State == ActorState.Fall || State == ActorState.StuckInHole || State == ActorState.ClimbOutOfHole
            || State == ActorState.FallInHole || (State == ActorState.StuckInRopeTrap && IsAirborne)
            || IsBlockedAt(Position.X, Position.Y) || IsBlockedAt(Position.X, Position.Y + 1)
            || Map.GetTileTypeAt(Position.X, Position.Y) == TileTypes.HHBar;
        pendingAction = !busy && Level2.NextBelow(PhotonClientComponent.RandomSource, 32767) < 364 ? ActorAction.CollectTool : ActorAction.None;
    }

    /// <summary>
    /// Plans a move toward each runner in play; the last one planned sets the move. Without a
    /// runner the guard heads for the board's target point.
    /// </summary>
    private void RefreshActors()
    {
        bool found = false;
        foreach (RunnerActor runner in Actors.OfType<RunnerActor>())
        {
            if (!runner.CanUseTransporter())
                continue;
            currentX = runner.Position2.X;
            climbProgress = runner.Position2.Y;
            PlanRoute();
            found = true;
        }
        if (found)
            return;
        currentX = Board.CursorPosition.X;
        climbProgress = Board.CursorPosition.Y;
        PlanRoute();
    }

    private void PlanRoute()
    {
        if (TryChaseInCell() || TryWalkAlongRow())
            return;
        ComputeRoute();
        ScanVertical();
        ScanLeft();
        ScanRight();
    }

    /// <summary>
    /// A runner in the guard's own cell is chased along the larger axis between the two centres,
    /// ties going sideways.
    /// </summary>
    private bool TryChaseInCell()
    {
        if (currentX != goalX || climbProgress != currentRow)
            return false;
        Rectangle target = Rectangle.Empty;
        foreach (RunnerActor runner in Actors.OfType<RunnerActor>())
        {
            if (runner.CanUseTransporter() && runner.Position2 == new Point(currentX, climbProgress))
            {
                target = runner.GetBounds();
                break;
            }
        }
        if (target == Rectangle.Empty)
            return false;
        Rectangle own = GetBounds();
        if (Math.Abs(target.Center.Y - own.Center.Y) <= Math.Abs(target.Center.X - own.Center.X))
            lastDirection = target.Center.X > own.Center.X ? ActorAction.Right : ActorAction.Left;
        else
            lastDirection = target.Center.Y <= own.Center.Y ? ActorAction.Up : ActorAction.Down;
        bestCost = 0;
        return true;
    }

    /// <summary>
    /// A target on the guard's row is walked to when every cell on the way has a floor. Returns
    /// false when a gap is met.
    /// </summary>
    private bool TryWalkAlongRow()
    {
        if (currentRow != climbProgress)
            return false;
        if (goalX == currentX)
        {
            lastDirection = ActorAction.None;
            return true;
        }
        int step = goalX < currentX ? 1 : -1;
        int x = goalX;
        do
        {
            x += step;
            TileTypes tile = Map.GetTileTypeAt(x, currentRow);
            // Ladders and bars hold the guard up; the bottom row needs no floor.
            if (tile == TileTypes.Ladder || tile == TileTypes.LadderBuried || tile == TileTypes.HHBar || currentRow >= ClimbAnimationIndex)
                continue;
            tile = Map.GetTileTypeAt(x, currentRow + 1);
            if (tile == TileTypes.None || tile == TileTypes.Liquid || tile == TileTypes.Trapdoor)
                return false;
            if (tile == TileTypes.PhazeExit && Map.ContainsCell(TileFlag.DontDraw, x, step > 0 ? currentRow : currentRow + 1))
                return false;
        }
        while (x != currentX);
        RecordStep(x, currentRow, step > 0 ? ActorAction.Right : ActorAction.Left);
        return true;
    }

    /// <summary>
    /// While climbing or on a bar, a guard ahead stops this one; otherwise the sprite's hold decides.
    /// </summary>
    private bool CanAdvance()
    {
        if ((State == ActorState.ClimbLadder || State == ActorState.ClimbDownLadder || State == ActorState.HHBar) && Sprite.IsRunning)
            return HasBunglerAt(Position.X + Origin2.X, Position.Y + Origin2.Y);
        return Sprite.IsRunning;
    }

    /// <summary>
    /// A floor or wall for route planning. A dead guard passes through dug holes.
    /// </summary>
    private bool IsBlockingTile(int x, int y)
    {
        TileTypes tile = Map.GetTileTypeAt(x, y);
        if (IsDead && tile == TileTypes.Blastable && Map.ContainsCell(TileFlag.BlastedOrPhazed, x, y))
            return false;
        return tile == TileTypes.Blastable || tile == TileTypes.Solid || tile == TileTypes.Goo
            || tile == TileTypes.Phaze || tile == TileTypes.PhazeExit;
    }
}
