/*
 * Drives the timed tile effects of a level (blasting, peeking, crumbling and phazing cells) and
 * loads a level into play. Each effect is a SpriteAnimation placed on a grid cell by its Offset.
 * The Start methods set or clear that cell's TileFlags, create a phaze through CreatePhaze, which
 * adds it to activeEffects, and subscribe a controller's handlers to its Start and End events.
 * UpdateEffects then advances every animation in activeEffects on each call, changes Solid, Squish
 * and DontDraw on its cell by frame and repeat count, and drops cleared entries. UpdateLevel
 * rebuilds the level, HUD and theme before play.
 */
using LodeRunner;
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;

internal partial class Level2 : DrawableGameComponent, IRenderable, global::IUpdatable, IResettable, ILevelHost
{
    /// <summary>
    /// Turns the cell back into a hidden, fading-in tile that is no longer marked blasted or
    /// phazed. Unless TLR blasting is on, the tile variant is recomputed first, so GetTileValue
    /// then gives the new value for the Blastable bounds set as the animation's target rectangle.
    /// </summary>
    private void ApplyBlast(SpriteAnimation animation)
    {
        Point point = GridHelpers.ToGridCell(animation.Offset);
        level.SetCells(new TileFlag[]
        {
            TileFlag.DontDraw,
            TileFlag.FadeIn
        }, point.X, point.Y);
        level.ClearCell(TileFlag.BlastedOrPhazed, point.X, point.Y);
        if (!SettingsStore.CurrentSettings.UseTlrBlasting)
        {
            level.UpdateTileVariant(point.X, point.Y);
            ScheduleTileAction(point.X, point.Y);
            animation.SetTargetRect(TileRules.GetRenderer(TileTypes.Blastable).GetBounds(level.GetTileValue(point.X, point.Y), false));
        }
    }

    /// <summary>
    /// Strips the hiding, fading, squish and rubble flags, marks the cell ToolPeek and enables the
    /// animation; UpdateEffects skips enabled animations, so the flags set here stay.
    /// </summary>
    private void ApplyPeek(SpriteAnimation animation)
    {
        Point point = GridHelpers.ToGridCell(animation.Offset);
        level.ClearCells(new TileFlag[]
        {
            TileFlag.DontDraw,
            TileFlag.FadeIn,
            TileFlag.Squish,
            TileFlag.Rubble
        }, point.X, point.Y);
        level.SetCell(TileFlag.ToolPeek, point.X, point.Y);
        animation.IsEnabled = true;
    }

    private void UpdateEffects()
    {
        // No entry is removed inside this loop; removal waits for the RemoveAll below.
        for (int i = activeEffects.Count - 1; i >= 0; i--)
        {
            SpriteAnimation animation = activeEffects[i];
            animation.Update2();
            // Enabled animations are only advanced and never change their cell's flags.
            if (animation.IsEnabled)
            {
                continue;
            }
            Point point = GridHelpers.ToGridCell(animation.Offset);
            if (!animation.IsPlaying)
            {
                continue;
            }
            if (animation.Repeats == 0)
            {
                if (animation.IsReversed)
                {
                    level.SetCell(TileFlag.DontDraw, point.X, point.Y);
                    // Solid is cleared only at frame 0 or 1 and only with no actor in the cell.
                    if (animation.CurrentFrameIndex <= 1 && !IsActorAt(point.X, point.Y))
                    {
                        level.ClearCell(TileFlag.Solid, point.X, point.Y);
                    }
                }
                else
                {
                    level.SetCell(TileFlag.Squish, point.X, point.Y);
                    // From frame 5 the cell is Solid; before that, an actor in the cell makes it
                    // Solid at once and takes the squish flag back off.
                    if (animation.CurrentFrameIndex >= 5)
                    {
                        level.SetCell(TileFlag.Solid, point.X, point.Y);
                    }
                    else if (IsActorAt(point.X, point.Y))
                    {
                        level.ClearCell(TileFlag.Squish, point.X, point.Y);
                        level.SetCell(TileFlag.Solid, point.X, point.Y);
                    }
                }
            }
            else if (animation.IsReversed && animation.Repeats == 1 && level.GetTileTypeAt(point.X, point.Y) == TileTypes.Goo)
            {
                StartFall(point.X, point.Y, GetFallMotion(point.X, point.Y + 1), false, 0);
            }
        }
        if (activeEffects.Count > 0)
        {
            // The predicate is built once and kept in PredicateCache.IsHiddenFilter, so later
            // calls reuse one delegate; entries for which IsCleared returns true are dropped.
            activeEffects.RemoveAll(PredicateCache.IsHiddenFilter ?? (PredicateCache.IsHiddenFilter = new Predicate<SpriteAnimation>(PredicateCache.Instance.IsCleared)));
        }
    }

