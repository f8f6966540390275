using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;

/// <summary>
/// Data class for tiles faced with sprite/texture usage
/// </summary>
class Tile {
	private readonly int[] attributes;
	private readonly int tileIndex;
	private readonly int alternateIndex;
	private List<SpriteAnimation> actors;
	private readonly LodeRunner.Tiles.TileTypes tileType;
	private readonly int tilesPerRow = 17;

	/// <summary>
	/// The attribute array is stored as passed, so later changes by the caller show through.
	/// </summary>
	internal Tile(LodeRunner.Tiles.TileTypes type, int tile, int alt, int[] data) {
		tileType = type;
		tileIndex = tile;
		alternateIndex = alt;
		attributes = data;
	}

	/// <summary>
	/// Replaces the textures of the initialized animations
	/// </summary>
	public void RefreshTextures(Texture2D texture, Texture2D platform) {
		// Animations that are not initialized keep their textures. Having no animations at all is
		// allowed and changes nothing.
		foreach (var image in actors ?? new List<SpriteAnimation>()) {
			if (image.IsInitialized) {
				// Textures are matched by name. An animation using the main sheet gets the new
				// main texture, and every other animation is moved to the platform texture unless
				// it already uses a texture of that name.
				if (image.Texture.Name == texture.Name) {
					image.Texture = texture;
				} else if (image.Texture.Name != platform.Name) {
					image.Texture = platform;
				}
			}
		}
	}

	public bool HasActors => actors?.Count > 0;

	/// <summary>
	/// Provides access to a SpriteAnimation instance to animate tile
	/// </summary>
	/// <param name="name">Named definition</param>
	/// <returns>A new SpriteAnimation object clone with the configured values</returns>
	public SpriteAnimation FindActor(string name) {
		// Having no animations yet is allowed, because the list is only created by the first add.
		// The first case-insensitive name match wins, and null is returned when
		// nothing matches.
		foreach (var image in actors ?? new List<SpriteAnimation>()) {
			if (string.Equals(name, image.Name, System.StringComparison.InvariantCultureIgnoreCase)) {
				return image.Clone();
			}
		}
		return null;
	}

	/// <summary>
	/// Provides access to the first SpriteAnimation instance to animate tile
	/// </summary>
	/// <returns>A new SpriteAnimation object clone with the first configured value</returns>
	public SpriteAnimation GetFirstActor() => GetActor(0);

	/// <summary>
	/// Provides access to the SpriteAnimation instance at the desired index configured for the tile instance
	/// </summary>
	/// <param name="index">Index of the SpriteAnimation configuration</param>
	/// <returns>A new SpriteAnimation object clone with the configured values</returns>
	public SpriteAnimation GetActor(int index) => actors[index].Clone();

	/// <summary>
	/// Configure the animation parameters
	/// </summary>
	public void AddActor(SpriteAnimation animationData) {
		if (actors == null) actors = new List<SpriteAnimation>(); //if null create a new instance, otherwise use existing instance
		actors.Add(animationData);
	}

	/// <summary>
	/// Configure the animation parameters
	/// </summary>
	public void AddActors(SpriteAnimation[] animationData) {
		if (actors == null) actors = new List<SpriteAnimation>(); //if null create a new instance, otherwise use existing instance
		actors.AddRange(animationData);
	}

	/// <summary>
	/// Provides the attribute values of the tile
	/// </summary>
	/// <returns>Sequence of attribute keys and values</returns>
	public IEnumerable<KeyValuePair<int, int>> EnumerateAttributes() {
		// Items write layers 1 and 2 and terrain writes layers 8 to 10; a transporter also resets
		// its link (layers 5 and 6) and channel (layer 7). Actors yield nothing.
		if (IsDiggable) {
			yield return new KeyValuePair<int, int>(1, attributes[0]);
			yield return new KeyValuePair<int, int>(2, attributes[1]);
			if (TileRules.IsSwitchTile(TileType)) {
				yield return new KeyValuePair<int, int>(5, byte.MaxValue);
				yield return new KeyValuePair<int, int>(6, byte.MaxValue);
				yield return new KeyValuePair<int, int>(7, 0);
			}
		}

		if (IsLadder) {
			yield return new KeyValuePair<int, int>(8, attributes[0]);
			yield return new KeyValuePair<int, int>(9, attributes[1]);
			yield return new KeyValuePair<int, int>(10, attributes[2]);
			yield return new KeyValuePair<int, int>(13, 0);
			yield return new KeyValuePair<int, int>(14, 0);
		}
	}

