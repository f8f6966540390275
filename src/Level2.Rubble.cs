/*
 * Runs the short-lived animations behind rubble, piles and rebuilt bricks, and keeps the level's
 * cell flags in step with them. DropItem and ProcessDig create rubble animations through
 * SpawnBrick, which tags each with its CrumbleStage, attaches DropContext handlers and puts it in
 * digs; UpdateDigs advances and prunes that list, and DrawDigs renders it. PlaceTrap fills
 * ladders, and RebuildBricks steps those animations by elapsed ticks, setting and clearing Solid
 * on their cells. UpdateActors3 checks finished actors2 effects against every entity. All paths
 * share level, the three lists and hasFossil.
 */
using System;
using System.Linq;

using Microsoft.Xna.Framework;

using LodeRunner.Tiles;

internal partial class Level2
{
    private bool TouchesGuard(Actor actor, SpriteAnimation erosion_effect_1)
    {
        // An effect whose Tag, read as a TileTypes, equals the actor's own TileType never hits it,
        // and neither does an actor that is already befuddled.
        if ((TileTypes)erosion_effect_1.Tag != actor.TileType)
        {
            if (actor.State == Actor.ActorState.Befuddled)
            {
                return false;
            }
            // The hit box is one tile high and one current frame wide, and the test point sits 11
            // pixels right of and below the actor's cell position; for a cell position of (44, 88)
            // the tested point is (55, 99).
            Point point_1 = ConversionExtensions.Vector2ToPoint(GridHelpers.GridCellToPosition(actor.Position2));
            Rectangle rectangle_1 = default(Rectangle);
            rectangle_1.Y = (int)(erosion_effect_1.Offset.Y + erosion_effect_1.OriginPosition.Y);
            rectangle_1.Height = GridHelpers.TileSize;
            rectangle_1.Width = erosion_effect_1.GetCurrentFrameRect().Width;
            rectangle_1.X = erosion_effect_1.GetBounds().X;
            return rectangle_1.Contains(point_1.X + 11, point_1.Y + 11);
        }
        return false;
    }

    private void UpdateActors3()
    {
        foreach (SpriteAnimation erosion_effect_1 in actors2)
        {
            erosion_effect_1.Update2();
            // Actors are checked only once the effect is no longer enabled, and each actor that
            // touches it is asked to TryBefuddle.
            if (!erosion_effect_1.IsEnabled)
            {
                foreach (Actor player in Entities)
                {
                    if (TouchesGuard(player, erosion_effect_1))
                    {
                        player.TryBefuddle();
                    }
                }
            }
        }
        if (actors2.Count > 0)
        {
            actors2.RemoveAll(PredicateCache.Instance.IsStopped);
        }
    }

    public void DropItem(int i_Map_X_Cell, int i_Map_Y_Cell)
    {
        SpawnBrick(i_Map_X_Cell, i_Map_Y_Cell, CrumbleStage.Falling);
        // ProcessDig stops this same sound id when the falling rubble lands in liquid.
        soundPlayer.PlaySound(5121);
    }