    /// <summary>
    /// Builds a phaze on the cell and picks its setup from the cell's score. A score of 4 or more
    /// starts hidden and blasted from frame 1 with fall handlers. A lower score starts Solid, two
    /// frames from the end, with stun and wake handlers.
    /// </summary>
    private void StartEffect(TileTypes type, int x, int y)
    {
        ActorStateController controller = new ActorStateController();
        controller.Owner = this;
        level.ResetSlot(x, y);
        controller.Actor = CreatePhaze(x, y);
        int score = level.ScoreAt(x, y);
        bool lt = score >= 4;
        // Scores from 4 up are shifted down by 4 so both branches share one scale: 0 or 4 gives 57
        // repeats, 1 or 5 gives 41, 3 or 7 gives 9. This replaces the 58 set by CreatePhaze.
        score = (lt ? (57 - (score - 4) * 16) : (57 - score * 16));
        controller.Actor.Repeats = score;
        if (lt)
        {
            level.SetCell(TileFlag.DontDraw, x, y);
            level.SetCell(TileFlag.BlastedOrPhazed, x, y);
            controller.Actor.Subscribe(SpriteAnimation.AnimationEvent.Start, new Action(controller.StartFalling));
            controller.Actor.Subscribe(SpriteAnimation.AnimationEvent.End, new Action(controller.StopFalling));
            if (type == TileTypes.Phaze)
            {
                // Only a Phaze tile starts playing here; a PhazeExit schedules a tile action
                // instead.
                controller.Actor.Play(false);
            }
            if (type == TileTypes.PhazeExit)
            {
                ScheduleTileAction(x, y);
            }
            controller.Actor.StartFrame = 1;
            return;
        }
        level.SetCell(TileFlag.Solid, x, y);
        controller.Actor.StartFrame = controller.Actor.FrameTotal - 2;
        controller.Actor.Subscribe(SpriteAnimation.AnimationEvent.Start, new Action(controller.Stun));
        controller.Actor.Subscribe(SpriteAnimation.AnimationEvent.End, new Action(controller.Wake));
        if (type == TileTypes.Phaze)
        {
            controller.Actor.Play(true);
        }
    }

    /// <summary>
    /// Takes the Phaze renderer's first actor and places it on the cell. Binds the effect and
    /// sprite texture with the bounds for the cell's tile value. Registers it in activeEffects so
    /// UpdateEffects drives it. Callers set StartFrame, handlers and Repeats afterwards.
    /// </summary>
    private SpriteAnimation CreatePhaze(int x, int y)
    {
        SpriteAnimation animation = TileRules.GetRenderer(TileTypes.Phaze).GetFirstActor();
        animation.Offset = GridHelpers.GridCellToPosition(x, y);
        animation.InitializeShader(effect, themeRenderer.spriteTexture, TileRules.GetRenderer(TileTypes.Phaze).GetBounds(level.GetTileValue(x, y), false));
        animation.Repeats = 58;
        activeEffects.Add(animation);
        return animation;
    }

    /// <summary>
    /// Same setup as CreatePhaze, but the actor is looked up by key instead of taken first, and it
    /// is drawn flipped horizontally.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private SpriteAnimation CreatePhazeSprite(int x, int y)
    {
        SpriteAnimation animation = TileRules.GetRenderer(TileTypes.Phaze).FindActor(_bn._Bk[-450890866]);
        animation.Offset = GridHelpers.GridCellToPosition(x, y);
        animation.InitializeShader(effect, themeRenderer.spriteTexture, TileRules.GetRenderer(TileTypes.Phaze).GetBounds(level.GetTileValue(x, y), false));
        animation.Effects = SpriteEffects.FlipHorizontally;
        animation.Repeats = 58;
        activeEffects.Add(animation);
        return animation;
    }

