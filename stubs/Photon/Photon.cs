// Stand-in for the Photon cloud service and its client library (namespaces Photon.Realtime and
// ExitGames.Client.Photon), written from the game's calls alone. There is no server and no socket:
// the "cloud" lives in this process, and every LoadBalancingClient in the process shares its
// regions, rooms, player and room properties and raised events. A request acts on the shared
// cloud at once; what a client hears back (replies, other clients' changes, events) waits in that
// client's queue and reaches its callback targets when it calls Service(), as a real client's
// event loop does. Only the types and members the game uses are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace ExitGames.Client.Photon
{
    public enum ConnectionProtocol { Udp }

    public delegate short SerializeStreamMethod(StreamBuffer outStream, object customObject);

    public delegate object DeserializeStreamMethod(StreamBuffer inStream, short length);

    /// <summary>The bytes a registered serializer writes and reads.</summary>
    public class StreamBuffer
    {
        internal readonly MemoryStream Bytes = new MemoryStream();

        public void Write(byte[] buffer, int offset, int count) => Bytes.Write(buffer, offset, count);

        public int Read(byte[] buffer, int offset, int count) => Bytes.Read(buffer, offset, count);
    }

    public class PhotonPeer
    {
        internal static readonly Dictionary<Type, (SerializeStreamMethod Write, DeserializeStreamMethod Read)> CustomTypes = new();

        /// <summary>
        /// Records the serializer pair of a type. Raised event content of that type is written
        /// and read back through it on its way to the other clients.
        /// </summary>
        public static bool RegisterType(Type customType, byte code, SerializeStreamMethod serializeMethod, DeserializeStreamMethod deserializeMethod)
        {
            lock (CustomTypes)
                CustomTypes[customType] = (serializeMethod, deserializeMethod);
            return true;
        }
    }

    public class NetworkSimulationSettings
    {
        public int IncomingLag { get; set; }
        public int OutgoingLag { get; set; }
        public int IncomingLossPercentage { get; set; }
        public int OutgoingLossPercentage { get; set; }
    }

    public class EventData
    {
        public byte Code { get; set; }
        public Dictionary<byte, object> Parameters { get; } = new();
    }

    public struct SendOptions
    {
        internal bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };
    }
}

namespace Photon.Realtime
{
    using ExitGames.Client.Photon;

    public enum ClientState
    {
        PeerCreated, ConnectingToNameServer, ConnectedToNameServer, ConnectingToMasterServer,
        ConnectedToMasterServer, Joining, Joined, Leaving, Disconnecting, Disconnected
    }

    /// <summary>Why a client is disconnected: it asked to be, or its connection was lost (ClientTimeout).</summary>
    public enum DisconnectCause { DisconnectByClientLogic, ClientTimeout }

    public interface IConnectionCallbacks
    {
        void OnConnected();
        void OnConnectedToMaster();
        void OnDisconnected(DisconnectCause cause);
        void OnRegionListReceived(RegionHandler regionHandler);
        void OnCustomAuthenticationResponse(Dictionary<string, object> data);
        void OnCustomAuthenticationFailed(string debugMessage);
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
        void OnMasterClientSwitched(Player newMasterClient);
    }

    public interface IMatchmakingCallbacks
    {
        void OnFriendListUpdate(List<FriendInfo> friendList);
        void OnCreatedRoom();
        void OnCreateRoomFailed(short returnCode, string message);
        void OnJoinedRoom();
        void OnJoinRoomFailed(short returnCode, string message);
        void OnJoinRandomFailed(short returnCode, string message);
        void OnLeftRoom();
    }

    public interface IErrorInfoCallback
    {
        void OnErrorInfo(ErrorInfo errorInfo);
    }

    public class ErrorInfo
    {
        public string Info { get; internal set; }
    }

    public class FriendInfo
    {
    }

    public class WebFlags
    {
    }

    public class OpJoinRandomRoomParams
    {
    }

    public class RaiseEventOptions
    {
        public static readonly RaiseEventOptions Default = new RaiseEventOptions();
    }