    private void SpawnBrick(int i_Map_X_Cell, int i_Map_Y_Cell, CrumbleStage stage)
    {
        DropContext e = new DropContext();
        e.Owner = this;
        e.TileX = i_Map_X_Cell;
        e.TileY = i_Map_Y_Cell;
        // The stage's integer value selects which actor the PickAxe renderer returns, and the
        // sprite is drawn one pixel below the cell's position.
        e.Actor = TileRules.GetRenderer(TileTypes.PickAxe).GetActor((int)stage);
        Vector2 startLocation = GridHelpers.GridCellToPosition(e.TileX, e.TileY);
        e.Actor.Offset = new Vector2(startLocation.X, startLocation.Y + 1f);
        // Storing the stage in Tag lets DrawDigs, TryFindActorAt and ProcessDig read it back by
        // casting.
        e.Actor.Tag = stage;

        switch (stage)
        {
            case CrumbleStage.Falling:
                e.Actor.IsLooping = true;
                // A falling piece loops and marks its cell as Rubble. Its handlers are tied to the
                // start, the end, frame 0 and frame 3.
                level.SetCell(TileFlag.Rubble, e.TileX, e.TileY);
                e.Actor.Subscribe(SpriteAnimation.AnimationEvent.End, e.DropOneRow);
                e.Actor.SubscribeFrame(3, e.SpawnRubble);
                e.Actor.Subscribe(SpriteAnimation.AnimationEvent.Start, e.ReleaseSelf);
                e.Actor.SubscribeFrame(0, e.ReleaseFromPile);
                break;
            case CrumbleStage.Pile:
                // A pile makes its cell both Solid and Rubble, and it runs StartCrumbling on every
                // update.
                level.SetCells(new TileFlag[2]
                {
                    TileFlag.Solid,
                    TileFlag.Rubble
                }, e.TileX, e.TileY);
                e.Actor.Subscribe(SpriteAnimation.AnimationEvent.Update, e.StartCrumbling);
                break;
            case CrumbleStage.Crumbling:
                // ClearHole runs before digs.Add below, so it removes older animations on this
                // cell but never the new one.
                ClearHole(e.TileX, e.TileY);
                if (!state.QuirksMode)
                {
                    TileTypes tileBelow = level.GetTileTypeAt(e.TileX, e.TileY + 1);
                    // Outside quirks mode, crumbling above a fading Phaze or PhazeExit cell plays
                    // frames from 2 with a total of 6 and calls FallThroughRubble at frame 5.
                    if ((tileBelow == TileTypes.Phaze || tileBelow == TileTypes.PhazeExit)
                        && level.ContainsCell(TileFlag.FadeOut, e.TileX, e.TileY + 1))
                    {
                        e.Actor.StartFrame = 2;
                        e.Actor.TotalFrames = 6;
                        e.Actor.SubscribeFrame(5, e.FallThroughRubble);
                    }
                }
                e.Actor.Subscribe(SpriteAnimation.AnimationEvent.End, e.Settle);
                break;
        }
        digs.Add(e.Actor);
        e.Actor.Play(false);
    }

    private void UpdateDigs()
    {
        // The index loop runs backward. Anything appended while one animation updates lands past
        // the current index, so it waits for the next call.
        for (int num = digs.Count - 1; num >= 0; num--)
        {
            digs[num].Update2();
        }
        if (digs.Count > 0)
        {
            digs.RemoveAll(PredicateCache.Instance.IsExpired);
        }
    }

    private void DrawDigs(TextSpriteBatch spriteBatch)
    {
        foreach (SpriteAnimation erosion_effect_1 in digs)
        {
            Point point_1 = GridHelpers.ToGridCell(erosion_effect_1.Offset);
            // A pile over a Phaze tile is clipped to a rectangle that is the full display width
            // and reaches from the top of the screen down to where the next row starts. Every
            // other animation gets a default Rectangle.
            if (level.GetTileTypeAt(point_1.X, point_1.Y) == TileTypes.Phaze && (CrumbleStage)erosion_effect_1.Tag == CrumbleStage.Pile)
            {
                erosion_effect_1.Draw(spriteBatch, new Rectangle(0, 0, DisplayManager.DefaultSize.Width, (int)GridHelpers.GridCellToPosition(0, point_1.Y + 1).Y));
            }
            else
            {
                erosion_effect_1.Draw(spriteBatch, default(Rectangle));
            }
        }
    }

