/*
 * Wraps a load-balancing realtime client as a game component and passes its callbacks on to
 * registered screen objects. It also sends and fetches data over HTTP with WebClient, keeping a
 * cancel delegate for the latest upload and the latest download. The component registers itself as
 * a game service and creates the client in Initialize. Update pumps the client, and it also runs a
 * single scheduled action once the server clock reaches that action's time. Screens register
 * through pending sets that most callbacks flush into the live listener set, before calling the
 * matching interface on each listener that implements it. Creating a room stores a random seed as
 * a room property and reseeds the shared RandomSource, and a client that joins reseeds from that
 * property.
 */
using Microsoft.Xna.Framework;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using ExitGames.Client.Photon;
using Hashtable = System.Collections.Hashtable;
using LodeRunner;

class PhotonClientComponent : GameComponent, IConnectionCallbacks, IInRoomCallbacks, IMatchmakingCallbacks, IErrorInfoCallback
{
  /// <summary>
  /// Key of the room custom property that carries the shared seed: written in OnCreatedRoom, read
  /// by RandomSeed and OnJoinedRoom.
  /// </summary>
  private readonly string roomSeedKey = Module.t<string>(575764310);
  /// <summary>
  /// File name joined to SettingsStore.DataDirectory by LogError.
  /// </summary>
  private readonly string logFileName = Module.q<string>(-1244375426);
  /// <summary>
  /// Live callback targets, changed only by FlushPendingListeners, so a listener that calls
  /// AddListener or RemoveListener from inside a callback only touches the pending sets, not the
  /// set being enumerated.
  /// </summary>
  private readonly HashSet<object> listeners = new HashSet<object>();
  /// <summary>
  /// Queued changes applied at the next flush. Additions go in before removals, so an object found
  /// in both sets ends up removed.
  /// </summary>
  private readonly HashSet<object> pendingAdditions = new HashSet<object>();
  private readonly HashSet<object> pendingRemovals = new HashSet<object>();
  /// <summary>
  /// Parsed into a new Uri on each UploadData call.
  /// </summary>
  private readonly string uploadUrl = Module.t<string>(237180005);
  /// <summary>
  /// The single scheduled action and its due time on the server clock in milliseconds; a time of 0
  /// means nothing is due.
  /// </summary>
  private Action delayedAction;
  private int delayedActionTime;
  private LoadBalancingClient client;
  /// <summary>
  /// Cancel delegates for the latest upload and download; null when nothing is in flight. Cleared
  /// by the completion handlers and by ResetPendingActions.
  /// </summary>
  private Action cancelUpload;
  private Action cancelDownload;
  /// <summary>
  /// Makes EnsureCertificateValidation do its process-wide setup once per component.
  /// </summary>
  private bool certificateValidationInstalled;
  /// <summary>
  /// Backing field of Properties, created in CreateClient over the same client.
  /// </summary>
  private RoomController lobby;

  /// <summary>
  /// Process-wide generator, replaced by a seeded one when a room is created or joined, so players
  /// in one room draw from the same seed.
  /// </summary>
  public static Random RandomSource = new Random();

  public LoadBalancingClient Client
  {
    get
    {
      return this.client;
    }
    private set
    {
      this.client = value;
    }
  }

  /// <summary>
  /// Registering under its own type lets other components fetch this instance from game.Services.
  /// </summary>
  public PhotonClientComponent(Game game) : base(game)
  {
    game.Services.AddService(typeof (PhotonClientComponent), (object) this);
  }

  public override void Initialize()
  {
    // The client exists from the start, so the members that read it answer before any connection
    // (actor number -1, no seed, no traffic), as single play reads them.
    this.CreateClient();
    base.Initialize();
  }

  /// <summary>
  /// Builds a fresh client whose nick name and user id are both the OS user name, then creates the
  /// RoomController over it and subscribes to events and callbacks. Enabled is set to true at the
  /// end; Connect checks that flag to decide whether to rebuild.
  /// </summary>
  private void CreateClient()
  {
    string userName = Environment.UserName;
    LoadBalancingClient loadBalancingClient = new LoadBalancingClient(ConnectionProtocol.Udp);
    loadBalancingClient.AppId = Module.t<string>(530066309);
    loadBalancingClient.AppVersion = SettingsStore.AssemblyVersion;
    loadBalancingClient.NickName = userName;
    loadBalancingClient.UserId = userName;
    this.Client = loadBalancingClient;
    // The receiving side picks the deserializer by these type codes, 97 for ushort and 98 for
    // uint, so every peer must register the same codes.
    PhotonPeer.RegisterType(typeof (ushort), (byte) 97, new SerializeStreamMethod(PhotonClientComponent.SerializeUShort), new DeserializeStreamMethod(PhotonClientComponent.DeserializeUShort));
    PhotonPeer.RegisterType(typeof (uint), (byte) 98, new SerializeStreamMethod(PhotonClientComponent.SerializeUInt), new DeserializeStreamMethod(PhotonClientComponent.DeserializeUInt));
    this.Properties = new RoomController(this, this.Client);
    // Game events go to OnEventReceived, and AddCallbackTarget makes the client call the interface
    // methods of this class.
    this.Client.EventReceived += new Action<EventData>(this.OnEventReceived);
    this.Client.AddCallbackTarget((object) this);
    this.Enabled = true;
  }

