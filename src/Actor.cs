/*
 * Holds the shared per-frame logic for grid-based actors. A factory picks a subclass from a tile's
 * type, and each Update turns the current Command into one offset vector that drives movement,
 * hanging-bar handling and blasting, then runs a fixed chain of follow-up steps. DrawOffset holds
 * the pixel origin the sprite is drawn at and Position holds the grid cell. AlignToTiles derives
 * Position from the collision box each frame, while SnapToSide goes the other way, shifting
 * DrawOffset so one sprite edge meets a pixel line.
 */
#nullable enable
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;

internal abstract partial class Actor
{
    public Actor(Game game, TileMap map, TileInfo2 tile)
    {
        AssetLoader = game.Services.GetService<ContentLoader2>();
        Level = game.Services.GetService<LevelScreen>();
        Audio = game.Services.GetService<AudioManager>();
        configService = game.Services.GetService<InputManager>();
        Map = map;
        // Actors refers to the level's guards list itself, and actorIndex is that list's count
        // when this actor is constructed.
        Actors = Level.guards;
        actorIndex = Actors.Count;
        State = ActorState.None;
        CurrentTile = tile;
        InitialPosition = new((int)tile._Ln, (int)tile._se);
        Position = InitialPosition;
        NextTile = InitialPosition;
        Snapshot = AssetLoader._zgA<SpriteAnimator>(6002, new LoadOptions { _qc = true }).Clone();
    }

    /// <summary>
    /// Bungler tiles are tested first, so they never reach the IsSolidBasicTile check, and a tile
    /// that matches neither case throws ArgumentException.
    /// </summary>
    public static Actor Create(Game game, TileMap map, TileInfo2 tile)
    {
        if (tile._D2 == TileTypes.Bungler) return new BunglerActor(game, map, tile);
        if (TileRegistry.IsSolidBasicTile(tile._D2)) return new RunnerCharacter(game, map, tile);
        throw new ArgumentException();
    }

    public void Die()
    {
        // IsInPlay is set before EnterTrapState so Update, Draw and GetCollisionBox stop skipping
        // this actor.
        IsInPlay = true;
        EnterTrapState();
    }

    public virtual void Update()
    {
        // Actors with IsInPlay false skip the whole frame, and Draw and GetCollisionBox skip them
        // the same way.
        if (!IsInPlay) return;
        Body!.Update2();
        if (Snapshot!.Stopped) Snapshot.Update2();
        // An idle actor whose body animation has a zero cycle count and is not running stops here,
        // skipping gravity, commands and every later step, and FrameCount does not advance.
        if ((State == ActorState.Idle || State == ActorState.IdleStraight) && Body.CycleCountValue == 0 && !Body.IsRunning) return;
        ApplyGravity();
        if (CanMoveTo())
        {
            // Each command maps to one offset: Left (-1,0), Right (1,0), Up (0,-1), Down (0,1),
            // and LeftEdge (0,0) for no move. The same offset goes to MoveTo, ApplyMovement and
            // UpdateHangingBar, though the call order differs per case.
            switch (Command)
            {
                case ActorCommand.None:
                    MoveTo(LeftEdge);
                    ApplyMovement(LeftEdge);
                    UpdateHangingBar(LeftEdge);
                    // Standing idle on an HHBar tile releases the bar in the direction derived
                    // from the sprite's horizontal flip.
                    if ((State == ActorState.Idle || State == ActorState.IdleStraight) && Map!.GetTileAt(Position.X, Position.Y) == TileTypes.HHBar)
                    {
                        ReleaseHangingBar(GridHelper.ToDirection(Body.Effects));
                    }
                    break;
                case ActorCommand.Left:
                    ApplyMovement(HomePoint);
                    MoveTo(HomePoint);
                    UpdateHangingBar(HomePoint);
                    break;
                case ActorCommand.Down:
                    UpdateHangingBar(MoveDown);
                    MoveTo(MoveDown);
                    OnStep(MoveDown);
                    ApplyMovement(LeftEdge);
                    break;
                case ActorCommand.Right:
                    ApplyMovement(LeftDirection);
                    MoveTo(LeftDirection);
                    UpdateHangingBar(LeftDirection);
                    break;
                case ActorCommand.BlastLeft:
                    BlastAt(HomePoint);
                    // Blasting acts on the side offset, then continues with the zero offset,
                    // skipping MoveTo while crossing ladders.
                    if (State != ActorState.CrossLadders) MoveTo(LeftEdge);
                    ApplyMovement(LeftEdge);
                    UpdateHangingBar(LeftEdge);
                    break;
                case ActorCommand.Up:
                    MoveTo(HomePosition);
                    OnStep(HomePosition);
                    ApplyMovement(LeftEdge);
                    UpdateHangingBar(LeftEdge);
                    break;
                case ActorCommand.BlastRight:
                    BlastAt(LeftDirection);
                    if (State != ActorState.CrossLadders) MoveTo(LeftEdge);
                    ApplyMovement(LeftEdge);
                    UpdateHangingBar(LeftEdge);
                    break;
            }
        }
        // These steps run whenever the idle early return was not taken, even when CanMoveTo
        // refused movement.
        _fI();
        CheckBurial();
        UpdateMovement();
        ApplyFacing();
        ResolveTileInteractions();
        HandleFall();
        AlignToTiles();
        ComputeDirection();
        FrameCount++;
    }

