/*
 * Keeps animated phaze cells in step with the level's tile flags, and loads a level and sets up
 * its screen. Phaze sprites made by CreatePhaze or AddPhazeSprite are appended to enemyTiles.
 * ApplyPhazeTile and BeginPhazeExit attach spawn objects whose Start and End handlers reach back
 * to this screen through Owner. UpdatePhazes advances every sprite each frame and sets or clears
 * Solid, Squish and DontDraw on hidden sprites that have stopped, then drops expired ones.
 * LoadLevel resets the scene and tiles, then picks the active screen from the session's phase.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal partial class LevelScreen : DrawableGameComponent
{
    private void UpdatePhazes()
    {
        // Counts down from the count taken at loop start, so sprites appended during this pass are
        // not visited until the next call.
        for (int i = enemyTiles.Count - 1; i >= 0; i--)
        {
            SpriteAnimator phaze = enemyTiles[i];
            phaze.Update2();
            // Only hidden sprites change tile flags; visible ones are just animated.
            if (phaze.Visible)
            {
                continue;
            }
            Point cell = GridHelper.VectorToCell(phaze.Position);
            // Flags change only once a sprite has stopped with LoopCount at 0.
            if (phaze.Stopped && phaze.LoopCount == 0)
            {
                if (phaze.Reversed)
                {
                    level.FillTile(TileFlag.DontDraw, cell.X, cell.Y);
                    // A reversed sprite makes the cell passable only at display index 0 or 1 and
                    // only while no actor stands in the cell; otherwise Solid stays set.
                    if (phaze.DisplayIndex <= 1 && !HasActorAt(cell.X, cell.Y))
                    {
                        level.ClearTile(TileFlag.Solid, cell.X, cell.Y);
                    }
                }
                else
                {
                    level.FillTile(TileFlag.Squish, cell.X, cell.Y);
                    // A forward sprite turns solid from display index 5 on. Below that, an actor
                    // in the cell swaps Squish for Solid at once.
                    if (phaze.DisplayIndex >= 5)
                    {
                        level.FillTile(TileFlag.Solid, cell.X, cell.Y);
                    }
                    else if (HasActorAt(cell.X, cell.Y))
                    {
                        level.ClearTile(TileFlag.Squish, cell.X, cell.Y);
                        level.FillTile(TileFlag.Solid, cell.X, cell.Y);
                    }
                }
            }
            // Checked apart from the block above: a reversed sprite stopped at LoopCount 1 on a
            // Goo cell starts an actor there, with its type read from the cell below.
            if (phaze.Stopped && phaze.Reversed && phaze.LoopCount == 1 && level.GetTileAt(cell.X, cell.Y) == TileTypes.Goo)
            {
                StartActor(cell.X, cell.Y, GetActorType(cell.X, cell.Y + 1), false, 0, false);
            }
        }
        if (enemyTiles.Count > 0)
        {
            // The Count check skips the RemoveAll call when the list is empty.
            enemyTiles.RemoveAll(PredicateCache.Instance.IsExpired);
        }
    }

    private void ApplyPhazeTile(TileTypes type, int x, int y)
    {
        // The state object carries this screen and the sprite so its Start and End handlers can
        // act on both.
        PhazeSpawnState state = new PhazeSpawnState();
        state.Owner = this;
        level.ResetCell(x, y);
        state.Sprite = CreatePhaze(x, y);
        int index = level.GetTileIndex(x, y);
        // Indices 0–3 and 4–7 map to the same loop counts: 0 or 4 gives 57, 1 or 5 gives 41, 2 or
        // 6 gives 25, 3 or 7 gives 9. This overrides the 58 that CreatePhaze set.
        bool isLate = index >= 4;
        if (index < 4)
        {
            index = 57 - index * 16;
        }
        else
        {
            index = 57 - (index - 4) * 16;
        }
        state.Sprite.LoopCount = index;
        // From index 4 up, the cell is hidden and marked BlastedOrPhazed rather than made solid,
        // and the sprite starts at frame 1. Only Phaze tiles play; PhazeExit tiles refresh the
        // exit instead.
        if (isLate)
        {
            level.FillTile(TileFlag.DontDraw, x, y);
            level.FillTile(TileFlag.BlastedOrPhazed, x, y);
            state.Sprite.Subscribe(SpriteAnimator.AnimationEvent.Start, new Action(state.OnPhazeStart));
            state.Sprite.Subscribe(SpriteAnimator.AnimationEvent.End, new Action(state.OnPhazeEnd));
            if (type == TileTypes.Phaze)
            {
                state.Sprite.Play(false);
            }
            if (type == TileTypes.PhazeExit)
            {
                RefreshExit(x, y);
            }
            state.Sprite.StartIndex = 1;
            return;
        }
        // Below index 4, the cell is solid at once and the sprite starts two frames before its
        // end. Only Phaze tiles get Play(true).
        level.FillTile(TileFlag.Solid, x, y);
        state.Sprite.StartIndex = state.Sprite.FrameCount - 2;
        state.Sprite.Subscribe(SpriteAnimator.AnimationEvent.Start, new Action(state.OnSolidStart));
        state.Sprite.Subscribe(SpriteAnimator.AnimationEvent.End, new Action(state.OnSolidEnd));
        if (type == TileTypes.Phaze)
        {
            state.Sprite.Play(true);
        }
    }

    private SpriteAnimator CreatePhaze(int x, int y)
    {
        SpriteAnimator phaze = TileRegistry.GetRenderer(TileTypes.Phaze).CreateSprite();
        phaze.Position = GridHelper.CellToPixel(x, y);
        phaze.BindEffect(ShaderEffect, View.frameTexture, TileRegistry.GetRenderer(TileTypes.Phaze).GetFrameRect(level.ReadCountAt(x, y), false));
        // Default loop count; ApplyPhazeTile replaces it with a value derived from the tile index.
        phaze.LoopCount = 58;
        // Adding to enemyTiles is what makes UpdatePhazes advance this sprite.
        enemyTiles.Add(phaze);
        return phaze;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private SpriteAnimator AddPhazeSprite(int x, int y)
    {
        SpriteAnimator phaze = TileRegistry.GetRenderer(TileTypes.Phaze).CreateSprite("");
        phaze.Position = GridHelper.CellToPixel(x, y);
        phaze.BindEffect(ShaderEffect, View.frameTexture, TileRegistry.GetRenderer(TileTypes.Phaze).GetFrameRect(level.ReadCountAt(x, y), false));
        phaze.Effects = SpriteEffects.FlipHorizontally;
        phaze.LoopCount = 58;
        enemyTiles.Add(phaze);
        return phaze;
    }

    private void BeginPhazeExit(SpriteAnimator exiting)
    {
        PhazeSpawnContext context = new PhazeSpawnContext();
        context.Owner = this;
        exiting.Visible = true;
        Point cell = GridHelper.VectorToCell(exiting.Position);
        // Marks the cell BlastedOrPhazed and clears both fade flags before branching, so both
        // paths share these changes.
        level.FillTile(TileFlag.BlastedOrPhazed, cell.X, cell.Y);
        level.ClearTiles(new TileFlag[] { TileFlag.FadeIn, TileFlag.FadeOut }, cell.X, cell.Y);
        // A PhazeExit cell only has its area and exit refreshed; no new sprite is made.
        if (level.GetTileAt(cell.X, cell.Y) == TileTypes.PhazeExit)
        {
            level.RefreshTileArea(cell.X, cell.Y, false);
            RefreshExit(cell.X, cell.Y);
            return;
        }
        // Otherwise a new sprite starts at frame 1 and plays with the same argument as
        // ApplyPhazeTile's index 4 and up branch.
        context.Sprite = CreatePhaze(cell.X, cell.Y);
        context.Sprite.Dirty = false;
        context.Sprite.StartIndex = 1;
        context.Sprite.Subscribe(SpriteAnimator.AnimationEvent.Start, new Action(context.OnStart));
        context.Sprite.Subscribe(SpriteAnimator.AnimationEvent.End, new Action(context.OnEnd));
        context.Sprite.Play(false);
    }

    private void ExplodePhaze(SpriteAnimator phaze)
    {
        Point cell = GridHelper.VectorToCell(phaze.Position);
        // Undoes BeginPhazeExit's BlastedOrPhazed mark and sets FadeIn.
        level.ClearTile(TileFlag.BlastedOrPhazed, cell.X, cell.Y);
        level.FillTile(TileFlag.FadeIn, cell.X, cell.Y);
        if (level.GetTileAt(cell.X, cell.Y) == TileTypes.PhazeExit)
        {
            level.FillTile(TileFlag.DontDraw, cell.X, cell.Y);
            level.UpdateTileVariant(cell.X, cell.Y);
            // The frame rect is re-read after UpdateTileVariant, so it follows the cell's updated
            // count.
            phaze.SetSourceRect(TileRegistry.GetRenderer(TileTypes.Phaze).GetFrameRect(level.ReadCountAt(cell.X, cell.Y), false));
            RefreshExit(cell.X, cell.Y);
        }
    }

    private void LoadLevel(int levelIndex)
    {
        ClearLevel();
        // Custom sessions load the opponent's level; others take the entry at levelIndex from the
        // player's list.
        level = ((!session.IsCustom) ? session.Player[levelIndex].Duplicate() : session.Opponent.Duplicate());
        session.Multiplier = level.Level;
        View.LoadTextures(level.Scene, level.Lives, true);
        SetTextureValue(effectParameter, contentLoader.Load<SpriteData>(TileMapRenderer2.GetBiomeOffset(level.Scene), null).Texture);
        ResetScene();
        InitializeTiles();
        RefreshActors();
        UpdateCellStates(false);
        // With the grid visible, the level view becomes active and returns early. Its tile type is
        // JakePeril while the hero lives, otherwise the local actor's tile type.
        if (isGridVisible)
        {
            activeScreen = levelView;
            if (session.IsHeroAlive)
            {
                levelView.TileType = TileTypes.JakePeril;
                return;
            }
            levelView.TileType = session.FindTileByKey(gameServices.LocalActorNumber).Type;
            return;
        }
        activeScreen.Uninitialize();
        TileSprite screen = activeScreen;
        int num;
        // The message gets -1 instead of the level number once the level number exceeds TileCode.
        if (level.Level > session.TileCode)
        {
            num = -1;
        }
        else
        {
            num = level.Level;
        }
        screen.ShowMessage(num, level.Name);
        activeScreen.Clear();
        activeScreen.IsVisible = !session.IsHidden;
        if (session.CurrentPhase == GameMode.ONLINE)
        {
            activeScreen = offlineClient;
        }
        if (session.CurrentPhase != GameMode.ONLINE)
        {
            cycleCount = 0;
        }
        if (session.CurrentPhase == GameMode.MULTIPLAYER)
        {
            activeScreen = offlineClient;
        }
        // This phase change comes after the screen was picked from the old phase. Mode 1 gives
        // SINGLEPLAYER; any other mode gives TWOPLAYER.
        if (session.Score == 2)
        {
            session.CurrentPhase = ((level.Mode != 1) ? GameMode.TWOPLAYER : GameMode.SINGLEPLAYER);
        }
        foreach (TileDefinition item in session.Tiles)
        {
            // Row is folded into Column and zeroed, so a second load adds nothing more.
            item.Column += item.Row;
            item.Row = 0;
            activeScreen.Spawn(item.Type, item.Column);
            activeScreen.Remove(item.Type, item.FrameDelay);
            if (!session.IsHeroAlive)
            {
                // Speed copies FrameDelay only while the hero is dead.
                item.Speed = item.FrameDelay;
            }
            ClearTileCounts();
        }
        LoadLevels();
        GoToLevel(level.Level + 1);
        // Dirty is cleared last, after every loading step above has run.
        level.IsDirty = false;
    }
}
