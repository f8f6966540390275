/*
 * Runs the per-tick checks that tie an actor to the tiles around it. These checks gate walking
 * steps on solid ground, bury or free the actor under rubble, crush it under falling bricks,
 * trigger bomb and gold tiles, drop it into liquid, and end a fall on the floor. They read the map
 * at the actor's grid cell, sometimes at a probe point inside its bounds, then snap the position,
 * switch state and often hook PursueTarget to the end of the sprite animation. Thin properties and
 * static framework wrappers follow, plus two nested holders of blast and bar-climb state.
 */
using System;
using System.Collections;
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

/// <summary>
/// Parent class for all characters.
/// </summary>
internal abstract partial class Actor
{
    #region movement

    /// <summary>
    /// Takes a movement step while the character stands on solid ground in one of the walking states.
    /// </summary>
    private void UpdateMovement()
    {
        // Walking steps are taken only when the current cell can be stood on, and only for the
        // listed states; every other state leaves movement to its own handler.
        if (!CanStandAt(Position.X, Position.Y))
        {
            return;
        }

        ActorState state = State;
        switch (state)
        {
            case ActorState.Run:
            case ActorState.ClimbDownLadder:
            case ActorState.Fall:
            case ActorState.Idle:
            case ActorState.EnterPuzzleFalling:
            case ActorState.IdleStraight:
            case ActorState.UseJackhammer:
            case ActorState.RunInGoo:
                MoveStep();
                break;
        }
    }

    /// <summary>
    /// Reacts to rubble on the character's tile.
    /// </summary>
    protected virtual void ApplyTileEffects()
    {
        // The first block can bury the actor; the second block then runs for a buried actor, or
        // for one caught in a rope trap whose sprite is still running, and resumes the sprite once
        // the cell holds no rubble.
        if (State != ActorState.BuriedUnderRocks)
        {
            // A teleport arrival skips both blocks, so rubble never affects an actor mid-teleport.
            if (State == ActorState.TeleportReceive)
            {
                return;
            }

            if (Map.ContainsCell(TileFlag.Rubble, Position.X, Position.Y))
            {
                if (State == ActorState.Swim)
                {
                    // The sound is stopped for every tile type except Bungler before the swimmer
                    // goes on pursuing its target.
                    if (TileType != TileTypes.Bungler)
                    {
                        Audio.StopSound(6503);
                    }

                    PursueTarget();
                    return;
                }

                if (State == ActorState.StuckInRopeTrap)
                {
                    Sprite.IsAdvancing = true;
                    return;
                }

                // Only IsPlayingBungler actors reach StartBuried; for any other actor the rubble
                // has no effect here.
                if (!IsPlayingBungler())
                {
                    return;
                }

                StartBuried(Position.X, Position.Y);
            }
        }

        // Whether StartBuried changed State decides if this block runs on the same tick.
        if (State != ActorState.BuriedUnderRocks)
        {
            if (State != ActorState.StuckInRopeTrap || !Sprite.IsRunning)
            {
                return;
            }
        }

        if (!Map.ContainsCell(TileFlag.Rubble, Position.X, Position.Y))
        {
            Sprite.Resume();
        }
    }

    /// <summary>
    /// Checks whether a falling brick squishes the character and, if so, plays the crush animation.
    /// </summary>
    private void ResolveBrickCrush()
    {
        // An actor already crushed and busy goes back to pursuing its target once none of the
        // blast, phase or fade flags remain on its cell.
        if (State == ActorState.CrushedByBrick && IsBusy &&
            !Map.ContainsAnyCell(new TileFlag[] { TileFlag.BlastedOrPhazed, TileFlag.FadeIn, TileFlag.FadeOut }, Position.X, Position.Y))
        {
            PursueTarget();
            return;
        }

        Point cell = Position;
        if (!IsPlayingBungler() && State != ActorState.EatenByBungler)
        {
            return;
        }

        bool playSound = true;
        bool squished = Map.ContainsCell(TileFlag.Squish, Position.X, Position.Y);

        // On a ladder the body spans two cells, so the check probes a point inset from the body's
        // top when climbing up (only if the own cell is not already squished) or from its bottom
        // when climbing down.
        if ((State == ActorState.ClimbLadder && !squished) || State == ActorState.ClimbDownLadder)
        {
            int y = 0;
            // The inset is 35% of the frame height, truncated: a 40-pixel frame gives 14, so the
            // probe sits at Top + 14 or Bottom - 14, at the horizontal center.
            int inset = (int)((decimal)Sprite.GetCurrentFrameRect().Height * 0.35m);
            if (State == ActorState.ClimbLadder)
            {
                y += GetBounds().Top + inset;
            }
            else
            {
                y += GetBounds().Bottom - inset;
            }

            cell = GridHelpers.ToGridCell(GetBounds().Center.X, y);
            squished = Map.ContainsCell(TileFlag.Squish, cell.X, cell.Y);
        }

        if (State == ActorState.EatenByBungler)
        {
            // Being eaten still allows the crush, but silently.
            playSound = false;
        }

        if (!squished)
        {
            return;
        }

        // The actor is snapped to the cell that was found squished, which may be the probed ladder
        // cell rather than its own.
        SetPosition(cell.X, cell.Y);
        SetState(ActorState.CrushedByBrick, true);
        ApplyInput(1f, 1f, 0f, 0f, 400f);

        int sound = TileType == TileTypes.Bungler ? 5028 : 5012;
        if (playSound)
        {
            Audio.PlaySound(sound);
        }

        // Pursuit resumes only when the crush animation ends.
        Sprite.Subscribe(SpriteAnimation.AnimationEvent.End, new Action(PursueTarget));
    }