    public virtual void Draw(DrawContext context)
    {
        if (!IsInPlay) return;
        if (Snapshot!.Stopped) Snapshot.Draw(context, default);
        // When State has its default value, Bungler tiles are drawn 2 pixels higher and others are
        // unshifted; any other state is drawn 1 pixel lower. GetCollisionBox and GetHitBox use the
        // same offsets, so change them together.
        if (State == default)
        {
            Body!.DrawAt(context, new(DrawOffset.X, DrawOffset.Y - (CurrentTileType == TileTypes.Bungler ? 2 : 0)), default);
        }
        else
        {
            Body!.DrawAt(context, new(DrawOffset.X, DrawOffset.Y + 1f), default);
        }
    }

    protected virtual void AlignToTiles()
    {
        var box = GetCollisionBox();
        Rectangle frame = Body!.GetCurrentFrameRect();
        // InitialPosition becomes the cell under the front bottom pixel, which is the box's left
        // column when flipped horizontally and otherwise its right column (Right - 1).
        InitialPosition = GridHelper.PixelToCell(Body.Effects == SpriteEffects.FlipHorizontally ? box.Left : (box.Right - 1), box.Bottom - 1);
        Point first = GridHelper.PixelToCell(box.X + 1, box.Y);
        Point last = GridHelper.PixelToCell(box.Right, box.Bottom);
        int cellX;
        int cellY;
        // Each axis picks one cell: the only one if the box sits in a single cell, the second if
        // it spans three or more, and if it spans exactly two, the one holding more of the box,
        // with ties going to last. For example, with cell origins 0 and 22, box.X 15 and frame
        // width 10, first holds 22-15=7 pixels and last holds 15+10-22=3, so first wins.
        if (first.X == last.X)
        {
            cellX = first.X;
        }
        else if (last.X > first.X + 1)
        {
            cellX = first.X + 1;
        }
        else if (GridHelper.CellToPixel(first.X, first.Y).X + 22f - box.X > box.X + frame.Width - GridHelper.CellToPixel(last.X, last.Y).X)
        {
            cellX = first.X;
        }
        else
        {
            cellX = last.X;
        }

        if (first.Y == last.Y)
        {
            cellY = first.Y;
        }
        else if (last.Y > first.Y + 1)
        {
            cellY = first.Y + 1;
        }
        else if (GridHelper.CellToPixel(first.X, first.Y).Y + 22f - box.Y > box.Y + frame.Height - GridHelper.CellToPixel(last.X, last.Y).Y)
        {
            cellY = first.Y;
        }
        else
        {
            cellY = last.Y;
        }
        Position = new(cellX, cellY);
    }

