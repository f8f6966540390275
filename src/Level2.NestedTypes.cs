/*
 * Nested helper types for Level2: small classes that each hold a few captured values (the owning
 * Level2, a sprite, a grid cell) and expose one-line methods that either forward to a Level2
 * method or test a sprite's position against a cell, so they can be handed around as callbacks and
 * predicates. The other nested types are enums and structs: enums for fall outcomes, crumble
 * stages, network commands and message kinds, and structs pairing a byte array with an index. Most
 * helpers reach the level grid, the actor and effect lists, input and sound through their Owner
 * field. Every field a method reads must be set before the method is called, because a null Owner
 * or Actor throws NullReferenceException on first use.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using LodeRunner.Tiles;

using Microsoft.Xna.Framework;


internal partial class Level2 : DrawableGameComponent, IRenderable, IUpdatable, IResettable, ILevelHost
{
    #region Parts...      

    //=====================================================================

    private enum FallState
    {
        /// <summary>
        /// Numbering starts at 1, so a default FallState (0) matches none of the named members.
        /// FallActor.LandOrFall acts only when GetFallMotion returns something other than Falling.
        /// </summary>
        Falling = 1,
        Splat = 2,
        Splash = 3,
    }


    //=====================================================================

    private enum CrumbleStage
    {
        /// <summary>
        /// DropContext uses these stages: StartCrumbling spawns a Crumbling brick in place, and
        /// FallThroughRubble spawns a Falling brick one row lower.
        /// </summary>
        Falling,
        Pile,
        Crumbling,
    }




    #endregion
    /// <summary>
    /// A mutable struct, so a copy read out of a list or array does not write its changes back to
    /// the stored element.
    /// </summary>
    private struct MessageLine
    {
        public string Label;
        public Color Tint;
        public double Duration;
        public bool Visible;
    }

    /// <summary>
    /// Numbering starts at 1 and runs in declaration order, so the last member is 4 and 0 is
    /// unnamed.
    /// </summary>
    private enum FakeTargetEdge
    {
        eFakeTargetTopEdgeRight = 1,
        eFakeTargetBottomEdgeRight,
        eFakeTargetDownLeft,
        eFakeTargetUpLeft,
    }

    private sealed partial class BlastSpread
    {
        /// <summary>
        /// Works only when the cell at point is not Phaze. It refreshes that cell's variant first,
        /// so both checks below read the grid after the update. Both checks read the cell at this
        /// instance's TileX/TileY, while the sprite search and the bounds lookup use point. Each
        /// loop retargets only the first sprite whose offset equals the pixel position of point,
        /// because of the break.
        /// </summary>
        internal void ApplyBlast(Point point)
        {
            if (this.Owner.level.GetTileTypeAt(point.X, point.Y) != TileTypes.Phaze)
            {
                this.Owner.level.UpdateTileVariant(point.X, point.Y);
                if (this.Owner.level.GetTileTypeAt(this.TileX, this.TileY) == TileTypes.Blastable)
                {
                    foreach (SpriteAnimation actor in this.Owner.actors)
                    {
                        if (actor.Offset == GridHelpers.GridCellToPosition(point.X, point.Y))
                        {
                            actor.SetTargetRect(TileRules.GetRenderer(TileTypes.Blastable).GetBounds(this.Owner.level.GetTileValue(point.X, point.Y), false));
                            break;
                        }
                    }
                }
                if (this.Owner.level.GetTileTypeAt(this.TileX, this.TileY) == TileTypes.PhazeExit)
                {
                    foreach (SpriteAnimation effect in this.Owner.activeEffects)
                    {
                        if (effect.Offset == GridHelpers.GridCellToPosition(point.X, point.Y))
                        {
                            effect.SetTargetRect(TileRules.GetRenderer(TileTypes.Phaze).GetBounds(this.Owner.level.GetTileValue(point.X, point.Y), false));
                            break;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Collect ignores id, appends Item to the given list and returns that same list, so repeated
    /// calls build up one list. A null list throws.
    /// </summary>
    private sealed class TileCollector
    {
        public Packet Item;

        internal List<Packet> Collect(ushort id, List<Packet> packets)
        {
            packets.Add(Item);
            return packets;
        }
    }

    /// <summary>
    /// Collect behaves exactly like TileCollector.Collect: id is ignored, and Item is appended to
    /// the list that is passed in and returned.
    /// </summary>
    private sealed class ItemCollector
    {
        public Packet Item;

        internal List<Packet> Collect(ushort id, List<Packet> packets)
        {
            packets.Add(Item);
            return packets;
        }
    }

    /// <summary>
    /// Relay has the EventHandler signature so it can be subscribed to an event. It ignores sender
    /// and args and passes the captured OnDone to ClearSessionHandler.
    /// </summary>
    private sealed class EventRelay
    {
        public Level2 Owner;

        public System.Action OnDone;

        internal void Relay(object sender, EventArgs args)
        {
            this.Owner.ClearSessionHandler(this.OnDone);
        }
    }

    /// <summary>
    /// Sets the ExitPortal flag on the level cell at Position, which is read when OpenPortal runs,
    /// not when the object is created.
    /// </summary>
    private sealed class ExitPortalOpener
    {
        public Level2 Owner;

        public Point Position;

        internal void OpenPortal()
        {
            this.Owner.level.SetCell(TileFlag.ExitPortal, this.Position.X, this.Position.Y);
        }
    }

    /// <summary>
    /// Both methods set the same ExitPortal flag at Position, so calling either one has the same
    /// effect on the grid.
    /// </summary>
    private sealed class ActionContext
    {
        public Point Position;

        public Level2 Owner;

        internal void ActivateExitPortal()
        {
            this.Owner.level.SetCell(TileFlag.ExitPortal, this.Position.X, this.Position.Y);
        }

        internal void ReactivateExitPortal()
        {
            this.Owner.level.SetCell(TileFlag.ExitPortal, this.Position.X, this.Position.Y);
        }
    }

    /// <summary>
    /// Passes the stored Frame to UpdateLevel. Frame is read at call time, so reassigning it before
    /// Refresh changes which frame is updated.
    /// </summary>
    private sealed class FrameRefresher
    {
        public Level2 Owner;

        public int Frame;

        internal void Refresh()
        {
            this.Owner.UpdateLevel(this.Frame);
        }
    }

    /// <summary>
    /// Instance is the one shared object whose instance methods back the predicates. The static
    /// Predicate fields start as null, and invoking one before it is assigned throws
    /// NullReferenceException.
    /// </summary>
    [Serializable]
    private sealed class PredicateCache
    {
        public static readonly PredicateCache Instance = new PredicateCache();

        public static Predicate<CacheEntry> ExpiredEventFilter;

        public static Predicate<SpriteAnimation> IsGoldFilter;

        public static Predicate<SpriteAnimation> IsCrumblingFilter;

        public static Predicate<SpriteAnimation> IsFallingFilter;

        public static Predicate<SpriteAnimation> IsSolidFilter;

        public static Predicate<SpriteAnimation> IsStaticFilter;

        public static Predicate<SpriteAnimation> IsBlockingFilter;

        public static Predicate<SpriteAnimation> IsDeadFilter;

        public static Predicate<SpriteAnimation> IsFilledFilter;

        public static Predicate<SpriteAnimation> IsHiddenFilter;

        /// <summary>
        /// Ignores everything on the entry except TileType and reports whether TileRules classifies
        /// it as gold.
        /// </summary>
        internal bool IsEventActive(CacheEntry entry)
        {
            return TileRules.IsGold(entry.TileType);
        }

        /// <summary>
        /// Each SpriteAnimation method in this class returns sprite.IsEnabled unchanged, so they
        /// give identical results for any sprite.
        /// </summary>
        internal bool IsRemoved(SpriteAnimation sprite)
        {
            return sprite.IsEnabled;
        }

        internal bool IsStopped(SpriteAnimation sprite)
        {
            return sprite.IsEnabled;
        }

        internal bool IsExpired(SpriteAnimation sprite)
        {
            return sprite.IsEnabled;
        }

        internal bool IsConsumed(SpriteAnimation sprite)
        {
            return sprite.IsEnabled;
        }

        internal bool IsFinished(SpriteAnimation sprite)
        {
            return sprite.IsEnabled;
        }

        internal bool IsDisabled(SpriteAnimation sprite)
        {
            return sprite.IsEnabled;
        }

        internal bool IsInactive(SpriteAnimation sprite)
        {
            return sprite.IsEnabled;
        }

        internal bool IsDeactivated(SpriteAnimation sprite)
        {
            return sprite.IsEnabled;
        }

        internal bool IsCleared(SpriteAnimation sprite)
        {
            return sprite.IsEnabled;
        }
    }

    private sealed class FallActor
    {
        public SpriteAnimation Actor;

        public Level2 Owner;

        public int TileX;

        public bool MovingRight;

        public int TileY;

        public int Depth;

        /// <summary>
        /// Moves the sprite down by exactly one tile height in pixels and leaves X untouched.
        /// </summary>
        internal void DropOneRow()
        {
            this.Actor.Offset = new Vector2(this.Actor.Offset.X, this.Actor.Offset.Y + GridHelpers.TileSize);
        }

        /// <summary>
        /// Looks one row below the sprite's current grid cell. The actor stops if that cell is
        /// blocking, is liquid, is row 17, or carries the Solid flag. Example: an actor in cell
        /// (4,10) over a blocking cell (4,11) where GetFallMotion(4,11) returns Splat is enabled
        /// and gets StartFall(4, 10, Splat, false, 0). If the motion there is Falling, nothing
        /// happens and the fall continues.
        /// </summary>
        internal void LandOrFall()
        {
            Point point = GridHelpers.ToGridCell(this.Actor.Offset);
            TileTypes below = this.Owner.level.GetTileTypeAt(point.X, point.Y + 1);
            if (TileRules.IsBlocking(below) || below == TileTypes.Liquid || point.Y + 1 == 17 || this.Owner.level.ContainsCell(TileFlag.Solid, point.X, point.Y + 1))
            {
                if (this.Owner.GetFallMotion(point.X, point.Y + 1) != FallState.Falling)
                {
                    this.Actor.IsEnabled = true;
                    this.Owner.StartFall(point.X, point.Y, this.Owner.GetFallMotion(point.X, point.Y + 1), false, 0);
                }
            }
        }

        internal void ReturnToPool()
        {
            this.Owner.ProcessPhazeSprite(this.Actor);
        }

        internal void MarkStopped()
        {
            this.Actor.IsEnabled = true;
        }

        /// <summary>
        /// Acts only when CycleCount is 0. The next cell is TileX - 1 when MovingRight is set and
        /// TileX + 1 otherwise; for example, TileX 5 moving right continues at column 4. The depth
        /// grows by one each step.
        /// </summary>
        internal void WalkAcrossHole()
        {
            int num;
            if (this.Actor.CycleCount == 0)
            {
                num = this.TileX + (this.MovingRight ? -1 : 1);
                this.Owner.StartFall(num, this.TileY, this.Owner.GetFallMotion(num, this.TileY + 1), this.MovingRight, this.Depth + 1);
            }
        }
    }

    private sealed class EffectSpawner
    {
        public SpriteAnimation Actor;

        /// <summary>
        /// Clears IsLooping only on the cycle where CycleCount is exactly 21. MarkIfNotPending has
        /// no effect until this has happened.
        /// </summary>
        internal void ResetPendingState()
        {
            if (this.Actor.CycleCount == 21)
            {
                this.Actor.IsLooping = false;
            }
        }

        internal void MarkIfNotPending()
        {
            if (!this.Actor.IsLooping)
            {
                this.Actor.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Captures a falling brick sprite and its home cell. The methods move it down row by row,
    /// shift the Rubble flag along with it, and spawn the next crumble stage.
    /// </summary>
    private sealed class DropContext
    {
        public SpriteAnimation Actor;

        public Level2 Owner;

        public int TileX;

        public int TileY;

        internal void DropOneRow()
        {
            this.Actor.Offset = new Vector2(this.Actor.Offset.X, this.Actor.Offset.Y + GridHelpers.TileSize);
        }

        /// <summary>
        /// Finds the grid cell under the sprite's bottom edge (the offset Y plus the current frame
        /// height) and moves the Rubble flag from the row above into that cell, so the flag follows
        /// the sprite down.
        /// </summary>
        internal void SpawnRubble()
        {
            Point point = GridHelpers.ToGridCell((int)this.Actor.Offset.X, (int)this.Actor.Offset.Y + this.Actor.GetCurrentFrameRect().Height);
            this.Owner.level.ClearCell(TileFlag.Rubble, point.X, point.Y - 1);
            this.Owner.level.SetCell(TileFlag.Rubble, point.X, point.Y);
        }

        internal void ReleaseSelf()
        {
            this.Owner.ProcessDig(this.Actor);
        }

        internal void ReleaseFromPile()
        {
            this.Owner.ProcessDig(this.Actor);
        }

        /// <summary>
        /// Triggers only on the tick where ElapsedTicks equals 120, not on any later tick. It
        /// respawns the brick at its own cell in the Crumbling stage.
        /// </summary>
        internal void StartCrumbling()
        {
            if (this.Actor.ElapsedTicks == 120)
            {
                this.Owner.SpawnBrick(this.TileX, this.TileY, CrumbleStage.Crumbling);
            }
        }

        /// <summary>
        /// Clears the rubble here before spawning the next Falling brick one row lower.
        /// </summary>
        internal void FallThroughRubble()
        {
            this.Owner.level.ClearCell(TileFlag.Rubble, this.TileX, this.TileY);
            this.Owner.SpawnBrick(this.TileX, this.TileY + 1, CrumbleStage.Falling);
        }

        /// <summary>
        /// The Solid and Rubble flags are cleared only when no actor occupies the cell, so an actor
        /// standing there keeps the cell solid. The sprite is enabled either way.
        /// </summary>
        internal void Settle()
        {
            if (!this.Owner.IsActorAt(this.TileX, this.TileY))
            {
                this.Owner.level.ClearCell(TileFlag.Solid, this.TileX, this.TileY);
                this.Owner.level.ClearCell(TileFlag.Rubble, this.TileX, this.TileY);
            }
            this.Actor.IsEnabled = true;
        }
    }

    private sealed class TargetMatcher
    {
        public Point Target;

        /// <summary>
        /// Uses exact pixel equality with the cell's position, so a sprite partway between cells
        /// does not match. RubbleContext.IsAtTile, by contrast, converts the offset to a grid cell.
        /// </summary>
        internal bool MatchesTarget(SpriteAnimation sprite)
        {
            return sprite.Offset == GridHelpers.GridCellToPosition(this.Target);
        }
    }

    private sealed class RubbleContext
    {
        public int TileX;

        public int TileY;

        /// <summary>
        /// Converts the sprite's offset to a grid cell before comparing, so any sprite whose offset
        /// falls inside the cell matches, not just one aligned to the cell origin.
        /// </summary>
        internal bool IsAtTile(SpriteAnimation sprite)
        {
            return GridHelpers.ToGridCell(sprite.Offset) == new Point(this.TileX, this.TileY);
        }
    }

    private sealed class SpawnContext
    {
        public int TileX;

        public int TileY;

        /// <summary>
        /// Exact pixel match against the cell position, like TargetMatcher.
        /// </summary>
        internal bool IsOnTile(SpriteAnimation sprite)
        {
            return sprite.Offset == GridHelpers.GridCellToPosition(this.TileX, this.TileY);
        }
    }

    private sealed class ActorCommitter
    {
        public SpriteAnimation Actor;

        public Level2 Owner;

        internal void CommitActorChange()
        {
            this.Owner.StartDigging(this.Actor);
        }
    }

    private sealed class BombDebrisSpreader
    {
        public SpriteAnimation Actor;

        public Level2 Owner;

        public SpriteAnimation Source;

        internal void Deactivate()
        {
            this.Actor.IsEnabled = true;
        }

        /// <summary>
        /// Unboxing Tag to TileTypes throws if Tag holds anything other than a boxed TileTypes or
        /// its underlying type. For BombPreLitRegen, a regenerator is spawned at the source
        /// sprite's grid cell before the rumble. Only entities that use a gamepad get rumble.
        /// </summary>
        internal void ScatterBombDebris()
        {
            this.Owner.soundPlayer.PlaySound(5104);
            TileTypes tileType = (TileTypes)this.Source.Tag;
            if (tileType == TileTypes.BombPreLitRegen)
            {
                Point point = GridHelpers.ToGridCell(this.Source.Offset);
                this.Owner.SpawnRegenerator(tileType, point.X, point.Y);
            }
            // The rumble is weaker (0.3) for tile types matched by TileRules.IsBomb and stronger (0.6) for the
            // rest, and it lasts 350 ms on both motors.
            float strength = TileRules.IsBomb(tileType) ? 0.3f : 0.6f;
            foreach (Actor entity in this.Owner.Entities)
            {
                if (entity.UsesGamepad())
                {
                    this.Owner.input.AddRumble(entity.ControllerIndex, strength, strength, 350f);
                }
            }
        }

        internal void Discard()
        {
            this.Owner.ResolveSpriteCollisions(this.Actor);
        }
    }

    private sealed class RegenContext
    {
        public SpriteAnimation Source;

        public TileTypes TileType;

        public Level2 Owner;

        public int TileX;

        public int TileY;

        /// <summary>
        /// The source sprite is enabled first on every path. BombPreLitRegen goes through SpawnTile
        /// and returns early, so it never reaches the border check below.
        /// </summary>
        internal void PlaceTileAndFinish()
        {
            this.Source.IsEnabled = true;
            if (this.TileType == TileTypes.BombPreLitRegen)
            {
                this.Owner.SpawnTile(this.TileType, this.TileX, this.TileY);
                return;
            }
            // If HasBorderAt reports the cell as blocked, a regenerator is spawned again to retry later;
            // otherwise the tile is written straight into the level.
            if (this.Owner.level.HasBorderAt(this.TileX, this.TileY))
            {
                this.Owner.SpawnRegenerator(this.TileType, this.TileX, this.TileY);
            }
            else
            {
                this.Owner.level.PlaceTile(this.TileType, this.TileX, this.TileY);
            }
        }
    }

    private sealed class ActorKiller
    {
        public int TileX;

        public int TileY;

        /// <summary>
        /// Suited to a ForEach over sprites: every sprite whose offset lies in the cell is reset
        /// and then enabled. Any offset inside the cell counts.
        /// </summary>
        internal void KillActorAtTile(SpriteAnimation sprite)
        {
            if (GridHelpers.ToGridCell(sprite.Offset) == new Point(this.TileX, this.TileY))
            {
                sprite.Reset();
                sprite.IsEnabled = true;
            }
        }

        /// <summary>
        /// Matches only sprites with IsEnabled false that sit exactly on the cell's pixel position,
        /// which is stricter than the grid-cell test in KillActorAtTile.
        /// </summary>
        internal bool HasActorAtTile(SpriteAnimation sprite)
        {
            if (!sprite.IsEnabled)
            {
                return sprite.Offset == GridHelpers.GridCellToPosition(this.TileX, this.TileY);
            }
            return false;
        }
    }

    private sealed class CellContext
    {
        public Vector2 Position;

        public Point Target;

        /// <summary>
        /// The three sprite checks are identical exact comparisons with Position.
        /// MatchesPendingTarget instead compares an entry's grid Position with Target.
        /// </summary>
        internal bool IsAtPosition(SpriteAnimation sprite)
        {
            return sprite.Offset == this.Position;
        }

        internal bool IsAtSamePosition(SpriteAnimation sprite)
        {
            return sprite.Offset == this.Position;
        }

        internal bool IsAtExactPosition(SpriteAnimation sprite)
        {
            return sprite.Offset == this.Position;
        }

        internal bool MatchesPendingTarget(CacheEntry entry)
        {
            return entry.Position == this.Target;
        }
    }

    private sealed class ActorSpawner
    {
        public Point Target;

        public Level2 Owner;

        /// <summary>
        /// Only sprites with IsEnabled false count. Their offset is converted to a grid cell before
        /// it is compared with Target.
        /// </summary>
        internal bool IsAtTarget(SpriteAnimation sprite)
        {
            if (!sprite.IsEnabled)
            {
                return GridHelpers.ToGridCell(sprite.Offset) == this.Target;
            }
            return false;
        }
    }

    private sealed class ParentedActorNotifier
    {
        public SpriteAnimation Actor;

        public ActorSpawner Parent;

        /// <summary>
        /// Reaches the level through Parent.Owner, so Parent and its Owner must both be set before
        /// the call.
        /// </summary>
        internal void NotifyOwner()
        {
            this.Parent.Owner.BlastCell(this.Actor);
        }
    }

    private sealed class ActorDropper
    {
        public Level2 Owner;

        public SpriteAnimation Actor;

        /// <summary>
        /// Drop forwards to ApplyBlast and Hold forwards to ApplyPeek, each with the captured
        /// sprite.
        /// </summary>
        internal void Drop()
        {
            this.Owner.ApplyBlast(this.Actor);
        }

        internal void Hold()
        {
            this.Owner.ApplyPeek(this.Actor);
        }
    }

    private sealed class ActorStateController
    {
        public Level2 Owner;

        public SpriteAnimation Actor;

        /// <summary>
        /// Each method forwards the captured sprite to one Level2 sequence. ActorStunner and
        /// ActorFreezer make the same calls as Stun/Wake and StartFalling/StopFalling.
        /// </summary>
        internal void StartFalling()
        {
            this.Owner.FinishPhazeExit(this.Actor);
        }

        internal void StopFalling()
        {
            this.Owner.StartBlastSequence(this.Actor);
        }

        internal void Stun()
        {
            this.Owner.StartCrumble(this.Actor);
        }

        internal void Wake()
        {
            this.Owner.StartPhazeExitSequence(this.Actor);
        }
    }

    private sealed class ActorStunner
    {
        public Level2 Owner;

        public SpriteAnimation Actor;

        internal void StunActor()
        {
            this.Owner.StartCrumble(this.Actor);
        }

        internal void WakeActor()
        {
            this.Owner.StartPhazeExitSequence(this.Actor);
        }
    }

    private sealed class ActorFreezer
    {
        public Level2 Owner;

        public SpriteAnimation Actor;

        internal void FreezeActor()
        {
            this.Owner.FinishPhazeExit(this.Actor);
        }

        internal void ThawActor()
        {
            this.Owner.StartBlastSequence(this.Actor);
        }
    }

    private sealed class CommandRaiser
    {
        public Level2 Owner;

        public object Sender;

        public EventArgs Args;

        /// <summary>
        /// Sends RestoreGame with an empty payload array. ForwardEvent does exactly what
        /// EventForwarder.ForwardEvent does.
        /// </summary>
        internal void RaiseRestoreGame()
        {
            this.Owner.SendNetworkMessage(GameCommand.RestoreGame, new object[0]);
        }

        internal void ForwardEvent()
        {
            this.Owner.OnPauseRequested(this.Sender, this.Args);
        }
    }

    private sealed class EventForwarder
    {
        public Level2 Owner;

        public object Sender;

        public EventArgs Args;

        internal void ForwardEvent()
        {
            this.Owner.OnPauseRequested(this.Sender, this.Args);
        }
    }

    private sealed class DelayedEventForwarder
    {
        public Level2 Owner;

        public object Sender;

        public EventArgs Args;

        /// <summary>
        /// Passes the stored sender and args to OnExtraLifeCollected as soon as it is invoked. Any
        /// delay depends on when the caller runs it.
        /// </summary>
        internal void ForwardEventLater()
        {
            this.Owner.OnExtraLifeCollected(this.Sender, this.Args);
        }
    }

    private sealed class EnabledSetter
    {
        public Level2 Owner;

        public bool Enabled;

        /// <summary>
        /// Passes the stored flag to OnSkipPuzzle.
        /// </summary>
        internal void ApplyEnabled()
        {
            this.Owner.OnSkipPuzzle(this.Enabled);
        }
    }

    /// <summary>
    /// Byte-backed with None as 0 and the rest numbered in declaration order, so GameComplete is 14
    /// and every command fits in one byte.
    /// </summary>
    protected enum GameCommand : byte
    {
        None,
        RestartPuzzle,
        ExtraLife,
        KillRunner,
        AutoCompletePuzzle,
        CollectAllGold,
        RemoveBunglers,
        SkipPuzzle,
        TransferLife,
        PauseGame,
        AdjustSpeed,
        RestoreGame,
        Flare,
        SaveAndQuit,
        GameComplete
    }

    /// <summary>
    /// Auto layout lets the runtime order the fields, so the struct cannot be marshalled to
    /// unmanaged code. Because it is a value type, a copy advances its own Index without moving the
    /// original.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct BufferWriter
    {
        public byte[] Data;

        public int Index;
    }

    /// <summary>
    /// Byte-backed and numbered from 2, so the values 0 and 1 have no named kind.
    /// </summary>
    private enum MessageKind : byte
    {
        GameTurn = 2,
        Message = 3,
        SyncChecksum = 4,
        TimingAdjustment = 5
    }

    /// <summary>
    /// Has the same shape and the same copy rules as BufferWriter: a byte array plus an Index that
    /// moves independently in each copy.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct ByteSink
    {
        public byte[] Data;

        public int Index;
    }
}