	/// <summary>
	/// Reading these attributes requires the data array to hold at least six values.
	/// </summary>
	public bool IsSolid => attributes[3] != 0;

	/// <summary>
	/// Determine if the tile is terrain (layers 8 to 10)
	/// </summary>
	public bool IsLadder => TileRules.IsEditorOnlyTile(TileType);

	/// <summary>
	/// Determine if the tile is an item, which can sit inside a blastable tile
	/// </summary>
	public bool IsRope => TileRules.IsSpecialTile(TileType);

	/// <summary>
	/// Determine if the tile is an item (layers 1 and 2)
	/// </summary>
	public bool IsDiggable => TileRules.IsSpecialTile(TileType);

	/// <summary>
	/// Determine if the tile is an actor, kept in the level's start records
	/// </summary>
	public bool IsHiddenLadder => TileRules.IsBasicTile(TileType);

	/// <summary>
	/// Determines the bounds of the tile
	/// </summary>
	/// <param name="sprite">Indicates whether to return the sprite (true) or non-sprite (false) tile bounds</param>
	/// <returns>A new rectangle defining the location area</returns>
	public Rectangle GetBounds(bool sprite = false) => ComputeBounds(0, sprite);

	/// <summary>
	/// Determines the bounds of the tile
	/// </summary>
	/// <param name="offset">Apply an index offset, used to account for sprite and non-sprite tile in same grid</param>
	/// <param name="sprite">Indicates whether to return the sprite (true) or non-sprite (false) tile bounds</param>
	/// <returns>A new rectangle defining the location area</returns>
	public Rectangle GetBounds(int offset, bool sprite = false) => ComputeBounds(offset, sprite);

	/// <summary>
	/// Determines the bounds of the tile
	/// </summary>
	/// <param name="offset">Apply an index offset, used to account for sprite and non-sprite tile in same grid</param>
	/// <param name="isSprite">Indicates whether to return the sprite (true) or non-sprite (false) tile bounds</param>
	/// <returns>A new rectangle defining the location area</returns>
	private Rectangle ComputeBounds(int offset, bool isSprite) {
		Rectangle result;
		// A positive offset is applied one less than given, so offsets 0 and 1 both land on the
		// tile's own index. Negative offsets are applied in full.
		int i = tileIndex + offset;
		if (offset > 0) {
			i--;
		}
		// A positive alternate index replaces the computed index for sprite bounds, so the offset
		// is ignored in that case.
		if (isSprite && alternateIndex > 0) {
			i = alternateIndex;
		}
		// Sheet cells are 22 pixels square, 17 per row. For example, index 40 gives column 6 and
		// row 2, so the rectangle starts at (132, 44).
		result = new Rectangle(
			i % tilesPerRow * GridHelpers.TileSize,
			(i / tilesPerRow) * GridHelpers.TileSize,
			GridHelpers.TileSize,
			GridHelpers.TileSize
		);

		return result;
	}

	/// <summary>
	/// Gets the tile type
	/// </summary>
	public LodeRunner.Tiles.TileTypes TileType {
		get { return tileType; }
	}

	/// <summary>
	/// Gets the tile type value
	/// </summary>
	public int TileTypeId => (int)TileType;

	/// <summary>
	/// Gets the fourth attribute value
	/// </summary>
	public int Attribute3 => attributes[3];

	/// <summary>
	/// Gets the fifth attribute value
	/// </summary>
	public int Attribute4 => attributes[4];

	/// <summary>
	/// Gets the sixth attribute value
	/// </summary>
	public int Attribute5 => attributes[5];

	#region Overrides

	/// <summary>
	/// Returns the representation of the tile instance as string
	/// </summary>
	/// <returns>Name of the tile type</returns>
	public override string ToString() {
		return TileType.ToString();
	}
	#endregion
}
