using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Base class for entity definitions
/// </summary>
abstract class Entity {
	/// <summary>
	/// Reference to the level
	/// </summary>
	protected Level level;

	/// <summary>
	/// List of available actors
	/// </summary>
	protected IEnumerable<Actor> sources;

	/// <summary>
	/// Sprite animation of the entity
	/// </summary>
	protected SpriteAnimation actor;

	/// <summary>
	/// Position counts grid cells, not pixels.
	/// </summary>
	private Point position;
	private Vector2 velocity;

	/// <summary>
	/// Create a new entity base
	/// </summary>
	/// <param name="game">The level instance</param>
	/// <param name="textures">(Optional) available actors</param>
	public Entity(Level game, IEnumerable<Actor> textures) {
		// The texture list may be null, since it is optional.
		level = game;
		sources = textures;
	}

	/// <summary>
	/// Reference to the tile type
	/// </summary>
	/// <remarks>Allows inheriting classes to override the value</remarks>
	public abstract LodeRunner.Tiles.TileTypes TileType { get; }

	/// <summary>
	/// Update the entity state
	/// </summary>
	/// <param name="gameTime">Game timing object</param>
	public virtual void Update(GameTime gameTime) => actor?.Update2();

	/// <summary>
	/// Draws the current entity
	/// </summary>
	/// <param name="spriteBatch">SpriteBatch instance to use to render the current entity</param>
	/// <param name="teleportBound">(Optional) bounds passed on to the animation</param>
	public virtual void Draw(TextSpriteBatch spriteBatch, Rectangle teleportBound = default(Rectangle)) => actor?.Draw(spriteBatch, teleportBound);

	/// <summary>
	/// Position based on grid
	/// </summary>
	public Point Position {
		get { return position; }
		set { position = value; }
	}

	/// <summary>
	/// Velocity of the entity
	/// </summary>
	public Vector2 Velocity {
		get { return velocity; }
		set { velocity = value; }
	}

	/// <summary>
	/// Gets or sets whether the underlying animation is enabled
	/// </summary>
	public bool IsVisible {
		// This throws until a subclass assigns the animation, unlike Update and Draw, which skip a
		// missing one.
		get { return actor.IsEnabled; }
		set { actor.IsEnabled = value; }
	}
}
