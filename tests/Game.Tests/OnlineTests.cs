using System;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Photon.Realtime;
using Xunit;

/// <summary>
/// Two players in one process: each a started program with its own client, meeting in the
/// stand-in's cloud.
/// </summary>
public class OnlineTests
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    private static void Pump(params Game[] games)
    {
        for (int i = 0; i < 4; i++)
            foreach (Game game in games) game.RunOneFrame();
    }

    private static T Get<T>(object owner, string field) => (T)owner.GetType().GetField(field, Private).GetValue(owner);

    /// <summary>Presses a button as a click on it does.</summary>
    private static void Press(CompositeComponent screen, int name) =>
        typeof(ImageWidget).GetMethod("RaiseActivated2", Private).Invoke(screen.GetControl<ImageWidget>(Module.n<string>(name)), null);

    /// <summary>
    /// A player who started the program, skipped the credits and took the title's online item; the
    /// lobby then connects to the saved region.
    /// </summary>
    private static (MainGame2 Game, PhotonClientComponent Client, MainGame Title, OnlineGame Lobby) GoOnline(string name)
    {
        MainGame2 game = TestEnvironment.StartProgram();
        SettingsStore.CurrentSettings.PreferredRegion = Module.p<string>(308063302);
        typeof(InputHandler).GetField("currentKeyboard", Private).SetValue(game.Services.GetService<InputHandler>(), new KeyboardState(Keys.Escape));
        game.RunOneFrame();
        var title = (MainGame)game.Services.GetService<WindowManager>().TopDialog;
        var client = game.Services.GetService<PhotonClientComponent>();
        Press(title, -1138537620);
        Pump(game);
        client.NickName = name;
        return (game, client, title, Get<OnlineGame>(title, "_onlineGame"));
    }

    /// <summary>A creates a public room in its lobby; B enters the room's code in its lobby.</summary>
    private static (LodeRunnerGame A, LodeRunnerGame B) MeetInARoom(OnlineGame lobbyA, OnlineGame lobbyB, PhotonClientComponent a, params Game[] games)
    {
        Press(lobbyA, -1845507687);
        Pump(games);
        Press(lobbyB, -1039022854);
        var code = Get<TextEditScreen>(lobbyB, "roomCodeEditor");
        code.SetText(a.Properties.RoomName);
        Press(code, 141373316);
        Pump(games);
        return (Get<LodeRunnerGame>(lobbyA, "gameScreen"), Get<LodeRunnerGame>(lobbyB, "gameScreen"));
    }

    [Fact]
    public void TheRegionScreenListsTheCloudsRegionsAndTheLobbyMovesToTheOneChosen()
    {
        var (game, client, _, lobby) = GoOnline("ann");
        using MainGame2 _game = game;
        Press(lobby, 193303777);
        Pump(game);
        var regions = Get<RegionPingScreen>(lobby, "regionScreen");
        var list = regions.GetControl<DropDown>("PublicNetworkScene");
        Assert.Equal(3, list.Items.Count);
        list.SelectedIndex = list.Items.FindIndex(i => (string)i.Tag == Module.p<string>(-172405156));
        typeof(ImageWidget).GetMethod("RaiseActivated2", Private).Invoke(regions.GetControl<ImageWidget>("AdministratorEAC"), null);
        Pump(game);
        Pump(game);

        Assert.Equal(Module.p<string>(-172405156), client.CloudRegion);
        Assert.True(lobby.IsActive);
    }

    [Fact]
    public void ARoomCreatedInOneLobbyIsJoinedByCodeFromAnotherAndItsChatReachesBoth()
    {
        var (gameA, a, _, lobbyA) = GoOnline("ann");
        using MainGame2 _a = gameA;
        var (gameB, b, _, lobbyB) = GoOnline("bob");
        using MainGame2 _b = gameB;
        Assert.Equal(Module.p<string>(308063302), a.CloudRegion);
        Assert.True(lobbyA.IsActive);

        var (roomA, roomB) = MeetInARoom(lobbyA, lobbyB, a, gameA, gameB);
        Assert.True(roomA.IsActive && roomB.IsActive && !lobbyA.IsActive && !lobbyB.IsActive);
        // The title's connecting prompt closed once connected; it stood over the joiner's room and game.
        Assert.False(gameB.Services.GetService<WindowManager>().helpOverlay.IsActive);
        foreach (LodeRunnerGame room in new[] { roomA, roomB })
            Assert.Equal(new[] { "ann", "bob" }, Get<ListMenu>(room, "playerList").Items.ConvertAll(item => item.Text).GetRange(0, 2));

        Get<TextBox>(roomB, "chatInput").Text = "hello";
        Press(roomB, -417560757);
        Pump(gameA, gameB);
        Assert.Contains(Get<ListMenu>(roomA, "chatList").Items, item => item.Text == "hello");

        Press(roomB, 244989968);
        Pump(gameA, gameB);
        Assert.True(lobbyB.IsActive);
        Press(lobbyB, -1819493245);
        Pump(gameA, gameB);
        Assert.True(roomB.IsActive);
        Assert.Equal(2, a.Properties.PlayerCount);
        // Start uploads the level; its service's address is hidden, so the upload fails and says so.
        Press(roomA, -25439319);
        Assert.True(roomA.IsActive && gameA.Services.GetService<WindowManager>().helpOverlay.IsActive);
        a.DisconnectClient();
        b.DisconnectClient();
    }

    [Fact]
    public void APlayerLeavingOrADroppedConnectionShowsItsPromptAndReturnsToTheLobbyOrTitle()
    {
        var (gameA, a, titleA, lobbyA) = GoOnline("ann");
        using MainGame2 _a = gameA;
        var (gameB, b, titleB, lobbyB) = GoOnline("bob");
        using MainGame2 _b = gameB;
        var (roomA, roomB) = MeetInARoom(lobbyA, lobbyB, a, gameA, gameB);
        PromptScreen promptB = gameB.Services.GetService<WindowManager>().helpOverlay;

        // A drop in a room goes through the lobby to the title and its prompt.
        a.Client.Disconnect(DisconnectCause.ClientTimeout);
        Pump(gameA, gameB);
        Assert.False(a.IsRunning || roomA.IsActive || lobbyA.IsActive);
        Assert.True(titleA.IsActive && gameA.Services.GetService<WindowManager>().helpOverlay.IsActive);
        Assert.True(promptB.IsActive);
        Press(promptB.Children.Find(c => c is BackgroundSprite { IsVisible: true }) as BackgroundSprite, 1303529120);
        Pump(gameB);
        Assert.True(lobbyB.IsActive && !roomB.IsActive);

        b.Client.Disconnect(DisconnectCause.ClientTimeout);
        Pump(gameB);
        Assert.True(titleB.IsActive && promptB.IsActive && !lobbyB.IsActive);
        // Going online again after a drop reaches the lobby.
        Press(titleB, -1138537620);
        Pump(gameB);
        Assert.True(lobbyB.IsActive && !titleB.IsActive);
        b.DisconnectClient();
    }

    /// <summary>
    /// Both players start the room's level as they do once each has it (the master's own upload
    /// answered, the other's download arrived; the level service's address is hidden): then each
    /// step of the game waits until both players' turns are in.
    /// </summary>
    [Fact]
    public void AnOnlineGameStepsOnlyWhileTheTurnsOfBothPlayersComeIn()
    {
        var (gameA, a, _, lobbyA) = GoOnline("ann");
        using MainGame2 _a = gameA;
        var (gameB, b, _, lobbyB) = GoOnline("bob");
        using MainGame2 _b = gameB;
        b.Client.UserId = "bob";
        var (roomA, roomB) = MeetInARoom(lobbyA, lobbyB, a, gameA, gameB);

        var session = Get<GameSession>(roomA, "session");
        int slot = 0;
        foreach (PlayerProperties player in a.Properties.OrderedPlayers)
            session.cells.Add(new TileEntry { Name = player.NickName, Label = player.UserId, Lives = session.Scale, TileType = (LodeRunner.Tiles.TileTypes)(++slot) });
        a.LocalPlayer.FlagEnabled = true;
        Pump(gameA, gameB);
        using (var data = new System.IO.MemoryStream())
        {
            using (var zip = new System.IO.Compression.GZipStream(data, System.IO.Compression.CompressionMode.Compress, true))
                LevelFile.Save(zip, session);
            // A download that arrives damaged is fetched once more from the room's address.
            string file = System.IO.Path.Combine(TestEnvironment.DataHome, "download.gz");
            System.IO.File.WriteAllBytes(file, data.ToArray());
            b.Properties.RoomCustomProperties[Module.n<string>(896677862)] = new Uri(file).AbsoluteUri;
            roomB.LoadCompressedState(new byte[] { 1, 2, 3 });
        }
        for (int i = 0; i < 100 && !b.LocalPlayer.FlagEnabled; i++) System.Threading.Thread.Sleep(20);
        Pump(gameA, gameB);
        Level2 levelA = gameA.Services.GetService<Level2>(), levelB = gameB.Services.GetService<Level2>();
        Assert.True(levelA.Enabled && levelB.Enabled && !roomA.IsActive && !roomB.IsActive);

        // The game holds still for its first two seconds; then both step together.
        System.Threading.Thread.Sleep(2100);
        for (int i = 0; i < 30; i++) Pump(gameA, gameB);
        ushort stepA = Get<ushort>(levelA, "currentKey"), stepB = Get<ushort>(levelB, "currentKey");
        Assert.True(stepA > 10 && stepB > 10);
        // Without B's turns A runs out of steps within the few B sent ahead (its input delay).
        for (int i = 0; i < 60; i++) gameA.RunOneFrame();
        Assert.InRange(Get<ushort>(levelA, "currentKey"), stepA, stepB + 5);
        // B's connection drops in the middle of the game: A keeps a report of it and tells its player.
        b.Client.Disconnect(DisconnectCause.ClientTimeout);
        Pump(gameA, gameB);
        Assert.True(gameA.Services.GetService<WindowManager>().helpOverlay.IsActive);
        a.DisconnectClient();
    }
}
