/*
 * Runs the short-lived tile animations of a level: rubble that falls, piles and crumbles in cells,
 * bricks that blast and regrow, and snare markers. SpawnActor builds an animator for a cell, sets
 * the level's tile flags for its kind, wires its callbacks and adds it to doorTiles. UpdateHoles
 * steps and prunes that list, and DrawActors renders it. ExplodeAt feeds brickTiles, which
 * UpdateActors moves through a timed frame sequence, and AddSnare fills activeTiles. The level
 * grid, the guards and these lists are state shared across the methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;

internal partial class LevelScreen : DrawableGameComponent, IUpdatable, IRestartable, ILevelListener, IPausable
{
    /// <summary>
    /// The kind picks both the animator variant, through its numeric value passed to
    /// CreateAnimator, and which tile flags and callbacks are set up. The sprite sits one pixel
    /// below the cell's pixel origin.
    /// </summary>
    private void SpawnActor(int x, int y, FillKind kind)
    {
        SpawnContext context = new SpawnContext();
        context.Owner = this;
        context.X = x;
        context.Y = y;
        context.Animator = TileRegistry.GetRenderer(TileTypes.PickAxe).CreateAnimator((int)kind);
        Vector2 pixel = GridHelper.CellToPixel(context.X, context.Y);
        context.Animator.Position = new Vector2(pixel.X, pixel.Y + 1f);
        context.Animator.Tag = kind;

        switch (kind)
        {
            // A falling animator loops until one of its callbacks ends it, and it marks its cell
            // as Rubble while it plays.
            case FillKind.Falling:
                context.Animator.Looping = true;
                level.FillTile(TileFlag.Rubble, context.X, context.Y);
                context.Animator.Subscribe(SpriteAnimator.AnimationEvent.End, context.OnEnded);
                context.Animator.OnFrame(3, context.OnThirdFrame);
                context.Animator.Subscribe(SpriteAnimator.AnimationEvent.Start, context.OnStarted);
                context.Animator.OnFrame(0, context.OnFirstFrame);
                break;
            case FillKind.Pile:
                // A Pile makes the cell both Solid and Rubble, so any guard standing in that exact
                // cell updates its state at once.
                level.FillTiles(new TileFlag[] { TileFlag.Solid, TileFlag.Rubble }, context.X, context.Y);
                foreach (Actor guard in guards)
                {
                    if (guard.Location == new Point(context.X, context.Y))
                    {
                        guard.UpdateState2();
                    }
                }
                context.Animator.Subscribe(SpriteAnimator.AnimationEvent.Update, context.OnUpdated);
                break;
            case FillKind.Crumbling:
                // Clearing first drops any earlier animator at this cell from doorTiles. The new
                // animator is added only at the end of the method, so this RemoveAll cannot remove
                // it.
                ClearRubble(context.X, context.Y);
                if (!session.QuirksMode)
                {
                    // Outside quirks mode, a cell above a fading Phaze or PhazeExit plays a
                    // shorter crumble: six frames starting at index 2, with an extra callback on
                    // frame 5.
                    TileTypes below = level.GetTileAt(context.X, context.Y + 1);
                    if ((below == TileTypes.Phaze || below == TileTypes.PhazeExit) && level.ContainsTile(TileFlag.FadeOut, context.X, context.Y + 1))
                    {
                        context.Animator.StartIndex = 2;
                        context.Animator.TotalFrames = 6;
                        context.Animator.OnFrame(5, context.OnFifthFrame);
                    }
                }
                context.Animator.Subscribe(SpriteAnimator.AnimationEvent.End, context.OnCrumbled);
                break;
        }

        // Each kind is added to doorTiles and started here, after its callbacks are in place.
        doorTiles.Add(context.Animator);
        context.Animator.Play(false);
    }

    private void UpdateHoles()
    {
        // The loop walks backwards from the count at its start, so an animator appended during the
        // pass is not stepped until the next call. Finished animators are pruned only after every
        // step has run.
        for (int index = doorTiles.Count - 1; index >= 0; index--)
        {
            doorTiles[index].Update2();
        }
        if (doorTiles.Count > 0)
        {
            doorTiles.RemoveAll(PredicateCache.Instance.IsHoleDone);
        }
    }

    private void DrawActors(DrawContext context)
    {
        foreach (SpriteAnimator animator in doorTiles)
        {
            Point cell = GridHelper.VectorToCell(animator.Position);
            // A Pile over a Phaze tile is clipped from the top of the screen down to the first
            // pixel row of the next cell, so none of it shows below its own row. For example, at
            // cell row 4 the clip height is the pixel Y of row 5.
            if (level.GetTileAt(cell.X, cell.Y) == TileTypes.Phaze && (FillKind)animator.Tag == FillKind.Pile)
            {
                animator.Draw(context, new Rectangle(0, 0, ScreenManager2.DesignSize.Width, (int)GridHelper.CellToPixel(0, cell.Y + 1).Y));
            }
            else
            {
                animator.Draw(context, default(Rectangle));
            }
        }
    }

    /// <summary>
    /// Settles a falling animator from its current cell. If the cell below is blocked, it lands: it
    /// restarts a matching brick, rebuilds a solid Phaze, or becomes a Pile. If the cell below is
    /// open, it acts only when it sits in Liquid with no Liquid below, where the cell turns into a
    /// solid Blastable tile.
    /// </summary>
    private void UpdateFallingActor(SpriteAnimator animator)
    {
        ScanState scan = new ScanState();
        scan.Cell = GridHelper.VectorToCell(animator.Position);

        if (IsBlockedAt(scan.Cell.X, scan.Cell.Y + 1))
        {
            if (level.GetTileAt(scan.Cell.X, scan.Cell.Y) == TileTypes.Blastable)
            {
                // Resetting LoopCount and stepping the matching brick once restarts its cycle, so
                // no pile is made.
                SpriteAnimator brick = activeBricks.SingleOrDefault(scan.Matches);
                if (brick != null)
                {
                    brick.LoopCount = 0;
                    brick.Update2();
                    // Each handled path sets Visible. In this file, TryGetActorAt and UpdateActors
                    // pass over visible animators.
                    animator.Visible = true;
                    return;
                }
            }

            if (!session.QuirksMode && level.GetTileAt(scan.Cell.X, scan.Cell.Y) == TileTypes.Phaze && level.ContainsTile(TileFlag.Solid, scan.Cell.X, scan.Cell.Y))
            {
                RebuildTilesAround(scan.Cell);
                animator.Visible = true;
                return;
            }

            if (level.GetTileAt(scan.Cell.X, scan.Cell.Y) != TileTypes.Liquid)
            {
                animator.Visible = true;
                SpriteAnimator existing = null;
                // An invisible Pile already at the cell is replayed from index 6, so a second one
                // is not spawned.
                if (TryGetActorAt(scan.Cell.X, scan.Cell.Y, ref existing))
                {
                    existing.Reset();
                    existing.StartIndex = 6;
                    existing.Play(false);
                }
                else
                {
                    SpawnActor(scan.Cell.X, scan.Cell.Y, FillKind.Pile);
                }
                return;
            }
        }

        // Nothing happens while the animator is still over open cells, or while Liquid continues
        // below it.
        if (level.GetTileAt(scan.Cell.X, scan.Cell.Y) != TileTypes.Liquid || level.GetTileAt(scan.Cell.X, scan.Cell.Y + 1) == TileTypes.Liquid)
        {
            return;
        }

        actorsByCell.Remove(scan.Cell);
        level.PlaceTile(TileTypes.Blastable, scan.Cell.X, scan.Cell.Y);
        // This runs only while ExitOpened is false, and setting it stops later draws. It needs
        // Liquid above and a random draw of 0. The Solid flag is set either way.
        if (!ExitOpened && level.GetTileAt(scan.Cell.X, scan.Cell.Y - 1) == TileTypes.Liquid && NextRandomInRange(GridHelper.Rng, 0, CellPadding) == 0)
        {
            ExitOpened = true;
            level.SetTile(scan.Cell.X, scan.Cell.Y, TileTypes.Fossil);
        }
        level.FillTile(TileFlag.Solid, scan.Cell.X, scan.Cell.Y);
        level.ClearTile(TileFlag.Rubble, scan.Cell.X, scan.Cell.Y);
        Audio.StopSound(5121);
        // The sound played depends on whether the cell above is Liquid.
        Audio.PlaySound(level.GetTileAt(scan.Cell.X, scan.Cell.Y - 1) != TileTypes.Liquid ? 6505 : 6504);
        RebuildTilesAround(scan.Cell);
        animator.Visible = true;
    }

    private void ClearRubble(int x, int y)
    {
        RubbleArea area = new RubbleArea();
        area.X = x;
        area.Y = y;
        doorTiles.RemoveAll(area.Matches);
        level.ClearTile(TileFlag.Rubble, area.X, area.Y);
    }

    private bool HasActorAt(int x, int y)
    {
        SpriteAnimator found = null;
        return TryGetActorAt(x, y, ref found);
    }

    /// <summary>
    /// Returns the first doorTiles animator at this cell that is an invisible Pile. When none
    /// matches, found keeps the value passed in.
    /// </summary>
    private bool TryGetActorAt(int x, int y, ref SpriteAnimator found)
    {
        foreach (SpriteAnimator candidate in doorTiles)
        {
            if (GridHelper.VectorToCell(candidate.Position) != new Point(x, y) || candidate.Visible || (FillKind)candidate.Tag != FillKind.Pile)
            {
                continue;
            }
            found = candidate;
            return true;
        }
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExplodeAt(int x, int y)
    {
        ExplosionArea area = new ExplosionArea();
        area.X = x;
        area.Y = y;
        // The level stops drawing this cell while the brick animation stands in for it.
        level.FillTile(TileFlag.DontDraw, area.X, area.Y);
        // An exploding PhazeExit drops its enemyTiles entries and reverts to a plain Solid tile.
        if (level.GetTileAt(area.X, area.Y) == TileTypes.PhazeExit)
        {
            enemyTiles.RemoveAll(area.Matches);
            level.SetTile(area.X, area.Y, TileTypes.Solid);
        }
        SpriteAnimator brick = TileRegistry.GetRenderer(TileTypes.Blastable).CreateByName(Module.r<string>(1554330633));
        // The shader is bound to the Solid tile frame that ReadCountAt selects for this cell.
        brick.BindEffect(ShaderEffect, View.frameTexture, TileRegistry.GetRenderer(TileTypes.Solid).GetFrameBounds(level.ReadCountAt(area.X, area.Y), false));
        brick.Position = GridHelper.CellToPixel(area.X, area.Y);
        brick.StartIndex = 1;
        brick.Play(false);
        brick.Running = true;
        brickTiles.Add(brick);
        Audio.PlaySound(5117);
    }

    /// <summary>
    /// Steps every brick, walking backwards through brickTiles, and drives the regrow timeline from
    /// each one's UpdateCount.
    /// </summary>
    private void UpdateActors()
    {
        for (int index = brickTiles.Count - 1; index >= 0; index--)
        {
            SpriteAnimator brick = brickTiles[index];
            brick.Update2();
            if (brick.Visible)
            {
                continue;
            }
            Point cell = GridHelper.VectorToCell(brick.Position);
            int count = brick.UpdateCount;
            // Counts 0, 3, …, 18 each add one to StartIndex, seven steps in all. Count 19
            // refreshes the area, makes the cell Solid and resets the animator. Count 20 clears
            // Solid again.
            if (count % 3 == 0 && count <= 18)
            {
                brick.StartIndex += 1;
            }
            else if (count == 19)
            {
                level.RefreshTileArea(cell.X, cell.Y, false);
                level.FillTile(TileFlag.Solid, cell.X, cell.Y);
                brick.Reset();
            }
            else if (count == 20)
            {
                level.ClearTile(TileFlag.Solid, cell.X, cell.Y);
            }

            // Outside quirks mode, on a Goo cell, a runner there who is using the jackhammer is
            // teleported and the brick ends.
            if (session.QuirksMode || level.GetTileAt(cell.X, cell.Y) != TileTypes.Goo)
            {
                continue;
            }
            foreach (RunnerCharacter runner in guards.OfType<RunnerCharacter>())
            {
                if (runner.Location == cell && runner.State == Actor.ActorState.UseJackhammer)
                {
                    runner.ApplyTeleport(false);
                    brick.Visible = true;
                    level.ClearTile(TileFlag.DontDraw, cell.X, cell.Y);
                    // Returning ends the whole pass. Bricks at lower indices are not stepped this
                    // frame, and the RemoveAll below is skipped.
                    return;
                }
            }
        }
        if (brickTiles.Count > 0)
        {
            brickTiles.RemoveAll(PredicateCache.Instance.IsBrickDone);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddSnare(TileTypes type, int x, int y)
    {
        SpriteAnimator snare = TileRegistry.GetRenderer(TileTypes.Snare).CreateByName(Module.r<string>(1071552642));
        snare.Position = GridHelper.CellToPixel(x, y);
        snare.Tag = type;
        if (!activeTiles.Any((SpriteAnimator existing) => existing.Position == snare.Position && (TileTypes)existing.Tag == type))
        {
            activeTiles.Add(snare);
        }
    }
}
