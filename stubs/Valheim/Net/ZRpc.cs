// Stand-in for Valheim's ZRpc, ZNetPeer, the peer sockets and ZRoutedRpc: calls carried as ZPackages over a TCP socket, or dispatched in-process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using UnityEngine;

/// <summary>A registered RPC: its parameter types and a call that takes the decoded arguments.</summary>
sealed class RpcMethod<TSender>
{
    internal Type[] types;
    internal Action<TSender, object[]> call;

    internal static RpcMethod<TSender> Of(Type[] types, Action<TSender, object[]> call) => new RpcMethod<TSender> { types = types, call = call };

    internal void Invoke(TSender sender, ZPackage pkg) => call(sender, RpcData.Deserialize(types, pkg));
}

static class RpcData
{
    internal static void Serialize(object[] parameters, ZPackage pkg)
    {
        foreach (object p in parameters ?? Array.Empty<object>())
        {
            switch (p)
            {
                case int v: pkg.Write(v); break;
                case uint v: pkg.Write(v); break;
                case long v: pkg.Write(v); break;
                case ulong v: pkg.Write(v); break;
                case float v: pkg.Write(v); break;
                case double v: pkg.Write(v); break;
                case bool v: pkg.Write(v); break;
                case byte v: pkg.Write(v); break;
                case sbyte v: pkg.Write(v); break;
                case short v: pkg.Write(v); break;
                case ushort v: pkg.Write(v); break;
                case char v: pkg.Write(v); break;
                case string v: pkg.Write(v); break;
                case byte[] v: pkg.Write(v); break;
                case ZPackage v: pkg.Write(v); break;
                case Vector3 v: pkg.Write(v); break;
                case Quaternion v: pkg.Write(v); break;
                case ZDOID v: pkg.Write(v); break;
                case Vector2i v: pkg.Write(v); break;
                case List<string> v: pkg.Write(v.Count); foreach (string s in v) pkg.Write(s); break;
                case Enum v: pkg.Write(Convert.ToInt32(v)); break;
                case null: throw new ArgumentNullException(nameof(parameters), "An RPC parameter is null.");
                default:
                    var write = p.GetType().GetMethod("Serialize", new[] { typeof(ZPackage) }) ?? throw new NotSupportedException("RPC parameter type " + p.GetType());
                    write.Invoke(p, new object[] { pkg });
                    break;
            }
        }
    }

    internal static object[] Deserialize(Type[] types, ZPackage pkg)
    {
        var result = new object[types.Length];
        for (int i = 0; i < types.Length; i++) result[i] = Read(types[i], pkg);
        return result;
    }

    static object Read(Type t, ZPackage pkg)
    {
        if (t == typeof(int)) return pkg.ReadInt();
        if (t == typeof(uint)) return pkg.ReadUInt();
        if (t == typeof(long)) return pkg.ReadLong();
        if (t == typeof(ulong)) return pkg.ReadULong();
        if (t == typeof(float)) return pkg.ReadSingle();
        if (t == typeof(double)) return pkg.ReadDouble();
        if (t == typeof(bool)) return pkg.ReadBool();
        if (t == typeof(byte)) return pkg.ReadByte();
        if (t == typeof(sbyte)) return pkg.ReadSByte();
        if (t == typeof(short)) return pkg.ReadShort();
        if (t == typeof(ushort)) return pkg.ReadUShort();
        if (t == typeof(char)) return pkg.ReadChar();
        if (t == typeof(string)) return pkg.ReadString();
        if (t == typeof(byte[])) return pkg.ReadByteArray();
        if (t == typeof(ZPackage)) return pkg.ReadPackage();
        if (t == typeof(Vector3)) return pkg.ReadVector3();
        if (t == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (t == typeof(ZDOID)) return pkg.ReadZDOID();
        if (t == typeof(Vector2i)) return pkg.ReadVector2i();
        if (t == typeof(List<string>))
        {
            int n = pkg.ReadInt();
            var list = new List<string>(n);
            for (int i = 0; i < n; i++) list.Add(pkg.ReadString());
            return list;
        }
        if (t.IsEnum) return Enum.ToObject(t, pkg.ReadInt());
        object value = Activator.CreateInstance(t, true);
        var read = t.GetMethod("Deserialize", new[] { typeof(ZPackage) }) ?? throw new NotSupportedException("RPC parameter type " + t);
        read.Invoke(value, new object[] { pkg });
        return value;
    }

