/*
 * Handles an actor blasting the cell diagonally below it, the teleport send and receive steps, and
 * sideways movement while standing. CanStepTo decides whether a blast toward one side is allowed,
 * and BlastAt then starts the animation, the level blast, the sound and the view shake. The
 * teleport steps continue through animation End events. TransmitTeleport hands off to a
 * BlastContext, and ReceiveTeleport flags the target cell TeleportBusy and hands off to a
 * MoveStep. The empty virtual hooks are left for subclasses.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using LodeRunner.Tiles;

internal abstract partial class Actor {
	/// <summary>
	/// Checks run in order: actor state, then the target cell, then the cell above it, then ladder
	/// access. The first failed check returns false.
	/// </summary>
	protected virtual bool CanStepTo( Point b) {
		if (State != ActorState.Idle)
		{
			bool allowed = State == ActorState.IdleStraight
				|| State == ActorState.Stand
				|| State == ActorState.HHBar
				|| State == ActorState.StuckInRopeTrap
				|| State == ActorState.ClimbLadder
				|| State == ActorState.ClimbDownLadder
				|| (State == ActorState.UseHideyHole && Body.IsAtEnd());
			if (!allowed)
			{
				return false;
			}
		}
		int num = Position.X + b.X;
		int row = Position.Y + 1;
		// Example: an actor at (5,3) with b.X of -1 checks cell (4,4), which must be Blastable and
		// unoccupied, and then cell (4,3) above it.
		if (Map.GetTileAt( num, row) != TileTypes.Blastable)
		{
			return false;
		}
		if (IsCellOccupied( num, row))
		{
			return false;
		}
		if (Map.ContainsTile( TileFlag.Rubble, num, row - 1) || Map.ContainsTile( TileFlag.Solid, num, row - 1))
		{
			return false;
		}
		// A disabled actor may not blast beneath gold.
		if (IsDisabled && TileRegistry.IsGold( Map.ReadTileType( num, row - 1)))
		{
			return false;
		}
		BunglerActor other = null;
		if (TryGetActorAt( num, row - 1, ref other))
		{
			if (other.State == ActorState.StuckInHole || other.State == ActorState.ClimbOutOfHole || other.State == ActorState.FallInHole)
			{
				return false;
			}
		}
		TileTypes tileTypes = Map.GetTileAt( num, row - 1);
		if (tileTypes == TileTypes.Ladder || tileTypes == TileTypes.LadderBuried || tileTypes == TileTypes.Hideout || tileTypes == TileTypes.HHBar || tileTypes == TileTypes.Trapdoor || tileTypes == TileTypes.Liquid)
		{
			return false;
		}
		// A blocking tile above only passes when that cell is already blasted or phazed.
		if (TileRegistry.IsBlocking( tileTypes) && !Map.ContainsTile( TileFlag.BlastedOrPhazed, num, row - 1))
		{
			return false;
		}
		tileTypes = Map.GetTileAt( Position.X, Position.Y);
		// Without ladder reach the blast is allowed. Otherwise the actor's own tile must be a
		// ladder, a buried ladder or an HHBar.
		if (!CanReachLadder())
		{
			return true;
		}
		return tileTypes == TileTypes.Ladder || tileTypes == TileTypes.LadderBuried || tileTypes == TileTypes.HHBar;
	}

	private void BlastAt( Point b) {
		if (!CanStepTo( b))
		{
			return;
		}
		ChangeAnimation(ActorState.Blast, true);
		Snapshot.Effects = GridHelper.ToFlip( b);
		Snapshot.Position = GridHelper.CellToPixel( Position.X, Position.Y);
		SetTilePosition( Position.X, Position.Y);
		Snapshot.Reset();
		Body.Effects = Snapshot.Effects;
		// UpdateHangState runs when the blast animation ends.
		Body.Subscribe( SpriteAnimator.AnimationEvent.End, UpdateHangState);
		Level.StartBlast( Position.X + b.X, Position.Y + 1, Body.Effects);
		Snapshot.Play( false);
		Audio.PlaySound( 5004);
		// HomePoint gives 0.5 in the first argument, plus 0.7 in the third while input 7 is held.
		// LeftDirection mirrors this in the second and fourth arguments with input 9.
		ShakeView(( b == HomePoint ) ? 0.5f : 0f, ( b == LeftDirection ) ? 0.5f : 0f, ( b == HomePoint && IsInputHeld(7) ) ? 0.7f : 0f, ( b == LeftDirection && IsInputHeld(9) ) ? 0.7f : 0f, 250f);
	}

	protected void TransmitTeleport() {
		ChangeAnimation(ActorState.TeleportTransmit, true);
		Audio.PlaySound( 5131);
		BlastContext context = new BlastContext();
		// The tile location is recorded before the actor moves up one row.
		context.TilePoint = Map.FindTileLocation( Position.X, Position.Y);
		context.Owner = this;
		// Facing is saved and restored so it survives the repositioning.
		SpriteEffects effects = Body.Effects;
		SetTilePosition(Position.X, Position.Y - 1);
		Body.Effects = effects;
		Body.Subscribe( SpriteAnimator.AnimationEvent.End, context.ApplyTileStep);
	}

	protected void StartTeleport( int b, int tN) {
		Map.ClearTile( TileFlag.TeleportBusy, b, tN);
		SetTilePosition( b, tN);
		// OnBlastEnd runs on a solid landing cell, but the method still goes on afterward.
		if (Map.HasTileCodeAt( b, tN) && Map.ContainsTile( TileFlag.Solid, b, tN))
		{
			OnBlastEnd();
		}
		// Without ladder reach the actor returns to HomePosition. Otherwise it drops one row and
		// waits.
		if (!CanReachLadder())
		{
			ApplyMove( HomePosition);
			return;
		}
		if (CurrentTileType == TileTypes.Bungler)
		{
			DrawOffset.Y += 1f;
		}
		SetTilePosition( b, tN + 1);
		OnWait( 0);
	}

	protected virtual void ReceiveTeleport( int b, int tN) {
		MoveStep step = new MoveStep();
		step.Owner = this;
		step.Column = b;
		step.Row = tN;
		Map.FillTile( TileFlag.TeleportBusy, step.Column, step.Row);
		SetTilePosition( step.Column, step.Row - 1);
		ChangeAnimation(ActorState.TeleportReceive, true);
		// ApplyMoveStep runs with the stored column and row when the receive animation ends.
		Body.Subscribe( SpriteAnimator.AnimationEvent.End, step.ApplyMoveStep);
	}

	protected virtual void OnStep( Point b) {
	}

	protected virtual void OnWait( int b = 0) {
	}

	protected virtual bool IsStanding() {
		if (State == ActorState.Stand)
		{
			return true;
		}
		if (( State == ActorState.Idle ) || ( State == ActorState.RunInGoo ))
		{
			return true;
		}
		return State == ActorState.IdleStraight;
	}

	protected virtual void ApplyMovement( Point b) {
		if (!IsStanding())
		{
			return;
		}
		// Only HomePoint and LeftDirection move the actor. LeftEdge calls OnStart instead when
		// IsGooRunning.
		if (b == HomePoint || b == LeftDirection)
		{
			if (Map.GetTileAt( Position.X, Position.Y ) == TileTypes.HHBar)
			{
				ReleaseHangingBar( b);
				return;
			}
			if (CanReachLadder())
			{
				return;
			}
			UpdateMovement( b);
			Body.Replay();
			Rectangle rectangle;
			// Movement stops unless a nearby tile is found and it intersects the body.
			if (!FindNearbyTile( b, out rectangle ))
			{
				return;
			}
			if (!IntersectsBody( rectangle, false))
			{
				return;
			}
			int num2 = 0;
			if (State == ActorState.RunInGoo)
			{
				// Example: running in goo with b.X of 1, not on a Bungler tile, gives num2 = -6,
				// which shifts the drawing 6 units against the direction of travel.
				num2 = ( CurrentTileType == TileTypes.Bungler ? 4 : 6 ) * -b.X;
			}
			ApplyMove( default(Point));
			// Snaps to the rectangle's right edge for HomePoint and to its left edge otherwise.
			SnapToSide( b, ( b == HomePoint ) ? rectangle.Right : rectangle.Left);
			DrawOffset.X += num2;
			if (CurrentTileType != TileTypes.Bungler)
			{
				Audio.PlayCue( 5007, true, 1f);
			}
		}
		else if (b == LeftEdge && IsGooRunning())
		{
			OnStart();
		}
	}

	protected virtual bool IsGooRunning() {
		if (State == ActorState.Stand)
		{
			return true;
		}
		return State == ActorState.RunInGoo;
	}

	protected virtual void OnHandHold( Point b, bool flag) {
	}

	protected virtual void OnRopeGrab( Point b, bool flag) {
	}
}
