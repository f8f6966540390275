/*
 * Drives one enemy actor on the tile map. If it is placed on a blastable tile, its cell is flagged
 * BuriedBungler, and Update holds it back until the cell also shows FadeOut. After that it becomes
 * busy. On each update where IsFrozen2 is set and it is not in transit, it resets its search
 * fields, runs either hole escape or action and actor refresh, and copies the chosen direction
 * into Action. It then patches that Action for tools, holes and shared ladders. The overrides pick
 * a per-state animation, nudge Position on climb-out frames, force directions during hole states
 * and refuse some moves.
 */
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;

internal sealed partial class BunglerController : Actor
{
    private TileTypes carriedTile;

    private Point lastEntryDoor;

    private Point lastCell;

    private bool hasPendingReset;

    /// <summary>
    /// Fixed at construction as ActorId minus the level's Mode; for example, ActorId 7 in Mode 2
    /// gives 5.
    /// </summary>
    private readonly int groundOffset;

    private const int ClimbAnimationIndex = 16;

    private const int DefaultStepSize = 1;

    private const int ColumnLimit = 28;

    private const int MinimumStep = 1;

    private const int IndexBaseA = 100;

    private const int HalfScreenWidth = 154;

    private const int IndexBaseC = 308;

    private const int NoOffset = 0;

    /// <summary>
    /// Ceiling that bestCost is reset to at the start of each decision pass.
    /// </summary>
    private const int MaxTimer = 65535;

    private const int HoleDuration = 40;

    private int holeTimer;

    private const int CrushAnimationIndex = 20;

    private const int EscapeDelay = 90;

    private int currentX;

    private int climbProgress;

    private int goalX;

    private int currentRow;

    private int bestCost;

    private int scanX;

    private int digCounter;

    /// <summary>
    /// When this is CollectTool, Update swaps the carried tile: it drops one if carrying, otherwise
    /// takes one.
    /// </summary>
    private ActorAction pendingAction = ActorAction.None;

    private ActorAction lastDirection = ActorAction.None;

    public BunglerController(Microsoft.Xna.Framework.Game game, Level level, Cell cell) : base(game, level, cell)
    {
        IsFrozen2 = true;
        groundOffset = ActorId - level.Mode;
        CanMove2 = true;
        // This flag is what the pending-reset branch of Update later waits on and clears.
        if (Map.GetTileTypeAt(cell.X, cell.Y) == TileTypes.Blastable)
        {
            Map.SetCell(TileFlag.BuriedBungler, cell.X, cell.Y);
        }
    }

    public override void Update()
    {
        // While a reset is pending, the actor pursues its target if the buried flag has vanished.
        // Otherwise it waits until FadeOut marks the cell, then clears the flag and becomes busy,
        // spending that frame on the handover.
        if (hasPendingReset)
        {
            if (!Map.ContainsCell(TileFlag.BuriedBungler, Position.X, Position.Y))
            {
                PursueTarget();
                return;
            }
            if (!Map.ContainsCell(TileFlag.FadeOut, Position.X, Position.Y))
            {
                return;
            }
            Map.ClearCell(TileFlag.BuriedBungler, Position.X, Position.Y);
            hasPendingReset = false;
            IsBusy = true;
            return;
        }
        // A non-busy actor skips everything below, including TryEatRunner and base.Update.
        if (!IsBusy)
        {
            return;
        }
        // Draw shows nothing until this point, which is reached only once HasBunglerAt finds no
        // bungler on its own cell.
        if (!IsActive && !HasBunglerAt(Position.X, Position.Y))
        {
            IsActive = true;
            Sprite.Play(false);
        }
        if (IsFrozen2 && !IsInTransit())
        {
            // Every pass starts from the current cell with no direction, so the steps below begin
            // from this reset state.
            goalX = Position.X;
            currentRow = Position.Y;
            lastDirection = ActorAction.None;
            bestCost = MaxTimer;
            // Hole escape takes priority; the normal action and actor refresh run only when it
            // reports false.
            if (!TickHoleEscape())
            {
                UpdateActionState();
                RefreshActors();
            }
            Action = lastDirection;
            if (pendingAction == ActorAction.CollectTool)
            {
                if (carriedTile != 0)
                {
                    DropTile();
                }
                else
                {
                    TakeTile();
                }
            }
            // Once the hole timer has run out, an actor stuck in a hole that wants Up is sent Left
            // instead.
            if (holeTimer == 0 && State == ActorState.StuckInHole && Action == ActorAction.Up)
            {
                Action = ActorAction.Left;
            }
            // Down is rewritten only off HHBar and where the cell is not blocked. On ClimbLadder
            // it always becomes Up. On ClimbDownLadder it becomes Up only when the bungler
            // directly below is in ClimbLadder.
            if (Action == ActorAction.Down
                && Map.GetTileTypeAt(Position.X, Position.Y) != TileTypes.HHBar
                && !IsBlockedAt(Position.X, Position.Y))
            {
                if (State == ActorState.ClimbLadder)
                {
                    Action = ActorAction.Up;
                }
                if (State == ActorState.ClimbDownLadder)
                {
                    BunglerController other = null;
                    if (HasBunglerAt(Position.X, Position.Y + 1, ref other) && other.State == ActorState.ClimbLadder)
                    {
                        Action = ActorAction.Up;
                    }
                }
            }
        }
        // The eat check runs before base.Update, so it sees the position from before this frame's
        // movement.
        TryEatRunner();
        base.Update();
    }