    /// <summary>
    /// Handles the tile the character stands on and, while running in goo, the tile ahead of it.
    /// </summary>
    private void UpdateTileInteraction()
    {
        TileTypes tile;

        // Nothing is picked up or triggered while the actor is in transit, or when the map has no
        // tile type for its cell.
        if (IsInTransit())
        {
            return;
        }

        if (!Map.TryGetTileType(Position.X, Position.Y, out tile))
        {
            return;
        }

        // A bomb on the actor's own cell takes priority over gold, and either one ends the check
        // for that tick.
        if (TileRules.IsBomb(tile) && CanEnter(tile))
        {
            OnTileHit(tile, Position.X, Position.Y);
            return;
        }

        if (TileRules.IsGold(tile) && CanEnter(tile))
        {
            if (!IsDead || State != ActorState.CrossLadders)
            {
                OnPlace(Position.X, Position.Y);
            }

            return;
        }

        // The look-ahead below runs only for an airborne actor in the RunInGoo state.
        if (!IsAirborne || State != ActorState.RunInGoo)
        {
            return;
        }

        // The probe sits 11 pixels inside the leading edge, at Left + 11 when the sprite is
        // flipped and Right - 11 otherwise, so a cell counts as ahead only once the body overlaps
        // it by that much.
        Point ahead;
        if (Sprite.Effects != SpriteEffects.None)
        {
            ahead = GridHelpers.ToGridCell(GetBounds().Left + 11, GetBounds().Center.Y);
        }
        else
        {
            ahead = GridHelpers.ToGridCell(GetBounds().Right - 11, GetBounds().Center.Y);
        }

        // A probe still inside the current cell is already covered by the checks above.
        if (ahead == Position)
        {
            return;
        }

        tile = Map.GetTileType(ahead.X, ahead.Y);
        if (!CanEnter(tile))
        {
            return;
        }

        // Gold and bomb are tested independently here, without returning between them.
        if (TileRules.IsGold(tile))
        {
            OnPlace(ahead.X, ahead.Y);
        }

        if (TileRules.IsBomb(tile))
        {
            OnTileHit(tile, ahead.X, ahead.Y);
        }
    }

    /// <summary>
    /// Starts swimming when the character drops into liquid below it.
    /// </summary>
    private void CheckLiquidSink()
    {
        // Sinking needs liquid directly below whose tile bounds the actor overlaps.
        if (Map.GetTileTypeAt(Position.X, Position.Y + 1) != TileTypes.Liquid)
        {
            return;
        }

        if (!IntersectsTileBounds(Position.X, Position.Y + 1, false))
        {
            return;
        }

        bool sink = false;
        if (State == ActorState.Fall)
        {
            sink = true;
        }

        // An actor entering the puzzle by falling sinks once its animation reaches frame 17 and it
        // is no longer airborne.
        if (!IsAirborne && State == ActorState.EnterPuzzleFalling && Sprite.CurrentFrameIndex >= 17)
        {
            sink = true;
        }

        // Right after that entry animation a falling actor sinks only after more than 2 ticks in
        // its current frame; this test overrides the two results above.
        if (State == ActorState.Fall && PreviousState == ActorState.EnterPuzzleFalling)
        {
            sink = Sprite.TicksInFrame > 2;
        }

        if (sink)
        {
            UpdateSwimming();
        }
    }

