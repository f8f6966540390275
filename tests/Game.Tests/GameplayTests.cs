using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using LodeRunner.Tiles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

public class GameplayTests : IDisposable
{
    public void Dispose() => TestEnvironment.ReleaseAudio();

    private static TimeSpan clock;

    /// <summary>
    /// Starts a session on Level2 as the game setup does: the built-in set of the mode, one player
    /// entry per runner with the session's lives, first level 1.
    /// </summary>
    private static Level2 Start(MainGame2 game, bool twoPlayers, Action<GameSession> setUp = null)
    {
        // The credits run first; a key ends them.
        for (int frame = 0; frame < 200 && !game.Services.GetService<LevelScreen>().Active; frame++)
            game.RunOneFrame();
        var input = game.Services.GetService<InputHandler>();
        typeof(InputHandler).GetField("currentKeyboard", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(input, new KeyboardState(Keys.Escape));
        game.Services.GetService<LevelScreen>().Update(new GameTime());
        var session = new GameSession
        {
            CurrentLevel = twoPlayers ? ConnectionState.MULTIPLAYER : ConnectionState.SINGLEPLAYER,
            Hero = new PageSet(AssetLoader.GetPath(twoPlayers ? 10 : 9)),
            Attempts = twoPlayers ? 2 : 1,
            LevelName = Strings.Get(99112)
        };
        for (int i = 1; i <= session.Attempts; i++)
            session.cells.Add(new TileEntry { TileType = (TileTypes)i, Lives = session.Scale });
        setUp?.Invoke(session);
        var level = game.Services.GetService<Level2>();
        level.StartLevel(session);
        return level;
    }

    /// <summary>Runs the game board for n frames of 16 ms, with the given keys held.</summary>
    private static void Run(Level2 level, int frames, params Keys[] keys)
    {
        typeof(Keyboard).GetMethod("SetKeys", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { keys.ToList() });
        for (int i = 0; i < frames; i++)
            level.Update(new GameTime(clock += TimeSpan.FromMilliseconds(16), TimeSpan.FromMilliseconds(16)));
    }

    private static GameSession State(Level2 level) => (GameSession)typeof(Level2).GetField("state", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(level);

    [Fact]
    public void TheLastGoldOpensTheExitAndARunnerLeavingThroughItStartsLevelTwo()
    {
        using MainGame2 game = TestEnvironment.StartProgram();
        // Level 1 without its guard and gold: the exit two cells right of the runner, gold beyond.
        Level2 level = Start(game, false, s =>
        {
            Level first = s.Hero[1];
            first.SaveTiles(first.EnumerateTiles().Where(c => c.TileType != TileTypes.Bungler).ToList());
            foreach (Point gold in new[] { new Point(7, 11), new Point(22, 11), new Point(12, 15) })
                first.ClearTile(gold.X, gold.Y);
            first.PlaceTile(TileTypes.ExitDoor, 4, 15);
            first.PlaceTile(TileTypes.GoldCoin, 6, 15);
        });
        Run(level, 60);
        Walk(level, Keys.Right, 6);
        // The exit was still closed on the way: the runner walked past it.
        Assert.Equal(6, level.Entities[0].Position2.X);
        Walk(level, Keys.Left, 4);
        // The level changes once the exit jingle has played, which the game's audio update tells.
        for (int frame = 0; frame < 300 && State(level).Lives == 1; frame++)
        {
            game.RunOneFrame();
            System.Threading.Thread.Sleep(10);
        }

        Assert.Equal(2, State(level).Lives);
    }

    [Fact]
    public void RunningOutOfLivesAsksForTheHighScoreNameAndQuittingEndsTheGame()
    {
        using MainGame2 game = TestEnvironment.StartProgram();
        Level2 level = Start(game, false, s => { s.cells[0].Lives = 1; s.cells[0].Count = 12345; });
        LevelEventArgs ended = null;
        level.StatusChanged += (sender, e) => ended = e;
        Run(level, 60);
        // What a caught runner calls: the last life is gone.
        level.Respawn(TileTypes.JakePeril);
        var prompt = (TextEditScreen)typeof(Level2).GetField("hudPanel", Private).GetValue(level);
        Assert.True(prompt.IsActive);
        prompt.SetText("ACE");
        Raise(prompt, "OnOk");
        Assert.Contains(NetworkClient.EnumerateRecords(ConnectionState.SINGLEPLAYER, !State(level).IsFlipped, 10), r => r.Name == "ACE" && r.Score == 12345);

        // Quit from the toolbar: the game ends and its mode is reported.
        Raise(level, "OnStateChanged");
        Run(level, 5);
        Assert.Equal(ConnectionState.SINGLEPLAYER, ended?.Stage);
    }

    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>Calls a screen's (sender, e) handler, as its button or event does.</summary>
    private static void Raise(object screen, string handler) =>
        screen.GetType().GetMethod(handler, Private, new[] { typeof(object), typeof(EventArgs) }).Invoke(screen, new object[] { null, EventArgs.Empty });

    private static void Press(CompositeComponent screen, int name) =>
        typeof(ImageWidget).GetMethod("RaiseActivated2", Private).Invoke(screen.GetControl<ImageWidget>(Module.n<string>(name)), null);

    [Fact]
    public void ClickingTheHudsMenuButtonOpensTheInGameMenu()
    {
        using MainGame2 game = TestEnvironment.StartProgram();
        Level2 level = Start(game, false);
        Run(level, 60);
        var hud = (JakePerilScreen)typeof(Level2).GetField("jakePerilHud", Private).GetValue(level);
        Point at = hud.GetControl<ImageWidget>(Module.n<string>(-1572322247)).Bounds.Center;
        // The pointer on the button, pressed for a frame and released, as the input handler reports it.
        var input = game.Services.GetService<InputHandler>();
        var windows = game.Services.GetService<WindowManager>();
        foreach (bool held in new[] { true, false })
        {
            foreach (var (name, value) in new (string, object)[] { ("pointerPosition", at), ("pressPosition", at), ("leftHeld", held), ("leftClicked", !held) })
                typeof(InputHandler).GetField(name, Private).SetValue(input, value);
            windows.Update(new GameTime());
        }

        Assert.True(level.Enabled && level.Visible);
        Assert.Equal(new[] { TileTypes.JakePeril, TileTypes.Bungler }, level.Entities.Select(a => a.TileType));
        Assert.True(((MainScreen)typeof(Level2).GetField("toolbar", Private).GetValue(level)).IsActive);
    }

    [Fact]
    public void QuittingFromTheToolbarAndSavingWritesTheSavedGame()
    {
        using MainGame2 game = TestEnvironment.StartProgram();
        Level2 level = Start(game, false);
        Run(level, 60);
        Run(level, 20, Keys.Right);
        // Once play has begun, quitting asks to save first; yes opens the save dialog.
        Raise(level, "OnStateChanged");
        Raise(game.Services.GetService<WindowManager>().helpOverlay, "OnYes");
        Press((EditorContext)typeof(Level2).GetField("popup", Private).GetValue(level), 141373316);

        Assert.True(File.Exists(State(level).Status));
        Assert.Equal(1, LevelFile.Load(State(level).Status).Lives);
    }

    [Fact]
    public void AHeadToHeadGameFromTheSetupAsksBothNamesAndEndsOnItsTable()
    {
        using MainGame2 game = TestEnvironment.StartProgram();
        typeof(InputHandler).GetField("currentKeyboard", Private).SetValue(game.Services.GetService<InputHandler>(), new KeyboardState(Keys.Escape));
        game.RunOneFrame();
        var title = (MainGame)game.Services.GetService<WindowManager>().TopDialog;
        var setup = (Dialog)typeof(MainGame).GetField("_dialog", Private).GetValue(title);
        Press(title, -406752822);
        Press(setup, 1214984645);
        Level2 level = game.Services.GetService<Level2>();
        for (int frame = 0; frame < 300 && !level.Enabled; frame++)
        {
            game.RunOneFrame();
            System.Threading.Thread.Sleep(10);
        }
        Assert.Equal(new[] { TileTypes.JakePeril, TileTypes.WesReckless, TileTypes.Bungler }, level.Entities.Select(a => a.TileType));
        // The title's music has stopped: the level's own track follows after its pause.
        Assert.NotEqual(AudioManager.AudioTracks.Menu, game.Services.GetService<AudioManager>().CurrentTrack);
        Run(level, 60);
        Run(level, 20, Keys.Right);

        // Quitting without saving: each runner whose score makes the table is asked for a name.
        Raise(level, "OnStateChanged");
        Raise(game.Services.GetService<WindowManager>().helpOverlay, "OnNo");
        var names = (TextEditScreen)typeof(Level2).GetField("hudPanel", Private).GetValue(level);
        foreach (string name in new[] { "ACE", "BOB" })
        {
            Assert.True(names.IsActive, name);
            names.SetText(name);
            Raise(names, "OnOk");
        }
        Run(level, 2);
        Assert.Equal("HeadToHead", typeof(MainGame).GetField("_screen", Private).GetValue(title).ToString());
    }

    /// <summary>Holds the key until the runner stands in column x.</summary>
    private static void Walk(Level2 level, Keys key, int x)
    {
        for (int turn = 0; turn < 200 && level.Entities[0].Position2.X != x; turn++)
            Run(level, 1, key);
        Run(level, 10);
    }

    [Fact]
    public void PauseStopsTheTurns()
    {
        using MainGame2 game = TestEnvironment.StartProgram();
        Level2 level = Start(game, false);
        // Once the runner has entered, a key brings it into play; then the guard hunts it.
        Run(level, 60);
        Run(level, 20, Keys.Right);
        level.Paused = true;
        Run(level, 10);
        Point guard = level.Entities[1].Position2;
        Run(level, 100);

        Assert.True(level.Paused);
        Assert.Equal(guard, level.Entities[1].Position2);
        level.Paused = false;
        Run(level, 100);
        Assert.NotEqual(guard, level.Entities[1].Position2);
    }

    [Fact]
    public void TurnRunsOnlyWhenEveryPlayersPacketIsIn()
    {
        using MainGame2 game = TestEnvironment.StartProgram();
        // A recording: turn 0 holds the first player's packet only; it asks for a pause.
        var queues = new ConcurrentDictionary<ushort, List<Packet>>();
        queues[0] = new List<Packet> { new Packet { Id = 0, Channel = 0, Data = new byte[] { 9, 1, 0, 0 } } };
        for (ushort key = 1; key < 50; key++)
            queues[key] = new List<Packet> { new Packet { Id = key, Channel = 0 }, new Packet { Id = key, Channel = 1 } };
        Level2 level = Start(game, true, s => { s.IsVisible = true; s.packetQueues = queues; });
        Run(level, 10);
        Assert.False(level.Paused);

        level.OnEvent(2, 2, new Packet { Id = 0, Channel = 1 }.ToBytes());
        Run(level, 3);
        Assert.True(level.Paused);
    }

    [Fact]
    public void SavedGameRestoresLevelLivesAndScore()
    {
        using MainGame2 game = TestEnvironment.StartProgram();
        string path = Path.Combine(TestEnvironment.DataHome, "saved.lrs");
        Level2 level = Start(game, false, s => { s.Lives = 2; s.cells[0].Lives = 3; s.cells[0].Count = 7; });
        LevelFile.Save(path, State(level));
        level.ClearState();
        level.StartLevel(LevelFile.Load(path));

        // Skip to level 3 (command 7), then restore the saved game (command 11).
        Send(level, 7, 3, 0, 0, 0);
        Assert.Equal(3, State(level).Lives);
        Send(level, 11);
        GameSession restored = State(level);
        Assert.Equal((2, 3, 7), (restored.Lives, restored.cells[0].Lives, restored.cells[0].Count));
    }

    /// <summary>A command from another player, riding on the next turn's packet.</summary>
    private static void Send(Level2 level, params byte[] command)
    {
        var key = (ushort)typeof(Level2).GetField("currentKey", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(level);
        level.OnEvent(2, 2, new Packet { Id = key, Channel = 0, Data = command }.ToBytes());
        Run(level, 4);
    }
}
