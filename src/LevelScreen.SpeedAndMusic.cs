/*
 * Runs the level screen's per-frame input and music housekeeping. HandleInput and HandleSpeedKeys
 * read inputState and mostly turn key presses into commands via SendPacket instead of changing
 * state directly. UpdateCursor hides the mouse cursor after five idle seconds. UpdateMusic and
 * ResetMusic share the midiTimerMs countdown and currentTrack, with GetLevelTrack choosing which
 * track belongs to the level. IsKeyRepeating keeps one holdMilliseconds counter for every key pair
 * it is asked about.
 */
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using System;

internal partial class LevelScreen : DrawableGameComponent, IUpdatable, IRestartable, ILevelListener, IPausable {
    private void HandleInput(GameTime b) {
        if (session.IsEnabled && !session.IsHidden) {
            // Shortcuts are skipped online unless the lobby flag is set; the same gate guards
            // HandleSpeedKeys.
            if (session.CurrentPhase != GameMode.ONLINE || gameServices.Lobby._4HA) {
                if (inputState.IsPlatformModifierDown()) {
                    if (inputState.WasKeyJustPressed(Keys.OemOpenBrackets)) {
                        NavigateLevel(false);
                    }
                    if (inputState.WasKeyJustPressed(Keys.OemCloseBrackets)) {
                        NavigateLevel(true);
                    }
                    if (inputState.WasKeyJustPressed(Keys.G)) {
                        OnGameStateChanged(this, EventArgs.Empty);
                    }
                }
                _m6(b);

                if (SettingsManager.IsLocked) {
                    if (session.CurrentPhase != GameMode.ONLINE && inputState.IsPlatformModifierDown() && inputState.WasKeyJustPressed(Keys.F3)) {
                        isGridVisible = !isGridVisible;
                        if (session.CurrentPhase == GameMode.MULTIPLAYER) {
                            FindCell(TileTypes.WesReckless)._Zg = isGridVisible;
                        }
                        UpdateCellStates(!isGridVisible);
                    }

                    if (isGridVisible && inputState.WasKeyJustPressed(Keys.Tab)) {
                        UpdateCellStates(false);
                    }

                    if (inputState.IsPlatformModifierDown() && inputState.WasKeyJustPressed(Keys.F4)) {
                        SendPacket(GameCommand.RemoveBunglers);
                    }

                    // Modifier+F6 here resets speed to 1, which is why HandleSpeedKeys ignores
                    // speed changes while the modifier is held.
                    if (session.CurrentPhase != GameMode.ONLINE && inputState.IsPlatformModifierDown() && inputState.WasKeyJustPressed(Keys.F6)) {
                        isSpeedBoosted = !isSpeedBoosted;
                        session.Speed = decimal.One;
                    }

                    if (inputState.IsPlatformModifierDown() && inputState.WasKeyJustPressed(Keys.F7)) {
                        SendPacket(GameCommand.CollectAllGold, TileTypes.None, 0, 0);
                    }

                    if (!session.IsCustom && inputState.IsPlatformModifierDown() && inputState.WasKeyJustPressed(Keys.F8)) {
                        // Phase 0 with a key advances activeLevel instead of solving the puzzle;
                        // e.g. level 193 gives 194, and if that exceeds TileCode it becomes 151.
                        if ((int)session.CurrentPhase == 0 && session.HasKey) {
                            activeLevel = level.Level + 1;
                            if (activeLevel > session.TileCode && activeLevel == 194) {
                                activeLevel = 151;
                            }
                            deathCount++;
                        } else {
                            SendPacket(GameCommand.AutoCompletePuzzle);
                        }
                    }
                }
            }
        }
    }

    private void UpdateCursor(GameTime b) {

        // Any mouse movement, held button or pause keeps the cursor visible and restarts the
        // five-second idle countdown.
        if (isPaused || inputState.MousePosition != lastMousePosition || inputState.IsLeftClickHeld() || inputState.IsRightClickHeld()) {
            inputState.IsCursorDrawn = true;
            lastMousePosition = inputState.MousePosition;
            countdownSeconds = 5;
        } else if (inputState.IsCursorDrawn) {
            #region AFK
            // Only counts down while the cursor is still drawn, so an already hidden cursor stays
            // hidden without further work.
            countdownSeconds -= GetElapsedGameTime(b).TotalSeconds;
            if (countdownSeconds <= 0) {
                inputState.IsCursorDrawn = false;
                countdownSeconds = 5;
            }
            #endregion
        }

    }

