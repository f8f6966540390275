/*
 * An enemy actor that, each frame once in play, chooses a command with its own decision helpers
 * and then hands over to the base Actor update. A blastable spawn cell is marked with a buried
 * flag, and the pending branch of Update waits on map flags before the actor enters play. While
 * active and not trapped, it records its position, resets the queued command, then either escapes
 * a hole or decides an action, and finally adjusts that command for ladder and hole cases.
 * Overrides swap its sprite per state, nudge it while climbing out of a hole, and restrict moves
 * in certain states.
 */
using Microsoft.Xna.Framework;
using LodeRunner.Tiles;

internal sealed partial class BunglerActor : Actor
{
    private TileTypes carriedTile;
    private Point CachedPosition;
    private Point TargetPosition;
    private bool IsBunglerPending;
    private readonly int InitialOffset;
    private const int DefaultDelay = 16;
    private const int BaseStep = 1;
    private const int HangOffset = 28;
    private const int LowestStep = 1;
    private const int DelayTicks = 100;
    private const int HeightLimit = 154;
    private const int ShiftCostC = 308;
    private const int ZeroValue = 0;
    private const int NoTimer = 65535;
    private const int HoleDuration = 40;
    private int HoldCount;
    private const int ClimbThreshold = 20;
    private const int FallDelay = 90;
    private int FrameCounter;
    private int ScratchValue;
    private int LastX;
    private int LastY;
    private int SavedTimer;
    private int PendingCount;
    private int RetryCount;
    private ActorCommand CurrentAction = ActorCommand.None;
    private ActorCommand QueuedAction = ActorCommand.None;

    public BunglerActor(Game game, TileMap map, TileInfo2 info)
        : base(game, map, info)
    {
        IsActive2 = true;
        InitialOffset = Slot - map.Mode;
        CanAct = true;
        // Marks the spawn cell with the buried flag when it is blastable; the pending branch of
        // Update later reads this flag at the actor's position.
        if (Map.GetTileAt(info.X, info.Y) == TileTypes.Blastable)
        {
            Map.FillTile(TileFlag.BuriedBungler, info.X, info.Y);
        }
    }

    public override void Update()
    {
        // Every path in this branch returns, so no decision or base update runs while pending. If
        // the buried flag has gone, the blast ends; otherwise the actor waits until the FadeOut
        // flag appears, then clears the buried flag and enters play.
        if (IsBunglerPending)
        {
            if (!Map.ContainsTile(TileFlag.BuriedBungler, Position.X, Position.Y))
            {
                OnBlastEnd();
                return;
            }
            if (!Map.ContainsTile(TileFlag.FadeOut, Position.X, Position.Y))
            {
                return;
            }
            Map.ClearTile(TileFlag.BuriedBungler, Position.X, Position.Y);
            IsBunglerPending = false;
            IsInPlay = true;
            return;
        }
        if (!IsInPlay)
        {
            return;
        }
        // A hidden actor becomes visible only once its cell is unoccupied; Draw skips the actor
        // until then.
        if (!IsEnabled && !IsOccupiedAt(Position.X, Position.Y))
        {
            IsEnabled = true;
            Body.Play(false);
        }
        if (IsActive2 && !IsTrapped())
        {
            // The position is saved, QueuedAction is reset to None and SavedTimer to NoTimer each
            // frame, so Command stays None unless a helper below queues something.
            LastX = Position.X;
            LastY = Position.Y;
            QueuedAction = ActorCommand.None;
            SavedTimer = NoTimer;
            // TrackNearestCollectible runs only when no hole escape was taken this frame.
            if (!TryEscapeHole())
            {
                DecideNextAction();
                TrackNearestCollectible();
            }
            Command = QueuedAction;
            // CollectTool toggles what is held: a carried tile is dropped, otherwise one is picked
            // up.
            if (CurrentAction == ActorCommand.CollectTool)
            {
                if (carriedTile != 0)
                {
                    DropTile();
                }
                else
                {
                    PickUpTile();
                }
            }
            // With HoldCount at zero while stuck in a hole, Up is replaced by Left.
            if (HoldCount == 0 && State == ActorState.StuckInHole && Command == ActorCommand.Up)
            {
                Command = ActorCommand.Left;
            }
            // Down is handled here only when the cell is neither a hand bar nor solid. On a ladder
            // going up, the command becomes Up. When climbing down and the bungler in the cell
            // below (Y+1) is climbing up, this actor turns Up instead of descending into it.
            if (Command == ActorCommand.Down && Map.GetTileAt(Position.X, Position.Y) != TileTypes.HHBar && !IsTileSolidAt(Position.X, Position.Y))
            {
                if (State == ActorState.ClimbLadder)
                {
                    Command = ActorCommand.Up;
                }
                if (State == ActorState.ClimbDownLadder)
                {
                    BunglerActor other = null;
                    if (TryGetBunglerAt(Position.X, Position.Y + 1, ref other) && other.State == ActorState.ClimbLadder)
                    {
                        Command = ActorCommand.Up;
                    }
                }
            }
        }
        // ResolveState and the base update run every frame once in play, even when inactive or
        // trapped.
        ResolveState();
        base.Update();
    }

    public override void Draw(DrawContext context)
    {
        if (IsEnabled)
        {
            base.Draw(context);
        }
    }

    protected override void ApplyGravity()
    {
        // Gravity applies only when IsActive2 is false.
        if (!IsActive2)
        {
            base.ApplyGravity();
        }
    }

