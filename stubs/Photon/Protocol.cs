// Stands in for Photon's wire format and codes: typed values in length-prefixed frames over TCP, shared by the client and stubs/PhotonServer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        public Hashtable() { }
        public Hashtable(int capacity) : base(capacity) { }

        public new object this[object key]
        {
            get { object value; TryGetValue(key, out value); return value; }
            set { base[key] = value; }
        }

        // Takes in the game's properties (a null value removes the key); byte keys are Photon's own, read by the caller.
        internal void Merge(Hashtable properties)
        {
            foreach (var p in properties)
            {
                if (p.Key is byte) continue;
                if (p.Value == null) Remove(p.Key);
                else base[p.Key] = p.Value;
            }
        }

        // A copy with the player's name added, as a player's properties travel.
        internal Hashtable WithName(string name)
        {
            var all = new Hashtable();
            foreach (var p in this) all[p.Key] = p.Value;
            all[LoadBalancing.ActorProperties.PlayerName] = name;
            return all;
        }
    }

    public delegate byte[] SerializeMethod(object customObject);
    public delegate object DeserializeMethod(byte[] serializedCustomObject);

    // A registered type that this side doesn't know: kept as it came and sent on unchanged (the server).
    internal sealed class RawCustom
    {
        public byte Code;
        public byte[] Data;
    }

    internal sealed class Message
    {
        public const byte Request = 0, Response = 1, Event = 2;
        public byte Kind, Code;
        public short ReturnCode;
        public string DebugMessage;
        public Dictionary<byte, object> Parameters = new Dictionary<byte, object>();
    }

    internal static class Protocol
    {
        const byte TNull = 0, TBool = 1, TByte = 2, TShort = 3, TInt = 4, TLong = 5, TFloat = 6, TDouble = 7, TString = 8,
            TBytes = 9, TInts = 10, TStrings = 11, TObjects = 12, THashtable = 13, TArrayList = 14, TSysHashtable = 15, TCustom = 16;
        const int MaxFrame = 64 << 20;

        sealed class CustomType
        {
            public byte Code;
            public SerializeMethod Serialize;
            public DeserializeMethod Deserialize;
        }

        static readonly Dictionary<Type, CustomType> byType = new Dictionary<Type, CustomType>();
        static readonly Dictionary<byte, CustomType> byCode = new Dictionary<byte, CustomType>();

        public static bool RegisterType(Type type, byte code, SerializeMethod serialize, DeserializeMethod deserialize)
        {
            lock (byType)
            {
                if (byType.ContainsKey(type) || byCode.ContainsKey(code)) return false;
                var ct = new CustomType { Code = code, Serialize = serialize, Deserialize = deserialize };
                byType[type] = ct;
                byCode[code] = ct;
                return true;
            }
        }

        public static byte[] Encode(Message m)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms, Encoding.UTF8);
            w.Write(0);
            w.Write(m.Kind);
            w.Write(m.Code);
            if (m.Kind == Message.Response)
            {
                w.Write(m.ReturnCode);
                Write(w, m.DebugMessage);
            }
            w.Write((byte)m.Parameters.Count);
            foreach (var p in m.Parameters)
            {
                w.Write(p.Key);
                Write(w, p.Value);
            }
            w.Flush();
            byte[] frame = ms.ToArray();
            BitConverter.GetBytes(frame.Length - 4).CopyTo(frame, 0);
            return frame;
        }

        // Reads one frame; null at the end of the stream.
        public static byte[] ReadFrame(Stream s)
        {
            byte[] head = ReadExactly(s, 4);
            if (head == null) return null;
            int length = BitConverter.ToInt32(head, 0);
            if (length < 2 || length > MaxFrame) throw new InvalidDataException("bad frame length " + length);
            byte[] body = ReadExactly(s, length);
            if (body == null) throw new EndOfStreamException();
            return body;
        }

        static byte[] ReadExactly(Stream s, int n)
        {
            var buf = new byte[n];
            int got = 0;
            while (got < n)
            {
                int r = s.Read(buf, got, n - got);
                if (r <= 0)
                {
                    if (got == 0) return null;
                    throw new EndOfStreamException();
                }
                got += r;
            }
            return buf;
        }

        public static Message Decode(byte[] body)
        {
            var r = new BinaryReader(new MemoryStream(body), Encoding.UTF8);
            var m = new Message { Kind = r.ReadByte(), Code = r.ReadByte() };
            if (m.Kind == Message.Response)
            {
                m.ReturnCode = r.ReadInt16();
                m.DebugMessage = Read(r) as string;
            }
            int count = r.ReadByte();
            for (int i = 0; i < count; i++)
            {
                byte key = r.ReadByte();
                m.Parameters[key] = Read(r);
            }
            return m;
        }

        public static void Write(BinaryWriter w, object v)
        {
            switch (v)
            {
                case null: w.Write(TNull); return;
                case bool b: w.Write(TBool); w.Write(b); return;
                case byte b: w.Write(TByte); w.Write(b); return;
                case short s: w.Write(TShort); w.Write(s); return;
                case int i: w.Write(TInt); w.Write(i); return;
                case long l: w.Write(TLong); w.Write(l); return;
                case float f: w.Write(TFloat); w.Write(f); return;
                case double d: w.Write(TDouble); w.Write(d); return;
                case string s: w.Write(TString); w.Write(s); return;
                case byte[] a: w.Write(TBytes); w.Write(a.Length); w.Write(a); return;
                case int[] a:
                    w.Write(TInts); w.Write(a.Length);
                    foreach (int i in a) w.Write(i);
                    return;
                case string[] a:
                    w.Write(TStrings); w.Write(a.Length);
                    foreach (string s in a) Write(w, s);
                    return;
                case object[] a:
                    w.Write(TObjects); w.Write(a.Length);
                    foreach (object o in a) Write(w, o);
                    return;
                case Hashtable h:
                    w.Write(THashtable); w.Write(h.Count);
                    foreach (var e in h) { Write(w, e.Key); Write(w, e.Value); }
                    return;
                case ArrayList a:
                    w.Write(TArrayList); w.Write(a.Count);
                    foreach (object o in a) Write(w, o);
                    return;
                case System.Collections.Hashtable h:
                    w.Write(TSysHashtable); w.Write(h.Count);
                    foreach (DictionaryEntry e in h) { Write(w, e.Key); Write(w, e.Value); }
                    return;
                case RawCustom raw:
                    w.Write(TCustom); w.Write(raw.Code); w.Write(raw.Data.Length); w.Write(raw.Data);
                    return;
            }
            Type type = v.GetType();
            CustomType ct;
            lock (byType) byType.TryGetValue(type, out ct);
            if (ct != null)
            {
                byte[] data = ct.Serialize(v);
                w.Write(TCustom); w.Write(ct.Code); w.Write(data.Length); w.Write(data);
                return;
            }
            if (type.IsEnum)
            {
                // Enums travel as their number; reflection and casts take it back on the other side.
                Write(w, Convert.ChangeType(v, Enum.GetUnderlyingType(type)));
                return;
            }
            throw new NotSupportedException("Photon: cannot serialize a value of type " + type.FullName);
        }

        public static object Read(BinaryReader r)
        {
            byte tag = r.ReadByte();
            int n;
            switch (tag)
            {
                case TNull: return null;
                case TBool: return r.ReadBoolean();
                case TByte: return r.ReadByte();
                case TShort: return r.ReadInt16();
                case TInt: return r.ReadInt32();
                case TLong: return r.ReadInt64();
                case TFloat: return r.ReadSingle();
                case TDouble: return r.ReadDouble();
                case TString: return r.ReadString();
                case TBytes: return r.ReadBytes(r.ReadInt32());
                case TInts:
                    var ints = new int[r.ReadInt32()];
                    for (int i = 0; i < ints.Length; i++) ints[i] = r.ReadInt32();
                    return ints;
                case TStrings:
                    var strings = new string[r.ReadInt32()];
                    for (int i = 0; i < strings.Length; i++) strings[i] = (string)Read(r);
                    return strings;
                case TObjects:
                    var objects = new object[r.ReadInt32()];
                    for (int i = 0; i < objects.Length; i++) objects[i] = Read(r);
                    return objects;
                case THashtable:
                    n = r.ReadInt32();
                    var h = new Hashtable(n);
                    for (int i = 0; i < n; i++) { object k = Read(r); h[k] = Read(r); }
                    return h;
                case TArrayList:
                    n = r.ReadInt32();
                    var list = new ArrayList(n);
                    for (int i = 0; i < n; i++) list.Add(Read(r));
                    return list;
                case TSysHashtable:
                    n = r.ReadInt32();
                    var sh = new System.Collections.Hashtable(n);
                    for (int i = 0; i < n; i++) { object k = Read(r); sh[k] = Read(r); }
                    return sh;
                case TCustom:
                    byte code = r.ReadByte();
                    byte[] data = r.ReadBytes(r.ReadInt32());
                    CustomType ct;
                    lock (byType) byCode.TryGetValue(code, out ct);
                    return ct != null ? ct.Deserialize(data) : new RawCustom { Code = code, Data = data };
            }
            throw new InvalidDataException("Photon: unknown type tag " + tag);
        }

        public static string ToStringFull(object v)
        {
            var sb = new StringBuilder();
            switch (v)
            {
                case null: return "null";
                case string s: return "\"" + s + "\"";
                case IDictionary d:
                    sb.Append('{');
                    foreach (DictionaryEntry e in d) sb.Append(sb.Length > 1 ? ", " : "").Append(ToStringFull(e.Key)).Append('=').Append(ToStringFull(e.Value));
                    return sb.Append('}').ToString();
                case IEnumerable e:
                    sb.Append('[');
                    foreach (object o in e) sb.Append(sb.Length > 1 ? ", " : "").Append(ToStringFull(o));
                    return sb.Append(']').ToString();
            }
            return v.ToString();
        }
    }
}

