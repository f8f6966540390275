/*
 * Wraps a Photon Realtime LoadBalancingClient to read and change the room the client is in, and to
 * list that room's players as PlayerInfo values. Most members first check the client's InRoom flag
 * and return a fallback (empty name, no users, zero players, a maximum of 2, only the local
 * player) when it is false. Room changes are sent only when the local player is master client;
 * otherwise they are dropped without notice. The internal static helpers at the end each forward
 * one call or property access to the Photon types, and the instance members go through them. The
 * readiness checks count players whose custom properties hold true under a key and compare that
 * count with the room's player count.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Realtime;

internal class RoomController
{
	[MethodImpl(MethodImplOptions.NoInlining)]
	public RoomController(PhotonNetworkComponent network, LoadBalancingClient client)
	{
		this.network = network;
		this.client = client;
	}

	public void LeaveRoom()
	{
		if (RoomController.IsInRoom(this.client))
		{
			RoomController.RequestLeaveRoom(this.client, false, false);
		}
	}

	/// <summary>
	/// Builds a one-entry table and hands it to SetRoomProperties, so the same master-client check
	/// applies; Add on a fresh table cannot hit a duplicate key.
	/// </summary>
	public void SetRoomProperty(string key, object value)
	{
		Hashtable hashtable = RoomController.NewHashtable();
		RoomController.AddToHashtable(hashtable, key, value);
		this.SetRoomProperties(hashtable);
	}

	public void SetRoomProperties(Hashtable properties)
	{
		// Both conditions must hold, so a client outside a room or a non-master client sends
		// nothing and gets no error.
		if (RoomController.IsInRoom(this.client) && RoomController.IsMasterClient(RoomController.GetLocalPlayer(this.client)))
		{
			RoomController.SetRoomCustomProperties(RoomController.GetCurrentRoom(this.client), properties, null, null);
		}
	}

	public string RoomName
	{
		get
		{
			if (!RoomController.IsInRoom(this.client))
			{
				return string.Empty;
			}
			return RoomController.GetRoomName(RoomController.GetCurrentRoom(this.client));
		}
	}

	public string[] ExpectedUsers
	{
		get
		{
			if (!RoomController.IsInRoom(this.client))
			{
				return new string[0];
			}
			return RoomController.GetExpectedUsers(RoomController.GetCurrentRoom(this.client));
		}
	}

	/// <summary>
	/// Outside a room the sequence holds only the network component's local player, so callers
	/// always see at least one entry.
	/// </summary>
	public IEnumerable<PlayerInfo> SortedPlayers
	{
		get
		{
			if (!RoomController.IsInRoom(this.client))
			{
				yield return this.network.LocalPlayer;
				yield break;
			}
			// Players are ordered by ActorNumber, so actors 3, 1, 2 are yielded as 1, 2, 3.
			foreach (Player player in RoomController.GetPlayers(RoomController.GetCurrentRoom(this.client)).Values.OrderBy((Player candidate) => candidate.ActorNumber))
			{
				yield return new PlayerInfo(player);
			}
		}
	}

	/// <summary>
	/// Same ordering as SortedPlayers but without the local player; outside a room the sequence is
	/// empty rather than holding the local player.
	/// </summary>
	public IEnumerable<PlayerInfo> RemotePlayers
	{
		get
		{
			if (!RoomController.IsInRoom(this.client))
			{
				yield break;
			}
			foreach (Player player in RoomController.GetPlayers(RoomController.GetCurrentRoom(this.client)).Values.OrderBy((Player candidate) => candidate.ActorNumber))
			{
				if (!player.IsLocal)
				{
					yield return new PlayerInfo(player);
				}
			}
		}
	}

	public PlayerInfo LocalPlayer
	{
		get
		{
			return this.network.LocalPlayer;
		}
	}

	/// <summary>
	/// Returns the local player when it is master, else the first remote player flagged
	/// IsFirstActor in actor order, else null.
	/// </summary>
	public PlayerInfo PreferredPlayer
	{
		get
		{
			if (this.IsLocalPlayerMaster)
			{
				return this.LocalPlayer;
			}
			PlayerInfo result;
			using (IEnumerator<PlayerInfo> enumerator = this.RemotePlayers.GetEnumerator())
			{
				while (RoomController.MoveNextEnumerator(enumerator))
				{
					PlayerInfo player = enumerator.Current;
					if (player.IsFirstActor)
					{
						return player;
					}
				}
				result = null;
			}
			return result;
		}
	}

	public int PlayerCount
	{
		get
		{
			if (!RoomController.IsInRoom(this.client))
			{
				return 0;
			}
			return RoomController.GetPlayerCount(RoomController.GetCurrentRoom(this.client));
		}
	}

	public int MaxPlayers
	{
		get
		{
			if (!RoomController.IsInRoom(this.client))
			{
				// Fallback when not in a room, matching the lower bound the setter accepts.
				return 2;
			}
			return RoomController.GetMaxPlayers(RoomController.GetCurrentRoom(this.client));
		}
		set
		{
			if (RoomController.IsInRoom(this.client))
			{
				if (!RoomController.IsMasterClient(RoomController.GetLocalPlayer(this.client)))
				{
					return;
				}
				// Values outside 2 to 4 become the limit, so 1 or 7 becomes 4, while 3 is kept as
				// 3.
				if (value < 2 || value > 4)
				{
					value = 4;
				}
				RoomController.SetMaxPlayers(RoomController.GetCurrentRoom(this.client), (byte)value);
			}
		}
	}

	public bool IsVisible
	{
		get
		{
			if (!RoomController.IsInRoom(this.client))
			{
				return false;
			}
			return RoomController.GetIsVisible(RoomController.GetCurrentRoom(this.client));
		}
		set
		{
			if (RoomController.IsInRoom(this.client) && RoomController.IsMasterClient(RoomController.GetLocalPlayer(this.client)))
			{
				RoomController.SetIsVisible(RoomController.GetCurrentRoom(this.client), value);
			}
		}
	}

	public bool IsOpen
	{
		get
		{
			return RoomController.GetIsOpen(RoomController.GetCurrentRoom(this.client));
		}
		set
		{
			RoomController.SetIsOpen(RoomController.GetCurrentRoom(this.client), value);
		}
	}

	public bool IsLocalPlayerMaster
	{
		get
		{
			return RoomController.IsMasterClient(RoomController.GetLocalPlayer(this.client));
		}
	}

	/// <summary>
	/// A player is counted only if its properties hold the ready key and the value is true; a
	/// missing key counts as not ready. With 3 players and 2 true values the result is false.
	/// </summary>
	public bool AllPlayersHaveKey()
	{
		if (!RoomController.IsInRoom(this.client))
		{
			return false;
		}
		int num = 0;
		using (IEnumerator<Player> enumerator = RoomController.GetPlayers(RoomController.GetCurrentRoom(this.client)).Values.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				Player player = enumerator.Current;
				if (RoomController.HasKey(RoomController.GetPlayerCustomProperties(player), this.readyKey))
				{
					// The cast assumes the stored value is a bool; any other type throws
					// InvalidCastException.
					if ((bool)RoomController.GetValue(RoomController.GetPlayerCustomProperties(player), this.readyKey))
					{
						num++;
					}
				}
			}
		}
		// Compares against the room's reported player count, not the number of entries walked.
		return num == RoomController.GetPlayerCount(RoomController.GetCurrentRoom(this.client));
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public bool AllPlayersReady()
	{
		if (!RoomController.IsInRoom(this.client))
		{
			return false;
		}
		int num = 0;
		using (IEnumerator<Player> enumerator = RoomController.GetPlayers(RoomController.GetCurrentRoom(this.client)).Values.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				Player player = enumerator.Current;
				if (RoomController.HasKey(RoomController.GetPlayerCustomProperties(player), "valid"))
				{
					if ((bool)RoomController.GetValue(RoomController.GetPlayerCustomProperties(player), "valid"))
					{
						num++;
					}
				}
			}
		}
		return num == RoomController.GetPlayerCount(RoomController.GetCurrentRoom(this.client));
	}

	public Hashtable CustomProperties
	{
		get
		{
			// Outside a room callers get null rather than an empty table.
			if (!RoomController.IsInRoom(this.client))
			{
				return null;
			}
			return RoomController.GetRoomInfoProperties(RoomController.GetCurrentRoom(this.client));
		}
	}

	internal static bool IsInRoom(LoadBalancingClient client)
	{
		return client.InRoom;
	}

	internal static bool RequestLeaveRoom(LoadBalancingClient client, bool becomeInactive, bool sendAuthCookie)
	{
		return client.OpLeaveRoom(becomeInactive, sendAuthCookie);
	}

	internal static Hashtable NewHashtable()
	{
		return new Hashtable();
	}

	internal static void AddToHashtable(Hashtable hashtable, object key, object value)
	{
		hashtable.Add(key, value);
	}

	internal static Player GetLocalPlayer(LoadBalancingClient client)
	{
		return client.LocalPlayer;
	}

	internal static bool IsMasterClient(Player player)
	{
		return player.IsMasterClient;
	}

	internal static Room GetCurrentRoom(LoadBalancingClient client)
	{
		return client.CurrentRoom;
	}

	internal static bool SetRoomCustomProperties(Room room, Hashtable properties, Hashtable expectedProperties, WebFlags webFlags)
	{
		return room.SetCustomProperties(properties, expectedProperties, webFlags);
	}

	internal static string GetRoomName(Room room)
	{
		return room.Name;
	}

	internal static string[] GetExpectedUsers(Room room)
	{
		return room.ExpectedUsers;
	}

	internal static bool MoveNextEnumerator(IEnumerator enumerator)
	{
		return enumerator.MoveNext();
	}

	internal static void DisposeEnumerator(IDisposable disposable)
	{
		disposable.Dispose();
	}

	internal static int GetPlayerCount(Room room)
	{
		return room.PlayerCount;
	}

	internal static int GetMaxPlayers(Room room)
	{
		return room.MaxPlayers;
	}

	internal static void SetMaxPlayers(Room room, int value)
	{
		room.MaxPlayers = value;
	}

	internal static bool GetIsVisible(Room room)
	{
		return room.IsVisible;
	}

	internal static void SetIsVisible(Room room, bool value)
	{
		room.IsVisible = value;
	}

	internal static bool GetIsOpen(Room room)
	{
		return room.IsOpen;
	}

	internal static void SetIsOpen(Room room, bool value)
	{
		room.IsOpen = value;
	}

	internal static Dictionary<int, Player> GetPlayers(Room room)
	{
		return room.Players;
	}

	internal static Hashtable GetPlayerCustomProperties(Player player)
	{
		return player.CustomProperties;
	}

	internal static bool HasKey(Hashtable hashtable, object key)
	{
		return hashtable.ContainsKey(key);
	}

	internal static object GetValue(Hashtable hashtable, object key)
	{
		return hashtable[key];
	}

	internal static Hashtable GetRoomInfoProperties(RoomInfo roomInfo)
	{
		return roomInfo.CustomProperties;
	}

	/// <summary>
	/// Upper bound for MaxPlayers; the setter repeats the same value as a literal.
	/// </summary>
	public const int MaxPlayerLimit = 4;

	private readonly PhotonNetworkComponent network;

	private readonly LoadBalancingClient client;

	/// <summary>
	/// Player custom-property key read by AllPlayersHaveKey.
	/// </summary>
	private readonly string readyKey = "isReady";
}
