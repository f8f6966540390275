/*
 * Runs the transitions between levels. HandleTileClick reacts to a clicked exit or level end by
 * updating tile counts and sounds. GoToLevel then either ends the game, saves and starts the next
 * level, or jumps via JumpToLevel. At every fifteenth level JumpToLevel swaps the asset theme and
 * waits on assetLoader.StateChanged through a single captured handler. ShowStageBanner walks
 * respawnCount through score tiers, showing a save prompt for each beaten score, and runs onRetry
 * when done. The pendingOperations list records tile moves: SetTileType lifts a tile out and
 * PlaceTile3 drops it back.
 */
using Microsoft.Xna.Framework;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using LodeRunner.Tiles;

internal partial class LevelScreen : DrawableGameComponent, IUpdatable, IRestartable, ILevelListener, IPausable
{
    private void ShowStageBanner()
    {
        // These are the terminal states: online play, or the tier count reached for the phase (1
        // in phase 0, 2 in multiplayer). Once isConfirmed is set it stays set, so later calls go
        // straight to onRetry.
        if (session.CurrentPhase == GameMode.ONLINE
            || ((int)session.CurrentPhase == 0 && respawnCount == 1)
            || (session.CurrentPhase == GameMode.MULTIPLAYER && respawnCount == 2))
        {
            isConfirmed = true;
        }
        if (isConfirmed)
        {
            Action hp = onRetry;
            if (hp != null)
            {
                hp();
            }
            return;
        }
        respawnCount++;
        // The tile looked up by casting the new tier number supplies the score as Column + Row.
        TileDefinition entry = session.FindTile((TileTypes)respawnCount);
        // An unbeaten score skips its prompt and recurses to the next tier. For example, in phase
        // 0 starting at respawnCount 0: tier 1 is checked, and if not beaten the recursive call
        // meets the respawnCount == 1 exit.
        if (!SaveManager.IsScoreBeaten(session.CurrentPhase, !session.HasKey, entry.Column + entry.Row))
        {
            ShowStageBanner();
            return;
        }
        // Tag holds the score until SaveProgress reads it back.
        chatService.Tag = entry.Column + entry.Row;
        chatService.ResetForm(Strings.Get(20021 + respawnCount), Strings.Get(20025 + respawnCount));
        chatService.LabelWidth = 30;
        chatService.SetButtonValues(20020, 20021, 0);
    }

    private void SaveProgress(object sender, EventArgs e)
    {
        // Steps or levels above 187 are stored as -1. For example, Step 190 gives Tier -1 and Step
        // 120 stays 120.
        SaveManager.SaveRecord record = new SaveManager.SaveRecord
        {
            Label = chatService.CurrentText,
            Score =(int) chatService.Tag,
            Tier = !(session.Step <= 187) ? -1 : session.Step,
            IsSpecial = session.IsHeroAlive,
            Rank = !(level.Level <= 187) ? -1 : level.Level,
            Mode = session.CurrentPhase,
            IsVerified = !session.HasKey
        };
        SaveManager.Save(record);
        // After saving, the banner advances to the next tier or finishes.
        ShowStageBanner();
    }

    private void JumpToLevel(int target, Action onDone)
    {
        // A theme change happens only when stepping forward one level in phase 0, with a key and
        // the hero not alive, onto level 16, 31 … 166.
        if (!session.IsHeroAlive
            && session.HasKey
            && (int)session.CurrentPhase == 0
            && target == level.Level + 1
            && target >= 16
            && target <= 166
            && (target - 1) % 15 == 0)
        {
            // For example, target 31 gives (30 / 15) * 100 = 200, so the theme values run from 100
            // to 1100.
            TileMapRenderer2.Biome biome = (TileMapRenderer2.Biome)((target - 1) / 15 * 100);
            assetLoader.SetTheme(biome);
            SubscribeToInput(onDone);
            return;
        }
        if(onDone!=null)
            onDone();
    }

