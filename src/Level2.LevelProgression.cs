using System;
using System.Linq;
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

internal partial class Level2 : DrawableGameComponent, IRenderable, IUpdatable, IResettable, ILevelHost
{
    /// <summary>
    /// Goes to level target once the current one is done. A replay or a test play ends instead,
    /// and one past the last level starts the ending.
    /// </summary>
    private void AdvanceStage(int target)
    {
        FrameRefresher refresher = new FrameRefresher();
        refresher.Owner = this;
        refresher.Frame = target;
        if (state.IsVisible && level.Revision != refresher.Frame)
        {
            isDirty = true;
            exitRequested = true;
            return;
        }
        if (state.IsFalling && level.Revision != refresher.Frame)
        {
            WriteLogEntry();
            return;
        }
        // Leaving the bonus stages for a regular level drops them from the set again.
        if (level.Revision > state.Capacity + 1 && refresher.Frame < state.Capacity)
        {
            ClearExtraRows();
        }
        // The finished level is kept as a recording of its own.
        if (!state.IsFalling && level.Revision != refresher.Frame)
        {
            state.Difficulty = state.Hero[level.Revision];
            SaveRecording();
        }
        if (refresher.Frame == state.Capacity + 1)
        {
            FinishGame();
            return;
        }
        JumpToLevel(refresher.Frame, refresher.Refresh);
    }

    /// <summary>
    /// A single-player run of the main set steps into a new world every 15 levels (16, 31 ... 166);
    /// the world's sequence plays first and onDone runs when it ends.
    /// </summary>
    private void JumpToLevel(int target, Action onDone)
    {
        if (!state.IsCompleted && state.IsFlipped && state.CurrentLevel == ConnectionState.SINGLEPLAYER
            && target == level.Revision + 1 && target >= 16 && target <= 166 && (target - 1) % 15 == 0)
        {
            gameSession.ApplyTheme((ThemeRenderer.WorldTheme)((target - 1) / 15 * 100));
            RegisterSessionHandler(onDone);
            return;
        }
        if (onDone != null)
        {
            onDone();
        }
    }

    /// <summary>
    /// The first call asks for the high-score names and runs again when they are done. The second
    /// call leaves, or on the main set plays the credits first.
    /// </summary>
    private void FinishGame()
    {
        if (isDirty)
        {
            if (!state.IsFlipped)
            {
                exitRequested = true;
                return;
            }
            gameSession.StartLevel(true);
            RegisterSessionHandler(UpdateFrame);
            return;
        }
        isDirty = true;
        if (state.CurrentLevel == ConnectionState.ONLINE)
        {
            // The other players see the property and do not take this player's leaving as a fault.
            photonClient.LocalPlayer.SetLocalProperty(levelName, true);
            isFinished = true;
            photonClient.ScheduleCallback(1200, RequestRedraw);
            return;
        }
        clearAction = FinishGame;
        RefreshHud();
    }

    /// <summary>
    /// Asks each player in turn whose score makes the high-score table for a name; once every
    /// player is checked, clearAction runs.
    /// </summary>
    private void RefreshHud()
    {
        if (state.CurrentLevel == ConnectionState.ONLINE
            || (state.CurrentLevel == ConnectionState.SINGLEPLAYER && stageNumber == 1)
            || (state.CurrentLevel == ConnectionState.MULTIPLAYER && stageNumber == 2))
        {
            hasCallback = true;
        }
        if (hasCallback)
        {
            Action action = clearAction;
            if (action != null)
            {
                action();
            }
            return;
        }
        stageNumber++;
        TileEntry entry = state.GetCellByType((TileTypes)stageNumber);
        if (!NetworkClient.IsScoreBeaten(state.CurrentLevel, !state.IsFlipped, entry.Count + entry.Collected))
        {
            RefreshHud();
            return;
        }
        // The score is kept in Tag so PublishPlayerState can save it with the name.
        hudPanel.Tag = entry.Count + entry.Collected;
        hudPanel.Configure(Strings.Get(20021 + stageNumber), Strings.Get(20025 + stageNumber));
        hudPanel.Position = 30;
        hudPanel.SetRange(20020, 20021, 0);
    }