    private void ProcessDig(SpriteAnimation erosion_effect_10)
    {
        SpriteAnimation pile = null;
        TargetMatcher matcher = new TargetMatcher();
        _ = (CrumbleStage)erosion_effect_10.Tag;
        matcher.Target = GridHelpers.ToGridCell(erosion_effect_10.Offset);
        // The decision depends on the cell below the rubble. If IsPassable is false there, only
        // the liquid branch at the end can apply.
        if (IsPassable(matcher.Target.X, matcher.Target.Y + 1))
        {
            if (level.GetTileTypeAt(matcher.Target.X, matcher.Target.Y) == TileTypes.Blastable)
            {
                // SingleOrDefault throws if more than one effect in actors matches the target
                // cell. When one matches, it gets zero repeats and one more update, and the dig
                // counts as done.
                SpriteAnimation erosion_effect_1 = actors.SingleOrDefault(matcher.MatchesTarget);
                if (erosion_effect_1 != null)
                {
                    erosion_effect_1.Repeats = 0;
                    erosion_effect_1.Update2();
                    erosion_effect_10.IsEnabled = true;
                    return;
                }
            }
            // Outside quirks mode, a Solid Phaze cell simply ends the dig without changing
            // anything.
            if (!state.QuirksMode
                && level.GetTileTypeAt(matcher.Target.X, matcher.Target.Y) == TileTypes.Phaze
                && level.ContainsCell(TileFlag.Solid, matcher.Target.X, matcher.Target.Y))
            {
                erosion_effect_10.IsEnabled = true;
                return;
            }
            if (level.GetTileTypeAt(matcher.Target.X, matcher.Target.Y) != TileTypes.Liquid)
            {
                erosion_effect_10.IsEnabled = true;
                // An idle pile that is already on the cell is restarted from frame 6 and not
                // duplicated. Otherwise a new Pile is spawned.
                if (TryFindActorAt(matcher.Target.X, matcher.Target.Y, ref pile))
                {
                    pile.Reset();
                    pile.StartFrame = 6;
                    pile.Play(false);
                }
                else
                {
                    SpawnBrick(matcher.Target.X, matcher.Target.Y, CrumbleStage.Pile);
                }
                return;
            }
        }
        // Rubble that stops in liquid with no liquid below turns the cell into a Solid Blastable
        // tile and clears Rubble.
        if (level.GetTileTypeAt(matcher.Target.X, matcher.Target.Y) == TileTypes.Liquid
            && level.GetTileTypeAt(matcher.Target.X, matcher.Target.Y + 1) != TileTypes.Liquid)
        {
            cells.Remove(matcher.Target);
            level.PlaceTile(TileTypes.Blastable, matcher.Target.X, matcher.Target.Y);
            // A cell can become a Fossil only while hasFossil is false, only with liquid above it,
            // and only when the random draw returns 0. Setting hasFossil limits this to one
            // fossil.
            if (!hasFossil
                && level.GetTileTypeAt(matcher.Target.X, matcher.Target.Y - 1) == TileTypes.Liquid
                && NextInRange(GridHelpers.RandomSource, 0, AudioTrackOffset) == 0)
            {
                hasFossil = true;
                level.SetTile(matcher.Target.X, matcher.Target.Y, TileTypes.Fossil);
            }
            level.SetCell(TileFlag.Solid, matcher.Target.X, matcher.Target.Y);
            level.ClearCell(TileFlag.Rubble, matcher.Target.X, matcher.Target.Y);
            soundPlayer.StopSound(5121);
            // The sound that plays depends on whether the cell above is liquid.
            soundPlayer.PlaySound(level.GetTileTypeAt(matcher.Target.X, matcher.Target.Y - 1) != TileTypes.Liquid ? 6505 : 6504);
            CacheTilesAround(matcher.Target);
            erosion_effect_10.IsEnabled = true;
        }
    }

    private void ClearHole(int player_cell_x, int player_cell_y)
    {
        RubbleContext context = new RubbleContext
        {
            TileX = player_cell_x,
            TileY = player_cell_y
        };
        // Every dig animation on the tile is removed, whatever its stage.
        digs.RemoveAll(context.IsAtTile);
        level.ClearCell(TileFlag.Rubble, context.TileX, context.TileY);
    }

    private bool IsActorAt(int i_cell_x, int i_cell_y)
    {
        SpriteAnimation erosion_effect_1 = null;
        // The found animation is thrown away, so only whether one exists is reported.
        return TryFindActorAt(i_cell_x, i_cell_y, ref erosion_effect_1);
    }

    private bool TryFindActorAt(int i_cell_x, int i_cell_y, ref SpriteAnimation erosion_effect_1)
    {
        foreach (SpriteAnimation item in digs)
        {
            // Only a disabled Pile animation on exactly this grid cell matches. The first match
            // wins, and the ref argument is left untouched when nothing matches.
            if (!item.IsEnabled && (CrumbleStage)item.Tag == CrumbleStage.Pile && GridHelpers.ToGridCell(item.Offset) == new Point(i_cell_x, i_cell_y))
            {
                erosion_effect_1 = item;
                return true;
            }
        }
        return false;
    }

