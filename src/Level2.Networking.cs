/*
 * Runs the online side of a level: the exit prompt, pausing, session setup and teardown, sending
 * turns, a latency marker chosen by the master peer, a periodic checksum exchange that detects
 * desync, and chat. BeginOnlineSession sets the turn keys at which scheduled steps fire.
 * UpdateLatencyMarker and CheckSync compare currentKey against those keys and move each key one
 * period further after it fires. Outgoing data goes out through photonClient.RaiseEvent with codes
 * 2 to 5. Incoming events return through OnEvent, which feeds the same fields and RegisterSprite
 * as the local path. Several steps return early unless the state is ONLINE.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

internal partial class Level2 : DrawableGameComponent, IRenderable, IUpdatable, IResettable, ILevelHost
{
	public ConnectionState NetworkMode
	{
		get
		{
			return this.state.CurrentLevel;
		}
	}

	private void RequestExit()
	{
		// When prompts are disabled, the exit runs at once with no confirmation.
		bool flag = SettingsStore.CurrentSettings.DisableCheatPrompts;
		if (flag)
		{
			this.RunExitCallback();
			return;
		}
		// Only offline play is paused behind the prompt; an online game keeps running while it is
		// open.
		bool flag2 = this.state.CurrentLevel != ConnectionState.ONLINE;
		if (flag2)
		{
			this.Paused = true;
		}
		this.screenManager.helpOverlay.SetCallbacks(new Action(this.RunExitCallback), null, new Action(this.CancelExit));
		this.screenManager.helpOverlay.Open(Strings.Get(2007), PromptScreen.PromptChoice.YesCancel);
		this.screenManager.helpOverlay.SetThresholds(2008, 0, 2009);
		this.soundPlayer.PlaySound(5250);
	}

	private void RunExitCallback()
	{
		// The Paused setter only calls SendPauseState, so the getter shows whatever SendPauseState
		// stores in isPaused.
		this.Paused = false;
		this.state.IsCompleted = true;
		Action p = this.exitCallback;
		if (p != null)
		{
			p();
		}
	}

	private void CancelExit()
	{
		this.Paused = false;
		// Clearing the callback means a later RunExitCallback marks the level completed but
		// invokes nothing.
		this.exitCallback = null;
	}

	public bool Paused
	{
		get
		{
			return this.isPaused;
		}
		set
		{
			this.SendPauseState(value);
		}
	}

	private void BeginOnlineSession()
	{
		// isEditing guards against setting up twice; EndOnlineSession clears it.
		if (this.isEditing)
		{
			return;
		}
		this.isEditing = true;
		this.photonClient.LocalPlayer.ExtraFlagEnabled = true;
		this.photonClient.AddListener(this);
		this.photonClient.ScheduleCallback(2000, new Action(this.ClearPauseFlag));
		this.backgroundTexture = this.contentLoader.Load<Texture2D>(130, null);
		this.isPending = true;
		// The scheduled keys start half a period early. For example, with slotCount 120 the
		// checksum is sent at key 60 and compared at key 120, then sent at 180 and compared at
		// 240. The marker keys are staggered the same way with goldTileId, so the master
		// broadcasts a marker before every peer applies it at lastSlot.
		this.holeTileId = (ushort)(this.goldTileId / 2);
		this.frameHistory = new List<int>();
		this.exitTileId = (ushort)(this.slotCount / 2);
		this.lastSlot = this.goldTileId;
		this.checksumSlot = 3;
		this.frameIds = new List<uint>();
		this.ladderTileId = this.slotCount;
	}

	private void EndOnlineSession()
	{
		bool flag = !this.isEditing;
		if (!flag)
		{
			this.frameIds.Clear();
			this.lives = 0;
			this.highestLevel = 0;
			this.frameHistory.Clear();
			this.photonClient.DisconnectClient();
			bool flag2 = this.hoveredTile != null;
			if (flag2)
			{
				this.hoveredTile.Dispose();
			}
			this.isEditing = false;
			// The listener is removed last, so events still arrive during the disconnect above.
			this.photonClient.RemoveListener(this);
		}
	}

	private void SendTurn(ushort turn)
	{
		// The round-trip time is clamped to 0–255 so it fits the byte-sized Priority field. The
		// master averages these values in UpdateLatencyMarker.
		Packet cf = new Packet
		{
			Id = turn,
			Channel = (byte)this.lastIndex,
			Priority = (byte)this.ClampValue(this.photonClient.RoundTripTime, 0f, 255f)
		};
		// A lastIndex of 255 skips the actor step, so the packet carries only the turn id and
		// timing.
		bool flag = this.lastIndex != 255;
		if (flag)
		{
			this.Entities[this.lastIndex].UpdateInput();
			// A random sequence is drawn only while the level's scene is the top dialog; otherwise
			// it is 0.
			cf.Sequence = ((this.screenManager.TopDialog == this.currentScene) ? this.Entities[this.lastIndex].NextRandom() : 0);
			bool flag2 = this.codec.PendingCount > 0;
			if (flag2)
			{
				cf.Data = this.codec.DequeueMessage();
			}
		}
		// The sender registers its own packet through the same RegisterSprite call that OnEvent
		// uses for packets from peers.
		this.RegisterSprite(cf);
		this.photonClient.RaiseEvent(2, cf.ToBytes(), true);
	}

	private void UpdateLatencyMarker()
	{
		bool flag = !SettingsStore.CurrentSettings.OnlineBeta;
		if (flag || this.state.CurrentLevel != ConnectionState.ONLINE)
		{
			return;
		}
		// Only the master collects the Priority of each packet queued for this key. When the key
		// reaches holeTileId, it averages them and maps the average to a marker. Example: an
		// average of 55 falls through to the else branch and gives 2. Below 30 gives 0, 30–49
		// gives 1, and 70 or more gives 3.
		if (this.photonClient.Properties.IsLocalMaster)
		{
			foreach (Packet current in this.messageQueues[this.currentKey])
			{
				this.frameHistory.Add((int)current.Priority);
			}
			bool flag2 = this.currentKey == this.holeTileId;
			if (flag2)
			{
				this.holeTileId = this.ToTileKey(this.currentKey + this.goldTileId);
				int num = (int)this.AverageOf(this.frameHistory);
				if (num < 30)
				{
					this.currentMarker = 0;
				}
				else if (num < 50)
				{
					this.currentMarker = 1;
				}
				else if (num >= 70)
				{
					this.currentMarker = 3;
				}
				else
				{
					this.currentMarker = 2;
				}
				this.photonClient.RaiseEvent(5, this.currentMarker, true);
				this.frameHistory.Clear();
			}
		}
		// Every peer, the master included, adopts currentMarker at lastSlot. OnEvent's
		// TimingAdjustment case can also set currentMarker.
		bool flag5 = this.currentKey == this.lastSlot;
		if (flag5)
		{
			this.lastSlot = this.ToTileKey(this.currentKey + this.goldTileId);
			this.checksumSlot = this.currentMarker;
		}
	}

	private void CheckSync()
	{
		bool flag = this.state.CurrentLevel != ConnectionState.ONLINE;
		if (flag)
		{
			return;
		}
		// frameIds holds the local checksum added at exitTileId plus those received through
		// OnEvent. The check passes only when exactly one distinct value is present. An empty list
		// counts as a mismatch.
		bool flag4 = this.currentKey == this.ladderTileId;
		if (flag4)
		{
			this.ladderTileId = this.ToTileKey(this.currentKey + this.slotCount);
			bool flag5 = this.frameIds.Distinct<uint>().Count<uint>() != 1;
			if (flag5)
			{
				this.WriteResyncReport();
				this.screenManager.helpOverlay.Open(Strings.Get(20033), PromptScreen.PromptChoice.None);
				this.photonClient.ScheduleCallback(this.levelNumber, new Action(this.ResumeAfterResync));
				this.isFinished = true;
				// lives counts mismatches for the current level revision and restarts when the
				// revision changes. When it equals levelIndex, the fatal error is shown; for
				// example, with levelIndex 3 this happens on the third mismatch.
				bool flag6 = this.highestLevel != this.level.Revision;
				if (flag6)
				{
					this.lives = 0;
					this.highestLevel = this.level.Revision;
				}
				this.lives++;
				bool flag3 = this.lives == this.levelIndex;
				if (flag3)
				{
					this.ShowFatalError(20032);
				}
			}
			this.frameIds.Clear();
		}
		bool flag2 = this.currentKey == this.exitTileId;
		if (flag2)
		{
			uint item = this.ComputeLocalChecksum();
			this.frameIds.Add(item);
			this.photonClient.RaiseEvent(4, item, true);
			this.exitTileId = this.ToTileKey(this.currentKey + this.slotCount);
		}
	}

	private void WriteResyncReport()
	{
		StringBuilder builder = this.CreateStringBuilder();
		this.AppendLine(builder, "melb.ln.resync.printf");
		this.AppendNewLine(builder);
		this.AppendLine(builder, this.FormatOne("melb.ln.resync.timer", this.currentKey));
		this.AppendLine(builder, this.FormatOne("melb.ln.resync.time", this.photonClient.RandomSeed));
		this.AppendLine(builder, this.FormatOne("melb.ln.resync.rng", this.NextAny(PhotonClientComponent.RandomSource)));
		this.AppendLine(builder, this.FormatOne("melb.ln.resync.lde", this.level.Revision));
		this.AppendLine(builder, this.ConcatThreeStrings("melb.ln.resync.settings", SettingsStore.AssemblyVersion, "melb.ln.resync.sep"));
		this.AppendLine(builder, this.FormatOne("melb.ln.resync.enemy", this.activeCount));
		this.AppendLine(builder, this.FormatOne("melb.ln.resync.piec", this.pendingTiles.Count));
		this.AppendNewLine(builder);
		foreach (Actor current in this.Entities)
		{
			this.AppendLine(builder, this.FormatTwo("melb.ln.resync.temp", current.ActorId, current.Position2));
		}
		this.AppendNewLine(builder);
		// FileMode.Create overwrites any earlier report. The text part is written first, then the
		// compressed level bytes.
		BinaryWriter binaryWriter = this.CreateBinaryWriter(this.OpenFileStream(this.CombinePath(SettingsStore.DataDirectory, "TRoulette.dat"), FileMode.Create, FileAccess.Write));
		try
		{
			GridHelpers.WriteString(this.ToText(builder), binaryWriter, 0);
			this.WriteBytes(binaryWriter, this.level.Compress());
		}
		finally
		{
			if (binaryWriter != null)
			{
				this.DisposeObject(binaryWriter);
			}
		}
	}

	private void ResumeAfterResync()
	{
		this.UpdateState(false);
		this.isFinished = false;
		this.screenManager.Remove(this.screenManager.helpOverlay);
	}

	/// <summary>
	/// The buffer holds three 16-bit header values and then X and Y for each entity, two bytes
	/// each. For example, 3 entities need 6 + 3 × 4 = 18 bytes. The CRC32 of that buffer is
	/// compared across peers in CheckSync.
	/// </summary>
	private uint ComputeLocalChecksum()
	{
		Level2.BufferWriter writer = default(Level2.BufferWriter);
		writer.Data = new byte[6 + this.Entities.Count * 4];
		writer.Index = 0;
		this.WriteInt16BigEndian(this.activeCount, ref writer);
		this.WriteInt16BigEndian(this.level.Revision, ref writer);
		this.WriteInt16BigEndian(this.pendingTiles.Count, ref writer);
		foreach (Actor current in this.Entities)
		{
			this.WriteInt16BigEndian(current.Position2.X, ref writer);
			this.WriteInt16BigEndian(current.Position2.Y, ref writer);
		}
		return Crc32.ComputeHash(writer.Data);
	}

	private void UpdateChatInput()
	{
		bool flag = this.state.CurrentLevel != ConnectionState.ONLINE;
		if (flag)
		{
			return;
		}
		// A chat box left open under another dialog is closed instead of taking input.
		bool flag2 = this.screenManager.TopDialog != this.pendingScreen && this.pendingScreen.IsActive;
		if (flag2)
		{
			this.screenManager.Remove(this.pendingScreen);
			return;
		}
		// Enter is ignored while Alt is held.
		bool flag3 = this.input.IsAltHeld();
		if (flag3)
		{
			return;
		}
		bool flag4 = this.input.WasKeyPressed(Keys.Enter);
		if (!flag4)
		{
			return;
		}
		// Enter toggles the chat box. Closing it sends the typed text, and empty text is dropped.
		if (this.pendingScreen.IsActive)
		{
			this.screenManager.Remove(this.pendingScreen);
			bool flag5 = !this.IsNullOrEmptyString(this.pendingScreen.LabelText);
			if (flag5)
			{
				this.SendChatMessage(this.pendingScreen.LabelText);
			}
		}
		else
		{
			this.pendingScreen.Activate();
		}
	}

	private void SendChatMessage(string text)
	{
		TileEntry entry = this.state.GetCellById(this.photonClient.ActorNumber);
		// The sender adds its own line locally and without the sound, because its own event is not
		// handled by OnEvent here.
		this.photonClient.RaiseEvent(3, text, false);
		this.AddMessage(text, entry.GetColor(), false);
	}

	private void AddMessage(string text, Color color, bool playSound = true)
	{
		bool flag = this.state.CurrentLevel == ConnectionState.ONLINE;
		if (flag)
		{
			// Lines move down one slot and the line at index 5 is dropped, so messageLines must
			// hold at least six entries. The new text goes into slot 0 with its duration reset.
			for (int i = 5; i >= 1; i--)
			{
				this.messageLines[i] = this.messageLines[i - 1];
			}
			this.messageLines[0].Label = text;
			this.messageLines[0].Duration = 0.0;
			this.messageLines[0].Visible = true;
			this.messageLines[0].Tint = color;
			if (playSound)
			{
				this.soundPlayer.PlaySound(7004);
			}
		}
	}

	private void DrawMessages()
	{
		bool flag = this.state.CurrentLevel != ConnectionState.ONLINE;
		if (flag)
		{
			return;
		}
		int num = 0;
		while (num < this.messageLines.Length && this.messageLines[num].Visible)
		{
			Point point = GridHelpers.BoardBounds.Location;
			point.Y = GridHelpers.BoardBounds.Y + num * 15;
			int width = (int)this.font.MeasureText(this.messageLines[num].Label).X;
			this.DrawTextureRect(this.renderer, this.backgroundTexture, new Rectangle(point.X, point.Y, width + AudioTrackOffset + 1, this.font.LineSpacing - 1), Color.Black * 0.6f);
			this.renderer.DrawString(this.font, this.messageLines[num].Label, new Vector2((float)(point.X + 5), (float)(point.Y - 1)), this.messageLines[num].Tint);
			num++;
		}
	}

	private void ShowFatalError(int messageId)
	{
		this.SaveReport();
		this.isFinished = true;
		this.screenManager.helpOverlay.Open(Strings.Get(messageId), PromptScreen.PromptChoice.None);
		// The flag set above stays on until the scheduled MarkPanelDirty callback runs.
		this.photonClient.ScheduleCallback(this.levelNumber, new Action(this.MarkPanelDirty));
	}

	private void OnTileChanged(TileTypes type, int x, int y)
	{
	}

	public void OnDisconnected(string cause)
	{
		this.ShowFatalError(20034);
	}

	public void OnConnected()
	{
	}

	public void OnDisconnectedByClient()
	{
	}

	public void OnPlayerJoined(PlayerProperties player)
	{
	}

	public void OnPlayerLeft(PlayerProperties player)
	{
		object obj;
		// A player leaving counts as expected only when its property named levelName is true. A
		// missing or false property ends the session with a fatal error.
		bool flag = player.TryGetProperty(this.levelName, out obj);
		if (flag && (bool)obj)
		{
			this.state.Attempts -= 1;
		}
		else
		{
			this.ShowFatalError(20035);
		}
	}

	public void OnEvent(int actorNumber, byte code, object data)
	{
		// Codes that match none of the cases are ignored.
		Level2.MessageKind kind = (Level2.MessageKind)code;
		switch (kind)
		{
		case Level2.MessageKind.SyncChecksum:
			this.frameIds.Add((uint)data);
			break;
		case Level2.MessageKind.Message:
		{
			Color color = this.state.GetCellById(actorNumber).GetColor();
			this.AddMessage((string)data, color, true);
			break;
		}
		case Level2.MessageKind.GameTurn:
			this.RegisterSprite(new Packet((byte[])data));
			break;
		case Level2.MessageKind.TimingAdjustment:
			// This value is applied at the next lastSlot in UpdateLatencyMarker.
			this.currentMarker = (ushort)data;
			break;
		}
	}

	public void OnPlayerPropertiesChanged(PlayerProperties player, Hashtable properties)
	{
	}

	public uint ComputeChecksum()
	{
		// Same buffer layout as ComputeLocalChecksum, written through WriteInt16Split.
		Level2.ByteSink sink = default(Level2.ByteSink);
		sink.Data = new byte[6 + this.Entities.Count * 4];
		sink.Index = 0;
		this.WriteInt16Split(this.activeCount, ref sink);
		this.WriteInt16Split(this.level.Revision, ref sink);
		this.WriteInt16Split(this.pendingTiles.Count, ref sink);
		foreach (Actor current in this.Entities)
		{
			this.WriteInt16Split(current.Position2.X, ref sink);
			this.WriteInt16Split(current.Position2.Y, ref sink);
		}
		return Crc32.ComputeHash(sink.Data);
	}

	private void OnJakePerilPauseClicked(object sender, EventArgs e)
	{
		// Both pause buttons send false, so they only unpause.
		this.SendPauseState(false);
	}

	private void OnDualPerilPauseClicked(object sender, EventArgs e)
	{
		this.SendPauseState(false);
	}

	private void OnStateChanged(bool value)
	{
		this.UpdateState(value);
	}

	private void OnActorReleased(byte index)
	{
		this.Entities[(int)index].SetHanging(false);
	}

	private void OnGoldCollected(short type, byte x, byte y)
	{
		this.CollectGold((TileTypes)type, x, y);
	}

	private void OnMarksCleared()
	{
		this.ClearMarks();
	}

	private void OnPlayStateChanged(bool playing, short type)
	{
		this.SetPlayState(playing, (TileTypes)type);
	}

	private void OnTileCountsShifted(short from, short to)
	{
		this.ShiftTileCounts((TileTypes)from, (TileTypes)to);
	}

	private void OnSpeedChanged(decimal speed)
	{
		this.ApplySpeed(speed);
	}
}