    /// <summary>
    /// Saves the high-score record under the name just entered, then checks the next player.
    /// </summary>
    private void PublishPlayerState(object sender, EventArgs e)
    {
        NetworkClient.SaveRecord(new NetworkClient.ScoreRow
        {
            Name = hudPanel.CurrentText,
            Score = (int)hudPanel.Tag,
            StartLevel = (state.Round <= 187) ? state.Round : -1,
            IsCompleted = state.IsCompleted,
            Level = (level.Revision <= 187) ? level.Revision : -1,
            Mode = state.CurrentLevel,
            IsCustom = !state.IsFlipped
        });
        RefreshHud();
    }

    /// <summary>
    /// Hides the HUD while the sequence player runs; onDone runs when it completes.
    /// </summary>
    private void RegisterSessionHandler(Action onDone)
    {
        EventRelay relay = new EventRelay();
        screenManager.Remove(currentScene);
        relay.Owner = this;
        relay.OnDone = onDone;
        if (sessionChanged != null)
        {
            gameSession.Completed -= sessionChanged;
        }
        sessionChanged = relay.Relay;
        gameSession.Completed += sessionChanged;
    }

    private void ClearSessionHandler(Action onDone)
    {
        // Detached before onDone runs, so a later completion cannot run it twice.
        gameSession.Completed -= sessionChanged;
        sessionChanged = null;
        screenManager.ShowDialog(currentScene);
        if (onDone != null)
        {
            onDone();
        }
    }

    /// <summary>
    /// A runner left through the exit at (x, y): the next level is the door's target, or the next
    /// one. Every player gains a life (with two players the first runner out three), and a jingle
    /// plays before the level changes.
    /// </summary>
    public void HandleTileClick(int x, int y, TileTypes clickedTile)
    {
        // The first runner out is remembered; later ones do not replace it.
        if (exitedFirst == TileTypes.None)
        {
            exitedFirst = clickedTile;
        }
        TileTypes tile = level.GetTileTypeAt(x, y);
        // The exit for all waits while any runner is still in play.
        if (tile == TileTypes.ExitDoorAll)
        {
            foreach (RunnerActor runner in Entities.OfType<RunnerActor>())
            {
                if (runner.IsBusy)
                {
                    return;
                }
            }
        }
        currentLevel = TileRules.IsExitDoor(tile) ? level.ScoreAt(x, y) : level.Revision + 1;
        if (!state.IsFalling)
        {
            if (!state.IsCompleted)
            {
                foreach (TileEntry entry in state.cells)
                {
                    AdjustTileCount(entry.TileType, (entry.TileType == exitedFirst && state.CurrentLevel != ConnectionState.SINGLEPLAYER) ? 3 : 1);
                }
            }
            // Reaching the first bonus stage of the main set gives Jake a big bonus and 20 lives.
            if (state.IsFlipped && state.CurrentLevel == ConnectionState.SINGLEPLAYER && currentLevel == 189)
            {
                TileEntry bonus = state.GetCellByType(TileTypes.JakePeril);
                bonus.Collected += 1000000;
                currentScene.AddTiles(bonus.TileType, bonus.Collected);
                AdjustTileCount(bonus.TileType, 20);
            }
            if (SettingsStore.CurrentSettings.PlaySfx
                && (SettingsStore.CurrentSettings.PlayMidi || level.Revision == state.Capacity
                    || (state.CurrentLevel != ConnectionState.ONLINE && frameCounter2 % 4 == 0)))
            {
                // The level changes once the jingle has ended.
                hasPendingSpawn = true;
                if (SettingsStore.CurrentSettings.PlayMidi)
                {
                    soundPlayer.StopMusic();
                }
                soundPlayer.StopSound(5027);
                int sound = NextInRange(GridHelpers.RandomSource, 5300, 5303);
                soundPlayer.PlaySound(sound);
                soundPlayer.AddCompletionCallback(sound, ClearPendingFlag);
            }
        }
        frameCounter2++;
    }

    /// <summary>
    /// Once the last gold is taken, opens the exits (once per level).
    /// </summary>
    private void InitializeLevel()
    {
        if (activeCount == 0 && !hideTiles)
        {
            level.ForEachCell(ProcessTileAtPoint);
            if (bombCount > 0)
            {
                soundPlayer.PlaySound(5019);
            }
            hideTiles = true;
        }
    }

    /// <summary>
    /// True once a runner (any actor but a Bungler) is in play.
    /// </summary>
    private bool HasSpriteOfType()
    {
        foreach (Actor actor in Entities)
        {
            if (actor.TileType == TileTypes.Bungler)
            {
                continue;
            }
            if (actor.IsDead3)
            {
                return true;
            }
        }
        return false;
    }

