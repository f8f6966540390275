/*
 * Abstract base for tile-map actors: it holds the level and the other actors, and per-frame Update
 * and Draw pass to an optional sprite animator.
 */
using System.Collections.Generic;
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;

internal abstract class Actor2
 {

 protected TileMap CurrentLevel;
 protected IEnumerable<Actor> Entities;
 protected SpriteAnimator Graphic;

 public Actor2(TileMap map, IEnumerable<Actor> actors)

 {


 CurrentLevel = map; Entities = actors;


 }






 public abstract TileTypes TileType { get; }

 public virtual void Update(GameTime gameTime)
 {
 Graphic?.Update2();
 }

 public virtual void Draw(DrawContext context, Rectangle bounds = default)
 {
 Graphic?.Draw(context, bounds);
 }

 public Point Position { get; set; }

 public Vector2 Offset { get; set; }

 public bool IsVisible
 {
 // Unlike Update and Draw, this needs Graphic to be set first.
 get => Graphic.Visible; set => Graphic.Visible = value;

 }
 }
