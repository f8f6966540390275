/*
 * Reads input for a running level on each update and turns it into local state changes or network
 * commands, and draws a debug overlay of state text and actor contact markers. UpdateLevel first
 * records the grid cell under the pointer, and DrawDebugOverlay later uses that cell to list its
 * actors and outline it. UpdateLevel returns early in two cases: while state.IsVisible holds, and
 * when another dialog is on top or the scene is inactive. Only past both checks do pause, speed,
 * frame processing and the shortcut keys run. Online play sends shared actions through
 * SendNetworkMessage instead of changing state directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

internal partial class Level2 : DrawableGameComponent, IRenderable, IUpdatable, IResettable, ILevelHost
{
    /// <summary>
    /// Writes the debug readout and draws the contact markers of every actor
    /// </summary>
    private void DrawDebugOverlay()
    {
        // Nothing is queued or drawn unless SettingsStore.UseLoadingFlag is set, and the same flag
        // also gates the Shift cheat keys in UpdateLevel.
        if (!SettingsStore.UseLoadingFlag)
            return;

        ColoredTextQueue.EnqueueRed(string.Format("Current Key: {0}", currentKey));
        if (state.IsVisible)
            ColoredTextQueue.EnqueueRed(string.Format("Message Queues: {0}", messageQueues.Count));
        ColoredTextQueue.EnqueueRed(string.Format("Player Tile: {0}", playerTile));
        ColoredTextQueue.EnqueueRed(string.Concat("Play Sounds: ", state.QuirksMode.ToString(CultureInfo.InvariantCulture)));
        ColoredTextQueue.EnqueueRed(string.Concat("Paused: ", state.IsPaused.ToString(CultureInfo.InvariantCulture)));
        ColoredTextQueue.EnqueueRed(string.Concat("Locked: ", isLocked.ToString(CultureInfo.InvariantCulture)));
        // Rounded to one decimal, so 12.345 shows as 12.3.
        ColoredTextQueue.EnqueueRed(string.Format("Time Bonus: {0}", Math.Round(bonusTimer, 1)));
        ColoredTextQueue.EnqueueRed(string.Concat("Speed: ", state.Speed.ToString(CultureInfo.InvariantCulture), "x"));
        ColoredTextQueue.EnqueueRed(string.Concat("Music Delay: ", musicDelay.ToString(CultureInfo.InvariantCulture)));
        ColoredTextQueue.EnqueueRed(string.Format("Cursor: {0}", cursor));
        ColoredTextQueue.EnqueueRed(string.Format("Cursor Position: {0}", CursorPosition));
        ColoredTextQueue.EnqueueRed(string.Format("Active: {0}  Bombs: {1}", activeCount, bombCount));

        //
        // Contents of the cell under the mouse
        //
        if (GridHelpers.BoardBounds.Contains(input.PointerPosition))
        {
            List<string> lines = new List<string>();
            foreach (Actor actor in Entities)
            {
                // playerTile is the pointer cell set in UpdateLevel, so this lists each actor
                // standing in that cell, followed by its carried tile when that is not None.
                if (actor.Position2 == playerTile)
                {
                    lines.Add(actor.ToString());
                    if (actor.Tile != TileTypes.None)
                        lines.Add(actor.Tile.ToString());
                }
            }
            // The level's own description of the cell is appended after any actors.
            lines.Add(level.DescribeCell(playerTile.X, playerTile.Y));

            if (lines.Count > 0)
            {
                // An empty entry separates the cell listing from the readout above.
                ColoredTextQueue.EnqueueRed(string.Empty);
                foreach (string line in lines)
                    ColoredTextQueue.EnqueueRed(line);
            }
        }

        //
        // Actor bounds and contact markers
        //
        foreach (Actor actor in Entities)
        {
            // Bunglers are outlined red and other actors green, and a Bungler whose Tile is not
            // None turns yellow.
            Color color = actor.TileType == TileTypes.Bungler ? Color.IndianRed : Color.LimeGreen;
            if (actor.TileType == TileTypes.Bungler && actor.Tile != TileTypes.None)
                color = Color.Yellow;

            effectBatch.DrawBorder(renderer, actor.GetBounds(), false, 1, color);
            Rectangle bounds = actor.GetBounds();
            // Each marker turns yellow while the actor reports that direction as held, and
            // otherwise takes the outline color.
            Func<int, Color> marker = direction => actor.IsButtonDown(direction) ? Color.Yellow : color;

            // Markers sit in numeric keypad layout: 7, 8 and 9 along the top edge, 4 and 6 at the
            // middle of the sides, and 1, 2 and 3 along the bottom. Each corner is drawn as two
            // short strokes forming an L.
            effectBatch.FillRectangle(renderer, new Rectangle(bounds.Left, bounds.Top, 2, 1), marker(7));
            effectBatch.FillRectangle(renderer, new Rectangle(bounds.Left, bounds.Top, 1, 2), marker(7));
            effectBatch.FillRectangle(renderer, new Rectangle(bounds.X + bounds.Width / 2 - 1, bounds.Top, 2, 1), marker(8));
            effectBatch.FillRectangle(renderer, new Rectangle(bounds.Right - 2, bounds.Top, 2, 1), marker(9));
            effectBatch.FillRectangle(renderer, new Rectangle(bounds.Right - 1, bounds.Top, 1, 2), marker(9));
            effectBatch.FillRectangle(renderer, new Rectangle(bounds.X, bounds.Y + bounds.Height / 2 - 1, 1, 2), marker(4));
            // The centre marker for 5 falls back to transparent rather than the outline color, so
            // it only shows while pressed.
            effectBatch.FillRectangle(renderer, new Rectangle(bounds.Center.X - 1, bounds.Center.Y - 1, 2, 2), actor.IsButtonDown(5) ? Color.Yellow : Color.Transparent);
            effectBatch.FillRectangle(renderer, new Rectangle(bounds.Right - 1, bounds.Y + bounds.Height / 2 - 1, 1, 2), marker(6));
            effectBatch.FillRectangle(renderer, new Rectangle(bounds.Left, bounds.Bottom - 1, 2, 1), marker(1));
            effectBatch.FillRectangle(renderer, new Rectangle(bounds.Left, bounds.Bottom - 2, 1, 2), marker(1));
            effectBatch.FillRectangle(renderer, new Rectangle(bounds.X + bounds.Width / 2 - 1, bounds.Bottom - 1, 2, 1), marker(2));
            effectBatch.FillRectangle(renderer, new Rectangle(bounds.Right - 2, bounds.Bottom - 1, 2, 1), marker(3));
            effectBatch.FillRectangle(renderer, new Rectangle(bounds.Right - 1, bounds.Bottom - 2, 1, 2), marker(3));
        }

        if (GridHelpers.BoardBounds.Contains(input.PointerPosition))
        {
            // Grid cells count from 1, hence the minus one. With cell (3, 2), a tile size of 16
            // and the board at (8, 8), the highlight's corner is (2*16+8, 1*16+8) = (40, 24).
            Point selectedTile = new Point((playerTile.X - 1) * GridHelpers.TileSize + GridHelpers.BoardBounds.X, (playerTile.Y - 1) * GridHelpers.TileSize + GridHelpers.BoardBounds.Y);
            effectBatch.DrawBorder(renderer, new Rectangle(selectedTile.X, selectedTile.Y, GridHelpers.TileSize, GridHelpers.TileSize), true, 22, Color.WhiteSmoke * 0.6f);
        }

        if (state.CurrentLevel == ConnectionState.ONLINE)
        {
            ColoredTextQueue.EnqueueRed(string.Empty);
            ColoredTextQueue.EnqueueRed(string.Format("Random Seed: {0}", photonClient.RandomSeed));
            // Byte counts are divided by 1024 and rounded with Math.Round's default
            // round-half-to-even rule, so 1536 bytes shows 2KB and 2560 bytes also shows 2KB.
            ColoredTextQueue.EnqueueRed(string.Format("Networking In: {0}KB   Out: {1}KB", Math.Round(photonClient.BytesIn / 1024d, 0), Math.Round(photonClient.BytesOut / 1024d, 0)));
            ColoredTextQueue.EnqueueRed(string.Format("Round Trip: {0}", photonClient.RoundTripTime));
            ColoredTextQueue.EnqueueRed(string.Format("Checksum Slot: {0}", checksumSlot));
        }
    }

    /// <summary>
    /// Handles the input of the running level
    /// </summary>
    /// <param name="gameTime">Contains the game time data associated with the update request</param>
    private void UpdateLevel(GameTime gameTime)
    {
        // Recomputed on every update before any early return, so the debug overlay always reads
        // the current pointer cell.
        playerTile = GridHelpers.ToGridCell(input.PointerPosition);
        UpdateRestart(gameTime);

        // While IsVisible holds, only these two inputs are read, and chat, pause and frame
        // processing are skipped.
        if (state.IsVisible)
        {
            if (input.WasKeyPressed(Keys.Space) || input.WasButtonPressed(Buttons.B))
                isFinished = !isFinished;

            if (input.WasKeyPressed(Keys.Escape) || input.WasButtonPressed(Buttons.Back))
                exitRequested = true;
            return;
        }

        UpdateChatInput();

        // When another dialog is on top or the scene is inactive, the gamepad drives the cursor
        // and no game input is processed.
        if (screenManager.TopDialog != currentScene || !currentScene.IsActive)
        {
            input.UseGamePadCursor = true;
            return;
        }
        input.UseGamePadCursor = false;

        //
        // Pause
        //
        if (input.WasKeyPressed(Keys.Pause) || input.WasButtonPressed(Buttons.Start) || (input.IsMacCommandHeld() && input.WasKeyPressed(Keys.P)))
            SendPauseState(!Paused);

        // While paused, the first actor with any button pressed resumes play through
        // SendPauseState, the same call the toggle above uses.
        if (Paused)
        {
            foreach (Actor actor in Entities)
            {
                if (actor.IsAnyButtonPressed())
                {
                    SendPauseState(false);
                    break;
                }
            }
        }

        AdjustGameSpeed(gameTime);

        //
        // Life transfer
        //
        if (input.WasKeyPressed(Keys.F2))
        {
            // Lives are compared strictly, so ties keep the earliest entry: with lives 3, 5, 5 the
            // first entry receives and the second donates. Bungler entries are skipped.
            int fewestLives = int.MaxValue;
            int mostLives = int.MinValue;
            TileTypes receiverType = TileTypes.None;
            TileTypes donorType = TileTypes.None;

            foreach (TileEntry entry in state.cells)
            {
                if (entry.TileType == TileTypes.Bungler)
                    continue;

                if (entry.Lives < fewestLives)
                {
                    fewestLives = entry.Lives;
                    receiverType = entry.TileType;
                }
                if (entry.Lives > mostLives)
                {
                    mostLives = entry.Lives;
                    donorType = entry.TileType;
                }
            }

            // Online, the donor is always the local player's own cell, whatever its lives.
            if (state.CurrentLevel == ConnectionState.ONLINE)
                donorType = state.GetCellById(photonClient.ActorNumber).TileType;

            // No message is sent when both picks match. This covers equal lives everywhere, no
            // non-Bungler entries (both stay None), and online play when the local player's cell
            // was picked as receiver.
            if (receiverType != donorType)
                SendNetworkMessage(GameCommand.TransferLife, new object[] { donorType, receiverType });
        }

        // Restarting is allowed offline, and online only for the local master.
        bool mayRestart = state.CurrentLevel != ConnectionState.ONLINE;
        mayRestart = mayRestart || photonClient.Properties.IsLocalMaster;
        if (input.IsMacCommandHeld() && input.WasKeyPressed(Keys.R) && mayRestart)
            SendNetworkMessage(GameCommand.RestartPuzzle, new object[] { true });

        // Frame processing runs only after this update's pause, speed, life transfer and restart
        // inputs have been handled.
        ProcessFrame(gameTime);

        if (input.IsMacCommandHeld() && input.WasKeyPressed(Keys.S))
        {
            // Command+S runs the fade completion handler before the options handler.
            OnFadeComplete(this, EventArgs.Empty);
            OnOptionsChosen(this, EventArgs.Empty);
        }

        //
        // Cheat toggles
        //
        if (SettingsStore.UseLoadingFlag && input.IsShiftHeld() && state.CurrentLevel != ConnectionState.ONLINE)
        {
            // Cheats work offline only. Shift+Q flips QuirksMode and Shift+C flips IsPaused, and
            // after either change every actor is given the new flags together with isLocked.
            bool changed = false;
            if (input.WasKeyPressed(Keys.Q))
            {
                changed = true;
                state.QuirksMode = !state.QuirksMode;
            }
            if (input.WasKeyPressed(Keys.C))
            {
                changed = true;
                state.IsPaused = !state.IsPaused;
            }
            if (changed)
            {
                foreach (Actor actor in Entities)
                    actor.SetMovementFlags(state.QuirksMode, state.IsPaused, isLocked);
            }
        }

        //
        // Flare
        //
        if (state.CurrentLevel == ConnectionState.ONLINE && input.WasRightClicked() && GridHelpers.BoardBounds.Contains(input.PointerPosition))
        {
            // Online, a right-click inside the board sends a flare carrying the local player's
            // tile type and the clicked cell.
            Point cell = GridHelpers.ToGridCell(input.PointerPosition);
            SendNetworkMessage(GameCommand.Flare, new object[] { state.GetCellById(photonClient.ActorNumber).TileType, cell.X, cell.Y });
        }

        //
        // Leaving the level
        //
        if (input.WasKeyPressed(Keys.Escape) || input.WasButtonPressed(Buttons.Back))
            OnFadeComplete(this, EventArgs.Empty);

        // Command+Q pauses only when offline, then raises the state change, while Alt+Q below goes
        // to ConfirmExit instead.
        if (input.IsMacCommandHeld() && input.WasKeyPressed(Keys.Q))
        {
            if (state.CurrentLevel != ConnectionState.ONLINE)
                Paused = true;
            OnStateChanged(this, EventArgs.Empty);
        }

        if (input.IsAltHeld() && input.WasKeyPressed(Keys.Q))
            ConfirmExit();
    }
}
