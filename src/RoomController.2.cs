/*
 * Wraps a Photon LoadBalancingClient's current room so callers can read room state, list players
 * and change room settings. Most getters check InRoom first and fall back to a default outside a
 * room: an empty name, zero players, two max players, or only the local player taken from the
 * PhotonClientComponent. Setters that change the room act only when the local player is master
 * client and otherwise do nothing. Player lists are built lazily and ordered by ActorNumber.
 */
using Photon.Realtime;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

internal class RoomController {
    public const int MaxRetries = 4;
    private readonly PhotonClientComponent _photonComponent;
    private readonly LoadBalancingClient _client;
    /// <summary>
    /// Key whose boolean value AllPlayersHaveProperty checks on every player.
    /// </summary>
    private readonly string _propertyKey = Module.o<string>(1285974373);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public RoomController(PhotonClientComponent photonComponent, LoadBalancingClient client) {
        _photonComponent = photonComponent; _client = client;
    }

    /// <summary>
    /// Does nothing outside a room, so a repeated call is harmless.
    /// </summary>
    public void LeaveRoom() { if (_client.InRoom) _client.OpLeaveRoom(false, false); }

    /// <summary>
    /// Wraps a single pair so it goes through the same master-client check as SetRoomProperties.
    /// </summary>
    public void SetCustomProperty(string key, object value) {
        var properties = new Hashtable();
        properties.Add(key, value); SetRoomProperties(properties);
    }

    public void SetRoomProperties(Hashtable properties) {
        // Changes from a non-master client are dropped without error.
        if (_client.InRoom && _client.LocalPlayer.IsMasterClient)
            _client.CurrentRoom.SetCustomProperties(properties, null, null);
    }

    public string RoomName { get => _client.InRoom ? _client.CurrentRoom.Name : string.Empty; }

    public string[] ExpectedUsers { get => _client.InRoom ? _client.CurrentRoom.ExpectedUsers : new string[0]; }

    public IEnumerable<PlayerProperties> OrderedPlayers { get {
        // Outside a room the sequence holds just the local player. Inside a room each Photon
        // player gets a new PlayerProperties on every enumeration.
        if (!_client.InRoom) { yield return _photonComponent.LocalPlayer; yield break; }
        foreach (var player in _client.CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber))
            yield return new PlayerProperties(player);
    } }

    public IEnumerable<PlayerProperties> RemotePlayers { get {
        if (!_client.InRoom) yield break;
        foreach (var player in _client.CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber))
            if (!player.IsLocal)
                yield return new PlayerProperties(player);
    } }

    public PlayerProperties LocalPlayer { get => _photonComponent.LocalPlayer; }

    public PlayerProperties CurrentMaster { get {
        if (IsLocalMaster) return LocalPlayer;
        // Falls back to the remote player flagged IsFirstActor, or null if none matches, as when
        // RemotePlayers is empty outside a room.
        foreach (var player in RemotePlayers) { if (player.IsFirstActor) return player; }
        return null;
    } }

    public int PlayerCount { get => _client.InRoom ? _client.CurrentRoom.PlayerCount : 0; }

    public int MaxPlayers {
        get => _client.InRoom ? _client.CurrentRoom.MaxPlayers : 2;
        set {
            if (_client.InRoom && _client.LocalPlayer.IsMasterClient) {
                // Out-of-range values reset to 4 rather than clamping: 1 becomes 4, 5 becomes 4,
                // and 3 stays 3.
                if (value < 2 || value > 4) value = 4;
                _client.CurrentRoom.MaxPlayers = (byte)value;
            }
        }
    }

    public bool IsVisible {
        get => _client.InRoom ? _client.CurrentRoom.IsVisible : false;
        set { if (_client.InRoom && _client.LocalPlayer.IsMasterClient) _client.CurrentRoom.IsVisible = value; }
    }

    public bool IsOpen {
        // Unlike IsVisible, neither accessor checks InRoom or master status.
        get => _client.CurrentRoom.IsOpen;
        set => _client.CurrentRoom.IsOpen = value;
    }

    public bool IsLocalMaster => _client.LocalPlayer.IsMasterClient;

    public bool AllPlayersHaveProperty() {
        int count = 0;
        if (_client.InRoom) {
            foreach (var player in _client.CurrentRoom.Players.Values)
                if (player.CustomProperties.ContainsKey(_propertyKey) && (bool)player.CustomProperties[_propertyKey])
                    count++;
            // For example, 3 flagged out of 3 players gives true, and 2 out of 3 gives false.
            return count == _client.CurrentRoom.PlayerCount;
        }
        return false;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool AllPlayersHaveRequiredProperties() {
        int count = 0;
        if (_client.InRoom) {
            foreach (var player in _client.CurrentRoom.Players.Values)
                if (player.CustomProperties.ContainsKey(Module.p<string>(-718443464)) && (bool)player.CustomProperties[Module.p<string>(-718443464)])
                    count++;
            return count == _client.CurrentRoom.PlayerCount;
        }
        return false;
    }

    /// <summary>
    /// Returns null outside a room, unlike the other getters, so callers must check before using
    /// it.
    /// </summary>
    public Hashtable RoomCustomProperties { get => _client.InRoom ? _client.CurrentRoom.CustomProperties : null; }
}
