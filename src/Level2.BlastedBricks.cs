/*
 * Handles blastable brick cells in the level grid through tile flags and sprite animations kept in
 * the actors list. Blasting a cell clears its Solid and fade flags, marks it BlastedOrPhazed and
 * adds a blast animation. Clearing a cell resets its tile slot but puts back the hidden, solid and
 * exit-portal flags it had before. Each tick, UpdateWalkers holds blast animations while a busy
 * walker is on or above their cell, and turns FadeOut and FadeIn frames into Solid and Squish
 * flags. ReleaseTrappedWalkers can refill a fading cell. The level flags, the actors list and
 * Entities are the state shared by all of these.
 */
using System.Collections.Generic;
using System.Linq;
using LodeRunner;
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;


internal partial class Level2
{
    /// <summary>
    /// Only a Blastable tile is blasted; any other tile type returns with nothing changed. Entries
    /// of actors at the tile are killed before the flags change, and a new blast animation is added
    /// only if no entry is still at that tile afterwards.
    /// </summary>
    private void RefreshCell(int x, int y)
    {
        ActorKiller killer = new ActorKiller();
        killer.TileX = x;
        killer.TileY = y;
        if (level.GetTileTypeAt(killer.TileX, killer.TileY) != TileTypes.Blastable)
        {
            return;
        }
        actors.ForEach(killer.KillActorAtTile);
        // Solid, both fade flags and Squish are cleared together, so the cell becomes passable at
        // once. DontDraw hides the tile art while the animation plays, and BlastedOrPhazed is the
        // flag UpdateWalkers looks for.
        level.ClearCells(new TileFlag[] { TileFlag.Solid, TileFlag.FadeIn, TileFlag.FadeOut, TileFlag.Squish }, killer.TileX, killer.TileY);
        level.SetCell(TileFlag.DontDraw, killer.TileX, killer.TileY);
        level.SetCell(TileFlag.BlastedOrPhazed, killer.TileX, killer.TileY);
        // With UseTlrBlasting on, no tile action is queued for this cell; BlastCell follows the
        // same rule.
        if (!SettingsStore.CurrentSettings.UseTlrBlasting)
        {
            ScheduleTileAction(killer.TileX, killer.TileY);
        }
        if (actors.Any(killer.HasActorAtTile))
        {
            return;
        }
        SpriteAnimation blast = CreateBlastActor(killer.TileX, killer.TileY);
        blast.Play(false);
        actors.Add(blast);
    }

    private void ClearCell(int x, int y)
    {
        CellContext context = new CellContext();
        context.Target = new Point(x, y);
        TileTypes tileType;
        if (level.TryGetTileType(x, y, out tileType))
        {
            // Removing a gold tile lowers activeCount by one.
            if (TileRules.IsGold(tileType))
            {
                activeCount--;
            }
            if (!TileRules.IsTraversable(tileType))
            {
                level.ClearTile(x, y);
            }
        }
        // wasSolid is read before ResetCell and ResetSlot, which may drop flags.
        bool wasSolid = level.ContainsCell(TileFlag.Solid, x, y);
        if (level.TryGetTileTypeAt(x, y, out tileType) && !TileRules.IsTraversable(tileType))
        {
            level.ResetCell(x, y, false);
            ScheduleTileAction(x, y);
        }
        // DontDraw and ExitPortal are captured before ResetSlot so they can be set again after it.
        bool hidden = level.ContainsCell(TileFlag.DontDraw, x, y);
        bool exitPortal = level.ContainsCell(TileFlag.ExitPortal, x, y);
        level.ResetSlot(x, y);
        if (hidden)
        {
            level.SetCell(TileFlag.DontDraw, x, y);
        }
        // Solid is restored only when the tileType from the last lookup is not blocking.
        if (wasSolid && !TileRules.IsBlocking(tileType))
        {
            level.SetCell(TileFlag.Solid, x, y);
        }
        if (exitPortal)
        {
            level.SetCell(TileFlag.ExitPortal, x, y);
        }
        // Entries at this cell are removed from actors, ladders, activeEffects and pendingTiles. A
        // cached cell entry is removed and CacheTilesAround then refreshes the cache around it.
        context.Position = GridHelpers.GridCellToPosition(x, y);
        actors.RemoveAll(context.IsAtPosition);
        ladders.RemoveAll(context.IsAtSamePosition);
        activeEffects.RemoveAll(context.IsAtExactPosition);
        pendingTiles.RemoveAll(context.MatchesPendingTarget);
        if (cells.ContainsKey(context.Target))
        {
            cells.Remove(context.Target);
            CacheTilesAround(context.Target);
        }
        // When an actor is on the cell, its hole is cleared and Solid is dropped; QuirksMode sets
        // Solid again.
        if (!IsActorAt(x, y))
        {
            return;
        }
        ClearHole(x, y);
        level.ClearCell(TileFlag.Solid, x, y);
        if (state.QuirksMode)
        {
            level.SetCell(TileFlag.Solid, x, y);
        }
    }