    public class RoomOptions
    {
        public bool IsVisible { get; set; } = true;
        public bool IsOpen { get; set; } = true;
        public int MaxPlayers { get; set; }
        public bool PublishUserId { get; set; }
        public bool CleanupCacheOnLeave { get; set; }
        public bool BroadcastPropsChangeToAll { get; set; }
    }

    public class EnterRoomParams
    {
        public string RoomName { get; set; }
        public RoomOptions RoomOptions { get; set; }
        public string[] ExpectedUsers { get; set; }
    }

    /// <summary>The in-process cloud: its regions, the rooms open in them, the clients on a region master.</summary>
    internal static class Cloud
    {
        // The program knows regions by codes it hides (Module ids 308063302, -172405156 and
        // -673016404 among them); the Module stand-in renders an id as eight hex digits, so this
        // cloud names three of its regions that way.
        internal static readonly string[] Regions = { "125cac46", "f5b94e5c", "d7e295ac" };
        internal static readonly List<Room> Rooms = new();
        internal static readonly List<LoadBalancingClient> Clients = new();
        internal static readonly Stopwatch Clock = Stopwatch.StartNew();
        internal static readonly Random Random = new();
        internal static readonly object Sync = new();

        internal static long Now => Clock.ElapsedMilliseconds;

        internal static void Merge(Hashtable into, object key, object value)
        {
            if (value == null)
                into.Remove(key);
            else
                into[key] = value;
        }
    }

    public class Region
    {
        internal Region(string code)
        {
            Code = code;
        }

        public string Code { get; }
        public int Ping { get; internal set; }
        public bool WasPinged { get; internal set; }
    }

    public class RegionHandler
    {
        private readonly LoadBalancingClient client;

        internal RegionHandler(LoadBalancingClient client)
        {
            this.client = client;
        }

        public List<Region> EnabledRegions { get; } = new();
        public Region BestRegion { get; private set; }
        public bool IsPinging { get; private set; }
        public string SummaryToCache { get; private set; } = string.Empty;

        /// <summary>
        /// Pings every enabled region: the round trip is a lookup in the in-process cloud, so it
        /// takes about 0 ms. The results arrive through the client's Service(), like a reply. A
        /// fresh ping costs nothing here, so the previous summary is not needed.
        /// </summary>
        public bool PingMinimumOfRegions(Action<RegionHandler> onCompleteCallback, string previousSummary)
        {
            if (EnabledRegions.Count == 0)
                return false;
            IsPinging = true;
            client.Post(() =>
            {
                foreach (Region region in EnabledRegions)
                {
                    Stopwatch watch = Stopwatch.StartNew();
                    lock (Cloud.Sync)
                        region.WasPinged = Cloud.Regions.Contains(region.Code);
                    region.Ping = (int)watch.ElapsedMilliseconds;
                }
                BestRegion = EnabledRegions.Where(r => r.WasPinged).OrderBy(r => r.Ping).FirstOrDefault();
                SummaryToCache = BestRegion == null ? string.Empty : BestRegion.Code + ";" + BestRegion.Ping;
                IsPinging = false;
                onCompleteCallback(this);
            });
            return true;
        }
    }

    public class RoomInfo
    {
        public Hashtable CustomProperties { get; } = new Hashtable();
    }

    /// <summary>
    /// A room. The cloud keeps one record of it (Client null, Members filled); each client in it
    /// holds its own copy, kept up to date through its queue.
    /// </summary>
    public class Room : RoomInfo
    {
        // Wire keys of the room's own settings in a table of changed properties.
        internal const byte MaxPlayersKey = 255, IsVisibleKey = 254, IsOpenKey = 253;

        internal LoadBalancingClient Client;
        internal string Region;
        internal bool PublishUserId, BroadcastProps;
        internal int LastActor;
        internal readonly Dictionary<int, LoadBalancingClient> Members = new();
        private int maxPlayers;
        private bool isVisible, isOpen;

