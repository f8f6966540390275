/*
 * Runs one frame of the level. Update ages on-screen messages, handles the timed countdown and the
 * progress interpolation, then calls DrainQueue, and calls it twice when an edit is pending.
 * DrainQueue queues input packets ahead of currentKey and turns elapsed time, scaled by speed,
 * into 16 ms steps. A step runs only once the current key holds state.Attempts packets; then each
 * packet is dispatched, AdvanceState simulates one tick, and currentKey moves on. AdvanceState
 * runs the update passes in a fixed order and decides when the exit opens.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

internal partial class Level2 : DrawableGameComponent, IRenderable, IUpdatable, IResettable, ILevelHost
{
	public override void Update(GameTime gameTime)
	{
		// DrainQueue sets this flag once a visible run has no queued packets left; the next frame
		// only clears state.
		if (exitRequested)
		{
			ClearState();
			return;
		}
		if (gameSession.Active)
		{
			return;
		}

		UpdateLevel(gameTime);
		if (!isInitialized)
		{
			return;
		}

		// Each visible message adds frame time to its Duration until that reaches 7 seconds, and
		// is hidden on the following frame.
		for (int index = 0; index < messageLines.Length; index++)
		{
			if (!messageLines[index].Visible)
			{
				continue;
			}
			if (messageLines[index].Duration < 7.0)
			{
				messageLines[index].Duration += GetElapsedGameTime(gameTime).TotalSeconds;
			}
			else
			{
				messageLines[index].Visible = false;
			}
		}

		if (state.Elapsed.TotalMinutes > 0.0 && !isPaused && !AllBunglersCaught())
		{
			if (GetStopwatchElapsed(frameTimer) > state.Elapsed)
			{
				RunStartupSequence();
				return;
			}
			// bonusStep holds the minute mark for the next warning. With 30 minutes allowed and 22
			// elapsed, 8 remain, so 8 <= 10 and the next mark comes 5 minutes later; otherwise it
			// comes AudioTrackOffset minutes later.
			if (bonusStep > 0.0 && GetStopwatchElapsed(frameTimer).TotalMinutes >= bonusStep)
			{
				bonusStep += (state.Elapsed.TotalMinutes - GetStopwatchElapsed(frameTimer).Minutes <= 10.0) ? 5 : AudioTrackOffset;
				object[] args = new object[] { RoundValue(state.Elapsed.TotalMinutes - GetStopwatchElapsed(frameTimer).Minutes, 0) };
				AddMessage(FormatWithProvider(GetInvariantCulture(), Strings.Get(20016), args), GridHelpers.HighlightColor, true);
				soundPlayer.PlaySound(7004, true, 1f);
			}
		}

		if (state.IsVisible)
		{
			alpha += (float)GetElapsedGameTime(gameTime).TotalMilliseconds;
			if (alpha > 1f)
			{
				alpha = 0f;
			}
			previousLevel = lastTick;
			// Integer math scales the key's share of capacity to 0..616: for key 50 of 200,
			// 5000/200 gives 25, then 25*616/100 gives 154.
			int progress = currentKey * 100 / capacity * 616 / 100;
			lastTick = progress;
			lastSpawnTick = (int)LerpValue(previousLevel, lastTick, alpha);
		}

		if (isFinished)
		{
			return;
		}
		DrainQueue(gameTime);
		// With a pending edit, up to two steps can run in one frame.
		if (hasPendingEdit)
		{
			DrainQueue(gameTime);
		}
	}

	private void DrainQueue(GameTime gameTime)
	{
		if (!CanProceed())
		{
			return;
		}

		// The first call only queues keys 0 to checksumSlot-1 and returns without stepping.
		if (!isFlushed)
		{
			isFlushed = true;
			for (ushort key = 0; key < checksumSlot; key++)
			{
				QueueItems(key);
			}
			return;
		}

		if (!isCompleted)
		{
			// Keeps queuing checksumSlot keys ahead of the key being consumed, once per key.
			QueueItems(ToTileKey(currentKey + checksumSlot));
			isCompleted = true;
		}

		// At most one 16 ms step runs per call, and any surplus stays in carryMs for later frames.
		carryMs += (decimal)GetElapsedGameTime(gameTime).Milliseconds * state.Speed;
		if (carryMs >= 16m)
		{
			carryMs -= 16m;
			if (messageQueues.ContainsKey(currentKey) && messageQueues[currentKey].Count >= state.Attempts)
			{
				UpdateLatencyMarker();
				foreach (Packet packet in messageQueues[currentKey])
				{
					// Empty packets skip dispatch and button loading but are still registered.
					if (!packet.IsEmpty)
					{
						codec.DispatchMessage(packet.Data);
						Entities[packet.Channel].LoadButtonStates(packet.Sequence);
					}
					RegisterSharedSprite(packet);
				}
				List<Packet> removed;
				messageQueues.TryRemove(currentKey, out removed);
				AdvanceState(gameTime);
				currentKey = ToTileKey(currentKey + 1);
				isCompleted = false;
				CheckSync();
			}
		}

		if (state.IsVisible && messageQueues.Count == 0 && !hasPendingSpawn)
		{
			isDirty = true;
			exitRequested = true;
		}
	}

	private void QueueItems(ushort key)
	{
		// No input is generated while state.IsVisible is set.
		if (state.IsVisible)
		{
			return;
		}
		if (state.CurrentLevel == ConnectionState.ONLINE)
		{
			SendTurn(key);
			return;
		}

		foreach (Actor actor in Entities)
		{
			// Frozen actors still update input but get no packet; each packet takes at most one
			// pending codec message.
			actor.UpdateInput();
			if (actor.IsFrozen2)
			{
				continue;
			}
			Packet packet = new Packet
			{
				Id = key,
				Channel = (byte)actor.ActorId,
				Sequence = actor.NextRandom()
			};
			if (codec.PendingCount != 0)
			{
				packet.Data = codec.DequeueMessage();
			}
			RegisterSprite(packet);
		}
	}

	private void AdvanceState(GameTime gameTime)
	{
		ActorFlags flags = new ActorFlags();
		if (AllBunglersCaught() || isDirty || hasPendingSpawn)
		{
			return;
		}

		if (currentLevel != 0)
		{
			AdvanceStage(currentLevel);
		}
		// While saving, every tick returns here until HasSpriteOfType succeeds; then sounds resume
		// and the exit opens.
		if (isSaving && !isPaused)
		{
			if (!HasSpriteOfType())
			{
				return;
			}
			soundPlayer.ResumeAll();
			isSaving = false;
			hasExitOpened = true;
			isActive = true;
		}
		if (isPaused)
		{
			return;
		}

		UpdateEffects();
		UpdateWalkers();
		RebuildBricks();
		UpdateActors2();
		UpdateRegenSprites();
		UpdateFallingSprites();
		UpdateSprites();
		UpdateActors3();
		UpdateDigs();
		UpdateTargets();

		foreach (SpriteAnimation animation in cells.Values)
		{
			animation.Update2();
		}
		MoveTowardEdge();

		// The flags are reset and then folded over every actor, so looping sounds stop once no
		// actor needs them.
		flags.AnyFalling = false;
		flags.AnyJackhammer = false;
		flags.AllIdle = true;
		Entities.ForEach(flags.Inspect);

		if (!flags.AnyFalling && soundPlayer.IsPlaying(5006))
		{
			soundPlayer.StopSound(5006);
		}
		if (!flags.AnyJackhammer && soundPlayer.IsPlaying(5117))
		{
			soundPlayer.StopSound(5117);
		}

		if (!hasExitOpened && flags.AllIdle)
		{
			// Without that sprite, saving starts and all sounds but one pause; the isSaving branch
			// above retries on later ticks.
			if (!HasSpriteOfType())
			{
				isSaving = true;
				soundPlayer.PauseSoundsExcept(new int[] { 5026 });
				return;
			}
			hasExitOpened = true;
			isActive = true;
		}

		InitializeLevel();
		UpdateMusic(gameTime);
	}

	private void UpdateTargets()
	{
		foreach (SpriteAnimation animation in cellSprites.Values)
		{
			animation.Update2();
		}
		foreach (CacheEntry entry in pendingTiles)
		{
			entry.Update();
		}

		if (pendingTiles.Count > 0)
		{
			// cursor counts ticks between idle animations. If the random tile is busy, cursor
			// stays at or below zero and the pick is retried next tick.
			cursor--;
			if (cursor > 0)
			{
				return;
			}
			int index = NextInRange(GridHelpers.RandomSource, 0, pendingTiles.Count);
			CacheEntry tile = pendingTiles[index];
			if (!tile.HasAnimation || tile.Animation.IsPlaying)
			{
				return;
			}
			tile.Animation.Subscribe(SpriteAnimation.AnimationEvent.End, tile.Animation.Rewind);
			tile.Animation.Play(false);
			int range = pendingTiles.Count * AudioTrackOffset;
			int delay = NextBelow(GridHelpers.RandomSource, 32767 / range);
			// The wait is clamped to 50..100 ticks, so a draw of 20 becomes 50.
			cursor = MinValue(MaxValue(delay, 50), 100);
			return;
		}
		// Resetting to zero lets a tile added later be picked on the next tick.
		cursor = 0;
	}

	private void MoveTowardEdge()
	{
		if (speedCounter != 0)
		{
			speedCounter--;
			return;
		}

		// The cursor runs right along its row to lastColumn, then diagonally down-left to
		// (firstColumn, lastRow), right again, then up-left to (firstColumn, firstRow). The
		// equality tests need column to start at or below lastColumn.
		switch (edge)
		{
			case FakeTargetEdge.eFakeTargetTopEdgeRight:
				column++;
				if (column == lastColumn)
				{
					edge = FakeTargetEdge.eFakeTargetDownLeft;
				}
				break;
			case FakeTargetEdge.eFakeTargetBottomEdgeRight:
				column++;
				if (column == lastColumn)
				{
					edge = FakeTargetEdge.eFakeTargetUpLeft;
				}
				break;
			case FakeTargetEdge.eFakeTargetDownLeft:
				if (column > firstColumn)
				{
					column--;
				}
				if (cursorY < lastRow)
				{
					cursorY++;
				}
				if (column == firstColumn && cursorY == lastRow)
				{
					edge = FakeTargetEdge.eFakeTargetBottomEdgeRight;
				}
				break;
			case FakeTargetEdge.eFakeTargetUpLeft:
				if (column > firstColumn)
				{
					column--;
				}
				if (cursorY > firstRow)
				{
					cursorY--;
				}
				if (column == firstColumn && cursorY == firstRow)
				{
					edge = FakeTargetEdge.eFakeTargetTopEdgeRight;
				}
				break;
		}

		// After each move, the cursor waits AudioTrackOffset * level.Slot ticks before moving
		// again.
		speedCounter = AudioTrackOffset * level.Slot;
	}
}
