/*
 * Drives a bungler's per-step movement and its animation-frame hooks. UpdateBehavior chooses
 * between climbing out, starting a fall and horizontal movement. Each nested class captures the
 * owning controller plus an offset, target cell or state. Most of them set or clear the owner's
 * Sprite.IsAdvancing flag depending on the current frame, nearby tiles and neighbouring bunglers.
 * They share the owner's Position, Position2, Sprite and DrawOffset.
 */
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal sealed partial class BunglerController : Actor
{
    private void UpdateBehavior()
    {
        // The bungler climbs toward Exit and stops here when its cell is blocked but the cell
        // below (Y+1) is open, or when the cell below is a buried ladder.
        if (IsBlockedAt(Position.X, Position.Y) && !IsBlockedAt(Position.X, Position.Y + 1))
        {
            ProcessClimbStep(Exit);
            return;
        }
        if (Map.GetTileTypeAt(Position.X, Position.Y + 1) == TileTypes.LadderBuried)
        {
            ProcessClimbStep(Exit);
            return;
        }
        // After FallInHole with room to fall, a grounded bungler re-seats itself and begins a fall
        // at 0. An airborne one marks a cell Solid and then continues.
        if (PreviousState == ActorState.FallInHole && CanFallDown())
        {
            if (!IsAirborne)
            {
                SetPosition(Position.X, Position.Y);
                BeginFall(0);
                return;
            }
            // The marked cell is the bungler's own when blasted, otherwise the one below; at (5,7)
            // and not blasted, (5,8) becomes Solid.
            int row = Position.Y + (IsBlastedAt(Position.X, Position.Y) ? 0 : 1);
            Map.SetCell(TileFlag.Solid, Position.X, row);
        }
        // X comes from the bounds and Y snaps to the cell's pixel row before moving along
        // DownDirection; holeTimer is cleared afterwards.
        DrawOffset.X = GetBounds().X;
        DrawOffset.Y = GridHelpers.GridCellToPosition(Position.X, Position.Y).Y;
        AdvanceHorizontal(DownDirection);
        holeTimer = 0;
    }

    private void FlagFinished()
    {
        Sprite.IsAdvancing = true;
    }

    private sealed class MoveClosure
    {
        public BunglerController Owner;
        public Point Offset;

        internal void RunSequence()
        {
            int x = Owner.Position.X;
            int y = Owner.Position.Y;
            // Early exits apply only while the flag is already set: Left returns at once, and
            // Right with a flipped sprite holds the frame.
            if (Owner.Sprite.IsAdvancing)
            {
                if (Owner.Action == ActorAction.Left)
                {
                    Owner.Sprite.IsAdvancing = true;
                    return;
                }
                if (Owner.Action == ActorAction.Right && Owner.Sprite.Effects == SpriteEffects.FlipHorizontally)
                {
                    HoldFrame();
                    return;
                }
                if (Owner.Action == ActorAction.Up || Owner.Action == ActorAction.Down)
                {
                    // The tile in front is x-1 for an unflipped sprite and x+1 for a flipped one;
                    // from x=4 unflipped it checks (3,y).
                    int front = x + (Owner.Sprite.Effects == SpriteEffects.None ? -1 : 1);
                    if (Owner.IsBlockedAt(front, y))
                    {
                        HoldFrame();
                        return;
                    }
                }
            }

            // The awaited frame is 2 in a blocked cell and 4 otherwise.
            Owner.Sprite.Resume();
            int frame = 2;
            if (!Owner.IsBlockedAt(x, y))
            {
                frame = 4;
            }

            // Checks run only when the sprite sits on the chosen frame; a ladder-crossing neighbour
            // that does not hold this enemy passes on to the falling-bungler check.
            if (Owner.Sprite.CurrentFrameIndex == frame)
            {
                // A bungler one step away along Origin2.X sets the flag.
                if (Owner.HasBunglerAt(x + Owner.Origin2.X, y))
                {
                    Owner.Sprite.IsAdvancing = true;
                    return;
                }
                BunglerController other = null;
                // A bungler two steps away that is crossing ladders and sits on an earlier frame
                // holds this one.
                if (Owner.HasBunglerAt(x + Owner.Origin2.X * 2, y, ref other) && other.State == ActorState.CrossLadders)
                {
                    if (other.Sprite.CurrentFrameIndex < frame)
                    {
                        HoldFrame();
                        return;
                    }
                }
                // A bungler directly above at x+Offset.X that is falling, while this one
                // intersects that column's tile, sets the flag.
                if (Owner.HasBunglerAt(x + Offset.X, y - 1, ref other)
                    && (other.State == ActorState.Fall || other.State == ActorState.FallInHole)
                    && Owner.IntersectsTileBounds(x + Offset.X, y, true))
                {
                    Owner.Sprite.IsAdvancing = true;
                }
                // If the sprite is not on the awaited frame, the method ends after Resume without
                // touching the flag.
                return;
            }
        }

        private void HoldFrame()
        {
            Owner.Sprite.IsAdvancing = true;
        }
    }

    private sealed class HoleClosure
    {
        public BunglerController Owner;
        public Point Offset;

        internal void MoveStep()
        {
            Owner.SetPosition(Owner.Position.X, Owner.Position.Y);
            Owner.AdvanceHorizontal(Point.Zero);
            // The draw X shifts by twice the origin X against Offset.X; with origin 8 and Offset.X
            // 1 it moves by -16.
            Owner.DrawOffset.X += Owner.Sprite.OriginPosition.X * 2f * -Offset.X;
            // Home is applied only when both the current cell and the cell above are blocked.
            if (Owner.IsBlockedAt(Owner.Position.X, Owner.Position.Y) && Owner.IsBlockedAt(Owner.Position.X, Owner.Position.Y - 1))
            {
                Owner.ApplyMovement(Owner.Home);
            }
        }

        internal void ChasePlayer()
        {
            int x = Owner.Position.X;
            int side = Owner.Origin2.X;
            // Frames 8 and 19 trigger the checks on the row above Position2.
            bool atEdge = Owner.Sprite.CurrentFrameIndex == 8 || Owner.Sprite.CurrentFrameIndex == 19;
            BunglerController other = null;

            if (atEdge)
            {
                if (Owner.HasBunglerAt(x, Owner.Position2.Y - 1, ref other))
                {
                    Owner.Sprite.IsAdvancing = true;
                    return;
                }
                if (Owner.HasBunglerAt(x + side, Owner.Position2.Y - 1, ref other) && !OverlapsHoleBelow(other))
                {
                    Owner.Sprite.IsAdvancing = true;
                    return;
                }
                bool idleBehind = false;
                if (Owner.HasBunglerAt(x - side, Owner.Position2.Y - 1, ref other))
                {
                    idleBehind = other.State == ActorState.Idle;
                    if (!idleBehind && !OverlapsHoleBelow(other))
                    {
                        Owner.Sprite.IsAdvancing = true;
                        return;
                    }
                }
                // An idle bungler behind skips the same-row blocked-neighbour check.
                if (!idleBehind
                    && Owner.HasBunglerAt(x + side, Owner.Position.Y, ref other)
                    && Owner.IsBlockedAt(x + side, Owner.Position.Y))
                {
                    Owner.Sprite.IsAdvancing = true;
                    return;
                }
            }

            // Because || short-circuits, other is the first neighbour found on either side. One
            // climbing out past frame 8 while this sprite is on frame 8 sets the flag; every other
            // path reaching here clears it.
            if ((Owner.HasBunglerAt(x + side, Owner.Position2.Y, ref other) || Owner.HasBunglerAt(x - side, Owner.Position2.Y, ref other))
                && other.State == ActorState.ClimbOutOfHole
                && other.Sprite.CurrentFrameIndex > 8
                && Owner.Sprite.CurrentFrameIndex == 8)
            {
                Owner.Sprite.IsAdvancing = true;
                return;
            }
            Owner.Sprite.IsAdvancing = false;
        }

        internal bool OverlapsHoleBelow(BunglerController other)
        {
            Vector2 cell = GridHelpers.GridCellToPosition(Owner.Position2.X, Owner.Position2.Y - 1);
            // The area starts 11 px left of the cell above, is 44 px wide and one tile high. The
            // result is true only on frame 8 and when other's bounds miss that area.
            Rectangle area = new Rectangle((int)cell.X - 11, (int)cell.Y, 44, GridHelpers.TileSize);
            if (Owner.Sprite.CurrentFrameIndex != 8)
            {
                return false;
            }
            return !area.Intersects(other.GetBounds());
        }
    }

    private sealed class AlignState
    {
        public ActorState State;
        public BunglerController Owner;
        public Point Offset;

        internal void AlignHorizontal()
        {
            // In the default state the draw X is the bounds minus the origin X. Otherwise it is
            // the bounds X, minus 3 more when Offset equals Down2.
            if (State == default(ActorState))
            {
                Owner.DrawOffset.X = Owner.GetBounds().X - Owner.Sprite.OriginPosition.X;
                return;
            }
            Owner.DrawOffset.X = Owner.GetBounds().X;
            if (Offset == Owner.Down2)
            {
                Owner.DrawOffset.X -= 3f;
            }
        }
    }

    private sealed class MoveContext
    {
        public BunglerController Owner;
        public int TargetX;
        public int TargetY;

        internal void Teleport()
        {
            // The move is relayed only when the target cell holds no actor and no TeleportBusy
            // flag; the flag is cleared first.
            if (!Owner.HasActorAt(TargetX, TargetY) && !Owner.Map.ContainsCell(TileFlag.TeleportBusy, TargetX, TargetY))
            {
                Owner.Sprite.IsAdvancing = false;
                Owner.RelayMove(TargetX, TargetY);
            }
        }
    }
}
