/*
 * Runs one frame of a level in a fixed order of guards: an exit request resets the session,
 * loading or an inactive level stops early, and a busy flag skips the tick. Otherwise one or two
 * ticks run. Each tick records numbered chunks of SaveRecord entries into actorsByKey, at most
 * chunkCount ahead of currentChunk. Every 16 scaled milliseconds it replays the current chunk once
 * enough records exist, then runs UpdateFrame and advances. UpdateFrame then updates guards,
 * actors, tiles, effects and the wandering fake target, and stops looping sounds once no guard
 * state keeps them alive.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

internal partial class LevelScreen : DrawableGameComponent, IUpdatable, IRestartable, ILevelListener, IPausable
{
    public override void Update(GameTime gameTime)
    {
        if (exitRequested)
        {
            ResetSession();
            return;
        }
        if (assetLoader.IsLoading)
        {
            return;
        }
        UpdateLevel(gameTime);
        if (!isActive)
        {
            return;
        }
        // Each flagged fake target counts up its seconds and is cleared once it reaches 7; the
        // last frame's time can carry it slightly past 7 first.
        for (int i = 0; i < fakeTargets.Length; i++)
        {
            if (!fakeTargets[i]._KcA)
            {
                continue;
            }
            if (fakeTargets[i]._6I < 7d)
            {
                fakeTargets[i]._6I += GetElapsedGameTime(gameTime).TotalSeconds;
            }
            else
            {
                fakeTargets[i]._KcA = false;
            }
        }
        if (session.IsHidden)
        {
            // Maps the share of consumed chunks onto 0..616 using integer math, e.g. itemCount 10
            // with 4 chunks left gives 60 then 369.
            lastX = (itemCount - actorsByKey.Count) * 100 / itemCount * 616 / 100;
        }
        if (isBusy2)
        {
            return;
        }
        ProcessTick(gameTime);
        // A speed boost runs a second full tick in the same frame, consuming elapsed time and
        // chunks twice.
        if (isSpeedBoosted)
        {
            ProcessTick(gameTime);
        }
    }

    private void ProcessTick(GameTime gameTime)
    {
        if (!IsInteractionAllowed())
        {
            return;
        }
        // The first allowed tick only fills chunks 0 to chunkCount-1 and returns without advancing
        // playback.
        if (!isConnected)
        {
            isConnected = true;
            for (ushort chunk = 0; chunk < chunkCount; chunk++)
            {
                RecordChunk(chunk);
            }
            return;
        }
        if (!isLoading)
        {
            // Keeps the recorded window chunkCount ahead of the chunk being played; isLoading
            // makes this happen once per currentChunk until it advances.
            RecordChunk(WrapKey(currentChunk + chunkCount));
            isLoading = true;
        }
        // TimeSpan.Milliseconds is only the 0 to 999 millisecond part, scaled by session speed; at
        // most one 16 ms step runs per tick, so a surplus carries over.
        elapsedMilliseconds += GetElapsedGameTime(gameTime).Milliseconds * session.Speed;
        if (elapsedMilliseconds >= 16m)
        {
            elapsedMilliseconds -= 16m;
            // Playback waits until the current chunk holds at least session.Score records.
            if (actorsByKey.ContainsKey(currentChunk) && actorsByKey[currentChunk].Count >= session.Score)
            {
                CollectSamples();
                foreach (SaveRecord record in actorsByKey[currentChunk])
                {
                    // Empty records dispatch nothing but are still passed to TrackActor.
                    if (!record.IsEmpty)
                    {
                        commandRouter.Dispatch(record.Payload);
                        guards[record.Marker]._1GA(record.Size);
                    }
                    TrackActor(record);
                }
                List<SaveRecord> removed;
                actorsByKey.TryRemove(currentChunk, out removed);
                UpdateFrame(gameTime);
                currentChunk = WrapKey(currentChunk + 1);
                isLoading = false;
                SubmitScore();
            }
        }
        // A hidden session ends once every recorded chunk has been consumed and nothing is busy.
        if (session.IsHidden && actorsByKey.Count == 0 && !isBusy)
        {
            isEnding = true;
            exitRequested = true;
        }
    }

    private void RecordChunk(ushort chunk)
    {
        if (session.IsHidden)
        {
            return;
        }
        // Online play hands the chunk to RecordEntry instead of building per-guard records.
        if (session.CurrentPhase == GameMode.ONLINE)
        {
            RecordEntry(chunk);
            return;
        }
        foreach (Actor guard in guards)
        {
            guard._rm();
            // Each guard still gets _rm called before the IsActive2 check skips it.
            if (guard.IsActive2)
            {
                continue;
            }
            SaveRecord record = new SaveRecord() { Id = chunk, Marker = (byte)guard.Slot, Size = guard._YA() };
            // Each record takes at most one queued router message, so messages are spread across
            // guards in list order.
            if (commandRouter.PendingCount != 0)
            {
                record.Payload = commandRouter.DequeueMessage();
            }
            RegisterActor(record);
        }
    }

    private void UpdateFrame(GameTime gameTime)
    {
        RefreshState state = new RefreshState();
        if (HasNoRemainingTiles())
        {
            return;
        }
        if (isEnding)
        {
            return;
        }
        if (isBusy)
        {
            return;
        }
        if (activeLevel != 0)
        {
            GoToLevel(activeLevel);
        }
        // While falling, the frame stalls until HasBunglerCell succeeds, which resumes audio and
        // sets both flags.
        if (isFalling && !isPaused)
        {
            if (!HasBunglerCell())
            {
                return;
            }
            Audio.ResumeAll();
            isFalling = false;
            hasPendingUpdate = true;
            isFrozen = true;
        }
        if (isPaused)
        {
            return;
        }
        // Subsystems update in this order each unpaused frame, before guard state decides which
        // loops keep playing.
        UpdatePhazes();
        UpdateGuards();
        UpdateActors();
        FinishBricks();
        ProcessPendingTiles();
        PruneFinishedTiles();
        ProcessActiveTiles();
        UpdateEffects();
        UpdateHoles();
        UpdateTileAnimations();
        foreach (SpriteAnimator animator in actorsByCell.Values)
        {
            animator.Update2();
        }
        MoveFakeTarget();
        // The flags are reset before guards.ForEach runs _T8 on each guard; _95 and _If left false
        // stop their looping sounds.
        state._95 = false;
        state._If = false;
        state._2i = true;
        guards.ForEach(state._T8);
        if (!state._95 && Audio.IsPlaying(5006))
        {
            Audio.StopSound(5006);
        }
        if (!state._If && Audio.IsPlaying(5117))
        {
            Audio.StopSound(5117);
        }
        // If _2i is still true and no update is pending, a missing bungler cell starts falling and
        // silences every sound but one.
        if (!hasPendingUpdate && state._2i)
        {
            if (!HasBunglerCell())
            {
                isFalling = true;
                Audio.StopAllExcept(new int[] { 5026 });
                return;
            }
            hasPendingUpdate = true;
            isFrozen = true;
        }
        InitializeBoard();
        _mj(gameTime);
    }

    private void UpdateTileAnimations()
    {
        foreach (SpriteAnimator animator in activeTiles2.Values)
        {
            animator.Update2();
        }
        foreach (TileEntry entry in pendingOperations)
        {
            entry.ProcessPending();
        }
        // An empty list resets the countdown to 0, so the first later entry is chosen on its next
        // frame.
        if (pendingOperations.Count <= 0)
        {
            frameCounter = 0;
            return;
        }
        frameCounter--;
        if (frameCounter > 0)
        {
            return;
        }
        int index = NextRandomInRange(GridHelper.Rng, 0, pendingOperations.Count);
        TileEntry selected = pendingOperations[index];
        if (!selected.IsActive)
        {
            return;
        }
        if (selected.owner.Stopped)
        {
            return;
        }
        selected.owner.Subscribe(SpriteAnimator.AnimationEvent.End, selected.owner.Rewind);
        selected.owner.Play(false);
        // The random bound shrinks as entries grow, e.g. 4 entries with CellPadding 8 give 32767 /
        // 32 = 1023.
        int range = pendingOperations.Count * CellPadding;
        int delay = NextRandomBelow(GridHelper.Rng, 32767 / range);
        frameCounter = MinOf(MaxOf(delay, 50), 100);
    }

    private void MoveFakeTarget()
    {
        // maxDepth counts down frames between steps and is reloaded to CellPadding times
        // level.ActiveSlot after each step.
        if (maxDepth != 0)
        {
            maxDepth--;
            return;
        }
        // The target cycles TopEdgeRight, DownLeft, BottomEdgeRight, UpLeft; the diagonal modes
        // finish only when column and row both reach their targets.
        switch (edgeMode)
        {
            case EdgeMode.eFakeTargetTopEdgeRight:
                column++;
                if (column == maxColumn)
                {
                    edgeMode = EdgeMode.eFakeTargetDownLeft;
                }
                break;
            case EdgeMode.eFakeTargetBottomEdgeRight:
                column++;
                if (column == maxColumn)
                {
                    edgeMode = EdgeMode.eFakeTargetUpLeft;
                }
                break;
            case EdgeMode.eFakeTargetDownLeft:
                if (column > minColumn)
                {
                    column--;
                }
                if (playerY < minRow)
                {
                    playerY++;
                }
                if (column == minColumn && playerY == minRow)
                {
                    edgeMode = EdgeMode.eFakeTargetBottomEdgeRight;
                }
                break;
            case EdgeMode.eFakeTargetUpLeft:
                if (column > minColumn)
                {
                    column--;
                }
                if (playerY > maxRow)
                {
                    playerY--;
                }
                if (column == minColumn && playerY == maxRow)
                {
                    edgeMode = EdgeMode.eFakeTargetTopEdgeRight;
                }
                break;
        }
        maxDepth = CellPadding * level.ActiveSlot;
    }
}
