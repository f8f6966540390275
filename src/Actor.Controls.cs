/*
 * Turns each actor's keyboard and gamepad bindings into a ten-slot button array, turns that array
 * into commands and actions, and packs it into an int and back. UpdateInput compares the current
 * input snapshot with the previous one, so some slots are true only on the frame a binding goes
 * down; it then saves the current snapshot as the previous one. ApplyGravity reads the array, and
 * EncodeInput and DecodeInput carry it as bits 0 to 9 plus a flag in bit 10. Helpers at the end
 * find actors at grid cells and handle state changes.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using LodeRunner.Tiles;

internal abstract partial class Actor
{
	public void UpdateInput()
	{
		// Input is read only while IsInPlay is true and IsActive2 is false; otherwise
		// buttonStates keep their last values.
		if (!this.IsInPlay || this.IsActive2)
		{
			return;
		}
		this.CurrentKeys = this.GetKeyboardState();
		this.CurrentPad = this.GetGamePadState(this.ControllerIndex);
		// Slot 2 is true while binding 2 is held, except when binding 1 is held in both this
		// snapshot and the previous one.
		this.buttonStates[2] = (this.IsBindingDown(true, 2) && (!this.IsBindingDown(true, 1) || !this.IsBindingDown(false, 1)));
		// Slots 3, 0 and 1 are true only on the first frame their binding is down. Slots 4 to 9
		// stay true for as long as the binding is held.
		this.buttonStates[3] = (this.IsBindingDown(true, 3) && !this.IsBindingDown(false, 3));
		this.buttonStates[4] = this.IsBindingDown(true, 4);
		this.buttonStates[5] = this.IsBindingDown(true, 5);
		this.buttonStates[6] = this.IsBindingDown(true, 6);
		this.buttonStates[7] = this.IsBindingDown(true, 7);
		this.buttonStates[8] = this.IsBindingDown(true, 8);
		this.buttonStates[9] = this.IsBindingDown(true, 9);
		this.buttonStates[0] = (this.IsBindingDown(true, 0) && !this.IsBindingDown(false, 0));
		this.buttonStates[1] = (this.IsBindingDown(true, 1) && !this.IsBindingDown(false, 1));
		// The previous snapshots are overwritten only after every comparison; overwriting them
		// earlier would make every first-frame test false.
		this.PreviousKeys = this.CurrentKeys;
		this.PreviousPad = this.CurrentPad;
	}

	protected virtual void ApplyGravity()
	{
		// Command is reset on every call. Later checks overwrite earlier ones, so Right beats
		// Left, Down beats Up, and a blast beats any movement.
		this.Command = Actor.ActorCommand.None;
		if (this.buttonStates[0] && this.CurrentTileType != TileTypes.Bungler)
		{
			this.ApplyTeleport(true);
		}
		if (this.buttonStates[1] && (this.IsActive || !this.IsBlasting()))
		{
			this.OnInteract();
		}
		if (this.buttonStates[2])
		{
			this.OnRelease();
		}
		if (this.buttonStates[3])
		{
			this.OnTileEntered(TileTypes.Bomb);
		}
		if (this.buttonStates[4])
		{
			this.Command = Actor.ActorCommand.Left;
		}
		if (this.buttonStates[6])
		{
			this.Command = Actor.ActorCommand.Right;
		}
		if (this.buttonStates[8])
		{
			this.Command = Actor.ActorCommand.Up;
			// Up becomes command 4 when the sprite is flipped horizontally, and 6 otherwise. This
			// happens only in State 0 or RunInGoo, on a cell that is not solid and is not a
			// Hideout tile.
			if (this.CurrentTileType != TileTypes.Bungler && (this.State == 0 || this.State == Actor.ActorState.RunInGoo) && !this.IsTileSolidAt(this.Position.X, this.Position.Y) && this.Map.GetTileAt(this.Position.X, this.Position.Y) != TileTypes.Hideout)
			{
				this.Command = (Actor.ActorCommand)((this.Body.Effects == SpriteEffects.FlipHorizontally) ? 4 : 6);
			}
		}
		if (this.buttonStates[5])
		{
			this.Command = Actor.ActorCommand.Down;
			// Down uses the same switch, but it tests the cell below (Y + 1) and does not check
			// for Hideout.
			if (this.CurrentTileType != TileTypes.Bungler && (this.State == 0 || this.State == Actor.ActorState.RunInGoo) && !this.IsTileSolidAt(this.Position.X, this.Position.Y + 1))
			{
				this.Command = (Actor.ActorCommand)((this.Body.Effects == SpriteEffects.FlipHorizontally) ? 4 : 6);
			}
		}
		if (this.buttonStates[7])
		{
			this.Command = Actor.ActorCommand.BlastLeft;
		}
		else if (this.buttonStates[9])
		{
			this.Command = Actor.ActorCommand.BlastRight;
		}
	}

	private bool IsBindingDown(bool current, int action)
	{
		// Bindings are stored in blocks of ten per player, selected by GetLives; for example,
		// GetLives 1 and action 3 give index 13.
		int num = this.GetLives() * 10 + action;
		Keys key = SettingsManager.Settings.KeyboardBindings[num];
		Buttons button = SettingsManager.Settings.GamepadBindings[num];
		// The gamepad path also needs the pad to be connected. A button value of 0 never counts as
		// down.
		return (SettingsManager.Settings.PlayerUsingKeyboard[this.GetLives()] && (current ? this.CurrentKeys.IsKeyDown(key) : this.PreviousKeys.IsKeyDown(key))) || (this.GetGamePadState(this.ControllerIndex).IsConnected && SettingsManager.Settings.PlayerUsingGamepad[this.GetLives()] && (button != 0 && this.configService.IsGamePadButtonDown(current ? this.CurrentPad : this.PreviousPad, button)));
	}

	public bool IsButtonPressed(int index)
	{
		return this.buttonStates[index];
	}

	protected void Vibrate(float leftStrength, float rightStrength, float leftTrigger, float rightTrigger, float duration)
	{
		if (this.UsesGamepad())
		{
			this.configService.AddTriggerVibration(this.ControllerIndex, leftStrength, rightStrength, leftTrigger, rightTrigger, duration);
		}
	}

	protected bool IsTriggerBinding(int action)
	{
		if (this.UsesGamepad())
		{
			int index = this.GetLives() * 10 + action;
			// This is true only for a gamepad player whose binding for this action is the left or
			// right trigger.
			return SettingsManager.Settings.GamepadBindings[index] == Buttons.LeftTrigger || SettingsManager.Settings.GamepadBindings[index] == Buttons.RightTrigger;
		}
		return false;
	}

	public bool UsesGamepad()
	{
		return !this.IsActive2 && SettingsManager.Settings.PlayerUsingGamepad[this.GetLives()];
	}

	public virtual int GetLives()
	{
		// The result is used as the player index for bindings. It is 0 online, 1 for the Bungler
		// tile type, and otherwise the tile type's value minus one.
		if (this.Level.GameMode == GameMode.ONLINE)
		{
			return 0;
		}
		if (this.CurrentTileType == TileTypes.Bungler)
		{
			return 1;
		}
		return (int)this.CurrentTileType - 1;
	}

	public bool AnyButtonPressed()
	{
		if (!this.IsActive2)
		{
			for (int i = 0; i < 10; i++)
			{
				if (this.IsButtonPressed(i))
				{
					return true;
				}
			}
		}
		return false;
	}

	public int EncodeInput()
	{
		// Returns 0, meaning no buttons, while IsInPlay is false.
		if (!this.IsInPlay)
		{
			return 0;
		}
		// Bits 0 to 9 copy the button slots. Bit 10 is set if any slot is true while CanAct is
		// true.
		BitArray bitArray = this.CreateBitArray(11);
		for (int i = 0; i < 10; i++)
		{
			this.SetBit(bitArray, i, this.buttonStates[i]);
			if (this.buttonStates[i] && this.CanAct)
			{
				this.SetBit(bitArray, 10, true);
			}
		}
		int[] array = new int[1];
		this.CopyBitsTo(bitArray, array, 0);
		return array[0];
	}

	public void DecodeInput(int input)
	{
		BitArray bits = this.CreateBitArrayFromInts(new int[]
		{
			input
		});
		// A new array replaces the old one, so the states come entirely from the input. Bit 10
		// only ever sets IsInPuzzle; it never clears it.
		this.buttonStates = new bool[10];
		for (int i = 0; i < 10; i++)
		{
			this.buttonStates[i] = this.GetBit(bits, i);
		}
		if (this.GetBit(bits, 10))
		{
			this.IsInPuzzle = true;
		}
	}

	protected virtual void ChangeAnimation(Actor.ActorState state, bool force = false)
	{
		// The old state is saved into LastState before State is overwritten.
		this.LastState = this.State;
		this.State = state;
		this.Stage = TileMapRenderer2.GetBiomeOffset(this.Map.Scene);
	}

	protected bool HasTrappedBunglerAt(int x, int y)
	{
		BunglerActor bungler = null;
		return this.TryGetTrappedBungler(x, y, ref bungler);
	}

	protected bool TryGetTrappedBungler(int x, int y, ref BunglerActor bungler)
	{
		IEnumerator<BunglerActor> enumerator = this.Actors.OfType<BunglerActor>().GetEnumerator();
		try
		{
			while (enumerator.MoveNext())
			{
				BunglerActor candidate = enumerator.Current;
				// This returns the first match in Actors order. It skips bunglers that are
				// disabled, out of play, in this actor's Slot, or stuck in a rope trap. When
				// nothing matches, bungler is left unchanged.
				if (candidate.Location.X == x && candidate.Location.Y == y && candidate.IsEnabled && candidate.IsInPlay && candidate.Slot != this.Slot && candidate.State != Actor.ActorState.StuckInRopeTrap)
				{
					bungler = candidate;
					return true;
				}
			}
		}
		finally
		{
			if (enumerator != null)
			{
				enumerator.Dispose();
			}
		}
		return false;
	}

	protected bool TryGetBunglerAt(int x, int y, out BunglerActor bungler)
	{
		IEnumerator<BunglerActor> enumerator = this.Actors.OfType<BunglerActor>().GetEnumerator();
		try
		{
			while (enumerator.MoveNext())
			{
				BunglerActor candidate = enumerator.Current;
				// Unlike TryGetTrappedBungler, this applies no state filters. It sets bungler to
				// null when no bungler is at the cell.
				if (candidate.Location.X == x && candidate.Location.Y == y)
				{
					bungler = candidate;
					return true;
				}
			}
		}
		finally
		{
			if (enumerator != null)
			{
				enumerator.Dispose();
			}
		}
		bungler = null;
		return false;
	}

	protected bool IsOccupied(int x, int y)
	{
		using (List<Actor>.Enumerator enumerator = this.Actors.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				Actor actor = enumerator.Current;
				// Only actors with IsInPlay true count as occupying a cell.
				if (actor.Location.X == x && actor.Location.Y == y && actor.IsInPlay)
				{
					return true;
				}
			}
		}
		return false;
	}

	public virtual void ApplyTeleport(bool immediate = true)
	{
	}

	public void SetActiveState(bool active, bool disabled)
	{
		this.IsActive = active;
		this.IsDisabled = disabled;
	}

	protected virtual void ResetState()
	{
		this.FrameCount = 0;
		this.Snapshot.Reset();
		this.Command = Actor.ActorCommand.None;
	}

	protected virtual void EnterTrapState()
	{
		// Tile position, InitialPosition and Position are all set to NextTile.
		this.SetTilePosition(this.NextTile.X, this.NextTile.Y);
		this.InitialPosition = new Point(this.NextTile.X, this.NextTile.Y);
		this.Position = this.InitialPosition;
	}

	public virtual void FinishBurial()
	{
		// Burial continues only if the actor can fall or has been eaten by a bungler. After that,
		// an active actor in TeleportTransmit on a passable cell transmits; all other cases go to
		// HandleBlast.
		if (!this.CanFall() && this.State != Actor.ActorState.EatenByBungler)
		{
			return;
		}
		if (this.IsActive && this.State == Actor.ActorState.TeleportTransmit && this.CanPassAt(this.Position.X, this.Position.Y))
		{
			this.TransmitTeleport();
			return;
		}
		this.HandleBlast();
	}
}