    private void SubscribeToInput(Action onDone)
    {
        HandlerCapture capture = new HandlerCapture();
        activeScreen.RequestClose();
        capture.Owner = this;
        capture.Callback = onDone;
        // The previous handler is detached first so only one StateChanged subscription exists at a
        // time.
        if (inputHandler != null)
        {
            assetLoader.StateChanged -= inputHandler;
        }
        // The capture object carries this screen and the callback into the handler.
        inputHandler = new EventHandler<EventArgs>(capture.OnStateChanged);
        assetLoader.StateChanged += inputHandler;
    }

    private void UnsubscribeInput(Action onDone)
    {
        // Reverses SubscribeToInput, then returns the active screen to the front before
        // continuing.
        assetLoader.StateChanged -= inputHandler;
        inputHandler = null;
        dialogs.BringWindowToFront(activeScreen);
        if (onDone != null)
        {
            onDone();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateTileSprite(int x, int y)
    {
        CellCapture capture = new CellCapture();
        capture.Owner = this;
        capture.Cell = new Point(x, y);
        // An existing animator that is Stopped blocks creating a new one for that cell.
        if (activeTiles2[capture.Cell].Stopped)
        {
            return;
        }
        TileTypes tile = level.GetTileAt(x, y);
        string text = FormatString("Simulated deletion: ", tile);
        activeTiles2[capture.Cell] = TileRegistry.GetRenderer(tile).CreateAnimator(text);
        SpriteAnimator animator = activeTiles2[capture.Cell];
        animator.Looping = true;
        animator.Play(false);
        // The frame-15 callback is hooked only while checksumSeed is zero.
        if (checksumSeed == 0)
        {
            activeTiles2[capture.Cell].OnFrameOnce(15, true, capture.OnFrame);
        }
        Audio.PlaySound(5127);
    }

    private void InitializeBoard()
    {
        // forceDraw latches, so the board is filled only once.
        if (checksumSeed == 0 && !forceDraw)
        {
            level.ForEachCell(CreateTileAt);
            if (bonus > 0)
                Audio.PlaySound(5019);
            forceDraw = true;
        }
    }

    public void HandleTileClick(int x, int y, TileTypes clickedTile)
    {
        // Only the first clicked tile is latched; later calls keep it.
        if (pendingTile == default(TileTypes))
        {
            pendingTile = clickedTile;
        }
        TileTypes tile = level.GetTileAt(x, y);

        if (tile == TileTypes.ExitDoorAll)
        {
            // The all-guards exit does nothing while any runner is still in play, and deathCount
            // is not incremented in that case.
            foreach (RunnerCharacter runner in guards.OfType<RunnerCharacter>())
            {
                if (runner.IsInPlay)
                {
                    return;
                }
            }
        }
        // An exit door sends play to its own tile index; anything else goes to the next level.
        activeLevel = TileRegistry.IsExitDoor(tile) ? level.GetTileIndex(x, y) : level.Level + 1;
        if (!session.IsCustom)
        {
            if (!session.IsLevelComplete)
            {
                foreach (TileDefinition entry in session.Tiles)
                {
                    // Outside phase 0 the latched tile type gains 3 and the others gain 1.
                    int count = (entry.Type == pendingTile && (int)session.CurrentPhase != 0) ? 3 : 1;
                    AdjustTileCount(entry.Type, count);
                }
            }
            // Reaching level 189 in phase 0 with the key adds 1,000,000 to the bonus tile's row,
            // spawns it, and credits 20.
            if (session.HasKey && (int)session.CurrentPhase == 0 && activeLevel == 189)
            {
                TileDefinition bonusTile = session.FindTile(TileTypes.JakePeril);
                bonusTile.Row += 1000000;
                activeScreen.Spawn(bonusTile.Type, bonusTile.Row);
                AdjustTileCount(bonusTile.Type, 20);
            }
            if (SettingsManager.Settings.PlaySfx
                && (SettingsManager.Settings.PlayMidi
                    || level.Level == session.TileCode
                    || (session.CurrentPhase != GameMode.ONLINE && deathCount % 4 == 0)))
            {
                // isBusy stays set until the registered completion callback runs.
                isBusy = true;
                if (SettingsManager.Settings.PlayMidi)
                {
                    Audio.StopMusic();
                }
                Audio.StopSound(5027);
                // A random sound between 5300 and 5303 is chosen through NextRandomInRange.
                int sound = NextRandomInRange(GridHelper.Rng, 5300, 5303);
                Audio.PlaySound(sound);
                Audio.RegisterCompletion(sound, ClearBusy);
            }
        }
        // Because this increment comes last, deathCount % 4 == 0 above matches the first call and
        // then every fourth one.
        deathCount++;
    }

    private void GoToLevel(int target)
    {
        LevelJump jump = new LevelJump();
        jump.Owner = this;
        jump.Level = target;
        // Hidden and custom sessions end instead of moving to a different level.
        if (session.IsHidden && level.Level != jump.Level)
        {
            isEnding = true;
            exitRequested = true;
            return;
        }
        if (session.IsCustom && level.Level != jump.Level)
        {
            EndGame();
            return;
        }
        // Going back below TileCode from beyond TileCode + 1 trims saved levels first.
        if (level.Level > session.TileCode + 1 && jump.Level < session.TileCode)
        {
            TrimSavedLevels();
        }
        if (!session.IsCustom && level.Level != jump.Level)
        {
            SaveProgress();
        }
        // The level just after TileCode starts through StartLevel; any other target goes through
        // JumpToLevel.
        if (jump.Level == session.TileCode + 1)
        {
            StartLevel();
            return;
        }
        JumpToLevel(jump.Level, jump.OnJumped);
    }

    private void StartLevel()
    {
        // The second pass, reached through onRetry after the banner, either requests exit without
        // a key or starts asset loading.
        if (isEnding)
        {
            if (!session.HasKey)
            {
                exitRequested = true;
                return;
            }
            assetLoader.StartLevel(true);
            SubscribeToInput(UpdateLoading);
            return;
        }
        isEnding = true;
        if (session.CurrentPhase == GameMode.ONLINE)
        {
            gameServices.LocalPlayer.SetCustomProperty(levelName, true);
            isBusy2 = true;
            gameServices.ScheduleDelayedAction(1200, RequestRedraw);
            return;
        }
        // StartLevel registers itself as onRetry so that it runs again once the banner is
        // confirmed.
        onRetry = StartLevel;
        ShowStageBanner();
    }

    private bool TryFindTileRecord(int x, int y, out TileEntry entry)
    {
        Point position = new Point(x, y);
        // The search runs backwards so the most recent record for a position wins.
        for (int i = pendingOperations.Count - 1; i >= 0; i--)
        {
            if (pendingOperations[i].previousPosition == position)
            {
                entry = pendingOperations[i];
                return true;
            }
        }
        entry = null;
        return false;
    }

    private bool TryFindRecordByType(TileTypes type, out TileEntry entry)
    {
        // Returns the first record whose current tile matches.
        foreach (TileEntry candidate in pendingOperations)
        {
            if (candidate.currentTile == type)
            {
                entry = candidate;
                return true;
            }
        }
        entry = null;
        return false;
    }

    private void RemoveTileRecordAt(int x, int y)
    {
        // Removes only the newest record at that position.
        for (int i = pendingOperations.Count - 1; i >= 0; i--)
        {
            if (pendingOperations[i].previousPosition == new Point(x, y))
            {
                pendingOperations.RemoveAt(i);
                break;
            }
        }
    }

    public void SetTileType(TileTypes type, int x, int y)
    {
        level.UpdateTileBorders(x, y);
        TryFindTileRecord(x, y, out var entry);
        // Clearing the position and setting currentTile marks the record as holding a lifted tile
        // until PlaceTile3 finds it by type.
        entry.previousPosition = Point.Zero;
        SpriteAnimator owner = entry.owner;
        if (owner != null)
        {
            owner.Reset();
        }
        entry.currentTile = type;
        Audio.PlaySound(5100);
    }

    public void PlaceTile3(TileTypes type, int x, int y)
    {
        Audio.PlaySound(5101);
        // PlaceTile3 writes the record's tile back to the board, stores its new position, and
        // resets currentTile to None.
        TryFindRecordByType(type, out var entry);
        level.PlaceTile(entry.TileType, x, y);
        entry.previousPosition = new Point(x, y);
        entry.currentTile = TileTypes.None;
    }
}
