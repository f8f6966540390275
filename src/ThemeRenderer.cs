using System.Runtime.CompilerServices;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using LodeRunner.Tiles;

/// <summary>
/// Game component that owns the theme textures; it registers itself as a service and never updates
/// or draws on its own, so callers invoke DrawGrid and LoadTheme directly.
/// </summary>
class ThemeRenderer : DrawableGameComponent {
    private AssetLoader assetLoader;
    private Texture2D pixelTexture;
    private int variantIndex;
    private ThemeRenderer.WorldTheme theme;
    private readonly int animationRow = 26;
    public Texture2D spriteTexture;
    public Texture2D hudTexture;
    public Texture2D themeTexture;
    private readonly Texture2D[] backgroundTextures = new Texture2D[4];

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddTypeAnimations(TileTypes type, int typeFrame, int backgroundFrame) {
        var animations = new SpriteAnimation[] {
            SpriteAnimation.Create(string.Format("TYPE_{0}", type), themeTexture, animationRow, typeFrame, 20, 0),
            SpriteAnimation.Create(string.Format("BACKGROUND_{0}", type), themeTexture, animationRow, backgroundFrame, 20, 0)
        };
        // The type animation plays over frames 15 to 16 and the background one over 15 to 20.
        animations[0].SetRange(15, 16);
        animations[1].SetRange(15, 20);
        TileRules.GetTile(type).AddActors(animations);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddInternalAnimation(TileTypes type, int frame)
    {
        TileRules.GetTile(type).AddActor(SpriteAnimation.Create(type.ToString() + "_INTERNAL", themeTexture, animationRow, frame, 10, 0));
    }

    private void AddSharedAnimations(TileTypes[] types, int firstId, int secondId)
    {
        foreach (var type in types)
        {
            TileRules.GetTile(type).AddActors(new SpriteAnimation[] { assetLoader.Load<SpriteAnimation>(firstId, null), assetLoader.Load<SpriteAnimation>(secondId, null) });
            if (TileRules.HasIcon(type))
            {
                // Only types with an icon get the extra HUD animation, named after the type.
                TileRules.GetTile(type).AddActor(SpriteAnimation.Create(type.ToString(), hudTexture, 13, 135, 16, 0));
            }
        }
    }

    private void AddTile(TileTypes type, int first, int second, int value0, int value1, int value2, int value3 = 0, int value4 = 0, int value5 = 0)
    {
        int[] data = new int[] { value0, value1, value2, value3, value4, value5 };
        TileRules.Register(new Tile(type, first, second, data));
    }

    private void AddTileWithFallback(TileTypes type, int first, int second, int value0, int value1, int value3 = 0, int value4 = 0, int value5 = 0)
    {
        // A zero second size falls back to the first, giving a square tile.
        var height = second;
        if (second == 0)
        {
            height = first;
        }
        // The third data value is always zero for tiles registered this way.
        int[] data = new int[] { value0, value1, 0, value3, value4, value5 };
        TileRules.Register(new Tile(type, first, height, data));
    }

    private void AddSimpleTile(TileTypes type, int first)
    {
        int second = first;
        // Bungler is the one simple tile whose second size is fixed at 257 instead of matching the
        // first.
        if (type == TileTypes.Bungler)
        {
            second = 257;
        }
        int[] data = { 0, 0, 0, 7, 0, 9 };
        TileRules.Register(new Tile(type, first, second, data));
    }

    public ThemeRenderer(Game game) : base(game)
    {
        var services = game.Services;
        services.AddService(typeof(ThemeRenderer), this);
    }

    public override void Initialize()
    {
        DrawOrder = 9; // Set draw order
        assetLoader = (AssetLoader)Game.Services.GetService(typeof(AssetLoader)); // Asset loader service
        Enabled = false; // We don't need this instance of the component to update
        Visible = false; // Nor do we it to render
        base.Initialize(); // Invoke the base
    }

    /// <summary>
    /// Draws the four background panels and, when enabled,
    /// a faint grid over the board.
    /// </summary>
    /// <param name="batch">The sprite batch to draw with</param>
    /// <param name="showGrid">Draws the grid even when the setting is off</param>
    public void DrawGrid(TextSpriteBatch batch, bool showGrid = false)
    {
        var bounds = GridHelpers.BoardBounds;
        var panel = 0;
        while (panel <= 3)
        {
            // Four panels 154 wide sit side by side, covering 616 pixels, the same width as 28
            // columns of 22.
            DrawTile(batch, panel, new Vector2(bounds.X + (panel * 154), bounds.Y), new Rectangle(0, 0, 154, 352));
            panel++;
        }
        // The grid is drawn when the setting is on or the caller forces it; otherwise only panels
        // are drawn.
        if (!(SettingsStore.UseLoadingFlag || showGrid))
            return;
        int column, row;
        for (column = 0; column < 28; column++)
        {
            // Each cell gets a line on its left and right edge, so neighbouring cells draw
            // adjacent lines one pixel apart.
            batch.Draw(pixelTexture, new Rectangle(bounds.X + (column * 22), bounds.Y, 1, bounds.Height), Color.White * 0.1f);
            batch.Draw(pixelTexture, new Rectangle(bounds.X + (column * 22) + 22 - 1, bounds.Y, 1,
                bounds.Height), Color.White * 0.1f);
        }
        // 16 rows of 22 give 352, the panel height.
        for (row = 0; row < 16; row++)
        {
            batch.Draw(pixelTexture, new Rectangle(bounds.X, bounds.Y + (row * 22), bounds.Width, 1),
                Color.White * 0.1f);
            batch.Draw(pixelTexture, new Rectangle(bounds.X, bounds.Y + (row * 22) + 22 - 1, bounds.Width, 1),
                Color.White * 0.1f);
        }
    }

    /// <summary>
    /// Loads the background textures of a theme and, optionally,
    /// its tile textures.
    /// </summary>
    /// <param name="variant">Background variant number</param>
    /// <param name="loadTileTextures">Also loads the tile, icon and sprite textures</param>
    public void LoadTheme(WorldTheme worldTheme, int variant = 4, bool loadTileTextures = true)
    {
        Theme = worldTheme;
        VariantIndex = variant;
        // Tile, icon and sprite ids derive from the enum value even for Secret, MSDOS and
        // Commodore64, e.g. Lava gives 2600, so sprites load from 2610 and HUD from 2620.
        var baseId = (short)Theme + 2000;
        for (var index = 0; index < 4; index++)
            backgroundTextures[index] = assetLoader.Load<Texture2D>(GetThemeOffset(Theme) + 30 + VariantIndex + index, null);
        if (!loadTileTextures)
            return;
        // Releases the previous theme texture before replacing it, so repeated loads do not keep
        // old textures alive.
        assetLoader.Unload(themeTexture);
        spriteTexture = assetLoader.Load<Texture2D>(baseId + 10, null);
        hudTexture = assetLoader.Load<Texture2D>(baseId + 20, null);
        themeTexture = assetLoader.Load<Texture2D>(870, new SpriteOptions() { ThemeOffset = GetThemeOffset(Theme) });
        // Tile rules keep their own texture references and must be refreshed after both textures
        // are replaced.
        TileRules.RefreshTextures(themeTexture, hudTexture);
    }

    /// <summary>
    /// Draws one of the background textures.
    /// </summary>
    /// <param name="batch">The sprite batch to draw with</param>
    /// <param name="index">Background panel number</param>
    /// <param name="position">Where the panel is drawn</param>
    /// <param name="source">The part of the texture to draw</param>
    public void DrawTile(TextSpriteBatch batch, int index, Vector2 position, Rectangle source)
    {
        batch.Draw(backgroundTextures[index], position, source, Color.White);
    }

    public int VariantIndex
    {
        get
        {
            return this.variantIndex;
        }
        private set
        {
            this.variantIndex = value;
        }
    }

    public ThemeRenderer.WorldTheme Theme
    {
        get
        {
            return this.theme;
        }
        private set
        {
            this.theme = value;
        }
    }

    /// <summary>
    /// Secret, MSDOS and Commodore64 share offset 3200; every other theme maps to its enum value
    /// plus 2000.
    /// </summary>
    public static int GetThemeOffset(ThemeRenderer.WorldTheme worldTheme)
    {
        switch (worldTheme)
        {
            case WorldTheme.Secret:
            case WorldTheme.MSDOS:
            case WorldTheme.Commodore64:
                return 3200;
            default:
                return (short)worldTheme + 2000;
        }
    }

    /// <summary>
    /// Values step by 100 so each theme owns a block of asset ids; Lava and Phosphorous are listed
    /// out of numeric order but keep their values.
    /// </summary>
    public enum WorldTheme : short
    {
        Moss = 0,
        Fungus = 100,
        Ancient = 200,
        Crystal = 300,
        Ice = 400,
        Fossil = 500,
        Phosphorous = 700,
        Lava = 600,
        Dark = 800,
        Industrial = 900,
        Astral = 1000,
        Reef = 1100,
        Secret = 1200,
        MSDOS = 1300,
        Commodore64 = 1400
    }
}
