/*
 * Shows one player's status panel for the tile type in TileType, which defaults to JakePeril.
 * OnInitialize loads a layout resource and caches its controls, so it must run before any other
 * member touches them. The base class then drives the panel through Place, Damage, Remove, Spawn
 * and Replace, and each of these ignores calls for any other type. Draw adds a row of marker
 * sprites after the base drawing, one for each unit of the count that Damage last set.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using LodeRunner.Tiles;

internal sealed class JakeOverlay : TileSprite
{
    /// <summary>
    /// Its StartIndex shows the count that Spawn passes in.
    /// </summary>
    private TileMapRenderer _countDisplay;
    /// <summary>
    /// Its StartIndex shows the score that Remove passes in, capped at FrameCount2.
    /// </summary>
    private TileMapRenderer _scoreDisplay;
    private ImageSprite _portrait;
    /// <summary>
    /// Screen position of the first marker, taken from a layout control so that the row follows the
    /// layout.
    /// </summary>
    private Point _markerOrigin;
    /// <summary>
    /// Number of markers to draw. Damage sets it, and Place and Clear reset it to zero.
    /// </summary>
    private int _markerCount;
    private TileTypes _tileType = TileTypes.JakePeril;

    public JakeOverlay(Game game)
        : base(game)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnInitialize()
    {
        LoadResource(850);
        _scoreDisplay = GetControl<TileMapRenderer>(Module.q<string>(-132247383));
        _scoreDisplay.Activated += OnScoreActivated;
        GetControl<Button>(Module.p<string>(1134967102)).Ticked += OnButtonTicked;
        _countDisplay = GetControl<TileMapRenderer>(Module.s<string>(-1829726970));
        _portrait = GetControl<ImageSprite>(Module.s<string>(-1655585118));
        _portrait.Texture = Skin;
        _markerOrigin = GetControl<ImageSprite>(Module.r<string>(-1185303148)).Location;
        // The base initialization runs only after every control is looked up and every handler is
        // attached.
        base.OnInitialize();
    }

    public override void Draw(DrawContext drawContext)
    {
        base.Draw(drawContext);
        for (int i = 0; i < _markerCount; i++)
        {
            // Markers sit 11 pixels apart. With an origin at (100, 20) and a count of 3, they are
            // drawn at x = 100, 111 and 122.
            JakeOverlay.DrawSprite(drawContext, Skin, new Vector2(_markerOrigin.X + i * 11, _markerOrigin.Y), BaseFrame, Color.White);
        }
    }

    public override void Clear()
    {
        // Unlike Place, this also zeroes both number displays.
        _markerCount = 0;
        _scoreDisplay.StartIndex = 0;
        _countDisplay.StartIndex = 0;
        _portrait.SourceRect = Rectangle.Empty;
    }

    public override void Present()
    {
        // Resets the markers and portrait for whichever type is configured in TileType.
        Place(TileType);
    }

    public override void Place(TileTypes type)
    {
        if (type != TileType)
        {
            return;
        }
        _markerCount = 0;
        _portrait.SourceRect = Rectangle.Empty;
    }

    public override void Damage(TileTypes type, int jakePerilCharCount)
    {
        if (type != TileType)
        {
            return;
        }
        _markerCount = jakePerilCharCount;
    }

    public override void Remove(TileTypes type, int jakePerilScore)
    {
        if (type != TileType)
        {
            return;
        }
        // Scores above FrameCount2 are capped. With FrameCount2 = 5, a score of 7 shows 5.
        _scoreDisplay.StartIndex = ((jakePerilScore <= FrameCount2) ? jakePerilScore : FrameCount2);
    }

    public override void Spawn(TileTypes type, int jakePerilCount)
    {
        if (type != TileType)
        {
            return;
        }
        _countDisplay.StartIndex = jakePerilCount;
    }

    public override void Replace(TileTypes type, TileTypes frame)
    {
        if (type != TileType)
        {
            return;
        }
        _portrait.SourceRect = GetFrame(frame);
    }

    public TileTypes TileType
    {
        get
        {
            return _tileType;
        }
        set
        {
            _tileType = value;
        }
    }

    private void OnScoreActivated(object sender, EventArgs e)
    {
        // Passes JakePeril as a fixed value, not the TileType property.
        NotifyStopped(TileTypes.JakePeril);
    }

    private void OnButtonTicked(object sender, EventArgs e)
    {
        OnTileRaised(TileTypes.JakePeril);
    }

    internal static void DrawSprite(SpriteBatch spriteBatch, Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color)
    {
        spriteBatch.Draw(texture, position, sourceRectangle, color);
    }
}
