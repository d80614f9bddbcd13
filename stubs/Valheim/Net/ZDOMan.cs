// Stand-in for Valheim's ZDOMan: holds every ZDO of the session, creates and destroys them, and keeps peers in sync.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>How many zones around a centre zone a search covers (near, plus distant objects further out).</summary>
public struct SimulationDistance
{
    public int m_nearArea;
    public int m_distantArea;
    public bool m_includeDistant;
    public SimulationDistance(int nearArea, int distantArea, bool includeDistant) { m_nearArea = nearArea; m_distantArea = distantArea; m_includeDistant = includeDistant; }
}

public partial class ZDOMan
{
    public static ZDOMan instance;
    static long m_sessionID;

    internal readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    readonly List<SyncPeer> m_peers = new List<SyncPeer>();
    readonly List<ZDOID> m_destroySendList = new List<ZDOID>();
    uint m_nextUid = 1;

    sealed class SyncPeer
    {
        internal ZNetPeer peer;
        internal readonly Dictionary<ZDOID, (ushort owner, uint data)> known = new Dictionary<ZDOID, (ushort, uint)>();
    }

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => m_sessionID;
    public int NrOfObjects() => m_objectsByID.Count;
    public List<ZDO> GetAllZDOs() => m_objectsByID.Values.ToList();

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID id;
        do id = new ZDOID(m_sessionID, m_nextUid++); while (m_objectsByID.ContainsKey(id));
        ZDO zdo = CreateNewZDO(id, position, prefabHash);
        zdo.SetOwner(m_sessionID);
        return zdo;
    }

    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHash = 0)
    {
        var zdo = new ZDO(uid, position);
        m_objectsByID[uid] = zdo;
        if (prefabHash != 0) zdo.SetPrefab(prefabHash);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsOwner() || !m_objectsByID.Remove(zdo.m_uid)) return;
        zdo.valid = false;
        m_destroySendList.Add(zdo.m_uid);
    }

    /// <summary>Sends the ZDO to every peer on the next update, even if they hold its current revision.</summary>
    public void ForceSendZDO(ZDOID id)
    {
        foreach (SyncPeer p in m_peers) p.known.Remove(id);
    }

    public void ForceSendZDO(long peerID, ZDOID id)
    {
        foreach (SyncPeer p in m_peers) if (p.peer.m_uid == peerID) p.known.Remove(id);
    }

    public void FindSectorObjects(Vector2i sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int far = distance.m_nearArea + distance.m_distantArea;
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            Vector2i at = zdo.GetSector();
            int d = Math.Max(Math.Abs(at.x - sector.x), Math.Abs(at.y - sector.y));
            if (d <= distance.m_nearArea) sectorObjects.Add(zdo);
            else if (d <= far && zdo.Distant) (distantSectorObjects ?? sectorObjects).Add(zdo);
        }
    }

    public void FindSectorObjects(Vector2i sector, int area, int distantArea, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null) =>
        FindSectorObjects(sector, new SimulationDistance(area, distantArea, true), sectorObjects, distantSectorObjects);

    // ---- peers ----

    public void AddPeer(ZNetPeer netPeer)
    {
        if (m_peers.Any(p => p.peer == netPeer)) return;
        m_peers.Add(new SyncPeer { peer = netPeer });
        netPeer.m_rpc.Register<ZPackage>("ZDOData", RPC_ZDOData);
        netPeer.m_rpc.Register<ZPackage>("DestroyZDO", RPC_DestroyZDO);
    }

    public void RemovePeer(ZNetPeer netPeer)
    {
        m_peers.RemoveAll(p => p.peer == netPeer);
        if (ZNet.instance && ZNet.instance.IsServer())
            foreach (ZDO zdo in m_objectsByID.Values.Where(z => z.GetOwner() == netPeer.m_uid).ToList())
            {
                if (zdo.Persistent) zdo.SetOwner(m_sessionID);
                else { zdo.SetOwnerInternal(m_sessionID); DestroyZDO(zdo); }
            }
    }

    /// <summary>Sends changed objects and destructions to the peers: the server sends everything a client
    /// lacks, a client sends the objects it owns.</summary>
    public void Update()
    {
        bool server = ZNet.instance && ZNet.instance.IsServer();
        // Every changed object goes to each ready peer on every call. Valheim's ZDOMan instead
        // sends on a timer and limits how much goes into each package.
        foreach (SyncPeer p in m_peers.ToList())
        {
            if (!p.peer.IsReady() || !p.peer.m_socket.IsConnected()) continue;
            var send = new List<ZDO>();
            foreach (ZDO zdo in m_objectsByID.Values)
            {
                if (!server && !zdo.IsOwner()) continue;
                if (p.known.TryGetValue(zdo.m_uid, out var have) && have.owner == zdo.OwnerRevision && have.data == zdo.DataRevision) continue;
                send.Add(zdo);
            }
            if (send.Count > 0)
            {
                var pkg = new ZPackage();
                pkg.Write(send.Count);
                foreach (ZDO zdo in send)
                {
                    pkg.Write(zdo.m_uid);
                    pkg.Write(zdo.OwnerRevision);
                    pkg.Write(zdo.DataRevision);
                    pkg.Write(zdo.GetOwner());
                    var data = new ZPackage();
                    zdo.Serialize(data);
                    pkg.Write(data);
                    p.known[zdo.m_uid] = (zdo.OwnerRevision, zdo.DataRevision);
                }
                p.peer.m_rpc.Invoke("ZDOData", pkg);
            }
            if (m_destroySendList.Count > 0)
            {
                var pkg = new ZPackage();
                pkg.Write(m_destroySendList.Count);
                foreach (ZDOID id in m_destroySendList) { pkg.Write(id); p.known.Remove(id); }
                p.peer.m_rpc.Invoke("DestroyZDO", pkg);
            }
        }
        m_destroySendList.Clear();
    }

    void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        SyncPeer from = m_peers.FirstOrDefault(p => p.peer.m_rpc == rpc);
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            ZDOID id = pkg.ReadZDOID();
            ushort ownerRevision = pkg.ReadUShort();
            uint dataRevision = pkg.ReadUInt();
            long owner = pkg.ReadLong();
            ZPackage data = pkg.ReadPackage();
            ZDO zdo = GetZDO(id);
            bool fresh = zdo == null;
            if (fresh)
            {
                zdo = new ZDO(id, Vector3.zero);
                m_objectsByID[id] = zdo;
            }
            else if (ownerRevision < zdo.OwnerRevision || ownerRevision == zdo.OwnerRevision && dataRevision <= zdo.DataRevision) continue;
            zdo.Deserialize(data);
            zdo.SetOwnerInternal(owner);
            zdo.OwnerRevision = ownerRevision;
            zdo.DataRevision = dataRevision;
            if (from != null) from.known[id] = (ownerRevision, dataRevision);
            if (!fresh && ZNetView.Find(id) is ZNetView view)
            {
                view.transform.position = zdo.GetPosition();
                view.transform.rotation = zdo.GetRotation();
            }
            // A peer's object this peer has none of yet: the scene creates it, its view taking this ZDO.
            else if (fresh && ZNetScene.instance && !ZNetScene.instance.HaveInstance(zdo)) ZNetScene.instance.CreateObject(zdo);
        }
    }

    void RPC_DestroyZDO(ZRpc rpc, ZPackage pkg)
    {
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            ZDOID id = pkg.ReadZDOID();
            if (!m_objectsByID.TryGetValue(id, out ZDO zdo)) continue;
            m_objectsByID.Remove(id);
            zdo.valid = false;
            foreach (SyncPeer p in m_peers) p.known.Remove(id);
            if (ZNet.instance && ZNet.instance.IsServer()) m_destroySendList.Add(id);
            ZNetView view = ZNetView.Find(id);
            if (view) UnityEngine.Object.Destroy(view.gameObject);
        }
    }

    // ---- world file ----

    internal void Save(BinaryWriter writer)
    {
        var saved = m_objectsByID.Values.Where(z => z.Persistent).ToList();
        writer.Write(m_nextUid);
        writer.Write(saved.Count);
        foreach (ZDO zdo in saved)
        {
            var pkg = new ZPackage();
            pkg.Write(zdo.m_uid);
            zdo.Serialize(pkg);
            byte[] bytes = pkg.GetArray();
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }
    }

    internal void Load(BinaryReader reader)
    {
        m_nextUid = Math.Max(m_nextUid, reader.ReadUInt32());
        int count = reader.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            var pkg = new ZPackage(reader.ReadBytes(reader.ReadInt32()));
            var zdo = new ZDO(pkg.ReadZDOID(), Vector3.zero);
            zdo.Deserialize(pkg);
            zdo.SetOwnerInternal(m_sessionID);
            m_objectsByID[zdo.m_uid] = zdo;
        }
    }
}