    // One Register overload family per sender type (ZRpc for peer RPCs, long for routed ones).
    internal static RpcMethod<S> Make<S>(Action<S> f) => RpcMethod<S>.Of(Type.EmptyTypes, (s, a) => f(s));
    internal static RpcMethod<S> Make<S, T>(Action<S, T> f) => RpcMethod<S>.Of(new[] { typeof(T) }, (s, a) => f(s, (T)a[0]));
    internal static RpcMethod<S> Make<S, T, U>(Action<S, T, U> f) => RpcMethod<S>.Of(new[] { typeof(T), typeof(U) }, (s, a) => f(s, (T)a[0], (U)a[1]));
    internal static RpcMethod<S> Make<S, T, U, V>(Action<S, T, U, V> f) => RpcMethod<S>.Of(new[] { typeof(T), typeof(U), typeof(V) }, (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2]));
    internal static RpcMethod<S> Make<S, T, U, V, B>(Action<S, T, U, V, B> f) => RpcMethod<S>.Of(new[] { typeof(T), typeof(U), typeof(V), typeof(B) }, (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2], (B)a[3]));
    internal static RpcMethod<S> Make<S, T, U, V, B, K>(Action<S, T, U, V, B, K> f) => RpcMethod<S>.Of(new[] { typeof(T), typeof(U), typeof(V), typeof(B), typeof(K) }, (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2], (B)a[3], (K)a[4]));
}

public interface ISocket
{
    bool IsConnected();
    void Send(ZPackage pkg);
    ZPackage Recv();
    int GetSendQueueSize();
    string GetHostName();
    string GetEndPointString();
    void Close();
}

/// <summary>A peer connection over TCP: each package travels as a length-prefixed frame.</summary>
public class ZTcpSocket : ISocket
{
    readonly TcpClient client;
    readonly NetworkStream stream;
    readonly List<byte> incoming = new List<byte>();
    readonly byte[] buffer = new byte[65536];
    readonly string endPoint;
    bool closed;
    internal string hostName;

    public ZTcpSocket(TcpClient client)
    {
        this.client = client;
        client.NoDelay = true;
        stream = client.GetStream();
        endPoint = client.Client.RemoteEndPoint?.ToString() ?? "";
    }

    public static ZTcpSocket Connect(string host, int port) => new ZTcpSocket(new TcpClient(host, port));

    public bool IsConnected()
    {
        if (closed) return false;
        try
        {
            if (client.Client.Poll(0, SelectMode.SelectRead) && client.Available == 0) closed = true;
        }
        catch (Exception) { closed = true; }
        return !closed;
    }

    public void Send(ZPackage pkg)
    {
        if (closed) return;
        byte[] data = pkg.GetArray();
        try
        {
            stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
            stream.Write(data, 0, data.Length);
        }
        catch (Exception) { closed = true; }
    }

    public ZPackage Recv()
    {
        try
        {
            while (!closed && client.Available > 0)
            {
                int n = stream.Read(buffer, 0, Math.Min(buffer.Length, client.Available));
                if (n <= 0) { closed = true; break; }
                incoming.AddRange(buffer.Take(n));
            }
        }
        catch (Exception) { closed = true; }
        if (incoming.Count < 4) return null;
        int length = BitConverter.ToInt32(incoming.GetRange(0, 4).ToArray(), 0);
        if (incoming.Count < 4 + length) return null;
        byte[] frame = incoming.GetRange(4, length).ToArray();
        incoming.RemoveRange(0, 4 + length);
        return new ZPackage(frame);
    }

    /// <summary>
    /// Always 0 in this stub, because Send writes straight to the stream and keeps no queue.
    /// Valheim's sockets report the bytes still waiting to be sent.
    /// </summary>
    public int GetSendQueueSize() => 0;
    /// <summary>The remote's platform user id once its peer info has arrived, else its address.</summary>
    public string GetHostName() => hostName ?? endPoint;
    public string GetEndPointString() => endPoint;
    public void Close() { closed = true; client.Close(); }
}

public partial class ZRpc
{
    readonly ISocket m_socket;
    readonly Dictionary<int, RpcMethod<ZRpc>> m_functions = new Dictionary<int, RpcMethod<ZRpc>>();

    public ZRpc(ISocket socket) { m_socket = socket; }
    public ISocket GetSocket() => m_socket;
    public bool IsConnected() => m_socket.IsConnected();

