using System;
using System.IO;
using System.Linq;
using LodeRunner.Tiles;
using Xunit;

public class LevelTests
{
    private static int[] Cells(Level level) =>
        Enumerable.Range(1, 14).SelectMany(l => Enumerable.Range(1, 28).SelectMany(x => Enumerable.Range(1, 16).Select(y => level.GetTile(l, x, y)))).ToArray();

    [Fact]
    public void LevelCompressesAndDecompressesToTheSameCells()
    {
        var level = new Level { Title = "ROUND TRIP", Lives = 7 };
        for (int x = 1; x <= 28; x++)
        {
            level.SetTile(8, x, 16, 1);
            level.SetTile(9, x, 16, x % 3);
            level.SetTile(3, x, (x * 7) % 16 + 1, x);
        }
        // Three runners need the four-player block, which holds the bunglers further on.
        var starts = new[]
        {
            new Cell { TileType = TileTypes.JakePeril, Variant = 1, X = 2, Y = 15 },
            new Cell { TileType = TileTypes.WesReckless, Variant = 2, X = 4, Y = 15 },
            new Cell { TileType = TileTypes.JanePeril, Variant = 3, X = 6, Y = 15 },
            new Cell { TileType = TileTypes.Bungler, Variant = 1, Value = 2, X = 20, Y = 3 },
        };
        level.SaveTiles(starts);

        var copy = new Level(level.Compress());

        Assert.Equal(Cells(level), Cells(copy));
        Assert.Equal(starts, copy.Actors);
        Assert.Equal(("ROUND TRIP", (short)7, (short)3, (short)1), (copy.Title, copy.Lives, copy.Mode, copy.Slot));
    }

    [Fact]
    public void LevelSetKeepsItsPagesAndHeaderFlags()
    {
        var set = new PageSet { Kind = PageSet.PageKind.Five, IsEnabled = true, IsWritable = false, IsVisible = true };
        set.AddNewPage().Title = "FIRST";
        set.AddNewPage().Title = "SECOND";
        string path = Path.Combine(TestEnvironment.DataHome, "set.dat");
        set.SaveFile(path);

        var read = new PageSet(path);

        Assert.Equal((PageSet.PageKind.Five, true, false, true, path), (read.Kind, read.IsEnabled, read.IsWritable, read.IsVisible, read.FilePath));
        Assert.Equal(new[] { "FIRST", "SECOND" }, read.Select(p => p.Title));
        Assert.Equal(2, read[2].Revision);
    }

    [Fact]
    public void CorruptLevelSetIsRefused()
    {
        var set = new PageSet { Kind = PageSet.PageKind.Four };
        set.AddNewPage();
        var stream = new MemoryStream();
        set.SaveStream(stream);
        byte[] good = stream.ToArray();

        Exception Read(int offset, byte value)
        {
            byte[] bytes = (byte[])good.Clone();
            bytes[offset] = value;
            return Assert.Throws<Exception>(() => new PageSet(new MemoryStream(bytes)));
        }

        Assert.Equal("Unable to find Binary Level File Format header.", Read(5, 0).Message);
        Assert.Equal("Unsupported Level Version 6.", Read(100, 6).Message);
        Assert.Equal("Error loading Binary Level (corrupt Version header) at Level 0.", Read(114, 1).Message);
        Assert.Equal("Error loading Binary Level at Level 0.", Read(good.Length - 1, 9).Message);
    }

    [Fact]
    public void EveryRegisteredTileDecodesToItsTypeAndKind()
    {
        TestEnvironment.RegisterTiles();
        foreach (TileTypes type in Enum.GetValues<TileTypes>().Where(t => t != TileTypes.None))
        {
            var level = new Level();
            level.PlaceTile(type, 5, 5);

            Assert.Equal(new[] { type }, level[5, 5]);
            Assert.Equal((int)type <= 5, TileRules.IsBasicTile(type));
            Assert.Equal(level.GetTileType(5, 5) == type, TileRules.IsSpecialTile(type));
            Assert.Equal(level.GetTileTypeAt(5, 5) == type, TileRules.IsEditorOnlyTile(type));
        }
        Assert.True(TileRules.IsGold(TileTypes.GoldIgnotDigmo) && !TileRules.IsGold(TileTypes.KeyJane));
        Assert.True(TileRules.IsSwitchTile(TileTypes.TransporterReceiver) && TileRules.IsSpecialBlock(TileTypes.BombPreLitRegen));
        Assert.True(TileRules.CanOpenExitDoor(TileTypes.KeyDigmo, TileTypes.ExitDoorDigmo));
    }
}
