/*
 * Part of the Actor class that reacts to the tile an actor occupies. Per-update checks read the
 * map at the actor's cell and switch its state or animation: leaving hand-over-hand bars, falling,
 * dropping into liquid, replaying a burial animation, picking up bombs and gold, and starting
 * teleports. Around them sit the command and state enums, thin property accessors, one-line static
 * wrappers over framework calls, and four small nested classes. Each nested class holds an owning
 * actor and captured coordinates, and its method forwards them to that actor.
 */
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;

internal abstract partial class Actor
{
    /// <summary>
    /// None is pinned at -1, so the remaining commands count up from 0: CastIntoOblivion is 0 and
    /// BlastRight is 9.
    /// </summary>
    protected enum ActorCommand
    {
        None = -1,
        CastIntoOblivion,
        CollectTool,
        UseTool,
        UseBomb,
        Left,
        Down,
        Right,
        BlastLeft,
        Up,
        BlastRight
    }
    /// <summary>
    /// The states after None run from Run = 0 to RunnerRegen = 30. FallInHole is set to 50, so it
    /// and the five states after it take 50 to 55, and no state is named for 31 to 49.
    /// </summary>
    public enum ActorState
    {
        None = -1,
        Run,
        HHBar,
        Blast,
        ClimbLadder,
        ClimbDownLadder,
        CrossLadders,
        JumpOff,
        Fall,
        Idle,
        EnterPuzzleFalling,
        IdleStraight,
        UsePickAxe,
        UseBefuddlementGas,
        UseRopeTrap,
        UseJackhammer,
        Swim,
        TeleportReceive,
        ThrowGoo,
        DropBomb,
        EatenByBungler,
        BlastedByBomb,
        BuriedUnderRocks,
        CrushedByBrick,
        StuckInRopeTrap,
        Befuddled,
        RunInGoo,
        EnterPuzzleOnGround,
        ExitPuzzle,
        UseHideyHole,
        TeleportTransmit,
        RunnerRegen,
        FallInHole = 50,
        ClimbOutOfHole,
        EatRunner,
        EnterPuzzle,
        StuckInHole,
        EatRunnerOnMonkeyBar
    }

    /// <summary>
    /// This runs for a grounded state, for HHBar when the cell no longer holds a bar, or for
    /// Befuddled over a non-solid cell. If a ladder can then be reached, the actor is snapped to
    /// its tile and put into a wait with OnWait(0).
    /// </summary>
    protected virtual void ApplyFacing()
    {
        if (this.State == ActorState.Run || this.State == ActorState.Idle || this.State == ActorState.IdleStraight || this.State == ActorState.RunInGoo
            || (this.State == ActorState.HHBar && this.Map.GetTileAt(this.Position.X, this.Position.Y) != TileTypes.HHBar)
            || (this.State == ActorState.Befuddled && !this.IsTileSolidAt(this.Position.X, this.Position.Y)))
        {
            if (!this.CanReachLadder())
            {
                return;
            }
            this.SetTilePosition(this.Position.X, this.Position.Y);
            SpriteEffects spriteEffects = this.Body.Effects;
            this.OnWait(0);
            // The flip saved before OnWait(0) is written back, so the actor keeps facing the way
            // it did, whatever OnWait sets for Effects.
            this.Body.Effects = spriteEffects;
        }
    }

    protected virtual void HandleFall()
    {
        // Only the two falling states are handled here. Every other state leaves the method at
        // once.
        if (this.State != ActorState.Fall && this.State != ActorState.EnterPuzzleFalling)
        {
            return;
        }
        this.Body.Running = false;
        if (this.Map.GetTileAt(this.Position.X, this.Position.Y) == TileTypes.HHBar)
        {
            this.ReleaseHangingBar(this.MoveDown);
            // The state is checked after the release call. Only when it is HHBar by then does the
            // fall end here; otherwise the fall hook and the liquid check still run.
            if (this.State == ActorState.HHBar)
            {
                return;
            }
        }
        this.OnFallStart();
        this.UpdateSwimming();
    }
    /// <summary>
    /// When the current cell can be passed, the listed grounded, falling and jackhammer states and
    /// RunInGoo all call TransmitTeleport. Any other state does nothing.
    /// </summary>
    private void UpdateMovement()
    {
        if (this.CanPassAt(this.Position.X, this.Position.Y))
        {
            switch (this.State)
            {
                case ActorState.Run:
                case ActorState.HHBar:
                case ActorState.ClimbDownLadder:
                case ActorState.Fall:
                case ActorState.Idle:
                case ActorState.EnterPuzzleFalling:
                case ActorState.IdleStraight:
                case ActorState.UseJackhammer:
                    this.TransmitTeleport();
                    break;
                case ActorState.RunInGoo:
                    this.TransmitTeleport();
                    break;
            }
        }
    }

