// Stands in for Photon's LoadBalancing client SDK: client, peer, rooms and players, talking to stubs/PhotonServer over TCP.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using ExitGames.Client.Photon.Lite;

namespace ExitGames.Client.Photon
{
    public enum StatusCode
    {
        Connect, Disconnect, Exception, ExceptionOnConnect, SecurityExceptionOnConnect, TimeoutDisconnect, DisconnectByServer
    }

    public enum DebugLevel : byte { ERROR = 1, WARNING = 2, INFO = 3, ALL = 5 }

    public class OperationResponse
    {
        public byte OperationCode;
        public short ReturnCode;
        internal string DebugMessage;
        internal Dictionary<byte, object> Parameters;

        internal object this[byte parameterCode]
        {
            get { object value; Parameters.TryGetValue(parameterCode, out value); return value; }
        }

        public string ToStringFull()
        {
            return string.Format("OperationResponse {0}: ReturnCode: {1} ({2}). Parameters: {3}", OperationCode, ReturnCode, DebugMessage, Protocol.ToStringFull(Parameters));
        }
    }

    public class EventData
    {
        public byte Code;
        public Dictionary<byte, object> Parameters;

        public object this[byte key]
        {
            get { object value; Parameters.TryGetValue(key, out value); return value; }
        }

        public string ToStringFull()
        {
            return string.Format("Event {0}: {1}", Code, Protocol.ToStringFull(Parameters));
        }
    }

    public class TrafficStats
    {
        internal long TotalPacketBytes;
        internal int TotalPacketCount;

        public override string ToString()
        {
            return string.Format("TotalPacketBytes: {0} TotalPacketCount: {1}", TotalPacketBytes, TotalPacketCount);
        }
    }
}

namespace ExitGames.Client.Photon.LoadBalancing
{
    public enum ClientState
    {
        Uninitialized, ConnectingToMasterserver, ConnectedToMaster, Authenticated, JoinedLobby, Joining, Joined, Leaving, Disconnected
    }

    public enum DisconnectCause { None, ExceptionOnConnect, TimeoutDisconnect, DisconnectByServer, InvalidAuthentication }

    public class AuthenticationValues { }

    // The connection: a reader thread fills a queue that Service() empties on the game's thread.
    public class LoadBalancingPeer
    {
        const int PingInterval = 1000, Timeout = 10000;

        readonly LoadBalancingClient client;
        readonly ConcurrentQueue<KeyValuePair<int, Action>> incoming = new ConcurrentQueue<KeyValuePair<int, Action>>();
        readonly Stopwatch clock = Stopwatch.StartNew();
        readonly object sendLock = new object();
        TcpClient tcp;
        NetworkStream stream;
        int generation;
        long pingSentAt = -1, lastReceivedAt;
        bool trafficStatsEnabled;

        public int RoundTripTime { get; private set; }
        public TrafficStats TrafficStatsIncoming { get; private set; }
        public TrafficStats TrafficStatsOutgoing { get; private set; }

        public bool TrafficStatsEnabled
        {
            set
            {
                trafficStatsEnabled = value;
                if (value && TrafficStatsIncoming == null)
                {
                    TrafficStatsIncoming = new TrafficStats();
                    TrafficStatsOutgoing = new TrafficStats();
                }
            }
        }

        internal LoadBalancingPeer(LoadBalancingClient client)
        {
            this.client = client;
        }

        internal bool IsConnected { get { return stream != null; } }

        internal void Connect(string address)
        {
            Disconnect();
            int gen = generation;
            string host = address;
            int port = 5055;
            int colon = address.LastIndexOf(':');
            if (colon > 0)
            {
                host = address.Substring(0, colon);
                int.TryParse(address.Substring(colon + 1), out port);
            }
            var thread = new Thread(() =>
            {
                var socket = new TcpClient { NoDelay = true };
                try
                {
                    socket.Connect(host, port);
                }
                catch (Exception e)
                {
                    socket.Close();
                    Post(gen, () => client.ConnectionLost(StatusCode.ExceptionOnConnect, e.Message));
                    return;
                }
                lock (sendLock)
                {
                    if (gen != generation)
                    {
                        socket.Close();
                        return;
                    }
                    tcp = socket;
                    stream = socket.GetStream();
                    lastReceivedAt = clock.ElapsedMilliseconds;
                    pingSentAt = -1;
                }
                Post(gen, () => client.OnStatusChanged(StatusCode.Connect));
                ReadLoop(socket, gen);
            });
            thread.IsBackground = true;
            thread.Name = "Photon connection";
            thread.Start();
        }

