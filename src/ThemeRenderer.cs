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
        TileRules.GetRenderer(type).AddActors(animations);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddInternalAnimation(TileTypes type, int frame)
    {
        TileRules.GetRenderer(type).AddActor(SpriteAnimation.Create(type.ToString() + "_INTERNAL", themeTexture, animationRow, frame, 10, 0));
    }

    private void AddSharedAnimations(TileTypes[] types, int firstId, int secondId)
    {
        foreach (var type in types)
        {
            TileRules.GetRenderer(type).AddActors(new SpriteAnimation[] { assetLoader.Load<SpriteAnimation>(firstId, null), assetLoader.Load<SpriteAnimation>(secondId, null) });
            if (TileRules.IsSpecialBlock(type))
            {
                // Only types with an icon get the extra HUD animation, named after the type.
                TileRules.GetRenderer(type).AddActor(SpriteAnimation.Create(type.ToString(), hudTexture, 13, 135, 16, 0));
            }
        }
    }

    private void AddTile(TileTypes type, int first, int second, int value0, int value1, int value2, int value3 = 0, int value4 = 0, int value5 = 0)
    {
        int[] data = new int[] { value0, value1, value2, value3, value4, value5 };
        TileRules.RegisterRenderer(new Tile(type, first, second, data));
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
        TileRules.RegisterRenderer(new Tile(type, first, height, data));
    }

    private void AddSimpleTile(TileTypes type, int first)
    {
        int second = first;
        int[] data = new int[6];
        // Bungler is the one simple tile whose second size is fixed at 257 instead of matching the
        // first, and the one actor with a value: its entry-door number, 0 to 9, in layer 7.
        if (type == TileTypes.Bungler)
        {
            second = 257;
            data = new int[] { 0, 0, 0, 7, 0, 9 };
        }
        TileRules.RegisterRenderer(new Tile(type, first, second, data));
    }

    public ThemeRenderer(Game game) : base(game)
    {
        var services = game.Services;
        services.AddService(typeof(ThemeRenderer), this);
    }

    /// <summary>
    /// Loads the grid-line pixel and the Moss theme, then registers every tile.
    /// </summary>
    protected override void LoadContent()
    {
        pixelTexture = assetLoader.Load<Texture2D>(130, null);
        LoadTheme(WorldTheme.Moss);
        RegisterTiles();
    }

    /// <summary>
    /// One Tile per TileTypes value. Its first two data values are the layer codes that decode to
    /// that value (layers 1 and 2 for items, 8 and 9 for terrain, then the default of layer 10),
    /// then the layer that holds the tile's value and the value's range. Sheet cells are numbers
    /// in the 17-wide grid of the theme's sprite texture.
    /// </summary>
    private void RegisterTiles()
    {
        // Actors: the runners share their sheet cell for both frames; Bungler has its own.
        AddSimpleTile(TileTypes.JakePeril, 1);
        AddSimpleTile(TileTypes.WesReckless, 2);
        AddSimpleTile(TileTypes.JanePeril, 3);
        AddSimpleTile(TileTypes.Digmo, 4);
        AddSimpleTile(TileTypes.Bungler, 5);
        // Items: layers 1 and 2 (TileTypes gives the codes). Transporters hold their channel in
        // layer 7.
        AddTileWithFallback(TileTypes.BefuddlementGas, 17, 0, 1, 1);
        AddTileWithFallback(TileTypes.BefuddlementGasJake, 18, 0, 1, 2);
        AddTileWithFallback(TileTypes.BefuddlementGasWes, 19, 0, 1, 3);
        AddTileWithFallback(TileTypes.BefuddlementGasJane, 20, 0, 1, 4);
        AddTileWithFallback(TileTypes.BefuddlementGasDigmo, 21, 0, 1, 5);
        AddTileWithFallback(TileTypes.Bomb, 22, 0, 2, 1);
        AddTileWithFallback(TileTypes.BombJake, 23, 0, 2, 2);
        AddTileWithFallback(TileTypes.BombWes, 24, 0, 2, 3);
        AddTileWithFallback(TileTypes.BombPreLit, 25, 0, 2, 4);
        AddTileWithFallback(TileTypes.BombJane, 26, 0, 2, 5);
        AddTileWithFallback(TileTypes.BombDigmo, 27, 0, 2, 6);
        AddTileWithFallback(TileTypes.BombRegen, 28, 0, 2, 7);
        AddTileWithFallback(TileTypes.BombRegenJake, 29, 0, 2, 8);
        AddTileWithFallback(TileTypes.BombRegenWes, 30, 0, 2, 9);
        AddTileWithFallback(TileTypes.BombPreLitRegen, 31, 0, 2, 10);
        AddTileWithFallback(TileTypes.BombRegenJane, 32, 0, 2, 11);
        AddTileWithFallback(TileTypes.BombRegenDigmo, 33, 0, 2, 12);
        AddTileWithFallback(TileTypes.BombRegen3D, 34, 0, 2, 13);
        AddTileWithFallback(TileTypes.BombRegen3DJake, 35, 0, 2, 14);
        AddTileWithFallback(TileTypes.BombRegen3DWes, 36, 0, 2, 15);
        AddTileWithFallback(TileTypes.BombRegen3DJane, 37, 0, 2, 16);
        AddTileWithFallback(TileTypes.BombRegen3DDigmo, 38, 0, 2, 17);
        AddTileWithFallback(TileTypes.BombBig, 39, 0, 3, 1);
        AddTileWithFallback(TileTypes.BombBigJake, 40, 0, 3, 2);
        AddTileWithFallback(TileTypes.BombBigWes, 41, 0, 3, 3);
        AddTileWithFallback(TileTypes.BombBigJane, 42, 0, 3, 4);
        AddTileWithFallback(TileTypes.BombBigDigmo, 43, 0, 3, 5);
        AddTileWithFallback(TileTypes.GoldCoin, 44, 0, 4, 1);
        AddTileWithFallback(TileTypes.GoldOre, 45, 0, 4, 2);
        AddTileWithFallback(TileTypes.GoldSkull, 46, 0, 4, 3);
        AddTileWithFallback(TileTypes.GoldIgnot, 47, 0, 4, 4);
        AddTileWithFallback(TileTypes.KeyGreen, 48, 0, 4, 5);
        AddTileWithFallback(TileTypes.KeyOrange, 49, 0, 4, 6);
        AddTileWithFallback(TileTypes.KeyRed, 50, 0, 4, 7);
        AddTileWithFallback(TileTypes.KeyJake, 51, 0, 4, 8);
        AddTileWithFallback(TileTypes.KeyWes, 52, 0, 4, 9);
        AddTileWithFallback(TileTypes.GoldCoinJake, 53, 0, 4, 10);
        AddTileWithFallback(TileTypes.GoldOreJake, 54, 0, 4, 11);
        AddTileWithFallback(TileTypes.GoldSkullJake, 55, 0, 4, 12);
        AddTileWithFallback(TileTypes.GoldIgnotJake, 56, 0, 4, 13);
        AddTileWithFallback(TileTypes.GoldCoinWes, 57, 0, 4, 14);
        AddTileWithFallback(TileTypes.GoldOreWes, 58, 0, 4, 15);
        AddTileWithFallback(TileTypes.GoldSkullWes, 59, 0, 4, 16);
        AddTileWithFallback(TileTypes.GoldIgnotWes, 60, 0, 4, 17);
        AddTileWithFallback(TileTypes.KeyJane, 61, 0, 4, 18);
        AddTileWithFallback(TileTypes.GoldCoinJane, 62, 0, 4, 19);
        AddTileWithFallback(TileTypes.GoldOreJane, 63, 0, 4, 20);
        AddTileWithFallback(TileTypes.GoldSkullJane, 64, 0, 4, 21);
        AddTileWithFallback(TileTypes.GoldIgnotJane, 65, 0, 4, 22);
        AddTileWithFallback(TileTypes.KeyDigmo, 66, 0, 4, 23);
        AddTileWithFallback(TileTypes.GoldCoinDigmo, 67, 0, 4, 24);
        AddTileWithFallback(TileTypes.GoldOreDigmo, 68, 0, 4, 25);
        AddTileWithFallback(TileTypes.GoldSkullDigmo, 69, 0, 4, 26);
        AddTileWithFallback(TileTypes.GoldIgnotDigmo, 70, 0, 4, 27);
        AddTileWithFallback(TileTypes.PickAxe, 71, 0, 5, 1);
        AddTileWithFallback(TileTypes.PickAxeJake, 72, 0, 5, 2);
        AddTileWithFallback(TileTypes.PickAxeWes, 73, 0, 5, 3);
        AddTileWithFallback(TileTypes.PickAxeJane, 74, 0, 5, 4);
        AddTileWithFallback(TileTypes.PickAxeDigmo, 75, 0, 5, 5);
        AddTileWithFallback(TileTypes.Jackhammer, 76, 0, 6, 1);
        AddTileWithFallback(TileTypes.JackhammerJake, 77, 0, 6, 2);
        AddTileWithFallback(TileTypes.JackhammerWes, 78, 0, 6, 3);
        AddTileWithFallback(TileTypes.JackhammerJane, 79, 0, 6, 4);
        AddTileWithFallback(TileTypes.JackhammerDigmo, 80, 0, 6, 5);
        AddTileWithFallback(TileTypes.Transporter, 81, 0, 7, 1, 7, 0, 9);
        AddTileWithFallback(TileTypes.TransporterJake, 82, 0, 7, 2, 7, 0, 9);
        AddTileWithFallback(TileTypes.TransporterWes, 83, 0, 7, 3, 7, 0, 9);
        AddTileWithFallback(TileTypes.TransporterReceiver, 84, 0, 7, 4, 7, 0, 9);
        AddTileWithFallback(TileTypes.TransporterJane, 85, 0, 7, 5, 7, 0, 9);
        AddTileWithFallback(TileTypes.TransporterDigmo, 86, 0, 7, 6, 7, 0, 9);
        AddTileWithFallback(TileTypes.Snare, 87, 0, 8, 1);
        AddTileWithFallback(TileTypes.SnareJake, 88, 0, 8, 2);
        AddTileWithFallback(TileTypes.SnareWes, 89, 0, 8, 3);
        AddTileWithFallback(TileTypes.SnareJane, 90, 0, 8, 4);
        AddTileWithFallback(TileTypes.SnareDigmo, 91, 0, 8, 5);
        AddTileWithFallback(TileTypes.SlimeBucket, 92, 0, 9, 1);
        AddTileWithFallback(TileTypes.SlimeBucketJake, 93, 0, 9, 2);
        AddTileWithFallback(TileTypes.SlimeBucketWes, 94, 0, 9, 3);
        AddTileWithFallback(TileTypes.SlimeBucketJane, 95, 0, 9, 4);
        AddTileWithFallback(TileTypes.SlimeBucketDigmo, 96, 0, 9, 5);
        // Terrain: layers 8 to 10. The tiles that join their neighbours take a block of 30 sheet
        // cells, one per layer-10 variant; exit doors keep their target level in layers 13 and 14,
        // entry doors their number in layer 7.
        AddTile(TileTypes.Blastable, 102, 0, 1, 1, 1);
        AddTile(TileTypes.Solid, 132, 0, 1, 2, 1);
        AddTileWithFallback(TileTypes.Fossil, 162, 0, 1, 3);
        AddTileWithFallback(TileTypes.Stone, 163, 0, 1, 4);
        AddTileWithFallback(TileTypes.EBrick, 164, 0, 1, 5);
        AddTile(TileTypes.Phaze, 165, 0, 1, 6, 1);
        AddTile(TileTypes.PhazeExit, 195, 0, 1, 7, 1);
        AddTile(TileTypes.Goo, 225, 0, 1, 8, 1);
        AddTile(TileTypes.Trapdoor, 255, 0, 1, 9, 1);
        AddTile(TileTypes.LadderBuried, 285, 0, 2, 1, 1);
        AddTile(TileTypes.Hideout, 315, 0, 2, 2, 1);
        AddTile(TileTypes.Liquid, 345, 0, 2, 3, 1);
        AddTileWithFallback(TileTypes.Ladder, 375, 0, 5, 1);
        AddTileWithFallback(TileTypes.LadderExit, 376, 0, 4, 2);
        AddTileWithFallback(TileTypes.InvisibleLadder, 377, 0, 4, 3);
        AddTileWithFallback(TileTypes.HHBar, 378, 0, 4, 4);
        AddTileWithFallback(TileTypes.BombTriggerTimed, 379, 0, 4, 1);
        AddTile(TileTypes.BombTriggerVisible, 380, 0, 5, 1, 1);
        AddTileWithFallback(TileTypes.ExitDoor, 381, 0, 6, 1, 13, 0, 255);
        AddTileWithFallback(TileTypes.ExitDoorAll, 382, 0, 6, 2, 13, 0, 255);
        AddTileWithFallback(TileTypes.ExitToSecret, 383, 0, 6, 3, 13, 0, 255);
        AddTileWithFallback(TileTypes.ExitDoorJake, 384, 0, 6, 4, 13, 0, 255);
        AddTileWithFallback(TileTypes.ExitDoorWes, 385, 0, 6, 5, 13, 0, 255);
        AddTileWithFallback(TileTypes.ExitDoorJane, 386, 0, 6, 6, 13, 0, 255);
        AddTileWithFallback(TileTypes.ExitDoorDigmo, 387, 0, 6, 7, 13, 0, 255);
        AddTileWithFallback(TileTypes.ExitDoorGreen, 388, 0, 7, 1, 13, 0, 255);
        AddTileWithFallback(TileTypes.ExitDoorRed, 389, 0, 7, 2, 13, 0, 255);
        AddTileWithFallback(TileTypes.ExitDoorOrange, 390, 0, 7, 3, 13, 0, 255);
        AddTileWithFallback(TileTypes.BunglerEntryDoor, 391, 0, 8, 1, 7, 0, 9);
        AddTileWithFallback(TileTypes.LegendReturnsEdge, 392, 0, 9, 1);
        // Animations (the game board plays them): the timed power-ups sparkle and the exit doors
        // open, from the sheet's first cells.
        foreach (TileTypes type in System.Enum.GetValues(typeof(TileTypes)))
        {
            if (!TileRules.TryGetRenderer(type, out Tile tile))
                continue;
            if (TileRules.IsTimedPowerup(type))
                AddInternalAnimation(type, 0);
            else if (TileRules.IsExitDoor(type) && type != TileTypes.ExitToSecret)
                AddTypeAnimations(type, 0, 20);
            else if (TileRules.IsAnyBomb(type))
                AddActorAnimations(type, null, null, null);
        }
        // The runners' digging and tools: a brick opens, stays open (the refill's start delay) and
        // refills, and is drilled; the pick-axe's brick falls, lies and crumbles; the rope trap is
        // laid and covered; goo falls, splats and splashes; a phaze block opens. A bomb (above)
        // burns, blasts and grows back.
        AddActorAnimations(TileTypes.Blastable, Module.p<string>(-1657128660));
        TileRules.GetRenderer(TileTypes.Blastable).AddActor(SpriteAnimation.Create(Module.n<string>(-1720924254), themeTexture, animationRow, 0, 10, 150));
        AddActorAnimations(TileTypes.Blastable, "2555aab19aeb3d65844bc8bf1c205c48273acccc35e98c7dc2390dddf435cdc8");
        AddActorAnimations(TileTypes.PickAxe, null, null, null);
        AddActorAnimations(TileTypes.Snare, "DigAni_Dig", "Snare_CoverHole");
        AddActorAnimations(TileTypes.SlimeBucket, null, null, null);
        AddActorAnimations(TileTypes.Phaze, _bn._Bk[-450890866]);
    }

    private void AddActorAnimations(TileTypes type, params string[] names)
    {
        foreach (string name in names)
            TileRules.GetRenderer(type).AddActor(SpriteAnimation.Create(name ?? type.ToString(), themeTexture, animationRow, 0, 10, 0));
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
        for (column = 0; column < GridHelpers.Columns; column++)
        {
            // Each cell gets a line on its left and right edge, so neighbouring cells draw
            // adjacent lines one pixel apart.
            batch.Draw(pixelTexture, new Rectangle(bounds.X + (column * GridHelpers.TileSize), bounds.Y, 1, bounds.Height), Color.White * 0.1f);
            batch.Draw(pixelTexture, new Rectangle(bounds.X + (column * GridHelpers.TileSize) + GridHelpers.TileSize - 1, bounds.Y, 1,
                bounds.Height), Color.White * 0.1f);
        }
        // 16 rows of 22 give 352, the panel height.
        for (row = 0; row < GridHelpers.Rows; row++)
        {
            batch.Draw(pixelTexture, new Rectangle(bounds.X, bounds.Y + (row * GridHelpers.TileSize), bounds.Width, 1),
                Color.White * 0.1f);
            batch.Draw(pixelTexture, new Rectangle(bounds.X, bounds.Y + (row * GridHelpers.TileSize) + GridHelpers.TileSize - 1, bounds.Width, 1),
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