    /// <summary>
    /// The body animation is replayed while the actor is buried under rocks, or caught in a rope
    /// trap with its body running, as long as the map has no Rubble flag at its cell.
    /// </summary>
    protected virtual void CheckBurial()
    {
        if ((this.State == ActorState.BuriedUnderRocks || (this.State == ActorState.StuckInRopeTrap && this.Body.IsRunning)) && !this.Map.ContainsTile(TileFlag.Rubble, this.Position.X, this.Position.Y))
        {
            this.Body.Replay();
        }
    }
    /// <summary>
    /// Bomb pickup and gold pickup are tested one after the other on the same cell, and each needs
    /// CanOccupy. A disabled actor in CrossLadders is kept from the gold step only.
    /// </summary>
    private void ResolveTileInteractions()
    {
        if (this.IsTrapped())
        {
            return;
        }
        Point r = this.Position;
        Point delta;
        // An active actor running in goo checks the edge point from TryGetEdgePoint instead of its
        // own position.
        if (this.IsActive && this.State == ActorState.RunInGoo && this.TryGetEdgePoint(out delta))
        {
            r = delta;
        }
        TileTypes tileTypes;
        // If the tile type at the chosen cell cannot be read, the actor takes no pickup at all.
        if (!this.Map.TryReadTileType(r.X, r.Y, out tileTypes))
        {
            return;
        }
        if (TileRegistry.IsBomb(tileTypes) && this.CanOccupy(tileTypes))
        {
            this.OnTileChanged(tileTypes, r.X, r.Y);
        }
        if (!TileRegistry.IsGold(tileTypes) || !this.CanOccupy(tileTypes))
        {
            return;
        }
        if (this.IsDisabled && this.State == ActorState.CrossLadders)
        {
            return;
        }
        this.OnPositionSet(r.X, r.Y);
    }
    /// <summary>
    /// A swim starts only when the cell below holds Liquid and the collision box reaches into it.
    /// </summary>
    private void UpdateSwimming()
    {
        if (this.Map.GetTileAt(this.Position.X, this.Position.Y + 1) == TileTypes.Liquid && this.IntersectsTileAt(this.Position.X, this.Position.Y + 1, false))
        {
            bool flag = this.State == ActorState.Fall;
            // An inactive actor entering the puzzle by falling also counts, once the display index
            // reaches 17.
            if (!this.IsActive && this.State == ActorState.EnterPuzzleFalling && this.Body.DisplayIndex >= 17)
            {
                flag = true;
            }
            // A fall that follows EnterPuzzleFalling needs a cycle count above 2. For example,
            // with a cycle count of 2 the flag is false and no swim starts.
            if (this.State == ActorState.Fall && this.LastState == ActorState.EnterPuzzleFalling)
            {
                flag = this.Body.CycleCountValue > 2;
            }
            if (flag)
            {
                this.DescendLadder();
            }
        }
    }

    /// <summary>
    /// The row comes from the bottom edge of the collision box; x is passed as 0 and only the Y of
    /// the result is used.
    /// </summary>
    protected virtual void DescendLadder()
    {
        Point point = GridHelper.PixelToCell(0, this.GetCollisionBox().Bottom);
        // If that row is not liquid, the actor snaps to it. If it is liquid, the actor moves only
        // when it came from ClimbDownLadder, and otherwise keeps its position.
        if (this.Map.GetTileAt(this.Position.X, point.Y) != TileTypes.Liquid)
        {
            this.SetTilePosition(this.Position.X, point.Y);
        }
        else if (this.LastState == ActorState.ClimbDownLadder)
        {
            this.SetTilePosition(this.Position.X, point.Y - 1);
            this.SetTilePosition(this.Position.X, point.Y);
        }
        // The Swim animation starts at frame 1, or at frame 2 after climbing down a ladder, and
        // OnBlastEnd is subscribed to its End event.
        this.ChangeAnimation(ActorState.Swim, true);
        this.Body.StartIndex = 1;
        this.Body.Subscribe(SpriteAnimator.AnimationEvent.End, new Action(this.OnBlastEnd));
        if (this.LastState == ActorState.ClimbDownLadder)
        {
            this.Body.StartIndex = 2;
        }
    }
    /// <summary>
    /// Empty hook. HandleFall calls it before the liquid check, so a subclass can act at the start
    /// of a fall.
    /// </summary>
    protected virtual void OnFallStart()
    {
    }

    internal int Slot
    {
        get
        {
            return actorIndex;
        }
    }

