/*
 * Maps a fixed-size byte buffer of level data onto typed properties and lets callers place, set,
 * read, clear, snapshot and restore the tile content of single grid cells. Header values are
 * stored as shorts at fixed offsets, and Lives and Audio fall back to defaults when the stored
 * value is out of range. Placing a tile either spawns an actor or writes the renderer's layer
 * values into the cell, and then RenderTile recomputes neighbour masks for tiles that join with
 * their neighbours. CaptureCell and RefreshCell are a pair: the first copies layers 1 to 14 and
 * the matching entity, and the second clears the cell and writes them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;

internal partial class TileMap : IDisposable
{
    #region FIELDS - PUBLIC

    public short Lives
    {
        get
        {
            // Stored values outside 0 to 8 read as 4, so a stored 9 or -1 gives 4. The setter does
            // not check the value, so an out-of-range value stays in the buffer and is only masked
            // when read.
            var n = ReadShort(270);

            if(n < 0 || n > 8)
            {
                n = 4;
            }

            return n;
        }

        set => WriteShort(270, value);
    }

    public bool IsEnabled
    {
        get => ReadShort(264) != 0;
        // Written as 1 or 0, but the getter treats any nonzero short as enabled.
        set => WriteShort(264, (short)(value ? 1 : 0));
    }

    public AudioManager.AudioTracks Audio
    {
        get
        {
            // A stored 0 and any value not defined in AudioTracks both read as None.
            var n = ReadShort(266);

            if(n == 0)
            {
                return AudioManager.AudioTracks.None;
            }

            if(!typeof(AudioManager.AudioTracks).IsEnumDefined(n))
            {
                return AudioManager.AudioTracks.None;
            }

            return (AudioManager.AudioTracks)n;
        }

        set => WriteShort(266, (short)value);
    }

    public short Level
    {
        get => ReadShort(4);
        set => WriteShort(4, value);
    }

    public string Name
    {
        get => GridHelper.HexBytesToText(data, 8, 256);
        set => CopyInto(8, GridHelper.HexToBytes(value, 256));
    }

    public short Mode
    {
        get => ReadShort(7850);
        set => WriteShort(7850, value);
    }

    public short ActiveSlot
    {
        // The offset depends on Mode: modes up to 2 use primarySlotOffset and higher modes use
        // longOffset, so changing Mode changes which field this property reads and writes.
        get => ReadShort(Mode <= 2 ? primarySlotOffset : longOffset);
        set => WriteShort(Mode <= 2 ? primarySlotOffset : longOffset, value);
    }

    public bool IsSizeValid => data.Length == chunkSize;

    public bool IsDirty
    {
        get => isDirty;
        set => isDirty = value;
    }

    #endregion

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override string ToString() => $"_P8G6_{Level}_{Name}";

    private void Initialize()
    {
        // Entities is a list snapshot of EnumerateTiles. The random generator is seeded with
        // Level, so the same level number gives the same sequence.
        Entities = EnumerateTiles().ToList();

        random = new Random(Level);
    }

    public bool IsPassable(int x, int y, bool checkActors = default)
    {
        // A cell is blocked when layer 1 or layer 8 holds a positive value. Actors are only
        // consulted when checkActors is true, and it defaults to false.
        if(TileAt(1, x, y) > 0)
        {
            return false;
        }

        if(TileAt(8, x, y) > 0)
        {
            return false;
        }

        if(!checkActors)
        {
            return true;
        }

        return !HasActorAt(x, y);
    }

    public void PlaceTile(TileTypes type, int x, int y)
    {
        if(IsOutsideGrid(x, y))
        {
            return;
        }

        if(type == TileTypes.None)
        {
            return;
        }

        // Basic tiles become actors and skip the layer writes and RenderTile entirely.
        if(TileRegistry.IsBasicTile(type))
        {
            SpawnActor(type, x, y);

            return;
        }

        var info = TileRegistry.GetRenderer(type);

        foreach(var layer in info._Xr())
        {
            SetCell(layer.Key, x, y, layer.Value);
        }

        if(info._OX)
        {
            ClearTile(TileFlag.DontDraw, x, y);
        }

        RenderTile(type, x, y);
    }

    public void SetTile(TileTypes type, int x, int y, int value)
    {
        if(type == TileTypes.None)
        {
            return;
        }

        if(IsOutsideGrid(x, y))
        {
            return;
        }

        var info = TileRegistry.GetRenderer(type);

        // The value is clamped into the renderer's _jy to _oP range, so with a range of 1 to 5 a
        // value of 9 becomes 5.
        value = (byte)MathHelper.Clamp(value, info._jy, info._oP);

        // A Bungler actor already on the cell is removed before its _yR changes and re-added
        // afterwards, rather than changed in place.
        if(type == TileTypes.Bungler && TryGetActorAt(x, y, out var actor) && actor._D2 == TileTypes.Bungler)
        {
            RemoveActor(actor);

            actor._yR = (byte)value;

            AddActor(actor);
        }

        // Most types keep the value in the single layer _hq. Exit doors split it with
        // DecomposeIndex across layers 13 and 14, and GetTileIndex joins the two parts again with
        // ComposeIndex.
        if(!TileRegistry.IsExitDoor(type))
        {
            SetCell(info._hq, x, y, value);

            return;
        }

        var parts = DecomposeIndex(value);

        SetCell(13, x, y, parts[0]);

        SetCell(14, x, y, parts[1]);
    }

    public int GetTileIndex(int x, int y)
    {
        // Returns -1 when the cell is passable with actors included, or when no tile with _vx
        // yields a value. Otherwise the first tile with _vx decides the result.
        if(IsPassable(x, y, true))
        {
            return -1;
        }

        foreach(var type in this[x, y])
        {
            var info = TileRegistry.GetRenderer(type);

            if(!info._vx)
            {
                continue;
            }

            if(TileRegistry.IsExitDoor(type))
            {
                var index = ComposeIndex(TileAt(13, x, y), TileAt(14, x, y));

                // A composed door index of 0 or less reports Level + 1, so on level 3 it gives 4.
                return index > 0 ? index : Level + 1;
            }

            if(info._DgA == TileTypes.Bungler)
            {
                // A Bungler tile with no actor on the cell is skipped, and the loop moves on to
                // the next tile.
                if(!TryGetActorAt(x, y, out var actor))
                {
                    continue;
                }

                return actor._yR;
            }

            return TileAt(info._hq, x, y);
        }

        return -1;
    }

    public void ClearCell(int x, int y)
    {
        var filter = new PositionFilter
        {
            targetX = x, targetY = y
        };

        // Switch tiles get layer 7 set to 255 and their transporter targets cleared while the tile
        // type can still be read.
        if(TileRegistry.IsSwitchTile(ReadTileType(filter.targetX, filter.targetY)))
        {
            SetCell(7, filter.targetX, filter.targetY, 255);

            ClearTransporterTargets(filter.targetX, filter.targetY);
        }

        ResetCell(filter.targetX, filter.targetY);

        // The tile is read after ResetCell but before ClearCellLayers, so neighbours are only
        // updated when something occupied the cell.
        var tile = GetTileAt(filter.targetX, filter.targetY);

        ClearCellLayers(filter.targetX, filter.targetY);

        if(tile > TileTypes.None)
        {
            UpdateNeighbors(filter.targetX, filter.targetY, null);
        }

        // Entities is written back only when at least one matching entry was removed.
        if(Entities.RemoveAll(filter.Matches) > 0)
        {
            WriteTiles(Entities);
        }
    }

    public void UpdateCell(TileTypes type, int x, int y)
    {
        if(type == TileTypes.None)
        {
            return;
        }

        // Basic tiles remove the actor on the cell, editor-only tiles refresh the surrounding area
        // and special tiles update their borders. Any other type does nothing.
        if(TileRegistry.IsBasicTile(type))
        {
            if(TryGetActorAt(x, y, out var actor))
            {
                RemoveActor(actor);
            }
        }
        else if(TileRegistry.IsEditorOnlyTile(type))
        {
            RefreshTileArea(x, y, true);
        }
        else if(TileRegistry.IsSpecialTile(type))
        {
            UpdateTileBorders(x, y);
        }
    }

    private void RenderTile(TileTypes type, int x, int y)
    {
        if(TileRegistry.IsSwitchTile(type))
        {
            ClearTransporterTargets(x, y);
        }

        // Only the listed types get layer 10 set to their neighbour mask and trigger a neighbour
        // update. Other types get no more than the transporter clearing above.
        switch(type)
        {
            case TileTypes.Hideout:
            case TileTypes.Goo:
            case TileTypes.LadderBuried:
            case TileTypes.Solid:
            case TileTypes.Blastable:
            case TileTypes.Liquid:
            case TileTypes.Trapdoor:
            case TileTypes.PhazeExit:
            case TileTypes.Phaze:
            {
                SetCell(10, x, y, ComputeNeighborMask(x, y, type));

                UpdateNeighbors(x, y, null);

                break;
            }
        }
    }

    public void RefreshCell(CellState state)
    {
        var x = state.Location.X;

        var y = state.Location.Y;

        // The cell is cleared first so that old layers, entities and neighbour state do not mix
        // with the restored values. Each restored tile is rendered again afterwards.
        ClearCell(x, y);

        for(var layer = 1; layer <= 14; layer++)
        {
            SetCell(layer, x, y, state.Distances[layer]);
        }

        AddActor(state.Record);

        foreach(var type in EnumerateTiles2(x, y))
        {
            RenderTile(type, x, y);
        }
    }

    public CellState CaptureCell(int x, int y)
    {
        var search = new ColumnSearch
        {
            lookupX = x, lookupY = y
        };

        // The array has 15 slots so that layer numbers index it directly, and slot 0 is left
        // unused.
        var layers = new int[15];

        for(var layer = 1; layer <= 14; layer++)
        {
            layers[layer] = TileAt(layer, search.lookupX, search.lookupY);
        }

        return new CellState
        {
            Record = Entities.FirstOrDefault(search.Matches), Location = new Point(search.lookupX, search.lookupY),
            Distances = layers, InitialTile = GetTileAt(search.lookupX, search.lookupY),
            ActiveTile = ReadTileType(search.lookupX, search.lookupY)
        };
    }

    [IndexerName("TilesIndexer")]
    public IEnumerable<TileTypes> this[int x, int y] => EnumerateTiles2(x, y);

    [IndexerName("TilesIndexer")]
    public IEnumerable<TileTypes> this[Point point] => EnumerateTiles2(point.X, point.Y);

    public bool ContainsTile(TileTypes type, int x, int y)
    {
        foreach(var tile in this[x, y])
        {
            if(tile == type)
            {
                return true;
            }
        }

        return false;
    }

    [IteratorStateMachine(typeof(TilePointIterator))]
    public IEnumerable<Point> FindTilePositions(TileTypes type, int index = -1)
        => new TilePointIterator(-2) { owner = this, sourceTileType = type, baseIndex = index };

    [IteratorStateMachine(typeof(TileEnumerator))]
    private IEnumerable<TileTypes> EnumerateTiles2(int x, int y) => new TileEnumerator(-2) { owner = this, InitialX = x, InitialY = y };

    /// <summary>
    /// Returns the last tile the cell's enumeration yields, or the default TileTypes value when the
    /// cell has none.
    /// </summary>
    public TileTypes GetTopTile(int x, int y) => this[x, y].LastOrDefault();

    [IteratorStateMachine(typeof(DisposableTileTypeSequence))]
    public IEnumerable<TileTypes> ScanTiles(int x, int y)
        => new DisposableTileTypeSequence(-2) { map = this, Columns = x, Rows = y };

    public IEnumerable<TileTypes> GetTiles(int x, int y) => EnumerateTiles2(x, y);
}
