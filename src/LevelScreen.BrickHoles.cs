/*
 * Tracks blasted brick holes through their life in the grid: opening, staying open while a guard
 * is inside, fading back in, and being wiped when a cell is reset. StartBlast clears a cell's
 * Solid flag, marks it BlastedOrPhazed and queues a new brick animation in activeBricks.
 * UpdateGuards advances those bricks each frame, calling RefillBrick and ProcessGuardsAboveBrick,
 * which set and clear the Solid, FadeIn, FadeOut and Squish flags at chosen frames. UpdateCell
 * resets one cell and drops every queued object tied to it. FinishBricks only advances and prunes
 * dyingBricks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal partial class LevelScreen : DrawableGameComponent, IUpdatable, IRestartable, ILevelListener, IPausable
{
	/// <summary>
	/// b is the column and a the row. A gold tile lowers checksumSeed by one.
	/// </summary>
	private void UpdateCell(int b, int a)
	{
		TileTypes tileType;
		LevelScreen.TileScan scan = new LevelScreen.TileScan();
		scan._UG = new Point(b, a);
		if (this.level.TryReadTileType(b, a, out tileType))
		{
			if (TileRegistry.IsGold(tileType))
			{
				this.checksumSeed--;
			}
			if (!TileRegistry.IsTraversable(tileType))
			{
				this.level.UpdateTileBorders(b, a);
			}
		}
		// Solid, DontDraw and ExitPortal are read before ResetCell wipes the cell, so they can be
		// restored afterwards.
		bool hadSolid = this.level.ContainsTile(TileFlag.Solid, b, a);
		if (this.level.TryGetTileAt(b, a, out tileType) && !TileRegistry.IsTraversable(tileType))
		{
			this.level.RefreshTileArea(b, a, false);
			this._EHA(b, a);
		}
		bool hadDontDraw = this.level.ContainsTile(TileFlag.DontDraw, b, a);
		bool isExitPortal = this.level.ContainsTile(TileFlag.ExitPortal, b, a);
		this.level.ResetCell(b, a);
		if (hadDontDraw)
		{
			this.level.FillTile(TileFlag.DontDraw, b, a);
		}
		// tileType now holds the value from TryGetTileAt, so Solid survives only when that tile is
		// not blocking.
		if (hadSolid && !TileRegistry.IsBlocking(tileType))
		{
			this.level.FillTile(TileFlag.Solid, b, a);
		}
		if (isExitPortal)
		{
			this.level.FillTile(TileFlag.ExitPortal, b, a);
		}
		// The pixel position must be set on scan before the RemoveAll calls, whose predicates
		// belong to that same object.
		scan._JL = GridHelper.CellToPixel(b, a);
		this.activeBricks.RemoveAll(scan._Kx);
		this.brickTiles.RemoveAll(scan._5iA);
		this.enemyTiles.RemoveAll(scan._s7);
		this.completedBricks.RemoveAll(scan._PhA);
		this.pendingOperations.RemoveAll(scan._qb);
		// Effect sprites whose draw rectangle covers the cell's pixel position are made visible
		// again.
		foreach (SpriteAnimator sprite in this.effectSprites)
		{
			Rectangle rectangle = sprite.GetDrawRect();
			if (rectangle.Contains((int)scan._JL.X, (int)scan._JL.Y))
			{
				sprite.Visible = true;
			}
		}
		if (this.actorsByCell.ContainsKey(scan._UG))
		{
			this.actorsByCell.Remove(scan._UG);
			this.RebuildTilesAround(scan._UG);
		}
		// With an actor on the cell, Solid is cleared, but quirks mode puts it straight back.
		if (this.HasActorAt(b, a))
		{
			this.ClearRubble(b, a);
			this.level.ClearTile(TileFlag.Solid, b, a);
			if (this.session.QuirksMode)
			{
				this.level.FillTile(TileFlag.Solid, b, a);
			}
		}
	}

	private void FinishBricks()
	{
		foreach (SpriteAnimator brick in this.dyingBricks)
		{
			brick.Update2();
		}
		bool flag = this.dyingBricks.Count > 0;
		if (flag)
		{
			this.dyingBricks.RemoveAll(LevelScreen.PredicateCache.rj._r0);
		}
	}

	private void UpdateGuards()
	{
		// Counting down from the starting count means bricks appended during the loop by
		// ProcessGuardsAboveBrick are not visited until the next frame.
		for (int i = this.activeBricks.Count - 1; i >= 0; i--)
		{
			SpriteAnimator brick = this.activeBricks[i];
			Point point = GridHelper.VectorToCell(brick.Position);
			bool guardInHole = false;
			// While a guard occupies the hole, Running stays true and the rest of this brick's
			// frame is skipped. When Running drops from true to false, the hole is refilled.
			if (brick.LoopCount == 1 && this.level.ContainsTile(TileFlag.BlastedOrPhazed, point.X, point.Y))
			{
				foreach (Actor guard in this.guards)
				{
					// Only guards whose IsInPlay is true are checked; all others are skipped.
					if (!guard.IsInPlay)
					{
						continue;
					}
					if (guard.State == Actor.ActorState.FallInHole || guard.State == Actor.ActorState.CrossLadders)
					{
						// Example: a hole at (4,6) matches a guard at (4,5) whose PreviousPosition
						// is (0,1).
						if (guard.Location + guard.PreviousPosition == point)
						{
							guardInHole = true;
							break;
						}
					}
					else if (guard.Location.X + guard.PreviousPosition.X == point.X && guard.Location.X != point.X && guard.StartPosition.X == point.X && guard.Location.Y + 1 == point.Y)
					{
						// In other states the guard is one row above and one column beside the
						// hole, stepping toward it. Example: hole (4,6), guard at (5,5),
						// PreviousPosition.X of -1, StartPosition.X of 4.
						guardInHole = true;
						break;
					}
				}
				bool wasRunning = brick.Running;
				brick.Running = guardInHole;
				if (brick.Running)
				{
					continue;
				}
				if (wasRunning)
				{
					this.RefillBrick(brick);
				}
			}
			brick.Update2();
			if (brick.Visible)
			{
				continue;
			}
			if (this.level.ContainsTile(TileFlag.FadeOut, point.X, point.Y))
			{
				// Solid is cleared only on the last fade-out frame.
				if (brick.DisplayIndex == brick.FrameCount)
				{
					this.level.ClearTile(TileFlag.Solid, point.X, point.Y);
				}
				this.ProcessGuardsAboveBrick(brick);
			}
			if (!this.level.ContainsTile(TileFlag.FadeIn, point.X, point.Y))
			{
				continue;
			}
			// Fade-in makes the cell solid at frame 3. Earlier frames do so only when a guard is
			// falling onto it from the row directly above.
			if (brick.DisplayIndex == 3)
			{
				this.level.FillTile(TileFlag.Solid, point.X, point.Y);
			}
			else if (brick.DisplayIndex < 3)
			{
				foreach (Actor guard in this.guards)
				{
					bool fallsOntoBrick = guard.State == Actor.ActorState.Fall && guard.Location.X == point.X && guard.Location.Y == point.Y - 1 && (guard.Body.CycleCountValue == 0 || guard.StartPosition.Y == point.Y - 1);
					if (fallsOntoBrick)
					{
						this.level.FillTile(TileFlag.Solid, point.X, point.Y);
					}
				}
			}
			if (brick.LoopCount == 0)
			{
				this.level.FillTile(TileFlag.Squish, point.X, point.Y);
			}
		}
		if (this.activeBricks.Count > 0)
		{
			this.activeBricks.RemoveAll(LevelScreen.PredicateCache.rj._pbA);
		}
	}

	private void ProcessGuardsAboveBrick(SpriteAnimator b)
	{
		Point point = GridHelper.VectorToCell(b.Position);
		// This only acts on a stopped brick that is still below frame 6.
		bool flag = !b.Stopped || b.DisplayIndex >= 6;
		if (!flag)
		{
			bool flag2 = false;
			foreach (BunglerActor o in this.guards.OfType<BunglerActor>())
			{
				// ClimbOutOfHole counts only from frame 26, and TeleportTransmit only until the
				// body reaches its end.
				bool flag3 = o.Location.X == point.X && o.Location.Y == point.Y - 1 && o.State != Actor.ActorState.StuckInRopeTrap && o.State != Actor.ActorState.FallInHole && o.State != Actor.ActorState.EnterPuzzle && (o.State != Actor.ActorState.ClimbOutOfHole || o.AnimationFrame < 26) && (o.State != Actor.ActorState.TeleportTransmit || !o.Body.IsAtEnd());
				if (flag3)
				{
					flag2 = true;
					break;
				}
			}
			bool flag6 = flag2;
			if (flag6)
			{
				// Turns the fade-out around: the cell becomes solid again and a new brick plays
				// from index 1 as a fade-in.
				b.Reset();
				b.Visible = true;
				this.level.FillTile(TileFlag.Solid, point.X, point.Y);
				this.level.ClearTile(TileFlag.FadeOut, point.X, point.Y);
				SpriteAnimator brick = this.CreateBrick(point.X, point.Y);
				brick.LoopCount = 0;
				brick.StartIndex = 1;
				brick.Play(false);
				this.activeBricks.Add(brick);
				this.level.FillTile(TileFlag.FadeIn, point.X, point.Y);
			}
		}
	}

	/// <summary>
	/// The sprite sits at the cell's pixel position. Its source rectangle comes from the cell's
	/// ReadCountAt value, and its Start and End events go to a spawner object that keeps a
	/// reference back to this screen.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private SpriteAnimator CreateBrick(int x, int y)
	{
		LevelScreen.BrickSpawner spawner = new LevelScreen.BrickSpawner();
		spawner._r8 = this;
		Point pos = new Point(x, y);
		spawner._xfA = TileRegistry.GetRenderer(TileTypes.Blastable)._RA(Module.q<string>(454375949));
		spawner._xfA.Position = GridHelper.PointToPixel(pos);
		spawner._xfA.Subscribe(SpriteAnimator.AnimationEvent.Start, spawner._dC);
		spawner._xfA.Subscribe(SpriteAnimator.AnimationEvent.End, spawner._Gj);
		spawner._xfA.BindEffect(this.ShaderEffect, this.View.frameTexture, TileRegistry.GetRenderer(TileTypes.Blastable)._Ks(this.level.ReadCountAt(pos.X, pos.Y), false));
		return spawner._xfA;
	}

	private void StartBlast(SpriteAnimator b)
	{
		b.Visible = true;
		Point point = GridHelper.VectorToCell(b.Position);
		this.level.ClearTiles(new TileFlag[]
		{
			TileFlag.FadeOut,
			TileFlag.Solid
		}, point.X, point.Y);
		this.level.FillTile(TileFlag.BlastedOrPhazed, point.X, point.Y);
		// This call is skipped when UseTlrBlasting is on.
		if (!SettingsManager.Settings.UseTlrBlasting)
		{
			this._EHA(point.X, point.Y);
		}
		SpriteAnimator item = this.CreateBrick(point.X, point.Y);
		item.Play(false);
		this.activeBricks.Add(item);
	}

	/// <summary>
	/// Marks the cell DontDraw and FadeIn. When UseTlrBlasting is off, it also refreshes the tile
	/// variant and re-picks the brick's source rectangle to match it.
	/// </summary>
	private void RefillBrick(SpriteAnimator b)
	{
		Point point = GridHelper.VectorToCell(b.Position);
		this.level.FillTiles(new TileFlag[]
		{
			TileFlag.DontDraw,
			TileFlag.FadeIn
		}, point.X, point.Y);
		this.level.ClearTile(TileFlag.BlastedOrPhazed, point.X, point.Y);
		if (!SettingsManager.Settings.UseTlrBlasting)
		{
			this.level.UpdateTileVariant(point.X, point.Y);
			this._EHA(point.X, point.Y);
			b.SetSourceRect(TileRegistry.GetRenderer(TileTypes.Blastable)._Ks(this.level.ReadCountAt(point.X, point.Y), false));
		}
	}
}
