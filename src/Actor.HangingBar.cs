internal abstract partial class Actor
{
	/// <summary>
	/// Snaps the character to its current tile and starts the BlastedByBomb animation. The sprite
	/// facing is saved before ChangeAnimation and written back after it, so the blast plays facing
	/// the same way the character faced. The frame start is set to 1, and OnBlastEnd is subscribed
	/// to the animation's End event.
	/// </summary>
	protected virtual void HandleBlast()
	{
		SetTilePosition(Position.X, Position.Y);
		Microsoft.Xna.Framework.Graphics.SpriteEffects spriteEffects = Body.Effects;
		ChangeAnimation(Actor.ActorState.BlastedByBomb, true);
		Body.Effects = spriteEffects;
		Body.StartIndex = 1;
		Body.Subscribe(SpriteAnimator.AnimationEvent.End, new System.Action(OnBlastEnd));
	}

	/// <summary>
	/// Runs when the blast animation started by HandleBlast ends. The body is empty here, so only
	/// an override adds behaviour.
	/// </summary>
	protected virtual void OnBlastEnd()
	{
	}

	protected virtual bool CanFall()
	{
		// Falling is only allowed while IsInPlay is true; otherwise this returns false at once.
		if (!IsInPlay)
		{
			return false;
		}
		Actor.ActorState state = State;
		// Swimming, blasted or crushed characters are held in place and never fall, even when
		// IsInPlay is true.
		return state != Actor.ActorState.Swim && state != Actor.ActorState.BlastedByBomb && state != Actor.ActorState.CrushedByBrick;
	}

	/// <summary>
	/// True for Swim, CrushedByBrick and the two states whose numeric values are 19 and 20. The
	/// range test depends on the enum's numeric order, so renumbering ActorState changes the
	/// result. Unlike CanFall, this ignores IsInPlay.
	/// </summary>
	protected bool IsTrapped()
	{
		Actor.ActorState state = State;
		return state == Actor.ActorState.Swim || ((int)state >= 19 && (int)state <= 20) || state == Actor.ActorState.CrushedByBrick;
	}

	/// <summary>
	/// Decides from the current state whether a new move may start. The default is IsInPlay, so
	/// states not listed follow the same gate as CanFall.
	/// </summary>
	protected virtual bool CanMoveTo()
	{
		// Used only by the StuckInRopeTrap case.
		Microsoft.Xna.Framework.Point direction;
		switch (State)
		{
		case Actor.ActorState.Swim:
		case Actor.ActorState.TeleportReceive:
		case Actor.ActorState.BlastedByBomb:
		case Actor.ActorState.BuriedUnderRocks:
		case Actor.ActorState.CrushedByBrick:
		case Actor.ActorState.CrossLadders:
		case Actor.ActorState.Fall:
		case Actor.ActorState.TeleportTransmit:
			return false;
		case Actor.ActorState.Blast:
			// A character in Blast may move only once its body animation has reached the end and
			// it is still in play.
			return Body.IsAtEnd() && IsInPlay;
		case Actor.ActorState.StuckInRopeTrap:
			// LeftEdge serves here as "no direction chosen". _MT(7) is tested first, so it wins
			// when both tests pass. If neither passes, the method returns false without calling
			// CanStepTo.
			direction = LeftEdge;
			if (_MT(7))
			{
				direction = HomePoint;
			}
			else if (_MT(9))
			{
				direction = LeftDirection;
			}
			return direction != LeftEdge && CanStepTo(direction);
		default:
			return IsInPlay;
		}
	}

	/// <summary>
	/// Puts the character into an idle animation that loops. For b equal to HomePosition or
	/// MoveDown on a tile other than Bungler, it uses IdleStraight; otherwise it uses Idle.
	/// </summary>
	protected virtual void ApplyMove(Microsoft.Xna.Framework.Point b = default(Microsoft.Xna.Framework.Point))
	{
		// The facing is read before ChangeAnimation, so that when b is LeftEdge the character
		// keeps the direction it already had.
		Microsoft.Xna.Framework.Graphics.SpriteEffects effects = Body.Effects;
		Actor.ActorState state = Actor.ActorState.Idle;
		if (CurrentTileType != LodeRunner.Tiles.TileTypes.Bungler && (b == HomePosition || b == MoveDown))
		{
			state = Actor.ActorState.IdleStraight;
		}
		ChangeAnimation(state, true);
		Body.Looping = true;
		// HomePosition and MoveDown clear the flip even on a Bungler tile, where the animation
		// stays Idle. Any other direction except LeftEdge gets the flip from GridHelper.ToFlip.
		if (b == HomePosition || b == MoveDown)
		{
			effects = Microsoft.Xna.Framework.Graphics.SpriteEffects.None;
		}
		else if (b != LeftEdge)
		{
			effects = GridHelper.ToFlip(b);
		}
		Body.Effects = effects;
	}

	/// <summary>
	/// Handles a character hanging on a bar, in direction b. Depending on what the code finds, it
	/// may start a Run move, descend a ladder, wait and shift the draw offset, redo itself with
	/// LeftEdge, or end the move through OnMoveEnd. The tests it draws on include whether the side
	/// cell is solid or rubble, whether a ladder is reachable, whether the tile below is Liquid or
	/// Phaze, and the body's running or stopped state.
	/// </summary>
	protected virtual void UpdateHangingBar(Microsoft.Xna.Framework.Point b)
	{
		Microsoft.Xna.Framework.Rectangle rectangle = default(Microsoft.Xna.Framework.Rectangle);
		bool flag = default(bool);
		bool flag2 = default(bool);
		int value = default(int);
		if (State != Actor.ActorState.HHBar)
		{
			return;
		}
		// This is the starting key. Each pass XORs the key with a constant, takes the remainder
		// modulo 48 to pick a case, and the case either returns or sets the next key. A case and
		// the keys that lead to it must therefore be changed together. A remainder with no
		// matching case reaches default and returns.
		int num = -1567715611;
		while (true)
		{
			int num2 = num ^ -358869465;
			uint num3 = (uint)num2;
			switch (num3 % 48u)
			{
			case 22u:
				num = -1567715611;
				continue;
			case 31u:
				num = !IsActive ? -609185961 : -572233432;
				continue;
			case 10u:
				// The variable value is a frame-count threshold: case 5 sets it to 3 when the
				// character is inactive, and case 19 sets it to 1. Here it is compared against
				// Body.UpdateCount.
				num = (Body.UpdateCount < value ? -27585278 : -915193609) ^ (int)num3 * 1666287718;
				continue;
			case 25u:
				// Takes the pixel X of the cell one step against b and adds 11 per unit of b.X. At
				// position (5,3) with b.X = 1, this gives CellToPixel(4,3).X + 11; with b.X = -1
				// it gives CellToPixel(6,3).X - 11.
				DrawOffset.X = GridHelper.CellToPixel(Position.X + -b.X, Position.Y).X + 11 * b.X;
				num = (int)num3 * -1634596768 ^ -591726103;
				continue;
			case 4u:
				num = !(b == LeftEdge) ? -1080149036 : -1162842873;
				continue;
			case 23u:
				Body.Running = true;
				return;
			case 0u:
				num = (State != Actor.ActorState.HHBar ? -1299229868 : -710015672) ^ (int)num3 * 546033380;
				continue;
			case 30u:
				// flag is true when the neighbouring cell in direction b holds no Solid tile. Case
				// 13 sets it to false when that cell is not rubble.
				flag = !Map.ContainsTile(TileFlag.Solid, Position.X + b.X, Position.Y);
				num = -2112408755;
				continue;
			case 6u:
				num = (!CanReachLadder() ? -1040618877 : -251204048) ^ (int)num3 * 1077077350;
				continue;
			case 27u:
				return;
			case 21u:
				return;
			case 44u:
				num = !flag2 ? -1080149036 : -1698517250;
				continue;
			case 14u:
				Body.Running = false;
				num = (int)num3 * 386495645 ^ 777358451;
				continue;
			case 37u:
				OnWait(2);
				// On a Bungler tile the sprite moves up 1 pixel; on any other tile it moves down
				// 2.
				DrawOffset.Y += ((CurrentTileType == LodeRunner.Tiles.TileTypes.Bungler) ? (-1) : 2);
				num = -74370634;
				continue;
			case 24u:
				num = (CanReachLadder() ? -1605527863 : -515797253) ^ (int)num3 * 874895861;
				continue;
			case 8u:
				DescendLadder();
				return;
			case 26u:
				// rectangle is filled by FindNearbyTile in case 2, so that case must run before
				// this test means anything.
				num = (IntersectsBody(rectangle, CurrentTileType != LodeRunner.Tiles.TileTypes.Bungler) ? 2004133390 : 669681127) ^ (int)num3 * -1605439484;
				continue;
			case 18u:
				Body.Running = true;
				num = (int)num3 * -1598079932 ^ -1424105700;
				continue;
			case 17u:
				num = (flag ? 5981374 : 423950186) ^ (int)num3 * -1467873423;
				continue;
			case 28u:
				num = Map.GetTileAt(Position.X, Position.Y + 1) != LodeRunner.Tiles.TileTypes.Liquid ? -517997336 : -77080113;
				continue;
			case 47u:
				num = (Map.GetTileAt(Position.X, Position.Y + 1) == LodeRunner.Tiles.TileTypes.Phaze ? -1808760992 : -1031072566) ^ (int)num3 * -1649739117;
				continue;
			case 46u:
				BeginMove(b, Actor.ActorState.Run, 2);
				num = (int)num3 * 47237708 ^ 2036696106;
				continue;
			case 9u:
				return;
			case 41u:
				num = b == MoveDown ? -1432985985 : -479480269;
				continue;
			case 5u:
				if (!IsActive)
				{
					value = 3;
					num = -889447843;
					continue;
				}
				num = (int)num3 * -299143470 ^ -1101660338;
				continue;
			case 13u:
				if (Map.ContainsTile(TileFlag.Rubble, Position.X + b.X, Position.Y))
				{
					num = (int)num3 * 2065341248 ^ -874275639;
					continue;
				}
				flag = false;
				num = -2112408755;
				continue;
			case 33u:
				return;
			case 43u:
				num = !Body.Stopped ? -1838299248 : -528483654;
				continue;
			case 42u:
				return;
			case 38u:
				num = (State != Actor.ActorState.HHBar ? 1652388180 : 1316185826) ^ (int)num3 * 42254272;
				continue;
			case 7u:
				flag2 = false;
				num = (int)num3 * 1336010643 ^ -829557074;
				continue;
			case 2u:
				num = FindNearbyTile(b, out rectangle) ? -86566390 : -1671335857;
				continue;
			case 29u:
				num = !TryFaceDirection(b) ? -1629477252 : -876170042;
				continue;
			case 20u:
				// This re-enters the method with LeftEdge. It does anything only while State is
				// still HHBar, because of the guard at the top.
				UpdateHangingBar(LeftEdge);
				num = -1148748980;
				continue;
			case 36u:
				num = (!_bd(Position.X, Position.Y) ? 711225591 : 1129836840) ^ (int)num3 * -1395093893;
				continue;
			case 40u:
				num = Map.GetTileAt(Position.X, Position.Y) == LodeRunner.Tiles.TileTypes.HHBar ? -1080149036 : -135811999;
				continue;
			case 1u:
				return;
			case 19u:
				value = 1;
				num = -889447843;
				continue;
			case 39u:
				Body.Play(false);
				num = (int)num3 * -292079159 ^ 1124048149;
				continue;
			case 35u:
				num = (_bd(Position.X + b.X, Position.Y) ? -2135017740 : -1386502945) ^ (int)num3 * 1021656453;
				continue;
			case 34u:
				num = (b == HomePoint ? 1096795608 : 1404329902) ^ (int)num3 * 1610077529;
				continue;
			case 32u:
				flag2 = true;
				num = (IsActive ? 1835295075 : 1195244379) ^ (int)num3 * 143412148;
				continue;
			case 45u:
				num = Body.IsRunning ? -617987127 : -1384839547;
				continue;
			case 15u:
				num = (Body.Stopped ? -17951873 : -541199202) ^ (int)num3 * -241065130;
				continue;
			case 11u:
				num = (b == LeftDirection ? 449869773 : 249264601) ^ (int)num3 * -417670267;
				continue;
			case 16u:
				SetTilePosition(Position.X, Position.Y);
				num = -1807466078;
				continue;
			case 12u:
				OnMoveEnd(b);
				num = (int)num3 * -687470366 ^ 245004232;
				continue;
			default:
				return;
			}
		}
	}

	/// <summary>
	/// Releases or re-enters the bar pose in direction b, using the same keyed loop, here modulo
	/// 28. The start key depends on whether State is HHBar. Along its path it may read the
	/// collision box, restart the HHBar animation with looping and a frame range from 1, flip and
	/// shift the sprite, call OnStep2, or redo itself with HomePosition. It also consults LastState
	/// (ClimbLadder, ClimbDownLadder, EnterPuzzleFalling).
	/// </summary>
	protected virtual void ReleaseHangingBar(Microsoft.Xna.Framework.Point b)
	{
		Microsoft.Xna.Framework.Rectangle rectangle = default(Microsoft.Xna.Framework.Rectangle);
		bool flag = default(bool);
		int num = State == Actor.ActorState.HHBar ? -1671953637 : -1493713796;
		while (true)
		{
			int num2 = num ^ -734334440;
			uint num3 = (uint)num2;
			switch (num3 % 28u)
			{
			case 14u:
				num = -1493713796;
				continue;
			case 11u:
				Body.SetRange(1, Body.FrameCount);
				num = (int)num3 * 299310840 ^ 152525653;
				continue;
			case 9u:
				// Compares the top of the collision box, taken in case 7, with the pixel Y of the
				// tile position.
				num = (rectangle.Top <= GridHelper.PointToPixel(Position).Y ? 471090050 : 454923940) ^ (int)num3 * -1172326827;
				continue;
			case 25u:
				flag = false;
				num = -1573737004;
				continue;
			case 16u:
				return;
			case 15u:
				// Shifts the sprite by its centre against the direction. With b.X = 1 it moves
				// left by Body.Center.X; with b.X = -1 it moves right by the same amount.
				DrawOffset.X += Body.Center.X * -b.X;
				Body.Effects = GridHelper.ToFlip(b);
				num = (int)num3 * -2049692227 ^ -1713969018;
				continue;
			case 10u:
				num = b == MoveDown ? -795932989 : -1328034779;
				continue;
			case 7u:
				rectangle = GetCollisionBox();
				num = (int)num3 * -489379644 ^ -441130339;
				continue;
			case 0u:
				// Re-enters with HomePosition, so the start key is chosen again from the current
				// State.
				ReleaseHangingBar(HomePosition);
				num = (int)num3 * 1464434421 ^ -430649511;
				continue;
			case 20u:
				ChangeAnimation(Actor.ActorState.HHBar, false);
				num = (int)num3 * -136074831 ^ -924466405;
				continue;
			case 17u:
				num = (int)num3 * -12661607 ^ 1417310988;
				continue;
			case 2u:
				OnStep2(b);
				num = (int)num3 * 361818228 ^ -1153575663;
				continue;
			case 4u:
				num = !flag ? -1950851809 : -2102038596;
				continue;
			case 23u:
				num = (b == LeftDirection ? -1585493237 : -1305274737) ^ (int)num3 * -2132891585;
				continue;
			case 1u:
				num = State == Actor.ActorState.HHBar ? -1671953637 : -1037067120;
				continue;
			case 22u:
				Body.Looping = true;
				num = (int)num3 * -115925814 ^ 944311315;
				continue;
			case 8u:
				ChangeAnimation(Actor.ActorState.HHBar, false);
				Body.Effects = GridHelper.ToFlip(b);
				num = (int)num3 * 773677956 ^ -1313496394;
				continue;
			case 13u:
				num = (LastState == Actor.ActorState.ClimbLadder ? 2028344847 : 1698852193) ^ (int)num3 * -210819326;
				continue;
			case 27u:
				num = LastState == Actor.ActorState.ClimbDownLadder ? -522154411 : -1573737004;
				continue;
			case 12u:
				num = (!(b == HomePosition) ? -1991267346 : -1703983168) ^ (int)num3 * -206563921;
				continue;
			case 26u:
				num = (!IsActive ? -785203137 : -282633807) ^ (int)num3 * -1311863489;
				continue;
			case 19u:
				SetTilePosition(Position.X, Position.Y);
				num = -164093420;
				continue;
			case 3u:
				num = (!Body.Looping ? 327780124 : 1298463778) ^ (int)num3 * -309704474;
				continue;
			case 18u:
				SetTilePosition(Position.X, Position.Y);
				num = -468075644;
				continue;
			case 5u:
				// flag stays true unless the previous state was EnterPuzzleFalling. Case 25 also
				// clears it.
				flag = LastState != Actor.ActorState.EnterPuzzleFalling;
				num = (int)num3 * 888546963 ^ 174422557;
				continue;
			case 21u:
				// Registers UpdateBunglerOffset to run when the current animation ends.
				Body.Subscribe(SpriteAnimator.AnimationEvent.End, new System.Action(UpdateBunglerOffset));
				num = (int)num3 * 1140671699 ^ -352302193;
				continue;
			case 6u:
				num = !(b == HomePoint) ? -1689627693 : -443530242;
				continue;
			default:
				return;
			}
		}
	}

	/// <summary>
	/// ReleaseHangingBar calls this with its own b. The body is empty here.
	/// </summary>
	protected virtual void OnStep2(Microsoft.Xna.Framework.Point b)
	{
	}

	/// <summary>
	/// Sets the sprite facing for LeftDirection or HomePoint, and may snap to the tile, realign the
	/// draw offset from the collision box and reset the frame start to 0. It returns true through
	/// case 4 and false through default. UpdateHangingBar uses the result to choose its next step.
	/// </summary>
	protected bool TryFaceDirection(Microsoft.Xna.Framework.Point b)
	{
		bool result = default(bool);
		int num;
		if (b == HomePoint)
		{
			num = State == Actor.ActorState.HHBar ? 520424802 : 2131502154;
		}
		else
		{
			num = 743708547;
		}
		while (true)
		{
			int num2 = num ^ 1464918188;
			uint num3 = (uint)num2;
			switch (num3 % 18u)
			{
			case 9u:
				num = 743708547;
				continue;
			case 12u:
				result = false;
				num = (int)num3 * -1784063729 ^ -856391639;
				continue;
			case 2u:
				Body.Effects = Microsoft.Xna.Framework.Graphics.SpriteEffects.None;
				num = (int)num3 * -120301840 ^ 363535978;
				continue;
			case 5u:
				Body.Effects = Microsoft.Xna.Framework.Graphics.SpriteEffects.FlipHorizontally;
				num = (int)num3 * -206599191 ^ -1120485819;
				continue;
			case 3u:
				num = (b == LeftDirection ? -981232668 : -707332603) ^ (int)num3 * 198422677;
				continue;
			case 8u:
				result = true;
				num = (int)num3 * -1546907626 ^ -36874348;
				continue;
			case 13u:
				SnapToTile();
				num = (int)num3 * 305868285 ^ 339562753;
				continue;
			case 1u:
				num = (Body.Effects == Microsoft.Xna.Framework.Graphics.SpriteEffects.FlipHorizontally ? -1911038639 : -1550234028) ^ (int)num3 * 2031639528;
				continue;
			case 4u:
				return true;
			case 11u:
				num = (!(b == HomePoint) ? -665454356 : -155501048) ^ (int)num3 * 988416948;
				continue;
			case 17u:
				// Aligns the sprite's centre with the left of the collision box. A box at X 40
				// with Body.Center.X of 8 gives DrawOffset.X = 32.
				DrawOffset.X = GetCollisionBox().X - Body.Center.X;
				Body.StartIndex = 0;
				num = (int)num3 * 206386091 ^ 1156666661;
				continue;
			case 0u:
				num = Body.Effects != Microsoft.Xna.Framework.Graphics.SpriteEffects.None ? 1183587680 : 1325806371;
				continue;
			case 14u:
				// Only on a Bungler tile is the centre subtracted; elsewhere the offset equals the
				// box X.
				DrawOffset.X = GetCollisionBox().X - ((CurrentTileType == LodeRunner.Tiles.TileTypes.Bungler) ? Body.Center.X : 0f);
				Body.StartIndex = 0;
				num = 627511299;
				continue;
			case 15u:
				num = State == Actor.ActorState.HHBar ? 520424802 : 2131502154;
				continue;
			case 10u:
				num = !result ? 2131502154 : 72028747;
				continue;
			case 16u:
				result = true;
				num = (int)num3 * 432040673 ^ -1940666902;
				continue;
			case 7u:
				num = (!(b == LeftDirection) ? -289439804 : -1582812507) ^ (int)num3 * -1659692590;
				continue;
			default:
				return false;
			}
		}
	}

	/// <summary>
	/// UpdateHangingBar calls this with its b. The body is empty here.
	/// </summary>
	protected virtual void OnMoveEnd(Microsoft.Xna.Framework.Point b)
	{
	}

	protected virtual void OnTileEnter(Microsoft.Xna.Framework.Point b)
	{
	}
}
