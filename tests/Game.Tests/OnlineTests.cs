using System;
using System.Reflection;
using Microsoft.Xna.Framework;
using Photon.Realtime;
using Xunit;

/// <summary>
/// Two players in one process: each a started program with its own client, meeting in the
/// stand-in's cloud.
/// </summary>
public class OnlineTests : IDisposable
{
    /// <summary>Each test's programs start with working audio, whatever games ran before.</summary>
    public OnlineTests() => TestEnvironment.ReleaseAudio();

    public void Dispose() => TestEnvironment.ReleaseAudio();

    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    private static void Pump(params Game[] games)
    {
        for (int i = 0; i < 4; i++)
            foreach (Game game in games) game.RunOneFrame();
    }

    private static void Click(object screen, string handler) => screen.GetType().GetMethod(handler, Private).Invoke(screen, new object[] { null, EventArgs.Empty });

    private static T Get<T>(object owner, string field) => (T)owner.GetType().GetField(field, Private).GetValue(owner);

    /// <summary>
    /// A program that went online as the title's online item does: connect, then the lobby, which
    /// connects to the saved region.
    /// </summary>
    private static (MainGame2 Game, PhotonClientComponent Client, OnlineGame Lobby) GoOnline(string name)
    {
        MainGame2 game = TestEnvironment.StartProgram();
        SettingsStore.CurrentSettings.PreferredRegion = "eu";
        var client = game.Services.GetService<PhotonClientComponent>();
        client.Connect();
        Pump(game);
        client.NickName = name;
        var lobby = new OnlineGame(game);
        lobby.Activate();
        Pump(game);
        return (game, client, lobby);
    }

    /// <summary>A creates a public room from its lobby and B joins it by the room's code.</summary>
    private static (LodeRunnerGame A, LodeRunnerGame B) MeetInARoom(OnlineGame lobbyA, OnlineGame lobbyB, PhotonClientComponent a, PhotonClientComponent b, params Game[] games)
    {
        Click(lobbyA, "OnCreatePublicClicked");
        Pump(games);
        b.JoinRoom(a.Properties.RoomName);
        Pump(games);
        return (Get<LodeRunnerGame>(lobbyA, "gameScreen"), Get<LodeRunnerGame>(lobbyB, "gameScreen"));
    }

    [Fact]
    public void ARoomCreatedInOneLobbyIsJoinedByCodeFromAnotherAndItsChatReachesBoth()
    {
        var (gameA, a, lobbyA) = GoOnline("ann");
        using MainGame2 _a = gameA;
        var (gameB, b, lobbyB) = GoOnline("bob");
        using MainGame2 _b = gameB;
        Assert.Equal("eu", a.CloudRegion);

        var (roomA, roomB) = MeetInARoom(lobbyA, lobbyB, a, b, gameA, gameB);
        Assert.True(roomA.IsActive && roomB.IsActive && !lobbyA.IsActive && !lobbyB.IsActive);
        foreach (LodeRunnerGame room in new[] { roomA, roomB })
            Assert.Equal(new[] { "ann", "bob" }, Get<ListMenu>(room, "playerList").Items.ConvertAll(item => item.Text).GetRange(0, 2));

        Get<TextBox>(roomB, "chatInput").Text = "hello";
        Click(roomB, "OnSendClicked");
        Pump(gameA, gameB);
        Assert.Contains(Get<ListMenu>(roomA, "chatList").Items, item => item.Text == "hello");

        Click(roomB, "OnLeaveClicked");
        Pump(gameA, gameB);
        Assert.True(lobbyB.IsActive);
        Click(lobbyB, "OnJoinRandomClicked");
        Pump(gameA, gameB);
        Assert.True(roomB.IsActive);
        Assert.Equal(2, a.Properties.PlayerCount);
        a.DisconnectClient();
        b.DisconnectClient();
    }

    [Fact]
    public void ADroppedConnectionClosesTheRoomAndTheOtherPlayerIsToldItsMasterLeft()
    {
        var (gameA, a, lobbyA) = GoOnline("ann");
        using MainGame2 _a = gameA;
        var (gameB, b, lobbyB) = GoOnline("bob");
        using MainGame2 _b = gameB;
        var (roomA, roomB) = MeetInARoom(lobbyA, lobbyB, a, b, gameA, gameB);

        a.Client.Disconnect(DisconnectCause.ClientTimeout);
        Pump(gameA, gameB);

        Assert.False(a.IsRunning || roomA.IsActive);
        PromptScreen prompt = gameB.Services.GetService<WindowManager>().helpOverlay;
        Assert.True(prompt.IsActive);
        Assert.Equal(1, b.Properties.PlayerCount);
        b.DisconnectClient();
    }
}
