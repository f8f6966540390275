/*
 * Runs the level's short-lived tile animations for snares, bombs and regenerating blocks.
 * PlaceSnare puts dig animations into activeSprites, and UpdateSprites advances them and covers
 * the hole once an entity can be moved onto the cell. SpawnTile and SpawnRegenerator put
 * animations into bricks. UpdateRegenSprites advances these, hands finished looping ones to an
 * ActorCommitter, and lets TryRegenerateTile restart a blocked regeneration using the count from
 * AdvanceRegenTimer. ResolveSpriteCollisions applies a blast to entities and cells and turns bombs
 * it reaches into new bomb or regenerator animations, sharing the level, soundPlayer and the
 * sprite lists with the other methods.
 */
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

internal partial class Level2 : DrawableGameComponent, IRenderable, IUpdatable, IResettable, ILevelHost
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaceSnare(TileTypes tileType, int x, int y)
    {
        // The animation is named "DigAni_Dig", which is the name UpdateSprites checks before
        // handling a finished sprite as a snare.
        SpriteAnimation animation = TileRules.GetRenderer(TileTypes.Snare).FindActor("DigAni_Dig");
        animation.Offset = GridHelpers.GridCellToPosition(x, y);
        // The tag keeps the tile type so that UpdateSprites can later look up the actor of that
        // type.
        animation.Tag = tileType;
        this.activeSprites.Add(animation);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSprites()
    {
        // The loop runs backwards, so a sprite appended during the pass is not visited in it.
        for (int num = this.activeSprites.Count - 1; num >= 0; num--)
        {
            SpriteAnimation sprite = this.activeSprites[num];
            sprite.Update2();
            if (sprite.IsEnabled)
            {
                continue;
            }
            Point point = GridHelpers.ToGridCell(sprite.Offset);
            // Only a disabled dig sprite is handled further; other finished sprites, such as the
            // cover animation, are left for the RemoveAll below.
            if (sprite.Name != "DigAni_Dig")
            {
                continue;
            }
            if ((TileTypes)sprite.Tag == TileTypes.None)
            {
                foreach (Actor actor in this.Entities)
                {
                    // The hole is covered once an actor on the cell is caught by the snare.
                    if (!actor.TryMoveTo(point.X, point.Y))
                    {
                        continue;
                    }
                    // Re-enabling the dig sprite keeps it alive alongside the cover animation
                    // started at the same offset.
                    sprite.IsEnabled = true;
                    SpriteAnimation cover = TileRules.GetRenderer(TileTypes.Snare).FindActor("Snare_CoverHole");
                    cover.Offset = sprite.Offset;
                    cover.Play(false);
                    this.activeSprites.Add(cover);
                    this.soundPlayer.PlaySound(5124);
                    // Returning here also skips the RemoveAll pass and any lower-indexed sprites
                    // until the next call.
                    return;
                }
                continue;
            }
            Vector2 vector = GridHelpers.GridCellToPosition(point);
            // The test rectangle is the cell's tile shifted down one pixel, so an actor standing
            // just above the cell still counts as touching it.
            Rectangle rectangle = new Rectangle((int)vector.X, (int)vector.Y + 1, GridHelpers.TileSize, GridHelpers.TileSize);
            Rectangle actorBounds = this.FindActorOfType((TileTypes)sprite.Tag).GetBounds();
            if (!actorBounds.Intersects(rectangle))
            {
                // Once the tagged actor no longer overlaps the cell, the tag becomes None, and a
                // later call then takes the snare branch above.
                sprite.Tag = TileTypes.None;
                return;
            }
        }
        if (this.activeSprites.Count > 0)
        {
            this.activeSprites.RemoveAll(PredicateCache.Instance.IsFinished);
        }
    }

    private void UpdateRegenSprites()
    {
        for (int num = this.bricks.Count - 1; num >= 0; num--)
        {
            // A fresh committer is made on each pass so that the End handler subscribed below
            // stays bound to this particular animation.
            ActorCommitter committer = new ActorCommitter();
            committer.Owner = this;
            committer.Actor = this.bricks[num];
            committer.Actor.Update2();
            if (committer.Actor.IsEnabled)
            {
                continue;
            }
            // A looping animation that has stopped after 9 cycles switches to a single non-looping
            // run from frame 0, and its End event then commits the change.
            if (committer.Actor.IsLooping && committer.Actor.CycleCount == 9)
            {
                committer.Actor.IsLooping = false;
                committer.Actor.StartFrame = 0;
                committer.Actor.Subscribe(SpriteAnimation.AnimationEvent.End, new Action(committer.CommitActorChange));
            }
            // The result is not used here; a restart inside TryRegenerateTile is what can keep a
            // blocked regeneration going.
            this.TryRegenerateTile(committer.Actor);
        }
        if (this.bricks.Count > 0)
        {
            this.bricks.RemoveAll(PredicateCache.Instance.IsDisabled);
        }
    }

    public void ChangeTile(int x, int y)
    {
        // The type is read before ClearTile so that the right regenerator can still be chosen
        // after the cell is emptied.
        TileTypes tileType = this.level.GetTileType(x, y);
        this.level.ClearTile(x, y);
        if (TileRules.IsSpecialBlock(tileType))
        {
            this.SpawnRegenerator(tileType, x, y);
        }
        this.soundPlayer.PlaySound(5100);
    }

    public void RefreshTile(TileTypes tileType, int count)
    {
        this.currentScene.SetTileCount(tileType, count);
    }

    public void SpawnTile(TileTypes tileType, int x, int y)
    {
        SpriteAnimation animation = TileRules.GetRenderer(tileType).GetActor(0);
        animation.Tag = tileType;
        animation.Offset = GridHelpers.GridCellToPosition(x, y);
        animation.IsLooping = true;
        // SpawnTile plays frames 1 to 4 in a loop, and UpdateRegenSprites ends that loop after its
        // ninth cycle.
        animation.SetRange(1, 4);
        animation.Play(false);
        this.bricks.Add(animation);
        this.soundPlayer.PlaySound(5103);
    }

    private void StartDigging(SpriteAnimation source)
    {
        var spreader = new BombDebrisSpreader();
        spreader.Owner = this;
        spreader.Source = source;
        // This stops sound 5103, the loop sound that SpawnTile starts.
        this.soundPlayer.StopSound(5103);
        spreader.Actor = TileRules.GetRenderer((TileTypes)spreader.Source.Tag).GetActor(1);
        spreader.Actor.Tag = spreader.Source.Tag;
        Vector2 offset = spreader.Source.Offset;
        // The source sprite is kept enabled while the debris animation (actor 1) takes over at its
        // offset.
        spreader.Source.IsEnabled = true;
        spreader.Actor.Offset = offset;
        // All handlers are attached before Play: frame 1 scatters debris, frame 5 discards, and
        // End deactivates.
        spreader.Actor.SubscribeFrame(5, new Action(spreader.Discard));
        spreader.Actor.Subscribe(SpriteAnimation.AnimationEvent.End, new Action(spreader.Deactivate));
        spreader.Actor.SubscribeFrame(1, new Action(spreader.ScatterBombDebris));
        spreader.Actor.Play(false);
        this.digSprites.Add(spreader.Actor);
    }

    private void SpawnRegenerator(TileTypes tileType, int x, int y)
    {
        var regen = new RegenContext();
        regen.TileType = tileType;
        regen.Owner = this;
        regen.TileX = x;
        regen.TileY = y;
        regen.Source = TileRules.GetRenderer(regen.TileType).GetActor(2);
        regen.Source.Subscribe(SpriteAnimation.AnimationEvent.End, new Action(regen.PlaceTileAndFinish));
        regen.Source.Tag = regen.TileType;
        regen.Source.Offset = GridHelpers.GridCellToPosition(regen.TileX, regen.TileY);
        // AdvanceRegenTimer reads Tag and Offset, so it has to run after both are set.
        this.AdvanceRegenTimer(regen.Source);
        regen.Source.Play(false);
        this.bricks.Add(regen.Source);
    }

    private bool TryRegenerateTile(SpriteAnimation animation)
    {
        // Prelit-regen tiles are never held back; they always report true.
        if ((TileTypes)animation.Tag != TileTypes.BombPreLitRegen)
        {
            // Only an animation whose Repeats count has come down to exactly 1 is checked for a
            // blocked cell.
            if (animation.Repeats != 1)
            {
                return true;
            }
            Point point = GridHelpers.ToGridCell(animation.Offset);
            bool flag = this.level.HasBorderAt(point.X, point.Y);
            // For bungler-range types, a runner that is about to enter the cell blocks it in the
            // same way a border does.
            if (TileRules.IsBunglerRange((TileTypes)animation.Tag) && !flag)
            {
                foreach (RunnerActor runner in this.Entities.OfType<RunnerActor>())
                {
                    if (runner.IsPendingPoint(point))
                    {
                        flag = true;
                        break;
                    }
                }
            }
            if (flag)
            {
                // When the cell is blocked, the timer is reset and the animation replays; false
                // tells the caller it was rescheduled.
                animation.Reset();
                this.AdvanceRegenTimer(animation);
                animation.Play(false);
                return false;
            }
        }
        return true;
    }

    private void AdvanceRegenTimer(SpriteAnimation animation)
    {
        Point point = GridHelpers.ToGridCell(animation.Offset);
        // num2 is the value at layer 7 of the level at this cell, and it scales the wait below.
        int num2 = this.level.GetTile(7, point.X, point.Y);
        int num = 96;
        if ((TileTypes)animation.Tag == TileTypes.BombPreLitRegen)
        {
            num = 62;
        }
        num -= animation.FrameTotal;
        // For example, with num2 = 2 and FrameTotal = 6 on a normal tile, Repeats = 2*32 + (96-6)
        // = 154.
        animation.Repeats = num2 * 32 + num;
        // The first regeneration on a cell sets the flag; every later one on that cell gets one
        // fewer repeat, so 154 becomes 153.
        if (this.level.ContainsCell(TileFlag.RegenUsedPreviously, point.X, point.Y))
        {
            animation.Repeats--;
        }
        else
        {
            this.level.SetCell(TileFlag.RegenUsedPreviously, point.X, point.Y);
        }
    }

    private void ResolveSpriteCollisions(SpriteAnimation animation)
    {
        Point point = GridHelpers.ToGridCell(animation.Offset);
        TileTypes sourceType = (TileTypes)animation.Tag;
        // The cells are taken from EnumerateMoves for the bomb's type and are walked once per
        // entity and once more in the cell loop.
        IEnumerable<Point> source = this.level.EnumerateMoves(point, sourceType);
        foreach (Actor actor in this.Entities)
        {
            if (source.Contains(actor.Position2))
            {
                actor.HitByBlast();
            }
        }
        foreach (Point current in source)
        {
            if (TileRules.IsBigBomb(sourceType))
            {
                // Big bombs clear the cells they reach, while other bombs only refresh them.
                this.ClearCell(current.X, current.Y);
            }
            else
            {
                this.RefreshCell(current.X, current.Y);
            }
            // The tile type is read after the clear or refresh, so it reflects what is left in the
            // cell.
            TileTypes tileType = this.level.GetTileType(current.X, current.Y);
            if (!TileRules.IsAnyBomb(tileType))
            {
                continue;
            }
            // In quirks mode, big-bomb variants other than BombBig are not set off by the blast.
            if (this.state.QuirksMode && tileType != TileTypes.BombBig && TileRules.IsBigBomb(tileType))
            {
                continue;
            }
            this.level.ClearTile(current.X, current.Y);
            // Plain bombs and prelit-regen bombs restart as looping bomb animations through
            // SpawnTile.
            if (!TileRules.IsSpecialBlock(tileType) || tileType == TileTypes.BombPreLitRegen)
            {
                this.SpawnTile(tileType, current.X, current.Y);
                continue;
            }
            this.SpawnRegenerator(tileType, current.X, current.Y);
            // A special block hit by a small bomb gets both a regenerator and a bomb animation,
            // but a big bomb creates only the regenerator.
            if (!TileRules.IsBigBomb(sourceType))
            {
                this.SpawnTile(tileType, current.X, current.Y);
            }
        }
        if (!this.state.QuirksMode)
        {
            return;
        }
        if (!TileRules.IsBigBomb(sourceType))
        {
            return;
        }
        // In quirks mode a big bomb also re-enables every active sprite whose cell lies within
        // range 3 of the bomb.
        List<Point> list = Level.EnumerateRange(point, 3).ToList<Point>();
        if (this.activeSprites.Count <= 0)
        {
            return;
        }
        foreach (SpriteAnimation sprite in this.activeSprites)
        {
            if (list.Contains(GridHelpers.ToGridCell(sprite.Offset)))
            {
                sprite.IsEnabled = true;
            }
        }
    }
}