  public override void Update(GameTime gameTime)
  {
    // Service sends queued operations and dispatches received callbacks, so listener notifications
    // run inside Update on the game thread. While the client is Disconnected nothing is serviced,
    // and a scheduled action does not fire.
    if (this.Client.State != ClientState.Disconnected)
    {
      this.Client.Service();
      // Example: scheduled at server time 10000 with a delay of 500, the due time is 10500. The
      // first Update reading 10500 or more clears the time and runs the action once. Clearing it
      // first lets the action schedule a new one.
      if (this.delayedActionTime != 0 && this.Client.LoadBalancingPeer.ServerTimeInMilliSeconds >= this.delayedActionTime)
      {
        this.delayedActionTime = 0;
        Action action = this.delayedAction;
        if (action != null)
          action();
      }
    }
    base.Update(gameTime);
  }

  /// <summary>
  /// Holds one pending action only, so a second call replaces the first. Ignored unless connected
  /// and ready, because the due time is taken from the server clock.
  /// </summary>
  public void ScheduleCallback(int delayMilliseconds, Action action)
  {
    if (!this.Client.IsConnectedAndReady)
      return;
    this.delayedAction = action;
    this.delayedActionTime = this.Client.LoadBalancingPeer.ServerTimeInMilliSeconds + delayMilliseconds;
  }

  /// <summary>
  /// Ignored outside a room. Uses the default raise options; reliable picks reliable or unreliable
  /// delivery.
  /// </summary>
  public void RaiseEvent(byte eventCode, object content, bool reliable)
  {
    if (!this.Client.InRoom)
      return;
    this.Client.OpRaiseEvent(eventCode, content, RaiseEventOptions.Default, reliable ? SendOptions.SendReliable : SendOptions.SendUnreliable);
  }

  public void ThrowNotImplemented()
  {
    throw new NotImplementedException();
  }

  /// <summary>
  /// Ignored unless ready and outside a room. MaxPlayers is 2 without expected users, otherwise the
  /// number of reserved ids, so three ids give a three-player room. The room name is a new GUID,
  /// and the result arrives in OnCreatedRoom or OnCreateRoomFailed.
  /// </summary>
  public void CreateRoom(bool isVisible, string[] expectedUsers = null)
  {
    if (!this.Client.IsConnectedAndReady || this.Client.InRoom)
      return;
    this.Client.OpCreateRoom(new EnterRoomParams()
    {
      RoomOptions = new RoomOptions()
      {
        PublishUserId = true,
        IsOpen = true,
        IsVisible = isVisible,
        CleanupCacheOnLeave = true,
        BroadcastPropsChangeToAll = true,
        MaxPlayers = expectedUsers == null ? 2 : (byte) expectedUsers.Length
      },
      ExpectedUsers = expectedUsers,
      RoomName = Guid.NewGuid().ToString()
    });
  }

  /// <summary>
  /// The result arrives in OnJoinedRoom or OnJoinRoomFailed.
  /// </summary>
  public void JoinRoom(string roomName)
  {
    if (!this.Client.IsConnectedAndReady || this.Client.InRoom)
      return;
    this.Client.OpJoinRoom(new EnterRoomParams()
    {
      RoomName = roomName
    });
  }

  /// <summary>
  /// Null parameters accept any room; a failure arrives in OnJoinRandomFailed.
  /// </summary>
  public void JoinRandomRoom()
  {
    if (!this.Client.IsConnectedAndReady || this.Client.InRoom)
      return;
    this.Client.OpJoinRandomRoom((OpJoinRandomRoomParams) null);
  }

  /// <summary>
  /// Rebuilds the client if the component is disabled, then connects to the name server. On
  /// success, the outcome arrives later through the callbacks.
  /// </summary>
  public void Connect()
  {
    if (!this.Enabled)
      this.CreateClient();
    // Only an idle client (Disconnected or just created) connects, so a second call while
    // connecting is ignored.
    if (this.Client.State != ClientState.Disconnected && this.Client.State != ClientState.PeerCreated)
      return;
    // Drops stale cancel delegates and any scheduled action from an earlier session.
    this.ResetPendingActions();
    if (this.Client.ConnectToNameServer())
      return;
    string error = Module.s<string>(-196005977);
    this.LogError(0, error);
    // Listeners queued since the last callback are added first, so they are told of this failure.
    this.FlushPendingListeners();
    using (HashSet<object>.Enumerator enumerator = this.listeners.GetEnumerator())
    {
      while (enumerator.MoveNext())
        (enumerator.Current as IUpdatable)?.OnDisconnected(error);
    }
  }

