/*
 * Draws a 28 by 16 tile map at 12 pixels per tile, reducing each cell to one of fifteen tileset
 * frames, and builds a caption listing the levels its exit doors lead to. SetMap stores the map
 * and rebuilds the caption at once, so LoadState should already have set IsValid, or the caption
 * shows the fixed invalid text. Both Draw and the caption scan use the map's 1-based coordinates.
 * GetEditorTile picks each cell's frame: terrain first, then characters, then items.
 */
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

class TilePlayfield : Widget
{
    private readonly Texture2D _tileset;
    /// <summary>
    /// Has a key for every type GetEditorTile returns except None, and Draw indexes it directly, so
    /// a new return value needs an entry here.
    /// </summary>
    private readonly Dictionary<TileTypes, Rectangle> _tileFrames;
    private TileMap _map;

    /// <summary>
    /// With 12-pixel tiles the whole grid covers 336 by 192 pixels, starting at PositionX,
    /// PositionY.
    /// </summary>
    private readonly int _tileSize = 12;

    /// <summary>
    /// When false, RefreshExits shows a fixed message instead of scanning the map.
    /// </summary>
    public bool IsValid { get; set; }

    /// <summary>
    /// The frame array is read by position, so it needs at least 15 entries in the order the
    /// dictionary lists them.
    /// </summary>
    public TilePlayfield(Game b)
        : base(b)
    {
        // Get tileset spritesheet frames
        Frame[] frames = Content._zgA<Frame[]>(800, null);

        // Populate the tileset
        _tileset = Content._zgA<Texture2D>(800, null);

        // Populate the dictionary
        _tileFrames = new Dictionary<TileTypes, Rectangle>
        {
            { TileTypes.JakePeril, frames[0]._Lf },
            { TileTypes.Bungler, frames[1]._Lf },
            { TileTypes.HHBar, frames[2]._Lf },
            { TileTypes.GoldCoin, frames[3]._Lf },
            { TileTypes.Snare, frames[4]._Lf },
            { TileTypes.Hideout, frames[5]._Lf },
            { TileTypes.Transporter, frames[6]._Lf },
            { TileTypes.Bomb, frames[7]._Lf },
            { TileTypes.Ladder, frames[8]._Lf },
            { TileTypes.ExitDoor, frames[9]._Lf },
            { TileTypes.Goo, frames[10]._Lf },
            { TileTypes.Solid, frames[11]._Lf },
            { TileTypes.Blastable, frames[12]._Lf },
            { TileTypes.Phaze, frames[13]._Lf },
            { TileTypes.Liquid, frames[14]._Lf }
        };
    }

    // Draw the map's tiles, row by row and column by column.
    public override void Draw(DrawContext b)
    {
        if (IsEnabled)
        {
            TileTypes tile = 0;

            // Column
            for (int x = 0; x < 28; x++)
            {
                // Row
                for (int y = 0; y < 16; y++)
                {
                    // +1 needed since map coordinates start at 1
                    tile = GetEditorTile(x + 1, y + 1);

                    // A 0 tile is skipped; for example x = 3, y = 2 reads map cell (4, 3) and
                    // fills the 12-pixel square at (36 + PositionX, 24 + PositionY).
                    if (tile == 0)
                    {
                        // Empty tile, nothing to draw
                        continue;
                    }

                    // Draw tile sheet frame
                    b.Draw(_tileset,
                                new Rectangle(x * _tileSize + PositionX, y * _tileSize + PositionY, _tileSize, _tileSize),
                                    _tileFrames[tile], Color.White);
                }
            }
        }
    }

    // Load the playfield state
    protected internal override void LoadState(BinaryReader b)
    {
        // Call Base
        _Qm(b);

        // This is the value right after whatever _Qm consumes, and SetMap should run after it so
        // the caption reflects it.
        IsValid = b.ReadBoolean();
    }

    // Set the map to show and refresh the exit caption
    public void SetMap(TileMap b, bool excludeNext = false)
    {
        _map = b;

        RefreshExits(excludeNext);
    }

