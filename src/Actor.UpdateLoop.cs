/*
 * Drives one actor through its frame. The constructor pulls four services from the game's service
 * container, records the spawn cell and loads its animation. Create picks the concrete subclass,
 * and Begin switches the actor on. Each Update advances the sprites and turns the current Action
 * into grid-offset movement. It then runs a fixed chain of tile and state steps, recomputes the
 * grid Position from the pixel bounds and picks the next step in Origin2. Draw, GetBounds and
 * ComputeHitBox all apply the same state-dependent vertical pixel offset.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using LodeRunner.Tiles;

internal abstract partial class Actor
{
    /// <summary>
    /// Grid steps as (x, y): LeftDirection is no step, Down2 is one column left, DownDirection one
    /// column right, Home one row up and Exit one row down; Update's action switch passes these to
    /// the movement helpers.
    /// </summary>
    protected readonly Point LeftDirection = Point.Zero;
    protected readonly Point Down2 = new Point(-1, 0);
    protected readonly Point DownDirection = new Point(1, 0);
    protected readonly Point Home = new Point(0, -1);
    protected readonly Point Exit = new Point(0, 1);
    protected AssetLoader Services;
    private readonly InputHandler input;
    protected Level2 Board;
    protected AudioManager Audio;
    private bool[] ButtonStates = new bool[10];
    protected bool IsActive = true;
    protected KeyboardState CurrentKeyboard;
    protected KeyboardState PreviousKeyboard;
    protected GamePadState CurrentGamePad;
    protected GamePadState PreviousGamePad;
    protected ActorAction Action;
    protected int FrameCount;
    protected internal SpriteAnimation Sprite;
    protected SpriteAnimation Animation;
    protected ActorState PreviousState;
    protected Level Map;
    protected Cell Cell;
    protected List<Actor> Actors;
    /// <summary>
    /// Number of entries in the shared Board.Entities list at the moment this actor was
    /// constructed.
    /// </summary>
    private readonly int InitialPeerCount;
    private PlayerIndex Player;
    protected bool IsAirborne;
    protected bool IsDead;
    protected bool IsFalling;
    protected int StateDuration;
    protected Point Origin;
    protected Point Position;
    protected Vector2 DrawOffset;
    protected Point Origin2;
    protected Point SpawnTile;
    protected Point SpawnPoint;
    private ActorState PendingState;
    private bool IsFrozen;
    private bool IsBlocked;
    private bool CanMove;
    private bool IsDead2;

    public Actor(Game game, Level level, Cell cell)
    {
        // Each service is fetched by type and cast, so every one must be registered before an
        // actor is built; Board is dereferenced a few lines below.
        Services = (AssetLoader)game.Services.GetService(typeof(AssetLoader));
        input = (InputHandler)game.Services.GetService(typeof(InputHandler));
        Board = (Level2)game.Services.GetService(typeof(Level2));
        Audio = (AudioManager)game.Services.GetService(typeof(AudioManager));
        Map = level;
        Cell = cell;
        // The cell coordinates are truncated to int, and SpawnTile, SpawnPoint and Position all
        // start on this cell.
        SpawnTile = new Point((int)cell.X, (int)cell.Y);
        Actors = Board.Entities;
        InitialPeerCount = Actors.Count;
        SpawnPoint = SpawnTile;
        Position = SpawnTile;
        // The asset is loaded through the cache and Clone is called on it; Animation keeps the
        // clone, not the cached object.
        Animation = Services.Load<SpriteAnimation>(6002, new SpriteOptions { Cached = true }).Clone();
        State = ActorState.None;
    }

    /// <summary>
    /// The Bungler test runs first, so a Bungler cell always gets a BunglerController even if
    /// IsSolidBasicTile also accepts it; any other unmatched tile type throws ArgumentException.
    /// </summary>
    public static Actor Create(Game game, Level level, Cell cell)
    {
        if (cell.TileType == TileTypes.Bungler)
            return new BunglerController(game, level, cell);
        if (TileRules.IsSolidBasicTile(cell.TileType))
            return new RunnerActor(game, level, cell);
        throw new ArgumentException();
    }

    /// <summary>
    /// Until Begin sets IsBusy, Update and Draw do nothing and GetBounds returns Rectangle.Empty.
    /// </summary>
    public void Begin()
    {
        IsBusy = true;
        ResetPosition2();
    }

    public virtual void Update()
    {
        if (!IsBusy)
            return;
        this.Sprite.Update2();
        if (this.Animation.IsPlaying)
            this.Animation.Update2();
        // A resting idle sprite ends the frame here, so none of the later steps run and FrameCount
        // is not incremented.
        if ((this.State == ActorState.Idle || this.State == ActorState.IdleStraight) && this.Sprite.TicksInFrame == 0 && !this.Sprite.IsRunning)
            return;
        UpdateMovement2();
        if (IsInteractable())
        {
            ActorAction action = this.Action;
            switch (action)
            {
                // With no action there is no step, and an idle actor standing on an HHBar tile is
                // also handed the direction its sprite faces.
                case ActorAction.None:
                    ApplyMovement(this.LeftDirection);
                    UpdateMovementState(this.LeftDirection);
                    CheckSurroundings(this.LeftDirection);
                    if ((this.State == ActorState.Idle || this.State == ActorState.IdleStraight) && this.Map.GetTileTypeAt(this.Position.X, this.Position.Y) == TileTypes.HHBar)
                        UpdateRopeMovement(GridHelpers.EffectsToDirection(this.Sprite.Effects));
                    break;
                case ActorAction.Left:
                    ApplyMovement(this.Down2);
                    UpdateMovementState(this.Down2);
                    CheckSurroundings(this.Down2);
                    break;
                // Unlike Left and Right, Down checks surroundings before applying the step, and it
                // updates the state with a zero offset.
                case ActorAction.Down:
                    CheckSurroundings(this.Exit);
                    ApplyMovement(this.Exit);
                    UpdateMovementAnimation(this.Exit);
                    UpdateMovementState(this.LeftDirection);
                    break;
                case ActorAction.Right:
                    ApplyMovement(this.DownDirection);
                    UpdateMovementState(this.DownDirection);
                    CheckSurroundings(this.DownDirection);
                    break;
                // Blasting targets the side cell while the actor itself takes a zero step, and
                // that step is skipped entirely while crossing ladders.
                case ActorAction.BlastLeft:
                    Blast(this.Down2);
                    if (this.State != ActorState.CrossLadders)
                        ApplyMovement(this.LeftDirection);
                    UpdateMovementState(this.LeftDirection);
                    CheckSurroundings(this.LeftDirection);
                    break;
                case ActorAction.Up:
                    ApplyMovement(this.Home);
                    UpdateMovementAnimation(this.Home);
                    UpdateMovementState(this.LeftDirection);
                    CheckSurroundings(this.LeftDirection);
                    break;
                case ActorAction.BlastRight:
                    Blast(this.DownDirection);
                    if (this.State != ActorState.CrossLadders)
                        ApplyMovement(this.LeftDirection);
                    UpdateMovementState(this.LeftDirection);
                    CheckSurroundings(this.LeftDirection);
                    break;
            }
        }
        // These steps run on every frame that gets past the idle check, whether or not the actor
        // was interactable. FindNextTile and ChooseDirection come last, so Position and Origin2
        // reflect this frame's movement.
        ResolveBrickCrush();
        ApplyTileEffects();
        UpdateMovement();
        RefreshAnimation();
        UpdateTileInteraction();
        Respawn();
        FindNextTile();
        ChooseDirection();
        ++this.FrameCount;
    }

    /// <summary>
    /// The vertical offset matches GetBounds: in the default state a Bungler is drawn 2 pixels
    /// higher and other actors unshifted; in any other state the sprite is drawn 1 pixel lower.
    /// </summary>
    public virtual void Draw(TextSpriteBatch batch)
    {
        if (!IsBusy)
            return;
        if (this.Animation.IsPlaying)
            this.Animation.Draw(batch, new Rectangle());
        if (this.State == default(ActorState))
            this.Sprite.Draw(batch, new Vector2(this.DrawOffset.X, this.DrawOffset.Y - (this.TileType == TileTypes.Bungler ? 2f : 0f)), new Rectangle());
        else
            this.Sprite.Draw(batch, new Vector2(this.DrawOffset.X, DrawOffset.Y + 1f), new Rectangle());
    }

    protected abstract bool CanEnter(TileTypes tileType);

    /// <summary>
    /// SpawnTile becomes the cell under the leading bottom corner, using the left edge when flipped
    /// and otherwise the right edge minus one. Position is then chosen per axis. If both corners
    /// share a cell, that cell is used. If the bounds span more than two cells, the one after the
    /// first is used. Otherwise the cell with the larger overlap wins. Example: cells start at 16
    /// and 32 with TileSize 16, bounds.X is 20 and the frame width is 16. The overlaps are 16 + 16
    /// − 20 = 12 versus 20 + 16 − 32 = 4, so column one is chosen.
    /// </summary>
    protected virtual void FindNextTile()
    {
        Rectangle bounds = GetBounds();
        Rectangle boundingRectangle = this.Sprite.GetCurrentFrameRect();
        this.SpawnTile = GridHelpers.ToGridCell(this.Sprite.Effects == SpriteEffects.FlipHorizontally ? bounds.Left : bounds.Right - 1, bounds.Bottom - 1);
        Point point1 = GridHelpers.ToGridCell(bounds.X + 1, bounds.Y);
        Point point2 = GridHelpers.ToGridCell(bounds.Right, bounds.Bottom);
        int index1;
        int index2;
        if (point1.X == point2.X)
            index1 = point1.X;
        else if (point2.X > point1.X + 1)
            index1 = point1.X + 1;
        else if (GridHelpers.GridCellToPosition(point1.X, point1.Y).X + GridHelpers.TileSize - bounds.X > bounds.X + boundingRectangle.Width - GridHelpers.GridCellToPosition(point2.X, point2.Y).X)
            index1 = point1.X;
        else
            index1 = point2.X;
        if (point1.Y == point2.Y)
            index2 = point1.Y;
        else if (point2.Y > point1.Y + 1)
            index2 = point1.Y + 1;
        else if (GridHelpers.GridCellToPosition(point1.X, point1.Y).Y + GridHelpers.TileSize - bounds.Y > bounds.Y + boundingRectangle.Height - GridHelpers.GridCellToPosition(point2.X, point2.Y).Y)
            index2 = point1.Y;
        else
            index2 = point2.Y;
        this.Position = new Point(index1, index2);
    }

    /// <summary>
    /// Left and Right give a horizontal step and Up gives −1 vertically; Down sets nothing here.
    /// The state can then override this: falling forces (0, 1), Befuddled forces (0, 0), and
    /// crossing ladders, jumping off or idling keeps the action's step.
    /// </summary>
    protected virtual void ChooseDirection()
    {
        int index = 0;
        int num = 0;
        ActorAction action = this.Action;
        switch (action)
        {
            case ActorAction.Left:
                index = -1;
                break;
            case ActorAction.Right:
                index = 1;
                break;
            case ActorAction.Up:
                num = -1;
                break;
        }
        ActorState state = this.State;
        switch (state)
        {
            case ActorState.ClimbLadder:
            case ActorState.ClimbDownLadder:
                // On a ladder the vertical step comes from the climb direction whatever the action
                // is, and a left or right press only clears the horizontal step when CanMoveTo
                // allows the sideways cell in the actor's row.
                num = state == ActorState.ClimbLadder ? -1 : 1;
                if ((this.Action == ActorAction.Left || this.Action == ActorAction.Right) && CanMoveTo(new Point(index, 0)))
                    index = 0;
                break;
            case ActorState.CrossLadders:
            case ActorState.JumpOff:
            case ActorState.Idle:
                break;
            case ActorState.Fall:
            case ActorState.EnterPuzzleFalling:
                index = 0;
                num = 1;
                break;
            default:
                if (state == ActorState.Befuddled)
                {
                    index = 0;
                    num = 0;
                }
                break;
        }
        this.Origin2 = new Point(index, num);
    }

    /// <summary>
    /// The box is built from the sprite's next frame index rather than the current one, using the
    /// same vertical offset rule as Draw. When the sprite is flipped, X is mirrored inside the
    /// tile: DrawOffset.X + TileSize − origin X − frame X − frame width. A null Sprite yields
    /// Rectangle.Empty.
    /// </summary>
    private Rectangle ComputeHitBox()
    {
        int index = this.State == default(ActorState) ? 0 : 1;
        if (this.TileType == TileTypes.Bungler && this.State == default(ActorState))
            index = -2;
        if (this.Sprite == null)
            return Rectangle.Empty;
        int y = this.Sprite.GetNextIndex();
        Rectangle rectangle1 = this.Sprite.GetFrameRect(y);
        float num2 = this.DrawOffset.Y;
        Rectangle rectangle2 = new Rectangle();
        rectangle2.Y = (int)(num2 + this.Sprite.OriginPosition.Y + rectangle1.Y) + index;
        rectangle2.Width = rectangle1.Width;
        rectangle2.Height = rectangle1.Height;
        if (this.Sprite.Effects != SpriteEffects.FlipHorizontally)
            rectangle2.X = (int)(this.DrawOffset.X + this.Sprite.OriginPosition.X + rectangle1.X);
        else
            rectangle2.X = (int)(this.DrawOffset.X + GridHelpers.TileSize - this.Sprite.OriginPosition.X - rectangle1.X - rectangle1.Width);
        return rectangle2;
    }

    /// <summary>
    /// The offset is 1 pixel down outside the default state; in the default state it is 2 up for a
    /// Bungler and 0 otherwise.
    /// </summary>
    public Rectangle GetBounds()
    {
        if (!IsBusy)
            return Rectangle.Empty;
        int offset = 1;
        if (this.State == default(ActorState))
            offset = this.TileType == TileTypes.Bungler ? -2 : 0;
        return this.Sprite.GetBounds(new Vector2(this.DrawOffset.X, this.DrawOffset.Y + offset));
    }

    /// <summary>
    /// This sets only the pixel DrawOffset for the grid cell; Position is rederived from the bounds
    /// later in FindNextTile.
    /// </summary>
    protected void SetPosition(int x, int y)
    {
        this.DrawOffset = GridHelpers.GridCellToPosition(x, y);
    }
}
