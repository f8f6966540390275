/*
 * Builds a level's runtime state from its 28-by-16 grid and handles what follows when tile states
 * are refreshed. InitializeTiles scans every cell once, sets gold and exit counters, queues
 * powerups and tools, and gives each special tile its flags or animation. RefreshActors tops up
 * the placed tiles until there are session.Score of them, then creates one Actor per tile into
 * guards and gives each a gamepad and its starting state. RefreshTileStates can lower each tile's
 * FrameDelay and, once HasNoRemainingTiles holds, does one of three things: resets custom
 * sessions, respawns tiles, or suspends the screen and shows the stage banner.
 */
using System.Collections.Generic;
using LodeRunner;
using Microsoft.Xna.Framework;
using System;
using System.Linq;

internal partial class LevelScreen : DrawableGameComponent, IUpdatable, IRestartable, ILevelListener, IPausable
{
    /// <summary>
    /// Columns run 1..28 and rows 1..16, so the indexes are 1-based. A single id can match one of
    /// the first three checks and also one branch of the else-if chain below.
    /// </summary>
    private void InitializeTiles()
    {
        for (var b = 1; b <= 28; b += 1)
        {
            for (var y = 1; y <= 16; y += 1)
            {
                var point = new Point(b, y);
                // The cell is reset before its ids are read, so flags set on an earlier run do not
                // carry over into this pass.
                level.ResetCell(b, y);
                foreach (var id in level[b, y])
                {
                    if (TileRegistry.IsTimedPowerup(id) || TileRegistry.IsToolTile(id))
                    {
                        pendingOperations.Add(new TileEntry(id, b, y));
                    }

                    if (TileRegistry.IsGold(id))
                    {
                        checksumSeed++;
                        bonus++;
                    }

                    if (TileRegistry.IsExitDoor(id))
                    {
                        // ExitToSecret still gets DontDraw and any renderer animation here, but it
                        // is left out of pendingCount. It is also flagged ExitPortal further down.
                        if (id != LodeRunner.Tiles.TileTypes.ExitToSecret)
                        {
                            pendingCount++;
                        }

                        var renderer = TileRegistry.GetRenderer(id);
                        if (renderer._HaA)
                        {
                            activeTiles2.Add(point, renderer._Vc());
                        }

                        level.FillTile(TileFlag.DontDraw, b, y);
                    }

                    if (id == LodeRunner.Tiles.TileTypes.BombPreLit || id == LodeRunner.Tiles.TileTypes.BombPreLitRegen)
                    {
                        level.UpdateTileBorders(b, y);
                        QueueTile(id, b, y);
                    }
                    else if (id == LodeRunner.Tiles.TileTypes.Blastable || id == LodeRunner.Tiles.TileTypes.Solid || id == LodeRunner.Tiles.TileTypes.Goo)
                    {
                        level.FillTile(TileFlag.Solid, b, y);
                    }
                    else if (id == LodeRunner.Tiles.TileTypes.PhazeExit)
                    {
                        ApplyPhazeTile(id, b, y);
                    }
                    else if (id == LodeRunner.Tiles.TileTypes.Phaze)
                    {
                        ApplyPhazeTile(id, b, y);
                        // The cell is made solid only when its tile index reads 7 and an actor
                        // stands in the cell directly above (y - 1).
                        if (level.GetTileIndex(b, y) == 7 && level.HasActorAt(b, y - 1))
                        {
                            level.FillTile(TileFlag.Solid, b, y);
                        }
                    }
                    else if (id == LodeRunner.Tiles.TileTypes.LadderExit || id == LodeRunner.Tiles.TileTypes.BunglerEntryDoor)
                    {
                        level.FillTile(TileFlag.DontDraw, b, y);
                    }
                    else if (id == LodeRunner.Tiles.TileTypes.ExitToSecret)
                    {
                        level.FillTile(TileFlag.ExitPortal, b, y);
                    }
                    else if (id == LodeRunner.Tiles.TileTypes.Liquid)
                    {
                        // Each liquid cell gets its own animation, keyed by its Point and passed
                        // count - 1. StartIndex comes from cellValues[b - 1] because b is 1-based,
                        // so column 1 reads cellValues[0].
                        var count = level.ReadCountAt(b, y);
                        actorsByCell.Add(point, TileRegistry.GetRenderer(id)._Mh(count - 1));
                        actorsByCell[point].Position = GridHelper.CellToPixel(b, y);
                        actorsByCell[point].StartIndex = cellValues[b - 1];
                        actorsByCell[point].Play(false);
                    }
                }
            }
        }
    }

