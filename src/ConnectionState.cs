/// <summary>
/// How a game session is played: one player, players sharing this machine, or online.
/// </summary>
public enum ConnectionState
{
    SINGLEPLAYER = 0,
    MULTIPLAYER,
    ONLINE
}