    private void HandleSpeedKeys(GameTime b) {
        if (!isPaused || SettingsManager.IsAllowed) {
            if (session.CurrentPhase != GameMode.ONLINE || gameServices.Lobby._4HA) {
                // @as is a step of 0.05 (scale 2); by stays zero unless a key or scroll asks for a
                // change.
                decimal by = default,
                        @as = new decimal(5, 0, 0, false, 2);

                #region Game Speed
                // The F5 guard stops key presses at 0.05, while scroll down below may take speed
                // from 0.05 to 0.
                if (session.Speed > @as && IsKeyRepeating(b, Keys.F5, SettingsManager.Settings.DecreaseSpeed)) {
                    by = -@as;
                }
                if (SettingsManager.IsAllowed && inputState.IsScrollDown() && session.Speed > decimal.Zero) {
                    by = -@as;
                }
                // Checked last, so an increase wins when both directions fire in one frame; speed
                // cannot pass 1.00 this way.
                if (session.Speed < decimal.One && (IsKeyRepeating(b, Keys.F6, SettingsManager.Settings.IncreaseSpeed) || (SettingsManager.IsAllowed && inputState.IsScrollUp()))) {
                    by = @as;
                }
                #endregion

                // Raising from zero is applied locally and saved to settings rather than sent as a
                // command.
                if (SettingsManager.IsAllowed && by > decimal.Zero && session.Speed == decimal.Zero) {
                    SetGameSpeed(by);
                } else if (!inputState.IsPlatformModifierDown()) {
                    if (by != decimal.Zero) {
                        // Sends the target, not the delta; e.g. speed 0.50 with F5 sends 0.45.
                        SendPacket(GameCommand.AdjustSpeed, session.Speed + by);
                    }
                    if (inputState.WasKeyJustPressed(Keys.F7)) {
                        // Plain F7 jumps to speed 0.45; modifier+F7 is handled in HandleInput
                        // instead.
                        SendPacket(GameCommand.AdjustSpeed, new decimal(45, 0, 0, false, 2));
                    }
                }
            }
        }
    }

    private bool IsKeyRepeating(GameTime b, params Keys[] @as) {
        // Needs at least two keys; the first press fires at once and resets the hold timer.
        if (inputState.WasKeyJustPressed(@as[0]) || inputState.WasKeyJustPressed(@as[1])) {
            holdMilliseconds = 0;
            return true;
        } else if (inputState.IsKeyDown(@as[0]) || inputState.IsKeyDown(@as[1])) {
            // While held, fires again each time accumulated hold time passes 300 ms, then starts
            // counting again.
            holdMilliseconds += GetElapsedGameTime(b).Milliseconds;
            if (holdMilliseconds > 300) {
                holdMilliseconds = 0;
                return true;
            }
        }
        return false;
    }

    private void SetGameSpeed(decimal b) {
        // Stores the value in both the session and the saved settings.
        SettingsManager.Settings.GameSpeed = session.Speed = b;
    }

    #region Sample

    private void RequestPosition(int b, int @as) {
        PositionRequest by = new PositionRequest();
        by._0I = this;
        by._y6 = b;
        by._EV = @as;
        // The request object carries this screen and the coordinates so its callback can act on
        // each point that UpdateNeighbors reports.
        level.UpdateNeighbors(by._y6, by._EV, new Action<Point>(by._54));
    }

    private void UpdateMusic(GameTime b) {
        // Only schedules a track when music is enabled and nothing is playing already.
        if (SettingsManager.Settings.PlayMusic && !Audio.IsMusicPlaying()) {
            AudioManager.AudioTracks by;
            midiTimerMs -= GetElapsedGameTime(b).Milliseconds;
            if (midiTimerMs <= 0) {
                // Next wait is zero with MIDI on, otherwise a random number of seconds from
                // NextRandomInRange(CellPadding, 20) times 1000.
                midiTimerMs = SettingsManager.Settings.PlayMidi ? 0 : NextRandomInRange(GridHelper.Rng, CellPadding, 20) * 1000;
                by = GetLevelTrack();

                // Track values of 0 or 1 are never played from here.
                if ((short)by > 1) {
                    currentTrack = by;
                    // Without MIDI, a draw above 5 switches to the variant track offset by
                    // CellPadding.
                    if (!SettingsManager.Settings.PlayMidi && NextRandomInRange(GridHelper.Rng, 1, 11) > 5) {
                        by = (AudioManager.AudioTracks)((short)by + CellPadding);
                    }
                    Audio.PlayMusic(by, false);
                }
            }
        }
    }
    private void ResetMusic() {
        Audio.StopAllSounds();
        AudioManager.AudioTracks @as = GetLevelTrack();

        if (@as == AudioManager.AudioTracks.None) {
            Audio.StopMusic();
        } else if (Audio.CurrentTrack != @as && currentTrack != @as && (short)Audio.CurrentTrack != (short)((short)@as + CellPadding)) {
            currentTrack = @as;

            // Resetting the timer lets UpdateMusic start the new track once no music is playing.
            midiTimerMs = SettingsManager.Settings.PlayMidi ? 0 : NextRandomInRange(GridHelper.Rng, CellPadding, 20) * 1000;
        }
    }

    private AudioManager.AudioTracks GetLevelTrack() {
        if (SettingsManager.Settings.PlayMidi && isBusy) {
            return AudioManager.AudioTracks.None;
        } else if ((short)level.Audio == 0) {
            if ((short)level.Scene >= 1200) {
                return AudioManager.AudioTracks.None;
            }
            return (AudioManager.AudioTracks)((short)level.Scene + 1000);
        }
        return level.Audio;
    }

    #endregion

    private bool CanAutoSaveReplay => (SettingsManager.Settings.AutoSaveReplays || session.IsDirty) && !session.IsHidden;

    private void RequestPause(bool b) {
        TileTypes @as = TileTypes.None;
        if (IsEnabled()) {
            // Online, the local player's tile value goes with the pause command; other modes send
            // 0.
            @as = session.CurrentPhase == GameMode.ONLINE ? (TileTypes)session.FindTileByKey(gameServices.LocalActorNumber)._xT : (TileTypes)0;
            SendPacket(GameCommand.PauseGame, b, @as);
        }
    }
}
