/*
 * Shows two status panels at once, one for JakePeril and one for WesReckless, each with its own
 * count display, score display, portrait and marker row. OnInitialize loads a single layout
 * resource and caches both sets of controls. Every per-type override then branches on the type,
 * updates only the matching set, and ignores any other type. Present and Clear reset both panels
 * together. Present clears only the markers and portraits, while Clear also zeroes the four number
 * displays. Draw adds both marker rows after the base drawing.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using LodeRunner.Tiles;

internal sealed class WesOverlay : TileSprite
{
    /// <summary>
    /// Count displays for each player. Spawn writes them, and only Clear resets them.
    /// </summary>
    private TileMapRenderer _jakeCountDisplay;
    private TileMapRenderer _wesCountDisplay;
    /// <summary>
    /// Score displays, written by Remove and capped at FrameCount2.
    /// </summary>
    private TileMapRenderer _jakeScoreDisplay;
    private TileMapRenderer _wesScoreDisplay;
    private ImageSprite _jakePortrait;
    private ImageSprite _wesPortrait;
    /// <summary>
    /// Screen positions of each player's first marker, read from layout controls.
    /// </summary>
    private Point _jakeMarkerOrigin;
    private Point _wesMarkerOrigin;
    /// <summary>
    /// Marker counts set by Damage and reset by Place, Present and Clear.
    /// </summary>
    private int _jakeMarkerCount;
    private int _wesMarkerCount;

    public WesOverlay(Game game)
        : base(game)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnInitialize()
    {
        // One layout resource contains the controls for both players, and each one is looked up
        // below.
        LoadResource(860);
        _jakeScoreDisplay = GetControl<TileMapRenderer>(Module.p<string>(-1554753502));
        _jakeScoreDisplay.Activated += OnJakeScoreActivated;
        GetControl<Button>(Module.r<string>(-299290542)).Ticked += OnJakeButtonTicked;
        _jakeCountDisplay = GetControl<TileMapRenderer>(Module.r<string>(1280033991));
        _jakePortrait = GetControl<ImageSprite>(Module.p<string>(1807397253));
        _jakePortrait.Texture = Skin;
        _jakeMarkerOrigin = GetControl<ImageSprite>(Module.q<string>(-1004283329)).Location;
        _wesScoreDisplay = GetControl<TileMapRenderer>(Module.q<string>(-1440301302));
        _wesScoreDisplay.Activated += OnWesScoreActivated;
        GetControl<Button>(Module.q<string>(1542518262)).Ticked += OnWesButtonTicked;
        _wesCountDisplay = GetControl<TileMapRenderer>(Module.s<string>(-1988027701));
        _wesPortrait = GetControl<ImageSprite>(Module.p<string>(-2032597930));
        _wesPortrait.Texture = Skin;
        _wesMarkerOrigin = GetControl<ImageSprite>(Module.r<string>(1740873551)).Location;
        // The base initialization runs only after both players' controls are cached and their
        // handlers are attached.
        base.OnInitialize();
    }

    public override void Draw(DrawContext drawContext)
    {
        base.Draw(drawContext);
        for (int i = 0; i < _jakeMarkerCount; i++)
        {
            // Each row steps 11 pixels to the right. A count of 2 from an origin at x = 40 draws
            // markers at x = 40 and 51.
            WesOverlay.DrawWesSprite(drawContext, Skin, new Vector2(_jakeMarkerOrigin.X + i * 11, _jakeMarkerOrigin.Y), BaseFrame, Color.White);
        }
        // The second row uses its own origin and count, so each player's markers are placed
        // independently.
        for (int j = 0; j < _wesMarkerCount; j++)
        {
            WesOverlay.DrawWesSprite(drawContext, Skin, new Vector2(_wesMarkerOrigin.X + j * 11, _wesMarkerOrigin.Y), BaseFrame, Color.White);
        }
    }

    public override void Clear()
    {
        _jakeMarkerCount = 0;
        _jakeCountDisplay.StartIndex = 0;
        _wesCountDisplay.StartIndex = 0;
        _jakeScoreDisplay.StartIndex = 0;
        _wesScoreDisplay.StartIndex = 0;
        _jakePortrait.SourceRect = Rectangle.Empty;
        _wesMarkerCount = 0;
        _wesPortrait.SourceRect = Rectangle.Empty;
    }

    public override void Present()
    {
        // Leaves the count and score displays unchanged, unlike Clear.
        _jakeMarkerCount = 0;
        _jakePortrait.SourceRect = Rectangle.Empty;
        _wesMarkerCount = 0;
        _wesPortrait.SourceRect = Rectangle.Empty;
    }

    public override void Place(TileTypes type)
    {
        // JakePeril goes to the else branch, WesReckless to the inner branch, and any other type
        // returns without changes.
        if (type != TileTypes.JakePeril)
        {
            if (type != TileTypes.WesReckless)
            {
                return;
            }
            _wesMarkerCount = 0;
            _wesPortrait.SourceRect = Rectangle.Empty;
            return;
        }
        else
        {
            _jakeMarkerCount = 0;
            _jakePortrait.SourceRect = Rectangle.Empty;
            return;
        }
    }

    public override void Damage(TileTypes type, int jakePerilCharCount)
    {
        if (type != TileTypes.JakePeril)
        {
            if (type != TileTypes.WesReckless)
            {
                return;
            }
            // The parameter name is shared by both players, but here the value goes to the
            // WesReckless markers.
            _wesMarkerCount = jakePerilCharCount;
            return;
        }
        else
        {
            _jakeMarkerCount = jakePerilCharCount;
            return;
        }
    }

    public override void Remove(TileTypes type, int jakePerilScore)
    {
        if (type != TileTypes.JakePeril)
        {
            if (type != TileTypes.WesReckless)
            {
                return;
            }
            // Uses the same cap as the JakePeril branch. With FrameCount2 = 9, a score of 12 shows
            // 9.
            _wesScoreDisplay.StartIndex = ((jakePerilScore <= FrameCount2) ? jakePerilScore : FrameCount2);
            return;
        }
        else
        {
            _jakeScoreDisplay.StartIndex = ((jakePerilScore <= FrameCount2) ? jakePerilScore : FrameCount2);
            return;
        }
    }

    public override void Spawn(TileTypes type, int jakePerilCount)
    {
        if (type != TileTypes.JakePeril)
        {
            if (type != TileTypes.WesReckless)
            {
                return;
            }
            // The count is written without a cap, unlike the score in Remove.
            _wesCountDisplay.StartIndex = jakePerilCount;
            return;
        }
        else
        {
            _jakeCountDisplay.StartIndex = jakePerilCount;
            return;
        }
    }

    public override void Replace(TileTypes type, TileTypes frame)
    {
        if (type != TileTypes.JakePeril)
        {
            if (type != TileTypes.WesReckless)
            {
                return;
            }
            // The portrait shows the frame that GetFrame returns for the given type.
            _wesPortrait.SourceRect = GetFrame(frame);
            return;
        }
        else
        {
            _jakePortrait.SourceRect = GetFrame(frame);
            return;
        }
    }

    private void OnJakeScoreActivated(object sender, EventArgs e)
    {
        NotifyStopped(TileTypes.JakePeril);
    }

    private void OnJakeButtonTicked(object sender, EventArgs e)
    {
        OnTileRaised(TileTypes.JakePeril);
    }

    private void OnWesScoreActivated(object sender, EventArgs e)
    {
        // Each handler reports the player whose control raised the event, so Jake and Wes events
        // reach the base class tagged separately.
        NotifyStopped(TileTypes.WesReckless);
    }

    private void OnWesButtonTicked(object sender, EventArgs e)
    {
        OnTileRaised(TileTypes.WesReckless);
    }

    internal static void DrawWesSprite(SpriteBatch spriteBatch, Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color)
    {
        spriteBatch.Draw(texture, position, sourceRectangle, color);
    }
}
