/*
 * Grid movement rules and state changes for an actor. CanMoveTo, CanFallDown, CanStandAt and
 * IsBlockedAt read tile types and flags from Map for one cell, and CanFallDown also checks for a
 * bungler below. CanAct and RefreshAnimation combine those answers with the current State to
 * decide whether an action or a fall may begin. StartRopeTrap, StartBefuddled and StartBuried snap
 * the actor to a cell with SetPosition, switch State, set up Sprite and subscribe animation-event
 * callbacks that carry the change forward. The empty virtual methods are hooks for derived actors.
 */
using System;
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal abstract partial class Actor
{
	protected virtual void OnMove(Point direction)
	{
	}

	protected virtual void OnArrive(Point direction)
	{
	}

	/// <summary>
	/// Sets the state, faces the sprite along direction, and loops the animation over frames 1 to
	/// FrameTotal, beginning at startFrame.
	/// </summary>
	protected virtual void StartTransition(Point direction, ActorState state, int startFrame)
	{
		SetState(state, true);
		Sprite.Effects = GridHelpers.DirectionToEffects(direction);
		Sprite.StartFrame = startFrame;
		Sprite.IsLooping = true;
		Sprite.SetRange(1, Sprite.FrameTotal);
	}

	/// <summary>
	/// Stops a run on the cell reached.
	/// </summary>
	protected virtual void OnTick(bool flag = false)
	{
		// Re-applying the current grid coordinates snaps the actor onto its cell before a zero
		// direction is passed to AdvanceHorizontal.
		SetPosition(Position.X, Position.Y);
		AdvanceHorizontal(default(Point));
	}

	public virtual TileTypes Tile
	{
		get
		{
			return TileTypes.None;
		}
	}

	protected virtual bool IsBlasted()
	{
		return State == ActorState.Blast;
	}

	protected virtual void OnReset()
	{
	}

	protected virtual void OnHit()
	{
	}

	protected virtual void OnLand()
	{
	}

	/// <summary>
	/// Returns false unless the actor is exactly on (x, y). On that cell it is caught in a rope
	/// trap only when interactable, falling, crossing ladders, or past the first frame of falling
	/// into a hole.
	/// </summary>
	public bool TryMoveTo(int x, int y)
	{
		if (Position.X != x || Position.Y != y)
		{
			return false;
		}
		if (IsInteractable() || State == ActorState.Fall || State == ActorState.CrossLadders || (State == ActorState.FallInHole && Sprite.CurrentFrameIndex > 0))
		{
			StartRopeTrap();
			return true;
		}
		return false;
	}

	/// <summary>
	/// The Update subscription calls OnRopeTrapTick on every animation update, so derived actors
	/// drive the trap from that override.
	/// </summary>
	protected virtual void StartRopeTrap()
	{
		SetPosition(Position.X, Position.Y);
		SetState(ActorState.StuckInRopeTrap, true);
		ApplyInput(0.3f, 0.3f, 0f, 0f, 300f);
		Sprite.IsLooping = true;
		Sprite.Subscribe(SpriteAnimation.AnimationEvent.Update, OnRopeTrapTick);
	}

	protected virtual void OnRopeTrapTick()
	{
	}

	protected virtual void OnPlace(int x, int y)
	{
	}

	protected virtual void OnTileHit(TileTypes tileType, int x, int y)
	{
	}

	protected virtual void OnTileChanged(TileTypes tileType)
	{
	}

	protected virtual void StartBefuddled()
	{
		SetPosition(Position.X, Position.Y);
		SetState(ActorState.Befuddled, true);
		// ResetToHome runs when the befuddled animation ends.
		Sprite.Subscribe(SpriteAnimation.AnimationEvent.End, ResetToHome);
		Audio.PlaySound(5119, true, 1f);
	}

	/// <summary>
	/// Befuddlement starts only when CanAct allows it.
	/// </summary>
	public void TryBefuddle()
	{
		if (CanAct())
		{
			StartBefuddled();
		}
	}

	/// <summary>
	/// Returns false when IsBusy is false. Otherwise it blocks the states listed below and returns
	/// the negation of CanStandAt. For example, Run while grounded with CanFallDown true gives
	/// false, but Run while airborne goes on to the CanStandAt check.
	/// </summary>
	protected virtual bool CanAct()
	{
		if (!IsBusy)
		{
			return false;
		}
		ActorState state = State;
		// States numbered above 30 are settled here, before the switch. Only the two eating states
		// are refused outright.
		if ((int)state > 30)
		{
			if (state == ActorState.EatRunner || state == ActorState.EatRunnerOnMonkeyBar)
			{
				return false;
			}
			return !CanStandAt(Position.X, Position.Y);
		}
		switch (state)
		{
			case ActorState.Run:
				if (!IsAirborne && CanFallDown())
				{
					return false;
				}
				break;
			case ActorState.HHBar:
			case ActorState.CrossLadders:
			case ActorState.Fall:
			case ActorState.UseRopeTrap:
			case ActorState.Swim:
			case ActorState.TeleportReceive:
			case ActorState.EatenByBungler:
			case ActorState.BlastedByBomb:
			case ActorState.BuriedUnderRocks:
			case ActorState.CrushedByBrick:
			case ActorState.StuckInRopeTrap:
			case ActorState.Befuddled:
				return false;
			case ActorState.Blast:
			case ActorState.ClimbLadder:
			case ActorState.ClimbDownLadder:
			case ActorState.JumpOff:
			case ActorState.Idle:
			case ActorState.EnterPuzzleFalling:
			case ActorState.IdleStraight:
			case ActorState.UsePickAxe:
			case ActorState.UseBefuddlementGas:
			case ActorState.UseJackhammer:
			case ActorState.UseGoo:
			case ActorState.DropBomb:
				break;
			default:
				// Unnamed states 29 and 30 are refused as well. Every other state falls through to
				// the stand check.
				if ((int)state == 29 || (int)state == 30)
				{
					return false;
				}
				break;
		}
		return !CanStandAt(Position.X, Position.Y);
	}

	/// <summary>
	/// The sprite's facing is saved before ApplyInput and SetState and restored after, so it
	/// survives the change. Kill fires on frame 4, and ResetPosition runs when the animation ends.
	/// </summary>
	protected virtual void StartBuried(int x, int y)
	{
		SetPosition(x, y);
		SpriteEffects effects = Sprite.Effects;
		ApplyInput(1f, 1f, 0f, 0f, 500f);
		SetState(ActorState.BuriedUnderRocks, true);
		Sprite.StartFrame = 1;
		Sprite.Effects = effects;
		Sprite.Subscribe(SpriteAnimation.AnimationEvent.End, ResetPosition);
		Sprite.SubscribeFrame(4, Kill);
	}

	/// <summary>
	/// Whether the cell holds a ladder, which the actor climbs rather than walks or falls through.
	/// </summary>
	protected bool IsBlockedAt(int x, int y)
	{
		return TileRules.IsLadder(Map.GetTileTypeAt(x, y));
	}

	/// <summary>
	/// True only for an enterable switch tile whose cell Map reports as out of bounds.
	/// </summary>
	protected bool CanStandAt(int x, int y)
	{
		TileTypes tileType = Map.GetTileType(x, y);
		if (TileRules.IsSwitchTile(tileType) && CanEnter(tileType))
		{
			return Map.IsOutOfBounds(x, y);
		}
		return false;
	}

	/// <summary>
	/// Takes the leading edge of the bounds: the left edge when unflipped, otherwise the right
	/// edge. If that cell is a solid non-ladder tile, the draw offset is aligned against it.
	/// </summary>
	protected void AdjustPosition()
	{
		Rectangle bounds = GetBounds();
		Point cell = GridHelpers.ToGridCell(Sprite.Effects == SpriteEffects.None ? bounds.Left : bounds.Right, bounds.Top);
		if (!Map.ContainsCell(TileFlag.Solid, cell.X, cell.Y) || IsBlockedAt(cell.X, cell.Y))
		{
			return;
		}
		Point facing = GridHelpers.EffectsToDirection(Sprite.Effects);
		// Aligns toward the opposite direction. When facing DownDirection, one TileSize is added
		// so the target is the cell's X plus a full tile width.
		Point opposite = facing == Down2 ? DownDirection : Down2;
		int offset = facing == DownDirection ? GridHelpers.TileSize : 0;
		AlignDrawOffset(opposite, GridHelpers.GridCellToPosition(cell.X, cell.Y).X + offset);
	}

	/// <summary>
	/// origin is the pixel position of the horizontal neighbour on the same row. It is kept when
	/// the actor can't move there and that cell is no ladder.
	/// </summary>
	private bool FindNeighborTile(Point direction, out Rectangle bounds)
	{
		Point cell = Point.Zero;
		Point origin = ConversionExtensions.Vector2ToPoint(GridHelpers.GridCellToPosition(Position.X + direction.X, Position.Y));
		if (!CanMoveTo(direction) && !IsBlockedAt(Position.X + direction.X, Position.Y))
		{
			cell = new Point(origin.X, origin.Y);
		}
		// At column 1 moving Down2, or at column 28 moving DownDirection, the cell is always set,
		// nudged one pixel inward. The result is true only when cell ends up non-zero.
		if (direction == Down2)
		{
			if (Position.X - 1 == 0)
			{
				cell = new Point(origin.X + 1, origin.Y);
			}
		}
		else if (direction == DownDirection && Position.X + 1 == 29)
		{
			cell = new Point(origin.X - 1, origin.Y);
		}
		bounds = new Rectangle(cell.X, cell.Y, GridHelpers.TileSize, GridHelpers.TileSize);
		return cell != Point.Zero;
	}

	protected bool IntersectsBounds(Rectangle other, bool useHitBox = false)
	{
		Rectangle bounds = useHitBox ? ComputeHitBox() : GetBounds();
		return bounds.Intersects(other);
	}

	/// <summary>
	/// Turns grid cell (x, y) into a TileSize square in pixels and tests it against the actor's
	/// bounds or hit box.
	/// </summary>
	protected bool IntersectsTileBounds(int x, int y, bool useHitBox = false)
	{
		Point origin = ConversionExtensions.Vector2ToPoint(GridHelpers.GridCellToPosition(x, y));
		return IntersectsBounds(new Rectangle(origin.X, origin.Y, GridHelpers.TileSize, GridHelpers.TileSize), useHitBox);
	}

	/// <summary>
	/// Trapdoor and Liquid cells can't be entered upward or sideways. Direction (1,0) into Liquid
	/// gives false, while (0,1) gives true.
	/// </summary>
	protected virtual bool CanMoveTo(Point direction)
	{
		Point target = Position + direction;
		if (global::Level.IsOutOfBounds2(target.X, target.Y))
		{
			return false;
		}
		if (Map.ContainsAnyCell(new TileFlag[2]
		{
			TileFlag.Solid,
			TileFlag.Rubble
		}, target.X, target.Y))
		{
			return false;
		}
		TileTypes tileType = Map.GetTileTypeAt(target.X, target.Y);
		if (tileType == TileTypes.Trapdoor || tileType == TileTypes.Liquid)
		{
			if (target.Y < Position.Y)
			{
				return false;
			}
			if (target.X != Position.X)
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// True only for a Blastable tile carrying a blasted, phazed or fading flag.
	/// </summary>
	protected bool IsBlastedAt(int x, int y)
	{
		if (Map.GetTileTypeAt(x, y) == TileTypes.Blastable)
		{
			return Map.ContainsAnyCell(new TileFlag[3]
			{
				TileFlag.BlastedOrPhazed,
				TileFlag.FadeIn,
				TileFlag.FadeOut
			}, x, y);
		}
		return false;
	}

	protected virtual bool CanFallDown()
	{
		Point below = new Point(Position.X, Position.Y + 1);
		if (below.Y > GridHelpers.Rows)
		{
			return false;
		}
		// Solid or rubble below always holds the actor up.
		if (Map.ContainsAnyCell(new TileFlag[2]
		{
			TileFlag.Solid,
			TileFlag.Rubble
		}, below.X, below.Y))
		{
			return false;
		}
		BunglerController bungler = null;
		// A bungler below acts as a floor while it is crushed, falling into, stuck in or eating
		// from a hole, or in the first 20 frames of climbing out. An idle bungler does so only
		// right after eating a runner.
		if (HasBunglerAt(below.X, below.Y, ref bungler))
		{
			ActorState bunglerState = bungler.State;
			if (bunglerState == ActorState.Idle)
			{
				return bungler.PreviousState != ActorState.EatRunner;
			}
			if (bunglerState == ActorState.CrushedByBrick)
			{
				return false;
			}
			switch (bunglerState)
			{
				case ActorState.FallInHole:
				case ActorState.EatRunner:
				case ActorState.StuckInHole:
					return false;
				case ActorState.ClimbOutOfHole:
					if (bungler.Sprite.CurrentFrameIndex < 20)
					{
						return false;
					}
					break;
			}
		}
		TileTypes tileType = Map.GetTileTypeAt(below.X, below.Y);
		// Above 8111, every tile except Phaze decides the answer here, with 8510 and 8511 giving
		// false. Phaze goes on to the final airborne check.
		if ((int)tileType > 8111)
		{
			if (tileType != TileTypes.Phaze)
			{
				return (int)tileType != 8510 && (int)tileType != 8511;
			}
		}
		else if (tileType != TileTypes.None)
		{
			// A non-blastable tile, or a blastable one that is not blasted, returns true. For a
			// blasted one, an airborne actor is held when a befuddled bungler shares its own cell.
			if (tileType != TileTypes.Blastable || !Map.ContainsCell(TileFlag.BlastedOrPhazed, below.X, below.Y))
			{
				return true;
			}
			if (!IsAirborne)
			{
				return true;
			}
			if (HasBunglerAt(below.X, below.Y - 1, ref bungler) && bungler.State == ActorState.Befuddled)
			{
				return false;
			}
			return Map.GetTileTypeAt(Position.X, Position.Y) != TileTypes.Ladder || IsFalling;
		}
		if (!IsAirborne)
		{
			return true;
		}
		// A grounded actor always may fall. An airborne one may not while on a Ladder tile unless
		// IsFalling is set.
		return Map.GetTileTypeAt(Position.X, Position.Y) != TileTypes.Ladder || IsFalling;
	}

	protected virtual void RefreshAnimation()
	{
		// Only these states may turn into a fall: the default state, the idle states, RunInGoo,
		// HHBar after leaving the bar tile, and Befuddled when off a ladder.
		bool mayFall = State == default(ActorState) || State == ActorState.Idle || State == ActorState.IdleStraight || State == ActorState.RunInGoo || (State == ActorState.HHBar && Map.GetTileTypeAt(Position.X, Position.Y) != TileTypes.HHBar) || (State == ActorState.Befuddled && !IsBlockedAt(Position.X, Position.Y));
		if (mayFall && CanFallDown())
		{
			SetPosition(Position.X, Position.Y);
			SpriteEffects effects = Sprite.Effects;
			// BeginFall(0) sets the sprite's facing again, so the saved value is put back after
			// it.
			BeginFall(0);
			Sprite.Effects = effects;
		}
	}

	/// <summary>
	/// Acts only while falling or entering the puzzle falling. Over a HHBar tile, the actor stops
	/// here if UpdateRopeMovement switched it to HHBar. Otherwise it snaps to its cell through
	/// OnTick and then checks for sinking in liquid.
	/// </summary>
	protected virtual void Respawn()
	{
		if (State != ActorState.Fall && State != ActorState.EnterPuzzleFalling)
		{
			return;
		}
		Sprite.IsAdvancing = false;
		if (Map.GetTileTypeAt(Position.X, Position.Y) == TileTypes.HHBar)
		{
			UpdateRopeMovement(Exit);
			if (State == ActorState.HHBar)
			{
				return;
			}
		}
		OnTick();
		CheckLiquidSink();
	}
}