    /// <summary>
    /// Steps every dig sprite once, then drops those that IsInactive matches. The Count check skips
    /// RemoveAll when the list is empty.
    /// </summary>
    private void UpdateActors2()
    {
        foreach (SpriteAnimation sprite in digSprites)
        {
            sprite.Update2();
        }
        if (digSprites.Count > 0)
        {
            digSprites.RemoveAll(PredicateCache.Instance.IsInactive);
        }
    }

    private void UpdateWalkers()
    {
        // The index starts at the count taken before the loop, so animations added during this
        // pass, such as by ReleaseTrappedWalkers, are first updated next tick.
        for (int index = actors.Count - 1; index >= 0; index--)
        {
            SpriteAnimation element = actors[index];
            Point position = GridHelpers.ToGridCell(element.Offset);
            // Only single-repeat animations on a BlastedOrPhazed cell can be held by a walker.
            if (element.Repeats == 1 && level.ContainsCell(TileFlag.BlastedOrPhazed, position.X, position.Y))
            {
                bool found = false;
                foreach (Actor walker in Entities)
                {
                    if (!walker.IsBusy)
                    {
                        continue;
                    }
                    // A walker falling into a hole or crossing ladders matches when Position2 plus
                    // Origin3 equals the cell.
                    if (walker.State == Actor.ActorState.FallInHole || walker.State == Actor.ActorState.CrossLadders)
                    {
                        if (walker.Position2 + walker.Origin3 == position)
                        {
                            found = true;
                            break;
                        }
                        continue;
                    }
                    // Any other busy walker matches only if Position2.X plus Origin3.X reaches the
                    // cell's column while Position2.X is a different column, its Anchor.X is that
                    // column, and its row is one less than the cell's row.
                    if (walker.Position2.X + walker.Origin3.X != position.X || walker.Position2.X == position.X)
                    {
                        continue;
                    }
                    if (walker.Anchor.X == position.X && walker.Position2.Y + 1 == position.Y)
                    {
                        found = true;
                        break;
                    }
                }
                // A held animation skips Update2. On the first tick the hold ends, ApplyBlast runs
                // on it.
                bool wasAdvancing = element.IsAdvancing;
                element.IsAdvancing = found;
                if (element.IsAdvancing)
                {
                    continue;
                }
                if (wasAdvancing)
                {
                    ApplyBlast(element);
                }
            }
            element.Update2();
            if (element.IsEnabled)
            {
                continue;
            }
            // For FadeOut, Solid is cleared once the frame index equals FrameTotal.
            // ReleaseTrappedWalkers may also restart the cell as a refill.
            if (level.ContainsCell(TileFlag.FadeOut, position.X, position.Y))
            {
                if (element.CurrentFrameIndex == element.FrameTotal)
                {
                    level.ClearCell(TileFlag.Solid, position.X, position.Y);
                }
                ReleaseTrappedWalkers(element);
            }
            if (!level.ContainsCell(TileFlag.FadeIn, position.X, position.Y))
            {
                continue;
            }
            // For FadeIn, the cell turns Solid at frame 3. Before frame 3 it turns Solid early
            // only for a falling walker in the row above, when that walker's sprite is at tick 0
            // of its frame or its Anchor.Y is that row.
            if (element.CurrentFrameIndex == 3)
            {
                level.SetCell(TileFlag.Solid, position.X, position.Y);
            }
            else if (element.CurrentFrameIndex < 3)
            {
                foreach (Actor faller in Entities)
                {
                    if (faller.State != Actor.ActorState.Fall || faller.Position2.X != position.X || faller.Position2.Y != position.Y - 1)
                    {
                        continue;
                    }
                    if (faller.Sprite.TicksInFrame == 0 || faller.Anchor.Y == position.Y - 1)
                    {
                        level.SetCell(TileFlag.Solid, position.X, position.Y);
                    }
                }
            }
            // A finished zero-repeat refill marks the cell Squish.
            if (element.Repeats == 0)
            {
                level.SetCell(TileFlag.Squish, position.X, position.Y);
            }
        }
        if (actors.Count > 0)
        {
            actors.RemoveAll(PredicateCache.Instance.IsDeactivated);
        }
    }

