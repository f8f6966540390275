/*
 * Keeps each tile's FrameDelay, used here as a remaining count, in step with activeScreen and the
 * actors in guards, and handles pausing. ConsumeTile lowers a count and then, by session phase,
 * ends the game, shows the stage banner, or turns bunglers off. AdjustTileCount and
 * ShiftTileCounts change counts and finish in UpdateEnemyHoldings, which regenerates runners whose
 * tile still has a count and, online, turns a matching bungler back on. UpdateCellStates cycles
 * cycleCount between calls, and ApplyModeChange pauses or resumes audio and vibration through
 * isPaused and currentTile.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using LodeRunner.Tiles;

internal partial class LevelScreen : DrawableGameComponent
{
    //------------------------------------------------------------------//
    private void ApplyModeChange(bool paused, TileTypes tile)
    {
      // A call that repeats the current state returns here, so audio and vibration are never
      // paused or resumed twice.
      if (isPaused == paused)
        return;

      // While paused, only the tile that caused the pause can resume it; a resume for any other
      // tile is ignored.
      if (!paused && currentTile != tile)
        return;

      isPaused = paused;
      activeScreen.IsPaused = paused;
      currentTile = tile;

      if (isPaused)
      {
        if (session.CurrentPhase == GameMode.ONLINE)
          ShowLabel(Strings._1g(20037), session.FindTile(tile).GetColor(), false);

        Audio.PauseAll();
        inputState.PauseVibration();
      }
      else
      {
        if (session.CurrentPhase == GameMode.ONLINE)
          Audio.PlaySound(7004);

        Audio.ResumeAll();
        inputState.ResumeVibration();
      }
    }


    //------------------------------------------------------------------//
    private ushort WrapKey(int value)
    {
      // The modulo uses 65535, so results run from 0 to 65534. For example, 70000 gives 4465 and
      // 65535 gives 0.
      return (ushort)(value % ushort.MaxValue);
    }


    //------------------------------------------------------------------//
    private void SendPacket(GameCommand command, params object[] args)
    {
      // A message goes out only when the router has nothing pending; otherwise this call sends
      // nothing.
      if (commandRouter.PendingCount == 0)
        commandRouter.EnqueueMessage((byte)command, args);
    }


    //------------------------------------------------------------------//
    private void RegisterActor(SaveRecord record)
    {
      ActorAddContext context = new ActorAddContext();
      context._18 = record;
      // A new key gets a one-record list, and an existing key is handed to the context's update
      // callback.
      actorsByKey.AddOrUpdate(context._18.Id, new List<SaveRecord> { context._18 }, context._K5);
    }


    //------------------------------------------------------------------//
    private void TrackActor(SaveRecord record)
    {
      ActorUpdateContext context = new ActorUpdateContext();
      context._2d = record;

      // Records go into the session only when CanAutoSaveReplay is true.
      if (CanAutoSaveReplay)
        session.Records.AddOrUpdate(context._2d.Id, new List<SaveRecord> { context._2d }, context._WGA);
    }


    //------------------------------------------------------------------//
    private void RebuildTilesAround(Point center)
    {
      foreach (Point cell in TileMap.EnumerateRegion(center, 1, 1))
      {
        // Only cells that already hold an entry are rebuilt; the other cells in the region are
        // skipped.
        if (!actorsByCell.ContainsKey(cell))
          continue;

        int count = level.ReadCountAt(cell.X, cell.Y);
        // The renderer takes the count minus one, so a count of 3 passes 2.
        actorsByCell[cell] = TileRegistry.GetRenderer(TileTypes.Liquid)._Mh(count - 1);
        actorsByCell[cell].Position = GridHelper.CellToPixel(cell.X, cell.Y);
        // cellValues is indexed by X - 1.
        actorsByCell[cell].StartIndex = cellValues[cell.X - 1];
        actorsByCell[cell].Play(false);
      }
    }


    //------------------------------------------------------------------//
    private bool IsInteractionAllowed()
    {
      // Once isLoaded is set, interaction is refused in every phase.
      if (isLoaded)
        return false;

      if (session.CurrentPhase == GameMode.ONLINE)
        return gameServices.Lobby._aQ();

      return true;
    }


    //------------------------------------------------------------------//
    public void ConsumeTile(TileTypes type, bool clearAll = false)
    {
      TileDefinition tile = session.FindTile(type);
      // clearAll forces the count to 0; otherwise it drops by one, for example from 3 to 2.
      tile.FrameDelay = clearAll ? 0 : tile.FrameDelay - 1;

      activeScreen.Remove(type, tile.FrameDelay);
      activeScreen.Place(type);
      ClearTile(type);

      // In solo, a custom session ends at once, and any other session only refreshes states and
      // skips every check below.
      if (session.CurrentPhase == GameMode.SOLO)
      {
        if (session.IsCustom)
        {
          EndGame();
          return;
        }

        RefreshTileStates(false);
        return;
      }

      // Outside solo, the stage ends when the non-Bungler counts sum to zero.
      if (HasNoRemainingTiles())
      {
        if (session.IsCustom)
        {
          EndGame();
          return;
        }

        activeScreen.IsSuspended = true;
        ShowStageBanner();
        return;
      }

      // Online, once this tile's count reaches 0, bunglers whose Column equals the tile type's
      // value minus 1 are deactivated. If the tile is visible, the first such bungler's slot
      // becomes currentEntityIndex and the loop stops.
      if (session.CurrentPhase == GameMode.ONLINE && tile.FrameDelay == 0)
      {
        int column = (int)tile.Type - 1;
        foreach (BunglerActor bungler in System.Linq.Enumerable.OfType<BunglerActor>(guards))
        {
          if (bungler.Column != column)
            continue;

          bungler.IsActive2 = false;
          if (tile.IsVisible)
          {
            currentEntityIndex = bungler.Slot;
            break;
          }
        }
      }

      // This is reached outside solo only while tiles remain.
      UpdateEnemyHoldings();
    }


    //------------------------------------------------------------------//
    private bool HasNoRemainingTiles()
    {
      int remaining = 0;
      foreach (TileDefinition tile in session.Tiles)
      {
        if (tile.Type == TileTypes.Bungler)
          continue;

        remaining += tile.FrameDelay;
      }

      return (remaining == 0);
    }


    //------------------------------------------------------------------//
    private Actor FindCell(TileTypes type)
    {
      // Returns the first match in guards order, or null if none matches.
      foreach (Actor actor in guards)
      {
        if (actor.CurrentTileType == type)
          return actor;
      }

      return null;
    }


    //------------------------------------------------------------------//
    private void UpdateCellStates(bool reset = false)
    {
      // The bungler whose Slot equals Mode plus cycleCount is turned off unless reset is set. For
      // example, Mode 1 with cycleCount 2 targets slot 3.
      int slot = (level.Mode) + cycleCount;
      foreach (BunglerActor bungler in System.Linq.Enumerable.OfType<BunglerActor>(guards))
        bungler.IsActive2 = (reset || !(slot == bungler.Slot));

      if (level.Mode >= 2)
        guards[1].IsActive2 = !reset;

      // Reset skips the increment through short-circuiting. With ActiveSlot 3, cycleCount runs 0,
      // 1, 2 and then 0 again.
      if (reset || ++cycleCount == level.ActiveSlot)
        cycleCount = 0;
    }


    //------------------------------------------------------------------//
    private void ResetEnemies()
    {
      foreach (BunglerActor bungler in System.Linq.Enumerable.OfType<BunglerActor>(guards))
      {
        bungler.IsInPlay = false;
        bungler.DiscardTile();
      }
    }


    //------------------------------------------------------------------//
    private bool TryFindEnemyAt(int x, int y, out BunglerActor enemy)
    {
      BunglerActor candidate;
      using (IEnumerator<BunglerActor> enumerator = System.Linq.Enumerable.OfType<BunglerActor>(guards).GetEnumerator())
      {
        while (enumerator.MoveNext())
        {
          candidate = enumerator.Current;
          if (candidate.Location.X != x)
            continue;

          // Both coordinates must match exactly, and the first bungler in guards order wins.
          if (candidate.Location.Y == y)
          {
            enemy = candidate;
            return true;
          }
        }
      }

      enemy = null;
      return false;
    }


    //------------------------------------------------------------------//
    private void AdjustTileCount(TileTypes type, int amount = 1)
    {
      // Bungler counts are never adjusted.
      if (type == TileTypes.Bungler)
        return;

      TileDefinition tile = session.FindTile(type);

      tile.FrameDelay += amount;
      activeScreen.Remove(type, tile.FrameDelay);

      UpdateEnemyHoldings();
    }


    //------------------------------------------------------------------//
    private void UpdateEnemyHoldings()
    {
      foreach (RunnerCharacter runner in System.Linq.Enumerable.OfType<RunnerCharacter>(guards))
      {
        TileDefinition tile = session.FindTile(runner.CurrentTileType);
        // Runners whose tile count is zero or less are skipped.
        if (tile.FrameDelay <= 0)
          continue;

        runner.Regenerate();

        if (session.CurrentPhase != GameMode.ONLINE)
          continue;

        // This mirrors ConsumeTile's column rule and reactivates only the first bungler with a
        // matching Column.
        int column = (int)tile.Type - 1;
        foreach (BunglerActor bungler in System.Linq.Enumerable.OfType<BunglerActor>(guards))
        {
          if (bungler.Column == column)
          {
            bungler.IsActive2 = true;
            break;
          }
        }
      }
    }


    //------------------------------------------------------------------//
    private void ShiftTileCounts(TileTypes from, TileTypes to)
    {
      if (session.CurrentPhase == GameMode.SOLO)
        return;

      // The source needs a count of at least 2, so it keeps at least one. For example, a source
      // count of 2 becomes 1 and the target gains 1.
      if (session.FindTile(from).FrameDelay <= 1)
        return;

      AdjustTileCount(from, -1);
      AdjustTileCount(to);
    }


    //------------------------------------------------------------------//
    private void ClearTileCounts()
    {
      foreach (TileDefinition tile in session.Tiles)
      {
        // Both fields are zeroed before Spawn, so every tile spawns with Column 0.
        tile.Column = 0;
        tile.Row = 0;
        activeScreen.Spawn(tile.Type, tile.Column);
      }
    }


    //------------------------------------------------------------------//
    public void NotifyTileChange(TileTypes oldType, TileTypes newType)
    {
      activeScreen.Replace(oldType, newType);
    }


    //------------------------------------------------------------------//
    private bool HasBunglerCell()
    {
      foreach (Actor actor in guards)
      {
        // Bungler-typed actors are ignored, and any other actor in a puzzle makes the result true.
        if (actor.CurrentTileType == TileTypes.Bungler)
          continue;

        if (actor.IsInPuzzle)
          return true;
      }

      return false;
    }
}