    /// <summary>
    /// Places the character in the liquid and switches it to the Swim state.
    /// </summary>
    protected virtual void UpdateSwimming()
    {
        int xAdj = 0;
        var xRect = GetBounds();
        // Only the grid row of the bounds' bottom edge is used; the column stays the actor's own.
        var rXp = GridHelpers.ToGridCell(xAdj, xRect.Bottom);
        // If that row is liquid the actor is placed one row higher, at the surface; otherwise it
        // is placed on that row.
        if (Map.GetTileTypeAt(Position.X, rXp.Y) == TileTypes.Liquid)
        {
            SetPosition(Position.X, rXp.Y - 1);
        }
        else
        {
            SetPosition(Position.X, rXp.Y);
        }

        SetState(ActorState.Swim, true);
        Sprite.StartFrame = 1;
        Sprite.Subscribe(SpriteAnimation.AnimationEvent.End, new Action(PursueTarget));

        // Coming down a ladder starts the swim animation at frame 2 instead of frame 1.
        if (PreviousState == ActorState.ClimbDownLadder)
        {
            Sprite.StartFrame = 2;
        }
    }

    /// <summary>
    /// Ends a fall on the floor once the actor has reached its cell.
    /// </summary>
    protected virtual void OnTick()
    {
        // A fall ends only when no further fall is possible and the bounds' bottom has reached the
        // cell's bottom: with the cell's top at 64 and a tile size of 32, Bottom must be at least
        // 96.
        if (State != ActorState.Fall || CanFallDown() || GetBounds().Bottom < GridHelpers.GridCellToPosition(Position.X, Position.Y).Y + GridHelpers.TileSize)
        {
            return;
        }

        // Re-setting the same cell snaps the pixel position to the grid before horizontal movement
        // resumes.
        SetPosition(Position.X, Position.Y);
        AdvanceHorizontal(default(Point));
    }

    #endregion

    #region public properties

    internal int ActorId
    {
        get { return InitialPeerCount; }
    }

    /// <summary>
    /// Which controller drives this character.
    /// </summary>
    public PlayerIndex ControllerIndex
    {
        get { return Player; }

        set { Player = value; }
    }

    /// <summary>
    /// Tile type of the character's cell.
    /// </summary>
    public TileTypes TileType
    {
        get { return Cell.TileType; }
    }

    /// <summary>
    /// Can be set from subclasses, so allows character to shift from different "modes of operation"
    /// </summary>
    public ActorState State
    {
        // State reads and writes PendingState.
        get { return PendingState; }
        protected set { PendingState = value; }
    }

    public Point Origin3
    {
        get { return Origin2; }
    }

    /// <summary>
    /// Current animation frame.
    /// </summary>
    public int Level
    {
        // Despite its name, this value is the sprite's current frame index.
        get { return Sprite.CurrentFrameIndex; }
    }

    public Point Position2
    {
        get { return Position; }
    }

    public Point Anchor
    {
        get { return SpawnTile; }
    }

    public bool IsFrozen2
    {
        get { return IsFrozen; }
        set { IsFrozen = value; }
    }

    public bool IsBusy
    {
        get { return IsBlocked; }
        set { IsBlocked = value; }
    }

    public bool CanMove2
    {
        get { return CanMove; }
        protected set { CanMove = value; }
    }

    public bool IsDead3
    {
        get { return IsDead2; }
        protected set { IsDead2 = value; }
    }

    #endregion

    public override string ToString()
    {
        return TileType.ToString();
    }

    /// <summary>
    /// Aligns the horizontal draw offset with the sprite's facing direction.
    /// </summary>
    private void UpdateDrawOffset()
    {
        if (TileType == TileTypes.Bungler)
        {
            DrawOffset.X = GetBounds().X - Sprite.OriginPosition.X;
            return;
        }

        // A horizontally flipped sprite is drawn with no origin offset; Bungler actors always
        // subtract the origin.
        DrawOffset.X = GetBounds().X - (Sprite.Effects == SpriteEffects.FlipHorizontally ? 0f : Sprite.OriginPosition.X);
    }

    private void ReturnHome()
    {
        // Rope movement back home starts only after the sprite has run for at least one tick.
        if (Sprite.ElapsedTicks > 0)
        {
            UpdateRopeMovement(Home);
        }
    }

    /// <summary>
    /// Moves the character along a hand-over-hand bar, or on to the next step when the bar ends.
    /// </summary>
    private void UpdateHangingBar()
    {
        // On a hand-over-hand bar the actor moves toward Home; at a blocked cell it takes a climb
        // step toward Exit; otherwise it walks on horizontally.
        if (Map.GetTileTypeAt(Position.X, Position.Y) == TileTypes.HHBar)
        {
            UpdateRopeMovement(Home);
            return;
        }

        if (IsBlockedAt(Position.X, Position.Y))
        {
            ProcessClimbStep(Exit);
            return;
        }

        AdvanceHorizontal(default(Point));
    }

