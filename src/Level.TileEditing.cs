/*
 * Edits a tile-based level held in a byte buffer: properties read and write fixed offsets, and
 * editing methods place, change, score and remove tiles one cell at a time. Terrain lives in
 * numbered attribute layers read with GetTile and written with SetTile, while basic tiles such as
 * Bungler are Cell records in the Actors list, which UpdateItem and RemoveItemAt write back
 * through SaveTiles after changing it. BuildCell captures a cell's layers 1 to 14 and its actor
 * record as an ActorState, and ApplyCell restores one by clearing the cell first. Tile enumeration
 * is lazy, through iterator objects created per call.
 */
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

internal partial class Level : IDisposable {
    /// <summary>
    /// The track is a short at offset 266; a nonzero value not defined in AudioTracks is reported
    /// as None, while zero is cast unchecked.
    /// </summary>
    public AudioManager.AudioTracks Tracks {
        get {
            short track = ReadShort(266);
            if (track != 0 && !Enum.IsDefined(typeof(AudioManager.AudioTracks), track)) {
                return AudioManager.AudioTracks.None;
            }
            return (AudioManager.AudioTracks)track;
        }
        set {
            WriteShort(266, (short)value);
        }
    }

    public short Revision {
        get {
            return ReadShort(4);
        }
        set {
            WriteShort(4, value);
        }
    }

    /// <summary>
    /// The title takes 256 bytes from offset 8; the setter writes whatever StringToBytes produces
    /// for that length.
    /// </summary>
    public string Title {
        get {
            return GridHelpers.FormatHexBytes(data, 8, 256);
        }
        set {
            WriteBlock(8, GridHelpers.StringToBytes(value, 256));
        }
    }

    public short Mode {
        get {
            return ReadShort(7850);
        }
        set {
            WriteShort(7850, value);
        }
    }

    /// <summary>
    /// The offset depends on Mode: Mode 2 or below, negatives included, uses headerOffset,
    /// otherwise footerOffset, so changing Mode between a write and a read moves where Slot is
    /// looked up.
    /// </summary>
    public short Slot {
        get {
            return ReadShort((Mode <= 2) ? headerOffset : footerOffset);
        }
        set {
            WriteShort((Mode <= 2) ? headerOffset : footerOffset, value);
        }
    }

