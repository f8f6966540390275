using System;
using System.IO;
using System.Linq;
using LodeRunner.Tiles;

internal partial class Level2
{
    private void LoadLevels()
    {
        if (!this.state.IsFlipped)
        {
            return;
        }
        if ((int)this.state.CurrentLevel != 0)
        {
            return;
        }
        // The secret exit is placed only on revision 1 and only before frameCounter2 has advanced.
        // A restart sets the counter back to 0, which lets the exit be placed again.
        if (this.level.Revision == 1 && this.frameCounter2 == 0)
        {
            this.level.PlaceTile(TileTypes.ExitToSecret, 15, AudioTrackOffset);
            this.level.ApplyTileChange(TileTypes.ExitToSecret, 15, AudioTrackOffset, 189);
        }
        // Bonus stages are loaded only when the hero's count is exactly 187. After loading, the
        // count is no longer 187, so a second call adds nothing more.
        if (this.state.Hero.PageCount != 187)
        {
            return;
        }
        this.state.Hero.AddNewPage();
        // Five extra stages are read, from content ids 2000 to 2004, and each is appended to the
        // hero's stage list.
        for (int i = 0; i <= 4; i++)
        {
            Stream stream = this.contentLoader.OpenRawStream(i + 2000, Module.n<string>(31064211));
            try
            {
                byte[] buffer = new byte[this.GetStreamLength(stream)];
                this.ReadStream(stream, buffer, 0, Enumerable.Count<byte>(buffer));
                Level extraLevel = Level.FromBytes(buffer);
                this.state.Hero.Pages.Add(extraLevel);
                if (i == 4)
                {
                    // Only the last bonus stage, loaded when i is 4, gets this extra tile.
                    extraLevel.SetTile(14, 1, 8, 151);
                }
                // The stages get revisions 189 to 193, in load order. OnNextStepRequested compares
                // the revision against Capacity, so these numbers keep bonus stages apart from the
                // regular ones.
                extraLevel.Revision = (short)(189 + i);
            }
            finally
            {
                if (stream != null)
                {
                    this.DisposeObject(stream);
                }
            }
        }
    }

    private void ClearExtraRows()
    {
        if (this.state.IsFlipped && (int)this.state.CurrentLevel == 0 && this.state.Hero.PageCount > 187)
        {
            // This only runs while the list holds more than 187 entries, and it removes the six
            // entries starting at index 187. It must match the count that LoadLevels can add, so
            // that a restart or exit returns the list to its base size.
            this.state.Hero.Pages.RemoveRange(187, 6);
        }
    }

    private void OnPopupConfirmed(object sender, EventArgs e)
    {
        // The save happens before Status is updated. If the save throws, Status still holds the
        // previous path.
        LevelFile.Save(this.popup.PendingPath, this.state);
        // Recording the current revision in frameTicks lets OnStateChanged skip its save prompt
        // until the revision changes.
        this.frameTicks = this.level.Revision;
        this.state.Status = this.popup.PendingPath;
        this.onConfirm.Invoke();
    }

    private void ResetRunners()
    {
        int lives = this.state.Round;
        if (this.state.HasStarted)
        {
            // A game that has started is reloaded from its saved file, and the reloaded state
            // supplies the life count. A game that has not started has its cells reset in place
            // and uses Round instead.
            this.state = LevelFile.Load(this.state.Status);
            lives = this.state.Lives;
        }
        else
        {
            foreach (TileEntry entry in this.state.cells)
            {
                entry.Collected = 0;
                entry.Count = 0;
                entry.Lives = this.state.Scale;
            }
            this.state.IsCompleted = false;
        }
        this.UpdateLevel(lives);
        this.frameCounter2 = 0;
        this.isDirty = false;
    }

    public void SaveReport()
    {
        if (!this.IsEnabled())
        {
            return;
        }
        string folder = this.CombinePathThree(SettingsStore.DataDirectory, Module.q<string>(2059109336), Module.r<string>(2073467062));
        string fileName = this.ConcatThreeStrings(Module.p<string>(-925977112), DateTime.Now.ToString(Module.q<string>(1779101508), this.GetCurrentCulture()), Module.q<string>(-1618838825));
        // Online reports go into a subfolder, and the file name is prefixed with the first cell's
        // name in upper case, using the current culture.
        if (this.state.CurrentLevel == ConnectionState.ONLINE)
        {
            folder = this.CombinePath(folder, Module.p<string>(1231139174));
            fileName = this.ConcatThreeStrings(this.ToUpperWith(this.state.cells[0].Label, this.GetCurrentCulture()), Module.n<string>(-1210901055), fileName);
        }
        // The online subfolder is made by nothing else.
        Directory.CreateDirectory(folder);
        LevelFile.Save(this.CombinePath(folder, fileName), this.state);
    }

