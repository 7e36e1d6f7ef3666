// Stands in for the Photon game server: one loopback process serving the lobby and the rooms to stubs/Photon's client.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ExitGames.Client.Photon;
using ExitGames.Client.Photon.LoadBalancing;

static class PhotonServer
{
    class Peer
    {
        public TcpClient Tcp;
        public NetworkStream Stream;
        public string Name = string.Empty;
        public bool InLobby;
        public Room Room;
        public int ActorNr;
        public Hashtable Props = new Hashtable();
    }

    class Room
    {
        public string Name;
        public Hashtable Props = new Hashtable();
        public string[] Lobby = new string[0];
        public bool IsOpen = true, IsVisible = true;
        public byte MaxPlayers;
        public int LastActor;
        public SortedDictionary<int, Peer> Actors = new SortedDictionary<int, Peer>();
        public int Master { get { return Actors.Count > 0 ? Actors.Keys.First() : -1; } }
    }

    static readonly object gate = new object();
    static readonly List<Peer> peers = new List<Peer>();
    static readonly Dictionary<string, Room> rooms = new Dictionary<string, Room>();
    static int roomCounter;

    static void Main(string[] args)
    {
        int port = 5055;
        string setting = Environment.GetEnvironmentVariable("SPACECOM_SERVER");
        if (args.Length > 0) port = int.Parse(args[0]);
        else if (!string.IsNullOrEmpty(setting) && setting.Contains(':')) port = int.Parse(setting.Substring(setting.LastIndexOf(':') + 1));
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("PhotonServer listening on 127.0.0.1:" + port);
        while (true)
        {
            TcpClient tcp = listener.AcceptTcpClient();
            tcp.NoDelay = true;
            tcp.SendTimeout = 5000;
            var peer = new Peer { Tcp = tcp, Stream = tcp.GetStream() };
            lock (gate) peers.Add(peer);
            new Thread(() => Run(peer)) { IsBackground = true }.Start();
        }
    }

    static void Run(Peer peer)
    {
        try
        {
            byte[] frame;
            while ((frame = Protocol.ReadFrame(peer.Stream)) != null)
            {
                Message m = Protocol.Decode(frame);
                lock (gate) Handle(peer, m);
            }
        }
        catch (Exception)
        {
        }
        lock (gate)
        {
            peer.Tcp.Close();
            if (peer.Room != null) LeaveRoom(peer);
            peers.Remove(peer);
            LobbyChanged();
        }
    }

