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
		if (this.isPaused || this.input.PointerPosition != this.cameraOffset || this.input.WasLeftClicked() || this.input.WasRightClicked())
		{
			this.input.IsEnabled = true;
			this.cameraOffset = this.input.PointerPosition;
			this.bonusTimer = 5.0;
		}
		if (this.input.IsEnabled)
		{
			this.bonusTimer -= this.GetElapsedGameTime(gameTime).TotalSeconds;
			// After five idle seconds, hides the pointer and rearms the countdown.
			if (this.bonusTimer <= 0.0)
			{
				this.input.IsEnabled = false;
				this.bonusTimer = 5.0;
			}
		}
	}

	private bool IsHoldElapsed(GameTime gameTime, Keys[] keys)
	{
		// A fresh press of either key counts at once. keys needs at least two entries.
		if (this.input.WasKeyPressed(keys[0]) || this.input.WasKeyPressed(keys[1]))
		{
			this.holdTimer = 0f;
			return true;
		}
		// Holding either key repeats every 300 ms.
		if (!this.input.IsKeyDown(keys[0]) && !this.input.IsKeyDown(keys[1]))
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
			// Counts down only while music is enabled but silent, then starts the level's track again.
			this.musicDelay -= (float)this.GetElapsedGameTime(gameTime).Milliseconds;
			if (this.musicDelay <= 0f)
			{
				this.musicDelay = SettingsStore.CurrentSettings.PlayMidi ? 0 : NextInRange(GridHelpers.RandomSource, AudioTrackOffset, 20) * 1000;
				AudioManager.AudioTracks track = this.ChooseAudioTrack();
				// None and other values of 1 or less start no music.
				if ((short)track > 1)
				{
					this.currentTrack = track;
					// Draws above 5 play the variant AudioTrackOffset above the base track.
					if (!SettingsStore.CurrentSettings.PlayMidi && NextInRange(GridHelpers.RandomSource, 1, 11) > 5)
					{
						track = (AudioManager.AudioTracks)((short)track + AudioTrackOffset);
					}
					this.soundPlayer.PlayMusic(track, false);
				}
			}
		}
	}
}