        internal Room(string name, string[] expectedUsers, int maxPlayers, bool isVisible, bool isOpen)
        {
            Name = name;
            ExpectedUsers = expectedUsers ?? new string[0];
            this.maxPlayers = maxPlayers;
            this.isVisible = isVisible;
            this.isOpen = isOpen;
        }

        public string Name { get; }
        public string[] ExpectedUsers { get; }
        public Dictionary<int, Player> Players { get; } = new();
        public int PlayerCount => Players.Count;

        public int MaxPlayers
        {
            get => maxPlayers;
            set => SetCustomProperties(new Hashtable { { MaxPlayersKey, value } }, null, null);
        }

        public bool IsVisible
        {
            get => isVisible;
            set => SetCustomProperties(new Hashtable { { IsVisibleKey, value } }, null, null);
        }

        public bool IsOpen
        {
            get => isOpen;
            set => SetCustomProperties(new Hashtable { { IsOpenKey, value } }, null, null);
        }

        /// <summary>Every caller passes null for the expected values and the web flags.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties, WebFlags webFlags)
        {
            return Client != null && Client.SetProperties(this, 0, propertiesToSet);
        }

        /// <summary>The master client is the player with the lowest actor number.</summary>
        internal int MasterActor => Players.Count == 0 ? 0 : Players.Keys.Min();

        internal void Apply(Hashtable changes)
        {
            foreach (DictionaryEntry entry in changes)
            {
                if (entry.Key is MaxPlayersKey)
                    maxPlayers = Convert.ToInt32(entry.Value);
                else if (entry.Key is IsVisibleKey)
                    isVisible = (bool)entry.Value;
                else if (entry.Key is IsOpenKey)
                    isOpen = (bool)entry.Value;
                else
                    Cloud.Merge(CustomProperties, entry.Key, entry.Value);
            }
        }

        internal bool HasSpaceFor(string userId)
        {
            int reserved = ExpectedUsers.Count(user => user != userId && !Players.Values.Any(p => p.UserId == user));
            return Players.Count + reserved < maxPlayers;
        }

        internal Room CopyFor(LoadBalancingClient viewer)
        {
            Room copy = new Room(Name, ExpectedUsers, maxPlayers, isVisible, isOpen) { Client = viewer, PublishUserId = PublishUserId };
            copy.Apply(CustomProperties);
            foreach (Player player in Players.Values)
            {
                Player seen = player.CopyFor(viewer, PublishUserId);
                seen.Room = copy;
                copy.Players[seen.ActorNumber] = seen;
            }
            return copy;
        }
    }

    public class Player
    {
        internal LoadBalancingClient Client;
        internal Room Room;

        internal Player(LoadBalancingClient client, bool isLocal)
        {
            Client = client;
            IsLocal = isLocal;
        }

        public int ActorNumber { get; internal set; } = -1;
        public bool IsLocal { get; }
        public string NickName { get; set; }
        public string UserId { get; internal set; }
        public Hashtable CustomProperties { get; set; } = new Hashtable();
        public bool IsMasterClient => Room != null && Room.MasterActor == ActorNumber;

        /// <summary>
        /// In a room the change goes to the cloud and to every client in it; outside a room it
        /// changes the local player only. Every caller passes null for the expected values and the
        /// web flags.
        /// </summary>
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties, WebFlags webFlags)
        {
            if (Client != null && Room != null && Room == Client.CurrentRoom)
                return Client.SetProperties(Room, ActorNumber, propertiesToSet);
            if (!IsLocal)
                return false;
            foreach (DictionaryEntry entry in propertiesToSet)
                Cloud.Merge(CustomProperties, entry.Key, entry.Value);
            return true;
        }

