/*
 * Respawn, trap and burial behaviour for a bungler actor. When a blast ends, OnBlastEnd drops any
 * carried tile and picks a respawn tile: entry doors first, otherwise a row of ladder or open
 * cells. It stores the choice in CachedPosition, then calls ResetState and EnterTrapState.
 * EnterTrapState either parks the bungler as pending and out of play, or starts its entry
 * animation and subscribes CheckAllGoldCollected to animation updates. FinishBurial sets the
 * BuriedBungler flag, and the next EnterTrapState reads it to send the bungler back into its hole.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using LodeRunner.Tiles;


internal sealed partial class BunglerActor : Actor
{

    protected override void OnUpdate()
    {
        // Rerolled only while stuck in a rope trap and showing the ClimbThreshold frame. A draw of
        // 4 or less ends the range at frame 21, anything higher at 24.
        if (State == Actor.ActorState.StuckInRopeTrap && Body.DisplayIndex == BunglerActor.ClimbThreshold)
        {
            if (NextInRange(PhotonNetworkComponent.RandomSource, 1, 6) <= 4)
            {
                Body.SetRange(9, 21);
            }
            else
            {
                Body.SetRange(9, 24);
            }
        }
    }

    protected override void ResetState()
    {
        base.ResetState();
        this.IsBunglerPending = false;
        this.IsInPlay = true;
        this.carriedTile = TileTypes.None;
        this.TargetPosition = Point.Zero;
        this.HoldCount = 0;
    }

    protected override void EnterTrapState()
    {
        base.EnterTrapState();

        // A tile flagged by FinishBurial puts the bungler back in its hole, one tile up and left,
        // starting at frame DefaultDelay.
        if (this.Map._CH(TileFlag.BuriedBungler, this.Position.X, this.Position.Y))
        {
            this.IsBunglerPending = true;
            this.IsInPlay = false;
            this.ChangeAnimation(Actor.ActorState.Idle, false);
            this.SetTilePosition(this.Position.X - 1, this.Position.Y - 1);
            this.EnterHole();
            this.Body.StartIndex = BunglerActor.DefaultDelay;
            return;
        }

        if (!this.IsDisabled && TileRegistry.IsBlocking(this.Map._VhA(this.Position.X, this.Position.Y)))
        {
            this.ChangeAnimation(Actor.ActorState.Idle, false);
            this.IsBunglerPending = true;
            this.IsInPlay = false;
            return;
        }

        // Limits the range to the last frame only, so looping holds that frame until play moves
        // on.
        this.ChangeAnimation(Actor.ActorState.EnterPuzzle, false);
        this.Body.StartIndex = 1;
        this.Body.SetRange(this.Body.FrameCount, this.Body.FrameCount);
        this.Body.Looping = true;

        // If the check on the chosen tile passes, the bungler stays pending and idle and its
        // animation is not played.
        if (this._2hA(this.NextTile.X, this.NextTile.Y))
        {
            this.IsBunglerPending = true;
            this.ChangeAnimation(Actor.ActorState.Idle, false);
        }
        else if (this.IsEnabled)
        {
            this.Body.Play(false);
        }

        this.Body.Subscribe(SpriteAnimator.AnimationEvent.Update, new System.Action(this.CheckAllGoldCollected));
    }

    protected override void OnBlastEnd()
    {
        // Any carried tile is dropped unless the bungler was crushed by a brick, and the call to
        // Level._A follows in both cases.
        if (this.carriedTile > TileTypes.None)
        {
            if (this.State != Actor.ActorState.CrushedByBrick)
            {
                this.DropTile();
            }
            this.Level._A(TileTypes.None, 0, 0, true);
        }

        List<Point> targets = this.CollectDoorTargets();
        if (targets.Count == 0)
        {
            // Ladder cells are used only while disabled, open cells otherwise.
            targets = this.IsDisabled ? this.CollectLadderCells() : this.CollectOpenCells();
        }

        int count = targets.Count;
        // With no candidate at all, the bungler keeps its current state and does not respawn.
        if (count <= 0)
        {
            return;
        }

        // Makes up to count random picks and keeps the first one the check rejects. If every pick
        // passes the check, the last pick is used anyway.
        for (int i = 0; i < count; i++)
        {
            this.NextTile = targets[this.NextInRange(PhotonNetworkComponent.RandomSource, 0, count)];
            if (!this._2hA(this.NextTile.X, this.NextTile.Y))
            {
                break;
            }
        }

        // Saved so that CollectDoorTargets can skip this door on the next respawn.
        this.CachedPosition = this.NextTile;
        this.ResetState();
        this.EnterTrapState();
    }

    private List<Point> CollectDoorTargets()
    {
        List<Point> list = this.Map._5GA(TileTypes.BunglerEntryDoor, this.CurrentTile._yR).ToList<Point>();
        // The previous door is removed only when at least one other door exists, so a single door
        // is still returned.
        if (list.Count > 1)
        {
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (list[i] == this.CachedPosition)
                {
                    list.RemoveAt(i);
                }
            }
        }
        return list;
    }

    private List<Point> CollectOpenCells()
    {
        int x = 1;
        int y = 1;
        // The start cell comes from the position, frame count and slot. For example, position
        // (3,4), FrameCount 2 and Slot 1 give skip 15. The loop then advances 14 cells, from (1,1)
        // to (15,1), if HangOffset is at least 15, and wraps rows after DefaultDelay.
        int skip = this.Position.X * this.Position.Y + this.FrameCount + this.Slot;

        while (--skip > 0)
        {
            if (++x > BunglerActor.HangOffset)
            {
                x = 1;
                if (++y > BunglerActor.DefaultDelay)
                {
                    y = 1;
                }
            }
        }

        List<Point> list = new List<Point>();
        int found = 0;
        int visited = 0;

        for (;;)
        {
            visited++;
            if (this.Map._3j(x, y, false) && !this._4h(x, y))
            {
                found++;
                list.Add(new Point(x, y));
            }

            if (++x > BunglerActor.HangOffset)
            {
                x = 1;
                // Stops at the end of the first row, counted from the start cell, that yielded any
                // match.
                if (found != 0)
                {
                    return list;
                }
                if (++y > BunglerActor.DefaultDelay)
                {
                    y = 1;
                }
            }

            // Caps the scan at 448 visited cells and returns whatever was found.
            if (visited == 448)
            {
                return list;
            }
        }
    }

    private List<Point> CollectLadderCells()
    {
        List<Point> list = new List<Point>();
        int x = 1;
        // This scan starts on row 2 and wraps back to row 2, so row 1 is never examined.
        int y = 2;
        int found = 0;

        for (;;)
        {
            if ((this.Map._3j(x, y, false) || this.Map._VhA(x, y) == TileTypes.LadderExit) && !this._2hA(x, y))
            {
                found++;
                list.Add(new Point(x, y));
            }

            if (++x > BunglerActor.HangOffset)
            {
                x = 1;
                if (found != 0)
                {
                    return list;
                }
                if (++y > BunglerActor.DefaultDelay)
                {
                    y = 2;
                }
            }
        }
    }

    protected override bool CanFall()
    {
        if (!this.IsEnabled)
        {
            return false;
        }

        // A bungler that is not enabled never falls.
        return base.CanFall();
    }

    protected override void HandleBlast()
    {
        if (!this.IsActive)
        {
            // Frame 11 of a running BuriedUnderRocks animation marks the tile Solid, but only
            // while inactive and when _XL is false.
            if (this.State == Actor.ActorState.BuriedUnderRocks && this.Body.DisplayIndex == 11 && this.Body.Running && !this.Map._XL(this.Position.X, this.Position.Y))
            {
                this.Map._YY(TileFlag.Solid, this.Position.X, this.Position.Y);
            }
        }

        base.HandleBlast();
    }

    protected override void ReceiveTeleport(int x, int y)
    {
        BunglerActor.PendingMove move = new BunglerActor.PendingMove();
        move.Owner = this;
        move.TargetX = x;
        move.TargetY = y;

        // When _4h holds for the target, the move is deferred: the body keeps running and
        // TryTeleport is retried on each animation update.
        if (this._4h(move.TargetX, move.TargetY))
        {
            this.Body.Running = true;
            this.Body.Subscribe(SpriteAnimator.AnimationEvent.Update, new System.Action(move.TryTeleport));
            return;
        }

        base.ReceiveTeleport(move.TargetX, move.TargetY);
    }

    protected override void DescendLadder()
    {
        base.DescendLadder();
        this.Audio._ZI(6501);
    }

    protected override void OnFallStart()
    {
        if (base.CanReachLadder())
        {
            return;
        }

        // The nudge is scheduled for the next frame, and only when the tile below intersects and
        // no ladder is reachable.
        if (this.IntersectsTileAt(this.Position.X, this.Position.Y + 1, false))
        {
            this.Body.OnFrame(this.Body.GetNextIndex(), new System.Action(this.NudgeTowardFacing));
        }
    }

    private void NudgeTowardFacing()
    {
        // The facing is saved before the idle change and restored after it. The shift is 3 pixels:
        // -3 when the sprite is flipped, +3 otherwise.
        SpriteEffects effects = this.Body.Effects;
        this.SetTilePosition(this.Position.X, this.Position.Y);
        this.DrawOffset.X = this.DrawOffset.X + (float)((effects != SpriteEffects.None) ? (-3) : 3);
        this.ChangeAnimation(Actor.ActorState.Idle, true);
        this.Body.Effects = effects;
    }

    public override void FinishBurial()
    {
        // A pending bungler skips burial entirely and leaves no BuriedBungler flag.
        if (this.IsBunglerPending)
        {
            return;
        }

        base.FinishBurial();
        this.Map._YY(TileFlag.BuriedBungler, this.Position.X, this.Position.Y);
    }
}