  /// <summary>
  /// Needs an existing connection, such as the name-server link made by Connect. The region is a
  /// code as yielded by EnumerateRegions.
  /// </summary>
  public void ConnectToRegion(string region)
  {
    if (!this.Client.IsConnected)
      return;
    this.Client.ConnectToRegionMaster(region);
  }

  /// <summary>
  /// Passing DisconnectByClientLogic makes OnDisconnected report OnDisconnectedByClient instead of
  /// logging an error.
  /// </summary>
  public void DisconnectClient()
  {
    if (!this.Enabled)
      return;
    this.Client.Disconnect(DisconnectCause.DisconnectByClientLogic);
  }

  private void ResetPendingActions()
  {
    this.cancelUpload = (Action) null;
    this.cancelDownload = (Action) null;
    this.delayedActionTime = 0;
    this.delayedAction = (Action) null;
  }

  /// <summary>
  /// Maps each of thirteen command strings, compared exactly and case-sensitively, to a string id
  /// from 98721 to 98733 and returns Strings.Get of it. Null or empty input returns an empty
  /// string.
  /// </summary>
  public string ResolveName(string command)
  {
    if (string.IsNullOrEmpty(command))
      return string.Empty;
    int stringId;
    if (command == Module.p<string>(308063302))
      stringId = 98732;
    else if (command == Module.r<string>(-172405156))
      stringId = 98733;
    else if (command == Module.r<string>(-673016404))
      stringId = 98722;
    else if (command == Module.t<string>(-177567635))
      stringId = 98728;
    else if (command == Module.s<string>(-1066715237))
      stringId = 98723;
    else if (command == Module.r<string>(463301826))
      stringId = 98721;
    else if (command == Module.p<string>(-1193028834))
      stringId = 98731;
    else if (command == Module.r<string>(-1809334634))
      stringId = 98724;
    else if (command == Module.q<string>(992739247))
      stringId = 98727;
    else if (command == Module.s<string>(-631360607))
      stringId = 98730;
    else if (command == Module.q<string>(-1248469239))
      stringId = 98729;
    else if (command == Module.p<string>(-984719722))
      stringId = 98726;
    else if (command == Module.t<string>(1823472861))
      stringId = 98725;
    else
    {
      // An unknown command is logged with code -1 and also yields an empty string.
      this.LogError(-1, Module.q<string>(-2120505185) + command);
      return string.Empty;
    }
    return Strings.Get(stringId);
  }

  /// <summary>
  /// Lazily yields the code of each enabled region; the list is read only when enumeration starts,
  /// after the region list has arrived.
  /// </summary>
  public IEnumerable<string> EnumerateRegions()
  {
    using (List<Region>.Enumerator enumerator = this.Client.RegionHandler.EnabledRegions.GetEnumerator())
    {
      while (enumerator.MoveNext())
        yield return enumerator.Current.Code;
    }
  }

  /// <summary>
  /// Appends one line with the UTC short time, the code and the message, opening and closing the
  /// file on each call. Writes nothing when online logging is off.
  /// </summary>
  private void LogError(int code, string message)
  {
    if (!SettingsStore.CurrentSettings.EnableOnlineLogging)
      return;
    StreamWriter writer = File.AppendText(Path.Combine(SettingsStore.DataDirectory, this.logFileName));
    try
    {
      writer.WriteLine(string.Format(Module.q<string>(-437551914), (object) DateTime.UtcNow.ToShortTimeString(), (object) code, (object) message));
    }
    finally
    {
      if (writer != null)
        writer.Dispose();
    }
  }

  /// <summary>
  /// Starts an asynchronous upload, with progress and completion arriving in the handlers below.
  /// IRefreshable listeners receive the response through OnDownloadData and errors through
  /// BeginDownload.
  /// </summary>
  public void UploadData(byte[] data)
  {
    this.EnsureCertificateValidation();
    WebClient webClient = new WebClient();
    try
    {
      // The cancel delegate keeps a reference to the WebClient, so CancelUpload can reach it
      // later through cancelUpload.
      this.cancelUpload = (Action) (() =>
      {
        if (webClient == null)
          return;
        webClient.CancelAsync();
      });
      webClient.UploadProgressChanged += new UploadProgressChangedEventHandler(this.OnUploadProgressChanged);
      webClient.UploadDataCompleted += new UploadDataCompletedEventHandler(this.OnUploadDataCompleted);
      webClient.Headers[HttpRequestHeader.ContentType] = Module.s<string>(-1676211719);
      webClient.UploadDataAsync(this.AdjustUriForPlatform(new Uri(this.uploadUrl)), data);
    }
    catch (Exception ex)
    {
      // The WebClient is disposed when its transfer completes; a transfer that cannot start (an
      // address that is no URL) is disposed here and reported as a failed upload.
      webClient.Dispose();
      // Nothing is in flight after the disposal, so CancelUpload is left with nothing to call.
      this.cancelUpload = (Action) null;
      this.LogError(0, ex.ToString());
      this.FlushPendingListeners();
      foreach (object listener in this.listeners)
        (listener as IRefreshable)?.BeginDownload(ex.Message);
    }
  }

