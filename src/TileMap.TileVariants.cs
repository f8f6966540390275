/*
 * Keeps a list of actors in step with stored tile data, and turns per-cell layer codes into tile
 * types and drawing variants. AddActor and RemoveActor edit Entities and then rewrite the whole
 * list through WriteTiles. ReadTileType builds a lookup id from layers 1–2, and GetTileAt builds
 * one from layers 8–10; both resolve it through TileRegistry.TryGetRenderer. A mask of solid
 * neighbours picks a variant that is stored in layer 10. RefreshTileArea clears a cell, then
 * re-derives the variants of its solid neighbours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;

internal partial class TileMap : IDisposable
{
	private void AddActor(TileInfo2 actor)
	{
		ActorHolder holder = new ActorHolder();
		holder.referenceTile = actor;
		// Non-basic tile types are ignored, so nothing is added or written.
		if (!TileRegistry.IsBasicTile(holder.referenceTile._D2))
		{
			return;
		}
		if (holder.referenceTile._D2 == TileTypes.Bungler)
		{
			// When ActiveSlot equals rowCount, one existing Bungler is replaced; First throws if
			// Entities holds none. The predicate is cached on first use.
			if (ActiveSlot == rowCount)
			{
				Entities.Remove(Entities.First(OrderCache.BunglerPredicate ?? (OrderCache.BunglerPredicate = new Func<TileInfo2, bool>(OrderCache.Instance.IsBungler))));
			}
		}
		else
		{
			// For other types, every entity that holder.MatchesTileType accepts is removed before
			// the new one is added.
			Entities.RemoveAll(new Predicate<TileInfo2>(holder.MatchesTileType));
		}
		Entities.Add(holder.referenceTile);
		WriteTiles(Entities);
	}

	private void SpawnActor(TileTypes type, int x, int y)
	{
		AddActor(new TileInfo2
		{
			_c8 = ((type == TileTypes.Bungler) ? (byte)1 : ((byte)type)),
			_Ln = (byte)x,
			_se = (byte)y,
			_D2 = type
		});
	}

	private void RemoveActor(TileInfo2 actor)
	{
		if (TileRegistry.IsBasicTile(actor._D2))
		{
			Entities.Remove(actor);
			WriteTiles(Entities);
		}
	}

	public bool HasActorAt(int x, int y)
	{
		foreach (TileInfo2 actor in Entities)
		{
			if (actor._Ln == x && actor._se == y)
			{
				return true;
			}
		}
		return false;
	}

	public bool TryGetActorAt(int x, int y, out TileInfo2 result)
	{
		foreach (TileInfo2 actor in Entities)
		{
			if (actor._Ln == x && actor._se == y)
			{
				result = actor;
				return true;
			}
		}
		result = default(TileInfo2);
		return false;
	}

	public bool HasBaseCodeAt(int x, int y)
	{
		return TileAt(1, x, y) > 0;
	}

	public TileTypes ReadTileType(int x, int y)
	{
		int code = TileAt(1, x, y);
		if (code == 0)
		{
			return TileTypes.None;
		}
		// Example: layer 1 = 3 and layer 2 = 4 give 130 + 4 = 134; layer 2 = 12 gives 1300 + 12 =
		// 1312.
		int id = 100 + code * 10;
		if (TileAt(2, x, y) >= 10)
		{
			id *= 10;
		}
		id += TileAt(2, x, y);
		TileInfo info;
		if (TileRegistry.TryGetRenderer((TileTypes)id, out info))
		{
			return info._DgA;
		}
		return TileTypes.None;
	}

	public bool TryReadTileType(int x, int y, out TileTypes type)
	{
		type = ReadTileType(x, y);
		return type != TileTypes.None;
	}

	public void UpdateTileBorders(int x, int y)
	{
		// The type must be read before layers 1 and 2 are zeroed, because ReadTileType depends on
		// them.
		if (TileRegistry.IsSwitchTile(ReadTileType(x, y)))
		{
			SetCell(7, x, y, 255);
			ClearTransporterTargets(x, y);
		}
		for (int layer = 1; layer <= 2; layer++)
		{
			SetCell(layer, x, y, 0);
		}
	}

	public int ReadCountAt(int x, int y)
	{
		return TileAt(10, x, y);
	}

	private int ComputeNeighborMask(int x, int y, TileTypes type)
	{
		bool openAbove = false;
		int mask = 0;
		// Indexed by a 3-bit mask (left 1, below 2, right 4), so the mask stays in 0–7.
		int[] variants = new int[] { 14, 13, 7, 6, 8, 9, 1, 2 };
		if (type == TileTypes.Liquid)
		{
			// Liquid uses four bits (left 1, below 2, right 4, above 8) and returns 1–16. For
			// example, liquid to the left and above gives 1 + 8, returning 10.
			if (x > 1 && GetTileAt(x - 1, y) == TileTypes.Liquid)
			{
				mask = 1;
			}
			if (x < 28 && GetTileAt(x + 1, y) == TileTypes.Liquid)
			{
				mask += 4;
			}
			if (y > 1 && GetTileAt(x, y - 1) == TileTypes.Liquid)
			{
				mask += 8;
			}
			if (y < 16 && GetTileAt(x, y + 1) == TileTypes.Liquid)
			{
				mask += 2;
			}
			return 1 + mask;
		}
		if (type == TileTypes.Hideout)
		{
			variants = new int[] { 3, 6, 4, 2, 5, 4, 1, 4 };
			// & binds tighter than |, so a map edge counts as solid only when IsDirty is set. For
			// Hideout, bit 2 means the cell above.
			if (x == 1 & IsDirty | IsSolidAt(x - 1, y))
			{
				mask = 1;
			}
			if (x == 28 & IsDirty | IsSolidAt(x + 1, y))
			{
				mask += 4;
			}
			if (y == 1 & IsDirty | IsSolidAt(x, y - 1))
			{
				mask += 2;
			}
			return variants[mask];
		}
		openAbove = true;
		if (x - 1 == 0 & IsDirty | IsSolidAt(x - 1, y))
		{
			mask = 1;
		}
		if (x + 1 > 28 & IsDirty | IsSolidAt(x + 1, y))
		{
			mask += 4;
		}
		if (y - 1 == 0 & IsDirty | IsSolidAt(x, y - 1))
		{
			openAbove = false;
		}
		// Liquid below never counts as support.
		if ((y + 1 > 16 & IsDirty | IsSolidAt(x, y + 1)) && GetTileAt(x, y + 1) != TileTypes.Liquid)
		{
			mask += 2;
		}
		mask = variants[mask];
		// Example: solid on left, right and below gives mask 7 and variant 2, which is then offset
		// by NextRandom.
		if (mask == 2 || mask == 9)
		{
			mask += NextRandom(random, 0, 4);
		}
		// Adds 14 for these types when the cell above is not solid.
		if ((type == TileTypes.Blastable || type == TileTypes.Trapdoor || type == TileTypes.LadderBuried) && openAbove)
		{
			mask += 14;
		}
		return mask;
	}

	public int GetNeighborTileIndex(int x, int y)
	{
		int[] indices = new int[]
		{
			0,
			2,
			5,
			6,
			1,
			4,
			7,
			3
		};
		int mask = 0;
		if (IsSolidAt(x - 1, y))
		{
			mask = 1;
		}
		if (IsSolidAt(x + 1, y))
		{
			mask += 4;
		}
		// Unlike ComputeNeighborMask, map edges never count here, and the cell below only counts
		// within row 16 and when it is not liquid.
		if (IsSolidAt(x, y + 1) && GetTileAt(x, y + 1) != TileTypes.Liquid && y + 1 <= 16)
		{
			mask += 2;
		}
		return indices[mask];
	}

	public void UpdateTileVariant(int x, int y)
	{
		SetCell(10, x, y, ComputeNeighborMask(x, y, GetTileAt(x, y)));
	}

	public bool IsSolidAt(int x, int y)
	{
		TileTypes type = GetTileAt(x, y);
		switch (type)
		{
		case TileTypes.Phaze:
			return true;
		case TileTypes.Goo:
		case TileTypes.LadderBuried:
		case TileTypes.Blastable:
		case TileTypes.Solid:
		case TileTypes.Trapdoor:
		case TileTypes.PhazeExit:
		case TileTypes.Hideout:
		case TileTypes.Liquid:
			// A DontDraw flag makes these types non-solid, apart from the FadeIn exception below.
			// Phaze is solid in every case.
			if (!ContainsTile(TileFlag.DontDraw, x, y))
			{
				return true;
			}
			break;
		}
		return (type == TileTypes.Blastable || type == TileTypes.PhazeExit) && ContainsTile(TileFlag.FadeIn, x, y);
	}

	public bool HasTileCodeAt(int x, int y)
	{
		return TileAt(8, x, y) > 0;
	}

	public TileTypes GetTileAt(int x, int y)
	{
		int code = TileAt(8, x, y);
		if (code == 0)
		{
			return TileTypes.None;
		}
		// Example: layer 8 = 2, layer 9 = 5, layer 10 = 0 gives 825 × 10 = 8250, then 8251 because
		// the code is ≤ 2.
		int id = 800 + code * 10;
		if (TileAt(9, x, y) > 10)
		{
			id *= 10;
		}
		id += TileAt(9, x, y);
		id *= 10;
		if (TileAt(10, x, y) > 0)
		{
			id++;
		}
		else if (TileAt(8, x, y) <= 2)
		{
			id++;
		}
		TileInfo info;
		if (TileRegistry.TryGetRenderer((TileTypes)id, out info))
		{
			return info._DgA;
		}
		return TileTypes.None;
	}

	public bool TryGetTileAt(int x, int y, out TileTypes type)
	{
		type = GetTileAt(x, y);
		return type != TileTypes.None;
	}

	public void UpdateNeighbors(int x, int y, Action<Point> onSolid = null)
	{
		Point[] neighbors = new Point[]
		{
			new Point(x - 1, y),
			new Point(x + 1, y),
			new Point(x, y - 1),
			new Point(x, y + 1)
		};
		for (int i = 0; i < neighbors.Length; i++)
		{
			Point point = neighbors[i];
			if (IsSolidAt(point.X, point.Y))
			{
				// A callback, if given, replaces the default variant update.
				if (onSolid != null)
				{
					onSolid(point);
				}
				else
				{
					UpdateTileVariant(point.X, point.Y);
				}
			}
		}
	}

	public void RefreshTileArea(int x, int y, bool updateNeighbors = true)
	{
		for (int layer = 8; layer <= 10; layer++)
		{
			SetCell(layer, x, y, 0);
		}
		// Layer 8 is cleared before neighbours update, so GetTileAt already sees this cell as
		// None.
		SetCell(13, x, y, 0);
		SetCell(14, x, y, 0);
		if (updateNeighbors)
		{
			UpdateNeighbors(x, y, null);
		}
	}
}