    public PlayerIndex ControllerIndex
    {
        get
        {
            return this.controllerIndex;
        }
        set
        {
            this.controllerIndex = value;
        }
    }
    public TileTypes CurrentTileType
    {
        get
        {
            return this.CurrentTile._D2;
        }
    }
    /// <summary>
    /// The state is stored in pendingState. Its setter is protected, so only Actor and its
    /// subclasses change it.
    /// </summary>
    public ActorState State
    {
        get
        {
            return this.pendingState;
        }
        protected set
        {
            this.pendingState = value;
        }
    }

    public Point PreviousPosition
    {
        get
        {
            return Direction;
        }
    }
    public int AnimationFrame
    {
        get
        {
            return this.Body.DisplayIndex;
        }
    }
    public Point Location
    {
        get
        {
            return this.Position;
        }
    }
    public Point StartPosition
    {
        get
        {
            return this.InitialPosition;
        }
    }
    public bool IsActive2
    {
        get
        {
            return this.isActive;
        }
        set
        {
            this.isActive = value;
        }
    }
    public bool IsInPlay
    {
        get
        {
            return this.isClimbing;
        }
        set
        {
            this.isClimbing = value;
        }
    }
    public bool CanAct
    {
        get
        {
            return this.canAct;
        }
        protected set
        {
            this.canAct = value;
        }
    }
    public bool IsInPuzzle
    {
        get
        {
            return this.isDead;
        }
        protected set
        {
            this.isDead = value;
        }
    }

    /// <summary>
    /// Gives the name of the current tile type, not anything about the actor itself.
    /// </summary>
    public override string ToString()
    {
        return CurrentTileType.ToString();
    }
    /// <summary>
    /// Off a Bungler tile, a flipped sprite uses the collision box X as it is and an unflipped one
    /// subtracts the body centre. With box X 40 and centre X 12, that gives 40 and 28. On a Bungler
    /// tile the centre is always subtracted.
    /// </summary>
    private void UpdateBunglerOffset()
    {
        if (this.CurrentTileType != TileTypes.Bungler)
        {
            this.DrawOffset.X = (float)this.GetCollisionBox().X - (this.Body.Effects == SpriteEffects.FlipHorizontally ? 0f : this.Body.Center.X);
            return;
        }
        this.DrawOffset.X = (float)this.GetCollisionBox().X - this.Body.Center.X;
    }
    private void ReturnToSpawn()
    {
        // The hanging bar is released toward HomePosition only after the body has been updated at
        // least once.
        if (this.Body.UpdateCount > 0)
        {
            this.ReleaseHangingBar(this.HomePosition);
        }
    }
    /// <summary>
    /// On a bar the actor releases toward home; in a solid cell it enters the tile toward MoveDown;
    /// otherwise it applies a zero move.
    /// </summary>
    private void UpdateHangState()
    {
        if (this.Map.GetTileAt(this.Position.X, this.Position.Y) == TileTypes.HHBar)
        {
            this.ReleaseHangingBar(this.HomePosition);
            return;
        }
        if (this.IsTileSolidAt(this.Position.X, this.Position.Y))
        {
            this.OnTileEnter(this.MoveDown);
            return;
        }
        this.ApplyMove(Point.Zero);
    }

    /// <summary>
    /// The actor is snapped to its tile before the move toward HomePosition is applied.
    /// </summary>
    private void ResetToSpawn()
    {
        this.SetTilePosition(this.Position.X, this.Position.Y);
        this.ApplyMove(this.HomePosition);
    }

    private void EnableAvatarFlag()
    {
        this.Body.Running = true;
    }

    private void ClearTarget()
    {
        this.ApplyMove(Point.Zero);
    }

    /// <summary>
    /// These static members each forward a single call to MonoGame or the base class library, with
    /// no checks of their own.
    /// </summary>
    internal static GameServiceContainer GetServices(Game b)
    {
        return b.Services;
    }

    internal static Type GetTypeFromHandle(RuntimeTypeHandle b)
    {
        return Type.GetTypeFromHandle(b);
    }

    internal static object GetService(GameServiceContainer b, Type a)
    {
        return b.GetService(a);
    }

    internal static ArgumentException CreateArgumentException()
    {
        return new ArgumentException();
    }

    internal static KeyboardState GetKeyboardState()
    {
        return Keyboard.GetState();
    }

    internal static GamePadState GetGamePadState(PlayerIndex b)
    {
        return GamePad.GetState(b);
    }

    internal static System.Collections.BitArray CreateBitArray(int b)
    {
        return new System.Collections.BitArray(b);
    }

    internal static void SetBit(System.Collections.BitArray b, int a, bool z)
    {
        b.Set(a, z);
    }

