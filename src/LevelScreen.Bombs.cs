/*
 * Runs the timed tile animations of a level: bomb cells that go off, cells that count down before
 * they regrow, and tiles that react to guards. QueueTile and SpawnBombTile add animators to
 * hiddenTiles. ProcessPendingTiles advances them each update and turns a looping animation into a
 * single play-through after its ninth repeat. It also uses TryRemoveTile and StartRegenTimer to
 * re-arm a countdown while the cell is still blocked. ProcessActiveTiles advances activeTiles and
 * reacts to guards. UpdateTileInteractions applies one detonation to every matching cell and can
 * chain into more bomb tiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;

internal partial class LevelScreen : DrawableGameComponent, IUpdatable, IRestartable, ILevelListener, IPausable
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ProcessActiveTiles()
    {
        // The loop walks backwards so that pruning and appending happen only after it, and each
        // early return leaves the other entries for the next update.
        for (int i = this.activeTiles.Count - 1; i >= 0; i--)
        {
            SpriteAnimator spriteAnimator = this.activeTiles[i];
            spriteAnimator.Update2();
            // Visible entries are skipped, so setting Visible below takes an animator out of this
            // pass and every later pass.
            if (spriteAnimator.Visible)
            {
                continue;
            }
            Point point = GridHelper.VectorToCell(spriteAnimator.Position);
            if (this.AreEqual(spriteAnimator.Name, Module.p<string>(-819338962)))
            {
                if ((TileTypes)spriteAnimator.Tag != TileTypes.None)
                {
                    Vector2 pixel = GridHelper.PointToPixel(point);
                    // The test box starts one pixel lower than the cell's pixel origin and is 22
                    // by 22. The stored tile's collision box must still overlap it for the tag to
                    // stay set.
                    Rectangle rectangle = new Rectangle((int)pixel.X, (int)pixel.Y + 1, 22, 22);
                    Rectangle rectangle2 = this.FindCell((TileTypes)spriteAnimator.Tag).GetCollisionBox();
                    if (!rectangle2.Intersects(rectangle))
                    {
                        // Once the overlap ends, the tag is cleared. On a later update the
                        // animator falls into the guard branch instead.
                        spriteAnimator.Tag = TileTypes.None;
                        return;
                    }
                }
                else
                {
                    foreach (Actor actor in this.guards)
                    {
                        // The first guard for which TryStartAt succeeds consumes the tile. The
                        // tile gets a static trigger animation at the same position, with Tag None
                        // so it cannot start this branch again.
                        if (actor.TryStartAt(point.X, point.Y))
                        {
                            spriteAnimator.Visible = true;
                            SpriteAnimator trigger = TileRegistry.GetRenderer(TileTypes.Snare).CreateAnimation("SnareTriggerStatic");
                            trigger.Position = spriteAnimator.Position;
                            trigger.Tag = TileTypes.None;
                            trigger.Play(false);
                            this.activeTiles.Add(trigger);
                            this.Audio.PlaySound(5124);
                            return;
                        }
                    }
                }
            }
            if (this.AreEqual(spriteAnimator.Name, Module.t<string>(-2038048497)) && spriteAnimator.IsAtEnd())
            {
                // An animation of the second kind that has finished is only marked Visible while
                // no guard stands on its cell. Otherwise it is checked again on the next update.
                bool flag = true;
                foreach (Actor actor2 in this.guards)
                {
                    if (actor2.Location == point)
                    {
                        flag = false;
                        break;
                    }
                }
                if (flag)
                {
                    spriteAnimator.Visible = true;
                }
            }
        }
        if (this.activeTiles.Count > 0)
        {
            this.activeTiles.RemoveAll(LevelScreen.PredicateCache.ActiveTileFilter ?? (LevelScreen.PredicateCache.ActiveTileFilter = new Predicate<SpriteAnimator>(LevelScreen.PredicateCache.Instance.IsActiveTileDone)));
        }
    }

    private void ProcessPendingTiles()
    {
        for (int i = this.hiddenTiles.Count - 1; i >= 0; i--)
        {
            // Each entry gets its own context object, so the End callback subscribed below keeps
            // the right owner and animator.
            LevelScreen.TileUpdateContext context = new LevelScreen.TileUpdateContext();
            context.Owner = this;
            context.Animator = this.hiddenTiles[i];
            context.Animator.Update2();
            if (context.Animator.Visible)
            {
                continue;
            }
            // QueueTile starts animators looping over frames 1 to 4. After the ninth repeat,
            // looping stops and playback restarts from frame 0, and context.OnEnded runs when that
            // play-through ends.
            if (context.Animator.Looping && context.Animator.RepeatCount == 9)
            {
                context.Animator.Looping = false;
                context.Animator.StartIndex = 0;
                context.Animator.Subscribe(SpriteAnimator.AnimationEvent.End, new Action(context.OnEnded));
            }
            // Every non-visible entry, looping or not, goes through TryRemoveTile on each update.
            this.TryRemoveTile(context.Animator);
        }
        if (this.hiddenTiles.Count > 0)
        {
            this.hiddenTiles.RemoveAll(LevelScreen.PredicateCache.HiddenTileFilter ?? (LevelScreen.PredicateCache.HiddenTileFilter = new Predicate<SpriteAnimator>(LevelScreen.PredicateCache.Instance.IsHiddenTileDone)));
        }
    }

    public void ApplyTileAt(int x, int y)
    {
        TileTypes tileTypes = this.level.ReadTileType(x, y);
        this.level.UpdateTileBorders(x, y);
        // Only special-block types get a bomb animation. The cell borders are refreshed and the
        // sound is played for every type.
        if (TileRegistry.IsSpecialBlock(tileTypes))
        {
            this.SpawnBombTile(tileTypes, x, y);
        }
        this.Audio.PlaySound(5100);
    }

    public void SpawnTile(TileTypes tileType, int amount)
    {
        this.activeScreen.Damage(tileType, amount);
    }

    public void QueueTile(TileTypes tileType, int x, int y)
    {
        // The animator uses animation 0 of the tile's renderer, carries its tile type in Tag and
        // loops over frames 1 to 4 until ProcessPendingTiles breaks the loop.
        SpriteAnimator spriteAnimator = TileRegistry.GetRenderer(tileType).CreateAnimation(0);
        spriteAnimator.Tag = tileType;
        spriteAnimator.Position = GridHelper.CellToPixel(x, y);
        spriteAnimator.Looping = true;
        spriteAnimator.SetRange(1, 4);
        spriteAnimator.Play(false);
        this.Audio.PlaySound(5103);
        this.hiddenTiles.Add(spriteAnimator);
    }

    private void AddEffectTiles(SpriteAnimator source)
    {
        LevelScreen.EffectContext context = new LevelScreen.EffectContext();
        context.Owner = this;
        context.Source = source;
        // Stops the sound started by QueueTile.
        this.Audio.StopSound(5103);
        context.Effect = TileRegistry.GetRenderer((TileTypes)context.Source.Tag).CreateAnimation(1);
        context.Effect.Tag = context.Source.Tag;
        Vector2 position = context.Source.Position;
        // Marking the source Visible makes ProcessPendingTiles skip it while the effect plays.
        context.Source.Visible = true;
        // The effect triggers callbacks on frame 1, on frame 5 and at its end. The animator lives
        // in dyingBricks, not in hiddenTiles.
        context.Effect.Subscribe(SpriteAnimator.AnimationEvent.End, new Action(context.OnEffectEnded));
        context.Effect.OnFrame(1, new Action(context.OnEffectStarted));
        context.Effect.OnFrame(5, new Action(context.OnEffectFrame));
        context.Effect.Position = position;
        context.Effect.Play(false);
        this.dyingBricks.Add(context.Effect);
    }

    private void SpawnBombTile(TileTypes tileType, int x, int y)
    {
        LevelScreen.BombContext context = new LevelScreen.BombContext();
        context.TileType = tileType;
        context.Owner = this;
        context.X = x;
        context.Y = y;
        context.Animator = TileRegistry.GetRenderer(context.TileType).CreateAnimation(2);
        context.Animator.Subscribe(SpriteAnimator.AnimationEvent.End, new Action(context.OnEnded));
        context.Animator.Position = GridHelper.CellToPixel(context.X, context.Y);
        context.Animator.Tag = context.TileType;
        // The countdown is set before Play. It depends on FrameCount and on whether the cell has
        // regrown before.
        this.StartRegenTimer(context.Animator);
        context.Animator.Play(false);
        this.hiddenTiles.Add(context.Animator);
    }

    private bool TryRemoveTile(SpriteAnimator animator)
    {
        // BombPreLitRegen animators are left untouched here. Other types act only when LoopCount
        // equals 1.
        if ((TileTypes)animator.Tag != TileTypes.BombPreLitRegen)
        {
            if (animator.LoopCount != 1)
            {
                return true;
            }
            Point point = GridHelper.VectorToCell(animator.Position);
            // The cell counts as blocked if the level has base code there. For bungler-range tiles
            // it also counts as blocked if any RunnerCharacter guard reports a bomb at that cell.
            bool flag = this.level.HasBaseCodeAt(point.X, point.Y);
            if (!flag && TileRegistry.IsBunglerRange((TileTypes)animator.Tag))
            {
                foreach (RunnerCharacter runner in this.guards.OfType<RunnerCharacter>())
                {
                    if (runner.IsBombAt(point))
                    {
                        flag = true;
                        break;
                    }
                }
            }
            if (flag)
            {
                // A blocked cell gets a new countdown and its animation replays instead of
                // finishing.
                this.StartRegenTimer(animator);
                animator.Play(false);
            }
        }
        return true;
    }

    private void StartRegenTimer(SpriteAnimator animator)
    {
        Point point = GridHelper.VectorToCell(animator.Position);
        // The per-cell value read with index 7 is multiplied by 32. For example, a value of 2 with
        // 10 frames gives 2*32 + 96 - 10 = 150 for most types, or 2*32 + 62 - 10 = 116 for
        // BombPreLitRegen.
        int regenTime = this.level.TileAt(7, point.X, point.Y);
        int offset = 96;
        if ((TileTypes)animator.Tag == TileTypes.BombPreLitRegen)
        {
            offset = 62;
        }
        offset -= animator.FrameCount;
        animator.LoopCount = regenTime * 32 + offset;
        // The first countdown on a cell sets RegenUsedPreviously. Each later countdown on a
        // flagged cell is one shorter, so 150 becomes 149.
        if (!this.level.ContainsTile(TileFlag.RegenUsedPreviously, point.X, point.Y))
        {
            this.level.FillTile(TileFlag.RegenUsedPreviously, point.X, point.Y);
        }
        else
        {
            animator.LoopCount -= 1;
        }
    }

    private void UpdateTileInteractions(SpriteAnimator animator)
    {
        TileTypes tileTypes = (TileTypes)animator.Tag;
        Point point = GridHelper.VectorToCell(animator.Position);
        // Every point matching the source cell and type is updated. Big bombs use UpdateCell and
        // other bombs use UpdateSingleCell.
        IEnumerable<Point> enumerable = this.level.EnumerateMatchingPoints(point, tileTypes);
        foreach (Point point2 in enumerable)
        {
            if (TileRegistry.IsBigBomb(tileTypes))
            {
                this.UpdateCell(point2.X, point2.Y);
            }
            else
            {
                this.UpdateSingleCell(point2.X, point2.Y);
            }
            // The type is read again after the update, so only cells that still hold a bomb of
            // some kind chain further.
            TileTypes tileTypes2 = this.level.ReadTileType(point2.X, point2.Y);
            if (!TileRegistry.IsAnyBomb(tileTypes2))
            {
                continue;
            }
            // In quirks mode, big-bomb variants other than BombBig do not chain.
            if (this.session.QuirksMode && tileTypes2 != TileTypes.BombBig && TileRegistry.IsBigBomb(tileTypes2))
            {
                continue;
            }
            this.level.UpdateTileBorders(point2.X, point2.Y);
            // Plain bombs and BombPreLitRegen are only queued. Other special blocks get a bomb
            // animation and, unless the source is a big bomb, are also queued.
            if (!TileRegistry.IsSpecialBlock(tileTypes2) || tileTypes2 == TileTypes.BombPreLitRegen)
            {
                this.QueueTile(tileTypes2, point2.X, point2.Y);
            }
            else
            {
                this.SpawnBombTile(tileTypes2, point2.X, point2.Y);
                if (!TileRegistry.IsBigBomb(tileTypes))
                {
                    this.QueueTile(tileTypes2, point2.X, point2.Y);
                }
            }
        }
        foreach (Actor actor in this.guards)
        {
            // Contains walks the matching sequence once more for each guard. Guards standing on
            // any affected cell finish their burial.
            if (enumerable.Contains(actor.Location))
            {
                actor.FinishBurial();
            }
        }
        if (!this.session.QuirksMode)
        {
            return;
        }
        if (!TileRegistry.IsBigBomb(tileTypes))
        {
            return;
        }
        // In quirks mode, a big bomb also marks Visible every active tile whose cell lies on the
        // line that EnumerateLine returns for the source cell and 3.
        List<Point> list = TileMap.EnumerateLine(point, 3).ToList<Point>();
        if (this.activeTiles.Count <= 0)
        {
            return;
        }
        foreach (SpriteAnimator spriteAnimator in this.activeTiles)
        {
            if (list.Contains(GridHelper.VectorToCell(spriteAnimator.Position)))
            {
                spriteAnimator.Visible = true;
            }
        }
    }
}
