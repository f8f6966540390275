using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;
using Xunit;

public class ActorTests : IDisposable
{
    private MainGame2 game;
    private Level2 board;
    private GameSession session;
    private readonly List<Actor.ActorState> guardStates = new List<Actor.ActorState>();
    private readonly List<Actor.ActorState> runnerStates = new List<Actor.ActorState>();
    private readonly List<(bool Open, bool Solid)> cellFlags = new List<(bool, bool)>();
    private Point watched;
    private Action<GameSession> setUp;

    public void Dispose()
    {
        game?.Dispose();
        TestEnvironment.ReleaseAudio();
    }

    /// <summary>
    /// Test-plays a level drawn as the rows above a brick floor (the last row is row 15: '#' brick,
    /// 'H' ladder, '-' bar, '$' gold, 'g' gas, 's' goo bucket, 'D' the guards' entry door, 'R' the runner, 'G' a
    /// guard, 'b' a guard on a bar) with one life, unless setUp changes the session. The runner's buttons (bit n is
    /// button n) are the turns' packets as its input sends them (bit 10: a button is down); each
    /// 16 ms update runs one turn.
    /// </summary>
    private RunnerActor Play(string[] rows, params (int Turns, int Buttons)[] script)
    {
        TestEnvironment.RegisterTiles();
        var level = new Level();
        var starts = new List<Cell>();
        for (int y = 1; y <= 16; y++)
            for (int x = 1; x <= 28; x++)
            {
                int row = y - 16 + rows.Length;
                char c = y == 16 ? '#' : row >= 0 && x <= rows[row].Length ? rows[row][x - 1] : ' ';
                level.PlaceTile(c switch { '#' => TileTypes.Blastable, 'H' => TileTypes.Ladder, '$' => TileTypes.GoldCoin, 'g' => TileTypes.BefuddlementGas, '-' or 'b' => TileTypes.HHBar, 'D' => TileTypes.BunglerEntryDoor, 's' => TileTypes.SlimeBucket, _ => TileTypes.None }, x, y);
                if (c == 'R' || c == 'G' || c == 'b')
                    starts.Add(new Cell { TileType = c == 'R' ? TileTypes.JakePeril : TileTypes.Bungler, X = (byte)x, Y = (byte)y });
            }
        level.SaveTiles(starts.OrderBy(s => s.TileType));
        game = TestEnvironment.StartProgram();
        typeof(MainGame2).GetMethod("EndCredits", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(game, null);
        session = new GameSession { Difficulty = level, IsFalling = true, Attempts = 1, Speed = 1m, IsVisible = true };
        session.cells.Add(new TileEntry { TileType = TileTypes.JakePeril, Lives = 1, Count = 1 });
        setUp?.Invoke(session);
        session.packetQueues = new ConcurrentDictionary<ushort, List<Packet>>();
        ushort key = 0;
        foreach (var (turns, buttons) in script)
            for (int i = 0; i < turns; i++, key++)
                session.packetQueues[key] = new List<Packet> { new Packet { Id = key, Channel = 0, Sequence = buttons == 0 ? 0 : buttons | 1 << 10 } };
        board = game.Services.GetService<Level2>();
        board.StartLevel(session);
        var runner = board.Entities.OfType<RunnerActor>().Single();
        var turn = new GameTime(TimeSpan.Zero, TimeSpan.FromMilliseconds(16));
        for (int i = 0; i < key && board.Enabled; i++)
        {
            board.Update(turn);
            guardStates.AddRange(board.Entities.OfType<BunglerController>().Select(g => g.State));
            runnerStates.Add(runner.State);
            cellFlags.Add((HasFlag(TileFlag.BlastedOrPhazed, watched.X, watched.Y), HasFlag(TileFlag.Solid, watched.X, watched.Y)));
        }
        return runner;
    }

    private bool HasFlag(TileFlag flag, int x, int y) =>
        ((Level)typeof(Level2).GetField("level", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(board)).ContainsCell(flag, x, y);

    [Fact]
    public void TheRunnerRunsAlongTheFloorAndClimbsALadder()
    {
        var runner = Play(new[] { "     H", "     H", "  R  H" }, (30, 0), (21, 1 << 6), (60, 1 << 8));
        Assert.Equal(new Point(6, 12), runner.Position2);
    }

    [Fact]
    public void AGuardReachingTheRunnerKillsItAndALifeIsLost()
    {
        Play(new[] { "  R        G" }, (30, 0), (2, 1 << 4), (200, 0));
        Assert.Contains(Actor.ActorState.EatRunner, guardStates);
        Assert.Equal(0, session.cells[0].Lives);
    }

    [Fact]
    public void GoldTakenByTheRunnerIsCounted()
    {
        Play(new[] { "  R $" }, (30, 0), (20, 1 << 6));
        Assert.Equal(1, session.cells[0].Collected);
    }

    [Fact]
    public void AGuardWalkingIntoAHoleIsStuckAndClimbsOut()
    {
        Play(new[] { "  R        G" }, (30, 0), (2, 1 << 9), (300, 0));
        int stuck = guardStates.IndexOf(Actor.ActorState.StuckInHole);
        Assert.True(stuck > 0 && guardStates.IndexOf(Actor.ActorState.ClimbOutOfHole, stuck) > stuck);
    }

    [Fact]
    public void TheRunnerPicksUpAnItemAndUsesIt()
    {
        // One step right onto the gas, pick it up (button 1), then use it (button 2).
        var runner = Play(new[] { "  Rg" }, (30, 0), (6, 1 << 6), (20, 0), (1, 1 << 1), (30, 0), (1, 1 << 2), (60, 0));
        Assert.Equal(TileTypes.None, ((Level)typeof(Level2).GetField("level", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(board)).GetTileType(4, 15));
        Assert.Contains(Actor.ActorState.UseBefuddlementGas, runnerStates);
    }

    [Fact]
    public void GooPouredFromTheBucketCoversTheFloorAhead()
    {
        Play(new[] { "  Rs" }, (30, 0), (6, 1 << 6), (20, 0), (1, 1 << 1), (30, 0), (1, 1 << 2), (200, 0));
        var level = (Level)typeof(Level2).GetField("level", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(board);
        Assert.Equal(TileTypes.Goo, level.GetTileTypeAt(5, 16));
    }

    [Fact]
    public void ABombBlastsTheBricksAroundIt()
    {
        watched = new Point(7, 16);
        Play(new[] { "      R" }, (30, 0), (2, 1 << 3), (20, 1 << 4), (300, 0));
        Assert.Contains(cellFlags, f => f.Open && !f.Solid);
    }

    [Fact]
    public void TheRunnerCrossesABarHandOverHandAndFallsOffItsEnd()
    {
        var runner = Play(new[] { "  R-----", "###", "" }, (30, 0), (46, 1 << 6), (40, 0));
        Assert.Contains(Actor.ActorState.HHBar, runnerStates);
        Assert.Equal(new Point(9, 15), runner.Position2);
    }

    [Fact]
    public void TwoGuardsSideBySideOnABarGoAlongItAndCatchTheRunner()
    {
        Play(new[] { "  bb-------R" }, (30, 0), (2, 1 << 6), (150, 0));
        Assert.Contains(Actor.ActorState.EatRunnerOnMonkeyBar, guardStates);
    }

    [Fact]
    public void ACaughtRunnerWithALifeLeftComesBackAtItsStart()
    {
        // In a two-player game a caught runner is regenerated where it started (alone, the level restarts).
        setUp = s => { s.CurrentLevel = ConnectionState.MULTIPLAYER; s.cells[0].Lives = 2; };
        var runner = Play(new[] { "  R        G" }, (30, 0), (2, 1 << 4), (150, 0));
        Assert.Equal((1, Actor.ActorState.RunnerRegen), (session.cells[0].Lives, runner.State));
        Assert.Equal(new Point(3, 15), runner.Position2);
    }

    [Fact]
    public void AGuardDyingInARefilledHoleComesBackAtTheEntryDoor()
    {
        Play(new[] { "  R         D         G" }, (30, 0), (2, 1 << 9), (183, 0));
        Assert.Contains(Actor.ActorState.CrushedByBrick, guardStates);
        Assert.Equal(new Point(13, 15), board.Entities.OfType<BunglerController>().Single().Position2);
    }
}