    static void Handle(Peer peer, Message m)
    {
        var p = m.Parameters;
        Room room;
        switch (m.Code)
        {
            case OperationCode.Ping:
                Respond(peer, m.Code, ErrorCode.Ok, p);
                break;
            case OperationCode.Authenticate:
                peer.Name = Get(p, ParameterCode.UserName) as string ?? string.Empty;
                Respond(peer, m.Code, ErrorCode.Ok, null);
                break;
            case OperationCode.JoinLobby:
                peer.InLobby = true;
                LobbyChanged();
                Respond(peer, m.Code, ErrorCode.Ok, null);
                break;
            case OperationCode.CreateGame:
                string name = Get(p, ParameterCode.RoomName) as string;
                if (name == null) do name = "room-" + ++roomCounter; while (rooms.ContainsKey(name));
                if (peer.Room != null) Respond(peer, m.Code, ErrorCode.OperationNotAllowedInCurrentState, null);
                else if (rooms.ContainsKey(name)) Respond(peer, m.Code, ErrorCode.GameIdAlreadyExists, null);
                else
                {
                    room = new Room { Name = name };
                    foreach (var kv in (Hashtable)p[ParameterCode.GameProperties])
                    {
                        if (kv.Key is byte key)
                        {
                            if (key == GamePropertyKey.IsOpen) room.IsOpen = (bool)kv.Value;
                            else if (key == GamePropertyKey.IsVisible) room.IsVisible = (bool)kv.Value;
                            else if (key == GamePropertyKey.MaxPlayers) room.MaxPlayers = (byte)kv.Value;
                            else if (key == GamePropertyKey.PropsListedInLobby) room.Lobby = (string[])kv.Value;
                        }
                        else if (kv.Value != null) room.Props[kv.Key] = kv.Value;
                    }
                    rooms[name] = room;
                    Join(peer, room, m);
                }
                break;
            case OperationCode.JoinGame:
                rooms.TryGetValue(Get(p, ParameterCode.RoomName) as string ?? string.Empty, out room);
                if (peer.Room != null) Respond(peer, m.Code, ErrorCode.OperationNotAllowedInCurrentState, null);
                else if (room == null) Respond(peer, m.Code, ErrorCode.GameDoesNotExist, null);
                else if (!room.IsOpen) Respond(peer, m.Code, ErrorCode.GameClosed, null);
                else if (room.MaxPlayers > 0 && room.Actors.Count >= room.MaxPlayers) Respond(peer, m.Code, ErrorCode.GameFull, null);
                else Join(peer, room, m);
                break;
            case OperationCode.Leave:
                if (peer.Room == null)
                {
                    Respond(peer, m.Code, ErrorCode.OperationNotAllowedInCurrentState, null);
                    break;
                }
                LeaveRoom(peer);
                peer.InLobby = true;
                LobbyChanged();
                Respond(peer, m.Code, ErrorCode.Ok, null);
                break;
            case OperationCode.SetProperties:
                SetProperties(peer, m);
                break;
            case OperationCode.RaiseEvent:
                RaiseEvent(peer, m);
                break;
            default:
                Respond(peer, m.Code, ErrorCode.InvalidOperationCode, null);
                break;
        }
    }

    static void Join(Peer peer, Room room, Message m)
    {
        peer.ActorNr = ++room.LastActor;
        peer.Props = new Hashtable();
        Merge(peer, peer.Props, Get(m.Parameters, ParameterCode.PlayerProperties) as Hashtable);
        room.Actors[peer.ActorNr] = peer;
        peer.Room = room;
        peer.InLobby = false;
        var actors = new Hashtable();
        foreach (var a in room.Actors) actors[a.Key] = ActorProps(a.Value);
        Respond(peer, m.Code, ErrorCode.Ok, new Dictionary<byte, object>
        {
            { ParameterCode.ActorNr, peer.ActorNr }, { ParameterCode.RoomName, room.Name }, { ParameterCode.GameProperties, room.Props },
            { ParameterCode.PlayerProperties, actors }, { ParameterCode.MasterClientId, room.Master }
        });
        SendToRoom(room, null, EventCode.Join, new Dictionary<byte, object>
        {
            { ParameterCode.ActorNr, peer.ActorNr }, { ParameterCode.ActorList, room.Actors.Keys.ToArray() }, { ParameterCode.PlayerProperties, ActorProps(peer) }
        });
        LobbyChanged();
    }

    static void LeaveRoom(Peer peer)
    {
        Room room = peer.Room;
        int actorNr = peer.ActorNr;
        room.Actors.Remove(actorNr);
        peer.Room = null;
        peer.ActorNr = 0;
        if (room.Actors.Count == 0) rooms.Remove(room.Name);
        else SendToRoom(room, null, EventCode.Leave, new Dictionary<byte, object> { { ParameterCode.ActorNr, actorNr }, { ParameterCode.ActorList, room.Actors.Keys.ToArray() } });
    }

