/*
 * Draws one frame of the level as a series of sprite batches, each opened with BeginSprites or
 * BeginSpritesFull and closed with EndSprites, so later batches paint over earlier ones. The order
 * is: the grid, tiles and fading bricks; then most actors through the "gfx_HUD" technique; then
 * hidey-hole tiles, cell sprites, special bricks, digs and enemies; then exit-related sprites
 * sorted front to back; then actors in transmit, jackhammer or blast states; then overlay sprites
 * and dig sprites; then actors hit by a bomb. An optional shader pass follows while the level is
 * locked, and the debug borders and messages come last.
 */
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using LodeRunner.Tiles;

internal partial class Level2 : DrawableGameComponent, IRenderable, IUpdatable, IResettable, ILevelHost
{
	[MethodImpl(MethodImplOptions.NoInlining)]
	public override void Draw(GameTime gameTime)
	{
		// While the session is active the whole frame is skipped before any batch is begun, so no
		// Begin/End pair is left open.
		if (this.gameSession.Active)
		{
			return;
		}
		this.BeginSprites(this.renderer, SpriteSortMode.Deferred, BlendState.AlphaBlend);
		this.themeRenderer.DrawGrid(this.renderer, false);
		this.DrawTiles();
		// This first brick pass sits under the actors. It draws a brick only if its tag is Stone
		// or higher and its cell holds a blastable or phaze tile that carries one of the three
		// fade or blast flags.
		foreach (SpriteAnimation brick in this.bricks)
		{
			TileTypes brickType = (TileTypes)brick.Tag;
			if (brickType < TileTypes.Stone)
			{
				continue;
			}
			// A special block is drawn whatever its animation state. Any other brick is drawn only
			// once it has stopped looping and its CycleCount is zero.
			if ((brick.IsLooping || brick.CycleCount != 0) && !TileRules.IsSpecialBlock(brickType))
			{
				continue;
			}
			Point cell = GridHelpers.ToGridCell(brick.Offset);
			TileTypes tileType = this.level.GetTileTypeAt(cell.X, cell.Y);
			if ((tileType == TileTypes.Blastable || tileType == TileTypes.Phaze || tileType == TileTypes.PhazeExit) && this.level.ContainsAnyCell(new TileFlag[]
			{
				TileFlag.BlastedOrPhazed,
				TileFlag.FadeIn,
				TileFlag.FadeOut
			}, cell.X, cell.Y))
			{
				brick.Draw(this.renderer, default(Rectangle));
			}
		}
		foreach (SpriteAnimation sprite in this.activeSprites)
		{
			sprite.Draw(this.renderer, default(Rectangle));
		}
		this.EndSprites(this.renderer);
		this.BeginSpritesFull(this.renderer, SpriteSortMode.Deferred, BlendState.AlphaBlend, null, null, null, this.effect);
		this.SetCurrentTechnique(this.effect, this.GetTechnique(this.GetTechniques(this.effect), "gfx_HUD"));
		// These four states are drawn in later batches instead. Since the three actor loops split
		// the states between them, each actor is drawn exactly once per frame.
		foreach (Actor actor in this.Entities)
		{
			if (actor.State != Actor.ActorState.BlastedByBomb && actor.State != Actor.ActorState.Blast && actor.State != Actor.ActorState.UseJackhammer && actor.State != Actor.ActorState.TeleportTransmit)
			{
				actor.Draw(this.renderer);
			}
		}
		this.EndSprites(this.renderer);
		this.BeginSprites(this.renderer, SpriteSortMode.Deferred, BlendState.AlphaBlend);
		foreach (Actor actor2 in this.Entities)
		{
			// The tile at Position2 is drawn in a batch after the actors, so it covers an actor
			// that is using a hidey-hole.
			if (actor2.State == Actor.ActorState.UseHideyHole)
			{
				TileTypes hiddenTile = this.level.GetTileType(actor2.Position2.X, actor2.Position2.Y);
				if (hiddenTile != TileTypes.None)
				{
					this.DrawTileAt(hiddenTile, actor2.Position2.X, actor2.Position2.Y);
				}
			}
		}
		foreach (SpriteAnimation cellSprite in this.cells.Values)
		{
			cellSprite.Draw(this.renderer, default(Rectangle));
		}
		foreach (SpriteAnimation brick2 in this.bricks)
		{
			// This second brick pass draws above the actors. It covers special blocks and any
			// brick named "BlastedOrPhazed", using the same cell test as the first pass.
			if (!TileRules.IsSpecialBlock((TileTypes)brick2.Tag) && !this.IsSameString(brick2.Name, "BlastedOrPhazed"))
			{
				continue;
			}
			Point cell2 = GridHelpers.ToGridCell(brick2.Offset);
			TileTypes tileType2 = this.level.GetTileTypeAt(cell2.X, cell2.Y);
			if ((tileType2 == TileTypes.Blastable || tileType2 == TileTypes.Phaze || tileType2 == TileTypes.PhazeExit) && this.level.ContainsAnyCell(new TileFlag[]
			{
				TileFlag.BlastedOrPhazed,
				TileFlag.FadeIn,
				TileFlag.FadeOut
			}, cell2.X, cell2.Y))
			{
				brick2.Draw(this.renderer, default(Rectangle));
			}
		}
		// GameFlags.DigsOnTop decides whether digs are drawn here, below the exit effects, or
		// later, above them.
		if (!GameFlags.DigsOnTop)
		{
			this.DrawDigs(this.renderer);
		}
		foreach (SpriteAnimation enemy in this.enemies)
		{
			enemy.Draw(this.renderer, default(Rectangle));
		}
		this.EndSprites(this.renderer);
		// FrontToBack sorts this batch by layer depth, and PointClamp turns off texture filtering
		// for the "area_Exit" pass.
		this.BeginSpritesFull(this.renderer, SpriteSortMode.FrontToBack, BlendState.AlphaBlend, SamplerState.PointClamp, null, null, this.effect);
		this.SetCurrentTechnique(this.effect, this.GetTechnique(this.GetTechniques(this.effect), "area_Exit"));
		foreach (SpriteAnimation actorSprite in this.actors)
		{
			// Only sprites that are playing but not running are drawn here.
			if (actorSprite.IsPlaying && !actorSprite.IsRunning)
			{
				actorSprite.Draw(this.renderer, default(Rectangle));
			}
		}
		foreach (SpriteAnimation ladder in this.ladders)
		{
			if (ladder.IsPlaying)
			{
				ladder.Draw(this.renderer, default(Rectangle));
			}
		}
		foreach (SpriteAnimation activeEffect in this.activeEffects)
		{
			if (activeEffect.IsPlaying)
			{
				activeEffect.Draw(this.renderer, default(Rectangle));
			}
		}
		this.EndSprites(this.renderer);
		this.BeginSpritesFull(this.renderer, SpriteSortMode.Deferred, BlendState.AlphaBlend, null, null, null, this.effect);
		this.SetCurrentTechnique(this.effect, this.GetTechnique(this.GetTechniques(this.effect), "gfx_ExitOverlay"));
		foreach (Actor actor3 in this.Entities)
		{
			// Actors that are transmitting, jackhammering or blasting are drawn above the exit
			// effects.
			if (actor3.State == Actor.ActorState.TeleportTransmit || actor3.State == Actor.ActorState.UseJackhammer || actor3.State == Actor.ActorState.Blast)
			{
				actor3.Draw(this.renderer);
			}
		}
		this.EndSprites(this.renderer);
		this.BeginSprites(this.renderer, SpriteSortMode.Deferred, BlendState.AlphaBlend);
		foreach (SpriteAnimation actorSprite2 in this.actors2)
		{
			actorSprite2.Draw(this.renderer, default(Rectangle));
		}
		if (GameFlags.DigsOnTop)
		{
			this.DrawDigs(this.renderer);
		}
		foreach (SpriteAnimation digSprite in this.digSprites)
		{
			// Unlike the other sprites, which pass an empty rectangle, dig sprites pass
			// GridHelpers.BoardBounds.
			digSprite.Draw(this.renderer, GridHelpers.BoardBounds);
		}
		this.EndSprites(this.renderer);
		this.BeginSpritesFull(this.renderer, SpriteSortMode.Deferred, BlendState.AlphaBlend, null, null, null, this.effect);
		this.SetCurrentTechnique(this.effect, this.GetTechnique(this.GetTechniques(this.effect), "gfx_ExitOverlay"));
		foreach (Actor actor4 in this.Entities)
		{
			if (actor4.State == Actor.ActorState.BlastedByBomb)
			{
				actor4.Draw(this.renderer);
			}
		}
		this.EndSprites(this.renderer);
		// This pass runs only while the level is locked and SettingsStore.UseLoadingFlag is off.
		if (this.level.IsLocked && !SettingsStore.UseLoadingFlag)
		{
			// Each unused slot keeps (-255, -255), so it never holds a real entity position.
			Vector2[] array = new Vector2[4];
			for (int i = 0; i < array.Length; i++)
			{
				array[i] = new Vector2(-255f, -255f);
			}
			// The scan stops at the first Bungler. Each busy entity before it stores its bounds'
			// center, measured from the level's center, in the slot with the same index; for a
			// 640×400 level, a center at (320, 200) becomes (0, 0).
			for (int j = 0; j < this.Entities.Count; j++)
			{
				if (this.Entities[j].TileType == TileTypes.Bungler)
				{
					break;
				}
				if (this.Entities[j].IsBusy)
				{
					Rectangle rectangle = this.Entities[j].GetBounds();
					Vector2 vector = ConversionExtensions.PointToVector2(rectangle.Center);
					Vector2 value = new Vector2(vector.X - (float)(this.levelSize.Width / 2), vector.Y - (float)(this.levelSize.Height / 2));
					array[j] = value;
				}
			}
			this.SetCurrentTechnique(this.effect, this.GetTechnique(this.GetTechniques(this.effect), "action_HUD"));
			this.SetTextureParameter(this.projectionParameter, this.spriteSheet);
			this.SetVector2Parameter(this.worldParameter, array);
			this.BeginSpritesFull(this.renderer, SpriteSortMode.Deferred, BlendState.AlphaBlend, null, null, null, this.effect);
			// The render target is drawn over the board through "action_HUD", with the positions
			// above passed in as the world parameter.
			this.DrawTexture(this.renderer, this.renderTarget, ConversionExtensions.RectangleToVector2(GridHelpers.BoardBounds), new Rectangle?(GridHelpers.BoardBounds), Color.White);
			this.EndSprites(this.renderer);
		}
		this.BeginSprites(this.renderer, SpriteSortMode.Deferred, BlendState.AlphaBlend);
		if (GameFlags.ShowPlayArea)
		{
			// This outlines a fixed play-area rectangle in screen pixels.
			this.effectBatch.DrawBorder(this.renderer, new Rectangle(11, 52, 618, 354), Color.Red);
		}
		if (GameFlags.ShowProgress)
		{
			// Integer math first gives a truncated percent, then scales it to 616 pixels. For
			// example, currentKey 30 and capacity 120 give 25, and 25 × 616 / 100 = 154 pixels.
			int width = this.currentKey * 100 / this.capacity * 616 / 100;
			this.effectBatch.FillRectangle(this.renderer, new Rectangle(12, 404, width, 1), Color.WhiteSmoke * 0.4f);
		}
		// Messages and the debug overlay share the final batch, so they draw over everything else.
		this.DrawMessages();
		this.DrawDebugOverlay();
		this.EndSprites(this.renderer);
	}
}
