/*
 * Draws the level's 28 by 16 cell grid, one column at a time, from two tile layers per cell: a
 * base type from GetTileAt and an overlay type from ReadTileType. For each cell, the overlay is
 * usually drawn first and the base second. For some base types the overlay is then drawn again so
 * it sits on top, and further layers are gated by SettingsManager.IsAllowed. DrawTile and
 * DrawLegendEdge are helpers of DrawTiles, and every draw goes to the shared canvas, mostly from
 * View.frameTexture.
 */
using Microsoft.Xna.Framework;
using LodeRunner.Tiles;

internal partial class LevelScreen : DrawableGameComponent, IUpdatable, IRestartable, ILevelListener, IPausable
{
    private void DrawTiles()
    {
        Vector2 position;
        TileTypes tileType2;
        // Both loops are inclusive and start at 1, so cell coordinates are 1-based and run from
        // (1,1) to (28,16).
        for(var nCellX = 1; nCellX <= 28; ++nCellX)
        {
            for(var nCellY = 1; nCellY <= 16; ++nCellY)
            {
                position = GridHelper.CellToPixel(nCellX, nCellY);
                var tileType = level.GetTileAt(nCellX, nCellY);
                tileType2 = level.ReadTileType(nCellX, nCellY);
                // A DontDraw flag hides the base texture and, for Blastable cells, selects the
                // edge or overlay paths below.
                var canDraw = !level.ContainsTile(TileFlag.DontDraw, nCellX, nCellY);

                if(tileType2 > 0)
                {
                    // Regenerating bombs, plain and 3D, use the sprite of their matching bomb, so
                    // BombRegen3DJake draws as BombJake. Only the local changes, and the rest of
                    // this iteration sees the replaced type.
                    if(TileRegistry.IsSpecialBlock(tileType2))
                    {
                        switch(tileType2)
                        {
                            case TileTypes.BombRegen:
                                tileType2 = TileTypes.Bomb;
                                break;

                            case TileTypes.BombRegen3D:
                                tileType2 = TileTypes.Bomb;
                                break;

                            case TileTypes.BombRegenJake:
                                tileType2 = TileTypes.BombJake;
                                break;

                            case TileTypes.BombRegen3DJake:
                                tileType2 = TileTypes.BombJake;
                                break;

                            case TileTypes.BombRegenDigmo:
                                tileType2 = TileTypes.BombDigmo;
                                break;

                            case TileTypes.BombRegen3DDigmo:
                                tileType2 = TileTypes.BombDigmo;
                                break;

                            case TileTypes.BombRegenJane:
                                tileType2 = TileTypes.BombJane;
                                break;

                            case TileTypes.BombRegen3DJane:
                                tileType2 = TileTypes.BombJane;
                                break;

                            case TileTypes.BombRegenWes:
                                tileType2 = TileTypes.BombWes;
                                break;

                            case TileTypes.BombRegen3DWes:
                                tileType2 = TileTypes.BombWes;
                                break;
                        }
                    }

                    // A visible Blastable cell without ToolPeek skips the overlay here. Its
                    // overlay can then only be drawn at the end of the loop, and only when
                    // SettingsManager.IsAllowed is true.
                    if(tileType != TileTypes.Blastable || !canDraw || level.ContainsTile(TileFlag.ToolPeek, nCellX, nCellY))
                    {
                        DrawTile(tileType2, nCellX, nCellY);
                    }
                }

                if(tileType > 0)
                {
                    var count = level.ReadCountAt(nCellX, nCellY);
                    // With TLR blasting on, a hidden Blastable cell shows an edge piece instead of
                    // its texture.
                    if(tileType == TileTypes.Blastable && SettingsManager.Settings.UseTlrBlasting && !canDraw)
                    {
                        DrawLegendEdge(canvas, nCellX, nCellY);
                    }
                    else if((tileType == TileTypes.LadderExit || tileType == TileTypes.ExitToSecret || tileType == TileTypes.BunglerEntryDoor) && SettingsManager.IsAllowed)
                    {
                        DrawTexture(canvas, View.frameTexture, position, new Rectangle?(TileRegistry.GetRenderer(tileType)._PIA(false)), Color.White);
                    }
                    else if((tileType == TileTypes.ExitDoor || tileType == TileTypes.ExitDoorAll) && (forceDraw || SettingsManager.IsAllowed))
                    {
                        activeTiles2[new Point(nCellX, nCellY)].DrawAt(canvas, position, new Rectangle());
                    }
                    else
                    {
                        // Liquid never gets its static frame here, and hidden cells get none
                        // either.
                        if(canDraw && tileType != TileTypes.Liquid)
                        {
                            DrawTexture(canvas, View.frameTexture, position, new Rectangle?(TileRegistry.GetRenderer(tileType)._Ks(count, false)), Color.White);
                        }

                        // A Trapdoor gets a second frame on top when IsAllowed is true, even when
                        // canDraw is false.
                        if(SettingsManager.IsAllowed && tileType == TileTypes.Trapdoor)
                        {
                            DrawTexture(canvas, View.frameTexture, position, new Rectangle?(TileRegistry.GetRenderer(tileType)._Ks(count, true)), Color.White);
                        }

                        if(TileRegistry.IsExitDoor(tileType) && TileRegistry.IsCharacterExitDoor(tileType))
                        {
                            activeTiles2[new Point(nCellX, nCellY)].DrawAt(canvas, position, new Rectangle());
                        }
                    }
                }

                // For these base types the overlay is drawn again after the base so that it ends
                // up above it.
                if(tileType == (TileTypes)8510 || tileType == (TileTypes)8511 || tileType == TileTypes.BunglerEntryDoor || tileType == TileTypes.Hideout)
                {
                    if(tileType2 > 0)
                    {
                        DrawTile(tileType2, nCellX, nCellY);
                    }
                }

                if(TileRegistry.IsExitDoor(tileType) && tileType2 > 0)
                {
                    DrawTile(tileType2, nCellX, nCellY);
                }

                // Everything after this point is drawn only when SettingsManager.IsAllowed is
                // true.
                if(!SettingsManager.IsAllowed)
                {
                    continue;
                }

                // The Bungler sprite is drawn only if an actor is found at the cell with _D2 equal
                // to Bungler and the cell carries BuriedBungler.
                if(level.TryGetActorAt(nCellX, nCellY, out TileInfo2 actor) && actor._D2 == TileTypes.Bungler && level.ContainsTile(TileFlag.BuriedBungler, nCellX, nCellY))
                {
                    DrawTexture(canvas, View.frameTexture, position, new Rectangle?(TileRegistry.GetRenderer(TileTypes.Bungler)._PIA(true)), Color.White);
                }

                // Draws the overlay's alternate frame over a visible Blastable or Goo base.
                if(tileType2 > 0 && (tileType == TileTypes.Blastable || tileType == TileTypes.Goo) && canDraw)
                {
                    DrawTexture(canvas, View.frameTexture, position, new Rectangle?(TileRegistry.GetRenderer(tileType2)._PIA(true)), Color.White);
                }
            }
        }
    }