    public override void Draw(TextSpriteBatch spriteBatch)
    {
        if (IsActive)
        {
            base.Draw(spriteBatch);
        }
    }

    /// <summary>
    /// Movement runs only while IsFrozen2 is clear, the opposite of the decision pass in Update.
    /// </summary>
    protected override void UpdateMovement2()
    {
        if (!IsFrozen2)
        {
            base.UpdateMovement2();
        }
    }

    public override int GetPlayerIndex()
    {
        // Only online, with IsFrozen2 clear and Index 0 to 3, does the actor report its own Index.
        if (Board.NetworkMode == ConnectionState.ONLINE && !IsFrozen2 && Index < 4)
        {
            return Index;
        }
        return base.GetPlayerIndex();
    }

    protected override void SetState(ActorState state, bool restart = false)
    {
        base.SetState(state, restart);
        // States without a case keep index 0 and load animation 5000.
        int index = 0;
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
                index = ClimbAnimationIndex;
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
                index = CrushAnimationIndex;
                break;
            case ActorState.EatRunnerOnMonkeyBar:
                index = 21;
                break;
            case ActorState.Swim:
                index = 22;
                break;
        }
        // The asset id is 5000 plus the state index; for example, ClimbOutOfHole maps to 16 and
        // loads 5016.
        Sprite = Services.Load<SpriteAnimation>(5000 + index, new SpriteOptions
        {
            IsShared = true
        }).Clone();
        if (restart)
        {
            Sprite.Play(false);
        }
    }

    protected override void FindNextTile()
    {
        base.FindNextTile();
        // During climb-out, frame 27 lifts the actor one row, and frame 26 steps it one column
        // against the sprite's facing. A facing of (1,0) decreases X by 1.
        if (State == ActorState.ClimbOutOfHole)
        {
            if (Sprite.CurrentFrameIndex == 27)
            {
                Position.Y--;
            }
            else if (Sprite.CurrentFrameIndex == 26)
            {
                Position.X += -GridHelpers.EffectsToDirection(Sprite.Effects).X;
            }
        }
    }

    protected override void ChooseDirection()
    {
        ActorState state = State;
        if (state == ActorState.CrossLadders)
        {
            // CrossLadders while frozen falls through to the base choice.
            if (!IsFrozen2)
            {
                Origin2 = GridHelpers.EffectsToDirection(Sprite.Effects);
                return;
            }
        }
        else if (state == ActorState.FallInHole)
        {
            // Frames 0 to 7 of a hole fall head straight down; later frames use the base choice.
            if (Sprite.CurrentFrameIndex <= 7)
            {
                Origin2 = new Point(0, 1);
                return;
            }
        }
        else if (state == ActorState.ClimbOutOfHole)
        {
            Origin2 = GridHelpers.EffectsToDirection(Sprite.Effects);
            return;
        }
        base.ChooseDirection();
    }

    protected override bool CanMoveTo(Point direction)
    {
        if (direction == Down2 || direction == DownDirection)
        {
            Point target = Position + direction;
            // From either ladder state, a step down into a Phaze tile flagged BlastedOrPhazed is
            // refused.
            if (Map.GetTileTypeAt(target.X, target.Y) == TileTypes.Phaze
                && Map.ContainsCell(TileFlag.BlastedOrPhazed, target.X, target.Y))
            {
                if (State == ActorState.ClimbLadder || State == ActorState.ClimbDownLadder)
                {
                    return false;
                }
            }
            bool blasted = IsBlastedAt(target.X, target.Y);
            // Because && binds tighter than ||, ClimbDownLadder always checks for a bungler below,
            // while ClimbLadder checks only when the target is blasted.
            if ((blasted && State == ActorState.ClimbLadder) || State == ActorState.ClimbDownLadder)
            {
                if (HasBunglerAt(target.X, target.Y))
                {
                    return false;
                }
            }
        }
        return base.CanMoveTo(direction);
    }

    protected override bool IsInteractable()
    {
        ActorState state = State;
        if (state == ActorState.Befuddled)
        {
            return false;
        }
        // The unsigned cast makes this true only for state values 50 to 53. Any value below 50
        // wraps to a huge number; for example, 49 minus 50 becomes 4294967295.
        if ((uint)(state - 50) <= 3u)
        {
            return false;
        }
        if (state == ActorState.EatRunnerOnMonkeyBar)
        {
            return false;
        }
        // A dead actor that is falling, can advance and has an action stays interactable, ahead of
        // the base rule.
        if (IsDead && State == ActorState.Fall && CanAdvance() && Action != ActorAction.None)
        {
            return true;
        }
        return base.IsInteractable();
    }

    protected override bool CanEnterTile(Point position)
    {
        // A rope trap blocks entry to every tile, whatever the target.
        if (State == ActorState.StuckInRopeTrap)
        {
            return false;
        }
        return base.CanEnterTile(position);
    }
}
