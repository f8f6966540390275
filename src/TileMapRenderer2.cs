/*
 * Draws biome-specific page textures across the play area, with an optional cell-grid overlay, and
 * registers tile renderers with TileRegistry. LoadTextures derives asset ids from the biome and
 * page; the animator helpers cut SpriteAnimators from the sheet and digit textures it loads, so it
 * must run first.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Runtime.CompilerServices;
using LodeRunner.Tiles;

internal partial class TileMapRenderer2 : DrawableGameComponent
{
	/// <summary>
	/// Values are what matter, not declaration order: each is added to 2000 to form an asset id
	/// base.
	/// </summary>
	public enum Biome : short
	{
		Moss,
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
		Secret = 1200
	}

	private ContentLoader2 contentLoader;

	private Texture2D pixelTexture;

	private readonly Texture2D[] pageTextures = new Texture2D[4];

	private int pageOffset;

	private readonly int frameSize = 26;

	private Biome currentBiome;

	public Texture2D frameTexture;

	public Texture2D digitTexture;

	public Texture2D sheetTexture;

	public int PageOffset
	{
		get
		{
			return pageOffset;
		}
		private set
		{
			pageOffset = value;
		}
	}

	public Biome CurrentBiome
	{
		get
		{
			return currentBiome;
		}
		private set
		{
			currentBiome = value;
		}
	}

	public TileMapRenderer2(Game game)
		: base(game)
	{
		// Lets other components fetch this renderer from Game.Services.
		game.Services.AddService(typeof(TileMapRenderer2), this);
	}

	public override void Initialize()
	{
		DrawOrder = 9;
		// Fetched before base.Initialize because DrawableGameComponent.Initialize calls
		// LoadContent, which needs the loader.
		contentLoader = (ContentLoader2)Game.Services.GetService(typeof(ContentLoader2));
		// Starts inactive and hidden, so the Game neither updates nor draws it until something
		// sets Enabled and Visible.
		Enabled = false;
		Visible = false;
		base.Initialize();
	}

	protected override void LoadContent()
	{
		pixelTexture = contentLoader._zgA<Texture2D>(130);
		// Loads Moss as the starting biome before renderers are set up.
		LoadTextures(Biome.Moss);
		InitializeTileRenderers();
	}

	public void DrawTile(DrawContext drawContext, int pageIndex, Vector2 position, Rectangle sourceRectangle)
	{
		drawContext.Draw(pageTextures[pageIndex], position, sourceRectangle, Color.White);
	}

	public void DrawGrid(DrawContext drawContext, bool forceGrid = false)
	{
		for (int i = 0; i <= 3; i++)
		{
			// Strips sit 154 pixels apart: 4 x 154 = 616 = 28 cells of 22, and 352 = 16 rows of
			// 22.
			DrawTile(drawContext, i, new Vector2(GridHelper.PlayArea.X + i * 154, GridHelper.PlayArea.Y), new Rectangle(0, 0, 154, 352));
		}
		// Non-short-circuit OR: the overlay draws when settings allow it or the caller forces it.
		if (!(SettingsManager.IsAllowed | forceGrid))
		{
			return;
		}
		for (int column = 0; column < 28; column++)
		{
			// Lines at both edges of each cell, at 10% white.
			drawContext.Draw(pixelTexture, new Rectangle(GridHelper.PlayArea.X + column * 22, GridHelper.PlayArea.Y, 1, GridHelper.PlayArea.Height), Color.White * 0.1f);
			drawContext.Draw(pixelTexture, new Rectangle(GridHelper.PlayArea.X + column * 22 + 22 - 1, GridHelper.PlayArea.Y, 1, GridHelper.PlayArea.Height), Color.White * 0.1f);
		}
		for (int row = 0; row < 16; row++)
		{
			drawContext.Draw(pixelTexture, new Rectangle(GridHelper.PlayArea.X, GridHelper.PlayArea.Y + row * 22, GridHelper.PlayArea.Width, 1), Color.White * 0.1f);
			drawContext.Draw(pixelTexture, new Rectangle(GridHelper.PlayArea.X, GridHelper.PlayArea.Y + row * 22 + 22 - 1, GridHelper.PlayArea.Width, 1), Color.White * 0.1f);
		}
	}

	public void LoadTextures(Biome biome, int page = 4, bool reloadSheet = true)
	{
		CurrentBiome = biome;
		PageOffset = page;
		// Same as GetBiomeOffset: Moss gives 2000, so the frame is 2010 and the digits 2020.
		int num = (short)CurrentBiome + 2000;
		for (int i = 0; i <= 3; i++)
		{
			// Moss with the default page 4 loads ids 2034 to 2037.
			pageTextures[i] = contentLoader._zgA<Texture2D>(GetBiomeOffset(CurrentBiome) + 30 + PageOffset + i);
		}
		// Skipping keeps the previous biome's frame, digit and sheet textures; only the pages
		// change.
		if (!reloadSheet)
		{
			return;
		}
		contentLoader._WbA(sheetTexture);
		frameTexture = contentLoader._zgA<Texture2D>(num + 10);
		digitTexture = contentLoader._zgA<Texture2D>(num + 20);
		// Asset 870 for every biome; the biome offset goes in the options instead.
		sheetTexture = contentLoader._zgA<Texture2D>(870, new LoadOptions
		{
			_6g = GetBiomeOffset(CurrentBiome)
		});
		TileRegistry.DrawAllTiles(sheetTexture, digitTexture);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void RegisterAnimatedTile(TileTypes tileType, int firstRow, int secondRow)
	{
		SpriteAnimator[] animators = new SpriteAnimator[2]
		{
			SpriteAnimator.Create(tileType.ToString(), sheetTexture, frameSize, firstRow, 20, 0),
			SpriteAnimator.Create("Tiles/" + tileType.ToString(), sheetTexture, frameSize, secondRow, 20, 0)
		};
		animators[0].SetRange(15, 16);
		animators[1].SetRange(15, 20);
		TileRegistry.GetRenderer(tileType)._wfA(animators);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void RegisterFireAnimation(TileTypes tileType, int row)
	{
		TileRegistry.GetRenderer(tileType)._ix(SpriteAnimator.Create(tileType.ToString() + "_fire", sheetTexture, frameSize, row, 10, 0));
	}

	private void RegisterTile(TileTypes tileType, int id, int variant, int mask0, int mask1, int mask2, int mask3 = 0, int mask4 = 0, int mask5 = 0)
	{
		int[] array = new int[6] { mask0, mask1, mask2, mask3, mask4, mask5 };
		TileRegistry.RegisterRenderer(new TileInfo(tileType, id, variant, array));
	}

	private void RegisterVariantTile(TileTypes tileType, int id, int variant, int mask0, int mask1, int mask3 = 0, int mask4 = 0, int mask5 = 0)
	{
		// Variant 0 means reuse the id: id 5, variant 0 registers variant 5.
		int tileVariant = variant;
		if (variant == 0)
		{
			tileVariant = id;
		}
		// Slot 2 is always 0, unlike RegisterTile.
		int[] array = new int[6] { mask0, mask1, 0, mask3, mask4, mask5 };
		TileRegistry.RegisterRenderer(new TileInfo(tileType, id, tileVariant, array));
	}

	private void RegisterActorTile(TileTypes tileType, int id)
	{
		int item = id;
		int[] masks = new int[6];
		// Only Bungler gets nonzero masks (7, 0, 9 in slots 3 to 5) and a fixed item 257 instead
		// of its id.
		if (tileType == TileTypes.Bungler)
		{
			masks[3] = 7;
			masks[4] = 0;
			masks[5] = 9;
			item = 257;
		}
		TileRegistry.RegisterRenderer(new TileInfo(tileType, id, item, masks));
	}

	private void RegisterSharedAnimations(TileTypes[] tileTypes, int firstAnimationId, int secondAnimationId)
	{
		TileTypes[] array = tileTypes;
		for (int i = 0; i < array.Length; i++)
		{
			TileTypes tileType = array[i];
			TileRegistry.GetRenderer(tileType)._wfA(new SpriteAnimator[2]
			{
				contentLoader._zgA<SpriteAnimator>(firstAnimationId),
				contentLoader._zgA<SpriteAnimator>(secondAnimationId)
			});
			// Special blocks also get an animator cut from digitTexture.
			if (TileRegistry.IsSpecialBlock(tileType))
			{
				TileRegistry.GetRenderer(tileType)._ix(SpriteAnimator.Create(tileType.ToString(), digitTexture, 13, 135, 16, 0));
			}
		}
	}

	public static int GetBiomeOffset(Biome biome)
	{
		// Ice (400) gives 2400.
		return (short)biome + 2000;
	}
}