    public void Register(string name, Action<ZRpc> f) => m_functions[name.GetStableHashCode()] = RpcData.Make(f);
    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name.GetStableHashCode()] = RpcData.Make(f);
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) => m_functions[name.GetStableHashCode()] = RpcData.Make(f);
    public void Register<T, U, V>(string name, Action<ZRpc, T, U, V> f) => m_functions[name.GetStableHashCode()] = RpcData.Make(f);
    public void Register<T, U, V, B>(string name, Action<ZRpc, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = RpcData.Make(f);
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    public void Invoke(string method, params object[] parameters)
    {
        if (!m_socket.IsConnected()) return;
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        RpcData.Serialize(parameters, pkg);
        m_socket.Send(pkg);
    }

    /// <summary>Dispatches every call that has arrived on the socket.</summary>
    public void Update()
    {
        // No keep-alive pings are sent and no timeout is tracked, so a silent peer counts as
        // connected until its socket closes. Valheim's ZRpc pings from Update and reports a
        // timed-out connection.
        for (ZPackage pkg = m_socket.Recv(); pkg != null; pkg = m_socket.Recv())
        {
            int hash = pkg.ReadInt();
            if (!m_functions.TryGetValue(hash, out RpcMethod<ZRpc> method)) continue;
            try { method.Invoke(this, pkg); }
            catch (Exception e) when (e is EndOfStreamException || e is IOException || e is InvalidCastException || e is ArgumentException)
            {
                Debug.LogWarning("Bad RPC data: " + e.Message);
            }
        }
    }
}

public partial class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;
    public Vector3 m_refPos;
    public bool m_publicRefPos;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    public bool IsReady() => m_uid != 0;
    public Vector3 GetRefPos() => m_refPos;
}

public partial class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;

    readonly bool server;
    readonly Dictionary<int, RpcMethod<long>> m_functions = new Dictionary<int, RpcMethod<long>>();
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    long m_id;
    int m_rpcMsgID = 1;

    public ZRoutedRpc(bool server) { this.server = server; instance = this; }

    public void SetUID(long uid) => m_id = uid;

    public void AddPeer(ZNetPeer peer)
    {
        if (m_peers.Contains(peer)) return;
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);
    }
    public void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = RpcData.Make(f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = RpcData.Make(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = RpcData.Make(f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = RpcData.Make(f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = RpcData.Make(f);
    public void Register<T, U, V, B, K>(string name, Action<long, T, U, V, B, K> f) => m_functions[name.GetStableHashCode()] = RpcData.Make(f);
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    /// <summary>Calls <paramref name="methodName"/> on the server.</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var data = new RoutedRPCData
        {
            m_msgID = m_id + m_rpcMsgID++,
            m_senderPeerID = m_id,
            m_targetPeerID = targetPeerID,
            m_targetZDO = targetZDO,
            m_methodHash = methodName.GetStableHashCode(),
        };
        RpcData.Serialize(parameters, data.m_parameters);
        data.m_parameters.SetPos(0);
        if (targetPeerID == m_id || targetPeerID == Everybody) Handle(data);
        if (targetPeerID != m_id) Route(data, null);
    }

    long GetServerPeerID()
    {
        if (server) return m_id;
        ZNetPeer peer = m_peers.FirstOrDefault(p => p.m_server);
        return peer != null ? peer.m_uid : 0L;
    }

    // Sends the call on towards its target: from a client always to the server, from the server to the
    // target peer (or every peer but the one it came from).
    void Route(RoutedRPCData data, ZNetPeer from)
    {
        foreach (ZNetPeer peer in m_peers.ToList())
        {
            if (peer == from || !peer.IsReady()) continue;
            if (!server ? peer.m_server : data.m_targetPeerID == Everybody || peer.m_uid == data.m_targetPeerID)
            {
                var pkg = new ZPackage();
                data.Serialize(pkg);
                peer.m_rpc.Invoke("RoutedRPC", pkg);
            }
        }
    }

    void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        RoutedRPCData data = RoutedRPCData.Deserialize(pkg);
        if (server && data.m_targetPeerID != m_id) Route(data, m_peers.FirstOrDefault(p => p.m_rpc == rpc));
        if (data.m_targetPeerID == m_id || data.m_targetPeerID == Everybody) Handle(data);
    }

    void Handle(RoutedRPCData data)
    {
        data.m_parameters.SetPos(0);
        try
        {
            if (data.m_targetZDO.IsNone())
            {
                if (m_functions.TryGetValue(data.m_methodHash, out RpcMethod<long> method)) method.Invoke(data.m_senderPeerID, data.m_parameters);
            }
            else ZNetView.Find(data.m_targetZDO)?.HandleRoutedRPC(data);
        }
        catch (Exception e) when (e is EndOfStreamException || e is InvalidCastException || e is NotSupportedException)
        {
            Debug.LogWarning("Bad routed RPC data: " + e.Message);
        }
    }

    public class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID);
            pkg.Write(m_senderPeerID);
            pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO);
            pkg.Write(m_methodHash);
            pkg.Write(m_parameters);
        }

        public static RoutedRPCData Deserialize(ZPackage pkg) => new RoutedRPCData
        {
            m_msgID = pkg.ReadLong(),
            m_senderPeerID = pkg.ReadLong(),
            m_targetPeerID = pkg.ReadLong(),
            m_targetZDO = pkg.ReadZDOID(),
            m_methodHash = pkg.ReadInt(),
            m_parameters = pkg.ReadPackage(),
        };
    }
}