    static void SetProperties(Peer peer, Message m)
    {
        Room room = peer.Room;
        var props = Get(m.Parameters, ParameterCode.Properties) as Hashtable;
        object target;
        int actorNr = m.Parameters.TryGetValue(ParameterCode.TargetActorNr, out target) ? (int)target : 0;
        Peer actor = null;
        if (room == null || props == null || (actorNr != 0 && !room.Actors.TryGetValue(actorNr, out actor)))
        {
            Respond(peer, m.Code, ErrorCode.OperationNotAllowedInCurrentState, null);
            return;
        }
        Merge(actor, actor != null ? actor.Props : room.Props, props);
        SendToRoom(room, peer, EventCode.PropertiesChanged, new Dictionary<byte, object> { { ParameterCode.TargetActorNr, actorNr }, { ParameterCode.Properties, props } });
        if (actor == null && room.IsVisible && props.Keys.Any(k => k is string && room.Lobby.Contains((string)k))) LobbyChanged();
    }

    static void RaiseEvent(Peer peer, Message m)
    {
        Room room = peer.Room;
        if (room == null) return;
        byte[] frame = Protocol.Encode(new Message
        {
            Kind = Message.Event, Code = (byte)m.Parameters[ParameterCode.Code],
            Parameters = { { ParameterCode.ActorNr, peer.ActorNr }, { ParameterCode.CustomEventContent, Get(m.Parameters, ParameterCode.CustomEventContent) } }
        });
        var targets = Get(m.Parameters, ParameterCode.ActorList) as int[];
        foreach (var a in room.Actors)
        {
            if (targets != null ? targets.Contains(a.Key) : a.Value != peer) Send(a.Value, frame);
        }
    }

    static void LobbyChanged()
    {
        var list = new Hashtable();
        foreach (Room room in rooms.Values.Where(r => r.IsVisible))
        {
            var info = new Hashtable { { GamePropertyKey.PlayerCount, room.Actors.Count } };
            foreach (string key in room.Lobby)
            {
                if (room.Props.ContainsKey(key)) info[key] = room.Props[key];
            }
            list[room.Name] = info;
        }
        int inRooms = peers.Count(p => p.Room != null);
        byte[] frame = Protocol.Encode(new Message
        {
            Kind = Message.Event, Code = EventCode.GameList,
            Parameters = { { ParameterCode.GameList, list }, { ParameterCode.PeerCount, inRooms }, { ParameterCode.MasterPeerCount, peers.Count - inRooms } }
        });
        foreach (Peer peer in peers.Where(p => p.InLobby)) Send(peer, frame);
    }

    // Merges properties: a null value removes the key; the byte key 255 of a player is its name.
    static void Merge(Peer actor, Hashtable into, Hashtable props)
    {
        if (props == null) return;
        if (actor != null && props[ActorProperties.PlayerName] is string name) actor.Name = name;
        into.Merge(props);
    }

    static Hashtable ActorProps(Peer peer)
    {
        return peer.Props.WithName(peer.Name);
    }

    static object Get(Dictionary<byte, object> parameters, byte key)
    {
        object value;
        parameters.TryGetValue(key, out value);
        return value;
    }

    static void Respond(Peer peer, byte code, short returnCode, Dictionary<byte, object> parameters)
    {
        var m = new Message { Kind = Message.Response, Code = code, ReturnCode = returnCode, Parameters = parameters ?? new Dictionary<byte, object>() };
        if (returnCode != ErrorCode.Ok) m.DebugMessage = "error " + returnCode;
        Send(peer, Protocol.Encode(m));
    }

    static void SendToRoom(Room room, Peer except, byte eventCode, Dictionary<byte, object> parameters)
    {
        byte[] frame = Protocol.Encode(new Message { Kind = Message.Event, Code = eventCode, Parameters = parameters });
        foreach (Peer peer in room.Actors.Values)
        {
            if (peer != except) Send(peer, frame);
        }
    }

    // Called under the lock; a peer that can't take the frame is closed, and its reader drops it.
    static void Send(Peer peer, byte[] frame)
    {
        try
        {
            peer.Stream.Write(frame, 0, frame.Length);
        }
        catch (Exception)
        {
            peer.Tcp.Close();
        }
    }
}
