/*
 * Shows the level state for two characters side by side: JakePeril and WesReckless. Each character
 * has its own removed-tiles map, added-tiles map, swapped-tile image and row of counted tiles.
 * LoadContent binds these controls from the loaded layout and attaches their event handlers. After
 * that, each update override picks the fields to change from the tile type passed in, and ignores
 * any other type. Draw paints the layout first and the count rows on top. Clicks and trigger
 * activations go back out through RaiseTileChanged and RaiseTileTriggered, tagged with the owning
 * character's tile type.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal sealed class DualPerilScreen : LevelScreenBase
{
	private LevelTileMap jakeAddedTilesMap;

	private LevelTileMap wesAddedTilesMap;

	private LevelTileMap jakeRemovedTilesMap;

	private LevelTileMap wesRemovedTilesMap;

	private ImageBox jakeSwappedTileImage;

	private ImageBox wesSwappedTileImage;

	/// <summary>
	/// The screen position where a count row begins. It is copied from a layout image's Location
	/// during LoadContent, and Draw places the first tile there.
	/// </summary>
	private Point jakeCountOrigin;

	private Point wesCountOrigin;

	/// <summary>
	/// The number of tiles Draw repeats in this row. Only SetTileCount sets it, and ResetLevel,
	/// Redraw and RedrawTile set it back to zero.
	/// </summary>
	private int jakeTileCount;

	private int wesTileCount;

	public DualPerilScreen(Game game) : base(game)
	{
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	protected override void LoadContent()
	{
		// The layout is loaded first so the GetControl lookups that follow have controls to find.
		// base.LoadContent runs last, after every handler is attached.
		LoadLayout(860);
		jakeRemovedTilesMap = GetControl<LevelTileMap>(Module.p<string>(1268573629));
		jakeAddedTilesMap = GetControl<LevelTileMap>(Module.n<string>(-1381559117));
		jakeSwappedTileImage = GetControl<ImageBox>(Module.n<string>(954425503));
		GetControl<ImageWidget>(Module.o<string>(-969064609)).Activated2 += OnJakeTriggerActivated;
		wesAddedTilesMap = GetControl<LevelTileMap>(Module.r<string>(476505234));
		GetControl<ImageWidget>(Module.r<string>(-1432519923)).Activated2 += OnWesTriggerActivated;
		wesSwappedTileImage = GetControl<ImageBox>(Module.q<string>(1185340662));
		// Both swapped-tile images draw from the shared tile sheet. SwapTiles later changes only
		// which source rectangle of that sheet is shown.
		wesSwappedTileImage.Texture = TilesTexture;
		wesRemovedTilesMap = GetControl<LevelTileMap>(Module.n<string>(-2024603571));
		wesRemovedTilesMap.Clicked += OnWesRemovedTilesClicked;
		jakeSwappedTileImage.Texture = TilesTexture;
		jakeRemovedTilesMap.Clicked += OnJakeRemovedTilesClicked;
		// Only the Location of these two images is kept, as the start point of each count row.
		jakeCountOrigin = GetControl<ImageBox>(Module.r<string>(157655760)).Location;
		wesCountOrigin = GetControl<ImageBox>(Module.n<string>(-1987617093)).Location;
		base.LoadContent();
	}

	public override void Draw(TextSpriteBatch spriteBatch)
	{
		// The counters are drawn after the base so they appear over the layout.
		base.Draw(spriteBatch);
		// Each tile sits 11 pixels to the right of the previous one on the same Y. With a count of
		// 3 and an origin X of 100, tiles land at X 100, 111 and 122. A count of zero or less
		// draws nothing.
		int num = 0;
		while (num < jakeTileCount)
		{
			DrawTile(spriteBatch, TilesTexture, new Vector2(jakeCountOrigin.X + num * 11, jakeCountOrigin.Y), FallbackBounds, Color.White);
			num++;
		}
		int num2 = 0;
		while (num2 < wesTileCount)
		{
			DrawTile(spriteBatch, TilesTexture, new Vector2(wesCountOrigin.X + num2 * 11, wesCountOrigin.Y), FallbackBounds, Color.White);
			num2++;
		}
	}

	public override void ResetLevel()
	{
		// This is a full reset: it clears both counts, sets all four maps' Level to zero, and
		// hides both swapped tiles by giving them an empty source rectangle.
		jakeTileCount = 0;
		jakeRemovedTilesMap.Level = 0;
		jakeAddedTilesMap.Level = 0;
		jakeSwappedTileImage.SourceBounds = Rectangle.Empty;
		wesTileCount = 0;
		wesRemovedTilesMap.Level = 0;
		wesAddedTilesMap.Level = 0;
		wesSwappedTileImage.SourceBounds = Rectangle.Empty;
	}

	public override void Redraw()
	{
		// Unlike ResetLevel, this leaves all four maps' Level values as they are. It clears only
		// the counts and the swapped images.
		jakeTileCount = 0;
		jakeSwappedTileImage.SourceBounds = Rectangle.Empty;
		wesTileCount = 0;
		wesSwappedTileImage.SourceBounds = Rectangle.Empty;
	}

	public override void RedrawTile(LodeRunner.Tiles.TileTypes tileType)
	{
		// Only the matching character is cleared. Any other tile type leaves both sides unchanged.
		if (tileType == LodeRunner.Tiles.TileTypes.JakePeril)
		{
			jakeTileCount = 0;
			jakeSwappedTileImage.SourceBounds = Rectangle.Empty;
			return;
		}
		if (tileType == LodeRunner.Tiles.TileTypes.WesReckless)
		{
			wesTileCount = 0;
			wesSwappedTileImage.SourceBounds = Rectangle.Empty;
		}
	}

	public override void SetTileCount(LodeRunner.Tiles.TileTypes tileType, int count)
	{
		if (tileType == LodeRunner.Tiles.TileTypes.JakePeril)
		{
			jakeTileCount = count;
			return;
		}
		if (tileType == LodeRunner.Tiles.TileTypes.WesReckless)
		{
			wesTileCount = count;
		}
	}

	public override void RemoveTiles(LodeRunner.Tiles.TileTypes tileType, int count)
	{
		if (tileType == LodeRunner.Tiles.TileTypes.JakePeril)
		{
			// The removed count is capped at MaxTileCount, so any larger count shows as the
			// maximum. Smaller values, including zero and negatives, pass through as given.
			jakeRemovedTilesMap.Level = ((count > MaxTileCount) ? MaxTileCount : count);
			return;
		}
		if (tileType == LodeRunner.Tiles.TileTypes.WesReckless)
		{
			wesRemovedTilesMap.Level = ((count > MaxTileCount) ? MaxTileCount : count);
		}
	}

	public override void AddTiles(LodeRunner.Tiles.TileTypes tileType, int count)
	{
		if (tileType == LodeRunner.Tiles.TileTypes.JakePeril)
		{
			// The added count is stored as given, without the cap that RemoveTiles applies.
			jakeAddedTilesMap.Level = count;
			return;
		}
		if (tileType == LodeRunner.Tiles.TileTypes.WesReckless)
		{
			wesAddedTilesMap.Level = count;
		}
	}

	public override void SwapTiles(LodeRunner.Tiles.TileTypes tileType, LodeRunner.Tiles.TileTypes newTile)
	{
		if (tileType == LodeRunner.Tiles.TileTypes.JakePeril)
		{
			// GetTileBounds picks the region of the tile sheet for newTile, and the image then
			// shows that region.
			jakeSwappedTileImage.SourceBounds = GetTileBounds(newTile);
			return;
		}
		if (tileType == LodeRunner.Tiles.TileTypes.WesReckless)
		{
			wesSwappedTileImage.SourceBounds = GetTileBounds(newTile);
		}
	}

	/// <summary>
	/// Each map's Clicked event reports a tile change for the character that owns that map.
	/// </summary>
	private void OnJakeRemovedTilesClicked(object sender, EventArgs e)
	{
		RaiseTileChanged(LodeRunner.Tiles.TileTypes.JakePeril);
	}

	private void OnJakeTriggerActivated(object sender, EventArgs e)
	{
		RaiseTileTriggered(LodeRunner.Tiles.TileTypes.JakePeril);
	}

	private void OnWesRemovedTilesClicked(object sender, EventArgs e)
	{
		RaiseTileChanged(LodeRunner.Tiles.TileTypes.WesReckless);
	}

	private void OnWesTriggerActivated(object sender, EventArgs e)
	{
		RaiseTileTriggered(LodeRunner.Tiles.TileTypes.WesReckless);
	}

	/// <summary>
	/// A thin wrapper over SpriteBatch.Draw that passes a position, an optional source rectangle
	/// and a tint.
	/// </summary>
	internal static void DrawTile(SpriteBatch spriteBatch, Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color)
	{
		spriteBatch.Draw(texture, position, sourceRectangle, color);
	}
}