  /// <summary>
  /// Starts an asynchronous download. Unlike UploadData, a request that cannot start is rethrown to
  /// the caller instead of being reported to listeners.
  /// </summary>
  public void DownloadData(Uri address)
  {
    this.EnsureCertificateValidation();
    WebClient webClient = new WebClient();
    try
    {
      this.cancelDownload = (Action) (() =>
      {
        if (webClient == null)
          return;
        webClient.CancelAsync();
      });
      webClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(this.OnDownloadProgressChanged);
      webClient.DownloadDataCompleted += new DownloadDataCompletedEventHandler(this.OnDownloadDataCompleted);
      webClient.DownloadDataAsync(this.AdjustUriForPlatform(address));
    }
    catch
    {
      // The WebClient is disposed when its transfer completes, or here if it cannot start.
      webClient.Dispose();
      throw;
    }
  }

  /// <summary>
  /// Process-wide setup, done once and skipped on Windows. It replaces the ServicePointManager
  /// certificate callback and adds TLS 1.2 to the enabled protocols, which affects every later
  /// HTTPS request in the process.
  /// </summary>
  private void EnsureCertificateValidation()
  {
    // On Windows the default certificate check stays in place.
    if (SettingsStore.CurrentPlatform == PlatformKind.WINDOWS || this.certificateValidationInstalled)
      return;
    this.certificateValidationInstalled = true;
    ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(PhotonClientComponent.ValidateServerCertificate);
    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
  }

  /// <summary>
  /// Accepts a certificate only with no policy errors and a Subject equal, ignoring case, to one of
  /// two fixed strings; any other certificate fails the TLS handshake.
  /// </summary>
  private static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
  {
    if (sslPolicyErrors != SslPolicyErrors.None || certificate == null)
      return false;
    if (!certificate.Subject.Equals(Module.q<string>(-1806724454), StringComparison.InvariantCultureIgnoreCase) && !certificate.Subject.Equals(Module.q<string>(308152977), StringComparison.InvariantCultureIgnoreCase))
      return false;
    return true;
  }

  private Uri AdjustUriForPlatform(Uri address)
  {
    return address;
  }

  /// <summary>
  /// Does nothing with no upload in flight. Otherwise CancelAsync makes OnUploadDataCompleted run
  /// with Cancelled set.
  /// </summary>
  public void CancelUpload()
  {
    Action action = this.cancelUpload;
    if (action == null)
      return;
    action();
  }

  /// <summary>
  /// After CancelAsync, OnDownloadDataCompleted runs with Cancelled set, and listeners get
  /// CancelDownload.
  /// </summary>
  public void CancelDownload()
  {
    Action action = this.cancelDownload;
    if (action == null)
      return;
    action();
  }

  /// <summary>
  /// Passes each game event to ILevelHost listeners with parameter 254, the sender's actor number,
  /// and parameter 245, the event content.
  /// </summary>
  private void OnEventReceived(EventData eventData)
  {
    // Codes 200 and above are the library's own events, so only game codes reach listeners.
    if ((int) eventData.Code >= 200)
      return;
    this.FlushPendingListeners();
    using (HashSet<object>.Enumerator enumerator = this.listeners.GetEnumerator())
    {
      while (enumerator.MoveNext())
      {
        if (enumerator.Current is ILevelHost levelListener)
          levelListener.OnEvent((int) eventData.Parameters[(byte) 254], eventData.Code, eventData.Parameters[(byte) 245]);
      }
    }
  }

  /// <summary>
  /// A listener is queued only if it implements at least one of the four listener interfaces. The
  /// set keeps one entry per object, so registering twice has no extra effect. A removal still
  /// pending is dropped, so a screen that leaves and comes back before the next callback is told.
  /// </summary>
  public void AddListener(object listener)
  {
    this.pendingRemovals.Remove(listener);
    if (listener is IUpdatable)
      this.pendingAdditions.Add((object) (listener as IUpdatable));
    if (listener is ILevelHost)
      this.pendingAdditions.Add((object) (listener as ILevelHost));
    if (listener is IRefreshable)
      this.pendingAdditions.Add((object) (listener as IRefreshable));
    if (!(listener is IConnectionAware))
      return;
    this.pendingAdditions.Add((object) (listener as IConnectionAware));
  }