        void ReadLoop(TcpClient socket, int gen)
        {
            string reason = "closed by the server";
            try
            {
                var s = socket.GetStream();
                byte[] frame;
                while ((frame = Protocol.ReadFrame(s)) != null)
                {
                    lastReceivedAt = clock.ElapsedMilliseconds;
                    Message m = Protocol.Decode(frame);
                    if (trafficStatsEnabled)
                    {
                        TrafficStatsIncoming.TotalPacketBytes += frame.Length + 4;
                        TrafficStatsIncoming.TotalPacketCount++;
                    }
                    if (m.Kind == Message.Response && m.Code == OperationCode.Ping)
                    {
                        RoundTripTime = (int)(lastReceivedAt - (long)m.Parameters[ParameterCode.Time]);
                        pingSentAt = -1;
                        continue;
                    }
                    Post(gen, () => client.Dispatch(m));
                }
            }
            catch (Exception e)
            {
                reason = e.Message;
            }
            Post(gen, () => client.ConnectionLost(StatusCode.DisconnectByServer, reason));
        }

        void Post(int gen, Action action)
        {
            incoming.Enqueue(new KeyValuePair<int, Action>(gen, action));
        }

        internal void Disconnect()
        {
            lock (sendLock)
            {
                generation++;
                if (tcp != null) tcp.Close();
                tcp = null;
                stream = null;
            }
        }

        internal void Service()
        {
            if (stream != null)
            {
                long now = clock.ElapsedMilliseconds;
                if (pingSentAt >= 0 && lastReceivedAt < pingSentAt && now - pingSentAt > Timeout)
                {
                    client.ConnectionLost(StatusCode.TimeoutDisconnect, "no answer from the server");
                }
                else if (pingSentAt < 0 && now - lastReceivedAt > PingInterval)
                {
                    pingSentAt = now;
                    Send(Message.Request, OperationCode.Ping, new Dictionary<byte, object> { { ParameterCode.Time, now } });
                }
            }
            KeyValuePair<int, Action> item;
            while (incoming.TryDequeue(out item))
            {
                if (item.Key == generation) item.Value();
            }
        }

        internal bool Send(byte kind, byte code, Dictionary<byte, object> parameters)
        {
            NetworkStream s = stream;
            if (s == null) return false;
            byte[] frame;
            try
            {
                frame = Protocol.Encode(new Message { Kind = kind, Code = code, Parameters = parameters });
            }
            catch (NotSupportedException e)
            {
                client.DebugReturn(DebugLevel.ERROR, e.Message);
                return false;
            }
            try
            {
                lock (sendLock) s.Write(frame, 0, frame.Length);
            }
            catch (Exception e)
            {
                client.DebugReturn(DebugLevel.WARNING, "Photon: send failed: " + e.Message);
                return false;
            }
            if (trafficStatsEnabled)
            {
                TrafficStatsOutgoing.TotalPacketBytes += frame.Length;
                TrafficStatsOutgoing.TotalPacketCount++;
            }
            return true;
        }

        internal bool SendOperation(byte code, Dictionary<byte, object> parameters)
        {
            return Send(Message.Request, code, parameters);
        }

        // Sent to the listed actors, or to the others of the room (the only group the game uses). Always reliable, never cached.
        public bool OpRaiseEvent(byte eventCode, Hashtable customEventContent, bool sendReliable, byte channelId, int[] targetActors)
        {
            return RaiseEvent(eventCode, customEventContent, targetActors);
        }

        public bool OpRaiseEvent(byte eventCode, Hashtable customEventContent, bool sendReliable, byte channelId, EventCaching cache, ReceiverGroup receivers)
        {
            return RaiseEvent(eventCode, customEventContent, null);
        }

        public bool OpRaiseEvent(byte eventCode, Hashtable customEventContent, bool sendReliable, byte channelId, int[] targetActors, EventCaching cache)
        {
            return RaiseEvent(eventCode, customEventContent, targetActors);
        }

        bool RaiseEvent(byte eventCode, Hashtable content, int[] targetActors)
        {
            var p = new Dictionary<byte, object> { { ParameterCode.Code, eventCode }, { ParameterCode.CustomEventContent, content } };
            if (targetActors != null) p[ParameterCode.ActorList] = targetActors;
            return SendOperation(OperationCode.RaiseEvent, p);
        }
    }

    public class RoomInfo
    {
        int playerCount;

