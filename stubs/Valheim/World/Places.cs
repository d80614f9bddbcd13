// Stand-in for Valheim's places and vehicles: DungeonGenerator and Room, Location, Teleport, RandomSpawn,
// TerrainOp, TeleportWorld (portals), Ship and the IDoodadController seat interface.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Room : MonoBehaviour
{
    public Vector3 m_size = new Vector3(8f, 4f, 8f);
    public float m_weight = 1f;
    public bool m_entrance;
}

/// <summary>Builds a dungeon of rooms in a row: a room count between the minimum and maximum, rolled from the seed.</summary>
public partial class DungeonGenerator
{
    public enum Algorithm { Dungeon, CampGrid, CampRadial }

    public Algorithm m_algorithm;
    public int m_minRooms = 20;
    public int m_maxRooms = 30;
    public List<Room> m_rooms = new List<Room>();
    public List<Room> m_placedRooms = new List<Room>();

    public void Generate(ZoneSystem.SpawnMode mode)
    {
        Vector3 p = transform.position;
        Generate((int)(p.x * 31f + p.z * 17f), mode);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Generate(int seed, ZoneSystem.SpawnMode mode)
    {
        foreach (Room placed in m_placedRooms) if (placed) Destroy(placed.gameObject);
        m_placedRooms.Clear();
        List<Room> rooms = m_rooms.FindAll(room => room);
        if (rooms.Count == 0) return;
        var rng = new System.Random(seed);
        int count = m_algorithm == Algorithm.Dungeon ? rng.Next(m_minRooms, Mathf.Max(m_minRooms, m_maxRooms) + 1) : m_maxRooms;
        Room entrance = rooms.Find(room => room.m_entrance) ?? rooms[0];
        List<Room> inner = rooms.FindAll(room => !room.m_entrance);
        if (inner.Count == 0) inner = rooms;
        Vector3 at = Vector3.zero;
        // Rooms are laid end to end along local forward, each shifted by the previous prefab's
        // depth. The game instead joins each new room at a free connection of a placed room and
        // rejects overlaps.
        for (int i = 0; i < count; i++)
        {
            Room prefab = i == 0 ? entrance : inner[rng.Next(inner.Count)];
            Room room = Instantiate(prefab, transform);
            room.transform.localPosition = at;
            at += Vector3.forward * prefab.m_size.z;
            m_placedRooms.Add(room);
        }
        ZLog.Log($"Dungeon {Utils.GetPrefabName(gameObject)} generated with {m_placedRooms.Count} rooms");
    }
}

/// <summary>A placed location; interiors sit high above their entrance.</summary>
public partial class Location : MonoBehaviour
{
    static readonly List<Location> s_allLocations = new List<Location>();
    public string m_discoverLabel = "";
    public Heightmap.Biome m_biome = Heightmap.Biome.All;
    public float m_exteriorRadius = 20f;

    void Awake() => s_allLocations.Add(this);
    void OnDestroy() => s_allLocations.Remove(this);

    /// <summary>The location whose ground area holds the point, interior or not.</summary>
    public static Location GetZoneLocation(Vector3 point)
    {
        Location best = null;
        float bestDistance = float.MaxValue;
        foreach (Location location in s_allLocations)
        {
            if (!location) continue;
            float distance = Utils.DistanceXZ(point, location.transform.position);
            if (distance <= Mathf.Max(location.m_exteriorRadius, 32f) && distance < bestDistance) { bestDistance = distance; best = location; }
        }
        return best;
    }
}

public partial class Teleport : MonoBehaviour
{
    public string m_hoverText = "";
    public string m_enterText = "";
    public Teleport m_targetPoint;
}

public partial class RandomSpawn : MonoBehaviour
{
    public float m_chanceToSpawn = 50f;
}

public partial class TerrainOp : MonoBehaviour
{
    [System.Serializable]
    public class Settings
    {
        public bool m_level;
        public float m_levelRadius = 2f;
        public float m_levelOffset;
        public bool m_square = true;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
        public float m_smoothPower = 3f;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public float m_raiseDelta;
        public bool m_paintCleared = true;
        public float m_paintRadius = 2f;
        public bool m_halfOffset;
    }

    public Settings m_settings = new Settings();
    public GameObject m_spawnOnPlaced;

    /// <summary>Paints the ground it was placed on; there is no terrain mesh to level or raise.</summary>
    void Start()
    {
        if (m_settings.m_paintCleared) Heightmap.PaintCleared(transform.position, m_settings.m_paintRadius, m_settings.m_square);
        if (m_spawnOnPlaced) Instantiate(m_spawnOnPlaced, transform.position, Quaternion.identity);
    }
}

/// <summary>A portal: its tag sits in the ZDO, and it links to the other portal with the same tag.</summary>
public partial class TeleportWorld : MonoBehaviour
{
    static readonly int s_tag = "tag".GetStableHashCode();
    static readonly List<TeleportWorld> s_portals = new List<TeleportWorld>();
    ZNetView m_nview;
    string m_localTag = "";
    TeleportWorld m_target;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_portals.Add(this);
        InvokeRepeating(nameof(UpdatePortal), 0.5f, 0.5f);
    }

    void OnDestroy() => s_portals.Remove(this);

    public string GetText() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString(s_tag, "") : m_localTag;
    public void SetText(string text)
    {
        m_localTag = text ?? "";
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(s_tag, m_localTag);
    }

    public bool HaveTarget() => m_target;
    public TeleportWorld GetTarget() => m_target;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePortal()
    {
        string tag = GetText();
        // Pairing happens in this process on a half-second timer. In the game, the server links
        // portals that share a tag and stores the target in each portal's ZDO.
        m_target = tag.Length == 0 ? null : s_portals.Find(other => other && other != this && other.GetText() == tag);
    }
}

/// <summary>A boat; players stand on its deck within its radius.</summary>
public partial class Ship : MonoBehaviour
{
    static readonly List<Ship> s_ships = new List<Ship>();
    public float m_deckRadius = 3f;

    void Awake() => s_ships.Add(this);
    void OnDestroy() => s_ships.Remove(this);

    /// <summary>
    /// The ship is found here by horizontal distance and height. The game takes it from the body
    /// the player is standing on.
    /// </summary>
    public static Ship GetShipAt(Vector3 point) => s_ships.Find(ship => ship && Utils.DistanceXZ(ship.transform.position, point) <= ship.m_deckRadius && Mathf.Abs(point.y - ship.transform.position.y) < 3f);
}

public partial interface IDoodadController
{
    Component GetControlledComponent();
    Vector3 GetPosition();
    bool IsValid();
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    void OnUseStop(Player player);
}
