using System.Collections.Generic;
using System.IO;
using LodeRunner.Tiles;
using Xunit;

public class SaveFileTests
{
    private static GameSession NewSession()
    {
        TestEnvironment.LoadSettings();
        var session = new GameSession { CurrentLevel = ConnectionState.MULTIPLAYER, LevelName = "SET", Round = 3, Attempts = 2 };
        session.Hero = new PageSet { Kind = PageSet.PageKind.Four };
        session.Hero.AddNewPage().Title = "ONE";
        session.Hero.AddNewPage().Title = "TWO";
        session.Difficulty = session.Hero[2];
        session.cells.Add(new TileEntry { TileType = TileTypes.JakePeril, Name = "A", Count = 4, Lives = 3, StartLives = 5 });
        session.cells.Add(new TileEntry { TileType = TileTypes.WesReckless, Name = "B", Count = 1, Lives = 2, StartLives = 5 });
        return session;
    }

    [Fact]
    public void SessionFileRoundTripsThroughTheKeyFile()
    {
        var stream = new MemoryStream();
        LevelFile.Save(stream, NewSession());
        stream.Position = 0;

        GameSession read = LevelFile.Load(stream);

        Assert.Equal((ConnectionState.MULTIPLAYER, "SET", 3, 2), (read.CurrentLevel, read.LevelName, read.Round, read.Attempts));
        Assert.Equal(("B", 1, 2), (read.cells[1].Name, read.cells[1].Count, read.cells[1].Lives));
        Assert.Equal("TWO", read.Hero[2].Title);
    }

    [Fact]
    public void RecordingRoundTripsThroughTheKeyFile()
    {
        GameSession session = NewSession();
        session.packetQueues = new System.Collections.Concurrent.ConcurrentDictionary<ushort, List<Packet>>();
        session.packetQueues[7] = new List<Packet> { new Packet(new byte[] { 7, 0, 1, 2, 0, 0, 42 }) };
        string path = Path.Combine(TestEnvironment.DataHome, "recording.dat");
        LevelSerializer.Save(path, session);

        GameSession read = LevelSerializer.Load(path);

        Assert.Equal((ConnectionState.MULTIPLAYER, "SET", 2), (read.CurrentLevel, read.LevelName, read.Attempts));
        // The recording keeps each player's starting lives, which the replay starts from.
        Assert.Equal((TileTypes.WesReckless, 5), (read.cells[1].TileType, read.cells[1].Lives));
        Assert.Equal(("TWO", (short)2), (read.Hero[1].Title, read.Hero[1].Revision));
        Assert.Equal(new byte[] { 7, 0, 1, 2, 0, 0, 42 }, read.packetQueues[7][0].ToBytes());
    }
}
