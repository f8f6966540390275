/*
 * Draws a debug overlay and reads keyboard, gamepad and mouse shortcuts each frame for the level
 * screen. UpdateLevel first maps the mouse position to cursorCell. DrawDebugOverlay then reads
 * cursorCell to choose which guards and which cell to describe, and to outline the hovered cell.
 * While the session is hidden, only two keys are read. Otherwise all shortcuts are ignored while
 * another window is on top. The remaining shortcuts pause, restart, transfer lives, send flares,
 * flip debug flags or open dialogs.
 */
using System;
using System.Runtime.CompilerServices;
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

internal partial class LevelScreen
{
	[MethodImpl(MethodImplOptions.NoInlining)]
	private void DrawDebugOverlay()
	{
		// Nothing is queued or drawn unless SettingsManager.IsAllowed is true, so the whole
		// overlay, text and outlines alike, is gated here.
		if (SettingsManager.IsAllowed)
		{
			ColoredMessageQueue.QueueWithDefaultColor(FormatString(Module.s<string>(-1788584247), currentChunk));
			if (session.IsHidden)
			{
				ColoredMessageQueue.QueueWithDefaultColor(FormatString(Module.r<string>(1977451092), actorsByKey.Count));
			}
			ColoredMessageQueue.QueueWithDefaultColor(FormatString(Module.s<string>(779210490), cursorCell));
			bool flag = session.QuirksMode;
			ColoredMessageQueue.QueueWithDefaultColor(Concat(Module.r<string>(-295185368), flag.ToString(GetInvariantCulture())));
			flag = session.IsRunning;
			ColoredMessageQueue.QueueWithDefaultColor(Concat(Module.r<string>(-640815038), flag.ToString(GetInvariantCulture())));
			ColoredMessageQueue.QueueWithDefaultColor(FormatString(Module.p<string>(122626505), RoundTo(countdownSeconds, 1)));
			string content = Module.s<string>(-990699952);
			decimal speed = session.Speed;
			ColoredMessageQueue.QueueWithDefaultColor(ConcatThree(content, speed.ToString(GetInvariantCulture()), Module.p<string>(-549803646)));
			ColoredMessageQueue.QueueWithDefaultColor(Concat(Module.s<string>(-729487174), midiTimerMs.ToString(GetInvariantCulture())));
			ColoredMessageQueue.QueueWithDefaultColor(FormatString(Module.q<string>(768156680), frameCounter));
			ColoredMessageQueue.QueueWithDefaultColor(FormatString(Module.p<string>(-1482620187), PlayerTile));
			ColoredMessageQueue.QueueWithDefaultColor(FormatTwo(Module.r<string>(1689426367), checksumSeed, bonus));
			ColoredMessageQueue.QueueWithDefaultColor(string.Empty);
			Rectangle playArea = GridHelper.PlayArea;
			// Guard details and the cell description are listed only while the mouse is inside the
			// play area, since cursorCell is meaningless outside it.
			if (playArea.Contains(inputState.MousePosition))
			{
				foreach (Actor actor in guards)
				{
					if (actor.Location == cursorCell)
					{
						ColoredMessageQueue.QueueWithDefaultColor(ToText(actor));
						if (actor.TileKind > 0)
						{
							TileTypes tileKind = actor.TileKind;
							ColoredMessageQueue.QueueWithDefaultColor(tileKind.ToString());
						}
					}
				}
				ColoredMessageQueue.QueueWithDefaultColor(level.DescribeCell(cursorCell.X, cursorCell.Y));
			}
			foreach (Actor actor in guards)
			{
				// Outline colour: LimeGreen for any non-Bungler guard, IndianRed for a Bungler,
				// and Yellow for a Bungler whose TileKind is non-zero.
				Color color = actor.CurrentTileType != TileTypes.Bungler ? Color.LimeGreen : Color.IndianRed;
				if (actor.CurrentTileType == TileTypes.Bungler && actor.TileKind != 0)
				{
					color = Color.Yellow;
				}
				animator._Am(canvas, actor.GetCollisionBox(), false, 1, color);
				Rectangle rectangle = actor.GetCollisionBox();
				// Nine small markers sit at the box corners, edge midpoints and centre. Each
				// marker turns yellow when _MT returns true for its index. The indices follow a
				// keypad layout: 7, 8, 9 along the top; 4, 5, 6 across the middle; 1, 2, 3 along
				// the bottom. The centre marker is transparent rather than coloured when not
				// yellow.
				animator._l9(canvas, new Rectangle(rectangle.Left, rectangle.Top, 2, 1), actor._MT(7) ? Color.Yellow : color);
				animator._l9(canvas, new Rectangle(rectangle.Left, rectangle.Top, 1, 2), actor._MT(7) ? Color.Yellow : color);
				animator._l9(canvas, new Rectangle(rectangle.X + rectangle.Width / 2 - 1, rectangle.Top, 2, 1), actor._MT(8) ? Color.Yellow : color);
				animator._l9(canvas, new Rectangle(rectangle.Right - 2, rectangle.Top, 2, 1), actor._MT(9) ? Color.Yellow : color);
				animator._l9(canvas, new Rectangle(rectangle.Right - 1, rectangle.Top, 1, 2), actor._MT(9) ? Color.Yellow : color);
				animator._l9(canvas, new Rectangle(rectangle.X, rectangle.Y + rectangle.Height / 2 - 1, 1, 2), actor._MT(4) ? Color.Yellow : color);
				animator._l9(canvas, new Rectangle(rectangle.Center.X - 1, rectangle.Center.Y - 1, 2, 2), actor._MT(5) ? Color.Yellow : Color.Transparent);
				animator._l9(canvas, new Rectangle(rectangle.Right - 1, rectangle.Y + rectangle.Height / 2 - 1, 1, 2), actor._MT(6) ? Color.Yellow : color);
				animator._l9(canvas, new Rectangle(rectangle.Left, rectangle.Bottom - 1, 2, 1), actor._MT(1) ? Color.Yellow : color);
				animator._l9(canvas, new Rectangle(rectangle.Left, rectangle.Bottom - 2, 1, 2), actor._MT(1) ? Color.Yellow : color);
				animator._l9(canvas, new Rectangle(rectangle.X + rectangle.Width / 2 - 1, rectangle.Bottom - 1, 2, 1), actor._MT(2) ? Color.Yellow : color);
				animator._l9(canvas, new Rectangle(rectangle.Right - 2, rectangle.Bottom - 1, 2, 1), actor._MT(3) ? Color.Yellow : color);
				animator._l9(canvas, new Rectangle(rectangle.Right - 1, rectangle.Bottom - 2, 1, 2), actor._MT(3) ? Color.Yellow : color);
			}
			playArea = GridHelper.PlayArea;
			if (playArea.Contains(inputState.MousePosition))
			{
				// Cells are treated as 1-based 22-pixel squares. For example, cell (3,2) maps to
				// PlayArea.X+44, PlayArea.Y+22.
				Point point = new Point((cursorCell.X - 1) * 22 + GridHelper.PlayArea.X, (cursorCell.Y - 1) * 22 + GridHelper.PlayArea.Y);
				animator._Am(canvas, new Rectangle(point.X, point.Y, 22, 22), true, 22, Color.WhiteSmoke * 0.6f);
			}
			if (session.CurrentPhase == GameMode.ONLINE)
			{
				ColoredMessageQueue.QueueWithDefaultColor(string.Empty);
				ColoredMessageQueue.QueueWithDefaultColor(FormatString(Module.q<string>(-2092425642), gameServices.RoomCustomValue));
				// Byte counters are divided by 1024 and rounded to whole numbers, so 5120 bytes
				// shows as 5.
				ColoredMessageQueue.QueueWithDefaultColor(FormatTwo(Module.t<string>(-649780312), RoundTo(gameServices.BytesIn / 1024d, 0), RoundTo(gameServices.BytesOut / 1024d, 0)));
				ColoredMessageQueue.QueueWithDefaultColor(FormatString(Module.r<string>(-525605148), gameServices.RoundTripTime));
				ColoredMessageQueue.QueueWithDefaultColor(FormatString(Module.t<string>(-1650300560), chunkCount));
			}
		}
	}