    /// <summary>
    /// Timed powerups are drawn by the owner of their tile record and return early. Every other
    /// type draws its _PIA(false) frame at the cell's pixel position.
    /// </summary>
    private void DrawTile(TileTypes tileType, int nCellX, int nCellY)
    {
        Vector2 position = GridHelper.CellToPixel(nCellX, nCellY);
        if(TileRegistry.IsTimedPowerup(tileType))
        {
            TryFindTileRecord(nCellX, nCellY, out TileEntry entry);
            entry.owner.DrawAt(canvas, position, new Rectangle());
            return;
        }

        DrawTexture(canvas, View.frameTexture, position, new Rectangle?(TileRegistry.GetRenderer(tileType)._PIA(false)), Color.White);
    }

    /// <summary>
    /// Draws the LegendReturnsEdge frame selected by the level's neighbor index for the cell. An
    /// index of zero or less draws nothing.
    /// </summary>
    private void DrawLegendEdge(DrawContext context, int nCellX, int nCellY)
    {
        var edgeIndex = level.GetNeighborTileIndex(nCellX, nCellY);
        if(edgeIndex > 0)
        {
            var position = GridHelper.CellToPixel(nCellX, nCellY);
            DrawTexture(context, View.frameTexture, position, new Rectangle?(TileRegistry.GetRenderer(TileTypes.LegendReturnsEdge)._Ks(edgeIndex, false)), Color.White);
        }
    }
}