    private bool TryFindEntry(int x, int y, out CacheEntry entry)
    {
        Point position = new Point(x, y);
        // Searches from the newest entry, so the latest entry for a cell wins.
        for (int i = pendingTiles.Count - 1; i >= 0; i--)
        {
            if (pendingTiles[i].Position == position)
            {
                entry = pendingTiles[i];
                return true;
            }
        }
        entry = null;
        return false;
    }

    /// <summary>
    /// Finds the entry carried by the given runner.
    /// </summary>
    private bool TryFindEntryByType(TileTypes type, out CacheEntry entry)
    {
        foreach (CacheEntry candidate in pendingTiles)
        {
            if (candidate.PendingType == type)
            {
                entry = candidate;
                return true;
            }
        }
        entry = null;
        return false;
    }

    private void RemoveEntry(int x, int y)
    {
        for (int i = pendingTiles.Count - 1; i >= 0; i--)
        {
            if (pendingTiles[i].Position == new Point(x, y))
            {
                pendingTiles.RemoveAt(i);
                break;
            }
        }
    }

    /// <summary>
    /// Reads the new level's cells: items and tools, the gold count, exit doors, lit bombs, solid
    /// and phaze cells and the liquid animations.
    /// </summary>
    private void LoadTileMap()
    {
        // The grid is 1-based: 28 columns by 16 rows, both bounds inclusive.
        for (int x = 1; x <= GridHelpers.Columns; x++)
        {
            for (int y = 1; y <= GridHelpers.Rows; y++)
            {
                Point point = new Point(x, y);
                // Flags from a previous run never carry over.
                level.ResetSlot(x, y);
                foreach (TileTypes id in level[x, y])
                {
                    if (TileRules.IsTimedPowerup(id) || TileRules.IsToolTile(id))
                    {
                        pendingTiles.Add(new CacheEntry(id, x, y));
                    }
                    if (TileRules.IsGold(id))
                    {
                        activeCount++;
                        bombCount++;
                    }
                    if (TileRules.IsExitDoor(id))
                    {
                        // The secret exit is not counted with the other exit doors.
                        if (id != TileTypes.ExitToSecret)
                        {
                            deathCount++;
                        }
                        if (TileRules.GetRenderer(id).HasActors)
                        {
                            cellSprites.Add(point, TileRules.GetRenderer(id).GetFirstActor());
                        }
                        // The door's animation is kept in cellSprites, so the tile is not drawn.
                        level.SetCell(TileFlag.DontDraw, x, y);
                    }
                    if (id == TileTypes.BombPreLit || id == TileTypes.BombPreLitRegen)
                    {
                        level.ClearTile(x, y);
                        SpawnTile(id, x, y);
                    }
                    else if (id == TileTypes.Blastable || id == TileTypes.Solid || id == TileTypes.Goo)
                    {
                        level.SetCell(TileFlag.Solid, x, y);
                    }
                    else if (id == TileTypes.PhazeExit)
                    {
                        StartEffect(id, x, y);
                    }
                    else if (id == TileTypes.Phaze)
                    {
                        StartEffect(id, x, y);
                        // A phaze cell at stage 7 stays solid under an actor standing on it.
                        if (level.ScoreAt(x, y) == 7 && level.ContainsActorAt(x, y - 1))
                        {
                            level.SetCell(TileFlag.Solid, x, y);
                        }
                    }
                    else if (id == TileTypes.LadderExit || id == TileTypes.BunglerEntryDoor)
                    {
                        level.SetCell(TileFlag.DontDraw, x, y);
                    }
                    else if (id == TileTypes.ExitToSecret)
                    {
                        level.SetCell(TileFlag.ExitPortal, x, y);
                    }
                    else if (id == TileTypes.Liquid)
                    {
                        // The stored value is 1-based while the animation index is 0-based.
                        cells.Add(point, TileRules.GetRenderer(id).GetActor(level.GetTileValue(x, y) - 1));
                        cells[point].Offset = GridHelpers.GridCellToPosition(x, y);
                        cells[point].StartFrame = columnLimits[x - 1];
                        cells[point].Play(false);
                    }
                }
            }
        }
    }