    private void RefreshActors()
    {
        if (session.Score > level.Mode)
        {
            // If Score is 3 and Mode is 1, missing is 2, so the loop runs twice. Each placement is
            // made next to the tile at index Mode - 1.
            var missing = session.Score - level.Mode;
            for (var i = 0; i < missing; i++)
            {
                var lastFieldsPattern = level.EnumerateTiles().ElementAt(level.Mode - 1);
                var target = Point.Zero;
                // The candidates are tried in order: right, left, then above. The first one that
                // is inside the grid and passable, has no liquid below it and no Bungler actor
                // below it is used.
                var array = new[]
                {
                    new Point(lastFieldsPattern._Ln + 1, lastFieldsPattern._se),
                    new Point(lastFieldsPattern._Ln - 1, lastFieldsPattern._se),
                    new Point(lastFieldsPattern._Ln, lastFieldsPattern._se - 1)
                };
                for (var index = 0; index < array.Length; index++)
                {
                    var point = array[index];
                    if (TileMap.IsOutsideGrid(point.X, point.Y))
                    {
                        continue;
                    }

                    if (!level.IsPassable(point.X, point.Y, true))
                    {
                        continue;
                    }

                    if (level.GetTileAt(point.X, point.Y + 1) == LodeRunner.Tiles.TileTypes.Liquid)
                    {
                        continue;
                    }

                    if (level.TryGetActorAt(point.X, point.Y + 1, out var fieldsPatternContent) && fieldsPatternContent._D2 == LodeRunner.Tiles.TileTypes.Bungler)
                    {
                        continue;
                    }

                    target = point;
                    break;
                }

                // Point.Zero means no candidate was accepted, so the new tile goes on the anchor
                // tile's own cell.
                if (target == Point.Zero)
                {
                    target = new Point(lastFieldsPattern._Ln, lastFieldsPattern._se);
                }

                level.PlaceTile((LodeRunner.Tiles.TileTypes)(level.Mode + 1), target.X, target.Y);
            }
        }

        foreach (var item in level.EnumerateTiles())
        {
            guards.Add(Actor.Create(game, level, item));
        }

        // Gamepads are assigned before the per-actor loop, so every actor in guards already exists
        // when pads are handed out.
        AssignGamePads();
        // byte.MaxValue stands for "no visible actor" when no online definition is visible.
        currentEntityIndex = byte.MaxValue;
        foreach (var item2 in guards)
        {
            TileDefinition definition = session.FindTile(item2.CurrentTileType);
            // Actors other than Bungler start inactive. Online, IsActive2 is set to the opposite
            // of the definition's visibility, and each visible actor overwrites
            // currentEntityIndex, so the last one in guards wins.
            if (item2.CurrentTileType != LodeRunner.Tiles.TileTypes.Bungler)
            {
                item2.IsActive2 = false;
                if (session.CurrentPhase == GameMode.ONLINE)
                {
                    item2.IsActive2 = !definition.IsVisible;
                    if (definition.IsVisible)
                    {
                        currentEntityIndex = item2.Slot;
                    }
                }
            }

            item2._kc(session.QuirksMode, session.IsRunning);
            // A Bungler, or any actor whose definition still has a positive FrameDelay, is killed
            // right after setup.
            if (item2.CurrentTileType == LodeRunner.Tiles.TileTypes.Bungler || definition.FrameDelay > 0)
            {
                item2.Die();
            }
        }
    }

    private void AssignGamePads()
    {
        int padCount = inputState.CountConnectedGamePads();
        var padIndex = 0;
        foreach (var item in guards)
        {
            var player = item.GetLives();
            // padCount drops for each actor reached here, even one later skipped by the settings
            // check, so only the first padCount actors can get a pad. With 2 pads, if the first
            // actor does not use a gamepad, the second gets PlayerIndex.One and the third gets
            // none.
            if (padCount-- <= 0)
            {
                continue;
            }

            if (!SettingsManager.Settings.PlayerUsingGamepad[player])
            {
                continue;
            }

            var playerIndex = (PlayerIndex)padIndex;
            var state = GetGamePadState(playerIndex);
            if (!state.IsConnected)
            {
                continue;
            }

            item.ControllerIndex = playerIndex;
            inputState.SetLightBar(playerIndex, TileDefinition.ColorOf(item.CurrentTileType));
            // padIndex advances only when a pad is actually assigned, so pads are handed out in
            // order with no gaps.
            padIndex++;
        }
    }

    /// <summary>
    /// When b is true, each session tile's FrameDelay is lowered by one before the check for
    /// remaining tiles.
    /// </summary>
    private void RefreshTileStates(bool b = false)
    {
        if (isBusy)
        {
            return;
        }

        if (IsPaused)
        {
            IsPaused = false;
        }

        // A zero speed is raised to 0.45 only when SettingsManager allows it.
        if (SettingsManager.IsAllowed && session.Speed == 0m)
        {
            session.Speed = 0.45m;
        }

        if (b)
        {
            foreach (var item in session.Tiles)
            {
                item.FrameDelay--;
            }
        }

        activeLevel = level.Level;
        deathCount++;
        // Everything after this point runs only once no tiles remain.
        if (!HasNoRemainingTiles())
        {
            return;
        }

        if (session.IsCustom)
        {
            foreach (var item2 in session.Tiles)
            {
                // Custom sessions put FrameDelay back to each tile's Phase, then clear the tile
                // counts and stop here.
                item2.FrameDelay = item2.Phase;
                activeScreen.Remove(item2.Type, item2.FrameDelay);
            }

            ClearTileCounts();
            activeLevel = level.Level;
            return;
        }

        if (b || activeScreen.IsSuspended)
        {
            foreach (var item3 in session.Tiles)
            {
                // Each tile is reset to column and row 0 with FrameDelay set to LevelIndex, then
                // spawned before it is removed.
                item3.Column = 0;
                item3.Row = 0;
                item3.FrameDelay = session.LevelIndex;
                activeScreen.Spawn(item3.Type, item3.Column);
                activeScreen.Remove(item3.Type, item3.FrameDelay);
            }

            activeLevel = level.Level;
            activeScreen.IsSuspended = false;
            return;
        }

        // Setting IsSuspended means the next call that gets this far takes the respawn branch
        // above, even when b is false.
        activeScreen.IsSuspended = true;
        ShowStageBanner();
    }
}
