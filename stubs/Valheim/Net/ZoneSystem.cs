// Stand-in for Valheim's ZoneSystem: zones, the world's global keys (kept on the server, copied to clients),
// location instances and their part of the world save.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;

public enum GlobalKeys
{
    NoMap, defeated_eikthyr, defeated_gdking, defeated_bonemass, defeated_dragon, defeated_goblinking,
    defeated_queen, defeated_fader, defeated_serpent,
}

public partial class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode { Full, Client, Ghost }

    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName = "";
        public SoftReferenceableAssets.SoftReference<GameObject> m_prefab;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public bool m_inForest;
        public int m_quantity;
        public bool m_prioritized;
        public bool m_unique;
        public string m_group = "";
        public float m_minDistanceFromSimilar;
        public float m_minDistance;
        public float m_maxDistance;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public bool m_randomRotation = true;
        public float m_exteriorRadius = 10f;
        public float m_interiorRadius = 10f;
        public int Hash => m_prefabName.GetStableHashCode();
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public static ZoneSystem instance;

    public float m_zoneSize = 64f;
    public float m_waterLevel = 30f;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();

    HashSet<string> m_globalKeys = new HashSet<string>();
    HashSet<string> m_tempGlobalKeysSaveClone = new HashSet<string>();
    List<(string name, Vector3 position, bool placed)> m_tempLocationsSaveClone = new List<(string, Vector3, bool)>();
    bool keysChanged;
    int sentPeers = -1;
    readonly HashSet<Vector2i> m_generatedZones = new HashSet<Vector2i>();

    public bool LocationsGenerated { get; private set; }

    void Awake()
    {
        instance = this;
        new GameObject("_Terrain") { layer = LayerMask.NameToLayer("terrain") }.AddComponent<TerrainGround>().transform.SetParent(transform);
        if (m_locations.Count == 0) m_locations.AddRange(VanillaPrefabs.Locations);
        if (ZRoutedRpc.instance != null)
        {
            ZRoutedRpc.instance.Register<string>("SetGlobalKey", (sender, name) => { if (ZNet.instance.IsServer()) { GlobalKeyAdd(name); keysChanged = true; } });
            ZRoutedRpc.instance.Register<string>("RemoveGlobalKey", (sender, name) => { if (ZNet.instance.IsServer()) RemoveKey(name); });
            ZRoutedRpc.instance.Register<List<string>>("GlobalKeys", (sender, keys) => { if (!ZNet.instance.IsServer()) m_globalKeys = new HashSet<string>(keys); });
        }
        ZNet net = ZNet.instance;
        if (net && net.IsServer() && net.m_zoneData != null)
            using (var reader = new BinaryReader(new MemoryStream(net.m_zoneData))) Load(reader, net.m_zoneDataVersion);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void Start()
    {
        foreach (var pair in m_locationInstances.ToList())
            if (!m_locations.Contains(pair.Value.m_location) && GetLocation(pair.Value.m_location.m_prefabName) is ZoneLocation known)
                m_locationInstances[pair.Key] = new LocationInstance { m_location = known, m_position = pair.Value.m_position, m_placed = pair.Value.m_placed };
        if (ZNet.instance && ZNet.instance.IsServer()) LocationsGenerated = true;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Update()
    {
        // The zone the local player enters is generated once: it gets its control object, with the zone's SpawnSystem.
        Player player = Player.m_localPlayer;
        // Only the player's own zone is ever generated here, and only its control object is made;
        // Valheim's ZoneSystem creates every zone in an active area around the player, with its
        // terrain and objects.
        if (player && ZNetScene.instance && m_generatedZones.Add(GetZone(player.transform.position)))
        {
            Vector3 center = GetZonePos(GetZone(player.transform.position));
            Instantiate(ZNetScene.instance.GetPrefab("_ZoneCtrl"), center + Vector3.up * GetGroundHeight(center), Quaternion.identity);
        }
        ZNet net = ZNet.instance;
        if (!net || !net.IsServer() || ZRoutedRpc.instance == null) return;
        int peers = net.GetConnectedPeers().Count;
        if (!keysChanged && peers == sentPeers) return;
        keysChanged = false;
        sentPeers = peers;
        if (peers > 0) ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "GlobalKeys", m_globalKeys.ToList());
    }

    // ---- zones and ground ----

    public static Vector2i GetZone(Vector3 point)
    {
        float size = instance ? instance.m_zoneSize : 64f;
        return new Vector2i(Mathf.FloorToInt((point.x + size / 2f) / size), Mathf.FloorToInt((point.z + size / 2f) / size));
    }

    public static Vector3 GetZonePos(Vector2i id)
    {
        float size = instance ? instance.m_zoneSize : 64f;
        return new Vector3(id.x * size, 0f, id.y * size);
    }

    /// <summary>The highest collider below 2000 m at the point's x/z.</summary>
    public bool FindFloor(Vector3 p, out float height)
    {
        int solid = ~LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv", "character_trigger", "hitbox");
        if (Physics.Raycast(new Vector3(p.x, 2000f, p.z), Vector3.down, out RaycastHit hit, 4000f, solid, QueryTriggerInteraction.Ignore))
        {
            height = hit.point.y;
            return true;
        }
        // A raycast miss still returns true with the world generator's height in this stub, where
        // Valheim's FindFloor reports false.
        height = WorldGenerator.instance.GetHeight(p.x, p.z);
        return true;
    }

    /// <summary>The terrain's height at the point's x/z; without terrain there, the floor's.</summary>
    public float GetGroundHeight(Vector3 p) =>
        Physics.Raycast(new Vector3(p.x, 2000f, p.z), Vector3.down, out RaycastHit hit, 4000f, LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore)
            ? hit.point.y : FindFloor(p, out float height) ? height : 0f;

    // ---- global keys ----

    static string KeyName(string key)
    {
        key = key.ToLowerInvariant();
        int space = key.IndexOf(' ');
        return space < 0 ? key : key.Substring(0, space);
    }

    public bool GetGlobalKey(string name) => m_globalKeys.Any(k => KeyName(k) == KeyName(name));
    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());
    public List<string> GetGlobalKeys() => m_globalKeys.ToList();

    public void SetGlobalKey(GlobalKeys key) => SetGlobalKey(key.ToString());
    public void SetGlobalKey(string name)
    {
        if (ZNet.instance && !ZNet.instance.IsServer()) ZRoutedRpc.instance?.InvokeRoutedRPC("SetGlobalKey", name);
        else { GlobalKeyAdd(name); keysChanged = true; }
    }

    public void RemoveGlobalKey(GlobalKeys key) => RemoveGlobalKey(key.ToString());
    public void RemoveGlobalKey(string name)
    {
        if (ZNet.instance && !ZNet.instance.IsServer()) ZRoutedRpc.instance?.InvokeRoutedRPC("RemoveGlobalKey", name);
        else RemoveKey(name);
    }

    void RemoveKey(string name)
    {
        if (m_globalKeys.RemoveWhere(k => KeyName(k) == KeyName(name)) > 0) keysChanged = true;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void GlobalKeyAdd(string keyStr, bool canSaveToServerOptionKeys = true)
    {
        RemoveKey(keyStr);
        m_globalKeys.Add(keyStr.ToLowerInvariant());
    }

    // ---- locations ----

    public ZoneLocation GetLocation(string name) => m_locations.FirstOrDefault(l => l.m_prefabName == name);

    /// <summary>Places instances of <paramref name="location"/> in free zones until it has m_quantity of them,
    /// a few attempts per frame.</summary>
    IEnumerator GenerateLocationsTimeSliced(ZoneLocation location, Stopwatch timeSliceStopwatch, ZPackage iterationsPkg)
    {
        var random = new System.Random((ZNet.instance ? ZNet.instance.GetWorld()?.m_seed ?? 0 : 0) ^ location.Hash);
        float maxDistance = location.m_maxDistance > 0f ? location.m_maxDistance : 10000f;
        int placed = m_locationInstances.Values.Count(i => i.m_location == location);
        int attempts = 0;
        // Placement here tests only that the zone is free and the biome matches; unlike Valheim's
        // generator, it ignores altitude, minimum distance from similar locations and forest.
        while (placed < location.m_quantity && attempts < location.m_quantity * 200)
        {
            attempts++;
            double angle = random.NextDouble() * Math.PI * 2;
            float distance = location.m_minDistance + (float)random.NextDouble() * (maxDistance - location.m_minDistance);
            var point = new Vector3((float)Math.Cos(angle) * distance, 0f, (float)Math.Sin(angle) * distance);
            Vector2i zone = GetZone(point);
            if (m_locationInstances.ContainsKey(zone)) continue;
            if (location.m_biome != 0 && WorldGenerator.instance != null && (WorldGenerator.instance.GetBiome(point) & location.m_biome) == 0) continue;
            point.y = GetGroundHeight(point);
            m_locationInstances[zone] = new LocationInstance { m_location = location, m_position = point };
            placed++;
            if (attempts % 50 == 0) yield return null;
        }
        iterationsPkg?.Write(attempts);
    }

    // ---- world save ----

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void PrepareSave()
    {
        m_tempGlobalKeysSaveClone = new HashSet<string>(m_globalKeys);
        m_tempLocationsSaveClone = m_locationInstances.Values.Select(i => (i.m_location.m_prefabName, i.m_position, i.m_placed)).ToList();
    }

    public void SaveASync(BinaryWriter writer)
    {
        // The stream holds only the keys and the location instances; Valheim's zone save also
        // carries the generated zones and version numbers, so the two layouts don't match.
        writer.Write(m_tempGlobalKeysSaveClone.Count);
        foreach (string key in m_tempGlobalKeysSaveClone) writer.Write(key);
        writer.Write(m_tempLocationsSaveClone.Count);
        foreach (var (name, position, placed) in m_tempLocationsSaveClone)
        {
            writer.Write(name);
            writer.Write(position.x); writer.Write(position.y); writer.Write(position.z);
            writer.Write(placed);
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Load(BinaryReader reader, int version)
    {
        // The version argument is ignored and the stream is always read in this stub's own layout,
        // unlike Valheim's Load, which branches on it.
        m_globalKeys.Clear();
        int keys = reader.ReadInt32();
        for (int i = 0; i < keys; i++) GlobalKeyAdd(reader.ReadString());
        int count = reader.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            string name = reader.ReadString();
            var position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            bool placed = reader.ReadBoolean();
            ZoneLocation location = GetLocation(name) ?? new ZoneLocation { m_prefabName = name, m_enable = false };
            m_locationInstances[GetZone(position)] = new LocationInstance { m_location = location, m_position = position, m_placed = placed };
        }
    }
}