    /// <summary>
    /// F5/F6 (or their second keys) step the speed by 0.05, the wheel too with the debug flag; F7
    /// sets 0.45.
    /// </summary>
    private void AdjustGameSpeed(GameTime gameTime)
    {
        if (isPaused && !SettingsStore.UseLoadingFlag)
        {
            return;
        }
        if (state.CurrentLevel == ConnectionState.ONLINE && !photonClient.Properties.IsLocalMaster)
        {
            return;
        }
        decimal step = 0.05m;
        decimal change = decimal.Zero;
        if (state.Speed > step && IsHoldElapsed(gameTime, new Keys[] { Keys.F5, SettingsStore.CurrentSettings.DecreaseSpeed }))
        {
            change = -step;
        }
        if (SettingsStore.UseLoadingFlag && input.IsScrollDown() && state.Speed > decimal.Zero)
        {
            change = -step;
        }
        if (state.Speed < decimal.One && (IsHoldElapsed(gameTime, new Keys[] { Keys.F6, SettingsStore.CurrentSettings.IncreaseSpeed }) || (SettingsStore.UseLoadingFlag && input.IsScrollUp())))
        {
            change = step;
        }
        // From speed zero the first increase is applied here instead of being sent.
        if (SettingsStore.UseLoadingFlag && change > decimal.Zero && state.Speed == decimal.Zero)
        {
            ApplySpeed(change);
        }
        else if (!input.IsMacCommandHeld())
        {
            if (change != decimal.Zero)
            {
                SendNetworkMessage(GameCommand.AdjustSpeed, state.Speed + change);
            }
            if (input.WasKeyPressed(Keys.F7))
            {
                SendNetworkMessage(GameCommand.AdjustSpeed, 0.45m);
            }
        }
    }

    /// <summary>
    /// Level skips (Cmd+[ and Cmd+]) and level select (Cmd+G) where the session allows them, and
    /// with the debug flag the stepping and cheat keys.
    /// </summary>
    private void ProcessFrame(GameTime gameTime)
    {
        if (!state.ShowHints || state.IsVisible)
        {
            return;
        }
        if (state.CurrentLevel == ConnectionState.ONLINE && !photonClient.Properties.IsLocalMaster)
        {
            return;
        }
        if (input.IsMacCommandHeld())
        {
            if (input.WasKeyPressed(Keys.OemOpenBrackets))
            {
                OnSkipPuzzle(false);
            }
            if (input.WasKeyPressed(Keys.OemCloseBrackets))
            {
                OnSkipPuzzle(true);
            }
            if (input.WasKeyPressed(Keys.G))
            {
                OnNextStepRequested(this, EventArgs.Empty);
            }
        }
        if (!SettingsStore.UseLoadingFlag)
        {
            return;
        }
        // Cmd+F3 makes the Bunglers move one at a time, Tab steps to the next one.
        if (state.CurrentLevel != ConnectionState.ONLINE && input.IsMacCommandHeld() && input.WasKeyPressed(Keys.F3))
        {
            isLocked = !isLocked;
            AdvanceFrame(!isLocked);
        }
        if (isLocked && input.WasKeyPressed(Keys.Tab))
        {
            AdvanceFrame(false);
        }
        if (input.IsMacCommandHeld() && input.WasKeyPressed(Keys.F4))
        {
            SendNetworkMessage(GameCommand.RemoveBunglers);
        }
        // Cmd+F6 runs two turns a frame, at speed 1.
        if (state.CurrentLevel != ConnectionState.ONLINE && input.IsMacCommandHeld() && input.WasKeyPressed(Keys.F6))
        {
            hasPendingEdit = !hasPendingEdit;
            state.Speed = decimal.One;
        }
        if (input.IsMacCommandHeld() && input.WasKeyPressed(Keys.F7))
        {
            SendNetworkMessage(GameCommand.CollectAllGold, TileTypes.None, 0, 0);
        }
        if (!state.IsFalling && input.IsMacCommandHeld() && input.WasKeyPressed(Keys.F8))
        {
            if (state.CurrentLevel == ConnectionState.SINGLEPLAYER && state.IsFlipped)
            {
                // Past the last regular level of the main set the bonus stages follow level 193.
                currentLevel = level.Revision + 1;
                if (currentLevel > state.Capacity && currentLevel == 194)
                {
                    currentLevel = 151;
                }
                frameCounter2++;
            }
            else
            {
                SendNetworkMessage(GameCommand.AutoCompletePuzzle);
            }
        }
    }
}
