using LodeRunner;
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

internal partial class Level2 : DrawableGameComponent, IRenderable, IUpdatable, IResettable, ILevelHost
{
	private void UpdateRestart(GameTime gameTime)
	{
		// Any of these inputs shows the pointer and restarts the five-second idle countdown. The
		// stored position is what the next frame compares against to detect movement.
		if (this.isPaused || this.clock.PointerPosition != this.cameraOffset || this.clock.IsMiddleButtonHeld() || this.clock.IsRightTriggerHeld())
		{
			this.clock.IsEnabled = true;
			this.cameraOffset = this.clock.PointerPosition;
			this.bonusTimer = 5.0;
		}
		if (this.clock.IsEnabled)
		{
			this.bonusTimer -= this.GetElapsedGameTime(gameTime).TotalSeconds;
			// After five idle seconds, hides the pointer and rearms the countdown.
			if (this.bonusTimer <= 0.0)
			{
				this.clock.IsEnabled = false;
				this.bonusTimer = 5.0;
			}
		}
	}

	private bool IsHoldElapsed(GameTime gameTime, Keys[] keys)
	{
		// A release of either key counts as a press. keys needs at least two entries.
		if (this.clock.WasKeyReleased(keys[0]) || this.clock.WasKeyReleased(keys[1]))
		{
			this.holdTimer = 0f;
			return true;
		}
		if (!this.clock.WasKeyReleased(keys[0]) && !this.clock.WasKeyReleased(keys[1]))
		{
			return false;
		}
		this.holdTimer += (float)this.GetElapsedGameTime(gameTime).Milliseconds;
		if (this.holdTimer > 300f)
		{
			this.holdTimer = 0f;
			return true;
		}
		return false;
	}

	private void ApplySpeed(decimal speed)
	{
		// Writes the speed to both settings and session state so they agree.
		SettingsStore.CurrentSettings.GameSpeed = (this.state.Speed = speed);
	}

	private void UpdateMusic(GameTime gameTime)
	{
		if (SettingsStore.CurrentSettings.PlayMusic && !this.soundPlayer.IsMusicPlaying())
		{
			// Counts down only while music is enabled but silent.
			this.musicDelay -= (float)this.GetElapsedGameTime(gameTime).Milliseconds;
		}
	}
}
