// Stand-in for Valheim's ZNet and World: the session (single player, host, dedicated server or client),
// its peers over 127.0.0.1 TCP, world time and the world save.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using UnityEngine;

public partial class World
{
    public string m_name = "";
    public long m_uid;
    public string m_seedName = "";
    public int m_seed;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;

    public World() { }
    /// <summary>
    /// The seed name is the world name and the seed is its stable hash, so two worlds with the same
    /// name get the same seed. Valheim instead gives a new world a random seed name.
    /// </summary>
    public World(string name, long uid) { m_name = name; m_uid = uid; m_seedName = name; m_seed = name.GetStableHashCode(); }

    static string Folder => Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "worlds_local");
    public string GetDBPath() => Path.Combine(Folder, m_name + ".db");
    public string GetMetaPath() => Path.Combine(Folder, m_name + ".fwl");

    /// <summary>The saved world of this name, or a new one with a fresh uid (its metadata written at once).</summary>
    public static World GetCreateWorld(string name)
    {
        var world = new World(name, 0);
        string meta = world.GetMetaPath();
        if (File.Exists(meta))
        {
            // This .fwl holds only the uid, seed name and seed as raw BinaryWriter values.
            // Valheim's .fwl is a versioned, length-prefixed package carrying more fields, so the
            // two layouts differ.
            using var reader = new BinaryReader(File.OpenRead(meta));
            world.m_uid = reader.ReadInt64();
            world.m_seedName = reader.ReadString();
            world.m_seed = reader.ReadInt32();
            return world;
        }
        world.m_uid = Utils.GenerateUID();
        Directory.CreateDirectory(Folder);
        using (var writer = new BinaryWriter(File.Create(meta)))
        {
            writer.Write(world.m_uid);
            writer.Write(world.m_seedName);
            writer.Write(world.m_seed);
        }
        return world;
    }
}