  /// <summary>
  /// The object stays in listeners and keeps receiving callbacks until the next flush. A pending
  /// addition is not cancelled, but the flush applies removals last.
  /// </summary>
  public void RemoveListener(object listener)
  {
    if (listener is IUpdatable)
      this.pendingRemovals.Add((object) (listener as IUpdatable));
    if (listener is ILevelHost)
      this.pendingRemovals.Add((object) (listener as ILevelHost));
    if (listener is IRefreshable)
      this.pendingRemovals.Add((object) (listener as IRefreshable));
    if (!(listener is IConnectionAware))
      return;
    this.pendingRemovals.Add((object) (listener as IConnectionAware));
  }

  /// <summary>
  /// Called at the start of each notifying callback, so changes queued between callbacks take
  /// effect before the next round of calls.
  /// </summary>
  private void FlushPendingListeners()
  {
    if (this.pendingAdditions.Count != 0)
    {
      using (HashSet<object>.Enumerator enumerator = this.pendingAdditions.GetEnumerator())
      {
        while (enumerator.MoveNext())
        {
          object current = enumerator.Current;
          this.listeners.Add(current);
        }
      }
      this.pendingAdditions.Clear();
    }
    // Runs even when there were additions, so an object both added and removed leaves with no
    // entry.
    if (this.pendingRemovals.Count == 0)
      return;
    using (HashSet<object>.Enumerator enumerator = this.pendingRemovals.GetEnumerator())
    {
      while (enumerator.MoveNext())
      {
        object current = enumerator.Current;
        this.listeners.Remove(current);
      }
    }
    this.pendingRemovals.Clear();
  }

  /// <summary>
  /// BitConverter writes in the machine's byte order; 2 is the byte count handed back to the
  /// serializer.
  /// </summary>
  private static short SerializeUShort(StreamBuffer stream, object value)
  {
    byte[] bytes = BitConverter.GetBytes((ushort) value);
    stream.Write(bytes, 0, bytes.Length);
    return 2;
  }

  /// <summary>
  /// Reads exactly 2 bytes and ignores the length argument, mirroring SerializeUShort.
  /// </summary>
  private static object DeserializeUShort(StreamBuffer stream, short length)
  {
    byte[] numArray = new byte[2];
    stream.Read(numArray, 0, 2);
    return (object) BitConverter.ToUInt16(numArray, 0);
  }

  /// <summary>
  /// Same as SerializeUShort with 4 bytes.
  /// </summary>
  private static short SerializeUInt(StreamBuffer stream, object value)
  {
    byte[] bytes = BitConverter.GetBytes((uint) value);
    stream.Write(bytes, 0, bytes.Length);
    return 4;
  }

  /// <summary>
  /// Reads exactly 4 bytes, mirroring SerializeUInt.
  /// </summary>
  private static object DeserializeUInt(StreamBuffer stream, short length)
  {
    byte[] numArray = new byte[4];
    stream.Read(numArray, 0, 4);
    return (object) BitConverter.ToUInt32(numArray, 0);
  }

  /// <summary>
  /// True when enabled and in any client state except Disconnected and PeerCreated, including
  /// connecting and in-room states.
  /// </summary>
  public bool IsRunning
  {
    get
    {
      if (this.Enabled && this.Client.State != ClientState.Disconnected)
        return this.Client.State != ClientState.PeerCreated;
      return false;
    }
  }

  public string CloudRegion
  {
    get
    {
      return this.Client.CloudRegion;
    }
  }

  /// <summary>
  /// The seed under roomSeedKey in the current room, or -1 when not in a room or the property is
  /// absent.
  /// </summary>
  public int RandomSeed
  {
    get
    {
      if (this.Client.InRoom)
      {
        RoomInfo currentRoom = this.Client.CurrentRoom;
        if (currentRoom.CustomProperties.ContainsKey((object) this.roomSeedKey))
          return (int) currentRoom.CustomProperties[(object) this.roomSeedKey];
      }
      return -1;
    }
  }

  public RoomController Properties
  {
    get
    {
      return this.lobby;
    }
    private set
    {
      this.lobby = value;
    }
  }

  public string NickName
  {
    get
    {
      return this.Client.NickName;
    }
    set
    {
      this.Client.NickName = value;
    }
  }

  public string UserId
  {
    get
    {
      return this.Client.UserId;
    }
  }

  public int ActorNumber
  {
    get
    {
      return this.Client.LocalPlayer.ActorNumber;
    }
  }

  /// <summary>
  /// Wraps the local player in a new PlayerProperties on every read.
  /// </summary>
  public PlayerProperties LocalPlayer
  {
    get
    {
      return new PlayerProperties(this.Client.LocalPlayer);
    }
  }

  public int PlayersInRoomsCount
  {
    get
    {
      return this.Client.PlayersInRoomsCount;
    }
  }

  public int RoomsCount
  {
    get
    {
      return this.Client.RoomsCount;
    }
  }

  public int PlayersOnMasterCount
  {
    get
    {
      return this.Client.PlayersOnMasterCount;
    }
  }

