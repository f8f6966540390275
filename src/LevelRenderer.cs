/*
 * Draws a level as a grid of square tiles cut from one sprite sheet, and builds a label listing
 * the score targets of the level's exit doors. The constructor loads the sheet and an element
 * array under the same key and maps fifteen display tile types to element bounds by position.
 * Deserialize reads the layout and ReadFlag. Draw and UpdateLabel both read LevelGrid, which only
 * LoadLevel sets. GetDisplayTile reduces each cell's terrain, actor or item to one mapped type, or
 * None when nothing is drawn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using LodeRunner.Tiles;


internal class LevelRenderer : UiComponent
{
    private readonly Texture2D _tileSheet;

    /// <summary>
    /// Every type GetDisplayTile returns other than None is a key here; Draw indexes the dictionary
    /// directly, so a missing key would throw.
    /// </summary>
    private readonly Dictionary<TileTypes, Rectangle> _tileSources;

    private Level LevelGrid;

    private bool _readFlag;

    /// <summary>
    /// Tile edge in pixels, used both as the drawn size and as the grid step.
    /// </summary>
    private readonly int _tileSize = 12;


    public LevelRenderer(Game game) : base(game)
    {
        Element[] elements;
        _tileSheet = loader.Load<Texture2D>(800, null);
        // The array needs at least fifteen entries, read by index below; their order decides which
        // sheet region each tile type uses.
        elements = loader.Load<Element[]>(800, null);

        _tileSources = new Dictionary<TileTypes, Rectangle>
        {
            {
                TileTypes.JakePeril,
                elements[0].Bounds
            },
            {
                TileTypes.Bungler,
                elements[1].Bounds
            },
            {
                TileTypes.HHBar,
                elements[2].Bounds
            },
            {
                TileTypes.GoldCoin,
                elements[3].Bounds
            },
            {
                TileTypes.Snare,
                elements[4].Bounds
            },
            {
                TileTypes.Hideout,
                elements[5].Bounds
            },
            {
                TileTypes.Transporter,
                elements[6].Bounds
            },
            {
                TileTypes.Bomb,
                elements[7].Bounds
            },
            {
                TileTypes.Ladder,
                elements[8].Bounds
            },
            {
                TileTypes.ExitDoor,
                elements[9].Bounds
            },
            {
                TileTypes.Goo,
                elements[10].Bounds
            },
            {
                TileTypes.Solid,
                elements[11].Bounds
            },
            {
                TileTypes.Blastable,
                elements[12].Bounds
            },
            {
                TileTypes.Phaze,
                elements[13].Bounds
            },
            {
                TileTypes.Liquid,
                elements[14].Bounds
            }
        };
    }


    protected internal override void Deserialize(BinaryReader reader)
    {
        ReadLayout(reader);
        // This flag decides whether UpdateLabel lists targets or sets a fixed string.
        ReadFlag = ReadBool(reader);
    }


    public override void Draw(TextSpriteBatch batch)
    {
        if (IsActive)
        {
            for (int col = 0; col < GridHelpers.Columns; col++)
            {
                for (int row = 0; row < GridHelpers.Rows; row++)
                {
                    // Loop indices are zero-based for pixel placement while the level is addressed
                    // from 1. Example: col 2, row 0 reads cell (3, 1) and draws at (X + 24, Y).
                    TileTypes tile = GetDisplayTile(col + 1, row + 1);
                    if (tile != TileTypes.None)
                    {
                        DrawTile(batch, _tileSheet, new Rectangle(col * _tileSize + X, row * _tileSize + Y, _tileSize, _tileSize),
                            _tileSources[tile], Color.White);
                    }
                }
            }
        }
    }


    /// <summary>
    /// excludeNext is passed on to UpdateLabel, where it drops Revision + 1 from the listed
    /// targets.
    /// </summary>
    public void LoadLevel(Level level, bool excludeNext = false)
    {
        LevelGrid = level;
        UpdateLabel(excludeNext);
    }


    /// <summary>
    /// Collects the distinct scores of exit-door cells, excluding ExitToSecret, across the 1-based
    /// grid, sorts them ascending and sets Label from them. When ReadFlag is false it sets a fixed
    /// string and returns before the refresh.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateLabel(bool excludeNext)
    {
        if (!ReadFlag)
        {
            Label = Strings.Get(9107);
            return;
        }

        List<int> targets = new List<int>();
        for (int x = 1; x <= GridHelpers.Columns; x++)
        {
            for (int y = 1; y <= GridHelpers.Rows; y++)
            {
                TileTypes tile = LevelGrid.GetTileTypeAt(x, y);
                if (!TileRules.IsExitDoor(tile) || tile == TileTypes.ExitToSecret)
                {
                    continue;
                }

                int target = LevelGrid.ScoreAt(x, y);
                // The Contains check keeps each score once even when several doors share it.
                if (!targets.Contains(target))
                {
                    targets.Add(target);
                }
            }
        }

        targets.Sort();
        if (targets.Count == 0)
        {
            // With no exit doors the target defaults to the next revision. Example: Revision 4 and
            // no doors gives [5].
            targets.Add(LevelGrid.Revision + 1);
        }

        // This also removes a default that was just added, leaving the list empty and selecting
        // the other string below.
        if (excludeNext)
        {
            int next = LevelGrid.Revision + 1;
            if (targets.Contains(next))
            {
                targets.RemoveAll(t => t == next);
            }
        }

        if (targets.Count == 0)
        {
            Label = Strings.Get(91012);
        }
        else
        {
            // Each target is formatted on its own, and the joined result fills the Strings.Get
            // format under the current culture.
            string list = JoinStrings(Module.r<string>(785854105), targets.Select(t => string.Format(Module.o<string>(-1195219708), t)));
            Label = FormatText(GetCurrentCulture(), Strings.Get(91013), list);
        }

        manager.Refresh();
    }


    /// <summary>
    /// Chooses what to draw for a 1-based cell: terrain from GetTileTypeAt first, then any actor,
    /// then the item from GetTileType; the first match wins.
    /// </summary>
    private TileTypes GetDisplayTile(int x, int y)
    {
        TileTypes tile = LevelGrid.GetTileTypeAt(x, y);
        switch (tile)
        {
            case TileTypes.Blastable:
            // A trapdoor is drawn with the Blastable region.
            case TileTypes.Trapdoor:
                return TileTypes.Blastable;
            case TileTypes.Solid:
                return TileTypes.Solid;
            case TileTypes.Goo:
                return TileTypes.Goo;
            case TileTypes.Phaze:
                return TileTypes.Phaze;
            case TileTypes.PhazeExit:
                // PhazeExit is drawn as Solid only while its score is below 4; otherwise it falls
                // through to the checks after the switch.
                if (LevelGrid.ScoreAt(x, y) < 4)
                {
                    return TileTypes.Solid;
                }

                break;
            case TileTypes.Ladder:
            case TileTypes.InvisibleLadder:
                return TileTypes.Ladder;
            case TileTypes.LadderExit:
                // LadderExit and both exit-door types are shown only when
                // SettingsStore.UseLoadingFlag is set; otherwise they fall through.
                if (SettingsStore.UseLoadingFlag)
                {
                    return TileTypes.Ladder;
                }

                break;
            case TileTypes.HHBar:
                return TileTypes.HHBar;
            case TileTypes.Hideout:
                return TileTypes.Hideout;
            case TileTypes.Liquid:
                return TileTypes.Liquid;
            case TileTypes.ExitDoor:
            case TileTypes.ExitToSecret:
                if (SettingsStore.UseLoadingFlag)
                {
                    return TileTypes.ExitDoor;
                }

                break;
        }

        // Tiles that pass IsCharacterExitDoor draw as exit doors whatever the setting.
        if (TileRules.IsCharacterExitDoor(tile))
        {
            return TileTypes.ExitDoor;
        }

        Cell cell;
        if (LevelGrid.TryGetActorAt(x, y, out cell))
        {
            // Any actor other than a Bungler is drawn with the JakePeril region.
            if (cell.TileType == TileTypes.Bungler)
            {
                return TileTypes.Bungler;
            }

            return TileTypes.JakePeril;
        }

        // Items are read with GetTileType, separate from the terrain read at the top;
        // key-compatible and tool tiles both use the Snare region.
        tile = LevelGrid.GetTileType(x, y);
        if (TileRules.IsGold(tile))
        {
            return TileTypes.GoldCoin;
        }

        if (TileRules.IsKeyCompatible(tile))
        {
            return TileTypes.Snare;
        }

        if (TileRules.IsSwitchTile(tile))
        {
            return TileTypes.Transporter;
        }

        if (TileRules.IsBomb(tile))
        {
            return TileTypes.Bomb;
        }

        if (TileRules.IsToolTile(tile))
        {
            return TileTypes.Snare;
        }

        // None makes Draw leave the cell blank.
        return TileTypes.None;
    }


    public bool ReadFlag
    {
        get
        {
            return _readFlag;
        }

        set
        {
            _readFlag = value;
        }
    }

    internal static bool ReadBool(BinaryReader reader)
    {
        return reader.ReadBoolean();
    }

    internal static void DrawTile(SpriteBatch batch, Texture2D texture, Rectangle destination, Rectangle? source, Color color)
    {
        // The texture region is scaled to the destination rectangle.
        batch.Draw(texture, destination, source, color);
    }

    internal static string JoinStrings(string separator, IEnumerable<string> values)
    {
        return string.Join(separator, values);
    }

    internal static CultureInfo GetCurrentCulture()
    {
        return CultureInfo.CurrentCulture;
    }

    internal static string FormatText(IFormatProvider provider, string format, params object[] args)
    {
        return string.Format(provider, format, args);
    }
}
