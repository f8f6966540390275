/*
 * Loads extra levels, writes save, replay and report files, and handles the level screen's menu
 * and dialog events. When a session has a key and is in the default game mode, LoadLevels appends
 * five tile maps to session.Player._nT, and TrimSavedLevels removes six entries starting at index
 * 187. The handlers share the onContinue, onRetry and onExit delegate fields: one handler assigns
 * them, and a later dialog answer or handler runs them. Many handlers send a command packet only
 * when offline or when gameServices.Lobby._4HA is true.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using LodeRunner.Tiles;

internal partial class LevelScreen
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LoadLevels()
    {
        // Extra levels apply only to sessions that have a key and are in the default game mode.
        if (session.HasKey && session.CurrentPhase == default(GameMode))
        {
            // On level 1 with no deaths yet, an ExitToSecret tile is placed and then set with 189,
            // the same number the first loaded map gets as its level below.
            if (level.Level == 1 && deathCount == 0)
            {
                level.PlaceTile(TileTypes.ExitToSecret, 15, CellPadding);
                level.SetTile(TileTypes.ExitToSecret, 15, CellPadding, 189);
            }
            // Maps are appended only when _E1 is exactly 187; any other value returns without
            // loading anything.
            if (session.Player._E1 != 187)
            {
                return;
            }
            session.Player._0w();
            // The loop runs for 0 through 4 inclusive, so five streams are read, with ids 2000 to
            // 2004.
            for (int player = 0; player <= 4; player++)
            {
                Stream fileStream = contentLoader._3O(player + 2000, Module.r<string>(628546339));
                try
                {
                    // The whole stream is read into a buffer sized to its length before
                    // TileMap.Load parses it.
                    byte[] array = new byte[GetStreamLength(fileStream)];
                    ReadStream(fileStream, array, 0, array.Count<byte>());
                    TileMap map = TileMap.Load(array);
                    session.Player._nT.Add(map);
                    // Only the last map, from id 2004, gets this extra cell.
                    if (player == 4)
                    {
                        map.SetCell(14, 1, 8, 151);
                    }
                    // Level numbers run from 189 for the first map to 193 for the fifth.
                    map.Level = (short)(189 + player);
                }
                finally
                {
                    // The finally block disposes the stream even when reading or parsing throws.
                    if (fileStream != null)
                    {
                        DisposeItem(fileStream);
                    }
                }
            }
        }
    }

    private void TrimSavedLevels()
    {
        // This runs only when _E1 is above 187, and it removes entries 187 through 192.
        if (session.HasKey && session.CurrentPhase == default(GameMode) && session.Player._E1 > 187)
        {
            session.Player._nT.RemoveRange(187, 6);
        }
    }

    private void OnGameReset(object sender, EventArgs e)
    {
        // The session is saved before the level index is recorded, and onContinue runs last, so
        // whatever the earlier handler assigned to onContinue sees the saved state.
        LevelSerializer.SaveLevel(readyService.SelectedPath, session);
        // ShowPauseOptions compares against this value, so it stops prompting until the level
        // changes again.
        lastLevelIndex = level.Level;
        session.Author = readyService.SelectedPath;
        onContinue();
    }

    private void ResetGameState()
    {
        // By default the game restarts at session.Step.
        int num = session.Step;
        if (session.IsTimed)
        {
            // Timed sessions replace the session object with the one reloaded from session.Author
            // and restart at its Multiplier.
            session = LevelSerializer.LoadLevel(session.Author);
            num = session.Multiplier;
        }
        else
        {
            // Otherwise each tile's row and column go back to 0 and its frame delay to
            // session.LevelIndex.
            foreach (TileDefinition tile in session.Tiles)
            {
                tile.Row = tile.Column = 0;
                tile.FrameDelay = session.LevelIndex;
            }
            session.IsHeroAlive = false;
        }
        LoadLevel(num);
        // Resetting deathCount to 0 meets the level-1 condition that LoadLevels checks before
        // placing the secret exit.
        deathCount = 0;
        isEnding = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SaveProgress()
    {
        if (CanAutoSaveReplay)
        {
            string msg = CombinePaths(SettingsManager.DataPath, Module.t<string>(1153235513), Module.p<string>(340084543));
            if (!session.IsCustom)
            {
                // For sessions that are not custom, the opponent becomes the Player entry for the
                // current level before saving.
                session.Opponent = session.Player[level.Level];
            }
            string text = FormatTwo(Module.q<string>(1884667110), session.Title, level.Level);
            GameSaveFile.SaveToFile(CombinePath(msg, text), session);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WriteReport()
    {
        if (IsEnabled())
        {
            string text = CombinePaths(SettingsManager.DataPath, Module.s<string>(1866799485), Module.p<string>(-280268330));
            // The report name includes the current time, formatted with the current culture.
            string text2 = ConcatThree(Module.p<string>(-1700078225), DateTime.Now.ToString(Module.r<string>(-255413680), GetCurrentCulture()), Module.t<string>(-1387879590));
            // Online reports go into a subfolder, and their names start with the first tile's
            // label in upper case.
            if (session.CurrentPhase == GameMode.ONLINE)
            {
                text = CombinePath(text, Module.q<string>(-1016564768));
                text2 = ConcatThree(ToUpperCulture(session.Tiles[0].Label, GetCurrentCulture()), Module.r<string>(243144981), text2);
            }
            LevelSerializer.SaveLevel(CombinePath(text, text2), session);
        }
    }

    private void ShowExitDialog()
    {
        // Custom sessions end at once without a prompt, and online sessions do nothing here.
        if (session.IsCustom)
        {
            EndGame();
        }
        else if (session.CurrentPhase != GameMode.ONLINE)
        {
            IsPaused = true;
            dialogs.HelpBalloon.ShowDialog(Strings._1g(20019), GameplayScene.DialogChoice.YesCancel);
            // The middle button gets the value 0 and a null callback, leaving MarkDirty and
            // ResetReady on the outer slots.
            dialogs.HelpBalloon.ApplyButtonValues(2003, 0, 2004);
            dialogs.HelpBalloon.SetCallbacks(MarkDirty, null, ResetReady);
        }
    }

    private void HandleTimeout(object sender, EventArgs e)
    {
        // The sound plays before any branch, so custom sessions hear it too.
        Audio.PlaySound(7000);
        if (session.IsCustom)
        {
            EndGame();
            return;
        }
        if (session.CurrentPhase != GameMode.ONLINE)
        {
            // When offline, this screen pauses while activeScreen is unpaused.
            IsPaused = true;
            activeScreen.IsPaused = false;
        }
        hud.SetActive(session.CurrentPhase == GameMode.ONLINE);
    }

    private void ShowPauseOptions(object sender, EventArgs e)
    {
        // The save prompt appears only while frozen and after the level has changed since
        // OnGameReset last recorded it.
        if (isFrozen && lastLevelIndex != level.Level)
        {
            onContinue = MarkForRedraw;
            if (!isConfirmed)
            {
                // Without confirmation, the continuation becomes ShowStageBanner and onRetry is
                // set as well.
                onContinue = ShowStageBanner;
                onRetry = FlagRedraw;
            }
            dialogs.HelpBalloon.ShowDialog(Strings._1g(2001), GameplayScene.DialogChoice.YesNoCancel);
            dialogs.HelpBalloon.ApplyButtonValues(2002, 2003, 2004);
            dialogs.HelpBalloon.SetCallbacks(UpdateStatusText, onContinue, null);
            return;
        }
        // When no prompt is needed, the handler only flags the exit.
        exitRequested = true;
    }

    private void OnPauseGame(object sender, EventArgs e)
    {
        SendPacket(GameCommand.PauseGame, new object[] { false, TileTypes.None });
    }

    private void OnRestartRequested(object sender, EventArgs e)
    {
        // An online player for whom _4HA is false gets a message instead of a restart packet.
        if (session.CurrentPhase == GameMode.ONLINE && !gameServices.Lobby._4HA)
        {
            ShowMessage(Strings._1g(20039));
            return;
        }
        SendPacket(GameCommand.RestartPuzzle, new object[] { true });
    }

    private void ConfirmQuit(object sender, EventArgs e)
    {
        // Storing this, sender and e on the object lets _FB and _HF act on them later, when the
        // dialog is answered. Online sessions show no dialog.
        DialogCallbacks callbacks = new DialogCallbacks();
        callbacks._5K = this;
        callbacks._XCA = sender;
        callbacks._Mx = e;
        if (session.CurrentPhase != GameMode.ONLINE)
        {
            dialogs.HelpBalloon.ShowDialog(Strings._1g(20010), GameplayScene.DialogChoice.YesCancel);
            dialogs.HelpBalloon.ApplyButtonValues(20012, 0, 20011);
            dialogs.HelpBalloon.SetCallbacks(callbacks._FB, null, callbacks._HF);
        }
    }

    private void OnLevelSelected(object sender, EventArgs e)
    {
        EventForwarder forwarder = new EventForwarder();
        forwarder._5U = this;
        forwarder._xA = sender;
        forwarder._sW = e;
        // The forwarder's method becomes onContinue, and UpdateStatusText then prepares the ready
        // service that leads to OnGameReset.
        onContinue = forwarder._naA;
        UpdateStatusText();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateStatusText()
    {
        // The stem of the author path is used, with a fixed fallback when the stem is empty.
        string text = GetFileStem(session.Author);
        if (!IsEmptyString(text))
        {
            readyService.SelectedPath = text;
        }
        else
        {
            readyService.SelectedPath = Module.q<string>(-1146989636);
        }
        readyService.SelectPath(Module.t<string>(-1387879590), ((session.CurrentPhase == GameMode.ONLINE) ? Module.t<string>(-1729929526) : Module.r<string>(-2102877094)), !session.IsTimed);
        readyService.SetMargins(20030, 20031);
        readyService.StatusText = Strings._1g(20018);
    }

    private void ShowScoreBoard(object sender, EventArgs e)
    {
        roomService.ApplyInputMode(true);
    }

    private void OnSpeedChanged(object sender, EventArgs e)
    {
        // The speed packet is sent under the same online rule as the other packets, but game pads
        // are reassigned either way.
        if (session.CurrentPhase != GameMode.ONLINE || gameServices.Lobby._4HA)
        {
            SendPacket(GameCommand.AdjustSpeed, new object[] { SettingsManager.Settings.GameSpeed });
        }
        AssignGamePads();
    }

    private void OnActivated(object sender, EventArgs e)
    {
        SetEnabled(this, true);
        hud.SetActive(session.CurrentPhase == GameMode.ONLINE);
        Audio.PlayMusic(currentTrack, false);
        SetVisible(this, true);
        dialogs.BringWindowToFront(activeScreen);
    }

    private void OnRunnerKilled(object sender, EventArgs e)
    {
        // Kills are ignored while paused; sender must be a boxed TileTypes value or the casts
        // throw.
        if (!isPaused)
        {
            TileDefinition tile = session.FindTile((TileTypes)sender);
            Actor actor = FindCell((TileTypes)sender);
            if (tile.IsVisible)
            {
                SendPacket(GameCommand.KillRunner, new object[] { actor.Slot });
            }
        }
    }

    private void OnExtraLife(object sender, EventArgs e)
    {
        // The handler keeps this, sender and e so that _Dx, stored in onExit, can use them after
        // the restart confirmation.
        ExtraLifeHandler handler = new ExtraLifeHandler();
        handler._fO = this;
        handler._w1 = sender;
        handler._8G = e;
        if (session.IsCustom || !session.IsEnabled)
        {
            return;
        }
        // A dead hero with unlocked settings first gets a restart confirmation, and the extra life
        // is deferred through onExit.
        if (!session.IsHeroAlive && !SettingsManager.IsLocked)
        {
            ConfirmRestart();
            onExit = handler._Dx;
            return;
        }
        // Clearing onExit keeps any earlier deferred action from running.
        onExit = null;
        if (session.CurrentPhase != GameMode.ONLINE || gameServices.Lobby._4HA)
        {
            SendPacket(GameCommand.ExtraLife, new object[] { (TileTypes)handler._w1 });
        }
    }

    private void OnRestartLevel(object sender, EventArgs e)
    {
        if (session.CurrentPhase == GameMode.ONLINE)
        {
            // Online, only a player for whom _4HA is true restarts, and nobody else gets a
            // message, unlike in OnRestartRequested.
            if (gameServices.Lobby._4HA)
            {
                SendPacket(GameCommand.RestartPuzzle, new object[] { true });
                return;
            }
        }
        else
        {
            SendPacket(GameCommand.RestartPuzzle, new object[] { true });
        }
    }

    private void OnGameStateChanged(object sender, EventArgs e)
    {
        if (session.IsCustom)
        {
            return;
        }
        if (session.CurrentPhase == GameMode.ONLINE && !gameServices.Lobby._4HA)
        {
            return;
        }
        // Key sessions in the default mode stop once the level number exceeds session.TileCode.
        if (session.HasKey && session.CurrentPhase == default(GameMode) && level.Level > session.TileCode)
        {
            return;
        }
        if (!session.IsHeroAlive && !SettingsManager.IsLocked)
        {
            // onExit is set before ConfirmRestart here, the reverse of the order in OnExtraLife.
            onExit = RaiseChanged;
            ConfirmRestart();
            return;
        }
        if (session.CurrentPhase != GameMode.ONLINE)
        {
            IsPaused = true;
        }
        onExit = null;
        matchService.LoadItems(session.Player, level.Level, false);
        if (session.HasKey && session.CurrentPhase == default(GameMode))
        {
            // For key sessions in the default mode, the level is forced to 187, the same number
            // LoadLevels and TrimSavedLevels test.
            matchService.Level = 187;
        }
    }
}