  public bool SimulationEnabled
  {
    get
    {
      return this.Client.LoadBalancingPeer.IsSimulationEnabled;
    }
    set
    {
      this.Client.LoadBalancingPeer.IsSimulationEnabled = value;
    }
  }

  /// <summary>
  /// The setter applies the same lag in both directions, but the getter reports the incoming lag
  /// only. Fractions are truncated, so 150.7 ms becomes 150.
  /// </summary>
  public TimeSpan SimulatedLag
  {
    get
    {
      return TimeSpan.FromMilliseconds((double) this.Client.LoadBalancingPeer.NetworkSimulationSettings.IncomingLag);
    }
    set
    {
      this.Client.LoadBalancingPeer.NetworkSimulationSettings.IncomingLag = (int) value.TotalMilliseconds;
      this.Client.LoadBalancingPeer.NetworkSimulationSettings.OutgoingLag = (int) value.TotalMilliseconds;
    }
  }

  /// <summary>
  /// Takes a fraction and stores whole percent both ways: 0.057 becomes 5 and reads back as 0.05.
  /// </summary>
  public float SimulatedLossPercent
  {
    get
    {
      return (float) this.Client.LoadBalancingPeer.NetworkSimulationSettings.OutgoingLossPercentage / 100f;
    }
    set
    {
      this.Client.LoadBalancingPeer.NetworkSimulationSettings.OutgoingLossPercentage = (int) (value * 100f);
      this.Client.LoadBalancingPeer.NetworkSimulationSettings.IncomingLossPercentage = (int) (value * 100f);
    }
  }

  /// <summary>
  /// 0 unless connected and ready; BytesOut and RoundTripTime follow the same rule.
  /// </summary>
  public long BytesIn
  {
    get
    {
      if (!this.Client.IsConnectedAndReady)
        return 0;
      return this.Client.LoadBalancingPeer.BytesIn;
    }
  }

  public long BytesOut
  {
    get
    {
      if (!this.Client.IsConnectedAndReady)
        return 0;
      return this.Client.LoadBalancingPeer.BytesOut;
    }
  }

  public int RoundTripTime
  {
    get
    {
      if (!this.Client.IsConnectedAndReady)
        return 0;
      return this.Client.LoadBalancingPeer.RoundTripTime;
    }
  }

  public void OnConnected()
  {
  }

  /// <summary>
  /// IUpdatable listeners get OnConnected here and also from OnRegionListReceived.
  /// </summary>
  public void OnConnectedToMaster()
  {
    this.FlushPendingListeners();
    using (HashSet<object>.Enumerator enumerator = this.listeners.GetEnumerator())
    {
      while (enumerator.MoveNext())
        (enumerator.Current as IUpdatable)?.OnConnected();
    }
  }

  /// <summary>
  /// A disconnect the client asked for goes to OnDisconnectedByClient without logging. Any other
  /// cause is logged with its numeric value and passed as its enum name.
  /// </summary>
  public void OnDisconnected(DisconnectCause cause)
  {
    this.FlushPendingListeners();
    if (cause == DisconnectCause.DisconnectByClientLogic)
    {
      using (HashSet<object>.Enumerator enumerator = this.listeners.GetEnumerator())
      {
        while (enumerator.MoveNext())
          (enumerator.Current as IUpdatable)?.OnDisconnectedByClient();
      }
      return;
    }
    this.LogError((int) cause, cause.ToString());
    using (HashSet<object>.Enumerator enumerator = this.listeners.GetEnumerator())
    {
      while (enumerator.MoveNext())
        (enumerator.Current as IUpdatable)?.OnDisconnected(cause.ToString());
    }
  }

  /// <summary>
  /// The region list arriving counts as connected for listeners, which can then call
  /// EnumerateRegions and ConnectToRegion.
  /// </summary>
  public void OnRegionListReceived(RegionHandler regionHandler)
  {
    this.FlushPendingListeners();
    using (HashSet<object>.Enumerator enumerator = this.listeners.GetEnumerator())
    {
      while (enumerator.MoveNext())
        (enumerator.Current as IUpdatable)?.OnConnected();
    }
  }

  public void OnCustomAuthenticationResponse(Dictionary<string, object> data)
  {
  }

  /// <summary>
  /// Logged with code 12 and reported to IUpdatable listeners as a disconnect carrying the message.
  /// </summary>
  public void OnCustomAuthenticationFailed(string debugMessage)
  {
    this.LogError(12, debugMessage);
    this.FlushPendingListeners();
    using (HashSet<object>.Enumerator enumerator = this.listeners.GetEnumerator())
    {
      while (enumerator.MoveNext())
        (enumerator.Current as IUpdatable)?.OnDisconnected(debugMessage);
    }
  }