    private void ConfirmExit()
    {
        // While the state is falling, only a log entry is written and no prompt is shown. The same
        // rule applies in OnFadeComplete.
        if (this.state.IsFalling)
        {
            this.WriteLogEntry();
            return;
        }
        if (this.state.CurrentLevel == ConnectionState.ONLINE)
        {
            return;
        }
        this.Paused = true;
        this.screenManager.helpOverlay.Open(Strings.Get(20019), PromptScreen.PromptChoice.YesCancel);
        this.screenManager.helpOverlay.SetThresholds(2003, 0, 2004);
        this.screenManager.helpOverlay.SetCallbacks(new Action(this.MarkSceneDirty), null, new Action(this.ClearSelectionFlag));
    }

    private void OnFadeComplete(object sender, EventArgs e)
    {
        this.soundPlayer.PlaySound(7000);
        if (this.state.IsFalling)
        {
            this.WriteLogEntry();
            return;
        }
        if (this.state.CurrentLevel != ConnectionState.ONLINE)
        {
            this.Paused = true;
            this.currentScene.IsPaused = false;
        }
        this.toolbar.ApplyEditMode(this.state.CurrentLevel == ConnectionState.ONLINE);
    }

    private void OnStateChanged(object sender, EventArgs e)
    {
        // If the screen is inactive or nothing has changed since the last save, the exit happens
        // at once without a prompt.
        if (!this.isActive || this.frameTicks == this.level.Revision)
        {
            this.exitRequested = true;
            return;
        }
        this.onConfirm = new Action(this.MarkLayoutDirty);
        // When hasCallback is unset, confirming refreshes the HUD instead of marking the layout
        // dirty, and a clear action is also set.
        if (!this.hasCallback)
        {
            this.onConfirm = new Action(this.RefreshHud);
            this.clearAction = new Action(this.MarkCameraDirty);
        }
        this.screenManager.helpOverlay.Open(Strings.Get(2001), PromptScreen.PromptChoice.YesNoCancel);
        this.screenManager.helpOverlay.SetThresholds(2002, 2003, 2004);
        this.screenManager.helpOverlay.SetCallbacks(new Action(this.UpdatePopupText), this.onConfirm, null);
    }

    private void OnPauseRequested(object sender, EventArgs e)
    {
        this.SendNetworkMessage(GameCommand.PauseGame, new object[] { false, TileTypes.None });
    }

    private void OnPlayRestart(object sender, EventArgs e)
    {
        // In an online room, only the room's master (IsLocalMaster) may send commands. Every other
        // player is refused here.
        if (this.state.CurrentLevel == ConnectionState.ONLINE && !this.photonClient.Properties.IsLocalMaster)
        {
            this.SendChatMessage(Strings.Get(20039));
            return;
        }
        this.SendNetworkMessage(GameCommand.RestartPuzzle, new object[] { true });
    }

    private void OnHelpRequested(object sender, EventArgs e)
    {
        // The raiser is built before the online check, so it captures sender and args even when
        // the handler returns early.
        CommandRaiser raiser = new CommandRaiser();
        raiser.Owner = this;
        raiser.Sender = sender;
        raiser.Args = e;
        if (this.state.CurrentLevel == ConnectionState.ONLINE)
        {
            return;
        }
        this.screenManager.helpOverlay.Open(Strings.Get(20010), PromptScreen.PromptChoice.YesCancel);
        this.screenManager.helpOverlay.SetThresholds(20012, 0, 20011);
        this.screenManager.helpOverlay.SetCallbacks(new Action(raiser.RaiseRestoreGame), null, new Action(raiser.ForwardEvent));
    }

    private void OnOptionsChosen(object sender, EventArgs e)
    {
        EventForwarder forwarder = new EventForwarder();
        forwarder.Owner = this;
        forwarder.Sender = sender;
        forwarder.Args = e;
        this.onConfirm = new Action(forwarder.ForwardEvent);
        this.UpdatePopupText();
    }

    private void UpdatePopupText()
    {
        EditorContext context = this.popup;
        string name = this.GetFileNameNoExtension(this.state.Status);
        // If Status gives no file name, a fixed default name is used.
        if (name == null)
        {
            name = Module.r<string>(646787803);
        }
        context.PendingPath = name;
        this.popup.OpenFile(Module.p<string>(-1272287610), this.state.CurrentLevel == ConnectionState.ONLINE ? Module.n<string>(1916073931) : Module.p<string>(-450290167));
        this.popup.SetStatus(20030, 20031);
        this.popup.CurrentName = Strings.Get(20018);
    }

    private void OnAcceptClicked(object sender, EventArgs e)
    {
        this.dialog.Activate(true);
    }

    private void OnSpeedChanged(object sender, EventArgs e)
    {
        if (this.state.CurrentLevel == ConnectionState.ONLINE && !this.photonClient.Properties.IsLocalMaster)
        {
            this.PollGamePads();
            return;
        }
        this.SendNetworkMessage(GameCommand.AdjustSpeed, new object[] { SettingsStore.CurrentSettings.GameSpeed });
    }

    private void OnLevelStarted(object sender, EventArgs e)
    {
        this.SetComponentEnabled(this, true);
        this.SetComponentVisible(this, true);
        this.screenManager.ShowDialog(this.currentScene);
        this.toolbar.ApplyEditMode(this.state.CurrentLevel == ConnectionState.ONLINE);
        this.soundPlayer.PlayMusic(this.currentTrack, false);
    }

