/*
 * Drives a runner actor on a tile map by overriding the Actor base class's hooks for movement,
 * falling, ladders, hanging bars and animation. The runner carries one item tile in heldItem.
 * OnInteract picks it up or swaps it, OnLanded drops it, and OnRelease spends it by dispatching on
 * the item kind to door opening, bombs, pick axe, jackhammer, goo, gas or snare actions. Most
 * actions start an animation on Body and register frame or end callbacks; small nested state
 * classes capture the owner and a direction so those callbacks can act later. Private flags such
 * as isDroppingIn, landedFromEntry, isPhasing and isPhaseLocked carry state between Update, the
 * movement hooks and the callbacks, and ResetState clears most of them. Puzzle entry,
 * regeneration, exit and being eaten work through IsInPlay, hasExited and calls to Level.
 */
using System;
using System.Linq;
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal sealed class RunnerCharacter : Actor
{
    /// <summary>
    /// The one item tile being carried. TileKind exposes it to the base class. The code tests it
    /// against TileTypes.None and also numerically with &gt; 0 and &lt;= 0.
    /// </summary>
    private TileTypes heldItem;
    /// <summary>
    /// Count of collected bombs. OnTileChanged raises it to at most 4 and OnTileEntered lowers it;
    /// bombCount - 1 is the index of the newest slot in bombPositions.
    /// </summary>
    private int bombCount;
    /// <summary>
    /// Set by OnFallStart and StartPuzzleEntry when a puzzle entry lands near a bungler. While it
    /// is true, CanStepTo refuses steps, Update keeps checking for a blocking bungler, and
    /// HandleFall may turn the drop into a real fall.
    /// </summary>
    private bool isDroppingIn;
    /// <summary>
    /// Tells the next OnWait to snap down to fallTargetY. Update clears it once the state is no
    /// longer Fall.
    /// </summary>
    private bool landedFromEntry;
    /// <summary>
    /// Pixel row used by that snap. OnFallStart sets it to a bungler's box top + 2, and
    /// StartPuzzleEntry sets it to the runner's box bottom + 3.
    /// </summary>
    private int fallTargetY;
    /// <summary>
    /// Set by OnExitReached; after that, Regenerate refuses to bring the runner back.
    /// </summary>
    private bool hasExited;
    /// <summary>
    /// True while walking through a run of solid tiles from a Phaze tile; Update skips its
    /// remaining steps during this time.
    /// </summary>
    private bool isPhasing;
    /// <summary>
    /// Set with isPhasing so that CanStepTo refuses steps until ApplyMovement reaches phaseTargetX.
    /// </summary>
    private bool isPhaseLocked;
    /// <summary>
    /// First non-solid column found by ApplyMovement's scan, or the clamp limit of 1 or 28.
    /// </summary>
    private int phaseTargetX;
    /// <summary>
    /// Cells of collected bombs, filled in collection order; Point.Zero marks a slot as cleared.
    /// </summary>
    private readonly Point[] bombPositions = new Point[4];

    public RunnerCharacter(Game game, TileMap map, TileInfo2 info) : base(game, map, info)
    {
    }

    public override void Update()
    {
        // Updates proceed only while IsInPlay is true, and Regenerate and OnExitReached change
        // that flag, so it acts as this actor's "in play" marker rather than meaning removed.
        if (!IsInPlay) return;
        // The exit check runs every tick before the base update, so stepping onto an exit starts
        // ExitPuzzle whatever the movement code does next.
        CheckExitPuzzle();
        base.Update();
        // While regenerating, any command value above -1 ends regeneration through Die instead of
        // continuing the update.
        if (State == ActorState.RunnerRegen && (int)Command > -1)
        {
            Die();
            return;
        }
        // ApplyMovement ends phasing once the target column is reached; until then the drop-in
        // handling below does not run.
        if (isPhasing) return;
        // During a drop-in the runner stays parked while a bungler still blocks the entry column.
        // Once none does, the flag clears and CanStepTo allows movement again.
        if (isDroppingIn)
        {
            if (IsBlockedByBungler())
            {
                landedFromEntry = true;
                return;
            }
            isDroppingIn = false;
        }
        if (landedFromEntry && State != ActorState.Fall)
        {
            landedFromEntry = false;
        }
    }

    public override TileTypes TileKind => heldItem;

    /// <summary>
    /// Decides which item tiles this runner may take. Key-compatible tiles and the ten generic item
    /// tiles are allowed for any runner. Otherwise only the ten variants whose suffix matches the
    /// runner's own CurrentTileType are allowed, and any other runner type gets false. Example: a
    /// JanePeril runner standing on BombJake gets false, and on BombJane gets true.
    /// </summary>
    protected override bool CanOccupy(TileTypes tile)
    {
        if (TileRegistry.IsKeyCompatible(tile)) return true;
        switch (tile)
        {
            case TileTypes.BefuddlementGas:
            case TileTypes.Bomb:
            case TileTypes.BombBig:
            case TileTypes.BombRegen:
            case TileTypes.BombRegen3D:
            case TileTypes.Jackhammer:
            case TileTypes.PickAxe:
            case TileTypes.SlimeBucket:
            case TileTypes.Snare:
            case TileTypes.Transporter:
                return true;
        }
        switch (CurrentTileType)
        {
            case TileTypes.JakePeril:
                return tile == TileTypes.BefuddlementGasJake || tile == TileTypes.BombJake || tile == TileTypes.BombBigJake
                    || tile == TileTypes.BombRegenJake || tile == TileTypes.BombRegen3DJake || tile == TileTypes.JackhammerJake
                    || tile == TileTypes.PickAxeJake || tile == TileTypes.SnareJake || tile == TileTypes.TransporterJake
                    || tile == TileTypes.SlimeBucketJake;
            case TileTypes.JanePeril:
                return tile == TileTypes.BefuddlementGasJane || tile == TileTypes.BombJane || tile == TileTypes.BombBigJane
                    || tile == TileTypes.BombRegenJane || tile == TileTypes.BombRegen3DJane || tile == TileTypes.JackhammerJane
                    || tile == TileTypes.PickAxeJane || tile == TileTypes.SnareJane || tile == TileTypes.TransporterJane
                    || tile == TileTypes.SlimeBucketJane;
            case TileTypes.WesReckless:
                return tile == TileTypes.BefuddlementGasWes || tile == TileTypes.BombWes || tile == TileTypes.BombBigWes
                    || tile == TileTypes.BombRegenWes || tile == TileTypes.BombRegen3DWes || tile == TileTypes.JackhammerWes
                    || tile == TileTypes.PickAxeWes || tile == TileTypes.SnareWes || tile == TileTypes.TransporterWes
                    || tile == TileTypes.SlimeBucketWes;
            case TileTypes.Digmo:
                return tile == TileTypes.BefuddlementGasDigmo || tile == TileTypes.BombDigmo || tile == TileTypes.BombBigDigmo
                    || tile == TileTypes.BombRegenDigmo || tile == TileTypes.BombRegen3DDigmo || tile == TileTypes.JackhammerDigmo
                    || tile == TileTypes.PickAxeDigmo || tile == TileTypes.SnareDigmo || tile == TileTypes.TransporterDigmo
                    || tile == TileTypes.SlimeBucketDigmo;
            default:
                return false;
        }
    }

    /// <summary>
    /// The five item-use states count as blasting on top of whatever the base class reports.
    /// </summary>
    protected override bool IsBlasting()
    {
        switch (State)
        {
            case ActorState.UsePickAxe:
            case ActorState.UseBefuddlementGas:
            case ActorState.UseRopeTrap:
            case ActorState.UseJackhammer:
            case ActorState.ThrowGoo:
                return true;
        }
        return base.IsBlasting();
    }

    /// <summary>
    /// Clears both the local field and the Level's record for this runner type, so the two stay in
    /// step. It places no tile; OnLanded calls Level.DropItem before it for that.
    /// </summary>
    private void DropHeldItem()
    {
        heldItem = TileTypes.None;
        Level.SetHeldItem(CurrentTileType, TileTypes.None);
    }

    /// <summary>
    /// Handles interaction with the current cell. A non-tool tile goes to OnLanded, which may drop
    /// the held item. A tool tile the runner may occupy is taken, either by swapping when something
    /// is carried or by a plain pickup.
    /// </summary>
    protected override void OnInteract()
    {
        if (IsTrapped()) return;
        TileTypes tile = Map.ReadTileType(Position.X, Position.Y);
        if (!TileRegistry.IsToolTile(tile))
        {
            OnLanded();
            return;
        }
        if (!CanOccupy(tile)) return;
        // The tile is kept from before the Level call, so heldItem records what was on the cell
        // rather than whatever the swap leaves there.
        TileTypes pickedUp = tile;
        if (heldItem > 0)
        {
            Level.SwapItem(CurrentTileType, Position.X, Position.Y);
        }
        else
        {
            Level.PickUpItem(CurrentTileType, Position.X, Position.Y);
        }
        heldItem = pickedUp;
        Level.SetHeldItem(CurrentTileType, heldItem);
    }

    /// <summary>
    /// The held item is put down only on a passable cell that is not Liquid and has no base code;
    /// otherwise the runner keeps carrying it.
    /// </summary>
    protected override void OnLanded()
    {
        if (heldItem <= 0) return;
        if (!Map.IsPassable(Position.X, Position.Y, false)) return;
        if (Map.GetTileAt(Position.X, Position.Y) == TileTypes.Liquid) return;
        if (Map.HasBaseCodeAt(Position.X, Position.Y)) return;
        Level.DropItem(CurrentTileType, Position.X, Position.Y);
        DropHeldItem();
    }

    /// <summary>
    /// Keys are usable in any state. Other items need one of the listed ground or ladder states, or
    /// a hidey-hole animation that has reached its end. They are refused on an HHBar tile when the
    /// runner is not IsActive.
    /// </summary>
    private bool CanUseItem()
    {
        if (TileRegistry.IsKeyCompatible(TileKind)) return true;
        if (!IsActive && Map.GetTileAt(Position.X, Position.Y) == TileTypes.HHBar) return false;
        ActorState state = State;
        switch (state)
        {
            case ActorState.Run:
            case ActorState.ClimbLadder:
            case ActorState.ClimbDownLadder:
            case ActorState.CrossLadders:
            case ActorState.Idle:
            case ActorState.IdleStraight:
            case ActorState.RunInGoo:
            case ActorState.StuckInRopeTrap:
                return true;
            case ActorState.UseHideyHole:
                return Body.IsAtEnd();
            default:
                return false;
        }
    }

    /// <summary>
    /// Spends or applies the held item, with the first matching kind winning. Every branch returns
    /// after its own attempt, even when that attempt does nothing.
    /// </summary>
    protected override void OnRelease()
    {
        if (heldItem == TileTypes.None) return;
        if (!CanUseItem()) return;
        if (TileRegistry.IsKeyCompatible(heldItem))
        {
            // A key first tries the cell from TryGetEdgePoint. It then tries the current column,
            // using InitialPosition.Y as the row while falling. Example: falling through row 7
            // with InitialPosition.Y = 5 tests (X, 5).
            Point target;
            if (TryGetEdgePoint(out target) && TileRegistry.CanOpenExitDoor(heldItem, Map.GetTileAt(target.X, target.Y)))
            {
                Level.OpenDoor(target.X, target.Y);
                return;
            }
            target = new Point(Position.X, State == ActorState.Fall ? InitialPosition.Y : Position.Y);
            if (TileRegistry.CanOpenExitDoor(heldItem, Map.GetTileAt(target.X, target.Y)))
            {
                Level.OpenDoor(target.X, target.Y);
            }
            return;
        }
        // A big bomb goes through OnTileEntered, which checks CanUseItem again and asks Level to
        // place the bomb.
        if (TileRegistry.IsBigBomb(heldItem))
        {
            OnTileEntered(TileTypes.BombBig);
            return;
        }
        if (TileRegistry.IsPickAxe(heldItem))
        {
            UsePickAxe();
            return;
        }
        // The jackhammer needs IsActive and is not restarted while it is already in use.
        if (TileRegistry.IsJackhammer(heldItem) && IsActive)
        {
            if (State != ActorState.UseJackhammer) UseJackhammer();
            return;
        }
        if (TileRegistry.IsSlimeBucket(heldItem))
        {
            if (State != ActorState.RunInGoo) ThrowGoo();
            return;
        }
        if (TileRegistry.IsBefuddlementGas(heldItem))
        {
            ReleaseGas();
            return;
        }
        if (TileRegistry.IsSnare(heldItem))
        {
            SetSnare();
        }
    }

    /// <summary>
    /// Narrows the rope-trap struggle animation to frames 9..23; OnUpdate varies this range each
    /// time frame 22 comes round.
    /// </summary>
    protected override void StartRopeStuck()
    {
        base.StartRopeStuck();
        Body.SetRange(9, 23);
    }

    /// <summary>
    /// When the rope-trap loop shows frame 22, a random pick from Next(1, 5) sets the next range. A
    /// value of 1 extends it to the last frame, 2 extends it to frame 24, and any other value keeps
    /// 9..23.
    /// </summary>
    protected override void OnUpdate()
    {
        if (State != ActorState.StuckInRopeTrap) return;
        if (Body.DisplayIndex != 22) return;
        switch (PhotonNetworkComponent.RandomSource.Next(1, 5))
        {
            case 1:
                Body.SetRange(9, Body.FrameCount);
                break;
            case 2:
                Body.SetRange(9, 24);
                break;
            default:
                Body.SetRange(9, 23);
                break;
        }
    }

    /// <summary>
    /// Throws goo toward the facing direction. It stops if that direction is blocked, or if a
    /// bungler in the facing cell is in a hole state. Otherwise it spends the item; frame 8 spawns
    /// the goo through DigState, and FinishAction runs at the end.
    /// </summary>
    private void ThrowGoo()
    {
        DigState dig = new DigState();
        dig.Owner = this;
        dig.DigOffset = GetFacingDirection();
        if (dig.DigOffset == LeftEdge) return;
        BunglerActor bungler;
        if (FindBunglerAt(Position.X + dig.DigOffset.X, Position.Y, out bungler)
            && (bungler.State == ActorState.StuckInHole || bungler.State == ActorState.ClimbOutOfHole || bungler.State == ActorState.FallInHole))
        {
            return;
        }
        DropHeldItem();
        Level.ConsumeItem(CurrentTileType);
        SetTilePosition(Position.X + -dig.DigOffset.X, Position.Y);
        Body.Effects = GridHelper.ToFlip(dig.DigOffset);
        ChangeAnimation(ActorState.ThrowGoo, true);
        Body.OnFrame(8, dig.DropAtPosition);
        Body.Subscribe(SpriteAnimator.AnimationEvent.End, FinishAction);
    }

    /// <summary>
    /// Lays a snare on the current cell after the listed checks; any failed check leaves the item
    /// held.
    /// </summary>
    private void SetSnare()
    {
        TileTypes tile = Map.GetTileAt(Position.X, Position.Y);
        if (tile == TileTypes.Hideout) return;
        if (Map.ContainsTile(TileFlag.BlastedOrPhazed, Position.X, Position.Y)) return;
        if (tile == TileTypes.Phaze || tile == TileTypes.PhazeExit) return;
        if (tile == TileTypes.BunglerEntryDoor) return;
        if (TileRegistry.IsExitDoor(tile)) return;
        if (State == ActorState.ClimbLadder || State == ActorState.ClimbDownLadder) return;
        // Off row 16, the cell below must carry a tile code; on row 16 that check is skipped.
        if (Position.Y != 16 && !Map.HasTileCodeAt(Position.X, Position.Y + 1)) return;
        if (IsTileSolidAt(Position.X, Position.Y)) return;
        if (IsActive && !CanPassAt(Position.X, Position.Y)) return;
        if (!CanReachLadder()) return;
        DropHeldItem();
        Level.ConsumeItem(CurrentTileType);
        SetTilePosition(Position.X, Position.Y);
        ChangeAnimation(ActorState.UseRopeTrap, true);
        Audio.Play(5123);
        // The snare tile is spawned only on the animation's last frame, through OnSnareSet, which
        // then calls FinishAction.
        Body.OnFrame(Body.FrameCount - 1, OnSnareSet);
    }

    /// <summary>
    /// The direction comes from the sprite flip. If the next cell is blocked, has rubble or is an
    /// HHBar, the direction becomes LeftEdge and the release is cancelled.
    /// </summary>
    private void ReleaseGas()
    {
        Point direction = GridHelper.ToDirection(Body.Effects);
        if (!CanMoveInto(direction)
            || Map.ContainsTile(TileFlag.Rubble, Position.X + direction.X, Position.Y)
            || Map.GetTileAt(Position.X + direction.X, Position.Y) == TileTypes.HHBar)
        {
            direction = LeftEdge;
        }
        if (direction == LeftEdge) return;
        // A bungler in the target column, on this row or the row above, that is in a hole state
        // and shows a frame below 23 cancels the release.
        foreach (BunglerActor bungler in Actors.OfType<BunglerActor>())
        {
            if (bungler.Location.X != Position.X + direction.X) continue;
            if (bungler.Location.Y != Position.Y && bungler.Location.Y != Position.Y - 1) continue;
            if ((bungler.State == ActorState.StuckInHole || bungler.State == ActorState.ClimbOutOfHole || bungler.State == ActorState.FallInHole)
                && bungler.Body.DisplayIndex < 23)
            {
                return;
            }
        }
        SetTilePosition(Position.X, Position.Y);
        ChangeAnimation(ActorState.UseBefuddlementGas, true);
        Body.Subscribe(SpriteAnimator.AnimationEvent.End, FinishAction);
        Body.Effects = GridHelper.ToFlip(direction);
        // Unlike goo and snare, gas is handed to Level at once rather than from a frame callback,
        // and the item is not dropped here.
        Level.ReleaseGas(CurrentTileType, Position.X, Position.Y, direction);
    }

    /// <summary>
    /// Befuddlement is ignored while a ladder-climbing animation is running.
    /// </summary>
    protected override void StartBefuddled()
    {
        ActorState state = State;
        if ((state == ActorState.ClimbLadder || state == ActorState.ClimbDownLadder) && Body.IsRunning) return;
        base.StartBefuddled();
    }

    /// <summary>
    /// Drilling needs the cell below to be drawn and to be neither PhazeExit nor Solid. It also
    /// needs that the runner cannot simply move down into that cell.
    /// </summary>
    private bool CanJackhammer()
    {
        if (Map.ContainsTile(TileFlag.DontDraw, Position.X, Position.Y + 1)) return false;
        TileTypes below = Map.GetTileAt(Position.X, Position.Y + 1);
        if (below == TileTypes.PhazeExit) return false;
        if (below == TileTypes.Solid) return false;
        return !CanMoveInto(MoveDown);
    }

    /// <summary>
    /// Starts the looping drill animation over frames 4..last-1, with vibration. OnJackhammerEnd
    /// decides at each end whether to keep drilling.
    /// </summary>
    private void UseJackhammer()
    {
        if (!CanJackhammer()) return;
        ActorState previous = State;
        // The facing is saved here and restored after ChangeAnimation, so the drill keeps the
        // facing it had before the switch.
        SpriteEffects effects = Body.Effects;
        ChangeAnimation(ActorState.UseJackhammer, true);
        // From IdleStraight the animation skips to frame 4 and drills at once; from other states
        // the first drill waits for frame 3 through DigBelow.
        if (previous == ActorState.IdleStraight)
        {
            Body.StartIndex = 4;
            Level.DrillAt(Position.X, Position.Y + 1);
        }
        else
        {
            Body.OnFrame(3, DigBelow);
        }
        Body.Effects = effects;
        SetTilePosition(Position.X, Position.Y);
        Body.Looping = true;
        Body.SetRange(4, Body.FrameCount - 1);
        Vibrate(1f, 1f, 0f, 0f, 700f);
        Body.Subscribe(SpriteAnimator.AnimationEvent.End, OnJackhammerEnd);
    }

    /// <summary>
    /// Breaks the solid block diagonally above, in the facing direction. Example: at (10,5) facing
    /// right it checks (11,4). It refuses on row 1 or above, on rubble, on non-solid cells and on
    /// Trapdoor, Liquid, Phaze or Goo.
    /// </summary>
    private void UsePickAxe()
    {
        PickAxeState pick = new PickAxeState();
        pick.Owner = this;
        pick.TargetOffset = GetFacingDirection();
        if (pick.TargetOffset == LeftEdge) return;
        if (Position.Y - 1 <= 0) return;
        int targetX = Position.X + pick.TargetOffset.X;
        TileTypes tile = Map.GetTileAt(targetX, Position.Y - 1);
        if (Map.ContainsTile(TileFlag.Rubble, targetX, Position.Y - 1)) return;
        if (!Map.ContainsTile(TileFlag.Solid, targetX, Position.Y - 1)) return;
        if (tile == TileTypes.Trapdoor || tile == TileTypes.Liquid || tile == TileTypes.Phaze || tile == TileTypes.Goo) return;
        SetTilePosition(Position.X, Position.Y - 1);
        ChangeAnimation(ActorState.UsePickAxe, true);
        Body.Effects = GridHelper.ToFlip(pick.TargetOffset);
        // Frame 14 plays the shake sound and vibration, frame 22 breaks the block, and the end
        // callback restores normal movement.
        Body.OnFrame(14, pick.ShakeScreen);
        Body.OnFrame(22, pick.ReleaseTile);
        Body.Subscribe(SpriteAnimator.AnimationEvent.End, pick.ResetAfterPickAxe);
    }

    /// <summary>
    /// Shared end-of-action step. It re-snaps to the cell; if that cell is solid, it climbs out
    /// through OnTileEnter(HomePosition), and otherwise it applies a zero move.
    /// </summary>
    private void FinishAction()
    {
        SetTilePosition(Position.X, Position.Y);
        if (IsTileSolidAt(Position.X, Position.Y))
        {
            OnTileEnter(HomePosition);
            return;
        }
        ApplyMove(default(Point));
    }

    /// <summary>
    /// Places a Bomb or BombBig on the current cell. With no collected bombs, the held item is
    /// spent. Otherwise the newest slot is cleared and the count drops, and the held item is kept.
    /// Example: bombCount 2 clears bombPositions[1] and leaves 1.
    /// </summary>
    protected override void OnTileEntered(TileTypes tile)
    {
        if (!CanUseItem()) return;
        if (tile != TileTypes.Bomb && tile != TileTypes.BombBig) return;
        Level.PlaceBomb(tile, Position.X, Position.Y);
        if (bombCount == 0)
        {
            DropHeldItem();
            Level.ConsumeItem(CurrentTileType);
            return;
        }
        bombPositions[bombCount - 1] = Point.Zero;
        bombCount--;
        Level.UpdateBombCount(CurrentTile.RunnerType, bombCount);
    }

    /// <summary>
    /// Reports a cell change to Level, skipping several cases. Reports are skipped when neither
    /// disabled nor active, while regenerating, during an unfinished hidey-hole, and when the cell
    /// equals Origin. They are also skipped while falling, unless a Trapdoor lies below or the last
    /// state was a ladder climb.
    /// </summary>
    protected override void OnPositionSet(int x, int y)
    {
        if (!IsDisabled && !IsActive) return;
        if (State == ActorState.RunnerRegen) return;
        if (State == ActorState.UseHideyHole && !Body.IsAtEnd()) return;
        bool skip = false;
        if (State == ActorState.Fall)
        {
            skip = true;
            if (Map.GetTileAt(x, y + 1) == TileTypes.Trapdoor) skip = false;
        }
        if (LastState == ActorState.ClimbLadder || LastState == ActorState.ClimbDownLadder) skip = false;
        if (skip) return;
        if (Origin == new Point(x, y)) return;
        Level.SendPosition(CurrentTileType, x, y);
    }

    /// <summary>
    /// Records a collected bomb while fewer than 4 are held, because bombCount + 1 &gt;= 5 stops it
    /// at 4. Example: from count 3, it stores the bomb in bombPositions[3] and sets the count to 4;
    /// the next call returns early.
    /// </summary>
    protected override void OnTileChanged(TileTypes tile, int x, int y)
    {
        if (bombCount + 1 >= 5) return;
        if (!TileRegistry.IsBunglerRange(TileTypes.BombRegen3D)) return;
        bombCount++;
        bombPositions[bombCount - 1] = new Point(x, y);
        Level.CollectBomb(x, y);
        Level.UpdateBombCount(CurrentTileType, bombCount);
    }

    /// <summary>
    /// Linear search over the four slots.
    /// </summary>
    public bool IsBombAt(Point point)
    {
        foreach (Point bomb in bombPositions)
        {
            if (bomb == point) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the flip-derived direction only if it can be moved into; otherwise it returns
    /// LeftEdge, which ThrowGoo and UsePickAxe test as a refusal.
    /// </summary>
    private Point GetFacingDirection()
    {
        Point direction = GridHelper.ToDirection(Body.Effects);
        return CanMoveInto(direction) ? direction : LeftEdge;
    }

    /// <summary>
    /// After the base reset, clears drop-in, phase lock, exit, bomb and held-item state; all four
    /// bomb slots return to Point.Zero.
    /// </summary>
    protected override void ResetState()
    {
        base.ResetState();
        isPhaseLocked = false;
        isDroppingIn = false;
        landedFromEntry = false;
        hasExited = false;
        bombCount = 0;
        heldItem = TileTypes.None;
        for (int i = 0; i < 4; i++)
        {
            bombPositions[i] = Point.Zero;
        }
    }

    /// <summary>
    /// Takes the runner out of play into puzzle entry. The falling variant is chosen when the base
    /// ladder check fails or the cell is blocking or Liquid. The ground variant draws 4 pixels
    /// lower and ends in StartPuzzleEntry, and the falling one ends in FinishPuzzleEntry.
    /// </summary>
    protected override void EnterTrapState()
    {
        PuzzleEntryState entry = new PuzzleEntryState();
        entry.Owner = this;
        base.EnterTrapState();
        IsInPlay = false;
        IsInPuzzle = true;
        CanAct = true;
        bool falling = !base.CanReachLadder();
        entry.isEntering = false;
        TileTypes tile = Map.GetTileAt(Position.X, Position.Y);
        if (TileRegistry.IsBlocking(tile) || tile == TileTypes.Liquid) falling = true;
        // isEntering is recorded only when not disabled with floor below; StartPuzzleEntry then
        // turns it into a drop-in.
        if (!IsDisabled && IsFloorAt(Position.X, Position.Y + 1)) entry.isEntering = true;
        Level.SetInPuzzle(CurrentTileType, true);
        if (falling)
        {
            ChangeAnimation(ActorState.EnterPuzzleFalling, true);
            Body.StartIndex = 1;
            Body.Subscribe(SpriteAnimator.AnimationEvent.End, entry.FinishPuzzleEntry);
        }
        else
        {
            ChangeAnimation(ActorState.EnterPuzzleOnGround, true);
            Body.StartIndex = 1;
            DrawOffset.Y += 4f;
            Body.Subscribe(SpriteAnimator.AnimationEvent.End, entry.StartPuzzleEntry);
        }
        Audio.PlayLoop(5026, true, 1f);
    }

    public void Regenerate()
    {
        // Regenerate runs only when IsInPlay is false and the runner has not exited.
        if (IsInPlay) return;
        if (hasExited) return;
        IsInPlay = true;
        // Restarts at the start cell of CurrentTile with a looping regeneration animation, which
        // lasts until Update sees a command and calls Die.
        SetTilePosition(CurrentTile.StartX, CurrentTile.StartY);
        ChangeAnimation(ActorState.RunnerRegen, true);
        Body.StartIndex = 1;
        Body.Looping = true;
    }

    /// <summary>
    /// Starts the exit sequence when the runner stands on its own coloured exit door or on any cell
    /// flagged ExitPortal. It does not start while active and trapped, or on a cell it cannot pass.
    /// Frame 4 transmits a teleport, and the animation end calls OnExitReached.
    /// </summary>
    private void CheckExitPuzzle()
    {
        if (State == ActorState.ExitPuzzle) return;
        TileTypes tile = Map.GetTileAt(Position.X, Position.Y);
        bool ownDoor;
        switch (CurrentTileType)
        {
            case TileTypes.JakePeril:
                ownDoor = tile == TileTypes.ExitDoorJake;
                break;
            case TileTypes.JanePeril:
                ownDoor = tile == TileTypes.ExitDoorJane;
                break;
            case TileTypes.WesReckless:
                ownDoor = tile == TileTypes.ExitDoorWes;
                break;
            case TileTypes.Digmo:
                ownDoor = tile == TileTypes.ExitDoorDigmo;
                break;
            default:
                ownDoor = false;
                break;
        }
        if (!ownDoor && !Map.ContainsTile(TileFlag.ExitPortal, Position.X, Position.Y)) return;
        if (IsActive && IsTrapped()) return;
        if (!CanPassAt(Position.X, Position.Y)) return;
        SetTilePosition(Position.X, Position.Y);
        ChangeAnimation(ActorState.ExitPuzzle, true);
        Audio.Play(5027);
        Body.StartIndex = 2;
        Body.Subscribe(SpriteAnimator.AnimationEvent.End, OnExitReached);
        Body.OnFrame(4, TransmitTeleport);
    }

    /// <summary>
    /// After a bomb blast the runner stays in play, and a snare being laid at the time is cleared
    /// with SpawnAt(None). Any other ending takes the runner out of play. In both cases the puzzle
    /// flag is cleared and ResetState runs.
    /// </summary>
    protected override void OnBlastEnd()
    {
        if (State == ActorState.BlastedByBomb)
        {
            if (LastState == ActorState.UseRopeTrap)
            {
                Level.SpawnAt(TileTypes.None, Position.X, Position.Y);
            }
        }
        else
        {
            IsInPlay = false;
        }
        Level.SetInPuzzle(CurrentTileType, false);
        ResetState();
    }

    /// <summary>
    /// Ignored when falling is not allowed or a teleport is already under way. Ladder, pick-axe and
    /// rope-trap states snap to the cell, and a fall aligns the draw X to the collision box. With
    /// playEffect, OnBlastEnd waits for the animation end; otherwise it runs at once.
    /// </summary>
    public override void ApplyTeleport(bool playEffect = true)
    {
        if (!CanFall()) return;
        ActorState state = State;
        if (state == ActorState.TeleportTransmit || state == ActorState.TeleportReceive) return;
        if (state == ActorState.ClimbLadder || state == ActorState.ClimbDownLadder || state == ActorState.UsePickAxe || state == ActorState.UseRopeTrap)
        {
            SetTilePosition(Position.X, Position.Y);
        }
        else if (state == ActorState.Fall)
        {
            Rectangle box = GetCollisionBox();
            DrawOffset.X = box.X;
        }
        ChangeAnimation(ActorState.EatenByBungler, true);
        Audio.Play(5007);
        if (playEffect)
        {
            IsInPuzzle = true;
            Body.Subscribe(SpriteAnimator.AnimationEvent.End, OnBlastEnd);
        }
        else
        {
            OnBlastEnd();
        }
    }

    /// <summary>
    /// Entry, swimming, eaten, blasted and regenerating states cannot be interacted with; a
    /// hidey-hole counts only until its animation ends.
    /// </summary>
    internal bool IsInteractable()
    {
        if (!IsInPlay) return false;
        switch (State)
        {
            case ActorState.EnterPuzzleFalling:
            case ActorState.Swim:
            case ActorState.EatenByBungler:
            case ActorState.BlastedByBomb:
            case ActorState.EnterPuzzleOnGround:
            case ActorState.RunnerRegen:
                return false;
            case ActorState.UseHideyHole:
                return !Body.IsAtEnd();
            default:
                return true;
        }
    }

    /// <summary>
    /// Stricter than IsInteractable: jackhammer use, teleports and exit also block free movement.
    /// </summary>
    internal bool CanMoveFreely()
    {
        if (!IsInPlay) return false;
        switch (State)
        {
            case ActorState.EnterPuzzleFalling:
            case ActorState.UseJackhammer:
            case ActorState.Swim:
            case ActorState.TeleportReceive:
            case ActorState.EatenByBungler:
            case ActorState.BlastedByBomb:
            case ActorState.EnterPuzzleOnGround:
            case ActorState.ExitPuzzle:
            case ActorState.TeleportTransmit:
            case ActorState.RunnerRegen:
                return false;
            case ActorState.UseHideyHole:
                return !Body.IsAtEnd();
            default:
                return true;
        }
    }

    /// <summary>
    /// Plays the eaten animation; frame 23 spawns a tile through OnEaten and the end runs
    /// OnBlastEnd. Listed states snap to the cell, and others align X to the box.
    /// </summary>
    internal void HandleLedgeDrop()
    {
        ActorState state = State;
        if (state == ActorState.TeleportTransmit || state == ActorState.TeleportReceive) return;
        Rectangle box = default(Rectangle);
        switch (state)
        {
            case ActorState.ClimbLadder:
            case ActorState.ClimbDownLadder:
            case ActorState.Fall:
            case ActorState.IdleStraight:
            case ActorState.UsePickAxe:
            case ActorState.UseRopeTrap:
                SetTilePosition(Position.X, Position.Y);
                break;
            default:
                box = GetCollisionBox();
                DrawOffset.X = box.X;
                break;
        }
        SpriteEffects effects = Body.Effects;
        ChangeAnimation(ActorState.EatenByBungler, true);
        Body.Subscribe(SpriteAnimator.AnimationEvent.End, OnBlastEnd);
        Body.OnFrame(23, OnEaten);
        // Over Goo, the bungler eating at the same Location decides which side to snap to, when
        // its previous direction matches the runner's facing.
        if (Map.GetTileAt(Position.X, Position.Y + 1) != TileTypes.Goo) return;
        foreach (BunglerActor bungler in Actors.OfType<BunglerActor>())
        {
            if (bungler.State != ActorState.EatRunner || bungler.Location != Location) continue;
            if (bungler.PreviousPosition == HomePoint && effects == SpriteEffects.None)
            {
                SnapToSide(HomePoint, box.Left);
                return;
            }
            if (bungler.PreviousPosition == LeftDirection && effects == SpriteEffects.FlipHorizontally)
            {
                SnapToSide(LeftDirection, box.Right);
                return;
            }
        }
    }

    /// <summary>
    /// No falling while eaten, regenerating or exiting.
    /// </summary>
    protected override bool CanFall()
    {
        ActorState state = State;
        if (state == ActorState.EatenByBungler || state == ActorState.RunnerRegen || state == ActorState.ExitPuzzle) return false;
        return base.CanFall();
    }

    /// <summary>
    /// While climbing, a bungler stuck in a hole in the target cell blocks the move.
    /// </summary>
    protected override bool CanMoveInto(Point direction)
    {
        Point target = Position + direction;
        BunglerActor bungler = null;
        if (TryGetBunglerAt(target.X, target.Y, ref bungler)
            && (State == ActorState.ClimbLadder || State == ActorState.ClimbDownLadder)
            && bungler.State == ActorState.StuckInHole)
        {
            return false;
        }
        return base.CanMoveInto(direction);
    }

    protected override bool CanMoveTo()
    {
        switch (State)
        {
            case ActorState.EnterPuzzleFalling:
            case ActorState.UsePickAxe:
            case ActorState.UseBefuddlementGas:
            case ActorState.UseRopeTrap:
            case ActorState.UseJackhammer:
            case ActorState.ThrowGoo:
            case ActorState.EatenByBungler:
            case ActorState.Befuddled:
            case ActorState.EnterPuzzleOnGround:
            case ActorState.ExitPuzzle:
            case ActorState.RunnerRegen:
                return false;
            default:
                return base.CanMoveTo();
        }
    }

    /// <summary>
    /// Steps are refused while caught in a rope trap, phase-locked or dropping in, or while
    /// disabled with something climbable below.
    /// </summary>
    protected override bool CanStepTo(Point direction)
    {
        if (State == ActorState.StuckInRopeTrap) return false;
        if (isPhaseLocked) return false;
        if (isDroppingIn) return false;
        if (IsDisabled && IsClimbableAt(Position.X, Position.Y + 1)) return false;
        return base.CanStepTo(direction);
    }

    /// <summary>
    /// Only an active runner gets these extra rules. Landing on rubble and hanging from an HHBar
    /// count as support, and a runner inside a solid cell cannot reach a ladder.
    /// </summary>
    protected override bool CanReachLadder()
    {
        if (!IsActive) return base.CanReachLadder();
        if (State == ActorState.Fall && Map.ContainsTile(TileFlag.Rubble, Position.X, Position.Y + 1)) return true;
        if ((State == ActorState.HHBar || LastState == ActorState.HHBar) && Map.GetTileAt(Position.X, Position.Y) == TileTypes.HHBar) return true;
        if (Map.ContainsTile(TileFlag.Solid, Position.X, Position.Y) || Map.GetTileAt(Position.X, Position.Y) == TileTypes.Solid) return false;
        return base.CanReachLadder();
    }

    /// <summary>
    /// Starts the fall animation and records Origin, which OnPositionSet uses to suppress reporting
    /// the unchanged cell.
    /// </summary>
    protected override void OnWait(int startIndex = 0)
    {
        DrawOffset.Y -= 1f + Body.Center.Y;
        ChangeAnimation(ActorState.Fall, true);
        Audio.Play(5006);
        Origin = Position;
        Body.StartIndex = startIndex;
        if (landedFromEntry)
        {
            landedFromEntry = false;
            SnapToSide(MoveDown, fallTargetY);
        }
        TileTypes below = Map.GetTileAt(Position.X, Position.Y + 1);
        // With Solid or Blastable directly below, the fall plays once and AlignAfterFall corrects
        // the height; otherwise it loops.
        if (below == TileTypes.Solid || below == TileTypes.Blastable)
        {
            Body.SetRange(0, Body.FrameCount - 1);
            DrawOffset.Y += 2f;
            Body.Subscribe(SpriteAnimator.AnimationEvent.End, AlignAfterFall);
        }
        else
        {
            Body.Looping = true;
        }
    }

    /// <summary>
    /// HomePosition starts an upward climb aligned to the pixel column of InitialPosition.Y.
    /// MoveDown starts a downward climb with two end callbacks that both set DrawOffset.Y.
    /// </summary>
    protected override void OnTileEnter(Point direction)
    {
        if (direction == HomePosition)
        {
            DrawOffset.X = GridHelper.CellToPixel(Position.X, InitialPosition.Y).X;
            ChangeAnimation(ActorState.ClimbLadder, false);
            Body.Looping = true;
            Rectangle box = GetCollisionBox();
            int bottom = box.Bottom - 1;
            SnapToSide(MoveDown, bottom);
        }
        else if (direction == MoveDown)
        {
            SetTilePosition(Position.X, Position.Y);
            ChangeAnimation(ActorState.ClimbDownLadder, false);
            Body.Looping = true;
            Body.Subscribe(SpriteAnimator.AnimationEvent.End, AlignToBox);
            Rectangle box = GetCollisionBox();
            int bottom = box.Bottom - 1;
            Body.SetRange(0, Body.FrameCount - 1);
            Body.Subscribe(SpriteAnimator.AnimationEvent.End, AlignToFrameTop);
            SnapToSide(MoveDown, bottom);
        }
    }

    /// <summary>
    /// Horizontal moves are refused while on a ladder in a Liquid cell.
    /// </summary>
    protected override void MoveTo(Point direction)
    {
        if ((direction == HomePoint || direction == LeftDirection) && IsOnLadder
            && Map.GetTileAt(Position.X, Position.Y) == TileTypes.Liquid)
        {
            return;
        }
        base.MoveTo(direction);
    }

    /// <summary>
    /// Walking toward a Blastable cell is refused while any bungler is falling into a hole, or
    /// climbing out at frame 24 or later.
    /// </summary>
    protected override void BeginMove(Point direction)
    {
        BlastCheckState blast = new BlastCheckState();
        blast.Owner = this;
        blast.BlastOffset = direction;
        if (Map.GetTileAt(Position.X + blast.BlastOffset.X, Position.Y) == TileTypes.Blastable)
        {
            foreach (BunglerActor bungler in Actors.OfType<BunglerActor>())
            {
                if (bungler.State == ActorState.FallInHole) return;
            }
            foreach (BunglerActor bungler in Actors.OfType<BunglerActor>())
            {
                if (bungler.State == ActorState.ClimbOutOfHole && bungler.Body.DisplayIndex >= 24) return;
            }
        }
        base.BeginMove(blast.BlastOffset);
        // The tile is read again after the base move. When it is still Blastable,
        // CheckBlastNeighbors runs on every animation update until it sees a bungler fall into a
        // hole.
        if (Map.GetTileAt(Position.X + blast.BlastOffset.X, Position.Y) == TileTypes.Blastable)
        {
            Body.Subscribe(SpriteAnimator.AnimationEvent.Update, blast.CheckBlastNeighbors);
        }
    }

    /// <summary>
    /// The crossing-ladders state is excluded from the base state update.
    /// </summary>
    protected override void UpdateState()
    {
        if (State == ActorState.CrossLadders) return;
        base.UpdateState();
    }

    /// <summary>
    /// While crossing ladders as an active runner with nothing solid below, the animation replays
    /// from frame 8.
    /// </summary>
    protected override void HandleLadders()
    {
        if (State == ActorState.UseHideyHole) return;
        if (State != ActorState.CrossLadders)
        {
            base.HandleLadders();
            return;
        }
        if (!IsActive) return;
        if (IntersectsTileAt(Position.X, Position.Y + 1, false) || Map.GetTileAt(Position.X, Position.Y + 1) == TileTypes.Solid) return;
        if (HasReachedFrame(8))
        {
            Body.Replay();
        }
    }

    /// <summary>
    /// Ignored while already on the bar. An active runner releasing downward is kept on the bar
    /// above Liquid or when something climbable lies two rows up.
    /// </summary>
    protected override void ReleaseHangingBar(Point direction)
    {
        if (State == ActorState.HHBar) return;
        if (direction == MoveDown && IsActive
            && (Map.GetTileAt(Position.X, Position.Y + 1) == TileTypes.Liquid || IsClimbableAt(Position.X, Position.Y - 2)))
        {
            return;
        }
        base.ReleaseHangingBar(direction);
    }

    protected override void UpdateHangingBar(Point direction)
    {
        base.UpdateHangingBar(direction);
    }

    /// <summary>
    /// Nudges the draw X 4 pixels toward the facing side.
    /// </summary>
    protected override void OnStep2(Point direction)
    {
        if (direction == HomePosition)
        {
            DrawOffset.X += Body.Effects == SpriteEffects.FlipHorizontally ? 4 : -4;
        }
    }

    protected override bool IsGooRunning()
    {
        if (State == ActorState.Run && isDroppingIn) return false;
        return base.IsGooRunning();
    }

    /// <summary>
    /// HomePosition on a Hideout while running or idle enters the hidey-hole. It faces
    /// right-flipped when the box X lies more than 8 pixels past the cell's left pixel; example:
    /// cell pixel 160 and box X 170 give FlipHorizontally.
    /// </summary>
    protected override void OnStep(Point direction)
    {
        if (direction == HomePosition)
        {
            if (State != ActorState.Run && State != ActorState.Idle && State != ActorState.IdleStraight) return;
            if (Map.GetTileAt(Position.X, Position.Y) != TileTypes.Hideout) return;
            SpriteEffects effects = GetCollisionBox().X > GridHelper.CellToPixel(Position.X, Position.Y).X + 8f
                ? SpriteEffects.FlipHorizontally
                : SpriteEffects.None;
            SetTilePosition(Position.X, Position.Y);
            ChangeAnimation(ActorState.UseHideyHole, true);
            Body.Effects = effects;
            DrawOffset.Y--;
            return;
        }
        // A downward step leaves a finished hidey-hole. Otherwise, when there is no solid tile
        // below and no ladder, it starts a fall from frame 2.
        if (direction != MoveDown) return;
        if (State == ActorState.UseHideyHole)
        {
            if (!Body.IsAtEnd()) return;
            SetTilePosition(Position.X, Position.Y);
            ApplyMove(HomePosition);
            return;
        }
        if (IsTileSolidAt(Position.X, Position.Y + 1) || CanReachLadder()) return;
        SetTilePosition(Position.X, Position.Y);
        isDroppingIn = false;
        Body.StartIndex = 2;
        OnWait(0);
    }

    /// <summary>
    /// A standing, active runner on a Phaze tile, moving sideways into a blocked cell, phases
    /// through. It scans along the row for the first non-solid column, stopping at 1 or 28.
    /// Example: at x=5 moving right with 6 and 7 solid gives phaseTargetX 8.
    /// </summary>
    protected override void ApplyMovement(Point direction)
    {
        if (isPhasing)
        {
            // Each call waits until the column equals phaseTargetX; it then clears both phase
            // flags and resumes normal movement.
            if (Position.X != phaseTargetX) return;
            isPhasing = false;
            isPhaseLocked = false;
            SetTilePosition(Position.X, Position.Y);
            ApplyMove(HomePosition);
            return;
        }
        if (!IsStanding() || isDroppingIn || !IsActive)
        {
            base.ApplyMovement(direction);
            return;
        }
        TileTypes tile = Map.GetTileAt(Position.X, Position.Y);
        if (tile != TileTypes.Phaze || (direction != HomePoint && direction != LeftDirection) || CanMoveInto(direction))
        {
            base.ApplyMovement(direction);
            return;
        }
        phaseTargetX = Position.X + direction.X;
        while (phaseTargetX != 1 && phaseTargetX != 28 && Map.ContainsTile(TileFlag.Solid, phaseTargetX, Position.Y))
        {
            phaseTargetX += direction.X;
            phaseTargetX = GraphicsExtensions.Clamp(phaseTargetX, 1, 28);
        }
        isPhaseLocked = true;
        Body.Play(false);
        Body.Effects = GridHelper.ToFlip(direction);
        isPhasing = true;
        BeginMove(direction, ActorState.Run, 0);
    }

    /// <summary>
    /// From idle, the run starts with timeAdjust 1 and is shifted 4 pixels back when turning.
    /// Otherwise the net shift is -9 pixels along the direction; example: moving right gives -11 +
    /// 2 = -9.
    /// </summary>
    protected override void OnHandHold(Point direction, bool pressed)
    {
        bool turning = State == ActorState.Idle || State == ActorState.IdleStraight;
        if (turning)
        {
            DrawOffset.X = GridHelper.CellToPixel(Position.X, Position.Y).X;
            if (direction != GridHelper.ToDirection(Body.Effects))
            {
                DrawOffset.X += 4 * -direction.X;
            }
            BeginMove(direction, ActorState.Run, 1);
            return;
        }
        DrawOffset.X += 11 * -direction.X;
        DrawOffset.X += 2 * direction.X;
        BeginMove(direction, ActorState.Run, 0);
    }

    /// <summary>
    /// From idle, shifts 7 pixels when pressed or 5 when not: positive when the direction equals
    /// HomePoint, negative otherwise. From other states it starts at the neighbouring cell behind,
    /// plus 11 pixels forward.
    /// </summary>
    protected override void OnRopeGrab(Point direction, bool pressed)
    {
        if (State == ActorState.Idle || State == ActorState.IdleStraight)
        {
            if (pressed)
            {
                DrawOffset.X += direction == HomePoint ? 7 : -7;
            }
            else
            {
                DrawOffset.X += direction == HomePoint ? 5 : -5;
            }
            BeginMove(direction, ActorState.RunInGoo, 1);
            return;
        }
        DrawOffset.X = GridHelper.CellToPixel(Position.X + -direction.X, Position.Y).X;
        DrawOffset.X += 11 * direction.X;
        BeginMove(direction, ActorState.RunInGoo, 0);
    }

    protected override void OnPointReached(Point direction)
    {
        // Aligns to the box's left edge for HomePoint and to its right edge otherwise, then adds
        // the sprite origin offset along the direction.
        DrawOffset.X = direction == HomePoint ? GetCollisionBox().X : GetCollisionBox().Right;
        DrawOffset.X += Body.Origin.OffsetX * direction.X;
        BeginMove(direction, ActorState.Run, 0);
        SnapToSide(direction, DrawOffset.X);
        SnapToTile();
    }

    protected override void OnPointLeft(Point direction)
    {
        DrawOffset.X = direction == HomePoint ? GetCollisionBox().X : GetCollisionBox().Right;
        BeginMove(direction, ActorState.RunInGoo, 0);
        SnapToSide(direction, DrawOffset.X);
    }

    /// <summary>
    /// After the base move, ApplySlideOffset re-aligns the draw X when the animation ends.
    /// </summary>
    protected override void BeginMove(Point direction, ActorState state, int timeAdjust)
    {
        SlideState slide = new SlideState();
        slide.SlideAction = state;
        slide.Owner = this;
        slide.SlideStart = direction;
        base.BeginMove(slide.SlideStart, slide.SlideAction, timeAdjust);
        Body.Subscribe(SpriteAnimator.AnimationEvent.End, slide.ApplySlideOffset);
    }

    protected override void CheckBurial()
    {
        // An active runner waits for the burial animation to finish before the base check runs.
        if (IsActive && State == ActorState.BuriedUnderRocks && !Body.IsAtEnd()) return;
        base.CheckBurial();
    }

    /// <summary>
    /// On a rubble cell, clears pending callbacks and resumes at the animation end. The cell is
    /// filled Solid when the row below is past 16, or is blocking, or when a ladder is reachable.
    /// </summary>
    protected override void StartBuriedUnderRocks()
    {
        if (!IsActive) base.StartBuriedUnderRocks();
        if (State == ActorState.HHBar) return;
        if (!Map.ContainsTile(TileFlag.Rubble, Position.X, Position.Y)) return;
        Body.ClearCallbacks();
        Body.Subscribe(SpriteAnimator.AnimationEvent.End, ResumeAnimation);
        if (Position.Y + 1 > 16 || TileRegistry.IsBlocking(Map.GetTileAt(Position.X, Position.Y + 1)) || CanReachLadder())
        {
            Map.FillTile(TileFlag.Solid, Position.X, Position.Y);
        }
    }

    protected override void HandleFall()
    {
        // While parked in a drop-in, a bungler below that is crushed at animation frame 4, or a
        // Phaze tile below, turns the drop-in into a fall. That fall snaps to fallTargetY because
        // landedFromEntry is set.
        if (State == ActorState.IdleStraight && isDroppingIn)
        {
            BunglerActor bungler = null;
            bool crushedBelow = TryGetBunglerAt(Position.X, Position.Y + 1, ref bungler)
                && bungler.State == ActorState.CrushedByBrick && bungler.AnimationFrame == 4;
            if (crushedBelow || Map.GetTileAt(Position.X, Position.Y + 1) == TileTypes.Phaze)
            {
                isPhasing = false;
                isDroppingIn = false;
                landedFromEntry = true;
                OnWait(0);
            }
        }
        base.HandleFall();
    }

    protected override void DescendLadder()
    {
        base.DescendLadder();
        Audio.Play(6502);
        // The descent sound is swapped for a second one at frame 30.
        Body.OnFrame(30, SwitchLadderSound);
    }

    /// <summary>
    /// Applies to an active runner falling during puzzle entry, more than one row below the start
    /// cell, with support below. A bungler overlapping it by more than 3 pixels vertically makes it
    /// land on top of that bungler. Example: a bungler box top of 100 gives fallTargetY 102.
    /// </summary>
    protected override void OnFallStart()
    {
        if (!IsActive) return;
        if (State != ActorState.EnterPuzzleFalling && LastState != ActorState.EnterPuzzleFalling) return;
        if (Position.Y - CurrentTile.StartY <= 1) return;
        if (!CanReachLadder() && !IntersectsTileAt(Position.X, Position.Y + 1, false)) return;
        BunglerActor bungler = null;
        if (!FindBlockingBungler(ref bungler)) return;
        Rectangle box = bungler.GetCollisionBox();
        if (Rectangle.Intersect(box, GetCollisionBox()).Height <= 3) return;
        landedFromEntry = true;
        int top = box.Top;
        top += 2;
        fallTargetY = top;
        isDroppingIn = true;
        SetTilePosition(Position.X, Position.Y);
        ApplyMove(HomePosition);
        ChangeAnimation(ActorState.IdleStraight, true);
        Audio.Play(5008);
        SnapToSide(MoveDown, top);
    }

    protected override void ReceiveTeleport(int x, int y)
    {
        base.ReceiveTeleport(x, y);
        Body.TotalFrames = 19;
    }

    private bool IsBlockedByBungler()
    {
        BunglerActor other = null;
        return FindBlockingBungler(ref other);
    }

    /// <summary>
    /// Only during puzzle entry states. It skips bunglers caught in a rope trap or falling into a
    /// hole, and those in other columns. It also skips those whose top is above the runner's unless
    /// they share its cell, and returns the first one whose box intersects.
    /// </summary>
    private bool FindBlockingBungler(ref BunglerActor other)
    {
        if (State != ActorState.EnterPuzzleOnGround && State != ActorState.EnterPuzzleFalling) return false;
        foreach (BunglerActor bungler in Actors.OfType<BunglerActor>())
        {
            if (bungler.State == ActorState.StuckInRopeTrap || bungler.State == ActorState.FallInHole) continue;
            if (bungler.Location.X != Position.X) continue;
            Rectangle theirs = bungler.GetCollisionBox();
            Rectangle mine = GetCollisionBox();
            if (mine.Top > theirs.Top && bungler.Location != Position) continue;
            if (!mine.Intersects(theirs)) continue;
            other = bungler;
            return true;
        }
        return false;
    }

    private void OnSnareSet()
    {
        Level.SpawnAt(CurrentTileType, Position.X, Position.Y);
        FinishAction();
    }

    private void DigBelow()
    {
        Level.DrillAt(Position.X, Position.Y + 1);
    }

    private void OnJackhammerEnd()
    {
        SetTilePosition(Position.X, Position.Y);
        // Drilling goes on while it is still possible and frame 2 has been reached; otherwise
        // normal movement resumes.
        bool keepDrilling = CanJackhammer() && HasReachedFrame(2);
        if (keepDrilling)
        {
            Vibrate(1f, 1f, 0f, 0f, 700f);
            Level.DrillAt(Position.X, Position.Y + 1);
            return;
        }
        ApplyMove(HomePosition);
    }

    private void OnExitReached()
    {
        // Also sets hasExited, which keeps Regenerate from reviving the runner.
        IsInPlay = false;
        hasExited = true;
        Level.ExitRunner(Position.X, Position.Y, CurrentTileType);
    }

    private void OnEaten()
    {
        // An active runner leaves a Bungler tile; otherwise it leaves its own runner tile.
        TileTypes tile = IsActive ? TileTypes.Bungler : CurrentTileType;
        Level.SpawnAt(tile, Position.X, Position.Y);
    }

    private void AlignAfterFall()
    {
        // Lifts one extra pixel once the animation has repeated at least once.
        DrawOffset.Y = GetCollisionBox().Y - Body.Center.Y + ((Body.RepeatCount > 0) ? (-1) : 0);
    }

    private void AlignToFrameTop()
    {
        DrawOffset.Y = GetCollisionBox().Y - Body.GetFrameRect(0).Height;
    }

    private void AlignToBox()
    {
        DrawOffset.Y = GetCollisionBox().Y;
    }

    private void ResumeAnimation()
    {
        Body.Running = true;
    }

    private void SwitchLadderSound()
    {
        Audio.Stop(6502);
        Audio.Play(6503);
    }

    /// <summary>
    /// Holds the goo direction for the frame-8 callback.
    /// </summary>
    private sealed class DigState
    {
        public RunnerCharacter Owner;
        public Point DigOffset;

        internal void DropAtPosition()
        {
            Owner.Level.SpawnGoo(Owner.Position.X, Owner.Position.Y, DigOffset);
        }
    }

    /// <summary>
    /// Holds the pick-axe target offset for the frame and end callbacks.
    /// </summary>
    private sealed class PickAxeState
    {
        public RunnerCharacter Owner;
        public Point TargetOffset;

        internal void ShakeScreen()
        {
            Owner.Audio.Play(5120);
            Owner.Vibrate(0.8f, 0.8f, 0f, 0f, 200f);
        }

        internal void ReleaseTile()
        {
            Owner.Level.BreakBlock(Owner.Position.X + TargetOffset.X, Owner.Position.Y);
        }

        internal void ResetAfterPickAxe()
        {
            Owner.ApplyMove(default(Point));
            Owner.FinishAction();
        }
    }

    /// <summary>
    /// Carries isEntering from EnterTrapState to the animation-end callbacks, which place the
    /// runner at the start cell.
    /// </summary>
    private sealed class PuzzleEntryState
    {
        public RunnerCharacter Owner;
        public bool isEntering;

        internal void StartPuzzleEntry()
        {
            Owner.SetTilePosition(Owner.CurrentTile.StartX, Owner.CurrentTile.StartY);
            Owner.ApplyMove(Owner.HomePosition);
            Owner.CanAct = true;
            if (isEntering)
            {
                Owner.isDroppingIn = true;
                Owner.landedFromEntry = true;
            }
            Rectangle box = Owner.GetCollisionBox();
            Owner.fallTargetY = box.Bottom + 3;
            Owner.SnapToSide(Owner.MoveDown, Owner.fallTargetY);
        }

        internal void FinishPuzzleEntry()
        {
            Owner.SetTilePosition(Owner.CurrentTile.StartX, Owner.CurrentTile.StartY + 1);
            Owner.OnWait(2);
        }
    }

    private sealed class BlastCheckState
    {
        public RunnerCharacter Owner;
        public Point BlastOffset;
        public Action onBlastEnd;

        /// <summary>
        /// Once a bungler falls into a hole in the row above the target cell, MarkReady is
        /// scheduled for frame 4. The update callbacks are then removed so this runs once;
        /// onBlastEnd caches the delegate.
        /// </summary>
        internal void CheckBlastNeighbors()
        {
            foreach (BunglerActor bungler in Owner.Actors.OfType<BunglerActor>())
            {
                if (bungler.Location.X != Owner.Position.X + BlastOffset.X) continue;
                if (bungler.Location.Y != Owner.Position.Y - 1) continue;
                if (bungler.State != ActorState.FallInHole) continue;
                Owner.Body.OnFrame(4, onBlastEnd ?? (onBlastEnd = MarkReady));
                Owner.Body.RemoveCallbacksFor(SpriteAnimator.AnimationEvent.Update);
                return;
            }
        }

        internal void MarkReady()
        {
            Owner.Body.Running = true;
        }
    }

    private sealed class SlideState
    {
        public ActorState SlideAction;
        public RunnerCharacter Owner;
        public Point SlideStart;

        /// <summary>
        /// Run subtracts the sprite centre; RunInGoo offsets by the centre against the start
        /// direction.
        /// </summary>
        internal void ApplySlideOffset()
        {
            if (SlideAction == ActorState.Run)
            {
                Owner.DrawOffset.X = Owner.GetCollisionBox().X - Owner.Body.Center.X;
                return;
            }
            Owner.DrawOffset.X = Owner.GetCollisionBox().X + Owner.Body.Center.X * -SlideStart.X;
        }
    }
}