    private void ResetToHome()
    {
        SetPosition(Position.X, Position.Y);
        AdvanceHorizontal(Home);
    }

    private void ResetPosition()
    {
        AdvanceHorizontal(default(Point));
    }

    /// <summary>
    /// Sets the sprite to advancing.
    /// </summary>
    private void Kill()
    {
        Sprite.IsAdvancing = true;
    }

    /// <summary>
    /// The static members below each forward one call to the XNA framework or the base class
    /// library with no extra logic, so exceptions and results are those of the wrapped call.
    /// </summary>
    internal static GameServiceContainer GetServices(Game game)
    {
        return game.Services;
    }

    internal static Type GetTypeFromHandle(RuntimeTypeHandle handle)
    {
        return Type.GetTypeFromHandle(handle);
    }

    internal static object GetService(GameServiceContainer container, Type serviceType)
    {
        return container.GetService(serviceType);
    }

    internal static ArgumentException CreateArgumentException()
    {
        return new ArgumentException();
    }

    internal static KeyboardState GetKeyboardState()
    {
        return Keyboard.GetState();
    }

    internal static GamePadState GetGamePadState(PlayerIndex index)
    {
        return GamePad.GetState(index);
    }

    internal static BitArray CreateBitArray(int length)
    {
        return new BitArray(length);
    }

    internal static void SetBit(BitArray bits, int index, bool value)
    {
        // BitArray.Set throws ArgumentOutOfRangeException for an index outside the array's length.
        bits.Set(index, value);
    }

    internal static void CopyBitsTo(BitArray bits, Array target, int index)
    {
        bits.CopyTo(target, index);
    }

    internal static BitArray CreateBitArrayFromInts(int[] values)
    {
        // Each int contributes 32 bits, lowest bit first: new int[] { 1 } gives 32 bits with only
        // bit 0 set.
        return new BitArray(values);
    }

    internal static bool GetBit(BitArray bits, int index)
    {
        return bits.Get(index);
    }

    internal static bool AdvanceEnumerator(IEnumerator enumerator)
    {
        return enumerator.MoveNext();
    }

    internal static void DisposeObject(IDisposable disposable)
    {
        disposable.Dispose();
    }

    internal static double RoundMidpoint(double value, int digits, MidpointRounding mode)
    {
        // The mode decides ties: 2.5 rounded to 0 digits is 3 with AwayFromZero and 2 with ToEven.
        return Math.Round(value, digits, mode);
    }

    /// <summary>
    /// Holds the actor, start cell and destination for one blast, so that ProcessBlast can be run
    /// repeatedly while the blast animation plays.
    /// </summary>
    private sealed class BlastContext
    {
        public Actor Owner;
        public Point Destination;
        public Point Start;

        internal void ProcessBlast()
        {
            // A blastable cell that is solid again sends the owner back to pursuit, but the checks
            // below still run.
            if (Owner.Map.GetTileTypeAt(Owner.Position.X, Owner.Position.Y) == TileTypes.Blastable &&
                Owner.Map.ContainsCell(TileFlag.Solid, Owner.Position.X, Owner.Position.Y))
            {
                Owner.PursueTarget();
            }

            // Nothing more happens until the owner has left its start cell.
            if (Owner.Position == Start)
            {
                return;
            }

            // With open space below, the owner is snapped to its cell, starts falling and has its
            // sprite flip cleared.
            if (Owner.CanFallDown())
            {
                Owner.SetPosition(Owner.Position.X, Owner.Position.Y);
                Owner.BeginFall(0);
                Owner.Sprite.Effects = SpriteEffects.None;
                return;
            }

            // Otherwise the owner waits for the third-to-last frame: with 12 frames that is index
            // 9.
            if (Owner.Sprite.CurrentFrameIndex != Owner.Sprite.FrameTotal - 3)
            {
                return;
            }

            Owner.SetPosition(Owner.Position.X, Owner.Position.Y);
            // Bungler actors then move to the stored destination in the Run state, and all others
            // resume horizontal movement.
            if (Owner.TileType == TileTypes.Bungler)
            {
                Owner.StartTransition(Destination, ActorState.Run, 0);
                return;
            }

            Owner.AdvanceHorizontal(default(Point));
        }
    }

    private sealed partial class BarClimbState
    {
        public Actor Owner;
        public Point Destination;
    }
}
