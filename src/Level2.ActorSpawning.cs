internal partial class Level2 : Microsoft.Xna.Framework.DrawableGameComponent, IRenderable, IUpdatable, IResettable, ILevelHost {
	private void UpdateEnemies() {
		// Extra tiles are placed only when Attempts exceeds Mode, one per surplus attempt; for
		// example, Attempts 5 with Mode 3 places two.
		if (state.Attempts > level.Mode) {
			int num = state.Attempts - level.Mode;
			int num2 = 0;
			while (num2 < num) {
				// The anchor is re-read on each pass as the tile at position Mode - 1 of the
				// level's enumeration.
				Cell last = System.Linq.Enumerable.ElementAt(level.EnumerateTiles(), level.Mode - 1);
				Microsoft.Xna.Framework.Point point = Microsoft.Xna.Framework.Point.Zero;
				// Candidates are tried in order: right, left, then above the anchor.
				Microsoft.Xna.Framework.Point[] array = new Microsoft.Xna.Framework.Point[3]
				{
					new Microsoft.Xna.Framework.Point(last.X + 1, last.Y),
					new Microsoft.Xna.Framework.Point(last.X - 1, last.Y),
					new Microsoft.Xna.Framework.Point(last.X, last.Y - 1)
				};
				int num3 = 0;
				while (num3 < array.Length) {
					Microsoft.Xna.Framework.Point point2 = array[num3];
					// A candidate is accepted only if it is in bounds, enterable, not directly
					// above Liquid, and not standing on a Bungler actor.
					if (!Level.IsOutOfBounds2(point2.X, point2.Y) && level.CanEnter(point2.X, point2.Y, true) && level.GetTileTypeAt(point2.X, point2.Y + 1) != LodeRunner.Tiles.TileTypes.Liquid) {
						if (!level.TryGetActorAt(point2.X, point2.Y + 1, out var below) || below.TileType != LodeRunner.Tiles.TileTypes.Bungler) {
							point = point2;
							break;
						}
					}
					num3++;
				}
				// Point.Zero means no candidate passed, so the tile goes onto the anchor's own
				// cell.
				if (point == Microsoft.Xna.Framework.Point.Zero) {
					point = new Microsoft.Xna.Framework.Point(last.X, last.Y);
				}
				level.PlaceTile((LodeRunner.Tiles.TileTypes)(level.Mode + 1), point.X, point.Y);
				num2++;
			}
		}
		foreach (var item in level.EnumerateTiles()) {
			Entities.Add(Actor.Create(game, level, item));
		}
		PollGamePads();
		// 255 stays as the value when no local actor is found.
		lastIndex = 255;
		foreach (Actor item2 in Entities) {
			TileEntry entry = state.GetCellByType(item2.TileType);
			if (item2.TileType != LodeRunner.Tiles.TileTypes.Bungler) {
				item2.IsFrozen2 = false;
			}
			// Online, each non-Bungler actor is frozen unless its entry is local, and the last
			// local actor's id is kept in lastIndex.
			if (state.CurrentLevel == ConnectionState.ONLINE && item2.TileType != LodeRunner.Tiles.TileTypes.Bungler) {
				item2.IsFrozen2 = !entry.IsLocal;
				if (entry.IsLocal) {
					lastIndex = item2.ActorId;
				}
			}
			item2.SetMovementFlags(state.QuirksMode, state.IsPaused, isLocked);
			// Bunglers always begin, while other actors begin only if their entry still has lives.
			if (item2.TileType == LodeRunner.Tiles.TileTypes.Bungler || entry.Lives > 0) {
				item2.Begin();
			}
		}
	}

	private void PollGamePads() {
		int num = input.CountConnectedGamePads();
		int num2 = 0;
		foreach (Actor item in Entities) {
			int playerIndex = item.GetPlayerIndex();
			// The counter falls once per actor, so only the first actors, as many as there are
			// connected pads, are considered.
			if (num-- <= 0) {
				continue;
			}
			if (!SettingsStore.CurrentSettings.PlayerUsingGamepad[playerIndex]) {
				continue;
			}
			// Pad indexes are handed out in sequence and advance only when the pad is actually
			// connected.
			Microsoft.Xna.Framework.PlayerIndex index = (Microsoft.Xna.Framework.PlayerIndex)num2;
			Microsoft.Xna.Framework.Input.GamePadState gamePadState = GetGamePadState(index);
			if (gamePadState.IsConnected) {
				item.ControllerIndex = index;
				input.SetLightBar(index, TileEntry.GetColor(item.TileType));
				num2++;
			}
		}
	}

	private void UpdateState(bool restart = false) {
		// Nothing updates while a spawn is pending.
		if (hasPendingSpawn) {
			return;
		}
		if (Paused) {
			Paused = false;
		}
		if (SettingsStore.UseLoadingFlag && state.Speed == decimal.Zero) {
			state.Speed = SettingsStore.CurrentSettings.DefaultGameSpeed;
		}
		// A restart costs every entry one life.
		if (restart) {
			foreach (TileEntry item in state.cells) {
				item.Lives -= 1;
			}
		}
		currentLevel = level.Revision;
		frameCounter2++;
		// Everything below runs only once all Bunglers are caught.
		if (!AllBunglersCaught()) {
			return;
		}
		if (state.IsFalling) {
			foreach (TileEntry item2 in state.cells) {
				currentScene.RemoveTiles(item2.TileType, item2.Lives);
				item2.Lives = item2.StartLives;
			}
			ResetCounters();
			currentLevel = level.Revision;
			return;
		}
		// Without a restart, the first call only opens the menu; a later call resets every entry
		// to Scale lives.
		if (!restart && !currentScene.MenuActive) {
			currentScene.MenuActive = true;
			RefreshHud();
			return;
		}
		foreach (TileEntry item3 in state.cells) {
			item3.Count = 0;
			item3.Collected = 0;
			item3.Lives = state.Scale;
			currentScene.AddTiles(item3.TileType, item3.Count);
			currentScene.RemoveTiles(item3.TileType, item3.Lives);
		}
		currentLevel = level.Revision;
		currentScene.MenuActive = false;
	}
}