    protected virtual void ComputeDirection()
    {
        // dx comes only from Left and Right, and dy only from Up, so Down and the blast commands
        // leave both at zero.
        int dx = 0;
        int dy = 0;
        switch (Command)
        {
            case ActorCommand.Left:
                dx = -1;
                break;
            case ActorCommand.Right:
                dx = 1;
                break;
            case ActorCommand.Up:
                dy = -1;
                break;
        }

        // CrossLadders, JumpOff and Idle keep the command vector, falling states point straight
        // down, and Befuddled gets (0,0). Ladder climbs keep dx, every other state clears it, and
        // all of these then get dy -1 for ClimbLadder or 1 otherwise.
        switch (State)
        {
            case ActorState.CrossLadders:
            case ActorState.JumpOff:
            case ActorState.Idle:
                Direction = new(dx, dy);
                return;
            case ActorState.Fall:
            case ActorState.EnterPuzzleFalling:
                Direction = new(0, 1);
                return;
            case ActorState.Befuddled:
                Direction = new(0, 0);
                return;
            case ActorState.ClimbLadder:
            case ActorState.ClimbDownLadder:
                break;
            default:
                dx = 0;
                break;
        }

        // For example, ClimbDownLadder with Command Right reaches this point as dx 1 and leaves it
        // as (1,1) before the sideways check below.
        dy = State == ActorState.ClimbLadder ? -1 : 1;
        if ((Command == ActorCommand.Left || Command == ActorCommand.Right) && CanMoveInto(new(dx, 0)))
        {
            dx = 0;
        }
        Direction = new(dx, dy);
    }

    private Rectangle GetHitBox()
    {
        // The vertical adjustment matches Draw: +1 outside the default state, -2 for Bungler tiles
        // in it, and 0 otherwise.
        int yAdjust = State != default ? 1 : 0;
        if (CurrentTileType == TileTypes.Bungler && State == default) yAdjust = -2;
        if (Body == null) return default;
        // The animator's next frame index is used rather than the current one, so the box
        // describes the frame about to be shown.
        int frameIndex = Body.GetNextIndex();
        Rectangle frame = Body.GetFrameRect(frameIndex);
        float top = DrawOffset.Y;
        Rectangle hitBox = default;
        hitBox.Y = (int)(top + Body.Center.Y + frame.Y) + yAdjust;
        hitBox.Width = frame.Width;
        hitBox.Height = frame.Height;
        // When flipped, the frame is mirrored inside a 22-pixel width. For example, DrawOffset.X
        // 44, Center.X 2, frame.X 3 and width 10 give X 49 unflipped and 44+22-2-3-10=51 flipped.
        if (Body.Effects == SpriteEffects.FlipHorizontally)
        {
            hitBox.X = (int)(DrawOffset.X + 22f - Body.Center.X - frame.X - frame.Width);
        }
        else
        {
            hitBox.X = (int)(DrawOffset.X + Body.Center.X + frame.X);
        }
        return hitBox;
    }

    public Rectangle GetCollisionBox()
    {
        if (!IsInPlay)
        {
            return Rectangle.Empty;
        }

        // These are the same vertical offsets as Draw, so the box lines up with the drawn sprite.
        int yOffset = 1;
        if (State == default)
        {
            yOffset = CurrentTileType == TileTypes.Bungler ? -2 : 0;
        }

        return Body!.GetDrawRectAt(new(DrawOffset.X, DrawOffset.Y + yOffset));
    }

    protected void SetTilePosition(int x, int y)
    {
        // Only DrawOffset moves here; Position keeps its old cell until AlignToTiles recomputes
        // it.
        DrawOffset = GridHelper.CellToPixel(x, y);
    }