        public string Name { get; private set; }
        public Hashtable CustomProperties { get; private set; }
        public virtual int PlayerCount { get { return playerCount; } }

        protected internal RoomInfo(string name, Hashtable properties)
        {
            Name = name;
            CustomProperties = new Hashtable();
            CacheProperties(properties);
        }

        protected internal void CacheProperties(Hashtable properties)
        {
            if (properties == null) return;
            if (properties[GamePropertyKey.PlayerCount] is int count) playerCount = count;
            CustomProperties.Merge(properties);
        }
    }

    public class Room : RoomInfo
    {
        internal LoadBalancingClient client;

        public Dictionary<int, Player> Players { get; private set; }
        public int MasterClientId { get; internal set; }
        public override int PlayerCount { get { return Players.Count; } }

        protected internal Room(string name, Hashtable properties) : base(name, properties)
        {
            Players = new Dictionary<int, Player>();
        }

        public void SetCustomProperties(Hashtable propertiesToSet)
        {
            CacheProperties(propertiesToSet);
            if (client != null && client.CurrentRoom == this && client.State == ClientState.Joined)
            {
                client.loadBalancingPeer.SendOperation(OperationCode.SetProperties, new Dictionary<byte, object> { { ParameterCode.Properties, propertiesToSet } });
            }
        }

        internal void StorePlayer(Player player)
        {
            player.room = this;
            Players[player.ID] = player;
        }

        // Drops a player; if it was the master client, the lowest actor number left takes over.
        protected internal void RemovePlayer(int id)
        {
            Players.Remove(id);
            if (id == MasterClientId) MasterClientId = Players.Count > 0 ? Players.Keys.Min() : -1;
        }
    }

    public class Player
    {
        internal Room room;

        public int ID { get; internal set; }
        public string Name { get; internal set; }
        public bool IsLocal { get; private set; }
        public Hashtable CustomProperties { get; private set; }
        public bool IsMasterClient { get { return room != null && room.MasterClientId == ID; } }

        protected internal Player(string name, int actorID, bool isLocal)
        {
            Name = name;
            ID = actorID;
            IsLocal = isLocal;
            CustomProperties = new Hashtable();
        }

        // Local only: merges the properties (a null value removes the key; the byte key 255 is the name).
        public void CacheProperties(Hashtable properties)
        {
            if (properties == null) return;
            if (properties[ActorProperties.PlayerName] is string name) Name = name;
            CustomProperties.Merge(properties);
        }

        // Merges and, in a room, sends them to every other client of the room.
        public void SetCustomProperties(Hashtable propertiesToSet)
        {
            CacheProperties(propertiesToSet);
            if (room != null && room.client != null && room.client.CurrentRoom == room && room.client.State == ClientState.Joined)
            {
                room.client.loadBalancingPeer.SendOperation(OperationCode.SetProperties, new Dictionary<byte, object>
                {
                    { ParameterCode.TargetActorNr, ID }, { ParameterCode.Properties, propertiesToSet }
                });
            }
        }

        internal Hashtable AllProperties()
        {
            return CustomProperties.WithName(Name);
        }
    }

    public class LoadBalancingClient
    {
        public LoadBalancingPeer loadBalancingPeer;
        public string AppId;
        public string MasterServerAddress;
        public string GameServerAddress;

        string appVersion, playerName;
        Player localPlayer;

        public ClientState State { get; protected set; }
        public DisconnectCause DisconnectedCause { get; protected set; }
        public Room CurrentRoom { get; protected set; }
        public Dictionary<string, RoomInfo> RoomInfoList { get; private set; }
        public int PlayersOnMasterCount { get; private set; }
        public int PlayersInRoomsCount { get; private set; }

        public Player LocalPlayer
        {
            get
            {
                if (localPlayer == null) localPlayer = CreatePlayer(playerName ?? string.Empty, -1, true, null);
                return localPlayer;
            }
        }

        public LoadBalancingClient()
        {
            loadBalancingPeer = new LoadBalancingPeer(this);
            RoomInfoList = new Dictionary<string, RoomInfo>();
            State = ClientState.Uninitialized;
        }

        // The address the code names is not used: the server stand-in is at SPACECOM_SERVER (default localhost:5055).
        public bool Connect(string masterServerAddress, string appId, string gameVersion, string playerName, AuthenticationValues authValues)
        {
            AppId = appId;
            appVersion = gameVersion;
            this.playerName = playerName;
            return Connect();
        }

