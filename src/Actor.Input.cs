/*
 * Turns each player's keyboard and gamepad bindings into a ten-slot ButtonStates array and then
 * into actor actions and handlers. UpdateInput fills the array once per frame, and UpdateMovement2
 * reads it. The array can also be packed into an int and unpacked from one: NextRandom packs it
 * and LoadButtonStates unpacks it. The rest of the file covers tile-occupancy queries over Actors,
 * draw-offset alignment for sprites, state and spawn resets, and rumble gated on gamepad use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

abstract partial class Actor {

    #region Returns Whether This Entity Uses A Gamepad.
    
    public bool UsesGamepad()
    {
        if(!IsFrozen2)
        {
            return SettingsStore.CurrentSettings.PlayerUsingGamepad[GetPlayerIndex()];
        }
        
        return false;
    }
    #endregion Returns Whether This Entity Uses A Gamepad.

    #region Returns The Player's Index.

    /// <summary>
    /// Online play always uses slot 0. Otherwise a Bungler takes slot 1 and every other type uses
    /// its enum value minus one. This slot selects the settings rows and the block of ten bindings.
    /// </summary>
    public virtual int GetPlayerIndex()
    {
        if(Board.NetworkMode == ConnectionState.ONLINE)
        {
            return 0;
        }

        switch(TileType)
        {
            case TileTypes.Bungler:
                return 1;
            
            default:
                return (int)TileType - 1;	
        }
    }
    #endregion Returns The Player's Index.
    
    #region Is Any Button Down. 
    
    public bool IsAnyButtonPressed()
    {
        if(IsFrozen2)
        {
            return false;
        }
        
        for(int index = 0; index < 10; index++)
        {
            if(IsButtonDown(index))
            {
                return true;
            }
        }
        
        return false;
    }
    #endregion Is Any Button Down.

    #region Save The Key Down List.

    /// <summary>
    /// Bits 0-9 hold the buttons and bit 10 is set when any button is pressed while CanMove2 holds.
    /// For example, buttons 4 and 8 pressed with CanMove2 set give 16 + 256 + 1024 = 1296. An actor
    /// that is not busy yields 0.
    /// </summary>
    public int NextRandom()
    {
        if(!IsBusy)
        {
            return 0;
        }

        var bits = new BitArray(11);

        for(int index = 0; index < 10; index++)
        {
            bits.Set(index, ButtonStates[index]);

            if(ButtonStates[index] && CanMove2)
            {
                bits.Set(10, true);
            }
        }
        
        var packed = new int[1];
        bits.CopyTo(packed, 0);
        
        return packed[0];
    }
    #endregion Save The Key Down List.

    #region Load The Key Down List.

    /// <summary>
    /// Replaces ButtonStates with a fresh array, so IsButtonDown afterwards reports the loaded bits
    /// rather than live input. Bit 10 only ever sets IsDead3 and never clears it.
    /// </summary>
    public void LoadButtonStates(int packedStates)
    {
        var bits = new BitArray(new int[] { packedStates });
        
        ButtonStates = new bool[10];
        
        for(int index = 0; index < 10; index++)
        {
            ButtonStates[index] = bits.Get(index);
        }
        
        if(bits.Get(10))
        {
            IsDead3 = true;
        }
    }
    #endregion Load The Key Down List.





    /**********************************************
    * SET STATE
    *********************************************/
    protected virtual void SetState(ActorState newState, bool force = false)
    {
        // PreviousState is captured before State is overwritten, so callers can compare the old
        // and new states after the change.
        PreviousState = State;
        State = newState;
        StateDuration = ThemeRenderer.GetThemeOffset(Map.Style);
    }

    protected bool HasBunglerAt(int x, int y)
    {
        BunglerController bungler = null;

        return HasBunglerAt(x, y, ref bungler);
    }

    /// <summary>
    /// Returns the first match only. It skips this actor itself, inactive or idle Bunglers, and
    /// Bunglers caught in a rope trap. found is left untouched when nothing matches.
    /// </summary>
    protected bool HasBunglerAt(int x, int y, ref BunglerController found)
    {
        foreach(BunglerController bungler in Actors.OfType<BunglerController>())
        {
            if((bungler.Position2.X == x) && (bungler.Position2.Y == y) && bungler.IsActive && (bungler.ActorId != ActorId) && (bungler.State != ActorState.StuckInRopeTrap) && bungler.IsBusy)
            {
                found = bungler;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Unlike HasBunglerAt, this does not exclude the calling actor, so its own tile counts when it
    /// is busy.
    /// </summary>
    protected bool HasActorAt(int x, int y)
    {
        foreach(Actor actor in Actors)
        {
            if((actor.Position2.X == x) && (actor.Position2.Y == y) && actor.IsBusy)
            {
                return true;
            }
        }

        return false;
    }

    public virtual void SetHanging(bool hanging) { }

    public void SetMovementFlags(bool isAirborne, bool isDead, bool isFalling)
    {
        IsAirborne = isAirborne;
        IsDead = isDead;
        IsFalling = isFalling;
    }

	protected virtual void ResetAnimation()
	{
	    FrameCount = 0;
	    
	    Animation.Reset();
	    
        Action = ActorAction.None;
	}
	
	
	/**********************************************
	* RESET TO SPAWN POINT
	*********************************************/
	protected virtual void ResetPosition2()
	{
        // Position is set from SpawnTile, and Point is a struct, so Position and SpawnTile end up
        // as separate copies.
        SetPosition(SpawnPoint.X, SpawnPoint.Y);
        SpawnTile = new Point(SpawnPoint.X, SpawnPoint.Y);
        Position = SpawnTile;
	}
	
    #region Align Draw Offset To Direction.

    /// <summary>
    /// Writes only one axis per call: X for Down2 and DownDirection, Y for Exit and Home. The other
    /// axis keeps its earlier value, and a direction matching none of these leaves DrawOffset
    /// unchanged. For example, Down2 unflipped with offset 0, origin.X 8, frame.X 0 and width 16
    /// gives 0 - (8 + 0 + 16) + 16 = -8.
    /// </summary>
    protected void AlignDrawOffset(Point direction, float offset)
    {
        var origin = Sprite.OriginPosition;
        var frame = Sprite.GetCurrentFrameRect();

        if(direction == Down2)
        {
            if(Sprite.Effects != SpriteEffects.None)
            {
                DrawOffset.X = offset - (GridHelpers.TileSize + (int)-origin.X + -frame.X + -frame.Width);
            }
            else
            {
                DrawOffset.X = offset - ((int)origin.X + frame.X + frame.Width);
                DrawOffset.X += frame.Width;
            }
        }
        else if(direction == DownDirection)
        {
            if(Sprite.Effects == SpriteEffects.None)
            {
                DrawOffset.X = offset - ((int)origin.X + frame.X + frame.Width);
            }
            else
            {
                DrawOffset.X = offset - (GridHelpers.TileSize + (int)-origin.X + -frame.X + -frame.Width);
                DrawOffset.X -= frame.Width;
            }
        }
        else if(direction == Exit)
        {
            DrawOffset.Y = offset - ((int)origin.Y + frame.Y + frame.Height);
        }
        else if(direction == Home)
        {
            DrawOffset.Y = offset - ((int)origin.Y + frame.Y);
        }
    }
    #endregion Align Draw Offset To Direction.

    #region Apply Button Actions.
    
    /// <summary>
    /// Action is cleared first and then overwritten in a fixed order: 4, 6, 8, 5, 7, 9. When
    /// several buttons are held, the later one wins, so BlastRight beats BlastLeft, which beats
    /// Down, Up, Right and Left. Buttons 0-3 call their handlers independently of Action.
    /// </summary>
    protected virtual void UpdateMovement2()
    {
        Action = ActorAction.None;
        
        if(ButtonStates[0])
        {
            if(TileType != TileTypes.Bungler)
            {
                SetHanging(false);
            }
        }

        if(ButtonStates[1])
        {
            if(IsAirborne || !IsBlasted())
            {
                OnReset();
            }
        }

        if(ButtonStates[2])
        {
            OnLand();
        }

        if(ButtonStates[3])
        {
            OnTileChanged(TileTypes.Bomb);
        }

        if(ButtonStates[4])
        {
            Action = ActorAction.Left;
        }

        if(ButtonStates[6])
        {
            Action = ActorAction.Right;
        }

        if(ButtonStates[8])
        {
            Action = ActorAction.Up;

            // While a non-Bungler is running on an unblocked tile that is not a Hideout, Up
            // becomes a step in the facing direction. A horizontally flipped sprite means Left.
            if((TileType != TileTypes.Bungler) && ((State == ActorState.Run) || (State == ActorState.RunInGoo)) && !IsBlockedAt(Position.X, Position.Y) && (Map.GetTileTypeAt(Position.X, Position.Y) != TileTypes.Hideout))
            {
                Action = Sprite.Effects == SpriteEffects.FlipHorizontally ? ActorAction.Left : ActorAction.Right;
            }
        }

        if(ButtonStates[5])
        {
            Action = ActorAction.Down;

            // Down follows the same rule, but the check is on the tile below (Y + 1) rather than
            // the current tile.
            if((TileType != TileTypes.Bungler) && ((State == ActorState.Run) || (State == ActorState.RunInGoo)) && !IsBlockedAt(Position.X, Position.Y + 1))
            {
                Action = Sprite.Effects == SpriteEffects.FlipHorizontally ? ActorAction.Left : ActorAction.Right;
            }
        }

        if(ButtonStates[7])
        {
            Action = ActorAction.BlastLeft;
        }

        if(ButtonStates[9])
        {
            Action = ActorAction.BlastRight;
        }
    }
    #endregion Apply Button Actions.
    
    #region Check Key Down.

    /// <summary>
    /// Bindings are stored as ten per player, so player 1 button 3 reads index 13. The keyboard
    /// counts only if the player has it enabled. The gamepad counts only if it is enabled and the
    /// controller is connected right now, even when checking the previous frame. A pad binding of 0
    /// is treated as unbound.
    /// </summary>
    private bool IsBindingDown(bool current, int button)
    {
        int                         player      = GetPlayerIndex();
        int                         index       = (player * 10) + button;
        bool                        keyDown     = false;
        bool                        padDown     = false;
        Keys                        key         = SettingsStore.CurrentSettings.KeyboardBindings[index];


        if(SettingsStore.CurrentSettings.PlayerUsingKeyboard[player])
        {
            keyDown = current ? CurrentKeyboard.IsKeyDown(key) : PreviousKeyboard.IsKeyDown(key);
        }

        if(!SettingsStore.CurrentSettings.PlayerUsingGamepad[player])
        {
            return keyDown;
        }

        if(!GamePad.GetState(ControllerIndex).IsConnected)
        {
            return keyDown;
        }

        Buttons padButton = SettingsStore.CurrentSettings.GamepadBindings[index];

        padDown = input.IsButtonActive((current ? CurrentGamePad : PreviousGamePad), padButton);

        if(padButton == 0)
        {
            padDown = false;
        }
        
        return keyDown | padDown;
    }

    /// <summary>
    /// Returns the stored state from the last UpdateInput or LoadButtonStates, not a live read of
    /// the devices.
    /// </summary>
    public bool IsButtonDown(int button)
    {
        return ButtonStates[button];
    }
    #endregion Check Key Down.

    #region Rumble.

    protected void ApplyInput(float leftMotor, float rightMotor, float duration, float fadeIn, float fadeOut)
    {
        if(UsesGamepad())
        {
            input.AddRumble(ControllerIndex, leftMotor, rightMotor, duration, fadeIn, fadeOut);
        }
    }
    #endregion Rumble.

    #region Is The Binding A Trigger.

    /// <summary>
    /// Reports whether this player's binding for the button is the left or right trigger. It always
    /// returns false when the actor doesn't use a gamepad.
    /// </summary>
    protected bool IsGamepadBindingActive(int button)
    {
        if(UsesGamepad())
        {
            int index = (GetPlayerIndex() * 10) + button;

            return (SettingsStore.CurrentSettings.GamepadBindings[index] == Buttons.LeftTrigger) || (SettingsStore.CurrentSettings.GamepadBindings[index] == Buttons.RightTrigger);
        }

        return false;
    }
    #endregion Is The Binding A Trigger.
    
    #region Get Key Down.
    
    /// <summary>
    /// Buttons 0, 1 and 3 fire only on the frame they go down. Buttons 4-9 report while held. While
    /// the actor is idle or frozen, nothing updates and the previous snapshots stay from the last
    /// active frame.
    /// </summary>
    public void UpdateInput()
    {
        if(IsBusy && !IsFrozen2)
        {
            CurrentKeyboard = Keyboard.GetState();
            CurrentGamePad = GamePad.GetState(ControllerIndex);

            ButtonStates[0]              = IsBindingDown(true, 0) && !IsBindingDown(false, 0);

            ButtonStates[1]              = IsBindingDown(true, 1) && !IsBindingDown(false, 1);

            // Button 2 counts while held, unless button 1 has been held through both this frame
            // and the last.
            ButtonStates[2]              = IsBindingDown(true, 2) && (!IsBindingDown(true, 1) || !IsBindingDown(false, 1));

            ButtonStates[3]              = IsBindingDown(true, 3) && !IsBindingDown(false, 3);

            ButtonStates[4]              = IsBindingDown(true, 4);
            
            ButtonStates[5]              = IsBindingDown(true, 5);
            
            ButtonStates[6]              = IsBindingDown(true, 6);
            
            ButtonStates[7]              = IsBindingDown(true, 7);
            
            ButtonStates[8]              = IsBindingDown(true, 8);
            
            ButtonStates[9]              = IsBindingDown(true, 9);

            // The snapshots must be saved after all the reads above, because each
            // IsBindingDown(false, ...) call depends on the previous frame's state.
            PreviousKeyboard = CurrentKeyboard;
            PreviousGamePad = CurrentGamePad;  
        }
    }
    #endregion Get Key Down.
}