    /// <summary>
    /// Solves for DrawOffset so the frame's edge on the given side lands at edge, using the same
    /// Center and frame geometry as GetHitBox, and changes only one axis. Any other side value
    /// leaves DrawOffset untouched. For example, unflipped with Center.X 2, frame.X 3, width 10,
    /// side (1,0) and edge 100, DrawOffset.X becomes 85, so the box spans 90 to 100.
    /// </summary>
    protected void SnapToSide(Point side, float edge)
    {
        Vector2 center = Body!.Center;
        Rectangle frame = Body!.GetCurrentFrameRect();
        if (side == HomePoint)
        {
            if (Body.Effects != SpriteEffects.None)
            {
                DrawOffset.X = edge - (22 + (int)(-center.X) + -frame.X + -frame.Width);
            }
            else
            {
                DrawOffset.X = edge - ((int)center.X + frame.X + frame.Width);
                // Adding the width back turns the right-edge formula into one that puts the box's
                // left edge at edge.
                DrawOffset.X += frame.Width;
            }
            return;
        }

        if (side == LeftDirection)
        {
            if (Body.Effects != SpriteEffects.None)
            {
                DrawOffset.X = edge - (22 + (int)(-center.X) + -frame.X + -frame.Width);
                // Subtracting the width shifts the mirrored frame so its right edge, not its left,
                // lands at edge.
                DrawOffset.X -= frame.Width;
            }
            else
            {
                DrawOffset.X = edge - ((int)center.X + frame.X + frame.Width);
            }
            return;
        }

        if (side == HomePosition)
        {
            DrawOffset.Y = edge - ((int)center.Y + frame.Y);
            return;
        }

        if (side == MoveDown)
        {
            DrawOffset.Y = edge - ((int)center.Y + frame.Y + frame.Height);
        }
    }

    protected abstract bool CanOccupy(TileTypes tileType);

    /// <summary>
    /// These offsets serve as side and direction arguments: LeftEdge is the zero offset meaning no
    /// movement, and the next four are unit steps left, right, up and down.
    /// </summary>
    protected readonly Point LeftEdge = Point.Zero;

    protected readonly Point HomePoint = new(-1, 0);

    protected readonly Point LeftDirection = new(1, 0);

    protected readonly Point HomePosition = new(0, -1);

    protected readonly Point MoveDown = new(0, 1);

    protected ContentLoader2? AssetLoader;

    private readonly InputManager configService;

    protected LevelScreen Level;

    protected AudioManager? Audio;

    protected KeyboardState CurrentKeys;

    protected KeyboardState PreviousKeys;

    protected GamePadState CurrentPad;

    protected GamePadState PreviousPad;

    protected ActorCommand Command;

    protected int FrameCount;

    /// <summary>
    /// The frame rectangles, Center and horizontal flip of this animator drive all box, alignment
    /// and snapping math.
    /// </summary>
    protected internal SpriteAnimator? Body;

    /// <summary>
    /// Snapshot is updated and drawn only while its Stopped flag is set.
    /// </summary>
    protected SpriteAnimator? Snapshot;

    protected ActorState LastState;

    protected TileMap? Map;

    protected TileInfo2? CurrentTile;

    protected List<Actor> Actors;

    protected bool IsActive;

    protected bool IsDisabled;

    protected int Stage;

    protected Point Origin;

    protected Point Position;

    protected Vector2 DrawOffset;

    protected Point Direction;

    protected Point InitialPosition;

    protected Point NextTile;

    private readonly int actorIndex;

    private PlayerIndex controllerIndex;

    private ActorState pendingState;

    private bool isActive;

    private bool isClimbing;

    private bool canAct;

    private bool isDead;

    private bool[] buttonStates = new bool[10];

    protected bool IsEnabled = true;
}