  /// <summary>
  /// One PlayerProperties wrapper is built per callback and shared by every ILevelHost listener.
  /// </summary>
  public void OnPlayerEnteredRoom(Player newPlayer)
  {
    this.FlushPendingListeners();
    PlayerProperties playerInfo = new PlayerProperties(newPlayer);
    using (HashSet<object>.Enumerator enumerator = this.listeners.GetEnumerator())
    {
      while (enumerator.MoveNext())
      {
        if (enumerator.Current is ILevelHost levelListener)
          levelListener.OnPlayerJoined(playerInfo);
      }
    }
  }

  public void OnPlayerLeftRoom(Player otherPlayer)
  {
    this.FlushPendingListeners();
    PlayerProperties playerInfo = new PlayerProperties(otherPlayer);
    using (HashSet<object>.Enumerator enumerator = this.listeners.GetEnumerator())
    {
      while (enumerator.MoveNext())
      {
        if (enumerator.Current is ILevelHost levelListener)
          levelListener.OnPlayerLeft(playerInfo);
      }
    }
  }

  /// <summary>
  /// IConnectionAware listeners get the raw changed-keys table, which includes the seed written in
  /// OnCreatedRoom.
  /// </summary>
  public void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
  {
    this.FlushPendingListeners();
    using (HashSet<object>.Enumerator enumerator = this.listeners.GetEnumerator())
    {
      while (enumerator.MoveNext())
      {
        if (enumerator.Current is IConnectionAware screen)
          screen.ApplySettings(propertiesThatChanged);
      }
    }
  }

