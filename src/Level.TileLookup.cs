/*
 * Lets a level answer tile questions from its layered grid, which it reads through GetTile and
 * writes through SetTile by layer number. Layers 1 and 2 combine into one tile code and layers 8,
 * 9 and 10 into another; TileRules turns each code into a tile type, or None when no renderer
 * matches. Drawing variants come from which neighbours count as connected and are stored back into
 * layer 10, which in turn changes the code GetTileTypeAt builds. Actor lookups are linear scans of
 * the Actors list.
 */
using System;
using System.Collections.Generic;
using LodeRunner.Tiles;

internal partial class Level : IDisposable {

  /// <summary>
  /// Only basic tile types are removed; the changed Actors list is then passed to SaveTiles.
  /// </summary>
  private void RemoveActor(Cell cell) { if (!TileRules.IsBasicTile(cell.TileType)) return; this.Actors.Remove(cell); this.SaveTiles(this.Actors); }
  public bool ContainsActorAt(int x, int y) { foreach (Cell actor in this.Actors) { if (actor.X != x) continue; if (actor.Y != y) continue; return true; } return false; }
  public bool TryGetActorAt(int x, int y, out Cell cell) { foreach (Cell actor in this.Actors) { if (actor.X != x) continue; if (actor.Y != y) continue; cell = actor; return true; } cell = default(Cell); return false; }
  public bool HasBorderAt(int x, int y) { return this.GetTile(1, x, y) > 0; }
  /// <summary>
  /// Layer 1 gives the tens and layer 2 the units, with one extra shift when layer 2 has two
  /// digits. For example, 3 and 5 give 135, while 3 and 12 give 1312.
  /// </summary>
  public TileTypes GetTileType(int x, int y) { int high = this.GetTile(1, x, y); if (high == 0) { return TileTypes.None; } int code = 100 + high * 10; if (this.GetTile(2, x, y) >= 10) { code *= 10; } code += this.GetTile(2, x, y); return TileRules.TryGetRenderer((TileTypes) code, out Tile tile) ? tile.TileType : TileTypes.None; }
  public bool TryGetTileType(int x, int y, out TileTypes type) { type = this.GetTileType(x, y); return type != 0; }
  /// <summary>
  /// The switch check must run before layers 1 and 2 are zeroed, because afterwards GetTileType
  /// reads None.
  /// </summary>
  public void ClearTile(int x, int y) { if (TileRules.IsSwitchTile(this.GetTileType(x, y))) { this.SetTile(7, x, y, 255); this.MoveThroughTransporter(x, y); } for (int layer = 1; layer <= 2; layer++) { this.SetTile(layer, x, y, 0); } }
  public int GetTileValue(int x, int y) { return this.GetTile(10, x, y); }
  /// <summary>
  /// Liquid uses a four-bit mask (left 1, down 2, right 4, up 8) plus one, giving 1 to 16. Other
  /// types use a three-bit mask into a table, and at the grid edge a missing neighbour counts as
  /// connected when IsDirty is set. For example, left and right connected with nothing below gives
  /// index 5, which maps to 9 and then gets a random offset. A free top adds 14 for the listed
  /// types.
  /// </summary>
  private int GetTileVariant(int x, int y, TileTypes type) { int[] variants = new int[] { 14, 13, 7, 6, 8, 9, 1, 2 }; int variant = 0; if (type == TileTypes.Liquid) { if (x > 1 && this.GetTileTypeAt(x - 1, y) == TileTypes.Liquid) { variant = 1; } if (x < GridHelpers.Columns && this.GetTileTypeAt(x + 1, y) == TileTypes.Liquid) { variant += 4; } if (y > 1 && this.GetTileTypeAt(x, y - 1) == TileTypes.Liquid) { variant += 8; } if (y < GridHelpers.Rows && this.GetTileTypeAt(x, y + 1) == TileTypes.Liquid) { variant += 2; } return variant + 1; } if (type == TileTypes.Hideout) { variants = new int[] { 3, 6, 4, 2, 5, 4, 1, 4 }; if ((x == 1 && this.IsDirty) || this.IsConnectedAt(x - 1, y)) { variant = 1; } if ((x == GridHelpers.Columns && this.IsDirty) || this.IsConnectedAt(x + 1, y)) { variant += 4; } if ((y == 1 && this.IsDirty) || this.IsConnectedAt(x, y - 1)) { variant += 2; } return variants[variant]; } bool open = true; if ((x - 1 == 0 && this.IsDirty) || this.IsConnectedAt(x - 1, y)) { variant = 1; } if ((x + 1 > GridHelpers.Columns && this.IsDirty) || this.IsConnectedAt(x + 1, y)) { variant += 4; } if ((y - 1 == 0 && this.IsDirty) || this.IsConnectedAt(x, y - 1)) { open = false; } if (((y + 1 > GridHelpers.Rows && this.IsDirty) || this.IsConnectedAt(x, y + 1)) && this.GetTileTypeAt(x, y + 1) != TileTypes.Liquid) { variant += 2; } variant = variants[variant]; if (variant == 2 || variant == 9) { variant += NextRandom(this.random, 0, 4); } if ((type == TileTypes.Blastable || type == TileTypes.Trapdoor || type == TileTypes.LadderBuried) && open) { variant += 14; } return variant; }
  /// <summary>
  /// The mask is left 1, right 4, below 2, and below only counts when it is not Liquid and lies
  /// within the rows. For example, left alone gives index 1, which maps to 2.
  /// </summary>
  public int GetNeighborIndex(int x, int y) { int[] indices = new int[] { 0, 2, 5, 6, 1, 4, 7, 3 }; int index = 0; if (IsConnectedAt((x - 1), y)) { index = 1; } if (IsConnectedAt((x + 1), y)) { index += 4; } if (IsConnectedAt(x, (y + 1)) && (GetTileTypeAt(x, (y + 1)) != TileTypes.Liquid && (y + 1) <= GridHelpers.Rows)) { index += 2; } return indices[index]; }
  public void UpdateTileVariant(int x, int y) { this.SetTile(10, x, y, this.GetTileVariant(x, y, this.GetTileTypeAt(x, y))); }
  /// <summary>
  /// Phaze always connects. The listed solid types connect unless flagged DontDraw. Blastable and
  /// PhazeExit still connect while flagged FadeIn.
  /// </summary>
  public bool IsConnectedAt(int x, int y) { TileTypes type = this.GetTileTypeAt(x, y); if (type == TileTypes.Phaze) return true; switch (type) { case TileTypes.Solid: case TileTypes.Blastable: case TileTypes.Goo: case TileTypes.Trapdoor: case TileTypes.PhazeExit: case TileTypes.LadderBuried: case TileTypes.Hideout: case TileTypes.Liquid: if (!this.ContainsCell(TileFlag.DontDraw, x, y)) return true; break; } return (type == TileTypes.Blastable || type == TileTypes.PhazeExit) && this.ContainsCell(TileFlag.FadeIn, x, y); }
  public bool IsBlockedAt(int x, int y) { return this.GetTile(8, x, y) > 0; }
  /// <summary>
  /// For example, layer 8 of 2, layer 9 of 3 and layer 10 of 0 give 823, then 8230, then 8231,
  /// because a high value of 2 or less adds one.
  /// </summary>
  public TileTypes GetTileTypeAt(int x, int y) { int high = this.GetTile(8, x, y); if (high == 0) { return TileTypes.None; } int code = 800 + high * 10; if (this.GetTile(9, x, y) > 10) { code *= 10; } code += this.GetTile(9, x, y); code *= 10; if (this.GetTile(10, x, y) > 0 || this.GetTile(8, x, y) <= 2) { code++; } return TileRules.TryGetRenderer((TileTypes) code, out Tile tile) ? tile.TileType : TileTypes.None; }
  public bool TryGetTileTypeAt(int x, int y, out TileTypes type) { type = this.GetTileTypeAt(x, y); return type != 0; }
}