public partial class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion, ErrorDisconnected, ErrorConnectFailed, ErrorPassword, ErrorAlreadyConnected, ErrorBanned, ErrorFull }

    const int WorldVersion = 1;
    public static ZNet instance;

    static bool s_server = true;
    static bool s_openServer;
    static bool s_dedicated;
    static int s_port;
    static string s_connectHost;
    static World s_world;
    static ConnectionStatus s_connectionStatus = ConnectionStatus.None;

    World m_world;
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    TcpListener m_listener;
    double m_netTime;
    float m_netTimeSent;
    ZDOID m_characterID = ZDOID.None;
    internal byte[] m_zoneData;
    internal int m_zoneDataVersion;
    public List<string> m_adminList = new List<string>();

    // ---- how the host starts the session (called before the ZNet component is added) ----

    /// <summary>Single player: a local server with no socket, on the saved world of this name.</summary>
    public static void StartSinglePlayer(string worldName) => Configure(true, false, false, 0, null, worldName);
    /// <summary>A server listening on 127.0.0.1:<paramref name="port"/>: a host with a local player, or a dedicated server.</summary>
    public static void StartServer(int port, string worldName, bool dedicated = false) => Configure(true, true, dedicated, port, null, worldName);
    /// <summary>A client that connects to the server at <paramref name="host"/>:<paramref name="port"/>; the world comes from the server.</summary>
    public static void Connect(string host, int port) => Configure(false, false, false, port, host, null);

    static void Configure(bool server, bool open, bool dedicated, int port, string host, string worldName)
    {
        s_server = server;
        s_openServer = open;
        s_dedicated = dedicated;
        s_port = port;
        s_connectHost = host;
        s_world = worldName == null ? null : World.GetCreateWorld(worldName);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        new ZDOMan(Utils.GenerateUID());
        new ZRoutedRpc(s_server).SetUID(ZDOMan.GetSessionID());
        if (s_server)
        {
            m_world = s_world ?? World.GetCreateWorld("Dedicated");
            LoadWorld();
            LoadAdminList();
            s_connectionStatus = ConnectionStatus.Connected;
            if (s_openServer)
            {
                // Peers join over plain TCP bound only to the loopback address, so only processes
                // on the same machine can connect. Valheim carries its sessions over Steam or
                // PlayFab sockets instead.
                m_listener = new TcpListener(IPAddress.Loopback, s_port);
                m_listener.Start();
            }
        }
        else
        {
            s_connectionStatus = ConnectionStatus.Connecting;
            try
            {
                // The TcpClient constructor connects synchronously, so Awake blocks until the
                // server accepts or refuses, and a refusal sets ErrorConnectFailed at once.
                // Valheim connects in the background and polls the status.
                var peer = new ZNetPeer(ZTcpSocket.Connect(s_connectHost, s_port), true);
                OnNewConnection(peer);
            }
            catch (SocketException) { s_connectionStatus = ConnectionStatus.ErrorConnectFailed; }
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        foreach (ZNetPeer peer in m_peers.ToList()) peer.m_socket.Close();
        m_peers.Clear();
        m_listener?.Stop();
        m_listener = null;
        if (instance == this)
        {
            instance = null;
            ZDOMan.instance = null;
            ZRoutedRpc.instance = null;
            s_connectionStatus = ConnectionStatus.None;
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Update()
    {
        m_netTime += Time.deltaTime;
        while (m_listener != null && m_listener.Pending()) OnNewConnection(new ZNetPeer(new ZTcpSocket(m_listener.AcceptTcpClient()), false));
        UpdateCharacter();
        foreach (ZNetPeer peer in m_peers.ToList())
        {
            peer.m_rpc.Update();
            if (!peer.m_socket.IsConnected()) Disconnect(peer);
        }
        ZDOMan.instance?.Update();
        if (IsServer() && Time.time - m_netTimeSent > 2f)
        {
            m_netTimeSent = Time.time;
            foreach (ZNetPeer peer in m_peers) if (peer.IsReady()) peer.m_rpc.Invoke("NetTime", m_netTime);
        }
    }

    void UpdateCharacter()
    {
        Player player = Player.m_localPlayer;
        ZDOID id = player ? player.GetZDOID() : ZDOID.None;
        if (id == m_characterID) return;
        m_characterID = id;
        ZNetPeer server = GetServerPeer();
        if (server != null && server.IsReady()) server.m_rpc.Invoke("CharacterID", id);
    }

    // ---- connections ----

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<ZDOID>("CharacterID", (rpc, id) => peer.m_characterID = id);
        peer.m_rpc.Register<Vector3, bool>("RefPos", (rpc, pos, publicPos) => { peer.m_refPos = pos; peer.m_publicRefPos = publicPos; });
        peer.m_rpc.Register<double>("NetTime", (rpc, time) => { if (!IsServer()) m_netTime = time; });
        peer.m_rpc.Register("Disconnect", rpc => rpc.GetSocket().Close());
        if (!IsServer()) SendPeerInfo(peer);
    }

    void SendPeerInfo(ZNetPeer peer)
    {
        var pkg = new ZPackage();
        pkg.Write(ZDOMan.GetSessionID());
        pkg.Write(Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID.ToString());
        pkg.Write(Game.instance && Game.instance.GetPlayerProfile() != null ? Game.instance.GetPlayerProfile().GetName() : "");
        pkg.Write(Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero);
        pkg.Write(Player.m_localPlayer ? Player.m_localPlayer.GetZDOID() : ZDOID.None);
        pkg.Write(m_world?.m_name ?? "");
        pkg.Write(m_world?.m_uid ?? 0L);
        pkg.Write(m_netTime);
        peer.m_rpc.Invoke("PeerInfo", pkg);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = m_peers.FirstOrDefault(p => p.m_rpc == rpc);
        if (peer == null) return;
        peer.m_uid = pkg.ReadLong();
        string platformID = pkg.ReadString();
        if (peer.m_socket is ZTcpSocket socket) socket.hostName = platformID;
        peer.m_playerName = pkg.ReadString();
        peer.m_refPos = pkg.ReadVector3();
        peer.m_characterID = pkg.ReadZDOID();
        string worldName = pkg.ReadString();
        long worldUID = pkg.ReadLong();
        double time = pkg.ReadDouble();
        // The peer-info exchange checks no version, password, ban list or player limit, so
        // ErrorVersion, ErrorPassword, ErrorBanned and ErrorFull are never set in this stub.
        // Valheim refuses a peer on any of these.
        if (IsServer()) SendPeerInfo(peer);
        else
        {
            m_world = new World(worldName, worldUID);
            m_netTime = time;
            s_connectionStatus = ConnectionStatus.Connected;
            m_characterID = ZDOID.None;
        }
        ZDOMan.instance.AddPeer(peer);
        ZRoutedRpc.instance.AddPeer(peer);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        peer.m_socket.Close();
        ZDOMan.instance?.RemovePeer(peer);
        ZRoutedRpc.instance?.RemovePeer(peer);
        if (peer.m_server) s_connectionStatus = ConnectionStatus.ErrorDisconnected;
    }

    public void SetReferencePosition(Vector3 pos, bool publicRefPos = true)
    {
        ZNetPeer server = GetServerPeer();
        if (server != null && server.IsReady()) server.m_rpc.Invoke("RefPos", pos, publicRefPos);
    }

    // ---- queries ----

    public static bool IsSinglePlayer => s_server && !s_openServer;
    public static bool IsOpenServer() => s_server && s_openServer;
    public static ConnectionStatus GetConnectionStatus() => instance ? s_connectionStatus : ConnectionStatus.None;
    public static long GetUID() => ZDOMan.GetSessionID();
    public bool IsServer() => s_server;
    public bool IsDedicated() => s_server && s_dedicated;
    public World GetWorld() => m_world;
    public long GetWorldUID() => m_world?.m_uid ?? 0L;
    public string GetWorldName() => m_world?.m_name ?? "";
    public List<ZNetPeer> GetPeers() => m_peers;
    public List<ZNetPeer> GetConnectedPeers() => m_peers.Where(p => p.IsReady()).ToList();
    public int GetNrOfPlayers() => m_peers.Count(p => p.IsReady()) + (IsDedicated() ? 0 : 1);
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => IsServer() ? null : m_peers.FirstOrDefault(p => p.m_server && p.IsReady());
    public ZRpc GetServerRPC() => GetServerPeer()?.m_rpc;
    public double GetTimeSeconds() => m_netTime;
    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    public void SetNetTime(double time) => m_netTime = time;
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);

    string AdminListPath => Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "adminlist.txt");
    void LoadAdminList()
    {
        if (File.Exists(AdminListPath))
            m_adminList = File.ReadAllLines(AdminListPath).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("//")).ToList();
    }

    // ---- saving ----

    /// <summary>Saves the local character and, on a server, the world.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Save(bool sync)
    {
        if (Game.instance) Game.instance.SavePlayerProfile(false);
        if (IsServer()) SaveWorld(sync);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SaveWorld(bool sync)
    {
        if (!IsServer() || m_world == null) return;
        ZoneSystem zones = ZoneSystem.instance;
        if (zones) zones.PrepareSave();
        string path = m_world.GetDBPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string temporary = path + ".new";
        using (var writer = new BinaryWriter(File.Create(temporary)))
        {
            writer.Write(WorldVersion);
            writer.Write(m_netTime);
            ZDOMan.instance.Save(writer);
            var zoneStream = new MemoryStream();
            if (zones)
                using (var zoneWriter = new BinaryWriter(zoneStream, System.Text.Encoding.UTF8, true)) zones.SaveASync(zoneWriter);
            else if (m_zoneData != null) zoneStream.Write(m_zoneData, 0, m_zoneData.Length);
            byte[] zoneBytes = zoneStream.ToArray();
            writer.Write(zoneBytes.Length);
            writer.Write(zoneBytes);
        }
        if (File.Exists(path)) File.Replace(temporary, path, null);
        else File.Move(temporary, path);
    }

    void LoadWorld()
    {
        string path = m_world.GetDBPath();
        if (!File.Exists(path)) return;
        using var reader = new BinaryReader(File.OpenRead(path));
        m_zoneDataVersion = reader.ReadInt32();
        m_netTime = reader.ReadDouble();
        ZDOMan.instance.Load(reader);
        m_zoneData = reader.ReadBytes(reader.ReadInt32());
    }
}