    public bool IsComplete {
        get {
            // Complete only when the buffer length equals dataLength exactly.
            return data.Length == dataLength;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override string ToString() {
        return string.Format(Module.p<string>(-1247541849), Revision, Title);
    }

    public bool IsDirty {
        get {
            return dirty;
        }
        set {
            dirty = value;
        }
    }

    /// <summary>
    /// Random is seeded with Revision, so the same revision yields the same sequence.
    /// </summary>
    private void LoadItems() {
        Actors = EnumerateTiles().ToList<Cell>();
        random = new Random(Revision);
    }

    /// <summary>
    /// A positive value in layer 1 or layer 8 blocks the cell; actors are checked only when
    /// checkActors is true.
    /// </summary>
    public bool CanEnter(int x, int y, bool checkActors = false) {
        if (GetTile(1, x, y) > 0) {
            return false;
        }
        if (GetTile(8, x, y) > 0) {
            return false;
        }
        if (!checkActors) {
            return true;
        }
        return !ContainsActorAt(x, y);
    }

    /// <summary>
    /// Basic tiles become actor records; every other type writes its renderer's layer and value
    /// pairs, clears DontDraw for ladders, then runs ClearTile to set the variant and refresh
    /// neighbours.
    /// </summary>
    public void PlaceTile(TileTypes type, int x, int y) {
        if (IsOutOfBounds2(x, y)) {
            return;
        }
        if (type == 0) {
            return;
        }
        if (TileRules.IsBasicTile(type)) {
            AddItem(type, x, y);
            return;
        }
        Tile tile = TileRules.GetRenderer(type);
        foreach (KeyValuePair<int, int> current in tile.EnumerateAttributes()) {
            SetTile(current.Key, x, y, current.Value);
        }
        if (tile.IsLadder) {
            ClearCell(TileFlag.DontDraw, x, y);
        }
        ClearTile(type, x, y);
    }

    public void ApplyTileChange(TileTypes type, int x, int y, int value) {
        if (type == 0 || IsOutOfBounds2(x, y)) {
            return;
        }
        Tile tile = TileRules.GetRenderer(type);
        // The value is held inside the renderer's range, e.g. with a range of 1 to 9 a value of 12
        // becomes 9.
        value = (byte)MathHelper.Clamp(value, tile.Attribute4, tile.Attribute5);
        Cell cell;
        // A Bungler's record is removed and re-added with the new Value, as well as being written
        // to its layer below.
        if (type == TileTypes.Bungler && TryGetActorAt(x, y, out cell) && cell.TileType == TileTypes.Bungler) {
            RemoveActor(cell);
            cell.Value = (byte)value;
            UpdateItem(cell);
        }
        if (TileRules.IsExitDoor(type)) {
            // Exit doors store the value as a position split across layers 13 and 14; ScoreAt
            // converts it back.
            int[] position = IndexToPosition(value);
            SetTile(13, x, y, position[0]);
            SetTile(14, x, y, position[1]);
        } else {
            SetTile(tile.Attribute3, x, y, value);
        }
    }

    /// <summary>
    /// Returns -1 for a cell with no blocking layer and no actor. Otherwise the first solid tile
    /// that is not a Bungler decides the score.
    /// </summary>
    public int ScoreAt(int x, int y) {
        if (CanEnter(x, y, true)) {
            return -1;
        }
        foreach (TileTypes type in this[x, y]) {
            Tile tile = TileRules.GetRenderer(type);
            // A Bungler's value is its record's Value, read after the loop.
            if (!tile.IsSolid || type == TileTypes.Bungler) {
                continue;
            }
            if (!TileRules.IsExitDoor(type)) {
                return GetTile(tile.Attribute3, x, y);
            }
            int index = PositionToIndex(GetTile(13, x, y), GetTile(14, x, y));
            // An index of 0 or less falls back to Revision + 1, e.g. Revision 4 gives 5.
            return index > 0 ? index : Revision + 1;
        }
        Cell cell;
        if (TryGetActorAt(x, y, out cell) && cell.TileType == TileTypes.Bungler) {
            return cell.Value;
        }
        return -1;
    }

    public void RemoveItemAt(int x, int y) {
        Level.ClearContext context = new Level.ClearContext();
        context.TargetX = x;
        context.TargetY = y;
        // Switch tiles get 255 in layer 7 before MoveThroughTransporter runs.
        if (TileRules.IsSwitchTile(GetTileType(context.TargetX, context.TargetY))) {
            SetTile(7, context.TargetX, context.TargetY, 255);
            MoveThroughTransporter(context.TargetX, context.TargetY);
        }
        ResetSlot(context.TargetX, context.TargetY);
        // The primary type is read before ClearCell wipes it, so neighbours are refreshed only if
        // the cell held something.
        TileTypes type = GetTileTypeAt(context.TargetX, context.TargetY);
        ClearCell(context.TargetX, context.TargetY);
        if ((int)type > 0) {
            ForEachNeighbor(context.TargetX, context.TargetY, null);
        }
        // The actor list is saved only when at least one record at this position was removed.
        if (Actors.RemoveAll(new Predicate<Cell>(context.Matches)) > 0) {
            SaveTiles(Actors);
        }
    }

    /// <summary>
    /// Basic types remove the actor here, editor-only types reset the cell, special types clear it;
    /// any other type does nothing.
    /// </summary>
    public void DrawTile(TileTypes type, int x, int y) {
        if (type == 0) {
            return;
        }
        if (TileRules.IsBasicTile(type)) {
            Cell cell;
            if (TryGetActorAt(x, y, out cell)) {
                RemoveActor(cell);
            }
            return;
        }
        if (TileRules.IsEditorOnlyTile(type)) {
            ResetCell(x, y, true);
            return;
        }
        if (TileRules.IsSpecialTile(type)) {
            ClearTile(x, y);
        }
    }

    private void ClearTile(TileTypes type, int x, int y) {
        // Switch tiles go through MoveThroughTransporter; the listed terrain types store their
        // variant in layer 10 and refresh neighbours, and other types are left untouched.
        if (TileRules.IsSwitchTile(type)) {
            MoveThroughTransporter(x, y);
            return;
        }
        switch (type) {
        case TileTypes.Solid:
        case TileTypes.Blastable:
        case TileTypes.Goo:
        case TileTypes.Phaze:
        case TileTypes.Trapdoor:
        case TileTypes.PhazeExit:
        case TileTypes.LadderBuried:
        case TileTypes.Hideout:
        case TileTypes.Liquid:
            this.SetTile(10, x, y, this.GetTileVariant(x, y, type));
            this.ForEachNeighbor(x, y, null);
            break;
        }
    }

    public void ApplyCell(ActorState state) {
        int x = state.Position.X;
        int y = state.Position.Y;
        // The cell is cleared first, so attributes 1 to 14 and the saved actor land on an empty
        // cell; finally each tile present is redrawn.
        this.RemoveItemAt(x, y);
        // Index 0 of Values is unused, so indices match layer numbers.
        for (int i = 1; i <= 14; i++) {
            this.SetTile(i, x, y, state.Values[i]);
        }
        // The saved record is restored before the redraw loop, which enumerates the restored cell.
        this.UpdateItem(state.Packed);
        using (IEnumerator<TileTypes> enumerator = this.EnumerateTiles(x, y).GetEnumerator()) {
            while (enumerator.MoveNext()) {
                TileTypes current = enumerator.Current;
                this.ClearTile(current, x, y);
            }
        }
    }

    public ActorState BuildCell(int x, int y) {
        Level.CellContext context = new Level.CellContext();
        context.TargetX = x;
        context.TargetY = y;
        // Fifteen slots so layers 1 to 14 map to their own indices.
        int[] array = new int[15];
        for (int i = 1; i <= 14; i++) {
            array[i] = this.GetTile(i, context.TargetX, context.TargetY);
        }
        return new ActorState {
            Packed = this.Actors.FirstOrDefault(new Func<Cell, bool>(context.Matches)),
            Position = new Point(context.TargetX, context.TargetY),
            Values = array,
            PrimaryTile = this.GetTileTypeAt(context.TargetX, context.TargetY),
            SecondaryTile = this.GetTileType(context.TargetX, context.TargetY)
        };
    }

    public IEnumerable<TileTypes> this[int x, int y] {
        get {
            return this.EnumerateTiles(x, y);
        }
    }

    public IEnumerable<TileTypes> this[Point point] {
        get {
            return this.EnumerateTiles(point.X, point.Y);
        }
    }

    public bool ContainsTile(TileTypes type, int x, int y) {
        foreach (TileTypes current in this[x, y]) {
            if (current == type) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Nothing is scanned until the result is enumerated, and each enumeration walks the level
    /// again.
    /// </summary>
    public IEnumerable<Point> GetPoints(TileTypes type, int originY = -1) {
        return new Level.PointsIterator(-2)
        {
            owner = this,
            TargetType = type,
            OriginY = originY
        };
    }

    private IEnumerable<TileTypes> EnumerateTiles(int x, int y) {
        return new Level.TileTypeEnumerator(-2)
        {
            owner = this,
            OriginX = x,
            OriginY = y
        };
    }

    /// <summary>
    /// With no tiles present this is default(TileTypes), the zero value.
    /// </summary>
    public TileTypes LastTile(int x, int y) {
        return this[x, y].LastOrDefault<TileTypes>();
    }

    public IEnumerable<TileTypes> EnumerateNeighbors(int x, int y) {
        return new Level.NeighborTileEnumerator(-2)
        {
            Grid = this,
            OriginX = x,
            OriginY = y
        };
    }

    public IEnumerable<TileTypes> GetTiles(int x, int y) {
        return this.EnumerateTiles(x, y);
    }

    /// <summary>
    /// Non-basic types are ignored. Other types first lose any record with the same key, keeping
    /// one record per key; then the new record is appended and the whole list is saved.
    /// </summary>
    private void UpdateItem(Cell cell) {
        Level.KeyMatchHelper helper = new Level.KeyMatchHelper();
        helper.Target = cell;
        if (!TileRules.IsBasicTile(helper.Target.TileType)) {
            return;
        }
        if (helper.Target.TileType == TileTypes.Bungler) {
            // Only one Bungler is kept while Slot equals the default slot, so the existing one is
            // replaced. If no Bungler is in the list yet, the new one is simply added.
            if (this.Slot == this.defaultSlot) {
                int bunglerIndex = this.Actors.FindIndex(new Predicate<Cell>(Level.PredicateCache.Instance.IsBungler));
                if (bunglerIndex >= 0) {
                    this.Actors.RemoveAt(bunglerIndex);
                }
            }
        } else {
            this.Actors.RemoveAll(new Predicate<Cell>(helper.MatchesKey));
        }
        this.Actors.Add(helper.Target);
        this.SaveTiles(this.Actors);
    }

    private void AddItem(TileTypes type, int x, int y) {
        // Bungler records get Variant 1; other types store their numeric value cast to a byte.
        UpdateItem(new Cell {
            Variant = (type == TileTypes.Bungler) ? (byte)1 : (byte)(int)type,
            X = (byte)x,
            Y = (byte)y,
            TileType = type
        });
    }
}
