/// <summary>
/// Told by PhotonClientComponent how the connection to the game service goes.
/// </summary>
internal interface IUpdatable
{
    /// <summary>
    /// The connection failed or was lost; cause tells why.
    /// </summary>
    void OnDisconnected(string cause);

    /// <summary>
    /// The client is connected and ready for rooms.
    /// </summary>
    void OnConnected();

    /// <summary>
    /// The client ended the connection on purpose.
    /// </summary>
    void OnDisconnectedByClient();
}