	private void UpdateLevel(GameTime gameTime)
	{
		// cursorCell is refreshed before anything else so that both the input handling below and
		// the overlay use this frame's mouse position.
		cursorCell = GridHelper.PointToCell(inputState.MousePosition);
		_63(gameTime);
		// In a hidden session, only Space/B (toggles isBusy2) and Escape/Back (sets exitRequested)
		// are handled. The early return skips every other shortcut.
		if (session.IsHidden)
		{
			if (inputState.WasKeyJustPressed(Keys.Space) || inputState.IsButtonNewlyPressed(Buttons.B))
			{
				isBusy2 = !isBusy2;
			}
			if (inputState.WasKeyJustPressed(Keys.Escape) || inputState.IsButtonNewlyPressed(Buttons.Back))
			{
				exitRequested = true;
			}
			return;
		}
		HandleInput();
		// While a dialog other than activeScreen is on top, or activeScreen is disabled, the
		// gamepad is handed back and no level shortcuts run.
		if (dialogs.TopWindow != activeScreen || !activeScreen.IsEnabled)
		{
			inputState.IsGamePadEnabled = true;
			return;
		}
		inputState.IsGamePadEnabled = false;
		if (inputState.WasKeyJustPressed(Keys.Pause) || inputState.IsButtonNewlyPressed(Buttons.Start) || (inputState.IsPlatformModifierDown() && inputState.WasKeyJustPressed(Keys.P)))
		{
			_Hj(!IsPaused);
		}
		// While paused, the first guard whose _LM returns true triggers _Hj(false), the same call
		// the pause toggle uses, and the scan stops.
		if (IsPaused)
		{
			foreach (Actor item in guards)
			{
				if (item._LM())
				{
					_Hj(false);
					break;
				}
			}
		}
		_pu(gameTime);
		if (inputState.WasKeyJustPressed(Keys.F2))
		{
			// F2 finds the non-Bungler tiles with the lowest and highest FrameDelay. For example,
			// delays 4 and 9 make the 4-delay type the source and the 9-delay type the target. If
			// all tiles are Bunglers, or there are none, both stay None.
			int lowestDelay = int.MaxValue;
			int highestDelay = int.MinValue;
			TileTypes fastestType = TileTypes.None;
			TileTypes slowestType = TileTypes.None;
			foreach (TileDefinition tile in session.Tiles)
			{
				if (tile.Type == TileTypes.Bungler)
				{
					continue;
				}
				if (tile.FrameDelay < lowestDelay)
				{
					lowestDelay = tile.FrameDelay;
					fastestType = tile.Type;
				}
				if (tile.FrameDelay > highestDelay)
				{
					highestDelay = tile.FrameDelay;
					slowestType = tile.Type;
				}
			}
			// Online, the receiving side is always the local player's own tile type rather than
			// the slowest one.
			if (session.CurrentPhase == GameMode.ONLINE)
			{
				slowestType = session.FindTileByKey(gameServices.LocalActorNumber).Type;
			}
			// No packet is sent when source and target coincide, including when both are None.
			if (fastestType != slowestType)
			{
				SendPacket(GameCommand.TransferLife, new object[] { slowestType, fastestType });
			}
		}
		// Modifier+R restarts offline at any time, but online only when the lobby's _4HA is true.
		if (inputState.IsPlatformModifierDown() && inputState.WasKeyJustPressed(Keys.R) && (session.CurrentPhase != GameMode.ONLINE || gameServices.Lobby._4HA))
		{
			SendPacket(GameCommand.RestartPuzzle, new object[] { true });
		}
		_Yf(gameTime);
		// Modifier+S pauses and raises level selection, but not for a custom session.
		if (inputState.IsPlatformModifierDown() && inputState.WasKeyJustPressed(Keys.S) && !session.IsCustom)
		{
			IsPaused = true;
			OnLevelSelected(this, EventArgs.Empty);
		}
		if (SettingsManager.IsAllowed && inputState.IsShiftDown() && session.CurrentPhase != GameMode.ONLINE)
		{
			// Shift+Q and Shift+C are offline debug toggles. The changed flag pushes the new
			// QuirksMode and IsRunning values to every guard once, even when both keys are pressed
			// in the same frame.
			bool changed = false;
			if (inputState.WasKeyJustPressed(Keys.Q))
			{
				changed = true;
				session.QuirksMode = !session.QuirksMode;
			}
			if (inputState.WasKeyJustPressed(Keys.C))
			{
				changed = true;
				session.IsRunning = !session.IsRunning;
			}
			if (changed)
			{
				foreach (Actor item in guards)
				{
					item._kc(session.QuirksMode, session.IsRunning);
				}
			}
		}
		// A flare packet with the local player's tile type and the hovered cell is sent on every
		// update while the right button stays held inside the play area.
		if (session.CurrentPhase == GameMode.ONLINE && inputState.IsRightClickHeld())
		{
			Rectangle rectangle = GridHelper.PlayArea;
			if (rectangle.Contains(inputState.MousePosition))
			{
				Point point = GridHelper.PointToCell(inputState.MousePosition);
				SendPacket(GameCommand.Flare, new object[] { session.FindTileByKey(gameServices.LocalActorNumber).Type, point.X, point.Y });
			}
		}
		if (inputState.WasKeyJustPressed(Keys.Escape) || inputState.IsButtonNewlyPressed(Buttons.Back))
		{
			HandleTimeout(this, EventArgs.Empty);
		}
		// Modifier+Q opens the pause options online. Offline, it pauses first and then shows the
		// exit dialog.
		if (inputState.IsPlatformModifierDown() && inputState.WasKeyJustPressed(Keys.Q))
		{
			if (session.CurrentPhase == GameMode.ONLINE)
			{
				ShowPauseOptions(this, EventArgs.Empty);
			}
			else
			{
				IsPaused = true;
				ShowExitDialog();
			}
		}
		// Alt+Q shows the exit dialog without changing IsPaused.
		if (inputState.IsAltDown() && inputState.WasKeyJustPressed(Keys.Q))
		{
			ShowExitDialog();
		}
	}
}