        public bool Connect()
        {
            string address = Environment.GetEnvironmentVariable("SPACECOM_SERVER");
            MasterServerAddress = string.IsNullOrEmpty(address) ? "localhost:5055" : address;
            GameServerAddress = null;
            RoomInfoList.Clear();
            if (playerName != null) LocalPlayer.Name = playerName;
            DisconnectedCause = DisconnectCause.None;
            State = ClientState.ConnectingToMasterserver;
            loadBalancingPeer.Connect(MasterServerAddress);
            return true;
        }

        internal void Disconnect()
        {
            if (State == ClientState.Disconnected || State == ClientState.Uninitialized) return;
            loadBalancingPeer.Disconnect();
            State = ClientState.Disconnected;
            OnStatusChanged(StatusCode.Disconnect);
        }

        public void Service()
        {
            loadBalancingPeer.Service();
        }

        public bool OpCreateRoom(string roomName, bool isVisible, bool isOpen, byte maxPlayers, Hashtable customRoomProperties, string[] propsToListInLobby)
        {
            if (!CanEnterRoom()) return false;
            var gameProperties = new Hashtable();
            if (customRoomProperties != null)
            {
                foreach (var p in customRoomProperties) gameProperties[p.Key] = p.Value;
            }
            gameProperties[GamePropertyKey.IsVisible] = isVisible;
            gameProperties[GamePropertyKey.IsOpen] = isOpen;
            gameProperties[GamePropertyKey.MaxPlayers] = maxPlayers;
            gameProperties[GamePropertyKey.PropsListedInLobby] = propsToListInLobby ?? new string[0];
            var p2 = new Dictionary<byte, object> { { ParameterCode.GameProperties, gameProperties }, { ParameterCode.PlayerProperties, LocalPlayer.AllProperties() } };
            if (roomName != null) p2[ParameterCode.RoomName] = roomName;
            return SendRoomOperation(OperationCode.CreateGame, p2);
        }

        public bool OpJoinRoom(string roomName)
        {
            if (!CanEnterRoom()) return false;
            return SendRoomOperation(OperationCode.JoinGame, new Dictionary<byte, object>
            {
                { ParameterCode.RoomName, roomName }, { ParameterCode.PlayerProperties, LocalPlayer.AllProperties() }
            });
        }

        public bool OpLeaveRoom()
        {
            if (State != ClientState.Joined || !loadBalancingPeer.SendOperation(OperationCode.Leave, new Dictionary<byte, object>())) return false;
            State = ClientState.Leaving;
            return true;
        }

        bool CanEnterRoom()
        {
            return loadBalancingPeer.IsConnected && State != ClientState.Joined && State != ClientState.Joining;
        }

        bool SendRoomOperation(byte code, Dictionary<byte, object> parameters)
        {
            if (!loadBalancingPeer.SendOperation(code, parameters)) return false;
            State = ClientState.Joining;
            return true;
        }

        protected internal virtual Player CreatePlayer(string actorName, int actorNumber, bool isLocal, Hashtable actorProperties)
        {
            var player = new Player(actorName, actorNumber, isLocal);
            player.CacheProperties(actorProperties);
            return player;
        }

        internal void Dispatch(Message m)
        {
            if (m.Kind == Message.Response)
            {
                OnOperationResponse(new OperationResponse { OperationCode = m.Code, ReturnCode = m.ReturnCode, DebugMessage = m.DebugMessage, Parameters = m.Parameters });
            }
            else if (m.Kind == Message.Event)
            {
                OnEvent(new EventData { Code = m.Code, Parameters = m.Parameters });
            }
        }

        internal void ConnectionLost(StatusCode code, string reason)
        {
            loadBalancingPeer.Disconnect();
            DebugReturn(DebugLevel.WARNING, "Photon: " + code + ": " + reason);
            DisconnectedCause = code == StatusCode.ExceptionOnConnect ? DisconnectCause.ExceptionOnConnect
                : code == StatusCode.TimeoutDisconnect ? DisconnectCause.TimeoutDisconnect : DisconnectCause.DisconnectByServer;
            State = ClientState.Disconnected;
            OnStatusChanged(code);
            OnStatusChanged(StatusCode.Disconnect);
        }

        public virtual void DebugReturn(DebugLevel level, string message)
        {
        }