    internal static void CopyBitsTo(System.Collections.BitArray b, Array a, int z)
    {
        b.CopyTo(a, z);
    }

    internal static System.Collections.BitArray CreateBitArrayFromInts(int[] b)
    {
        return new System.Collections.BitArray(b);
    }

    internal static bool GetBit(System.Collections.BitArray b, int a)
    {
        return b.Get(a);
    }

    internal static bool MoveNextItem(System.Collections.IEnumerator b)
    {
        return b.MoveNext();
    }

    internal static void DisposeObject(IDisposable b)
    {
        b.Dispose();
    }

    internal static double RoundDouble(double b, int a, MidpointRounding m)
    {
        return Math.Round(b, a, m);
    }

    /// <summary>
    /// RuntimeHelpers.InitializeArray fills the array from the data behind the given field handle.
    /// </summary>
    internal static void InitializeArrayFromHandle(Array b, RuntimeFieldHandle f)
    {
        System.Runtime.CompilerServices.RuntimeHelpers.InitializeArray(b, f);
    }

    /// <summary>
    /// Holds an owner plus a target and an origin point for a blast step. When the owner's cell is
    /// both Blastable and flagged Solid, OnBlastEnd is called first.
    /// </summary>
    private sealed class BlastStep
    {
        public Actor Owner;
        public Point Target;
        public Point Origin;

        internal void ProcessBlast()
        {
            if (this.Owner.Map.GetTileAt(this.Owner.Position.X, this.Owner.Position.Y) == TileTypes.Blastable && this.Owner.Map.ContainsTile(TileFlag.Solid, this.Owner.Position.X, this.Owner.Position.Y))
            {
                this.Owner.OnBlastEnd();
            }
            // Once the owner is back at Origin, nothing more happens.
            if (this.Owner.Position == this.Origin)
            {
                return;
            }
            // If a ladder can be reached, the owner is snapped, made to wait and unflipped, and
            // the step ends there.
            if (this.Owner.CanReachLadder())
            {
                this.Owner.SetTilePosition(this.Owner.Position.X, this.Owner.Position.Y);
                this.Owner.OnWait(0);
                this.Owner.Body.Effects = SpriteEffects.None;
                return;
            }
            // Otherwise the step waits for the frame three before the last one. With FrameCount
            // 10, it goes on only at display index 7.
            if (this.Owner.Body.DisplayIndex != this.Owner.Body.FrameCount - 3)
            {
                return;
            }
            this.Owner.SetTilePosition(this.Owner.Position.X, this.Owner.Position.Y);
            // On a Bungler tile the owner starts running toward Target; on any other tile it gets
            // a zero move.
            if (this.Owner.CurrentTileType == TileTypes.Bungler)
            {
                this.Owner.BeginMove(this.Target, ActorState.Run, 0);
                return;
            }
            this.Owner.ApplyMove(Point.Zero);
        }
    }

    /// <summary>
    /// Captures the bar point to release toward. ContinueHanging acts only while the owner's cell
    /// still holds HHBar.
    /// </summary>
    private sealed class HangStep
    {
        public Actor Owner;
        public Point HangPoint;

        internal void ContinueHanging()
        {
            if (this.Owner.Map.GetTileAt(this.Owner.Position.X, this.Owner.Position.Y) == TileTypes.HHBar)
            {
                this.Owner.ReleaseHangingBar(this.HangPoint);
            }
        }

        /// <summary>
        /// The owner is snapped first; in a solid cell it enters the tile toward HomePosition,
        /// otherwise it gets a zero move.
        /// </summary>
        internal void ResetHang()
        {
            this.Owner.SetTilePosition(this.Owner.Position.X, this.Owner.Position.Y);
            if (this.Owner.IsTileSolidAt(this.Owner.Position.X, this.Owner.Position.Y))
            {
                this.Owner.OnTileEnter(this.Owner.HomePosition);
                return;
            }
            this.Owner.ApplyMove(Point.Zero);
        }
    }

    /// <summary>
    /// Stores the cell passed on to ReceiveTeleport.
    /// </summary>
    private sealed class BlastContext
    {
        public Actor Owner;
        public Point TilePoint;

        internal void ApplyTileStep()
        {
            this.Owner.ReceiveTeleport(this.TilePoint.X, this.TilePoint.Y);
        }
    }

    /// <summary>
    /// Stores the column and row passed on to StartTeleport.
    /// </summary>
    private sealed class MoveStep
    {
        public Actor Owner;
        public int Column;
        public int Row;

        internal void ApplyMoveStep()
        {
            this.Owner.StartTeleport(this.Column, this.Row);
        }
    }
}
