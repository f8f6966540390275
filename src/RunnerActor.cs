/*
 * Drives a player runner on the puzzle grid: it picks up, carries and uses one item at a time,
 * enters and leaves the puzzle, slides across goo and rides bunglers. Most actions set a state
 * with a fresh sprite and then hang their later steps on sprite callbacks (a frame number or the
 * End event), so work happens as animations play. Small nested classes carry per-use data such as
 * a direction or flag into those callbacks. Update runs the exit check, the base update and the
 * slide step in that order each frame, then tracks whether a bungler is still below. The carried
 * item, bomb slots, slide flags and bungler flags are shared by many overrides and are cleared
 * together in ResetAnimation when a life ends.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using LodeRunner.Tiles;

internal sealed class RunnerActor : Actor
{
    /// <summary>
    /// Item tile currently carried, returned through Tile; None means the runner carries nothing,
    /// and picking up a new item swaps out the old one.
    /// </summary>
    private TileTypes _takingOut;
    /// <summary>
    /// Number of registered bombs, from 0 to 4. OnTileHit adds one only while fewer than four are
    /// set, and OnTileChanged frees the newest one first.
    /// </summary>
    private int _bombsLaid;
    /// <summary>
    /// True while the runner stands on a bungler below it; this blocks falling and entering tiles,
    /// and sliding suspends the per-frame check.
    /// </summary>
    private bool _onBungler;
    /// <summary>
    /// Marks that the next BeginFall must realign the sprite to _bungleJarY; Update clears it as
    /// soon as the runner is in any state other than Fall.
    /// </summary>
    private bool _leftBungler;
    /// <summary>
    /// Pixel row of the bungler's top edge (plus 2 when airborne) that the runner's feet are
    /// aligned to while riding or dropping off it.
    /// </summary>
    private int _bungleJarY;
    /// <summary>
    /// Set once the exit animation finishes so ProcessPuzzleTick will not put the runner back into
    /// play; cleared only by ResetAnimation.
    /// </summary>
    private bool _hasExited;
    private bool _isSliding;
    /// <summary>
    /// Column at which UpdateSlide next evaluates the slide; nothing happens until the running
    /// runner reaches exactly this column.
    /// </summary>
    private int _slideTargetX;
    /// <summary>
    /// True when the first slide step lands on a LadderExit tile, so the slide hands over to a
    /// ladder climb instead of ending flat.
    /// </summary>
    private bool _slideToLadderExit;
    /// <summary>
    /// Cells of up to four registered bombs, filled in order by OnTileHit; Point.Zero marks an
    /// empty slot.
    /// </summary>
    private readonly Point[] _bombLocations = new Point[4];
    /// <summary>
    /// Allows the one-time ladder handover in UpdateSlide; it is cleared when the handover or a goo
    /// continuation happens and restored by EndSlide.
    /// </summary>
    private bool _canHandOver = true;

    public RunnerActor(Microsoft.Xna.Framework.Game game, Level level, Cell cell) : base(game, level, cell) { }

    protected override void SetState(ActorState newState, bool force = false)
    {
        base.SetState(newState, force);
        // Each runner's sprites are numbered from its tile type: runner n in state s loads
        // 4000 + (n - 1) * 100 + s, below the guards' 5000 + s and clear of the theme images. The
        // shared asset is cloned so each actor has its own playback position.
        Sprite = Services.Load<SpriteAnimation>(4000 + ((int)TileType - 1) * 100 + (int)State, new SpriteOptions
        {
            IsShared = true
        }).Clone();
        // Only a forced state change starts playback of the new clone here; unforced changes leave
        // the new sprite as loaded.
        if (force)
            Sprite.Play(false);
    }

    public override void Update()
    {
        // Runners not in play (IsBusy false) get no update at all; ProcessPuzzleTick sets IsBusy,
        // while the exit end and PursueTarget clear it.
        if (!IsBusy)
            return;
        // The exit check runs before the base update so a runner standing on its exit door is
        // switched to ExitPuzzle before any movement is applied this frame.
        CheckExit();
        base.Update();
        // The slide step runs after the base update so it sees the column reached in this frame's
        // movement.
        UpdateSlide();
        // Bungler riding is not tracked while regenerating; any command ends the regeneration.
        if (State == ActorState.RunnerRegen)
        {
            if (Action != ActorAction.None)
                Begin();
            return;
        }
        // _leftBungler only survives while falling; any other state drops it so a later fall does
        // not realign to a stale _bungleJarY.
        if (_leftBungler && State != ActorState.Fall)
            _leftBungler = false;
        // While sliding, the bungler check is skipped; EndSlide clears _onBungler when the slide
        // stops.
        if (!_onBungler || _isSliding)
            return;
        // The bungler has gone from below, so the runner stops riding and the flag makes the
        // coming BeginFall start from the bungler's old top row.
        if (_onBungler && !TryFindBunglerBelow())
        {
            _onBungler = false;
            _leftBungler = true;
        }
    }

    protected override void UpdateMovement2()
    {
        base.UpdateMovement2();
        if (_isSliding)
        {
            ActorAction action = Action;
            // Runs after the base movement update. While sliding, Up and every action from BlastLeft
            // through BlastRight are cancelled each frame so input cannot interrupt the slide.
            if (action == ActorAction.Up || (action >= ActorAction.BlastLeft && action <= ActorAction.BlastRight))
                Action = ActorAction.None;
        }
    }

    /// <summary>
    /// Reports the carried item rather than the base tile, so callers such as CanUseItem test the
    /// item in hand.
    /// </summary>
    public override TileTypes Tile => _takingOut;

    /// <summary>
    /// Decides which tool tiles this runner may pick up. The shared item list, key-compatible tiles
    /// and values 141 to 144 are open to every runner; after that each runner identity accepts its
    /// own four-value block plus its own slime bucket, and any other runner type accepts nothing
    /// more.
    /// </summary>
    protected override bool CanEnter(TileTypes tileType)
    {
        switch (tileType)
        {
            case TileTypes.Bomb:
            case TileTypes.BombJane:
            case TileTypes.BombWes:
            case TileTypes.BombJake:
            case TileTypes.BombDigmo:
            case TileTypes.BombBig:
            case TileTypes.BombBigJane:
            case TileTypes.BombBigWes:
            case TileTypes.BombBigJake:
            case TileTypes.BombBigDigmo:
            case TileTypes.BombRegen:
            case TileTypes.BombRegenJane:
            case TileTypes.BombRegenWes:
            case TileTypes.BombRegenJake:
            case TileTypes.BombRegenDigmo:
            case TileTypes.BombRegen3D:
            case TileTypes.BombRegen3DJane:
            case TileTypes.BombRegen3DWes:
            case TileTypes.BombRegen3DJake:
            case TileTypes.BombRegen3DDigmo:
            case TileTypes.PickAxe:
            case TileTypes.PickAxeJane:
            case TileTypes.PickAxeWes:
            case TileTypes.PickAxeJake:
            case TileTypes.PickAxeDigmo:
            case TileTypes.Jackhammer:
            case TileTypes.JackhammerJane:
            case TileTypes.JackhammerWes:
            case TileTypes.JackhammerJake:
            case TileTypes.JackhammerDigmo:
            case TileTypes.Snare:
            case TileTypes.SnareJane:
            case TileTypes.SnareWes:
            case TileTypes.SnareJake:
            case TileTypes.SnareDigmo:
            case TileTypes.Transporter:
            case TileTypes.TransporterJane:
            case TileTypes.TransporterWes:
            case TileTypes.TransporterJake:
            case TileTypes.TransporterDigmo:
            case TileTypes.BefuddlementGas:
            case TileTypes.BefuddlementGasJane:
            case TileTypes.BefuddlementGasWes:
            case TileTypes.BefuddlementGasJake:
            case TileTypes.BefuddlementGasDigmo:
            case TileTypes.SlimeBucket:
                return true;
        }
        if (TileRules.IsKeyCompatible(tileType))
            return true;
        if ((int)tileType >= 141 && (int)tileType <= 144)
            return true;
        // For JakePeril, value 1412 passes (at least 1410 and at most 1413) and 1414 fails; a
        // value below 1410 passes only if it equals SlimeBucketJake. The other three runners
        // follow the same pattern with their own bounds.
        switch (TileType)
        {
            case TileTypes.JakePeril:
                if ((int)tileType >= 1410)
                    return (int)tileType <= 1413;
                return tileType == TileTypes.SlimeBucketJake;
            case TileTypes.WesReckless:
                if ((int)tileType >= 1414)
                    return (int)tileType <= 1417;
                return tileType == TileTypes.SlimeBucketWes;
            case TileTypes.JanePeril:
                if ((int)tileType >= 1419)
                    return (int)tileType <= 1422;
                return tileType == TileTypes.SlimeBucketJane;
            case TileTypes.Digmo:
                if ((int)tileType >= 1424)
                    return (int)tileType <= 1427;
                return tileType == TileTypes.SlimeBucketDigmo;
            default:
                return false;
        }
    }

    protected override bool IsBlasted()
    {
        ActorState state = State;
        // This range test relies on enum order: every state declared from UsePickAxe through
        // UseJackhammer counts as blasted, plus UseGoo.
        if ((state >= ActorState.UsePickAxe && state <= ActorState.UseJackhammer) || state == ActorState.UseGoo)
            return true;
        return base.IsBlasted();
    }

    /// <summary>
    /// Empties the carried slot and tells the board this runner now holds nothing; it does not
    /// touch any grid tile.
    /// </summary>
    private void ClearCarriedItem()
    {
        _takingOut = TileTypes.None;
        Board.ForwardTileChange(TileType, TileTypes.None);
    }

    protected override void OnReset()
    {
        // No pickups happen while the runner is in transit.
        if (IsInTransit())
            return;
        TileTypes tileType = Map.GetTileType(Position.X, Position.Y);
        // Standing on a non-tool tile goes through OnHit, which may drop the carried item onto
        // this cell.
        if (!TileRules.IsToolTile(tileType))
        {
            OnHit();
            return;
        }
        // A tool this runner may not take is left in place and the carried item is kept.
        if (!CanEnter(tileType))
            return;
        TileTypes item = tileType;
        // Anything already carried is swapped onto this tile as the new item is picked up.
        Board.ReplaceTile(TileType, Position.X, Position.Y);
        _takingOut = item;
        Board.ForwardTileChange(TileType, _takingOut);
    }

    /// <summary>
    /// Drops the carried item onto the runner's cell. If the cell cannot be entered, the drop is
    /// cancelled only when that cell is Liquid or has a border; otherwise the tile is queued and
    /// the slot emptied.
    /// </summary>
    protected override void OnHit()
    {
        if (_takingOut > TileTypes.None)
        {
            if (!Map.CanEnter(Position.X, Position.Y, false))
            {
                if (Map.GetTileTypeAt(Position.X, Position.Y) == TileTypes.Liquid)
                    return;
                if (Map.HasBorderAt(Position.X, Position.Y))
                    return;
            }
            Board.QueueTile(TileType, Position.X, Position.Y);
            ClearCarriedItem();
        }
    }

    private bool CanUseItem()
    {
        // Keys skip every state and HHBar check and are usable at any time.
        if (TileRules.IsKeyCompatible(Tile))
            return true;
        // On the ground on an HHBar tile no item except a key can be used.
        if (!IsAirborne && Map.GetTileTypeAt(Position.X, Position.Y) == TileTypes.HHBar)
            return false;
        ActorState state = State;
        // Ground and ladder movement and idling allow use; hanging, blasting, jumping off, falling
        // and falling entry forbid it. Goo running is allowed, the hidey hole and rope trap only
        // once their animation reaches its end, and every other state returns false.
        switch (state)
        {
            case ActorState.Run:
            case ActorState.ClimbLadder:
            case ActorState.ClimbDownLadder:
            case ActorState.CrossLadders:
            case ActorState.Idle:
            case ActorState.IdleStraight:
                return true;
            case ActorState.HHBar:
            case ActorState.Blast:
            case ActorState.JumpOff:
            case ActorState.Fall:
            case ActorState.EnterPuzzleFalling:
                return false;
        }
        if (state == ActorState.RunInGoo)
            return true;
        if ((state == ActorState.UseHideyHole || state == ActorState.StuckInRopeTrap) && Sprite.IsAtEnd())
            return true;
        return false;
    }

    /// <summary>
    /// Uses the carried item when the runner lands. The type tests run in a fixed order and the
    /// first match wins; an item that matches none of them stays carried and nothing happens. Each
    /// use routine runs its own position checks and may quietly refuse.
    /// </summary>
    protected override void OnLand()
    {
        if (_takingOut == TileTypes.None || !CanUseItem())
            return;
        if (TileRules.IsBigBomb(_takingOut))
        {
            // A big bomb is only set down when not falling; OnTileChanged then empties the slot
            // and spawns the bomb.
            if (!IsFalling)
                OnTileChanged(TileTypes.BombBig);
            return;
        }
        if (TileRules.IsKeyCompatible(_takingOut))
        {
            // While falling, the door is looked up on the SpawnTile row instead of the current
            // row. The key is not cleared from the slot here.
            Point target = new Point(Position.X, State == ActorState.Fall ? SpawnTile.Y : Position.Y);
            if (TileRules.CanOpenExitDoor(_takingOut, Map.GetTileTypeAt(target.X, target.Y)))
                Board.PlaceItem(target.X, target.Y);
            return;
        }
        if (TileRules.IsBefuddlementGas(_takingOut))
        {
            UseBefuddlementGas();
            return;
        }
        if (TileRules.IsSnare(_takingOut))
        {
            UseRopeTrap();
            return;
        }
        if (TileRules.IsSlimeBucket(_takingOut))
        {
            UseGoo();
            return;
        }
        if (TileRules.IsJackhammer(_takingOut))
        {
            // An ongoing jackhammer cycle is not restarted; OnJackhammerEnd decides whether
            // another cycle runs.
            if (State != ActorState.UseJackhammer)
                UseJackhammer();
            return;
        }
        if (TileRules.IsPickAxe(_takingOut))
            UsePickAxe();
    }

    protected override void StartRopeTrap()
    {
        base.StartRopeTrap();
        // The stuck animation loops over frames 9 to 23 until OnRopeTrapTick widens the range.
        Sprite.SetRange(9, 23);
    }

    /// <summary>
    /// At frame 22 of the stuck loop a random draw picks the next range.
    /// </summary>
    protected override void OnRopeTrapTick()
    {
        if (State != ActorState.StuckInRopeTrap || Sprite.CurrentFrameIndex != 22)
            return;
        // Next(1, 5) yields 1 to 4 evenly: one pass in four opens the range to FrameTotal, one in
        // four to frame 24, and half keep looping over 9 to 23.
        switch (PhotonClientComponent.RandomSource.Next(1, 5))
        {
            case 1:
                Sprite.SetRange(9, Sprite.FrameTotal);
                break;
            case 2:
                Sprite.SetRange(9, 24);
                break;
            case 3:
            case 4:
                Sprite.SetRange(9, 23);
                break;
        }
    }

    /// <summary>
    /// Uses the slime bucket toward GetUseDirection. The item and its board tile are removed at the
    /// start of the animation, the neighbouring fall check fires at frame 8 with the captured
    /// direction, and FinishItemUse runs at the end.
    /// </summary>
    private void UseGoo()
    {
        DigRequest request = new DigRequest();
        request.Owner = this;
        request.Position = GetUseDirection();
        // LeftDirection is GetUseDirection's no-usable-direction result, so the use is abandoned
        // and the bucket stays carried.
        if (request.Position == LeftDirection)
            return;
        if (IsFalling)
            SetPosition(Position.X + -request.Position.X, Position.Y);
        SetState(ActorState.UseGoo, true);
        Sprite.Effects = GridHelpers.DirectionToEffects(request.Position);
        Sprite.SubscribeFrame(8, request.ApplyPendingDig);
        Sprite.Subscribe(SpriteAnimation.AnimationEvent.End, FinishItemUse);
        ClearCarriedItem();
        Board.RemoveTile(TileType);
    }

    /// <summary>
    /// Places a rope trap on the runner's own cell. It is refused when airborne, falling, on a
    /// ladder, on a hideout, phaze or door tile, on a blasted or phazed cell, inside a blocked
    /// cell, or where the runner would fall; otherwise the snare is laid on the last frame.
    /// </summary>
    private void UseRopeTrap()
    {
        TileTypes tileType = Map.GetTileTypeAt(Position.X, Position.Y);
        if (IsAirborne || IsFalling)
            return;
        if (State == ActorState.ClimbLadder || State == ActorState.ClimbDownLadder)
            return;
        if (tileType == TileTypes.Hideout || tileType == TileTypes.Phaze || tileType == TileTypes.PhazeExit
            || tileType == TileTypes.BunglerEntryDoor || TileRules.IsExitDoor(tileType))
            return;
        if (Map.ContainsCell(TileFlag.BlastedOrPhazed, Position.X, Position.Y))
            return;
        if (IsBlockedAt(Position.X, Position.Y))
            return;
        // On the bottom row (Position.Y equals Rows) the fall test is skipped, so a trap can
        // always be laid there.
        if (Position.Y != GridHelpers.Rows && !Map.IsBlockedAt(Position.X, Position.Y + 1) && CanFallDown())
            return;
        SetState(ActorState.UseRopeTrap, true);
        SetPosition(Position.X, Position.Y);
        Sprite.SubscribeFrame(Sprite.FrameTotal - 1, OnRopeTrapPlaced);
        ClearCarriedItem();
        Board.RemoveTile(TileType);
        Audio.PlaySound(5123);
    }

    /// <summary>
    /// Releases befuddlement gas toward GetUseDirection; the effect sprite is spawned right away
    /// and FinishItemUse runs when the runner's animation ends.
    /// </summary>
    private void UseBefuddlementGas()
    {
        Point direction = GetUseDirection();
        if (direction == LeftDirection)
            return;
        // While airborne, gas is not used toward a neighbouring HHBar.
        if (IsAirborne && Map.GetTileTypeAt(Position.X + direction.X, Position.Y) == TileTypes.HHBar)
            return;
        SetPosition(Position.X, Position.Y);
        SetState(ActorState.UseBefuddlementGas, true);
        Sprite.Effects = GridHelpers.DirectionToEffects(direction);
        Sprite.Subscribe(SpriteAnimation.AnimationEvent.End, FinishItemUse);
        Board.SpawnEffectSprite(TileType, Position.X, Position.Y, direction);
    }

    protected override void StartBefuddled()
    {
        ActorState state = State;
        // A runner whose climbing animation is still running ignores befuddlement.
        if ((state == ActorState.ClimbLadder || state == ActorState.ClimbDownLadder) && Sprite.IsRunning)
            return;
        base.StartBefuddled();
    }

    /// <summary>
    /// The jackhammer works only on a drawn Solid cell directly below, or on a PhazeExit below when
    /// the runner cannot move toward Exit.
    /// </summary>
    private bool CanUseJackhammer()
    {
        if (Map.ContainsCell(TileFlag.DontDraw, Position.X, Position.Y + 1))
            return false;
        TileTypes below = Map.GetTileTypeAt(Position.X, Position.Y + 1);
        if (below == TileTypes.Solid)
            return true;
        if (below == TileTypes.PhazeExit)
            return !CanMoveTo(Exit);
        return false;
    }

    /// <summary>
    /// Hammers into the cell below in a looping animation. The trap is placed once now, again from
    /// the frame callback, and on each further cycle by OnJackhammerEnd, which also decides when to
    /// stop.
    /// </summary>
    private void UseJackhammer()
    {
        if (!CanUseJackhammer())
            return;
        SetPosition(Position.X, Position.Y);
        ActorState previous = State;
        SpriteEffects effects = Sprite.Effects;
        SetState(ActorState.UseJackhammer, true);
        // Coming from IdleStraight the old facing is kept, because the new sprite clone arrives
        // with its own effects.
        if (previous == ActorState.IdleStraight)
            Sprite.Effects = effects;
        Sprite.IsLooping = true;
        Sprite.StartFrame = 4;
        Board.PlaceTrap(Position.X, Position.Y + 1);
        Sprite.SetRange(4, Sprite.FrameTotal - 1);
        Sprite.SubscribeFrame(3, OnJackhammerHit);
        Sprite.Subscribe(SpriteAnimation.AnimationEvent.End, OnJackhammerEnd);
        ApplyInput(1f, 1f, 0f, 0f, 700f);
    }

    /// <summary>
    /// Swings the pick axe at the cell diagonally above in the use direction. That cell must be
    /// Solid or Rubble and not a trapdoor, liquid or goo. The runner is moved up a row first, so
    /// the drop at frame 22 lands on the target: at (5,6) facing X = 1, (6,5) is checked, the
    /// runner moves to (5,5), and DropItem receives (6,5).
    /// </summary>
    private void UsePickAxe()
    {
        PickAxeSequence sequence = new PickAxeSequence();
        sequence.Owner = this;
        sequence.Position = GetUseDirection();
        if (sequence.Position == LeftDirection)
            return;
        // Runners on row 1 or above have no row above to dig.
        if (Position.Y == 1 || Position.Y - 1 <= 0)
            return;
        int targetX = Position.X + sequence.Position.X;
        TileTypes target = Map.GetTileTypeAt(targetX, Position.Y - 1);
        if (!Map.ContainsCell(TileFlag.Solid, targetX, Position.Y - 1) && !Map.ContainsCell(TileFlag.Rubble, targetX, Position.Y - 1))
            return;
        if (target == TileTypes.Trapdoor || target == TileTypes.Liquid || target == TileTypes.Goo)
            return;
        SetPosition(Position.X, Position.Y - 1);
        SetState(ActorState.UsePickAxe, true);
        Sprite.Effects = GridHelpers.DirectionToEffects(sequence.Position);
        Sprite.SubscribeFrame(14, sequence.PlayPickAxeEffect);
        Sprite.SubscribeFrame(22, sequence.MoveWithPickAxe);
        Sprite.Subscribe(SpriteAnimation.AnimationEvent.End, sequence.FinishPickAxe);
    }

    /// <summary>
    /// Ends every item animation: the runner snaps to its cell, then climbs if its cell is blocked
    /// and otherwise resumes horizontal movement with a zero direction.
    /// </summary>
    private void FinishItemUse()
    {
        SetPosition(Position.X, Position.Y);
        if (IsBlockedAt(Position.X, Position.Y))
            ProcessClimbStep(Home);
        else
            AdvanceHorizontal(default(Point));
    }

    /// <summary>
    /// Handles setting down a bomb. For an ordinary bomb the newest registered slot is freed (with
    /// _bombsLaid 2, slot 1 is zeroed and the count becomes 1) and the item is emptied only when
    /// not falling; a big bomb always empties the slot. Every tile that passes CanUseItem is
    /// spawned on the runner's cell.
    /// </summary>
    protected override void OnTileChanged(TileTypes tileType)
    {
        if (!CanUseItem())
            return;
        if (tileType == TileTypes.Bomb)
        {
            if (_bombsLaid != 0)
            {
                _bombLocations[_bombsLaid - 1] = Point.Zero;
                _bombsLaid--;
                Board.RefreshTile(Cell.TileType, _bombsLaid);
            }
            if (!IsFalling)
            {
                ClearCarriedItem();
                Board.RemoveTile(TileType);
            }
        }
        else if (tileType == TileTypes.BombBig)
        {
            ClearCarriedItem();
            Board.RemoveTile(TileType);
        }
        Board.SpawnTile(tileType, Position.X, Position.Y);
    }

    protected override void OnPlace(int x, int y)
    {
        // A dead runner returns here only while regenerating; a living one returns unless
        // airborne. Gold is therefore collected by dead runners outside regeneration and by
        // airborne living ones.
        if (IsDead ? State == ActorState.RunnerRegen : !IsAirborne)
            return;
        bool skip = false;
        // A fall that ends on the cell where it started (Origin, set in BeginFall) does not
        // collect.
        if (State == ActorState.Fall && Origin == new Point(x, y))
            skip = true;
        // Stepping off a ladder onto a cell above a trapdoor does not collect, nor does an
        // unfinished hidey hole animation.
        if ((PreviousState == ActorState.ClimbLadder || PreviousState == ActorState.ClimbDownLadder)
            && Map.GetTileTypeAt(x, y + 1) == TileTypes.Trapdoor)
            skip = true;
        if (State == ActorState.UseHideyHole && !Sprite.IsAtEnd())
            skip = true;
        if (!skip)
            Board.CollectGold(TileType, x, y);
    }

    /// <summary>
    /// Registers a bomb cell in the next free slot. _bombsLaid + 1 &lt; 5 holds only for counts 0
    /// to 3, so a fifth bomb is not recorded.
    /// </summary>
    protected override void OnTileHit(TileTypes tileType, int x, int y)
    {
        if (_bombsLaid + 1 < 5)
        {
            _bombsLaid++;
            _bombLocations[_bombsLaid - 1] = new Point(x, y);
            Board.RefreshTile(TileType, _bombsLaid);
            // The check uses the constant BombRegen3D, not the hit tile, so it gives the same
            // answer on every call.
            if (TileRules.IsBunglerRange(TileTypes.BombRegen3D))
                Board.ChangeTile(x, y);
        }
    }

    /// <summary>
    /// Scans all four bomb slots. Empty slots hold Point.Zero, so a query for Point.Zero returns
    /// true while any slot is free.
    /// </summary>
    public bool IsPendingPoint(Point point)
    {
        Point[] locations = _bombLocations;
        for (int i = 0; i < locations.Length; i++)
        {
            if (locations[i] == point)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Picks the direction an item is used in. On the ground while climbing, idling straight or
    /// stuck in a snare, DownDirection then Down2 are tried first; otherwise the sprite's facing is
    /// used. LeftDirection is returned when nothing can be moved into, and every caller treats it
    /// as "do not use".
    /// </summary>
    private Point GetUseDirection()
    {
        if (!IsAirborne && (State == ActorState.ClimbLadder || State == ActorState.ClimbDownLadder
            || State == ActorState.IdleStraight || State == ActorState.StuckInRopeTrap))
        {
            if (CanMoveTo(DownDirection))
                return DownDirection;
            if (CanMoveTo(Down2))
                return Down2;
        }
        Point direction = GridHelpers.EffectsToDirection(Sprite.Effects);
        if (CanMoveTo(direction))
            return direction;
        return LeftDirection;
    }

    /// <summary>
    /// Clears all per-life state: bomb slots, bungler flags, slide flags, the carried item and the
    /// exit flag.
    /// </summary>
    protected override void ResetAnimation()
    {
        base.ResetAnimation();
        _bombsLaid = 0;
        for (int i = 0; i < 4; i++)
            _bombLocations[i] = Point.Zero;
        _onBungler = false;
        _canHandOver = true;
        _slideToLadderExit = false;
        _isSliding = false;
        _takingOut = TileTypes.None;
        _leftBungler = false;
        _hasExited = false;
    }

    /// <summary>
    /// Starts the puzzle entry animation. The runner enters on the ground when the base rules say
    /// it cannot fall, or when it is dead with a bungler below, in which case the sequence later
    /// places it on that bungler; otherwise it enters falling. It is then marked in play on the
    /// board.
    /// </summary>
    protected override void ResetPosition2()
    {
        ExitSequence sequence = new ExitSequence();
        sequence.Owner = this;
        base.ResetPosition2();
        TileTypes tileType = Map.GetTileTypeAt(Position.X, Position.Y);
        // The base CanFallDown is used, so bungler riding and this class's special fall cases do
        // not count here.
        bool grounded = !base.CanFallDown();
        sequence.HasRun = false;
        if (IsDead && HasBunglerAt(Position.X, Position.Y + 1))
        {
            grounded = true;
            sequence.HasRun = true;
        }
        if (grounded)
        {
            SetState(ActorState.EnterPuzzleOnGround, true);
            if (tileType == TileTypes.Liquid || TileRules.IsLadder(tileType))
                DrawOffset.Y += 4f;
            Sprite.StartFrame = 1;
            if (sequence.HasRun)
            {
                CanMove2 = true;
                IsDead3 = true;
            }
            Sprite.Subscribe(SpriteAnimation.AnimationEvent.End, sequence.ShowExitEffect);
        }
        else
        {
            SetState(ActorState.EnterPuzzleFalling, true);
            Sprite.StartFrame = 1;
            Sprite.Subscribe(SpriteAnimation.AnimationEvent.End, sequence.ContinueExit);
        }
        Audio.PlaySound(5026, true, 1f);
        Board.SetRunnerInPlay(TileType, true);
    }

    /// <summary>
    /// Brings a runner that is out of play and has not exited back at its home Cell in the looping
    /// regen state; Update then waits for any action to call Begin.
    /// </summary>
    public void ProcessPuzzleTick()
    {
        if (IsBusy || _hasExited)
            return;
        IsBusy = true;
        SetPosition((int)Cell.X, (int)Cell.Y);
        SetState(ActorState.RunnerRegen, true);
        Sprite.StartFrame = 1;
        Sprite.IsLooping = true;
    }

    /// <summary>
    /// Starts the exit when the runner stands on a cell flagged ExitPortal, is not in transit and
    /// is not already exiting. Each coloured door admits only its matching runner, and any other
    /// tile with the flag admits every runner.
    /// </summary>
    private void CheckExit()
    {
        if (State == ActorState.ExitPuzzle)
            return;
        if (!Map.ContainsCell(TileFlag.ExitPortal, Position.X, Position.Y))
            return;
        if (IsInTransit())
            return;
        TileTypes tileType = Map.GetTileTypeAt(Position.X, Position.Y);
        switch (tileType)
        {
            case TileTypes.ExitDoorJake:
                if (TileType != TileTypes.JakePeril)
                    return;
                break;
            case TileTypes.ExitDoorWes:
                if (TileType != TileTypes.WesReckless)
                    return;
                break;
            case TileTypes.ExitDoorJane:
                if (TileType != TileTypes.JanePeril)
                    return;
                break;
            case TileTypes.ExitDoorDigmo:
                if (TileType != TileTypes.Digmo)
                    return;
                break;
        }
        SetPosition(Position.X, Position.Y);
        SetState(ActorState.ExitPuzzle, true);
        Audio.PlaySound(5027);
        // Playback starts at frame 2; OnExitAnimationEnd takes the runner out of play when it
        // ends.
        Sprite.StartFrame = 2;
        // The transporter exit is hooked only when the exit stands on a linked transporter.
        if (CanStandAt(Position.X, Position.Y))
            Sprite.SubscribeFrame(4, MoveStep);
        Sprite.Subscribe(SpriteAnimation.AnimationEvent.End, OnExitAnimationEnd);
    }

    /// <summary>
    /// Switches the runner to being eaten by a bungler, keeping its horizontal centre on screen
    /// across the sprite change. When the animation ends PursueTarget ends this life.
    /// </summary>
    public override void SetHanging(bool silent)
    {
        if (!IsPlayingBungler())
            return;
        ActorState state = State;
        // Climbing, falling, item use, teleporting and straight idle are snapped to the cell first
        // so the eaten animation starts from the grid.
        if (state == ActorState.ClimbLadder || state == ActorState.ClimbDownLadder || state == ActorState.Fall
            || state == ActorState.UsePickAxe || state == ActorState.UseRopeTrap
            || state == ActorState.TeleportReceive || state == ActorState.TeleportTransmit
            || state == ActorState.IdleStraight)
            SetPosition(Position.X, Position.Y);
        Rectangle previous = GetBounds();
        int previousCenter = previous.X + previous.Width / 2;
        SpriteEffects effects = Sprite.Effects;
        SetState(ActorState.EatenByBungler, true);
        Audio.PlaySound(!silent ? 5007 : -1);
        Rectangle bounds = GetBounds();
        DrawOffset.X = bounds.X;
        int center = bounds.X + bounds.Width / 2;
        // With old bounds X 100 and width 20 (centre 110) and new bounds X 96 and width 32 (centre
        // 112), DrawOffset.X becomes 96 − (110 − 112) = 98.
        DrawOffset.X -= previousCenter - center;
        // On goo, a silent capture aligns to the side of the bungler that is eating the runner in
        // the same cell, matched by facing; only the first such bungler is used.
        if (silent && Map.GetTileTypeAt(Position.X, Position.Y + 1) == TileTypes.Goo)
        {
            foreach (BunglerController bungler in Actors.OfType<BunglerController>())
            {
                if (bungler.State != ActorState.EatRunner || bungler.Position2 != Position2)
                    continue;
                if (effects == SpriteEffects.None && bungler.Origin3 == DownDirection)
                    AlignDrawOffset(DownDirection, bounds.Right);
                else if (effects == SpriteEffects.FlipHorizontally && bungler.Origin3 == Down2)
                    AlignDrawOffset(Down2, bounds.Left);
                break;
            }
        }
        // A runner caught mid rope trap frees its snare at frame 23; otherwise IsDead3 is set now.
        if (PreviousState == ActorState.UseRopeTrap)
            Sprite.SubscribeFrame(23, ReleaseFromRopeTrap);
        else
            IsDead3 = true;
        Sprite.Subscribe(SpriteAnimation.AnimationEvent.End, PursueTarget);
    }

    /// <summary>
    /// Ends the runner's life: a runner blasted out of a rope trap leaves an ownerless snare, then
    /// it is taken out of play and all per-life state is reset.
    /// </summary>
    protected override void PursueTarget()
    {
        if (State == ActorState.BlastedByBomb && PreviousState == ActorState.UseRopeTrap)
            Board.PlaceSnare(TileTypes.None, Position.X, Position.Y);
        IsBusy = false;
        Board.SetRunnerInPlay(TileType, false);
        ResetAnimation();
    }

    /// <summary>
    /// True when a runner in play may use a transporter; entry, regen, swimming, being eaten or
    /// blasted block it, and the hidey hole allows it only until its animation ends.
    /// </summary>
    internal bool CanUseTransporter()
    {
        if (!IsBusy)
            return false;
        switch (State)
        {
            case ActorState.EnterPuzzleOnGround:
            case ActorState.RunnerRegen:
            case ActorState.EnterPuzzleFalling:
            case ActorState.Swim:
            case ActorState.EatenByBungler:
            case ActorState.BlastedByBomb:
                return false;
            case ActorState.UseHideyHole:
                return !Sprite.IsAtEnd();
            default:
                return true;
        }
    }

    /// <summary>
    /// Same shape as CanUseTransporter but also blocks jackhammering, teleporting and exiting.
    /// </summary>
    internal bool IsInEnterState()
    {
        if (!IsBusy)
            return false;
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
                return !Sprite.IsAtEnd();
            default:
                return true;
        }
    }

    /// <summary>
    /// Being eaten, exiting or regenerating never counts as playing with a bungler, so SetHanging
    /// does nothing in those states.
    /// </summary>
    protected override bool IsPlayingBungler()
    {
        ActorState state = State;
        if (state == ActorState.EatenByBungler || state == ActorState.ExitPuzzle || state == ActorState.RunnerRegen)
            return false;
        return base.IsPlayingBungler();
    }

    /// <summary>
    /// A climbing runner cannot move into a cell holding a bungler stuck in a hole.
    /// </summary>
    protected override bool CanMoveTo(Point direction)
    {
        Point target = Position + direction;
        BunglerController bungler = null;
        if (HasBunglerAt(target.X, target.Y, ref bungler) && bungler.State == ActorState.StuckInHole
            && (State == ActorState.ClimbLadder || State == ActorState.ClimbDownLadder))
            return false;
        return base.CanMoveTo(direction);
    }

    protected override bool IsInteractable()
    {
        switch (State)
        {
            case ActorState.EnterPuzzleFalling:
            case ActorState.UsePickAxe:
            case ActorState.UseBefuddlementGas:
            case ActorState.UseRopeTrap:
            case ActorState.UseJackhammer:
            case ActorState.UseGoo:
            case ActorState.EatenByBungler:
            case ActorState.Befuddled:
            case ActorState.EnterPuzzleOnGround:
            case ActorState.ExitPuzzle:
            case ActorState.RunnerRegen:
                return false;
            default:
                return base.IsInteractable();
        }
    }

    /// <summary>
    /// The checks run in order: a snared runner can leave only when the cell below is blasted, a
    /// ladder-exit slide or a dead runner skips the bungler block, and a runner riding a bungler
    /// cannot enter tiles.
    /// </summary>
    protected override bool CanEnterTile(Point direction)
    {
        if (State == ActorState.StuckInRopeTrap)
        {
            if (!IsBlastedAt(Position.X, Position.Y + 1))
                return false;
            return base.CanEnterTile(direction);
        }
        if (_slideToLadderExit || IsDead)
            return base.CanEnterTile(direction);
        if (_onBungler)
            return false;
        return base.CanEnterTile(direction);
    }

    /// <summary>
    /// Order matters: riding a bungler forbids falling first, then an airborne drop off a ladder
    /// bottom may fall through a Solid tile, a Solid-flagged cell stops the fall, and a hanging
    /// runner over rubble falls before the base rules are asked.
    /// </summary>
    protected override bool CanFallDown()
    {
        if (_onBungler)
            return false;
        if (IsAirborne && PreviousState == ActorState.ClimbDownLadder && State == ActorState.Fall
            && Map.GetTileTypeAt(Position.X, Position.Y) == TileTypes.Solid)
            return true;
        if (Map.ContainsCell(TileFlag.Solid, Position.X, Position.Y))
            return false;
        if (IsAirborne && (State == ActorState.HHBar || PreviousState == ActorState.HHBar)
            && Map.ContainsCell(TileFlag.Rubble, Position.X, Position.Y + 1)
            && Map.GetTileTypeAt(Position.X, Position.Y) == TileTypes.HHBar)
            return true;
        return base.CanFallDown();
    }

    /// <summary>
    /// Starts a looping fall from startFrame. Origin records the start cell for OnPlace, and a
    /// runner leaving a bungler is first aligned to the saved bungler top.
    /// </summary>
    protected override void BeginFall(int startFrame = 0)
    {
        DrawOffset.Y -= 1f + Sprite.OriginPosition.Y;
        SetState(ActorState.Fall, true);
        Audio.PlaySound(5006);
        if (_leftBungler)
        {
            _leftBungler = false;
            AlignDrawOffset(Exit, _bungleJarY);
        }
        Origin = Position;
        TileTypes below = Map.GetTileTypeAt(Position.X, Position.Y + 1);
        // Over Blastable, Solid or tile values 8161 to 8361 the sprite is drawn 2 pixels lower.
        if (below == TileTypes.Blastable || below == TileTypes.Solid || ((int)below >= 8161 && (int)below <= 8361))
            DrawOffset.Y += 2f;
        Sprite.StartFrame = startFrame;
        Sprite.IsLooping = true;
        Sprite.SetRange(0, Sprite.FrameTotal - 1);
        // AdjustFallOffset runs at the end of every loop, so after the first cycle the fall sprite
        // sits one pixel higher.
        Sprite.Subscribe(SpriteAnimation.AnimationEvent.End, AdjustFallOffset);
    }

    /// <summary>
    /// Home starts climbing up and Exit climbing down; any other direction does nothing. The bottom
    /// pixel is read before the state change so AlignDrawOffset keeps the runner's feet on the same
    /// row after the sprite swap.
    /// </summary>
    protected override void ProcessClimbStep(Point direction)
    {
        if (direction == Home)
        {
            Rectangle bounds = GetBounds();
            int bottom = bounds.Bottom - 1;
            DrawOffset.X = GridHelpers.GridCellToPosition(Position.X, SpawnTile.Y).X;
            SetState(ActorState.ClimbLadder, false);
            Sprite.IsLooping = true;
            Sprite.Subscribe(SpriteAnimation.AnimationEvent.End, AlignToLadderBottom);
            AlignDrawOffset(Exit, bottom);
        }
        else if (direction == Exit)
        {
            Rectangle bounds = GetBounds();
            int bottom = bounds.Bottom - 1;
            SetPosition(Position.X, Position.Y);
            SetState(ActorState.ClimbDownLadder, false);
            Sprite.IsLooping = true;
            Sprite.SetRange(0, Sprite.FrameTotal - 1);
            Sprite.Subscribe(SpriteAnimation.AnimationEvent.End, AlignToLadderTop);
            AlignDrawOffset(Exit, bottom);
        }
    }

    protected override void UpdateState()
    {
        // Ladder crossing keeps its state until it finishes by itself.
        if (State == ActorState.CrossLadders)
            return;
        base.UpdateState();
    }

    /// <summary>
    /// Adds airborne rules on top of the base fall. Over Solid, the runner lands once it touches
    /// the tile below and 8 ticks have elapsed, and keeps its sprite running while not yet
    /// touching; in a Liquid cell that cannot move toward Exit it restarts the fall if liquid
    /// continues below, or just resumes.
    /// </summary>
    protected override void ProcessFall()
    {
        if (State == ActorState.CrossLadders || State == ActorState.UseHideyHole)
            return;
        if (!IsAirborne)
        {
            base.ProcessFall();
            return;
        }
        TileTypes below = Map.GetTileTypeAt(Position.X, Position.Y + 1);
        if (below == TileTypes.Solid)
        {
            if (IntersectsTileBounds(Position.X, Position.Y + 1, true) && HasElapsedTicks(8))
            {
                SetPosition(Position.X, Position.Y);
                AdvanceHorizontal(Home);
                return;
            }
            if (!IntersectsTileBounds(Position.X, Position.Y + 1, false))
            {
                Sprite.Resume();
                return;
            }
        }
        if (Map.GetTileTypeAt(Position.X, Position.Y) != TileTypes.Liquid || CanMoveTo(Exit))
        {
            base.ProcessFall();
            return;
        }
        if (below == TileTypes.Liquid)
        {
            SetPosition(Position.X, Position.Y);
            BeginFall(0);
            return;
        }
        Sprite.Resume();
    }

    protected override void UpdateRopeMovement(Point direction)
    {
        if (State == ActorState.HHBar)
            return;
        // An airborne runner over liquid cannot move toward Exit when the cell two rows up is
        // blasted.
        if (direction == Exit && IsAirborne
            && Map.GetTileTypeAt(Position.X, Position.Y + 1) == TileTypes.Liquid
            && IsBlastedAt(Position.X, Position.Y - 2))
            return;
        base.UpdateRopeMovement(direction);
    }

    protected override void MoveBySpriteDirection(Point direction)
    {
        // Only Home nudges the sprite 4 pixels, positive when flipped and negative otherwise; the
        // base version is not called.
        if (direction == Home)
            DrawOffset.X += Sprite.Effects == SpriteEffects.FlipHorizontally ? 4 : -4;
    }

    protected override bool IsIdleOrDead()
    {
        // A runner riding a bungler in the Run state is not idle.
        if (State == ActorState.Run && _onBungler)
            return false;
        return base.IsIdleOrDead();
    }

    /// <summary>
    /// Home finishes a hidey hole once its animation ends, or else starts a fall unless coming off
    /// a ladder. Exit on a Hideout tile while running or idle enters the hidey hole.
    /// </summary>
    protected override void UpdateMovementAnimation(Point direction)
    {
        if (direction == Home)
        {
            if (State == ActorState.UseHideyHole)
            {
                if (Sprite.IsAtEnd())
                {
                    SetPosition(Position.X, Position.Y);
                    AdvanceHorizontal(Home);
                }
                return;
            }
            if (PreviousState != ActorState.ClimbLadder && CanFallDown() && !IsBlockedAt(Position.X, Position.Y + 1))
            {
                _onBungler = false;
                SetPosition(Position.X, Position.Y);
                BeginFall(0);
            }
            return;
        }
        if (direction != Exit)
            return;
        if (Map.GetTileTypeAt(Position.X, Position.Y) != TileTypes.Hideout)
            return;
        if (State != ActorState.Run && State != ActorState.Idle && State != ActorState.IdleStraight)
            return;
        SpriteEffects effects = SpriteEffects.None;
        // The hideout is faced flipped when the sprite's left edge is more than 8 pixels right of
        // the cell's left edge.
        if (GetBounds().X > GridHelpers.GridCellToPosition(Position.X, Position.Y).X + 8f)
            effects = SpriteEffects.FlipHorizontally;
        if (State == ActorState.IdleStraight)
            DrawOffset.Y--;
        SetPosition(Position.X, Position.Y);
        SetState(ActorState.UseHideyHole, true);
        Sprite.Effects = effects;
        Sprite.StartFrame = 2;
    }

    /// <summary>
    /// Advances a slide each time the runner reaches its target column. Goo extends the slide,
    /// phaze and blastable tiles end the life, a ladder exit hands over to a climb, a ladder below
    /// stops the slide, and anything else settles the runner.
    /// </summary>
    private void UpdateSlide()
    {
        if (!_isSliding)
            return;
        if (State != ActorState.Run || _slideTargetX != Position.X)
            return;
        TileTypes tileType = Map.GetTileTypeAt(Position.X, Position.Y);
        if (tileType == TileTypes.Goo && !Map.ContainsCell(TileFlag.Solid, Position.X, Position.Y)
            && !IsBlockedAt(Position.X, Position.Y))
        {
            _canHandOver = false;
            // The next target is scanned two columns at a time away from the facing side, skipping
            // LadderExit columns. Facing left from column 10 tries 9, 7, 5, 3 and 1; if 9 is a
            // LadderExit the target becomes 7, and if no column qualifies it stays 1 (or Columns
            // when facing right).
            _slideTargetX = 0;
            if (Sprite.Effects == SpriteEffects.FlipHorizontally)
            {
                _slideTargetX = 1;
                for (int x = Position.X - 1; x > 0; x -= 2)
                {
                    if (TrySetSlideTarget(x))
                        break;
                }
            }
            else
            {
                _slideTargetX = GridHelpers.Columns;
                // The rightward scan stops below column 29 whatever the grid width.
                for (int x = Position.X + 1; x < 29; x += 2)
                {
                    if (TrySetSlideTarget(x))
                        break;
                }
            }
            return;
        }
        if (tileType == TileTypes.Phaze || tileType == TileTypes.PhazeExit || tileType == TileTypes.Blastable)
        {
            EndSlide();
            PursueTarget();
            return;
        }
        if (_slideToLadderExit && _canHandOver)
        {
            _canHandOver = false;
            SetPosition(Position.X, Position.Y);
            ProcessClimbStep(Home);
            EndSlide();
            return;
        }
        if (TileRules.IsLadder(Map.GetTileTypeAt(Position.X, Position.Y + 1)))
        {
            EndSlide();
            return;
        }
        SetPosition(Position.X, Position.Y);
        AdvanceHorizontal(Home);
        EndSlide();
    }

    /// <summary>
    /// A suspended runner moving DownDirection or Down2 starts a slide; when airborne and blocked,
    /// the direction is mirrored first. Starting a slide on the ground skips the base update, while
    /// an airborne start still runs it.
    /// </summary>
    protected override void UpdateMovementState(Point direction)
    {
        if (IsSuspended() && (direction == DownDirection || direction == Down2))
        {
            if (IsAirborne && !CanMoveTo(direction))
                direction.X = -direction.X;
            if (!_onBungler && CanMoveTo(direction))
            {
                SetPosition(Position.X, Position.Y);
                _slideToLadderExit = Map.GetTileTypeAt(Position.X + direction.X, Position.Y) == TileTypes.LadderExit;
                StartTransition(direction, ActorState.Run, 0);
                _slideTargetX = Position.X + direction.X;
                Sprite.Play(false);
                Sprite.Effects = GridHelpers.DirectionToEffects(direction);
                _isSliding = true;
                if (!IsAirborne)
                    return;
            }
        }
        base.UpdateMovementState(direction);
    }

    /// <summary>
    /// From goo running the runner is re-anchored to its cell and shifted 11 pixels back and 2
    /// forward, a net −9 × direction.X, before running; an idle runner turning around steps 4
    /// pixels back. Other states do nothing.
    /// </summary>
    protected override void RunAlongFloor(Point direction, bool swim)
    {
        if (State == ActorState.RunInGoo)
        {
            DrawOffset.X = GridHelpers.GridCellToPosition(Position.X, Position.Y).X;
            DrawOffset.X += 11 * -direction.X;
            DrawOffset.X += 2 * direction.X;
            StartTransition(direction, ActorState.Run, 0);
            return;
        }
        bool standing = State == ActorState.Idle || State == ActorState.IdleStraight;
        if (!standing)
            return;
        if (direction != GridHelpers.EffectsToDirection(Sprite.Effects))
            DrawOffset.X += 4 * -direction.X;
        StartTransition(direction, ActorState.Run, 1);
    }

    /// <summary>
    /// Enters goo running: from Run the anchor is the previous cell plus 11 pixels in the
    /// direction; from idle it shifts 7 pixels (5 from straight idle), positive for Down2. Idle
    /// skips the shift while swimming.
    /// </summary>
    protected override void ApplyMovement(Point direction, bool swim)
    {
        if (State == ActorState.Run)
        {
            DrawOffset.X = GridHelpers.GridCellToPosition(Position.X + -direction.X, Position.Y).X;
            DrawOffset.X += 11 * direction.X;
            StartTransition(direction, ActorState.RunInGoo, 1);
        }
        else if (State == ActorState.Idle)
        {
            if (!swim)
                DrawOffset.X += direction == Down2 ? 7 : -7;
            StartTransition(direction, ActorState.RunInGoo, 0);
        }
        else if (State == ActorState.IdleStraight)
        {
            DrawOffset.X += direction == Down2 ? 5 : -5;
            StartTransition(direction, ActorState.RunInGoo, 0);
        }
    }

    protected override void OnMove(Point direction)
    {
        // The leading bounds edge is the anchor: the left edge for Down2 and the right edge
        // otherwise.
        DrawOffset.X = direction == Down2 ? GetBounds().X : GetBounds().Right;
        DrawOffset.X += Sprite.OriginPosition.X * direction.X;
        AdjustPosition();
        StartTransition(direction, ActorState.Run, 0);
        AlignDrawOffset(direction, DrawOffset.X);
    }

    protected override void OnArrive(Point direction)
    {
        DrawOffset.X = direction == Down2 ? GetBounds().X : GetBounds().Right;
        StartTransition(direction, ActorState.RunInGoo, 0);
        AlignDrawOffset(direction, DrawOffset.X);
    }

    /// <summary>
    /// Every transition also schedules TeleportRequest.ApplyTeleport at the animation end to
    /// re-anchor DrawOffset.X for the requested state.
    /// </summary>
    protected override void StartTransition(Point direction, ActorState state, int startFrame)
    {
        TeleportRequest request = new TeleportRequest();
        request.RequestedState = state;
        request.Owner = this;
        request.Position = direction;
        base.StartTransition(request.Position, request.RequestedState, startFrame);
        Sprite.Subscribe(SpriteAnimation.AnimationEvent.End, request.ApplyTeleport);
    }

    protected override void ApplyTileEffects()
    {
        // An airborne runner's tile effects wait until the buried animation has finished playing.
        if (IsAirborne && State == ActorState.BuriedUnderRocks && Sprite.IsRunning && !Sprite.IsAtEnd())
            return;
        base.ApplyTileEffects();
    }

    /// <summary>
    /// Buries the runner. An airborne runner, or one that became airborne during the base call, is
    /// buried only off HHBar and rubble and where it would not fall; the cell is then marked Solid
    /// and the sprite resumes advancing at the end. Pending sprite callbacks are dropped first.
    /// </summary>
    protected override void StartBuried(int x, int y)
    {
        if (!IsAirborne)
        {
            base.StartBuried(x, y);
            if (!IsAirborne)
                return;
        }
        if (Map.GetTileTypeAt(x, y) == TileTypes.HHBar || Map.ContainsCell(TileFlag.Rubble, x, y))
            return;
        if (y + 1 <= GridHelpers.Rows && !TileRules.IsLadder(Map.GetTileTypeAt(x, y + 1)) && CanFallDown())
            return;
        Sprite.ClearCallbacks();
        Map.SetCell(TileFlag.Solid, x, y);
        Sprite.Subscribe(SpriteAnimation.AnimationEvent.End, ResumeBuriedAnimation);
    }

    protected override void UpdateSwimming()
    {
        base.UpdateSwimming();
        Audio.PlaySound(6502);
        // Frame 30 switches from the first swim sound to the second.
        Sprite.SubscribeFrame(30, SwitchSwimSound);
    }

    /// <summary>
    /// Detects landing on a bungler. Only a runner that can fall and overlaps a bungler below by
    /// more than 3 pixels of height starts riding, with its feet aligned to the bungler's top, 2
    /// pixels lower when airborne.
    /// </summary>
    protected override void OnTick()
    {
        if (_onBungler)
            return;
        base.OnTick();
        if (State == ActorState.EnterPuzzleFalling || !CanFallDown())
            return;
        BunglerController bungler = null;
        if (!TryFindBunglerBelow(ref bungler))
            return;
        Rectangle bunglerBounds = bungler.GetBounds();
        if (Rectangle.Intersect(bunglerBounds, GetBounds()).Height <= 3)
            return;
        int top = bunglerBounds.Top;
        if (IsAirborne)
            top += 2;
        _bungleJarY = top;
        _onBungler = true;
        _leftBungler = true;
        SetPosition(Position.X, Position.Y);
        // A runner away from its home row that touches the tile below plays a landing sound in
        // straight idle.
        if (Position.Y != Cell.Y && IntersectsTileBounds(Position.X, Position.Y + 1, false))
        {
            SetState(ActorState.IdleStraight, true);
            Audio.PlaySound(5008);
        }
        AdvanceHorizontal(Home);
        AlignDrawOffset(Exit, top);
    }

    protected override void OnReset(int x, int y)
    {
        base.OnReset(x, y);
        // The base reset's frame total is replaced with 19.
        Sprite.TotalFrames = 19;
    }

    private bool TryFindBunglerBelow()
    {
        BunglerController bungler = null;
        return TryFindBunglerBelow(ref bungler);
    }

    /// <summary>
    /// Finds a bungler in the runner's column, but not its cell, that is falling into a hole or
    /// snared and whose bounds overlap the runner's with the runner no lower at top or bottom.
    /// Ground entry never matches, nor do frames 0 to 18 of a falling entry.
    /// </summary>
    private bool TryFindBunglerBelow(ref BunglerController bungler)
    {
        if (State == ActorState.EnterPuzzleOnGround)
            return false;
        if (State == ActorState.EnterPuzzleFalling && Sprite.CurrentFrameIndex <= 18)
            return false;
        bool found = false;
        foreach (BunglerController candidate in Actors.OfType<BunglerController>())
        {
            if (candidate.State != ActorState.FallInHole && candidate.State != ActorState.StuckInRopeTrap)
                continue;
            if (candidate.Position2.X != Position.X || candidate.Position2 == Position)
                continue;
            Rectangle theirs = candidate.GetBounds();
            Rectangle mine = GetBounds();
            if (!mine.Intersects(theirs) || mine.Top > theirs.Top || mine.Bottom > theirs.Bottom)
                continue;
            bungler = candidate;
            found = true;
            break;
        }
        return found;
    }

    /// <summary>
    /// The snare is laid in this runner's name at the last frame, then the normal item-use ending
    /// runs.
    /// </summary>
    private void OnRopeTrapPlaced()
    {
        Board.PlaceSnare(TileType, Position.X, Position.Y);
        FinishItemUse();
    }

    private void OnJackhammerHit()
    {
        Board.PlaceTrap(Position.X, Position.Y + 1);
    }

    /// <summary>
    /// Runs at the end of each hammer cycle: another cycle starts only while the cell below still
    /// qualifies and HasElapsedTicks(2) is true; otherwise the runner moves on with Home.
    /// </summary>
    private void OnJackhammerEnd()
    {
        SetPosition(Position.X, Position.Y);
        bool done = false;
        if (!CanUseJackhammer())
            done = true;
        else if (!HasElapsedTicks(2))
            done = true;
        else
        {
            Board.PlaceTrap(Position.X, Position.Y + 1);
            ApplyInput(1f, 1f, 0f, 0f, 700f);
        }
        if (done)
            AdvanceHorizontal(Home);
    }

    /// <summary>
    /// Leaves the puzzle; _hasExited keeps ProcessPuzzleTick from bringing the runner back.
    /// </summary>
    private void OnExitAnimationEnd()
    {
        IsBusy = false;
        _hasExited = true;
        Board.HandleTileClick(Position.X, Position.Y, TileType);
    }

    private void ReleaseFromRopeTrap()
    {
        // The freed snare is owned by Bungler when the runner is airborne and by the runner
        // otherwise.
        TileTypes owner = IsAirborne ? TileTypes.Bungler : TileType;
        Board.PlaceSnare(owner, Position.X, Position.Y);
    }

    private void AdjustFallOffset()
    {
        DrawOffset.Y = GetBounds().Y - Sprite.OriginPosition.Y + (Sprite.CycleCount > 0 ? -1 : 0);
    }

    private void AlignToLadderTop()
    {
        DrawOffset.Y = GetBounds().Y - Sprite.GetFrameRect(0).Height;
    }

    private void AlignToLadderBottom()
    {
        DrawOffset.Y = GetBounds().Y;
    }

    /// <summary>
    /// Clears every slide flag together with bungler riding, so the next suspended move can start a
    /// fresh slide.
    /// </summary>
    private void EndSlide()
    {
        _canHandOver = true;
        _isSliding = false;
        _onBungler = false;
        _slideToLadderExit = false;
    }

    /// <summary>
    /// A LadderExit column is rejected so the scan keeps looking two columns further on.
    /// </summary>
    private bool TrySetSlideTarget(int x)
    {
        if (Map.GetTileTypeAt(x, Position.Y) == TileTypes.LadderExit)
            return false;
        _slideTargetX = x;
        return true;
    }

    private void ResumeBuriedAnimation()
    {
        Sprite.IsAdvancing = true;
    }

    private void SwitchSwimSound()
    {
        Audio.StopSound(6502);
        Audio.PlaySound(6503);
    }

    /// <summary>
    /// Holds the goo direction captured at use time for the frame-8 callback; the runner's position
    /// is read when the callback fires.
    /// </summary>
    private sealed class DigRequest
    {
        public RunnerActor Owner;
        public Point Position;

        internal void ApplyPendingDig()
        {
            Owner.Board.TriggerNeighborFalls(Owner.Position.X, Owner.Position.Y, Position);
        }
    }

    /// <summary>
    /// Carries the pick axe direction into the frame 14, frame 22 and end callbacks; DropItem uses
    /// the position the runner was moved to before the swing.
    /// </summary>
    private sealed class PickAxeSequence
    {
        public RunnerActor Owner;
        public Point Position;

        internal void PlayPickAxeEffect()
        {
            Owner.Audio.PlaySound(5120);
            Owner.ApplyInput(0.8f, 0.8f, 0f, 0f, 200f);
        }

        internal void MoveWithPickAxe()
        {
            Owner.Board.DropItem(Owner.Position.X + Position.X, Owner.Position.Y);
        }

        internal void FinishPickAxe()
        {
            Owner.AdvanceHorizontal(default(Point));
            Owner.FinishItemUse();
        }
    }

    /// <summary>
    /// Completes a puzzle entry; HasRun means the runner entered dead onto a bungler and must start
    /// riding it.
    /// </summary>
    private sealed class ExitSequence
    {
        public RunnerActor Owner;
        public bool HasRun;

        internal void ShowExitEffect()
        {
            Owner.SetPosition((int)Owner.Cell.X, (int)Owner.Cell.Y);
            Owner.AdvanceHorizontal(Owner.Home);
            Owner.CanMove2 = true;
            if (HasRun)
            {
                Owner._onBungler = true;
                Owner._leftBungler = true;
                // The ride line is set 3 pixels below the runner's current bottom edge.
                Owner._bungleJarY = Owner.GetBounds().Bottom + 3;
                Owner.AlignDrawOffset(Owner.Exit, Owner._bungleJarY);
            }
        }

        internal void ContinueExit()
        {
            // A falling entry continues from the row below the home cell, starting the fall
            // animation at frame 2.
            Owner.SetPosition((int)Owner.Cell.X, Owner.Cell.Y + 1);
            Owner.BeginFall(2);
        }
    }

    private sealed class TeleportRequest
    {
        public ActorState RequestedState;
        public RunnerActor Owner;
        public Point Position;

        /// <summary>
        /// Re-anchors DrawOffset.X at a transition's end: for Run it is the bounds left edge minus
        /// the sprite origin, and for other states the origin is applied against the move
        /// direction.
        /// </summary>
        internal void ApplyTeleport()
        {
            if (RequestedState == ActorState.Run)
                Owner.DrawOffset.X = Owner.GetBounds().X - Owner.Sprite.OriginPosition.X;
            else
                Owner.DrawOffset.X = Owner.GetBounds().X + Owner.Sprite.OriginPosition.X * -Position.X;
        }
    }
}