    /// <summary>
    /// Does nothing if an entry of actors is already at the target. Otherwise it sets DontDraw,
    /// Solid and FadeOut on the cell and plays a fade animation. When that animation ends, its End
    /// event calls NotifyOwner. The shader bounds come from the cell's tile value.
    /// </summary>
    public void DrawBlastEffect(int x, int y, SpriteEffects effects)
    {
        ActorSpawner spawner = new ActorSpawner();
        spawner.Owner = this;
        spawner.Target = new Point(x, y);
        if (actors.Exists(spawner.IsAtTarget))
        {
            return;
        }
        ParentedActorNotifier notifier = new ParentedActorNotifier();
        notifier.Parent = spawner;
        level.SetCells(new TileFlag[]
        {
            TileFlag.DontDraw,
            TileFlag.Solid,
            TileFlag.FadeOut
        }, notifier.Parent.Target.X, notifier.Parent.Target.Y);
        notifier.Actor = TileRules.GetRenderer(TileTypes.Blastable).FindActor(Module.p<string>(-1657128660));
        notifier.Actor.Offset = GridHelpers.GridCellToPosition(x, y);
        notifier.Actor.Effects = effects;
        notifier.Actor.Subscribe(SpriteAnimation.AnimationEvent.End, notifier.NotifyOwner);
        notifier.Actor.InitializeShader(effect, themeRenderer.spriteTexture, TileRules.GetRenderer(TileTypes.Blastable).GetBounds(level.GetTileValue(x, y), false));
        notifier.Actor.Play(false);
        actors.Add(notifier.Actor);
    }

    private void ReleaseTrappedWalkers(SpriteAnimation element)
    {
        Point cell = GridHelpers.ToGridCell(element.Offset);
        // Acts only while the fade animation is playing and before frame 6.
        if (!element.IsPlaying || element.CurrentFrameIndex >= 6)
        {
            return;
        }
        bool found = false;
        // Looks for a BunglerController whose Position2 is directly above the cell and that is not
        // stuck, entering a puzzle, falling in, climbing out at Level 26 or more, or at the end of
        // a teleport.
        foreach (BunglerController walker in Entities.OfType<BunglerController>())
        {
            if (walker.Position2.X != cell.X || walker.Position2.Y != cell.Y - 1)
            {
                continue;
            }
            if (walker.State == Actor.ActorState.StuckInRopeTrap || walker.State == Actor.ActorState.FallInHole || walker.State == Actor.ActorState.EnterPuzzle)
            {
                continue;
            }
            if (walker.State == Actor.ActorState.ClimbOutOfHole && walker.Level >= 26)
            {
                continue;
            }
            if (walker.State == Actor.ActorState.TeleportTransmit && walker.Sprite.IsAtEnd())
            {
                continue;
            }
            found = true;
            break;
        }
        if (!found)
        {
            return;
        }
        // The cell is turned back from fading out to fading in and made Solid again. It gets a
        // zero-repeat animation that starts at frame 1, so UpdateWalkers marks the cell Squish
        // when that animation finishes.
        element.Reset();
        element.IsEnabled = true;
        level.SetCell(TileFlag.Solid, cell.X, cell.Y);
        level.SetCell(TileFlag.FadeIn, cell.X, cell.Y);
        level.ClearCell(TileFlag.FadeOut, cell.X, cell.Y);
        SpriteAnimation blast = CreateBlastActor(cell.X, cell.Y);
        blast.Repeats = 0;
        blast.StartFrame = 1;
        blast.Play(false);
        actors.Add(blast);
    }

    /// <summary>
    /// Returns the animation without playing it or adding it to actors, so callers must do both.
    /// Its Start event calls dropper.Drop and its End event calls dropper.Hold.
    /// </summary>
    private SpriteAnimation CreateBlastActor(int x, int y)
    {
        ActorDropper dropper = new ActorDropper();
        dropper.Owner = this;
        Point cell = new Point(x, y);
        dropper.Actor = TileRules.GetRenderer(TileTypes.Blastable).FindActor(Module.n<string>(-1720924254));
        dropper.Actor.Offset = GridHelpers.GridCellToPosition(cell);
        dropper.Actor.Subscribe(SpriteAnimation.AnimationEvent.Start, dropper.Drop);
        dropper.Actor.Subscribe(SpriteAnimation.AnimationEvent.End, dropper.Hold);
        dropper.Actor.InitializeShader(effect, themeRenderer.spriteTexture, TileRules.GetRenderer(TileTypes.Blastable).GetBounds(level.GetTileValue(cell.X, cell.Y), false));
        return dropper.Actor;
    }

    /// <summary>
    /// Does the same as RefreshCell but kills no actors, does not check for an animation already at
    /// the cell, and also re-enables the element passed in.
    /// </summary>
    private void BlastCell(SpriteAnimation element)
    {
        element.IsEnabled = true;
        Point cell = GridHelpers.ToGridCell(element.Offset);
        level.ClearCells(new TileFlag[] { TileFlag.FadeOut, TileFlag.Solid }, cell.X, cell.Y);
        level.SetCell(TileFlag.BlastedOrPhazed, cell.X, cell.Y);
        if (!SettingsStore.CurrentSettings.UseTlrBlasting)
        {
            ScheduleTileAction(cell.X, cell.Y);
        }
        SpriteAnimation blast = CreateBlastActor(cell.X, cell.Y);
        blast.Play(false);
        actors.Add(blast);
    }
}
