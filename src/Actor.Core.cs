using Microsoft.Xna.Framework;
using LodeRunner.Tiles;

/// <summary>Abstraction for Bad Guy</summary>
internal abstract partial class Actor
{
    #region Enumeration
    /// <summary>Action enumerator</summary>
    public enum ActorState
    {
        /// <summary>Unknown action</summary>
        None = -1,
        /// <summary>Run</summary>
        Run,
        /// <summary>Hand-hand bar</summary>
        HHBar,
        /// <summary>Blast</summary>
        Blast,
        /// <summary>Climb ladder</summary>
        ClimbLadder,
        /// <summary>Climb down ladder</summary>
        ClimbDownLadder,
        /// <summary>Cross ladders</summary>
        CrossLadders,
        /// <summary>Jump</summary>
        JumpOff,
        /// <summary>Faller</summary>
        Fall,
        /// <summary>Idle</summary>
        Idle,
        /// <summary>Goes to puzzle falling</summary>
        EnterPuzzleFalling,
        /// <summary>Idle while loading from level start</summary>
        IdleStraight,
        /// <summary>Use pickaxe</summary>
        UsePickAxe,
        /// <summary>Use Befuddlement Gas</summary>
        UseBefuddlementGas,
        /// <summary>Use Rope Trap</summary>
        UseRopeTrap,
        /// <summary>Use Jackhammer</summary>
        UseJackhammer,
        /// <summary>Swim when in water</summary>
        Swim,
        /// <summary>Enter hole in teleporter</summary>
        TeleportReceive,
        /// <summary>Use Goo</summary>
        UseGoo,
        /// <summary>Use bomb</summary>
        DropBomb,
        /// <summary>Eaten by Bungler</summary>
        EatenByBungler,
        /// <summary>Blown up by bomb</summary>
        BlastedByBomb,
        /// <summary>Buried under rocks</summary>
        BuriedUnderRocks,
        /// <summary>Was hit by brick</summary>
        CrushedByBrick,
        /// <summary>Got caught in Rope Trap</summary>
        StuckInRopeTrap,
        /// <summary>Befuddled</summary>
        Befuddled,
        /// <summary>Run in goo</summary>
        RunInGoo,
        /// <summary>Running onto puzzle while standing on ground</summary>
        EnterPuzzleOnGround,
        /// <summary>Exits puzzle on ground</summary>
        ExitPuzzle,
        /// <summary>Use hidey-hole</summary>
        UseHideyHole,
        /// <summary>Exit hole in teleporter</summary>
        TeleportTransmit,
        /// <summary>Runner being regenerated</summary>
        RunnerRegen,
        /// <summary>Falling in hole</summary>
        FallInHole = 50,
        /// <summary>Climb out of hole</summary>
        ClimbOutOfHole,
        /// <summary>Eat Lode Runner</summary>
        EatRunner,
        /// <summary>Go enter puzzle</summary>
        EnterPuzzle,
        /// <summary>Stuck in hole</summary>
        StuckInHole,
        /// <summary>Eat Lode Runner on hand-hand bar</summary>
        EatRunnerOnMonkeyBar
    };
    #endregion

    #region Enemy Action Tokens
    /// <summary>Enemy action tokens</summary>
    protected enum ActorAction { None = -1, CastIntoOblivion, CollectTool, UseTool, UseBomb, Left, Down, Right, BlastLeft, Up, BlastRight };
    #endregion

    private sealed partial class BarClimbState
    {
        // If on a hand-hand bar, move along it
        internal void UpdateBarHang()
        {
            // Rope movement runs only while the tile under the current position is a hand-hand
            // bar; on any other tile this call does nothing.
            if (Owner.Map.GetTileTypeAt(Owner.Position.X, Owner.Position.Y) == TileTypes.HHBar)
                Owner.UpdateRopeMovement(Destination);
        }

        /// <summary>
        /// Each call makes exactly one move: a step toward home when blocked, otherwise a
        /// horizontal advance.
        /// </summary>
        internal void ProcessStateLoop()
        {
            // The current position is re-applied before the blocked test, so the test and the
            // moves after it start from what SetPosition sets.
            Owner.SetPosition(Owner.Position.X, Owner.Position.Y);
            // Blocked: step back toward home
            if (Owner.IsBlockedAt(Owner.Position.X, Owner.Position.Y))
            {
                // When blocked, the actor moves only toward Home on this pass; the return keeps
                // the horizontal advance below from also running.
                Owner.ProcessClimbStep(Owner.Home);
                return;
            }

            // default(Point) passes (0, 0) as the argument.
            Owner.AdvanceHorizontal(default(Point));
        }
    }

    /// <summary>
    /// Holds an owner and a map point so OnReset can be applied to them later, for example from a
    /// deferred callback.
    /// </summary>
    private sealed class ActionAtLocation
    {
        /// <summary>
        /// Must be set before ApplyAtLocation runs, or the call throws.
        /// </summary>
        public Actor Owner;
        public Point Target;

        internal void ApplyAtLocation()
        {
            // Passes the stored point as separate X and Y values.
            Owner.OnReset(Target.X, Target.Y);
        }
    }

    /// <summary>
    /// Holds an owner and a cell so the action on that cell can run later.
    /// </summary>
    private sealed class ActionAtCell
    {
        /// <summary>
        /// Must be set before ApplyAtCell runs, or the call throws.
        /// </summary>
        public Actor Owner;
        public int Column;
        public int Row;

        internal void ApplyAtCell()
        {
            // Column is passed first, then Row.
            Owner.StartTeleport(Column, Row);
        }
    }
}
