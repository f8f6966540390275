/*
 * Nested helper classes of a partial actor decide, on each call, whether Body._VP is set, using
 * the actor's command, facing, neighbouring actors found through _K1 and solid tiles. MoveContext
 * handles movement along a row. HoleExitContext moves and checks an actor leaving a hole.
 * ActionContext sets the horizontal draw offset. PendingMove forwards a cell change only when the
 * target cell is free.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal sealed partial class BunglerActor : Actor
{
    private sealed partial class MoveContext
    {
        /// <summary>
        /// When Body._VP is already set, a command against _rCA (Left with None, Right with
        /// FlipHorizontally) copies _IIA into _2Z, calls _DAA(true) and returns. So does Up or Down
        /// with a solid tile one column left when _rCA is None, otherwise one column right.
        /// </summary>
        internal void RunMoveStates()
        {
            if (Owner.Body._VP)
            {
                if ((Owner.Command == ActorCommand.Left && Owner.Body._rCA == SpriteEffects.None)
                    || (Owner.Command == ActorCommand.Right && Owner.Body._rCA == SpriteEffects.FlipHorizontally))
                {
                    Owner.Body._2Z = Owner.Body._IIA;
                    Owner.Body._DAA(true);
                    return;
                }

                if ((Owner.Command == ActorCommand.Up || Owner.Command == ActorCommand.Down)
                    && Owner.IsTileSolidAt(Owner.Position.X + (Owner.Body._rCA == SpriteEffects.None ? -1 : 1), Owner.Position.Y))
                {
                    Owner.Body._2Z = Owner.Body._IIA;
                    Owner.Body._DAA(true);
                    return;
                }
            }

            // _9e always runs before the remaining checks, and those checks apply only when _IIA
            // equals step.
            Owner.Body._9e();

            // step is 2 on a solid tile and 4 otherwise, so with _IIA at 3 the method returns
            // here.
            int step = Owner.IsTileSolidAt(Owner.Position.X, Owner.Position.Y) ? 2 : 4;
            if (Owner.Body._IIA != step)
            {
                return;
            }

            if (Owner._2hA(Owner.Position.X + Owner.Direction.X, Owner.Position.Y))
            {
                Owner.Body._VP = true;
                return;
            }

            BunglerActor other = null;
            // An actor two columns ahead that is crossing ladders, whose _IIA is at least step but
            // differs from this actor's, sets _VP.
            if (Owner._K1(Owner.Position.X + Owner.Direction.X * 2, Owner.Position.Y, ref other)
                && other.State == ActorState.CrossLadders
                && other.Body._IIA >= step
                && Owner.Body._IIA != other.Body._IIA)
            {
                Owner.Body._VP = true;
                return;
            }

            // This looks for an actor one row up in the Offset column. _VP is set only if that
            // actor is falling and IntersectsTileAt holds for the Offset column on the current
            // row.
            if (!Owner._K1(Owner.Position.X + Offset.X, Owner.Position.Y - 1, ref other))
            {
                return;
            }

            if (other.State != ActorState.Fall && other.State != ActorState.FallInHole)
            {
                return;
            }

            if (Owner.IntersectsTileAt(Owner.Position.X + Offset.X, Owner.Position.Y, true))
            {
                Owner.Body._VP = true;
            }
        }
    }

    private sealed class HoleExitContext
    {
        public BunglerActor Actor;
        public Point Direction;

        /// <summary>
        /// Snaps to the tile and applies a zero move. It then shifts DrawOffset.X by twice
        /// Body._Vk.X against Direction.X; for example, _Vk.X 3 and Direction.X 1 give -6.
        /// </summary>
        internal void UpdateClimb()
        {
            Actor.SetTilePosition(Actor.Position.X, Actor.Position.Y);
            Actor.ApplyMove(default(Point));
            Actor.DrawOffset.X += Actor.Body._Vk.X * 2f * -Direction.X;

            if (Actor.IsTileSolidAt(Actor.Position.X, Actor.Position.Y)
                && Actor.IsTileSolidAt(Actor.Position.X, Actor.Position.Y - 1))
            {
                Actor.MoveTo(Actor.HomePosition);
            }
        }

        internal void UpdateState()
        {
            // While _IIA is 8 or 19, four checks against the row above and the column ahead run in
            // order, and the first match sets _VP.
            bool climbing = Actor.Body._IIA == 8 || Actor.Body._IIA == 19;
            BunglerActor other = null;

            if (climbing)
            {
                if (Actor._K1(Actor.Position.X, Actor.Location.Y - 1, ref other))
                {
                    Actor.Body._VP = true;
                    return;
                }

                if (Actor._K1(Actor.Position.X + Actor.Direction.X, Actor.Location.Y - 1, ref other)
                    && !IsHoleAbove(other))
                {
                    Actor.Body._VP = true;
                    return;
                }

                if (Actor._K1(Actor.Position.X - Actor.Direction.X, Actor.Location.Y - 1, ref other)
                    && other.State != ActorState.Idle
                    && !IsHoleAbove(other))
                {
                    Actor.Body._VP = true;
                    return;
                }

                if (Actor._K1(Actor.Position.X + Actor.Direction.X, Actor.Position.Y, ref other)
                    && Actor.IsTileSolidAt(Actor.Position.X + Actor.Direction.X, Actor.Position.Y))
                {
                    Actor.Body._VP = true;
                    return;
                }
            }

            // The || short-circuits, so other holds the actor ahead if one exists, otherwise the
            // one behind. If neither exists, _VP is cleared.
            if (!Actor._K1(Actor.Position.X + Actor.Direction.X, Actor.Location.Y, ref other)
                && !Actor._K1(Actor.Position.X - Actor.Direction.X, Actor.Location.Y, ref other))
            {
                Actor.Body._VP = false;
                return;
            }

            // This is true only when that neighbour is climbing out with _IIA past 8 while this
            // actor's _IIA is exactly 8.
            if (other.State == ActorState.ClimbOutOfHole
                && other.Body._IIA > 8
                && Actor.Body._IIA == 8)
            {
                Actor.Body._VP = true;
                return;
            }

            Actor.Body._VP = false;
        }

        internal bool IsHoleAbove(BunglerActor other)
        {
            // The area starts 11 pixels left of the cell above and is 44 by 22. The result is
            // false unless _IIA is 8, and otherwise true only when other's box misses the area.
            Vector2 pixel = GridHelper.CellToPixel(Actor.Location.X, Actor.Location.Y - 1);
            Rectangle area = new Rectangle((int)pixel.X - 11, (int)pixel.Y, 44, 22);

            if (Actor.Body._IIA != 8)
            {
                return false;
            }

            return !area.Intersects(other.GetCollisionBox());
        }
    }

    private sealed class ActionContext
    {
        public ActorState State;
        public BunglerActor Actor;
        public Point Target;

        internal void AlignX()
        {
            // With the default State, the offset is the box X minus Body._Vk.X. Otherwise it is
            // the box X, less 3 when Target equals HomePoint; for example, a box X of 40 gives 37.
            if (State == default(ActorState))
            {
                Actor.DrawOffset.X = Actor.GetCollisionBox().X - Actor.Body._Vk.X;
                return;
            }

            Actor.DrawOffset.X = Actor.GetCollisionBox().X;
            if (Target == Actor.HomePoint)
            {
                Actor.DrawOffset.X -= 3f;
            }
        }
    }

    private sealed class PendingMove
    {
        public BunglerActor Owner;
        public int TargetX;
        public int TargetY;

        /// <summary>
        /// Stops when _4h holds or the map marks the target TeleportBusy. Otherwise it clears _VP
        /// before calling ForwardCellChange.
        /// </summary>
        internal void TryTeleport()
        {
            if (Owner._4h(TargetX, TargetY))
            {
                return;
            }

            if (Owner.Map._CH(TileFlag.TeleportBusy, TargetX, TargetY))
            {
                return;
            }

            Owner.Body._VP = false;
            Owner.ForwardCellChange(TargetX, TargetY);
        }
    }
}
