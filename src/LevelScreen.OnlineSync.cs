/*
 * Runs the online side of a level: moving between levels with confirmation dialogs, sampling
 * latency, detecting desyncs by comparing checksums, and showing a short list of chat-style
 * labels. PrepareLevel sets four chunk marks (maxX, minX, highestLevel, firstLevel), and
 * CollectSamples and SubmitScore act when currentChunk reaches one, then move it forward through
 * WrapKey. Results go to other players through gameServices.RaiseEvent, with codes 2 to 5 for
 * records, labels, checksums and latency level. A confirmed restart runs the action queued in
 * onExit, and a cancelled one clears it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using LodeRunner.Tiles;

internal partial class LevelScreen : DrawableGameComponent, IUpdatable, IRestartable, ILevelListener, IPausable
{
	/// <summary>
	/// Custom sessions ignore navigation. If the hero is dead and settings are not locked, a
	/// restart confirmation is shown, a delegate built on the captured state is queued in onExit,
	/// and the check further down returns.
	/// </summary>
	private void NavigateLevel(bool forward)
	{
		_1z capture = new _1z();
		capture._Fw = this;
		capture._kb = forward;
		if (session.IsCustom)
		{
			return;
		}
		if (!session.IsHeroAlive & !SettingsManager.IsLocked)
		{
			ConfirmRestart();
			onExit = new Action(capture._FDA);
		}
		// Negated form of the test above: a dead hero with unlocked settings stops here, and only
		// a confirmed dialog runs the queued action.
		if (!(session.IsHeroAlive | SettingsManager.IsLocked))
		{
			return;
		}
		if (capture._kb)
		{
			// Same as Level >= TileCode: with TileCode 10, level 10 asks for confirmation and
			// level 9 sends a skip to 10.
			if (level.Level + 1 >= session.TileCode + 1)
			{
				ShowSkipConfirmation(true);
			}
			else
			{
				SendPacket(GameCommand.SkipPuzzle, new object[] { level.Level + 1 });
			}
			return;
		}
		// Going back needs a non-zero target below TileCode; from level 1 the target is 0, so the
		// confirmation is shown instead.
		if (level.Level - 1 != 0 && level.Level - 1 < session.TileCode)
		{
			SendPacket(GameCommand.SkipPuzzle, new object[] { level.Level - 1 });
			return;
		}
		ShowSkipConfirmation(false);
	}

	private void ShowSkipConfirmation(bool forward)
	{
		if (session.CurrentPhase != GameMode.ONLINE)
		{
			IsPaused = true;
		}
		// The message id depends on direction, and the Yes button runs ResetActive.
		int messageId = forward ? 2005 : 2006;
		dialogs.HelpBalloon.ShowDialog(Strings._1g(messageId), GameplayScene.DialogChoice.Yes);
		dialogs.HelpBalloon.SetCallbacks(new Action(ResetActive), null, null);
		dialogs.HelpBalloon.ApplyButtonValues(2004, 0, 0);
	}

	/// <summary>
	/// Sends a skip only when the selected index differs from the current level, so reselecting the
	/// same level sends no packet.
	/// </summary>
	private void SyncLevelIndex(object b, SelectionChangedArgs a)
	{
		if (level.Level != a.SelectedIndex)
		{
			SendPacket(GameCommand.SkipPuzzle, new object[] { a.SelectedIndex });
		}
	}

	private void ConfirmRestart()
	{
		if (session.CurrentPhase != GameMode.ONLINE)
		{
			IsPaused = true;
		}
		// Yes runs RunPendingAction and Cancel runs ClearPendingAction; both unpause.
		dialogs.HelpBalloon.SetCallbacks(new Action(RunPendingAction), null, new Action(ClearPendingAction));
		dialogs.HelpBalloon.ShowDialog(Strings._1g(2007), GameplayScene.DialogChoice.YesCancel);
		dialogs.HelpBalloon.ApplyButtonValues(2008, 0, 2009);
		Audio.PlaySound(5250);
	}

	private void RunPendingAction()
	{
		IsPaused = false;
		// The hero is marked alive before the queued action runs; the action may be null when
		// nothing was queued.
		session.IsHeroAlive = true;
		Action action = onExit;
		if (action == null)
		{
			return;
		}
		action();
	}

	private void ClearPendingAction()
	{
		IsPaused = false;
		// Dropping the action keeps a later confirmation from running a stale one.
		onExit = null;
	}

	public GameMode GameMode
	{
		get
		{
			return session.CurrentPhase;
		}
	}

	public bool IsPaused
	{
		get
		{
			return isPaused;
		}
		set
		{
			_Hj(value);
		}
	}

	private void PrepareLevel()
	{
		// isHeld makes repeated calls do nothing until ResetLevel clears it; the lists created
		// here are the ones ResetLevel clears.
		if (isHeld)
		{
			return;
		}
		gameServices.RegisterListener(this);
		chunkCount = 3;
		checksums = new List<uint>();
		pendingIds = new List<int>();
		// With gridWidth 60, a checksum is taken at chunk 30 and compared at chunk 60, and each
		// mark then moves gridWidth further through WrapKey; borderSize sets the latency marks the
		// same way.
		maxX = gridWidth;
		minX = (ushort)(gridWidth / 2);
		highestLevel = borderSize;
		firstLevel = (ushort)(borderSize / 2);
		backgroundTexture = contentLoader._zgA<Texture2D>(130, null);
		isHeld = true;
		gameServices.LocalPlayer.IsAway = true;
		isLoaded = true;
		gameServices.ScheduleDelayedAction(2000, new Action(ClearPaused));
	}

	private void ResetLevel()
	{
		// Does nothing unless PrepareLevel has run, so the lists below exist.
		if (!isHeld)
		{
			return;
		}
		isHeld = false;
		gameServices.UnregisterListener(this);
		gameServices.Disconnect();
		attemptCount = 0;
		lastLevel = 0;
		pendingIds.Clear();
		checksums.Clear();
	}

	private void RecordEntry(ushort b)
	{
		// Round-trip time is clamped to 0–255 to fit a byte; an RTT of 300 is stored as 255.
		SaveRecord record = new SaveRecord
		{
			Id = b,
			Marker = (byte)currentEntityIndex,
			Flags = (byte)ClampFloat(gameServices.RoundTripTime, 0f, 255f),
		};
		// Index 255 means no local entity: nothing is sent, but the record is still registered
		// locally.
		if (currentEntityIndex != 255)
		{
			guards[currentEntityIndex]._rm();
			// Size is filled only while activeScreen is the top window, otherwise 0.
			record.Size = ((dialogs.TopWindow == activeScreen) ? guards[currentEntityIndex]._YA() : 0);
			if (commandRouter.PendingCount != 0)
			{
				record.Payload = commandRouter.DequeueMessage();
			}
			gameServices.RaiseEvent(2, record.ToBytes(), true);
		}
		RegisterActor(record);
	}

	private void CollectSamples()
	{
		if (!SettingsManager.Settings.ExperimentalMode)
		{
			return;
		}
		if (session.CurrentPhase != GameMode.ONLINE)
		{
			return;
		}
		if (gameServices.Lobby._4HA)
		{
			// Collects the clamped RTT of every record stored under the current chunk.
			foreach (SaveRecord record in actorsByKey[currentChunk])
			{
				pendingIds.Add(record.Flags);
			}
			if (currentChunk == firstLevel)
			{
				firstLevel = WrapKey(currentChunk + borderSize);
				// Averages map to levels: below 30 gives 0, 30–49 gives 1, 50–69 gives 2, and 70
				// or more gives 3; an average of 45 gives 1.
				int average = (int)AverageOf(pendingIds);
				if (average < 30)
				{
					bestScore = 0;
				}
				else if (average < 50)
				{
					bestScore = 1;
				}
				else if (average < 70)
				{
					bestScore = 2;
				}
				else
				{
					bestScore = 3;
				}
				gameServices.RaiseEvent(5, bestScore, true);
				pendingIds.Clear();
			}
		}
		// Applied whether or not the lobby flag is set, so chunkCount takes whatever bestScore
		// currently holds.
		if (currentChunk == highestLevel)
		{
			highestLevel = WrapKey(currentChunk + borderSize);
			chunkCount = bestScore;
		}
	}

	private void SubmitScore()
	{
		if (session.CurrentPhase != GameMode.ONLINE)
		{
			return;
		}
		// This check runs before the minX one in the same call. An empty checksum list also counts
		// as a mismatch, because its distinct count is 0.
		if (currentChunk == maxX)
		{
			maxX = WrapKey(currentChunk + gridWidth);
			if (checksums.Distinct().Count() != 1)
			{
				SaveProgress2();
				dialogs.HelpBalloon.ShowDialog(Strings._1g(20033), GameplayScene.DialogChoice.None);
				gameServices.ScheduleDelayedAction(maxEnemies, new Action(RestartSession));
				isBusy2 = true;
				// attemptCount counts mismatches on one level and restarts at 0 on a new level;
				// with maxAttempts 3, the third mismatch on level 7 shows the extra message.
				if (lastLevel != level.Level)
				{
					attemptCount = 0;
					lastLevel = level.Level;
				}
				attemptCount++;
				if (attemptCount == maxAttempts)
				{
					ShowMessageById(20032);
				}
			}
			checksums.Clear();
		}
		if (currentChunk == minX)
		{
			// Checksums are kept locally and broadcast so peers can compare them at the next maxX
			// mark.
			uint checksum = ComputeChecksum();
			checksums.Add(checksum);
			gameServices.RaiseEvent(4, checksum, true);
			minX = WrapKey(currentChunk + gridWidth);
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void SaveProgress2()
	{
		// Builds a text report of session values and each guard's slot and location, then writes
		// it hex-encoded, followed by the packed level, to a file under DataPath, replacing any
		// file there.
		StringBuilder stringBuilder = CreateBuilder();
		AppendLine(stringBuilder, ConcatThree(Module.t<string>(-82706002), SettingsManager.AssemblyVersion, Module.p<string>(-1265162149)));
		AppendNewLine(stringBuilder);
		AppendLine(stringBuilder, Module.p<string>(-2112121986));
		AppendNewLine(stringBuilder);
		AppendLine(stringBuilder, FormatString(Module.t<string>(1857403826), currentChunk));
		AppendLine(stringBuilder, FormatString(Module.p<string>(-1023073611), gameServices.RoomCustomValue));
		AppendLine(stringBuilder, FormatString(Module.p<string>(-918919055), NextRandom(PhotonNetworkComponent.RandomSource)));
		AppendLine(stringBuilder, FormatString(Module.s<string>(-1555863391), level.Level));
		AppendLine(stringBuilder, FormatString(Module.q<string>(-1978376026), checksumSeed));
		AppendLine(stringBuilder, FormatString(Module.r<string>(455731504), pendingOperations.Count));
		foreach (Actor actor in guards)
		{
			AppendLine(stringBuilder, FormatTwo(Module.s<string>(1868394645), actor.Slot, actor.Location));
		}
		AppendNewLine(stringBuilder);
		BinaryWriter b = CreateWriter(OpenFile(CombinePath(SettingsManager.DataPath, Module.r<string>(-873287405)), FileMode.Create, FileAccess.Write));
		try
		{
			GridHelper.WriteHex(ToText(stringBuilder), b, 0);
			WriteBytes(b, level.Pack());
		}
		finally
		{
			// The writer is disposed even when writing throws.
			if (b != null)
			{
				DisposeItem(b);
			}
		}
	}

	/// <summary>
	/// Delayed callback from SubmitScore: refreshes tiles, clears isBusy2 and hides the balloon.
	/// </summary>
	private void RestartSession()
	{
		RefreshTileStates(false);
		isBusy2 = false;
		dialogs.SendWindowToBack(dialogs.HelpBalloon);
	}

	private uint ComputeChecksum()
	{
		_s6 buffer = default(_s6);
		// Three 16-bit fields plus X and Y per guard; three guards give 6 + 12 = 18 bytes, hashed
		// with CRC32.
		buffer._wHA = new byte[6 + guards.Count * 4];
		buffer._8A = 0;
		WriteInt16(checksumSeed, ref buffer);
		WriteInt16(level.Level, ref buffer);
		WriteInt16(pendingOperations.Count, ref buffer);
		foreach (Actor actor in guards)
		{
			WriteInt16(actor.Location.X, ref buffer);
			WriteInt16(actor.Location.Y, ref buffer);
		}
		return Crc32.ComputeCrc32(buffer._wHA);
	}

	private void HandleInput()
	{
		if (session.CurrentPhase != GameMode.ONLINE)
		{
			return;
		}
		// An enabled menu that is not on top is sent back, and the rest of the input is skipped
		// this frame.
		if (dialogs.TopWindow != MenuChoices && MenuChoices.IsEnabled)
		{
			dialogs.SendWindowToBack(MenuChoices);
			return;
		}
		// Alt combinations are ignored so Enter with Alt does not open the menu.
		if (inputState.IsAltDown())
		{
			return;
		}
		if (!inputState.WasKeyJustPressed(Keys.Enter))
		{
			return;
		}
		if (!MenuChoices.IsEnabled)
		{
			MenuChoices.Uninitialize();
			return;
		}
		dialogs.SendWindowToBack(MenuChoices);
		if (!IsEmptyString(MenuChoices.Message))
		{
			ShowMessage(MenuChoices.Message);
		}
	}

	private void ShowMessage(string b)
	{
		TileDefinition definition = session.FindTileByKey(gameServices.LocalActorNumber);
		// The text is broadcast first and then shown locally in the sender's tile color, with no
		// sound.
		gameServices.RaiseEvent(3, b, false);
		ShowLabel(b, definition.GetColor(), false);
	}

	private void ShowLabel(string b, Color a, bool by = true)
	{
		if (session.CurrentPhase != GameMode.ONLINE)
		{
			return;
		}
		// Copies slots 0–4 into 1–5, so slot 5's old entry is overwritten and slot 0 takes the new
		// label with its timer reset.
		for (int i = 5; i > 0; i--)
		{
			fakeTargets[i] = fakeTargets[i - 1];
		}
		fakeTargets[0]._2w = b;
		fakeTargets[0]._6I = 0.0;
		fakeTargets[0]._KcA = true;
		fakeTargets[0]._gv = a;
		if (by)
		{
			Audio.PlaySound(7004);
		}
	}

	private void DrawHints()
	{
		if (session.CurrentPhase != GameMode.ONLINE)
		{
			return;
		}
		Rectangle bounds = GridHelper.PlayArea;
		Point location = bounds.Location;
		int width;
		for (int b = 0; b < fakeTargets.Length; b++)
		{
			if (fakeTargets[b]._KcA)
			{
				// Rows are 15 pixels apart; the dark backing is the text width plus CellPadding +
				// 1, and the text is inset 5 right and 1 up.
				location.Y = GridHelper.PlayArea.Y + b * 15;
				width = (int)font.MeasureString(fakeTargets[b]._2w).X;
				DrawRectangle(canvas, backgroundTexture, new Rectangle(location.X, location.Y, width + CellPadding + 1, font.LineSpacing - 1), Color.Black * 0.6f);
				canvas._tS(font, fakeTargets[b]._2w, new Vector2((float)(location.X + 5), (float)(location.Y - 1)), fakeTargets[b]._gv);
			}
		}
	}

	private void ShowMessageById(int b)
	{
		// Writes the report, blocks with a dialog that has no buttons, and schedules
		// InvalidateView after maxEnemies.
		WriteReport();
		isBusy2 = true;
		dialogs.HelpBalloon.ShowDialog(Strings._1g(b), GameplayScene.DialogChoice.None);
		gameServices.ScheduleDelayedAction(maxEnemies, new Action(InvalidateView));
	}

	private void PlaceTile(TileTypes b, int @as, int by)
	{
	}

	/// <summary>
	/// The passed text is not used; a fixed message is shown.
	/// </summary>
	public void ShowFailure(string b)
	{
		ShowMessageById(20034);
	}

	public void Refresh()
	{
	}

	public void Abort()
	{
		throw CreateNotImplemented();
	}

	public void OnExitRequested(PlayerInfo b)
	{
	}
}