        internal Player CopyFor(LoadBalancingClient viewer, bool publishUserId)
        {
            return new Player(viewer, false)
            {
                ActorNumber = ActorNumber,
                NickName = NickName,
                UserId = publishUserId ? UserId : null,
                CustomProperties = (Hashtable)CustomProperties.Clone()
            };
        }
    }

    public class LoadBalancingPeer : PhotonPeer
    {
        /// <summary>The cloud's clock, shared by every client.</summary>
        public int ServerTimeInMilliSeconds => (int)Cloud.Now;

        /// <summary>When on, raised events wait the set lag and unreliable ones are lost at the set rate.</summary>
        public bool IsSimulationEnabled { get; set; }
        public NetworkSimulationSettings NetworkSimulationSettings { get; } = new NetworkSimulationSettings();
        public long BytesIn { get; internal set; }
        public long BytesOut { get; internal set; }

        /// <summary>How long the last delivered message waited between being sent and being serviced.</summary>
        public int RoundTripTime { get; internal set; }

        internal int SimulatedLag(bool outgoing)
        {
            if (!IsSimulationEnabled)
                return 0;
            return outgoing ? NetworkSimulationSettings.OutgoingLag : NetworkSimulationSettings.IncomingLag;
        }

        internal bool SimulatesLoss(bool outgoing)
        {
            int percent = outgoing ? NetworkSimulationSettings.OutgoingLossPercentage : NetworkSimulationSettings.IncomingLossPercentage;
            return IsSimulationEnabled && Cloud.Random.Next(100) < percent;
        }
    }

    public class LoadBalancingClient
    {
        private readonly Queue<(long Sent, long Due, Action Deliver)> inbox = new();
        private readonly List<object> callbackTargets = new();
        // The cloud's side of this client: the region master it is on, and its seat in a room.
        private string masterRegion;
        private Room cloudRoom;
        private int cloudActor;

        public LoadBalancingClient(ConnectionProtocol protocol)
        {
            LocalPlayer = new Player(this, true);
            RegionHandler = new RegionHandler(this);
        }

        public event Action<EventData> EventReceived;

        public string AppId { get; set; }
        public string AppVersion { get; set; }
        public string NickName { get => LocalPlayer.NickName; set => LocalPlayer.NickName = value; }
        public string UserId { get => LocalPlayer.UserId; set => LocalPlayer.UserId = value; }
        public ClientState State { get; private set; } = ClientState.PeerCreated;
        public bool IsConnected => State != ClientState.PeerCreated && State != ClientState.Disconnecting && State != ClientState.Disconnected;
        public bool IsConnectedAndReady => State == ClientState.ConnectedToNameServer || State == ClientState.ConnectedToMasterServer || State == ClientState.Joined;
        public bool InRoom => State == ClientState.Joined;
        public string CloudRegion { get; private set; }
        public Room CurrentRoom { get; private set; }
        public Player LocalPlayer { get; }
        public RegionHandler RegionHandler { get; }
        public LoadBalancingPeer LoadBalancingPeer { get; } = new LoadBalancingPeer();

        public int RoomsCount
        {
            get { lock (Cloud.Sync) return Cloud.Rooms.Count(r => r.Region == CloudRegion); }
        }

        public int PlayersInRoomsCount
        {
            get { lock (Cloud.Sync) return Cloud.Rooms.Where(r => r.Region == CloudRegion).Sum(r => r.Members.Count); }
        }

        public int PlayersOnMasterCount
        {
            get { lock (Cloud.Sync) return Cloud.Clients.Count(c => c.masterRegion == CloudRegion && c.cloudRoom == null); }
        }

        public void AddCallbackTarget(object target)
        {
            callbackTargets.Add(target);
        }

        /// <summary>Delivers what has arrived for this client since the last call, in order.</summary>
        public void Service()
        {
            int count;
            lock (Cloud.Sync)
                count = inbox.Count;
            while (count-- > 0)
            {
                Action deliver;
                lock (Cloud.Sync)
                {
                    if (inbox.Peek().Due > Cloud.Now)
                        return;
                    (long sent, long _, Action next) = inbox.Dequeue();
                    LoadBalancingPeer.RoundTripTime = (int)(Cloud.Now - sent);
                    deliver = next;
                }
                deliver();
            }
        }

        internal void Post(Action deliver, int delay = 0)
        {
            lock (Cloud.Sync)
                inbox.Enqueue((Cloud.Now, Cloud.Now + delay, deliver));
        }

        private void Tell<T>(Action<T> call)
        {
            foreach (T target in callbackTargets.OfType<T>().ToList())
                call(target);
        }

        public bool ConnectToNameServer()
        {
            if (State != ClientState.PeerCreated && State != ClientState.Disconnected)
                return false;
            State = ClientState.ConnectingToNameServer;
            Post(() =>
            {
                State = ClientState.ConnectedToNameServer;
                Tell<IConnectionCallbacks>(t => t.OnConnected());
                RegionHandler.EnabledRegions.Clear();
                RegionHandler.EnabledRegions.AddRange(Cloud.Regions.Select(code => new Region(code)));
                Tell<IConnectionCallbacks>(t => t.OnRegionListReceived(RegionHandler));
            });
            return true;
        }

        public bool ConnectToRegionMaster(string region)
        {
            string code = Cloud.Regions.FirstOrDefault(r => string.Equals(r, region, StringComparison.OrdinalIgnoreCase));
            if (!IsConnected || code == null)
                return false;
            lock (Cloud.Sync)
            {
                LeaveCloudRoom();
                masterRegion = code;
                if (!Cloud.Clients.Contains(this))
                    Cloud.Clients.Add(this);
            }
            State = ClientState.ConnectingToMasterServer;
            Post(() =>
            {
                CurrentRoom = LocalPlayer.Room = null;
                CloudRegion = code;
                State = ClientState.ConnectedToMasterServer;
                Tell<IConnectionCallbacks>(t => t.OnConnectedToMaster());
            });
            return true;
        }

        public void Disconnect(DisconnectCause cause)
        {
            if (State == ClientState.PeerCreated || State == ClientState.Disconnecting || State == ClientState.Disconnected)
                return;
            lock (Cloud.Sync)
            {
                LeaveCloudRoom();
                masterRegion = null;
                Cloud.Clients.Remove(this);
            }
            State = ClientState.Disconnecting;
            Post(() =>
            {
                CurrentRoom = LocalPlayer.Room = null;
                CloudRegion = null;
                State = ClientState.Disconnected;
                Tell<IConnectionCallbacks>(t => t.OnDisconnected(cause));
            });
        }

        public bool OpCreateRoom(EnterRoomParams enterRoomParams)
        {
            if (State != ClientState.ConnectedToMasterServer)
                return false;
            RoomOptions options = enterRoomParams.RoomOptions ?? new RoomOptions();
            string name = enterRoomParams.RoomName ?? Guid.NewGuid().ToString();
            lock (Cloud.Sync)
            {
                if (Cloud.Rooms.Any(r => r.Region == masterRegion && r.Name == name))
                {
                    Post(() => Tell<IMatchmakingCallbacks>(t => t.OnCreateRoomFailed(1, "A room of this name exists.")));
                    return true;
                }
                Room room = new Room(name, enterRoomParams.ExpectedUsers, options.MaxPlayers, options.IsVisible, options.IsOpen)
                {
                    Region = masterRegion,
                    PublishUserId = options.PublishUserId,
                    BroadcastProps = options.BroadcastPropsChangeToAll
                };
                Cloud.Rooms.Add(room);
                Enter(room, true);
            }
            return true;
        }

        public bool OpJoinRoom(EnterRoomParams enterRoomParams)
        {
            if (State != ClientState.ConnectedToMasterServer)
                return false;
            lock (Cloud.Sync)
            {
                Room room = Cloud.Rooms.Find(r => r.Region == masterRegion && r.Name == enterRoomParams.RoomName);
                short refusal = (short)(room == null ? 2 : !room.IsOpen ? 3 : !room.HasSpaceFor(UserId) ? 4 : 0);
                if (refusal == 0)
                    Enter(room, false);
                else
                    Post(() => Tell<IMatchmakingCallbacks>(t => t.OnJoinRoomFailed(refusal, refusal == 2 ? "No room of this name." : refusal == 3 ? "The room is closed." : "The room is full.")));
            }
            return true;
        }

        /// <summary>Joins one of the region's open, visible rooms with space, picked at random.</summary>
        public bool OpJoinRandomRoom(OpJoinRandomRoomParams opJoinRandomRoomParams)
        {
            if (State != ClientState.ConnectedToMasterServer)
                return false;
            lock (Cloud.Sync)
            {
                List<Room> open = Cloud.Rooms.FindAll(r => r.Region == masterRegion && r.IsOpen && r.IsVisible && r.HasSpaceFor(UserId));
                if (open.Count > 0)
                    Enter(open[Cloud.Random.Next(open.Count)], false);
                else
                    Post(() => Tell<IMatchmakingCallbacks>(t => t.OnJoinRandomFailed(5, "No open room.")));
            }
            return true;
        }

        /// <summary>Leaves the room and returns to the region master.</summary>
        public bool OpLeaveRoom(bool becomeInactive, bool sendAuthCookie)
        {
            if (!InRoom)
                return false;
            lock (Cloud.Sync)
                LeaveCloudRoom();
            State = ClientState.Leaving;
            Post(() =>
            {
                CurrentRoom = LocalPlayer.Room = null;
                State = ClientState.ConnectedToMasterServer;
                Tell<IMatchmakingCallbacks>(t => t.OnLeftRoom());
                Tell<IConnectionCallbacks>(t => t.OnConnectedToMaster());
            });
            return true;
        }

        /// <summary>Sends the content to the other clients in the room, which see it as an event.</summary>
        public bool OpRaiseEvent(byte eventCode, object customEventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom)
                return false;
            lock (Cloud.Sync)
            {
                foreach (LoadBalancingClient receiver in cloudRoom.Members.Values)
                {
                    if (receiver == this)
                        continue;
                    if (!sendOptions.Reliability && (LoadBalancingPeer.SimulatesLoss(true) || receiver.LoadBalancingPeer.SimulatesLoss(false)))
                        continue;
                    EventData data = new EventData { Code = eventCode };
                    data.Parameters[254] = cloudActor;
                    data.Parameters[245] = Transfer(customEventContent, out int size);
                    LoadBalancingPeer.BytesOut += size;
                    receiver.Post(() =>
                    {
                        receiver.LoadBalancingPeer.BytesIn += size;
                        receiver.EventReceived?.Invoke(data);
                    }, LoadBalancingPeer.SimulatedLag(true) + receiver.LoadBalancingPeer.SimulatedLag(false));
                }
            }
            return true;
        }

        /// <summary>
        /// Gives each receiver its own content: a registered type goes through its serializer, a
        /// byte array is copied, anything else is handed on as it is. The size is what the
        /// serializer wrote, the array length or the text's UTF-8 length (0 for other content).
        /// </summary>
        private static object Transfer(object content, out int size)
        {
            size = 0;
            if (content is byte[] bytes)
            {
                size = bytes.Length;
                return bytes.Clone();
            }
            if (content is string text)
            {
                size = Encoding.UTF8.GetByteCount(text);
                return text;
            }
            (SerializeStreamMethod Write, DeserializeStreamMethod Read) custom;
            lock (PhotonPeer.CustomTypes)
            {
                if (content == null || !PhotonPeer.CustomTypes.TryGetValue(content.GetType(), out custom))
                    return content;
            }
            StreamBuffer stream = new StreamBuffer();
            short length = custom.Write(stream, content);
            stream.Bytes.Position = 0;
            size = length;
            return custom.Read(stream, length);
        }

        /// <summary>
        /// Changes the room's properties (actor 0) or a player's, in the cloud and in this
        /// client's copy at once; the other clients, and this one when the room broadcasts
        /// changes to all, hear of it through their queues.
        /// </summary>
        internal bool SetProperties(Room copy, int actor, Hashtable changes)
        {
            if (!InRoom || copy != CurrentRoom)
                return false;
            lock (Cloud.Sync)
            {
                Room room = cloudRoom;
                if (actor == 0)
                {
                    room.Apply(changes);
                    copy.Apply(changes);
                }
                else
                {
                    if (!room.Players.TryGetValue(actor, out Player record) || !copy.Players.TryGetValue(actor, out Player seen))
                        return false;
                    foreach (DictionaryEntry entry in changes)
                    {
                        Cloud.Merge(record.CustomProperties, entry.Key, entry.Value);
                        Cloud.Merge(seen.CustomProperties, entry.Key, entry.Value);
                    }
                }
                foreach (LoadBalancingClient member in room.Members.Values)
                {
                    if (member == this && !room.BroadcastProps)
                        continue;
                    Hashtable changed = (Hashtable)changes.Clone();
                    member.Post(() => member.PropertiesChanged(actor, changed, member != this));
                }
            }
            return true;
        }

        private void PropertiesChanged(int actor, Hashtable changed, bool apply)
        {
            Room room = CurrentRoom;
            if (room == null)
                return;
            if (actor == 0)
            {
                if (apply)
                    room.Apply(changed);
                Tell<IInRoomCallbacks>(t => t.OnRoomPropertiesUpdate(changed));
            }
            else if (room.Players.TryGetValue(actor, out Player player))
            {
                if (apply)
                {
                    foreach (DictionaryEntry entry in changed)
                        Cloud.Merge(player.CustomProperties, entry.Key, entry.Value);
                }
                Tell<IInRoomCallbacks>(t => t.OnPlayerPropertiesUpdate(player, changed));
            }
        }

        /// <summary>
        /// Seats this client in a cloud room (under the cloud lock). The room as it stands now is
        /// what the client sees on joining; later changes reach it through its queue.
        /// </summary>
        private void Enter(Room room, bool created)
        {
            int actor = ++room.LastActor;
            Player record = new Player(null, false)
            {
                ActorNumber = actor,
                NickName = NickName,
                UserId = UserId,
                CustomProperties = (Hashtable)LocalPlayer.CustomProperties.Clone(),
                Room = room
            };
            foreach (LoadBalancingClient member in room.Members.Values)
            {
                Player seen = record.CopyFor(member, room.PublishUserId);
                member.Post(() =>
                {
                    Room copy = member.CurrentRoom;
                    if (copy == null)
                        return;
                    seen.Room = copy;
                    copy.Players[actor] = seen;
                    member.Tell<IInRoomCallbacks>(t => t.OnPlayerEnteredRoom(seen));
                });
            }
            room.Players[actor] = record;
            room.Members[actor] = this;
            cloudRoom = room;
            cloudActor = actor;
            Room joined = room.CopyFor(this);
            State = ClientState.Joining;
            Post(() =>
            {
                LocalPlayer.ActorNumber = actor;
                LocalPlayer.Room = joined;
                joined.Players[actor] = LocalPlayer;
                CurrentRoom = joined;
                State = ClientState.Joined;
                if (created)
                    Tell<IMatchmakingCallbacks>(t => t.OnCreatedRoom());
                Tell<IMatchmakingCallbacks>(t => t.OnJoinedRoom());
            });
        }

        /// <summary>Takes this client's seat out of its cloud room (under the cloud lock); an empty room closes.</summary>
        private void LeaveCloudRoom()
        {
            Room room = cloudRoom;
            if (room == null)
                return;
            int actor = cloudActor;
            cloudRoom = null;
            room.Members.Remove(actor);
            room.Players.Remove(actor);
            if (room.Members.Count == 0)
                Cloud.Rooms.Remove(room);
            foreach (LoadBalancingClient member in room.Members.Values)
                member.Post(() => member.PlayerLeft(actor));
        }

        private void PlayerLeft(int actor)
        {
            Room room = CurrentRoom;
            if (room == null || !room.Players.TryGetValue(actor, out Player player))
                return;
            int master = room.MasterActor;
            room.Players.Remove(actor);
            Tell<IInRoomCallbacks>(t => t.OnPlayerLeftRoom(player));
            if (room.MasterActor != master && room.Players.TryGetValue(room.MasterActor, out Player newMaster))
                Tell<IInRoomCallbacks>(t => t.OnMasterClientSwitched(newMaster));
        }
    }
}
