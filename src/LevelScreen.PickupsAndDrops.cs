/*
 * Handles the level's pickup tiles and the falling, splat and splash sprite effects. Pickup tiles
 * are tracked as TileEntry records in pendingOperations, which is where they are placed, cleared
 * and removed. Drop and crumble effects are sprite animators collected in completedBricks and
 * effectSprites. PruneFinishedTiles and UpdateEffects advance those sprites each update and drop
 * the finished ones through cached predicates. checksumSeed is decremented for each spawned solid
 * tile and each regeneration, and reset to 0 when UpdateTiles gets (0,0).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal partial class LevelScreen
{
	/// <summary>
	/// Removes only the first record whose type matches, and does nothing when none is found.
	/// </summary>
	public void RemoveTileEntry(TileTypes tile)
	{
		LevelScreen.TileEntry item;
		if (this.TryFindRecordByType(tile, out item))
		{
			this.pendingOperations.Remove(item);
		}
	}

	/// <summary>
	/// Cell borders are refreshed before the record lookup and the pending scan.
	/// </summary>
	public void PlaceTile2(TileTypes tile, int tileX, int tileY)
	{
		LevelScreen.TileEntry last = default(LevelScreen.TileEntry);
		this.level.UpdateTileBorders(tileX, tileY);
		LevelScreen.TileEntry tileEntry;
		this.TryFindTileRecord(tileX, tileY, out tileEntry);
		// The first pending entry that currently holds this tile puts its own TileType at the
		// target cell, and the scan stops there.
		foreach (LevelScreen.TileEntry tileEntry2 in this.pendingOperations)
		{
			last = tileEntry2;
			if (last.currentTile == tile)
			{
				last.previousPosition = new Point(tileX, tileY);
				last.currentTile = TileTypes.None;
				this.level.PlaceTile(last.TileType, tileX, tileY);
				break;
			}
		}
		// The record found for the target cell is marked as now holding the tile, even when no
		// pending entry matched.
		tileEntry.previousPosition = Point.Zero;
		tileEntry.currentTile = tile;
		this.Audio.PlaySound(5100);
	}

	private void ClearTile(TileTypes tile)
	{
		LevelScreen.TileEntry tileEntry;
		if (!this.TryFindRecordByType(tile, out tileEntry))
		{
			return;
		}
		tileEntry.currentTile = TileTypes.None;
		tileEntry.previousPosition = tileEntry.position;
		// A record on a base-code cell is put back at the position of the first pending entry
		// whose cell has no base code. If every pending cell has base code, it stays at its own
		// position.
		if (this.level.HasBaseCodeAt(tileEntry.position.X, tileEntry.position.Y))
		{
			foreach (LevelScreen.TileEntry other in this.pendingOperations)
			{
				if (!this.level.HasBaseCodeAt(other.position.X, other.position.Y))
				{
					tileEntry.previousPosition = other.position;
					break;
				}
			}
		}
		this.level.PlaceTile(tileEntry.TileType, tileEntry.previousPosition.X, tileEntry.previousPosition.Y);
	}

	public void UpdateTiles(TileTypes tile, int tileX, int tileY)
	{
		// A request for cell (0,0) resets everything: every cell is offered to TryRemoveTile,
		// finished records are dropped, each bungler discards its tile, and the seed goes back to
		// 0.
		if (tileX == 0 && tileY == 0)
		{
			this.level.ForEachCell(new Action<Point>(this.TryRemoveTile));
			this.pendingOperations.RemoveAll(LevelScreen.PredicateCache.pendingFilter ?? (LevelScreen.PredicateCache.pendingFilter = new Predicate<LevelScreen.TileEntry>(LevelScreen.PredicateCache.Instance.IsEntryDone)));
			foreach (BunglerActor bungler in this.guards.OfType<BunglerActor>())
			{
				bungler.DiscardTile();
			}
			this.checksumSeed = 0;
			return;
		}

		// The cell's current type is read before its borders are updated, so the gold variant
		// found there is the one that picks the spawn offset.
		TileTypes current = this.level.ReadTileType(tileX, tileY);
		if (TileRegistry.IsSolidBasicTile(tile))
		{
			TileDefinition definition = this.session.FindTile(tile);
			// The row offset depends on the gold kind: coin +1, ore +2, skull +3, ingot +4. For
			// example, Column 10 and Row 0 on a GoldOre cell spawn index 12.
			switch (current)
			{
				case TileTypes.GoldCoin:
				case TileTypes.GoldCoinJake:
				case TileTypes.GoldCoinWes:
				case TileTypes.GoldCoinJane:
				case TileTypes.GoldCoinDigmo:
					definition.Row += 1;
					break;

				case TileTypes.GoldIgnot:
				case TileTypes.GoldIgnotJake:
				case TileTypes.GoldIgnotWes:
				case TileTypes.GoldIgnotJane:
				case TileTypes.GoldIgnotDigmo:
					definition.Row += 4;
					break;

				case TileTypes.GoldOre:
				case TileTypes.GoldOreJake:
				case TileTypes.GoldOreWes:
				case TileTypes.GoldOreJane:
				case TileTypes.GoldOreDigmo:
					definition.Row += 2;
					break;

				case TileTypes.GoldSkull:
				case TileTypes.GoldSkullJake:
				case TileTypes.GoldSkullWes:
				case TileTypes.GoldSkullJane:
				case TileTypes.GoldSkullDigmo:
					definition.Row += 3;
					break;
			}
			this.activeScreen.Spawn(tile, definition.Column + definition.Row);
			this.Audio.PlaySound(5005);
			this.checksumSeed--;
		}
		this.level.UpdateTileBorders(tileX, tileY);
		this.RemoveTileRecordAt(tileX, tileY);
	}

	public void AddTileEntry(TileTypes tile, int tileX, int tileY, bool isRegenerating)
	{
		// A regenerating tile only lowers the seed. No sound plays, no tile is placed and no
		// record is added.
		if (isRegenerating)
		{
			this.checksumSeed--;
		}
		else
		{
			this.Audio.PlaySound(5015);
			this.level.PlaceTile(tile, tileX, tileY);
			this.pendingOperations.Add(new LevelScreen.TileEntry(tile, tileX, tileY));
		}
	}

	public void ScanFallingTiles(int tileX, int tileY, Point direction)
	{
		// The cell beside the start in the given direction is tested. The drop kind comes from the
		// cell below that neighbor, and a direction X of -1 makes the sprite face left.
		if (this.CanDropInto(tileX + direction.X, tileY, new Point(tileX, tileY)))
		{
			this.StartActor(tileX + direction.X, tileY, this.GetDropKind(tileX + direction.X, tileY + 1), direction.X == -1, 1, false);
		}
	}

	private void StartActor(int toX, int toY, LevelScreen.DropKind kind, bool isFacingLeft, int steps = 0, bool force = false)
	{
		BunglerActor bungler;
		// The context object carries the owner, cell and step count into the animation callbacks,
		// which run after this method returns.
		LevelScreen.DropContext context = new LevelScreen.DropContext();
		context.owner = this;
		context.x = toX;
		context.facingLeft = isFacingLeft;
		context.y = toY;
		context.steps = steps;
		// A stepped drop is cancelled when its own cell can't take it. Steps of 0 skip this check.
		if (context.steps > 0 && !this.CanDropInto(context.x, context.y, new Point(context.x, context.y)))
		{
			return;
		}

		context.sprite = TileRegistry.GetRenderer(TileTypes.SlimeBucket).CreateSprite((int)kind);
		if (context.facingLeft)
		{
			context.sprite.Effects = SpriteEffects.FlipHorizontally;
		}
		context.sprite.Position = GridHelper.CellToPixel(context.x, context.y);
		context.sprite.Tag = kind;

		switch (kind)
		{
			case LevelScreen.DropKind.Falling:
				this.Audio.PlaySound(5116);
				// A falling drop is drawn one cell below its target cell and loops until its End
				// callback runs.
				context.sprite.Position = GridHelper.CellToPixel(context.x, context.y + 1);
				context.sprite.Looping = true;
				context.sprite.Subscribe(SpriteAnimator.AnimationEvent.End, new Action(context.OnFallEnd));
				context.sprite.OnFrame(3, new Action(context.OnFallFrame));
				break;

			case LevelScreen.DropKind.Splat:
				this.Audio.PlaySound(5116);
				// A splat over an enemy that is falling into, stuck in or climbing out of a hole
				// is suspended instead of finishing, unless force is set.
				if (!force && this.TryFindEnemyAt(context.x, context.y, out bungler) && (bungler.State == Actor.ActorState.FallInHole || bungler.State == Actor.ActorState.StuckInHole || bungler.State == Actor.ActorState.ClimbOutOfHole))
				{
					context.sprite.Suspended = true;
				}
				else
				{
					context.sprite.Subscribe(SpriteAnimator.AnimationEvent.End, new Action(context.OnSplatEnd));
				}
				break;

			case LevelScreen.DropKind.Splash:
				this.Audio.PlaySound(6500);
				context.sprite.Subscribe(SpriteAnimator.AnimationEvent.End, new Action(context.OnSplashEnd));
				break;
		}

		// Only step counts 1 and 2 get the frame-2 callback, so a chain of steps stops once it
		// reaches 3.
		if (context.steps > 0 && context.steps < 3)
		{
			context.sprite.OnFrame(2, new Action(context.OnStepFrame));
		}
		this.completedBricks.Add(context.sprite);
		context.sprite.Play(false);
	}

	private void PruneFinishedTiles()
	{
		// Sprites are updated from the back so that a callback appending to the list doesn't shift
		// the entries still to be visited.
		for (int i = this.completedBricks.Count - 1; i >= 0; i--)
		{
			this.completedBricks[i].Update2();
		}
		if (this.completedBricks.Count > 0)
		{
			// The predicate is built once and kept in the static cache.
			this.completedBricks.RemoveAll(LevelScreen.PredicateCache.brickFilter ?? (LevelScreen.PredicateCache.brickFilter = new Predicate<SpriteAnimator>(LevelScreen.PredicateCache.Instance.IsBrickDone)));
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void SpawnGoldCoin(TileTypes tile, int toX, int toY, Point direction)
	{
		LevelScreen.PieceContext context = new LevelScreen.PieceContext();
		context.sprite = this.contentLoader.Load<SpriteAnimator>("CrumblingPiece", null).Clone();
		// The piece appears in the neighboring cell one row up and is flipped to match the
		// direction.
		context.sprite.Position = GridHelper.CellToPixel(toX + direction.X, toY - 1);
		context.sprite.Effects = GridHelper.ToFlip(direction);
		context.sprite.Tag = tile;
		context.sprite.Looping = true;
		// Frames 11 to 15 loop, and frame 11 fires OnLoopFrame on every pass.
		context.sprite.SetRange(11, 15);
		context.sprite.Play(false);
		context.sprite.OnFrame(11, new Action(context.OnLoopFrame));
		context.sprite.Subscribe(SpriteAnimator.AnimationEvent.End, new Action(context.OnEnd));
		this.effectSprites.Add(context.sprite);
		context.sprite.Play(false);
		this.Audio.PlaySound(5118);
	}

	private bool IsGuardHitByTile(Actor guard, SpriteAnimator crumbleSprite)
	{
		// Guards standing on the same tile type as the sprite's tag, and guards already befuddled,
		// are never hit.
		if ((TileTypes)crumbleSprite.Tag != guard.CurrentTileType && guard.State != Actor.ActorState.Befuddled)
		{
			Point point = GraphicsExtensions.ToPoint(GridHelper.PointToPixel(guard.Location));
			// The hit box starts at the sprite's vertical center, is one frame wide and 22 pixels
			// tall. The guard's pixel point is offset by 11 on each axis, so a guard at (44,88) is
			// tested at (55,99).
			Rectangle rectangle = new Rectangle(crumbleSprite.GetDrawRect().X, (int)(crumbleSprite.Position.Y + crumbleSprite.Center.Y), crumbleSprite.GetCurrentFrameRect().Width, 22);
			return rectangle.Contains(point.X + 11, point.Y + 11);
		}
		return false;
	}

	private void UpdateEffects()
	{
		foreach (SpriteAnimator effect in this.effectSprites)
		{
			effect.Update2();
			// A hit is only checked once the effect has turned invisible, and every guard inside
			// the box is befuddled.
			if (!effect.Visible)
			{
				foreach (Actor guard in this.guards)
				{
					if (this.IsGuardHitByTile(guard, effect))
					{
						guard.TryBefuddle();
					}
				}
			}
		}
		if (this.effectSprites.Count > 0)
		{
			this.effectSprites.RemoveAll(LevelScreen.PredicateCache.effectFilter ?? (LevelScreen.PredicateCache.effectFilter = new Predicate<SpriteAnimator>(LevelScreen.PredicateCache.Instance.IsEffectDone)));
		}
	}

	public void DropTile(int tileX, int tileY)
	{
		this.SpawnActor(tileX, tileY, LevelScreen.FillKind.Falling);
		this.Audio.PlaySound(5121);
	}
}