    private void OnRunnerKilled(object sender, EventArgs e)
    {
        // Kills that arrive while paused are ignored.
        if (this.isPaused)
        {
            return;
        }
        TileEntry entry = this.state.GetCellByType((TileTypes)sender);
        Actor actor = this.FindActorOfType((TileTypes)sender);
        // A kill is sent only for cells flagged IsLocal. It relies on an actor of that type existing,
        // since ActorId is read without a null check.
        if (entry.IsLocal)
        {
            this.SendNetworkMessage(GameCommand.KillRunner, new object[] { actor.ActorId });
        }
    }

    private void OnExtraLifeCollected(object sender, EventArgs e)
    {
        DelayedEventForwarder forwarder = new DelayedEventForwarder();
        forwarder.Owner = this;
        forwarder.Sender = sender;
        forwarder.Args = e;
        if (this.state.IsFalling || !this.state.ShowHints)
        {
            return;
        }
        // If the level is not completed and saving is off, a prompt is shown first. The action is
        // kept in exitCallback so it can be replayed after the prompt. The same rule applies to
        // next-step and skip.
        if (!this.state.IsCompleted && !SettingsStore.UseSavingFlag)
        {
            this.RequestExit();
            this.exitCallback = new Action(forwarder.ForwardEventLater);
            return;
        }
        this.exitCallback = null;
        if (this.state.CurrentLevel == ConnectionState.ONLINE && !this.photonClient.Properties.IsLocalMaster)
        {
            return;
        }
        this.SendNetworkMessage(GameCommand.ExtraLife, new object[] { (TileTypes)forwarder.Sender });
    }

    private void OnRestartRequested(object sender, EventArgs e)
    {
        if (this.state.CurrentLevel == ConnectionState.ONLINE && !this.photonClient.Properties.IsLocalMaster)
        {
            return;
        }
        this.SendNetworkMessage(GameCommand.RestartPuzzle, new object[] { true });
    }

    private void OnNextStepRequested(object sender, EventArgs e)
    {
        if (this.state.IsFalling)
        {
            return;
        }
        if (this.state.CurrentLevel == ConnectionState.ONLINE && !this.photonClient.Properties.IsLocalMaster)
        {
            return;
        }
        // This stops a next step past the last regular stage while bonus stages are active.
        if (this.state.IsFlipped && (int)this.state.CurrentLevel == 0 && this.level.Revision > this.state.Capacity)
        {
            return;
        }
        if (!this.state.IsCompleted && !SettingsStore.UseSavingFlag)
        {
            this.exitCallback = new Action(this.RaiseChanged);
            this.RequestExit();
            return;
        }
        if (this.state.CurrentLevel != ConnectionState.ONLINE)
        {
            this.Paused = true;
        }
        this.exitCallback = null;
        this.cameraController.LoadPages(this.state.Hero, this.level.Revision, false);
    }

    private void OnSkipPuzzle(bool forward)
    {
        EnabledSetter setter = new EnabledSetter();
        setter.Owner = this;
        setter.Enabled = forward;
        if (this.state.IsFalling)
        {
            return;
        }
        if (!this.state.IsCompleted && !SettingsStore.UseSavingFlag)
        {
            this.RequestExit();
            this.exitCallback = new Action(setter.ApplyEnabled);
            return;
        }
        if (setter.Enabled)
        {
            // This is the same as Revision < Capacity. For example, with Capacity 10, revisions up
            // to 9 skip forward, and revision 10 shows the end dialog.
            if (this.level.Revision + 1 < this.state.Capacity + 1)
            {
                this.SendNetworkMessage(GameCommand.SkipPuzzle, new object[] { this.level.Revision + 1 });
                return;
            }
            this.ShowSkipDialog(true);
            return;
        }
        // Skipping back is blocked when it would land on revision 0. It is also blocked when the
        // target is not below Capacity.
        if (this.level.Revision - 1 != 0 && this.level.Revision - 1 < this.state.Capacity)
        {
            this.SendNetworkMessage(GameCommand.SkipPuzzle, new object[] { this.level.Revision - 1 });
            return;
        }
        this.ShowSkipDialog(false);
    }

    private void ShowSkipDialog(bool forward)
    {
        if (this.state.CurrentLevel != ConnectionState.ONLINE)
        {
            this.Paused = true;
        }
        int messageId = forward ? 2005 : 2006;
        this.screenManager.helpOverlay.Open(Strings.Get(messageId), PromptScreen.PromptChoice.Yes);
        this.screenManager.helpOverlay.SetCallbacks(new Action(this.ClearHoverFlag), null, null);
        this.screenManager.helpOverlay.SetThresholds(2004, 0, 0);
    }

    private void OnLevelSkipped(object sender, PageChangedEventArgs e)
    {
        // A skip is sent only when the page actually changed, which avoids sending a command for
        // the current level again.
        if (this.level.Revision != e.PageIndex)
        {
            this.SendNetworkMessage(GameCommand.SkipPuzzle, new object[] { e.PageIndex });
        }
    }
}