        public virtual void OnStatusChanged(StatusCode statusCode)
        {
            if (statusCode == StatusCode.Connect)
            {
                State = ClientState.ConnectedToMaster;
                loadBalancingPeer.SendOperation(OperationCode.Authenticate, new Dictionary<byte, object>
                {
                    { ParameterCode.AppId, AppId ?? string.Empty }, { ParameterCode.AppVersion, appVersion ?? string.Empty },
                    { ParameterCode.UserName, LocalPlayer.Name ?? string.Empty }
                });
            }
        }

        public virtual void OnOperationResponse(OperationResponse operationResponse)
        {
            if (operationResponse.ReturnCode != ErrorCode.Ok)
            {
                DebugReturn(DebugLevel.ERROR, "Photon: operation failed: " + operationResponse.ToStringFull());
                if (operationResponse.OperationCode == OperationCode.Authenticate) DisconnectedCause = DisconnectCause.InvalidAuthentication;
                // The menus leave a failed create/join on Disconnected, and connect again from there.
                byte code = operationResponse.OperationCode;
                if (code == OperationCode.Authenticate || code == OperationCode.CreateGame || code == OperationCode.JoinGame) Disconnect();
                return;
            }
            switch (operationResponse.OperationCode)
            {
                case OperationCode.Authenticate:
                    State = ClientState.Authenticated;
                    loadBalancingPeer.SendOperation(OperationCode.JoinLobby, new Dictionary<byte, object>());
                    break;
                case OperationCode.JoinLobby:
                    State = ClientState.JoinedLobby;
                    break;
                case OperationCode.CreateGame:
                case OperationCode.JoinGame:
                    EnterRoom(operationResponse);
                    break;
                case OperationCode.Leave:
                    CurrentRoom = null;
                    LocalPlayer.ID = -1;
                    LocalPlayer.room = null;
                    State = ClientState.JoinedLobby;
                    break;
            }
        }

        void EnterRoom(OperationResponse response)
        {
            var room = new Room((string)response[ParameterCode.RoomName], (Hashtable)response[ParameterCode.GameProperties]);
            room.client = this;
            room.MasterClientId = (int)response[ParameterCode.MasterClientId];
            LocalPlayer.ID = (int)response[ParameterCode.ActorNr];
            room.StorePlayer(LocalPlayer);
            var actors = response[ParameterCode.PlayerProperties] as Hashtable;
            if (actors != null)
            {
                foreach (var a in actors)
                {
                    int nr = (int)a.Key;
                    if (nr != LocalPlayer.ID) room.StorePlayer(NewRemotePlayer(nr, (Hashtable)a.Value));
                }
            }
            GameServerAddress = MasterServerAddress;
            CurrentRoom = room;
            State = ClientState.Joined;
        }

        Player NewRemotePlayer(int actorNr, Hashtable properties)
        {
            string name = properties != null ? properties[ActorProperties.PlayerName] as string : null;
            return CreatePlayer(name ?? string.Empty, actorNr, false, properties);
        }

        public virtual void OnEvent(EventData photonEvent)
        {
            switch (photonEvent.Code)
            {
                case EventCode.Join:
                    if (CurrentRoom != null)
                    {
                        int nr = (int)photonEvent[ParameterCode.ActorNr];
                        if (!CurrentRoom.Players.ContainsKey(nr)) CurrentRoom.StorePlayer(NewRemotePlayer(nr, photonEvent[ParameterCode.PlayerProperties] as Hashtable));
                    }
                    break;
                case EventCode.Leave:
                    if (CurrentRoom != null) CurrentRoom.RemovePlayer((int)photonEvent[ParameterCode.ActorNr]);
                    break;
                case EventCode.PropertiesChanged:
                    if (CurrentRoom != null)
                    {
                        int target = (int)photonEvent[ParameterCode.TargetActorNr];
                        var properties = photonEvent[ParameterCode.Properties] as Hashtable;
                        Player player;
                        if (target == 0) CurrentRoom.CacheProperties(properties);
                        else if (CurrentRoom.Players.TryGetValue(target, out player)) player.CacheProperties(properties);
                    }
                    break;
                case EventCode.GameList:
                    RoomInfoList = new Dictionary<string, RoomInfo>();
                    foreach (var r in (Hashtable)photonEvent[ParameterCode.GameList])
                    {
                        RoomInfoList[(string)r.Key] = new RoomInfo((string)r.Key, (Hashtable)r.Value);
                    }
                    PlayersInRoomsCount = (int)photonEvent[ParameterCode.PeerCount];
                    PlayersOnMasterCount = (int)photonEvent[ParameterCode.MasterPeerCount];
                    break;
            }
        }
    }
}