  public void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps)
  {
    this.FlushPendingListeners();
    PlayerProperties playerInfo = new PlayerProperties(targetPlayer);
    using (HashSet<object>.Enumerator enumerator = this.listeners.GetEnumerator())
    {
      while (enumerator.MoveNext())
      {
        if (enumerator.Current is ILevelHost levelListener)
          levelListener.OnPlayerPropertiesChanged(playerInfo, changedProps);
      }
    }
  }

  public void OnMasterClientSwitched(Player newMasterClient)
  {
  }

  public void OnFriendListUpdate(List<FriendInfo> friendList)
  {
    throw new NotImplementedException();
  }

  /// <summary>
  /// Only the creating client gets this. Listeners are told OnPause first; the seed then goes into
  /// the room property and reseeds RandomSource at once, while joiners read it in OnJoinedRoom.
  /// </summary>
  public void OnCreatedRoom()
  {
    this.FlushPendingListeners();
    using (HashSet<object>.Enumerator enumerator = this.listeners.GetEnumerator())
    {
      while (enumerator.MoveNext())
      {
        if (enumerator.Current is IConnectionAware screen)
          screen.OnPause();
      }
    }
    // The draw comes from GridHelpers.RandomSource, not the generator it is about to replace.
    int seed = GridHelpers.RandomSource.Next();
    this.Properties.SetCustomProperty(this.roomSeedKey, (object) seed);
    PhotonClientComponent.RandomSource = new Random(seed);
  }

  public void OnCreateRoomFailed(short returnCode, string message)
  {
    this.FlushPendingListeners();
    using (HashSet<object>.Enumerator enumerator = this.listeners.GetEnumerator())
    {
      while (enumerator.MoveNext())
        (enumerator.Current as IConnectionAware)?.OnResume();
    }
  }

  /// <summary>
  /// Runs for the creator as well as for joiners; listeners get OnDisconnect.
  /// </summary>
  public void OnJoinedRoom()
  {
    this.FlushPendingListeners();
    using (HashSet<object>.Enumerator enumerator = this.listeners.GetEnumerator())
    {
      while (enumerator.MoveNext())
        (enumerator.Current as IConnectionAware)?.OnDisconnect();
    }
    // The master client keeps the generator seeded in OnCreatedRoom. Other clients reseed from the
    // room property, which must be present and hold an int.
    if (this.Properties.IsLocalMaster)
      return;
    PhotonClientComponent.RandomSource = new Random((int) this.Properties.RoomCustomProperties[(object) this.roomSeedKey]);
  }

  /// <summary>
  /// A failed join by name and a failed random join both reach IConnectionAware listeners as
  /// OnShutdown.
  /// </summary>
  public void OnJoinRoomFailed(short returnCode, string message)
  {
    this.FlushPendingListeners();
    using (HashSet<object>.Enumerator enumerator = this.listeners.GetEnumerator())
    {
      while (enumerator.MoveNext())
        (enumerator.Current as IConnectionAware)?.OnShutdown();
    }
  }

  public void OnJoinRandomFailed(short returnCode, string message)
  {
    this.FlushPendingListeners();
    using (HashSet<object>.Enumerator enumerator = this.listeners.GetEnumerator())
    {
      while (enumerator.MoveNext())
        (enumerator.Current as IConnectionAware)?.OnShutdown();
    }
  }

  /// <summary>
  /// Reports the local player to ILevelHost listeners as having left.
  /// </summary>
  public void OnLeftRoom()
  {
    this.FlushPendingListeners();
    PlayerProperties playerInfo = new PlayerProperties(this.Client.LocalPlayer);
    using (HashSet<object>.Enumerator enumerator = this.listeners.GetEnumerator())
    {
      while (enumerator.MoveNext())
      {
        if (enumerator.Current is ILevelHost levelListener)
          levelListener.OnPlayerLeft(playerInfo);
      }
    }
    // Runs only after every listener has seen the wrapper.
    playerInfo.ReplaceProperties((Hashtable) null);
  }

  /// <summary>
  /// Logged with code 0 and reported to IUpdatable listeners as a disconnect carrying the error
  /// text.
  /// </summary>
  public void OnErrorInfo(ErrorInfo errorInfo)
  {
    this.LogError(0, errorInfo.Info);
    this.FlushPendingListeners();
    using (HashSet<object>.Enumerator enumerator = this.listeners.GetEnumerator())
    {
      while (enumerator.MoveNext())
        (enumerator.Current as IUpdatable)?.OnDisconnected(errorInfo.Info);
    }
  }

  /// <summary>
  /// The percentage is doubled and capped at 100, so 25 shows 50 and anything from 50 upward shows
  /// 100.
  /// </summary>
  private void OnUploadProgressChanged(object sender, UploadProgressChangedEventArgs e)
  {
    this.FlushPendingListeners();
    using (HashSet<object>.Enumerator enumerator = this.listeners.GetEnumerator())
    {
      while (enumerator.MoveNext())
        (enumerator.Current as IRefreshable)?.SetDownloadProgress(Math.Min(e.ProgressPercentage * 2, 100));
    }
  }

  /// <summary>
  /// A cancel sends listeners ResetDownload, an error is logged and passed to BeginDownload as its
  /// message, and success hands the response bytes to OnDownloadData. Afterwards the cancel
  /// delegate is cleared and the WebClient disposed.
  /// </summary>
  private void OnUploadDataCompleted(object sender, UploadDataCompletedEventArgs e)
  {
    if (!e.Cancelled)
    {
      if (e.Error != null)
      {
        this.LogError(0, e.ToString());
        this.FlushPendingListeners();
        using (HashSet<object>.Enumerator enumerator = this.listeners.GetEnumerator())
        {
          while (enumerator.MoveNext())
          {
            if (enumerator.Current is IRefreshable handler)
            {
              this.LogError(0, e.Error.ToString());
              handler.BeginDownload(e.Error.Message);
            }
          }
        }
      }
      else
      {
        this.FlushPendingListeners();
        using (HashSet<object>.Enumerator enumerator = this.listeners.GetEnumerator())
        {
          while (enumerator.MoveNext())
            (enumerator.Current as IRefreshable)?.OnDownloadData(e.Result);
        }
      }
    }
    else
    {
      // A cancelled transfer is reported as well, so the room can undo its start.
      this.FlushPendingListeners();
      foreach (object listener in this.listeners)
        (listener as IRefreshable)?.ResetDownload();
    }
    this.cancelUpload = (Action) null;
    ((WebClient) sender).Dispose();
  }

  /// <summary>
  /// Capped at 100, without the doubling used for uploads.
  /// </summary>
  private void OnDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
  {
    this.FlushPendingListeners();
    using (HashSet<object>.Enumerator enumerator = this.listeners.GetEnumerator())
    {
      while (enumerator.MoveNext())
        (enumerator.Current as IRefreshable)?.UpdateProgress(Math.Min(e.ProgressPercentage, 100));
    }
  }

  /// <summary>
  /// A cancel reaches IRefreshable listeners as CancelDownload, an error as ShowDownloadError with
  /// its message, and success as LoadCompressedState with the bytes. The delegate is then cleared
  /// and the WebClient disposed.
  /// </summary>
  private void OnDownloadDataCompleted(object sender, DownloadDataCompletedEventArgs e)
  {
    if (!e.Cancelled)
    {
      if (e.Error != null)
      {
        this.LogError(0, e.ToString());
        this.FlushPendingListeners();
        using (HashSet<object>.Enumerator enumerator = this.listeners.GetEnumerator())
        {
          while (enumerator.MoveNext())
          {
            if (enumerator.Current is IRefreshable handler)
            {
              this.LogError(0, e.Error.ToString());
              handler.ShowDownloadError(e.Error.Message);
            }
          }
        }
      }
      else
      {
        this.FlushPendingListeners();
        using (HashSet<object>.Enumerator enumerator = this.listeners.GetEnumerator())
        {
          while (enumerator.MoveNext())
            (enumerator.Current as IRefreshable)?.LoadCompressedState(e.Result);
        }
      }
    }
    else
    {
      this.FlushPendingListeners();
      foreach (object listener in this.listeners)
        (listener as IRefreshable)?.CancelDownload();
    }
    this.cancelDownload = (Action) null;
    ((WebClient) sender).Dispose();
  }
}
