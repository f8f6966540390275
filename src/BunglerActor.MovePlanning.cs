/*
 * Ranks candidate moves for the bungler actor by scanning the tile map around its last grid cell
 * (LastX, LastY), and adjusts its draw offset, animation and state when it falls, hangs or gets
 * trapped. Each Plan method probes columns and asks one of the two row scanners for a stopping
 * row. It then passes the column, row and command to QueueMove, which keeps only the cheapest
 * result in SavedTimer and QueuedAction. QueueMove only ever lowers SavedTimer, so a new result
 * can win only if SavedTimer was set high before the round. RetryCount and PendingCount carry
 * column progress from one call to the next.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using LodeRunner.Tiles;

internal sealed partial class BunglerActor : Actor
{
    private void PlanVerticalMoves()
    {
        int row = 0;

        // Down is considered only above row DefaultDelay and only when the cell below does not
        // block; the downward scan then finds how far the actor could go.
        if (LastY < DefaultDelay &&
            !IsBlockingTile(LastX, LastY + 1))
        {
            row = FindRightEdge(LastX);
            QueueMove(LastX, row, ActorCommand.Down);
        }

        // Up is considered only below row 1, and only when the current cell is a ladder or a
        // buried ladder.
        if (LastY > 1)
        {
            TileTypes ll = Map._VhA(LastX, LastY);
            if (ll == TileTypes.Ladder ||
                ll == TileTypes.LadderBuried)
            {
                row = FindLeftEdge(LastX);
                QueueMove(LastX, row, ActorCommand.Up);
            }
        }
    }

    private void PlanRightwardMoves()
    {
        int row = 0;

        // At most one column is handled per call, at RetryCount, which then drops by one so later
        // calls approach LastX; once RetryCount is at or below LastX nothing happens.
        if (RetryCount > LastX)
        {
            if (LastY < DefaultDelay &&
                !IsBlockingTile(RetryCount, LastY + 1))
            {
                row = FindRightEdge(RetryCount);
                QueueMove(RetryCount, row, ActorCommand.Right);
            }

            if (LastY > 1)
            {
                TileTypes lr = Map._VhA(RetryCount, LastY);
                if (lr == TileTypes.Ladder ||
                    lr == TileTypes.LadderBuried)
                {
                    row = FindLeftEdge(RetryCount);
                    QueueMove(RetryCount, row, ActorCommand.Right);
                }
            }

            RetryCount--;
        }
    }

    private void PlanLeftwardMoves()
    {
        int row = 0;
        TileTypes ll;

        // Unlike the rightward pass, this loops over every column from PendingCount to LastX - 1
        // in one call and leaves PendingCount at LastX, so a second call does nothing until
        // PendingCount is lowered.
        for (; PendingCount < LastX; PendingCount++)
        {
            if (LastY < DefaultDelay &&
                !IsBlockingTile(PendingCount, LastY + 1))
            {
                row = FindRightEdge(PendingCount);
                QueueMove(PendingCount, row, ActorCommand.Left);
            }

            if (LastY > 1)
            {
                ll = Map._VhA(PendingCount, LastY);
                if (ll == TileTypes.Ladder ||
                    ll == TileTypes.LadderBuried)
                {
                    row = FindLeftEdge(PendingCount);
                    QueueMove(PendingCount, row, ActorCommand.Left);
                }
            }
        }
    }

    /// <summary>
    /// Cost has three bands. A row equal to ScratchValue costs DelayTicks plus the column distance
    /// from LastX. A smaller row costs HeightLimit plus how far it falls short, and a larger one
    /// costs ShiftCostC plus the excess. With ScratchValue 5 and LastX 4, column 7 at row 5 costs
    /// DelayTicks + 3, while row 3 costs HeightLimit + 2.
    /// </summary>
    private void QueueMove(int column, int row, ActorCommand command)
    {
        int cost = 0;

        if (row == ScratchValue)
        {
            if (column >= LastX)
            {
                cost = DelayTicks + (column - LastX);
            }
            else
            {
                cost = DelayTicks + (LastX - column);
            }
        }
        else if (row < ScratchValue)
        {
            cost = HeightLimit + (ScratchValue - row);
        }
        else
        {
            cost = ShiftCostC + (row - ScratchValue);
        }

        // The test is strict, so on a tie the earlier queued command stays and the order in which
        // the Plan methods run decides ties.
        if (cost < SavedTimer)
        {
            SavedTimer = cost;
            QueuedAction = command;
        }
    }

    /// <summary>
    /// Walks upward from LastY while the cell is a ladder and returns the first non-ladder row. It
    /// stops one row higher instead where a neighbouring column gives footing (a blocking tile or
    /// ladder beside, or an HHBar one row up) and that row is below ScratchValue. A ladder reaching
    /// row 1 returns 1, and a LastY of 1 or less comes back unchanged.
    /// </summary>
    private int FindLeftEdge(int column)
    {
        int start = LastY;

        while (start > 1)
        {
            TileTypes tile = Map._VhA(column, start);
            if (tile != TileTypes.Ladder &&
                tile != TileTypes.LadderBuried)
            {
                return start;
            }

            // The column > 1 and column < HangOffset checks skip the neighbour test on that side
            // at column 1 and at HangOffset or beyond.
            if (column > 1)
            {
                TileTypes side = Map._VhA(column - 1, start);
                TileTypes below = Map._VhA(column - 1, start - 1);
                if ((IsBlockingTile(column - 1, start) ||
                    side == TileTypes.Ladder ||
                    side == TileTypes.LadderBuried ||
                    below == TileTypes.HHBar) &&
                    start - 1 < ScratchValue)
                {
                    return start - 1;
                }
            }

            if (column < HangOffset)
            {
                TileTypes side = Map._VhA(column + 1, start);
                TileTypes below = Map._VhA(column + 1, start - 1);
                if ((IsBlockingTile(column + 1, start) ||
                    side == TileTypes.Ladder ||
                    side == TileTypes.LadderBuried ||
                    below == TileTypes.HHBar) &&
                    start - 1 < ScratchValue)
                {
                    return start - 1;
                }
            }

            start--;
        }

        return start;
    }

    /// <summary>
    /// Walks downward from LastY and stops at the first row whose cell below blocks. On a
    /// non-default tile it also stops where a neighbouring column has a blocking tile or ladder one
    /// row down, or an HHBar on the same row, but only at or past ScratchValue. If nothing stops
    /// it, it returns DefaultDelay.
    /// </summary>
    private int FindRightEdge(int column)
    {
        int start = LastY;

        while (start < DefaultDelay)
        {
            if (IsBlockingTile(column, start + 1))
            {
                return start;
            }

            TileTypes tile = Map._VhA(column, start);
            // A cell holding the zero value of TileTypes skips the neighbour tests, so only the
            // blocking check below can end the scan there.
            if (tile != default(TileTypes))
            {
                if (column > 1)
                {
                    TileTypes above = Map._VhA(column - 1, start + 1);
                    TileTypes side = Map._VhA(column - 1, start);
                    if ((IsBlockingTile(column - 1, start + 1) ||
                        above == TileTypes.Ladder ||
                        above == TileTypes.LadderBuried ||
                        side == TileTypes.HHBar) &&
                        start >= ScratchValue)
                    {
                        return start;
                    }
                }

                if (column < HangOffset)
                {
                    TileTypes above = Map._VhA(column + 1, start + 1);
                    TileTypes side = Map._VhA(column + 1, start);
                    if ((IsBlockingTile(column + 1, start + 1) ||
                        above == TileTypes.Ladder ||
                        above == TileTypes.LadderBuried ||
                        side == TileTypes.HHBar) &&
                        start >= ScratchValue)
                    {
                        return start;
                    }
                }
            }

            start++;
        }

        return start;
    }

    private void SnapFeetToGround()
    {
        DrawOffset.Y = GetCollisionBox().Y - 1;
    }

    private void AlignFeetToFloor()
    {
        // Takes the _aM(0) offset, _Vk.Y and one more pixel off the collision box Y;
        // AlignFeetToLadder computes exactly the same value.
        DrawOffset.Y = GetCollisionBox().Y - Body._aM(0).Y - Body._Vk.Y - 1f;
    }

    private void AlignFeetToLadder()
    {
        DrawOffset.Y = GetCollisionBox().Y - Body._aM(0).Y - Body._Vk.Y - 1f;
    }

    private void TrapInHole()
    {
        SpriteEffects seff = default(SpriteEffects);

        // Lowering Y moves the actor one row up, matching the direction the upward scan uses.
        SetTilePosition(Position.X, Position.Y - 1);
        // The flip is saved before ChangeAnimation and written back after it, so the trapped
        // animation keeps the actor's facing.
        seff = Body._rCA;
        ChangeAnimation(ActorState.StuckInHole, true);

        Body._rCA = seff;
        Body._9 = true;
        Body._TS(0, 1);
        // Clearing Command drops pending input so the trapped actor does not act on it.
        Command = ActorCommand.None;
    }

    private void CheckAllGoldCollected()
    {
        // Acts once Body._IIA reaches Body._uQ - 1 or more, and only if _2hA is false for the cell
        // below; CanAct is then set in both branches.
        if (Body._IIA >= Body._uQ - 1)
        {
            if (!_2hA(Position.X, Position.Y + 1))
            {
                if (base.CanReachLadder())
                {
                    OnWait(0);
                }
                else
                {
                    ApplyMove(new Point());
                }

                CanAct = true;
            }
        }
    }

    [System.Diagnostics.DebuggerHidden]
    private void ForwardCellChange(int column, int row)
    {
        base.ReceiveTeleport(column, row);
    }

    private void MoveToCurrentTarget()
    {
        // The sprite flip in Body._rCA is turned into a direction, so the release follows the side
        // the actor faces.
        ReleaseHangingBar(GridHelper.ToDirection(Body._rCA));
    }

    private void UpdateFallingMotion()
    {
        int solidRow = 0;

        // A solid cell underfoot with a non-solid cell below starts the move down at once; a
        // buried ladder below does the same.
        if (IsTileSolidAt(Position.X, Position.Y) &&
            !IsTileSolidAt(Position.X, Position.Y + 1))
        {
            OnTileEnter(MoveDown);
            return;
        }

        if (Map._VhA(Position.X, Position.Y + 1) == TileTypes.LadderBuried)
        {
            OnTileEnter(MoveDown);
            return;
        }

        // After a fall into a hole with a ladder in reach, the cell is marked solid only while
        // IsActive: this row if _bd holds, otherwise the row below. The actor is then snapped to
        // its cell and waits.
        if (LastState == ActorState.FallInHole && CanReachLadder())
        {
            if (IsActive)
            {
                solidRow = Position.Y + (!_bd(Position.X, Position.Y) ? 1 : 0);
                Map._j7(TileFlag.Solid, Position.X, solidRow);
            }

            SetTilePosition(Position.X, Position.Y);
            OnWait(0);
            return;
        }

        // Otherwise the offset is rebuilt from the collision box X and the cell's pixel Y before
        // ApplyMove, and Body._Vk.X is taken off X only after the move.
        DrawOffset.X = GetCollisionBox().X;
        DrawOffset.Y = GridHelper.CellToPixel(Position.X, Position.Y).Y;
        ApplyMove(LeftDirection);
        DrawOffset.X = DrawOffset.X - Body._Vk.X;

        HoldCount = 0;
    }

    private void MarkLevelFinished()
    {
        Body._VP = true;
    }

    private sealed partial class MoveContext
    {
        public BunglerActor Owner;
        public Point Offset;
    }
}