    public override int GetLives()
    {
        // In online mode an inactive actor whose Column is below 4 reports that Column (0 to 3) as
        // its lives; all other cases use the base value.
        if (Level.Mode == GameMode.ONLINE && !IsActive2 && Column < 4)
        {
            return Column;
        }
        return base.GetLives();
    }

    protected override void ChangeAnimation(ActorState state, bool play = false)
    {
        base.ChangeAnimation(state, play);
        int index = 0;
        // Maps the state to a sprite index, and any state not listed keeps 0. The asset id is 5000
        // plus the index, so StuckInHole gives 20, which loads 5020, and ClimbOutOfHole gives 16,
        // which loads 5016.
        switch (State)
        {
            case ActorState.ClimbLadder:
                index = 1;
                break;
            case ActorState.ClimbDownLadder:
                index = 2;
                break;
            case ActorState.HHBar:
                index = 3;
                break;
            case ActorState.Fall:
                index = 4;
                break;
            case ActorState.Idle:
                index = 5;
                break;
            case ActorState.RunInGoo:
                index = 6;
                break;
            case ActorState.Blast:
                index = 7;
                break;
            case ActorState.TeleportTransmit:
                index = 8;
                break;
            case ActorState.TeleportReceive:
                index = 9;
                break;
            case ActorState.Befuddled:
                index = 10;
                break;
            case ActorState.StuckInRopeTrap:
                index = 11;
                break;
            case ActorState.BuriedUnderRocks:
                index = 12;
                break;
            case ActorState.BlastedByBomb:
                index = 13;
                break;
            case ActorState.FallInHole:
                index = 14;
                break;
            case ActorState.CrushedByBrick:
                index = 15;
                break;
            case ActorState.ClimbOutOfHole:
                index = DefaultDelay;
                break;
            case ActorState.EatRunner:
                index = 17;
                break;
            case ActorState.EnterPuzzle:
                index = 18;
                break;
            case ActorState.CrossLadders:
                index = 19;
                break;
            case ActorState.StuckInHole:
                index = ClimbThreshold;
                break;
            case ActorState.EatRunnerOnMonkeyBar:
                index = 21;
                break;
            case ActorState.Swim:
                index = 22;
                break;
        }
        // A clone of the loaded animator is assigned rather than the loaded instance itself.
        Body = AssetLoader.Load<SpriteAnimator>(5000 + index, new LoadOptions() { Loop = true }).Clone();
        if (play)
        {
            Body.Play(false);
        }
    }

    protected override void AlignToTiles()
    {
        base.AlignToTiles();
        // While climbing out of a hole, display frame 27 moves the actor up one cell. Frame 26
        // moves it one cell opposite to the facing taken from the sprite effects.
        if (State == ActorState.ClimbOutOfHole)
        {
            if (Body.DisplayIndex == 27)
            {
                Position.Y--;
            }
            else if (Body.DisplayIndex == 26)
            {
                Position.X += -GridHelper.ToDirection(Body.Effects).X;
            }
        }
    }

    protected override void ComputeDirection()
    {
        ActorState state = State;
        // CrossLadders takes the sprite facing only when inactive. FallInHole points straight down
        // for frames up to 7. ClimbOutOfHole always uses the sprite facing, and every other case
        // falls through to the base direction.
        if (state == ActorState.CrossLadders)
        {
            if (!IsActive2)
            {
                Direction = GridHelper.ToDirection(Body.Effects);
                return;
            }
        }
        else if (state == ActorState.FallInHole)
        {
            if (Body.DisplayIndex <= 7)
            {
                Direction = new Point(0, 1);
                return;
            }
        }
        else if (state == ActorState.ClimbOutOfHole)
        {
            Direction = GridHelper.ToDirection(Body.Effects);
            return;
        }
        base.ComputeDirection();
    }

    protected override bool CanMoveInto(Point offset)
    {
        // Only HomePoint and LeftDirection offsets get these checks. A move into a phazed Phaze
        // tile is refused while on a ladder. The second test groups as (blocked and climbing up)
        // or climbing down, and it refuses the move only when the target cell is also occupied.
        if (offset == HomePoint || offset == LeftDirection)
        {
            Point target = Position + offset;
            if (Map.GetTileAt(target.X, target.Y) == TileTypes.Phaze && Map.ContainsTile(TileFlag.BlastedOrPhazed, target.X, target.Y))
            {
                if (State == ActorState.ClimbLadder || State == ActorState.ClimbDownLadder)
                {
                    return false;
                }
            }
            if (((IsBlockedAt(target.X, target.Y) && State == ActorState.ClimbLadder) || State == ActorState.ClimbDownLadder) && IsOccupiedAt(target.X, target.Y))
            {
                return false;
            }
        }
        return base.CanMoveInto(offset);
    }

    protected override bool CanMoveTo()
    {
        ActorState state = State;
        // Befuddled, EatRunnerOnMonkeyBar and the raw state values 50 through 53 can never move.
        if (state == ActorState.Befuddled || state == ActorState.EatRunnerOnMonkeyBar || (state >= (ActorState)50 && state <= (ActorState)53))
        {
            return false;
        }
        // A disabled actor that is falling and holding a command may move whenever it can hang.
        if (IsDisabled && State == ActorState.Fall && CanHang() && Command != ActorCommand.None)
        {
            return true;
        }
        return base.CanMoveTo();
    }

    protected override bool CanStepTo(Point offset)
    {
        // A rope trap refuses every step, whatever the offset.
        if (State == ActorState.StuckInRopeTrap)
        {
            return false;
        }
        return base.CanStepTo(offset);
    }
}
