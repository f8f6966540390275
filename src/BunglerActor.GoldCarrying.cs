internal sealed partial class BunglerActor : Actor
{
    /// <summary>
    /// Moves toward HomePoint or LeftDirection are screened first. Each matching case sets
    /// Body.Running and returns without calling the base, so that step is not applied. Other moves,
    /// and screened moves that match no case, go on to the LeftEdge bar check and then to the base
    /// movement.
    /// </summary>
    protected override void ApplyMovement(Microsoft.Xna.Framework.Point b)
    {
        if (b == HomePoint || b == LeftDirection)
        {
            // Idle just after EnterPuzzle, with a pending Left command and the cell to the left
            // blocked: the command is cleared so it is not applied on the next update.
            if (b == HomePoint && State == ActorState.Idle && LastState == ActorState.EnterPuzzle
                && Command == ActorCommand.Left && IsBlockedAt(Position.X - 1, Position.Y))
            {
                Body.Running = true;
                Command = ActorCommand.None;
                return;
            }
            // While stuck in a hole with HoldCount at zero, the input goes to hole escape instead
            // of normal movement.
            if (State == ActorState.StuckInHole && HoldCount == 0)
            {
                UpdateHoleEscape(b);
                return;
            }
            if (State == ActorState.Idle && LastState == ActorState.EnterPuzzle && base.CanReachLadder())
            {
                // b is replaced here, so the standing checks below use LeftEdge.X as the step, and
                // the LeftEdge bar check after this block can now match.
                b = LeftEdge;
            }
            // Each check below looks for another bungler near the step cell. The first match stops
            // this move.
            if (IsStanding())
            {
                BunglerActor other = null;
                // Another bungler stands in the step cell, and IntersectsTileAt reports true for
                // that cell.
                if (FindBunglerAt(Position.X + b.X, Position.Y, ref other)
                    && IntersectsTileAt(Position.X + b.X, Position.Y, true))
                {
                    Body.Running = true;
                    return;
                }
                // A bungler two cells ahead whose next cell is the cell this actor heads into.
                // Example: Position.X 5 and Direction.X 1, other at 7 with Direction.X -1, gives 6
                // == 6. This case applies only while Direction.X equals HomePoint.X.
                if (FindBunglerAt(Position.X + b.X * 2, Position.Y, ref other)
                    && other.Location.X + other.Direction.X == Position.X + Direction.X
                    && IntersectsTileAt(Position.X + b.X, Position.Y, true)
                    && Direction.X == HomePoint.X)
                {
                    Body.Running = true;
                    return;
                }
                // A bungler falling in the cell above the step cell.
                if (FindBunglerAt(Position.X + b.X, Position.Y - 1, ref other)
                    && other.State == ActorState.Fall
                    && IntersectsTileAt(Position.X + b.X, Position.Y, true))
                {
                    Body.Running = true;
                    return;
                }
                // Unlike the checks above, this one and the next use Direction rather than b,
                // looking one row below. Here the other bungler is climbing out of a hole with its
                // DisplayIndex past 19.
                if (FindBunglerAt(Position.X + Direction.X, Position.Y + 1, ref other)
                    && other.State == ActorState.ClimbOutOfHole
                    && other.Body.DisplayIndex > 19)
                {
                    Body.Running = true;
                    return;
                }
                // The other bungler is in Fall, or in FallInHole with AnimationFrame below 10, and
                // the cell has floor.
                if (FindBunglerAt(Position.X + Direction.X, Position.Y + 1, ref other)
                    && ((other.State == ActorState.FallInHole && other.AnimationFrame < 10) || other.State == ActorState.Fall)
                    && IsFloorAt(Position.X + Direction.X, Position.Y + 1)
                    && IntersectsTileAt(Position.X + b.X, Position.Y, true))
                {
                    Body.Running = true;
                    return;
                }
                // This check runs only while IsDisabled is set.
                if (IsDisabled
                    && FindBunglerAt(Position.X + Direction.X, Position.Y - 1, ref other)
                    && other.State == ActorState.FallInHole
                    && other.Location.Y + other.Direction.Y == Position.Y)
                {
                    Body.Running = true;
                    return;
                }
            }
        }
        // Reached with LeftEdge, either passed in or set by the redirect above, while goo is
        // running on an HHBar tile. The bar is released in the direction taken from the sprite's
        // flip.
        if (b == LeftEdge && IsGooRunning()
            && Map.GetTile(Position.X, Position.Y) == LodeRunner.Tiles.TileTypes.HHBar)
        {
            ReleaseHangingBar(GridHelper.ToDirection(Body.Effects));
            return;
        }
        base.ApplyMovement(b);
    }

    /// <summary>
    /// Sets DrawOffset.X for the current state, then starts Run at frame 0.
    /// </summary>
    protected override void OnHandHold(Microsoft.Xna.Framework.Point b, bool alternate)
    {
        if (State == ActorState.RunInGoo)
        {
            // In RunInGoo the offset is reset to the cell's pixel X and then moved by -9 * b.X in
            // total. Example: b.X = 1 gives 11 * -1 + 2 * 1 = -9 pixels.
            DrawOffset.X = GridHelper.CellToPixel(Position.X, Position.Y).X;
            DrawOffset.X += 11 * -b.X;
            DrawOffset.X += 2 * b.X;
        }
        else if (State == ActorState.Idle)
        {
            if (alternate)
            {
                DrawOffset.X += b == HomePoint ? -5 : 5;
            }
            else
            {
                DrawOffset.X += b == HomePoint ? 4 : -4;
            }
        }
        BeginMove(b, ActorState.Run, 0);
    }

    /// <summary>
    /// When State has its default value, DrawOffset.X is taken from the cell behind the target
    /// (Position.X - b.X), 11 * b.X is added, and RunInGoo starts at frame 1.
    /// </summary>
    protected override void OnRopeGrab(Microsoft.Xna.Framework.Point b, bool alternate)
    {
        if (State == default(ActorState))
        {
            DrawOffset.X = GridHelper.CellToPixel(Position.X + -b.X, Position.Y).X;
            DrawOffset.X += 11 * b.X;
            BeginMove(b, ActorState.RunInGoo, 1);
        }
        // The second adjustment runs only if State is Idle at this point.
        if (State != ActorState.Idle)
        {
            return;
        }
        if (alternate)
        {
            DrawOffset.X += b == HomePoint ? -5 : 5;
        }
        else
        {
            DrawOffset.X += b == HomePoint ? 3 : -3;
        }
        BeginMove(b, ActorState.RunInGoo, 0);
    }

    protected override void OnPointReached(Microsoft.Xna.Framework.Point b)
    {
        this.OnStart();
    }

    /// <summary>
    /// DrawOffset.X is aligned to the collision box before the RunInGoo move starts.
    /// </summary>
    protected override void OnPointLeft(Microsoft.Xna.Framework.Point b)
    {
        this.DrawOffset.X = this.GetCollisionBox().X;
        this.BeginMove(b, ActorState.RunInGoo, 0);
    }

    /// <summary>
    /// Builds an ActionContext holding the state, actor and target. After the base setup, the
    /// context's AlignX is subscribed to the animation's End event.
    /// </summary>
    protected override void BeginMove(Microsoft.Xna.Framework.Point b, ActorState state, int frame)
    {
        var context = new ActionContext();
        context.State = state;
        context.Actor = this;
        context.Target = b;
        base.BeginMove(context.Target, context.State, frame);
        Body.Subscribe(SpriteAnimator.AnimationEvent.End, new System.Action(context.AlignX));
    }

    /// <summary>
    /// Reports the tile being carried. It is None while the hands are empty.
    /// </summary>
    public override LodeRunner.Tiles.TileTypes TileKind
    {
        get
        {
            return this.carriedTile;
        }
    }

    /// <summary>
    /// Gold and switch tiles count as occupiable. Every other kind returns false.
    /// </summary>
    protected override bool CanOccupy(LodeRunner.Tiles.TileTypes b)
    {
        if (TileRegistry.IsGold(b))
        {
            return true;
        }
        return TileRegistry.IsSwitchTile(b);
    }

    protected override void OnPositionSet(int x, int y)
    {
    }

    /// <summary>
    /// Takes gold only while the hands are empty. The map cell is replaced with the Bungler tile,
    /// and the gold is kept in carriedTile.
    /// </summary>
    private void PickUpTile()
    {
        if (this.carriedTile != LodeRunner.Tiles.TileTypes.None)
        {
            return;
        }
        LodeRunner.Tiles.TileTypes tile = this.Map.GetBaseTile(this.Position.X, this.Position.Y);
        if (TileRegistry.IsGold(tile))
        {
            this.Level.ReplaceTile(LodeRunner.Tiles.TileTypes.Bungler, this.Position.X, this.Position.Y);
            this.carriedTile = tile;
        }
    }

    private void DropTile()
    {
        if (this.carriedTile == LodeRunner.Tiles.TileTypes.None)
        {
            return;
        }
        // Falling into a hole straight from Fall puts the tile in the cell above, if that cell is
        // not occupied.
        if (this.State == ActorState.FallInHole && this.LastState == ActorState.Fall
            && !this.Map.IsOccupied(this.Position.X, this.Position.Y - 1))
        {
            this.Level.SetTile(this.carriedTile, this.Position.X, this.Position.Y - 1, false);
            this.carriedTile = LodeRunner.Tiles.TileTypes.None;
            return;
        }
        // Otherwise the tile is set down only in an unoccupied cell whose tile is blocked or of
        // one of the listed kinds. Any other cell keeps the tile carried.
        if (this.Map.IsOccupied(this.Position.X, this.Position.Y))
        {
            return;
        }
        LodeRunner.Tiles.TileTypes tile = this.Map.GetTile(this.Position.X, this.Position.Y);
        if (this.Map.IsTileBlocked(this.Position.X, this.Position.Y, false)
            || tile == LodeRunner.Tiles.TileTypes.Hideout
            || tile == LodeRunner.Tiles.TileTypes.BunglerEntryDoor
            || TileRegistry.IsExitDoor(tile)
            || tile == LodeRunner.Tiles.TileTypes.Phaze
            || tile == LodeRunner.Tiles.TileTypes.LadderExit
            || TileRegistry.IsLadder(tile))
        {
            this.Level.SetTile(this.carriedTile, this.Position.X, this.Position.Y, false);
            this.carriedTile = LodeRunner.Tiles.TileTypes.None;
        }
    }

    /// <summary>
    /// Drops the carried tile without placing it at the actor's cell. SetTile is called with None
    /// at 0, 0, and the flag is true.
    /// </summary>
    public void DiscardTile()
    {
        if (this.carriedTile != LodeRunner.Tiles.TileTypes.None)
        {
            this.Level.SetTile(LodeRunner.Tiles.TileTypes.None, 0, 0, true);
            this.carriedTile = LodeRunner.Tiles.TileTypes.None;
        }
    }

    /// <summary>
    /// Interaction works only in the listed movement states. With empty hands it tries to pick up
    /// gold. Otherwise it tries to put the carried tile down through OnLanded.
    /// </summary>
    protected override void OnInteract()
    {
        ActorState state = this.State;
        switch (state)
        {
            case ActorState.Run:
            case ActorState.HHBar:
            case ActorState.ClimbLadder:
            case ActorState.ClimbDownLadder:
            case ActorState.Idle:
            case ActorState.RunInGoo:
                break;
            default:
                return;
        }
        if (this.carriedTile == LodeRunner.Tiles.TileTypes.None)
        {
            this.PickUpTile();
        }
        else
        {
            this.OnLanded();
        }
    }

    /// <summary>
    /// Puts the carried tile into the actor's own cell. Each guard returns early: a reachable
    /// ladder (unless on HHBar), CanMoveTo false (unless in StuckInRopeTrap or EatRunner), or an
    /// occupied cell.
    /// </summary>
    protected override void OnLanded()
    {
        if (this.carriedTile == LodeRunner.Tiles.TileTypes.None)
        {
            return;
        }
        if (base.CanReachLadder() && this.State != ActorState.HHBar)
        {
            return;
        }
        if (!this.CanMoveTo() && this.State != ActorState.StuckInRopeTrap && this.State != ActorState.EatRunner)
        {
            return;
        }
        if (this.Map.IsOccupied(this.Position.X, this.Position.Y))
        {
            return;
        }
        this.Level.SetTile(this.carriedTile, this.Position.X, this.Position.Y, false);
        this.carriedTile = LodeRunner.Tiles.TileTypes.None;
    }

    /// <summary>
    /// State, LastState and facing are read before base.StartRopeStuck, so the checks below use the
    /// values from before that call.
    /// </summary>
    protected override void StartRopeStuck()
    {
        ActorState state = State;
        ActorState lastState = LastState;
        bool facingLeft = Body.Effects == Microsoft.Xna.Framework.Graphics.SpriteEffects.FlipHorizontally;
        base.StartRopeStuck();
        Body.SetRange(9, 21);
        // Any carried tile is put down first. The rest runs only while the actor stays active.
        OnLanded();
        if (!IsActive)
        {
            return;
        }
        // Facing left with goo in both cells below and beside, and the cell to the right not
        // passable.
        bool gooAhead = facingLeft
            && Map.GetTile(Position.X, Position.Y + 1) == LodeRunner.Tiles.TileTypes.Goo
            && Map.GetTile(Position.X + 1, Position.Y + 1) == LodeRunner.Tiles.TileTypes.Goo
            && !Map.IsPassable(Position.X + 1, Position.Y);
        // Returns unless the goo case holds, the cell to the right is an exit door, or
        // IsTileSolidAt reports true for that cell.
        if (!gooAhead
            && !TileRegistry.IsExitDoor(Map.GetTile(Position.X + 1, Position.Y))
            && !IsTileSolidAt(Position.X + 1, Position.Y))
        {
            return;
        }
        // The one-cell shift right happens only when the state before this call was RunInGoo and
        // the one before that was Idle.
        if (state == ActorState.RunInGoo && lastState == ActorState.Idle)
        {
            SetTilePosition(Position.X + 1, Position.Y);
        }
    }
}
