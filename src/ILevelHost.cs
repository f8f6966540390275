using System.Collections;

/// <summary>
/// Told by PhotonClientComponent what happens in the room it plays in.
/// </summary>
internal interface ILevelHost
{
    void OnEvent(int actorNumber, byte code, object data);

    void OnPlayerJoined(PlayerProperties player);

    void OnPlayerLeft(PlayerProperties player);

    void OnPlayerPropertiesChanged(PlayerProperties player, Hashtable properties);
}
