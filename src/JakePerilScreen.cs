/*
 * Shows the level state for one character: a removed-tiles map, an added-tiles map, a swapped-tile
 * image and a row of counted tiles. Each update override acts only when its tile type equals
 * ActiveTile, which starts as JakePeril. Once ActiveTile is set to another type, the screen
 * follows that type instead. Clicks and trigger activations still raise events for JakePeril,
 * whatever ActiveTile holds.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal sealed class JakePerilScreen : LevelScreenBase
{
	private LevelTileMap addedTilesMap;

	private LevelTileMap removedTilesMap;

	private ImageBox swappedTileImage;

	/// <summary>
	/// This is the filter for every update override below. Changing it through ActiveTile redirects
	/// those overrides but not the event handlers.
	/// </summary>
	private LodeRunner.Tiles.TileTypes activeTile = LodeRunner.Tiles.TileTypes.JakePeril;

	private Point countOrigin;

	private int tileCount;

	public JakePerilScreen(Game game) : base(game)
	{
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	protected override void LoadContent()
	{
		// The layout is loaded before the lookups that follow. base.LoadContent runs after all
		// handlers are attached.
		LoadLayout(850);
		removedTilesMap = GetControl<LevelTileMap>(Module.o<string>(1528279579));
		addedTilesMap = GetControl<LevelTileMap>(Module.r<string>(-961031857));
		GetControl<ImageWidget>(Module.p<string>(-29110759)).Activated2 += OnTriggerActivated;
		swappedTileImage = GetControl<ImageBox>(Module.q<string>(288313699));
		swappedTileImage.Texture = TilesTexture;
		removedTilesMap.Clicked += OnRemovedTilesClicked;
		countOrigin = GetControl<ImageBox>(Module.n<string>(-1817609360)).Location;
		base.LoadContent();
	}

	public override void Draw(TextSpriteBatch spriteBatch)
	{
		base.Draw(spriteBatch);
		// The row is drawn after the base layout. Tile i sits at countOrigin.X + 11 * i, so a
		// count of 2 puts tiles at offsets 0 and 11, and a count of zero draws none.
		for (int i = 0; i < tileCount; i++)
		{
			DrawTile(spriteBatch, TilesTexture, new Vector2(countOrigin.X + i * 11, countOrigin.Y), FallbackBounds, Color.White);
		}
	}

	public override void ResetLevel()
	{
		tileCount = 0;
		removedTilesMap.Level = 0;
		addedTilesMap.Level = 0;
		swappedTileImage.SourceBounds = Rectangle.Empty;
	}

	public override void Redraw()
	{
		// Has the same effect as RedrawTile for the current ActiveTile: it clears the count and
		// the swapped image but keeps both maps' levels.
		RedrawTile(ActiveTile);
	}

	public override void RedrawTile(LodeRunner.Tiles.TileTypes tileType)
	{
		if (tileType == ActiveTile)
		{
			tileCount = 0;
			swappedTileImage.SourceBounds = Rectangle.Empty;
		}
	}

	public override void SetTileCount(LodeRunner.Tiles.TileTypes tileType, int count)
	{
		if (tileType == ActiveTile)
		{
			tileCount = count;
		}
	}

	public override void RemoveTiles(LodeRunner.Tiles.TileTypes tileType, int count)
	{
		if (tileType == ActiveTile)
		{
			// The count is capped at MaxTileCount, whereas AddTiles stores its count uncapped.
			removedTilesMap.Level = ((count > MaxTileCount) ? MaxTileCount : count);
		}
	}

	public override void AddTiles(LodeRunner.Tiles.TileTypes tileType, int count)
	{
		if (tileType == ActiveTile)
		{
			addedTilesMap.Level = count;
		}
	}

	public override void SwapTiles(LodeRunner.Tiles.TileTypes tileType, LodeRunner.Tiles.TileTypes newTile)
	{
		if (tileType == ActiveTile)
		{
			swappedTileImage.SourceBounds = GetTileBounds(newTile);
		}
	}

	public LodeRunner.Tiles.TileTypes ActiveTile
	{
		get
		{
			return activeTile;
		}
		set
		{
			activeTile = value;
		}
	}

	private void OnRemovedTilesClicked(object sender, EventArgs e)
	{
		RaiseTileChanged(LodeRunner.Tiles.TileTypes.JakePeril);
	}

	private void OnTriggerActivated(object sender, EventArgs e)
	{
		RaiseTileTriggered(LodeRunner.Tiles.TileTypes.JakePeril);
	}

	internal static void DrawTile(SpriteBatch spriteBatch, Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color)
	{
		spriteBatch.Draw(texture, position, sourceRectangle, color);
	}
}
