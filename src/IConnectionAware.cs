using System.Collections;

/// <summary>
/// Told by PhotonClientComponent how its room requests go.
/// </summary>
internal interface IConnectionAware
{
    /// <summary>
    /// The client created a room (and is in it).
    /// </summary>
    void OnPause();

    void ApplySettings(Hashtable changedProperties);

    /// <summary>
    /// Creating a room failed.
    /// </summary>
    void OnResume();

    /// <summary>
    /// The client joined a room, after creating it or finding it.
    /// </summary>
    void OnDisconnect();

    /// <summary>
    /// Joining a room (by name or at random) failed.
    /// </summary>
    void OnShutdown();
}