    private void FinishPhazeExit(SpriteAnimation animation)
    {
        // Ends the phazed state and fades the cell in. Only a PhazeExit tile is hidden again,
        // given a new variant and new Phaze bounds, and scheduled for another tile action.
        Point point = GridHelpers.ToGridCell(animation.Offset);
        level.ClearCell(TileFlag.BlastedOrPhazed, point.X, point.Y);
        level.SetCell(TileFlag.FadeIn, point.X, point.Y);
        if (level.GetTileTypeAt(point.X, point.Y) == TileTypes.PhazeExit)
        {
            level.SetCell(TileFlag.DontDraw, point.X, point.Y);
            level.UpdateTileVariant(point.X, point.Y);
            animation.SetTargetRect(TileRules.GetRenderer(TileTypes.Phaze).GetBounds(level.GetTileValue(point.X, point.Y), false));
            ScheduleTileAction(point.X, point.Y);
        }
    }

    /// <summary>
    /// Enables the triggering animation, clears the hole outside quirks mode and removes the squish
    /// and fade flags. A PhazeExit cell becomes Solid with no new animation. Any other cell gets a
    /// hidden phaze that stuns and wakes through the stunner.
    /// </summary>
    private void StartBlastSequence(SpriteAnimation animation)
    {
        ActorStunner stunner = new ActorStunner();
        stunner.Owner = this;
        animation.IsEnabled = true;
        Point point = GridHelpers.ToGridCell(animation.Offset);
        if (!state.QuirksMode)
        {
            ClearHole(point.X, point.Y);
        }
        level.ClearCells(new TileFlag[]
        {
            TileFlag.Squish,
            TileFlag.DontDraw,
            TileFlag.FadeIn,
            TileFlag.FadeOut
        }, point.X, point.Y);
        if (level.GetTileTypeAt(point.X, point.Y) == TileTypes.PhazeExit)
        {
            level.SetTile(point.X, point.Y, TileTypes.Solid);
            return;
        }
        stunner.Actor = CreatePhaze(point.X, point.Y);
        stunner.Actor.IsHidden = true;
        // The frame total comes from the triggering animation, not from the new phaze.
        stunner.Actor.StartFrame = animation.FrameTotal - 2;
        stunner.Actor.Subscribe(SpriteAnimation.AnimationEvent.Start, new Action(stunner.StunActor));
        stunner.Actor.Subscribe(SpriteAnimation.AnimationEvent.End, new Action(stunner.WakeActor));
        stunner.Actor.Play(true);
    }

    private void StartCrumble(SpriteAnimation animation)
    {
        // The tile type is read before the flags change; Goo is then replaced by Phaze. Outside
        // quirks mode, an actor in the cell above gets a crumbling brick spawned at its cell.
        Point point = GridHelpers.ToGridCell(animation.Offset);
        TileTypes tileType = level.GetTileTypeAt(point.X, point.Y);
        level.SetCells(new TileFlag[]
        {
            TileFlag.FadeOut,
            TileFlag.Solid,
            TileFlag.DontDraw
        }, point.X, point.Y);
        if (tileType == TileTypes.Goo)
        {
            level.SetTile(point.X, point.Y, TileTypes.Phaze);
        }
        if (!state.QuirksMode && IsActorAt(point.X, point.Y - 1))
        {
            SpawnBrick(point.X, point.Y - 1, CrumbleStage.Crumbling);
        }
    }