namespace ExitGames.Client.Photon.Lite
{
    public enum EventCaching : byte { DoNotCache = 0 }
    public enum ReceiverGroup : byte { Others = 0 }
}

namespace ExitGames.Client.Photon.LoadBalancing
{
    public static class OperationCode
    {
        public const byte Authenticate = 200, JoinLobby = 201, CreateGame = 202, JoinGame = 203, JoinRandomGame = 204,
            Leave = 205, RaiseEvent = 206, SetProperties = 207, Ping = 208;
    }

    public static class EventCode
    {
        public const byte Join = 200, Leave = 201, PropertiesChanged = 202, GameList = 203;
    }

    public static class ParameterCode
    {
        public const byte ActorNr = 200, CustomEventContent = 201, ActorList = 202, PlayerProperties = 203, GameProperties = 204,
            Properties = 205, RoomName = 206, TargetActorNr = 207, MasterClientId = 208, GameList = 209, PeerCount = 210,
            MasterPeerCount = 211, AppId = 212, AppVersion = 213, UserName = 214, Code = 215, Time = 216;
    }

    public static class ErrorCode
    {
        public const short Ok = 0, InvalidOperationCode = 1, InternalServerError = 2, InvalidAuthentication = 3, MaxCcuReached = 4,
            GameIdAlreadyExists = 5, GameFull = 6, GameClosed = 7, GameDoesNotExist = 8, OperationNotAllowedInCurrentState = 9;
    }

    // Byte keys of the room properties (string keys are the game's own) and of the player properties.
    internal static class GamePropertyKey
    {
        public const byte MaxPlayers = 255, IsVisible = 254, IsOpen = 253, PlayerCount = 252, PropsListedInLobby = 251;
    }

    internal static class ActorProperties
    {
        public const byte PlayerName = 255;
    }
}