    private bool IsPassable(int map_cell_x, int map_cell_y)
    {
        // Row 17 returns true without reading the tile at all.
        if (map_cell_y == 17)
        {
            return true;
        }
        TileTypes tileType = level.GetTileTypeAt(map_cell_x, map_cell_y);
        switch (tileType)
        {
            case TileTypes.Solid:
            case TileTypes.Goo:
            case (TileTypes)8510:
            case (TileTypes)8511:
                return true;
            case TileTypes.Blastable:
            case TileTypes.Phaze:
            case TileTypes.PhazeExit:
                // These three tile types return true only when the cell has none of
                // BlastedOrPhazed, FadeIn or FadeOut.
                return !level.ContainsAnyCell(new TileFlag[3]
                {
                    TileFlag.BlastedOrPhazed,
                    TileFlag.FadeIn,
                    TileFlag.FadeOut
                }, map_cell_x, map_cell_y);
            default:
                return false;
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void PlaceTrap(int x, int y)
    {
        SpawnContext context = new SpawnContext();
        context.TileX = x;
        context.TileY = y;
        // The cell is marked DontDraw. A PhazeExit cell also loses its active effects and becomes
        // Solid before the animation starts.
        level.SetCell(TileFlag.DontDraw, context.TileX, context.TileY);
        if (level.GetTileTypeAt(context.TileX, context.TileY) == TileTypes.PhazeExit)
        {
            activeEffects.RemoveAll(context.IsOnTile);
            level.SetTile(context.TileX, context.TileY, TileTypes.Solid);
        }

        SpriteAnimation e = TileRules.GetRenderer(TileTypes.Blastable).FindActor("2555aab19aeb3d65844bc8bf1c205c48273acccc35e98c7dc2390dddf435cdc8");
        // The shader is set up with the Solid renderer's bounds for this cell's tile value.
        e.InitializeShader(effect, themeRenderer.spriteTexture, TileRules.GetRenderer(TileTypes.Solid).GetBounds(level.GetTileValue(context.TileX, context.TileY), false));
        e.Offset = GridHelpers.GridCellToPosition(context.TileX, context.TileY);
        e.StartFrame = 1;
        e.Play(false);
        e.IsAdvancing = true;
        ladders.Add(e);
        soundPlayer.PlaySound(5117);
    }

    private void RebuildBricks()
    {
        for (int num = ladders.Count - 1; num >= 0; --num)
        {
            SpriteAnimation erosion_effect_0 = ladders[num];
            erosion_effect_0.Update2();
            // Animations that are still enabled are skipped. Work is done only for the ones that
            // are not.
            if (erosion_effect_0.IsEnabled)
            {
                continue;
            }
            Point key = GridHelpers.ToGridCell(erosion_effect_0.Offset);
            int ticks = erosion_effect_0.ElapsedTicks;
            // For ticks 0, 3, 6 and so on up to 18, StartFrame moves up by one, which is seven
            // steps. Tick 19 resets the cell, sets Solid and resets the animation, and tick 20
            // clears Solid again.
            if (ticks % 3 == 0 && ticks <= 18)
            {
                erosion_effect_0.StartFrame += 1;
            }
            else if (ticks == 19)
            {
                level.ResetCell(key.X, key.Y, false);
                level.SetCell(TileFlag.Solid, key.X, key.Y);
                erosion_effect_0.Reset();
            }
            else if (ticks == 20)
            {
                level.ClearCell(TileFlag.Solid, key.X, key.Y);
            }
        }

        if (ladders.Count > 0)
        {
            ladders.RemoveAll(PredicateCache.Instance.IsConsumed);
        }
    }

    /// <summary>
    /// A runner enters play, or leaves it and loses a life.
    /// </summary>
    public void SetRunnerInPlay(TileTypes runner, bool inPlay)
    {
        // Passing true changes nothing. Only taking a runner out of play calls Respawn.
        if (!inPlay)
        {
            Respawn(runner);
        }
    }

    /// <summary>
    /// A key opens the exit door at the cell: it becomes an exit portal.
    /// </summary>
    public void PlaceItem(int x, int y)
    {
        // Only the ExitPortal flag is set; the tile type stays the same.
        level.SetCell(TileFlag.ExitPortal, x, y);
    }
}