    /// <summary>
    /// Marks the cell phazed and clears its fades. A PhazeExit cell is reset and gets a tile
    /// action. Any other cell gets a visible phaze that plays from frame 1 with freeze and thaw
    /// handlers.
    /// </summary>
    private void StartPhazeExitSequence(SpriteAnimation animation)
    {
        ActorFreezer freezer = new ActorFreezer();
        freezer.Owner = this;
        animation.IsEnabled = true;
        Point point = GridHelpers.ToGridCell(animation.Offset);
        level.SetCell(TileFlag.BlastedOrPhazed, point.X, point.Y);
        level.ClearCells(new TileFlag[]
        {
            TileFlag.FadeIn,
            TileFlag.FadeOut
        }, point.X, point.Y);
        if (level.GetTileTypeAt(point.X, point.Y) == TileTypes.PhazeExit)
        {
            level.ResetCell(point.X, point.Y, false);
            ScheduleTileAction(point.X, point.Y);
            return;
        }
        freezer.Actor = CreatePhaze(point.X, point.Y);
        freezer.Actor.IsHidden = false;
        freezer.Actor.StartFrame = 1;
        freezer.Actor.Subscribe(SpriteAnimation.AnimationEvent.Start, new Action(freezer.FreezeActor));
        freezer.Actor.Subscribe(SpriteAnimation.AnimationEvent.End, new Action(freezer.ThawActor));
        freezer.Actor.Play(false);
    }

    /// <summary>
    /// Takes a Clone of the level at levelIndex, or of the state's Difficulty while IsFalling. Then
    /// sets the connection mode, HUD, texture, message, lives, theme, music and enemies, and
    /// finally folds the per-entry counts into the HUD.
    /// </summary>
    private void UpdateLevel(int levelIndex)
    {
        ResetLevelData();
        level = (state.IsFalling ? state.Difficulty.Clone() : state.Hero[levelIndex].Clone());
        // A two-player set plays its one-runner levels (Mode 1) as single player.
        if (state.Attempts == 2 && state.CurrentLevel != ConnectionState.ONLINE)
        {
            state.CurrentLevel = ((level.Mode != 1) ? ConnectionState.MULTIPLAYER : ConnectionState.SINGLEPLAYER);
        }
        LoadLevels();
        if (state.CurrentLevel != ConnectionState.ONLINE)
        {
            if (state.CurrentLevel == ConnectionState.MULTIPLAYER)
            {
                // Multiplayer shows the JakePeril tile; single player shows the tile of the local
                // player's cell, found by its actor number.
                jakePerilHud.ActiveTile = TileTypes.JakePeril;
            }
            else
            {
                jakePerilHud.ActiveTile = state.GetCellById(photonClient.ActorNumber).TileType;
            }
        }
        SetTextureParameter(effectParameter, contentLoader.Load<CachedTexture>(ThemeRenderer.GetThemeOffset(level.Style), null).Texture);
        // Mode 1 levels use the single-runner HUD; every other mode uses the dual one.
        if (level.Mode != 1)
        {
            currentScene = dualPerilHud;
        }
        else
        {
            currentScene = jakePerilHud;
        }
        // The HUD is opened (and loaded the first time) before it is reset; a replay hides it.
        currentScene.Activate();
        currentScene.ResetLevel();
        currentScene.IsVisible = !state.IsVisible;
        level.IsDirty = false;
        LevelScreenBase screen = currentScene;
        int messageIndex;
        // A revision above Capacity passes -1: with Capacity 10, revision 12 gives -1 and revision
        // 7 gives 7.
        if (level.Revision <= state.Capacity)
        {
            messageIndex = level.Revision;
        }
        else
        {
            messageIndex = -1;
        }
        screen.ShowMessage(messageIndex, level.Title);
        LoadTileMap();
        // Lives start at the level's revision value.
        state.Lives = level.Revision;
        jakePerilHud.ActiveTile = state.GetCellById(photonClient.ActorNumber).TileType;
        themeRenderer.LoadTheme(level.Style, level.Lives, true);
        if (state.CurrentLevel == ConnectionState.ONLINE)
        {
            RefreshMusic();
        }
        UpdateEnemies();
        // The score and lives are shown, then the gold collected joins the score for the next
        // load.
        foreach (TileEntry entry in state.cells)
        {
            currentScene.AddTiles(entry.TileType, entry.Count);
            // StartLives keeps the lives before RemoveTiles. Collected is zeroed after being added
            // to Count, so the same gold is not counted again.
            entry.StartLives = entry.Lives;
            currentScene.RemoveTiles(entry.TileType, entry.Lives);
            entry.Count += entry.Collected;
            entry.Collected = 0;
            if (state.IsCompleted)
            {
                // While the state is completed, ResetCounters runs once per entry.
                ResetCounters();
            }
        }
    }
}
