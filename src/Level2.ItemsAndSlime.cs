/*
 * Keeps a list of tile entries (pendingTiles) that move between a spot on the level grid and a
 * held state marked by PendingType, scores gold pickups, and spawns falling-slime and effect
 * sprites. QueueTile, ReplaceTile and ReleaseTile move entries on and off the board, while
 * CollectGold either clears the whole level when given (0,0) or scores one cell. StartFall builds
 * a FallActor whose animation callbacks drive the later steps of the fall. These sprites go into
 * enemies, which UpdateFallingSprites advances and prunes. CollectGold and SetTile both lower the
 * shared activeCount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using LodeRunner.Tiles;

internal partial class Level2 : Microsoft.Xna.Framework.DrawableGameComponent, IRenderable, IUpdatable, IResettable, ILevelHost
{
    /// <summary>
    /// Places the entry found for this type at (x,y) and clears its PendingType so it no longer
    /// counts as held; the found entry is used whether or not the lookup reported success.
    /// </summary>
    public void QueueTile(TileTypes type, int x, int y)
    {
        soundPlayer.PlaySound(5101);
        CacheEntry entry;
        TryFindEntryByType(type, out entry);
        entry.Position = new Point(x, y);
        entry.PendingType = TileTypes.None;
        level.PlaceTile(entry.TileType, x, y);
    }

    /// <summary>
    /// Only drops the entry from pendingTiles and leaves the board cell as it is; an unknown type
    /// does nothing.
    /// </summary>
    public void RemoveTile(TileTypes type)
    {
        CacheEntry entry;
        if (TryFindEntryByType(type, out entry)) {
            pendingTiles.Remove(entry);
        }
    }

    /// <summary>
    /// Swaps tiles at (x,y): the cell is cleared, its current entry is found, and the first held
    /// entry whose PendingType matches takes the cell. The former occupant is then parked at
    /// Point.Zero as held under this type.
    /// </summary>
    public void ReplaceTile(TileTypes type, int x, int y)
    {
        level.ClearTile(x, y);
        CacheEntry target;
        TryFindEntry(x, y, out target);
        using (List<CacheEntry>.Enumerator enumerator = pendingTiles.GetEnumerator()) {
            while (enumerator.MoveNext()) {
                CacheEntry held = enumerator.Current;
                if (held.PendingType == type) {
                    held.Position = new Point(x, y);
                    held.PendingType = TileTypes.None;
                    level.PlaceTile(held.TileType, x, y);
                    // Stops at the first match, so only one held entry is placed even if several
                    // share the type.
                    break;
                }
            }
        }
        target.Position = Point.Zero;
        target.PendingType = type;
        soundPlayer.PlaySound(5100);
    }

    /// <summary>
    /// Puts a held entry back on the board at its Origin, or at another free origin if its own one
    /// is bordered; an unknown type returns at once.
    /// </summary>
    private void ReleaseTile(TileTypes type)
    {
        CacheEntry entry;
        if (!TryFindEntryByType(type, out entry)) {
            return;
        }
        entry.PendingType = TileTypes.None;
        entry.Position = entry.Origin;
        // If the origin is bordered, the first pending entry whose Origin has no border lends its
        // spot. For example, if the own origin is bordered and entries with origins (3,4) bordered
        // and (6,2) free come next, the tile goes to (6,2). If every origin is bordered, the tile
        // stays at its own Origin.
        if (level.HasBorderAt(entry.Origin.X, entry.Origin.Y)) {
            using (List<CacheEntry>.Enumerator enumerator = pendingTiles.GetEnumerator()) {
                while (enumerator.MoveNext()) {
                    CacheEntry current = enumerator.Current;
                    if (!level.HasBorderAt(current.Origin.X, current.Origin.Y)) {
                        entry.Position = current.Origin;
                        break;
                    }
                }
            }
        }
        level.PlaceTile(entry.TileType, entry.Position.X, entry.Position.Y);
    }

    /// <summary>
    /// The cell (0,0) works as a reset: entries matching the cached predicate are dropped, every
    /// cell is erased, each bungler gives back its tile, and activeCount goes to 0.
    /// </summary>
    public void CollectGold(TileTypes player, int x, int y)
    {
        if (x == 0 && y == 0) {
            // The predicate delegate is made once and stored in a static field, so later resets
            // reuse it.
            pendingTiles.RemoveAll(PredicateCache.ExpiredEventFilter ?? (PredicateCache.ExpiredEventFilter = new Predicate<CacheEntry>(PredicateCache.Instance.IsEventActive)));
            level.ForEachCell(new Action<Point>(EraseTileAt));
            foreach (BunglerController bungler in Entities.OfType<BunglerController>()) {
                bungler.ReleaseTile();
            }
            activeCount = 0;
            return;
        }

        TileTypes tile = level.GetTileType(x, y);
        // Scoring happens only for solid basic player tiles; in every other case the cell is still
        // cleared and its entry removed below.
        if (TileRules.IsSolidBasicTile(player)) {
            TileEntry cell = state.GetCellByType(player);
            // Coins add 1, ore 2, skulls 3 and ingots 4, across all five variants of each. For
            // example, Count 5 with Collected 2 plus an ore gives Collected 4, and AddTiles
            // receives 9; other tiles add nothing but still play the sound and lower activeCount.
            switch (tile) {
                case TileTypes.GoldCoin:
                case TileTypes.GoldCoinJake:
                case TileTypes.GoldCoinWes:
                case TileTypes.GoldCoinJane:
                case TileTypes.GoldCoinDigmo:
                    cell.Collected += 1;
                    break;
                case TileTypes.GoldOre:
                case TileTypes.GoldOreJake:
                case TileTypes.GoldOreWes:
                case TileTypes.GoldOreJane:
                case TileTypes.GoldOreDigmo:
                    cell.Collected += 2;
                    break;
                case TileTypes.GoldSkull:
                case TileTypes.GoldSkullJake:
                case TileTypes.GoldSkullWes:
                case TileTypes.GoldSkullJane:
                case TileTypes.GoldSkullDigmo:
                    cell.Collected += 3;
                    break;
                case TileTypes.GoldIgnot:
                case TileTypes.GoldIgnotJake:
                case TileTypes.GoldIgnotWes:
                case TileTypes.GoldIgnotJane:
                case TileTypes.GoldIgnotDigmo:
                    cell.Collected += 4;
                    break;
            }
            currentScene.AddTiles(player, cell.Count + cell.Collected);
            soundPlayer.PlaySound(5005);
            activeCount--;
        }
        level.ClearTile(x, y);
        RemoveEntry(x, y);
    }

    /// <summary>
    /// With skip set, only activeCount is lowered; otherwise the tile is placed and tracked as a
    /// new entry.
    /// </summary>
    public void SetTile(TileTypes type, int x, int y, bool skip)
    {
        if (!skip) {
            soundPlayer.PlaySound(5015);
            level.PlaceTile(type, x, y);
            pendingTiles.Add(new CacheEntry(type, x, y));
        }
        activeCount--;
    }

    /// <summary>
    /// Checks the neighbouring column on the same row, using (x,y) as origin so a same-row
    /// blastable or phaze cell may pass, and picks the motion from the cell below it; the fall
    /// starts at depth 1.
    /// </summary>
    public void TriggerNeighborFalls(int x, int y, Point direction)
    {
        if (CanFallInto(x + direction.X, y, new Point(x, y))) {
            StartFall(x + direction.X, y, GetFallMotion(x + direction.X, y + 1), direction.X == -1, 1);
        }
    }

    private void StartFall(int x, int y, FallState motion, bool movingRight, int depth = 0)
    {
        FallActor fall = new FallActor();
        fall.Owner = this;
        fall.TileX = x;
        fall.MovingRight = movingRight;
        fall.TileY = y;
        fall.Depth = depth;
        // Falls at depth 0 skip this check. For depth above 0 the origin equals the cell itself,
        // so a blastable or phaze cell passes whatever its flags.
        if (fall.Depth > 0 && !CanFallInto(fall.TileX, fall.TileY, new Point(fall.TileX, fall.TileY))) {
            return;
        }
        // The frames come from the SlimeBucket renderer, indexed by the motion's numeric value.
        fall.Actor = TileRules.GetRenderer(TileTypes.SlimeBucket).GetActor((int)motion);
        if (fall.MovingRight) {
            fall.Actor.Effects = SpriteEffects.FlipHorizontally;
        }
        fall.Actor.Offset = GridHelpers.GridCellToPosition(fall.TileX, fall.TileY);
        fall.Actor.Tag = motion;
        // Each motion wires its own follow-up. Falling starts one row lower, loops, and calls
        // DropOneRow at the end and LandOrFall on frame 3. Splat calls ReturnToPool at the end,
        // and Splash calls MarkStopped.
        switch (motion) {
            case FallState.Falling:
                soundPlayer.PlaySound(5116);
                fall.Actor.Offset = GridHelpers.GridCellToPosition(fall.TileX, fall.TileY + 1);
                fall.Actor.IsLooping = true;
                fall.Actor.Subscribe(SpriteAnimation.AnimationEvent.End, new Action(fall.DropOneRow));
                fall.Actor.SubscribeFrame(3, new Action(fall.LandOrFall));
                break;
            case FallState.Splat:
                soundPlayer.PlaySound(5116);
                fall.Actor.Subscribe(SpriteAnimation.AnimationEvent.End, new Action(fall.ReturnToPool));
                break;
            case FallState.Splash:
                soundPlayer.PlaySound(6500);
                fall.Actor.Subscribe(SpriteAnimation.AnimationEvent.End, new Action(fall.MarkStopped));
                break;
        }
        // Only depths 1 and 2 get the frame-2 WalkAcrossHole callback.
        if (fall.Depth > 0 && fall.Depth < 3) {
            fall.Actor.SubscribeFrame(2, new Action(fall.WalkAcrossHole));
        }
        enemies.Add(fall.Actor);
        fall.Actor.Play(false);
    }

    /// <summary>
    /// Tests the cell under the sprite's bottom-left corner. The sprite is enabled before any
    /// check, so it stays enabled even when the method returns early.
    /// </summary>
    private void ProcessPhazeSprite(SpriteAnimation sprite)
    {
        Rectangle bounds = sprite.GetBounds();
        Point cell = GridHelpers.ToGridCell(bounds.X, bounds.Bottom);
        sprite.IsEnabled = true;
        Rectangle board = GridHelpers.BoardBounds;
        if (!board.Contains(bounds)) {
            return;
        }
        TileTypes tile = level.GetTileTypeAt(cell.X, cell.Y);
        if (!TileRules.IsBlocking(tile)) {
            return;
        }
        // A phaze cell that is blasted, fading in or fading out lets the slime fall through it;
        // any other blocking cell turns to Goo.
        if ((tile == TileTypes.Phaze || tile == TileTypes.PhazeExit) && level.ContainsAnyCell(new TileFlag[]
        {
            TileFlag.BlastedOrPhazed,
            TileFlag.FadeIn,
            TileFlag.FadeOut
        }, cell.X, cell.Y)) {
            StartFall(cell.X, cell.Y, GetFallMotion(cell.X, cell.Y), false, 0);
        } else {
            level.SetTile(cell.X, cell.Y, TileTypes.Goo);
        }
    }

    /// <summary>
    /// A blocking cell gives Splat, except a Phaze cell with a transient flag, which falls on. A
    /// ladder or row 17 gives Splat, Liquid gives Splash, and every other cell gives Falling.
    /// </summary>
    private FallState GetFallMotion(int x, int y)
    {
        FallState result = FallState.Falling;
        TileTypes tile = level.GetTileTypeAt(x, y);
        if (TileRules.IsBlocking(tile)) {
            result = FallState.Splat;
            if (tile == TileTypes.Phaze && level.ContainsAnyCell(new TileFlag[]
            {
                TileFlag.BlastedOrPhazed,
                TileFlag.FadeIn,
                TileFlag.FadeOut
            }, x, y)) {
                result = FallState.Falling;
            }
        } else if (tile == TileTypes.Ladder || tile == TileTypes.LadderBuried || y == 17) {
            result = FallState.Splat;
        } else if (tile == TileTypes.Liquid) {
            result = FallState.Splash;
        }
        return result;
    }

    private bool CanFallInto(int x, int y, Point origin)
    {
        // Columns 1 through GridHelpers.Columns inclusive are in range.
        if (x < 1) {
            return false;
        }
        if (x > GridHelpers.Columns) {
            return false;
        }
        if (level.ContainsCell(TileFlag.Solid, x, y)) {
            return false;
        }
        TileTypes tile = level.GetTileTypeAt(x, y);
        // An open cell can be entered unless it is Liquid.
        if (!TileRules.IsBlocking(tile)) {
            return tile != TileTypes.Liquid;
        }
        if (tile != TileTypes.Blastable && tile != TileTypes.Phaze && tile != TileTypes.PhazeExit) {
            return false;
        }
        // Blastable and phaze cells can be entered from the same row, or from another row when no
        // blasted or fade flag is set.
        return origin.Y == y || !level.ContainsAnyCell(new TileFlag[]
        {
            TileFlag.BlastedOrPhazed,
            TileFlag.FadeIn,
            TileFlag.FadeOut
        }, x, y);
    }

    private void UpdateFallingSprites()
    {
        // Every sprite is advanced before removed ones are filtered out in a separate pass.
        for (int i = enemies.Count - 1; i >= 0; i--) {
            enemies[i].Update2();
        }
        if (enemies.Count > 0) {
            enemies.RemoveAll(PredicateCache.IsGoldFilter ?? (PredicateCache.IsGoldFilter = new Predicate<SpriteAnimation>(PredicateCache.Instance.IsRemoved)));
        }
    }

    /// <summary>
    /// Each call clones the loaded animation, so every spawned effect has its own frame state. It
    /// sits one row above (x,y), shifted one column in the direction given, and loops frames 11–15.
    /// Frame 11 calls ResetPendingState and the end of each loop calls MarkIfNotPending.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnEffectSprite(TileTypes type, int x, int y, Point direction)
    {
        EffectSpawner spawner = new EffectSpawner();
        spawner.Actor = contentLoader.Load<SpriteAnimation>(Module.p<string>(389876455)).Clone();
        spawner.Actor.Offset = GridHelpers.GridCellToPosition(x + direction.X, y - 1);
        spawner.Actor.Effects = GridHelpers.DirectionToEffects(direction);
        spawner.Actor.Tag = type;
        spawner.Actor.IsLooping = true;
        spawner.Actor.SetRange(11, 15);
        spawner.Actor.Play(false);
        spawner.Actor.SubscribeFrame(11, new Action(spawner.ResetPendingState));
        spawner.Actor.Subscribe(SpriteAnimation.AnimationEvent.End, new Action(spawner.MarkIfNotPending));
        soundPlayer.PlaySound(5118);
        actors2.Add(spawner.Actor);
        spawner.Actor.Play(false);
    }
}