    // Build the caption listing the levels the map's exits lead to
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RefreshExits(bool excludeNext)
    {
        // The early return also skips the Scene call at the end.
        if (!IsValid)
        {
            Text = Strings._1g(9107);

            return;
        }

        // Holds all levels reached through exit doors
        List<int> levels = new List<int>();

        // Level index of an exit door
        int index = 0;

        for (int x = 1; x <= 28; x++)
        {
            for (int y = 1; y <= 16; y++)
            {
                // An exit door's cell index is taken as its target level, and the secret exit is
                // left out.
                TileTypes tile = _map.GetTileAt(x, y);

                // Only exit doors, but not the secret exit
                if (!TileRegistry.IsExitDoor(tile) || tile == TileTypes.ExitToSecret)
                {
                    continue;
                }

                index = _map.GetTileIndex(x, y);

                // Duplicates are dropped and the list is sorted, so doors with indices 7, 3, 7
                // give 3, 7.
                if (!levels.Contains(index))
                {
                    levels.Add(index);
                }
            }
        }

        levels.Sort();

        // No exit door found, so the following level is reached
        if (levels.Count == 0)
        {
            // For example, a level 5 map with no exit doors lists level 6.
            levels.Add(_map.Level + 1);
        }

        // Removing level + 1 can empty the list, as in the level 5 example, and an empty list
        // selects the other message below.
        if (excludeNext)
        {
            int next = _map.Level + 1;

            if (levels.Contains(next))
            {
                levels.RemoveAll(level => level == next);
            }
        }

        if (levels.Count == 0)
        {
            Text = Strings._1g(91012);
        }
        else
        {
            // Each level is formatted on its own and the results are joined with a separator
            // before they go into the caption's format string.
            string joined = string.Join(Module.p<string>(-162390385), levels.Select(level => string.Format(Module.t<string>(-1521507962), level)));

            Text = string.Format(CultureInfo.CurrentCulture, Strings._1g(91013), joined);
        }

        Scene._hG();
    }

    // Get the tile to show at a given location.
    private TileTypes GetEditorTile(int x, int y)
    {
        TileTypes tile = _map.GetTileAt(x, y);

        // Terrain wins over characters and items in the same cell, because every matching case
        // here returns at once.
        switch (tile)
        {
            case TileTypes.Blastable:
            case TileTypes.Trapdoor:
                return TileTypes.Blastable;
            case TileTypes.Solid:
                return TileTypes.Solid;
            case TileTypes.Goo:
                return TileTypes.Goo;
            case TileTypes.Phaze:
                return TileTypes.Phaze;
            // A phaze exit with index 4 or more matches no case and falls through to the checks
            // below.
            case TileTypes.PhazeExit when _map.GetTileIndex(x, y) < 4:
                return TileTypes.Solid;
            case TileTypes.HHBar:
                return TileTypes.HHBar;
            case TileTypes.Ladder:
            case TileTypes.LadderTop:
                return TileTypes.Ladder;
            // Ladder exits and both exit door kinds are drawn this way only while
            // SettingsManager.IsAllowed is true; otherwise they fall through as well.
            case TileTypes.LadderExit when SettingsManager.IsAllowed:
                return TileTypes.Ladder;
            case TileTypes.ExitDoor when SettingsManager.IsAllowed:
            case TileTypes.ExitToSecret when SettingsManager.IsAllowed:
                return TileTypes.ExitDoor;
            case TileTypes.Hideout:
                return TileTypes.Hideout;
            case TileTypes.Liquid:
                return TileTypes.Liquid;
        }

        if (TileRegistry.IsCharacterExitDoor(tile))
        {
            return TileTypes.ExitDoor;
        }

        // Characters placed on the map
        if (_map.TryGetActorAt(x, y, out TileInfo2 actor))
        {
            // Any actor other than a Bungler uses the JakePeril frame.
            if (actor._D2 != TileTypes.Bungler)
            {
                return TileTypes.JakePeril;
            }

            return TileTypes.Bungler;
        }

        // Items placed on the map
        tile = _map.ReadTileType(x, y);

        // Items come from ReadTileType, a separate read from GetTileAt; the first matching test
        // wins, and key-compatible and tool items share the Snare frame.
        if (TileRegistry.IsGold(tile))
        {
            return TileTypes.GoldCoin;
        }

        if (TileRegistry.IsKeyCompatible(tile))
        {
            return TileTypes.Snare;
        }

        if (TileRegistry.IsSwitchTile(tile))
        {
            return TileTypes.Transporter;
        }

        if (TileRegistry.IsBomb(tile))
        {
            return TileTypes.Bomb;
        }

        if (TileRegistry.IsToolTile(tile))
        {
            return TileTypes.Snare;
        }

        return TileTypes.None;
    }
}
