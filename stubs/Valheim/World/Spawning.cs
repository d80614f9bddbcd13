// Stand-in for Valheim's creature spawning: SpawnSystem, CreatureSpawner, SpawnArea, TriggerSpawner and the
// direct spawners (SpawnPrefab, SpawnOnDamaged, PersistentEventSystem). Each instantiates its prefab and sets the level.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Random = UnityEngine.Random;
using Object = UnityEngine.Object;

public partial class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

/// <summary>Spawns the world's creatures around the local player in its zone: each rule gets a chance per interval
/// passed, in its biome, time of day and altitude, up to its cap of living instances.</summary>
public partial class SpawnSystem
{
    [Serializable]
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome = Heightmap.Biome.All;
        public string m_requiredGlobalKey = "";
        public float m_minDistanceFromCenter;
        public float m_maxDistanceFromCenter;
        public bool m_inForest = true;
        public bool m_outsideForest = true;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public float m_spawnInterval = 100f;
        public float m_spawnChance = 100f;
        public bool m_spawnAtDay = true;
        public bool m_spawnAtNight = true;
        public int m_maxSpawned = 1;
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public float m_groupRadius = 3f;
        public float m_spawnDistance = 10f;
        public float m_spawnRadiusMin;
        public float m_spawnRadiusMax;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
        public bool m_huntPlayer;

        public SpawnData Clone() => (SpawnData)MemberwiseClone();
    }

    static readonly List<SpawnSystem> m_instances = new List<SpawnSystem>();
    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();
    public float m_levelupChance = 10f;
    ZNetView m_nview;

    void Awake()
    {
        m_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_spawnLists.Count == 0) m_spawnLists.AddRange(FindObjectsOfType<SpawnSystemList>(true));
        InvokeRepeating(nameof(UpdateSpawning), 10f, 4f);
    }

    void OnDestroy() => m_instances.Remove(this);

    void UpdateSpawning()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || !Player.m_localPlayer || !ZNet.instance ||
            ZoneSystem.GetZone(Player.m_localPlayer.transform.position) != ZoneSystem.GetZone(transform.position)) return;
        DateTime time = ZNet.instance.GetTime();
        foreach (SpawnSystemList list in m_spawnLists) if (list) UpdateSpawnList(list.m_spawners, time, false);
        List<SpawnData> events = RandEventSystem.instance ? RandEventSystem.instance.GetCurrentSpawners() : null;
        if (events != null) UpdateSpawnList(events, time, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSpawnList(List<SpawnData> spawners, DateTime currentTime, bool eventSpawners)
    {
        string prefix = eventSpawners ? "e_" : "b_";
        int index = 0;
        foreach (SpawnData spawnData in spawners)
        {
            index++;
            if (!spawnData.m_enabled || !spawnData.m_prefab || !CanSpawnNow(spawnData, eventSpawners)) continue;
            int key = (prefix + spawnData.m_prefab.name + index).GetStableHashCode();
            long last = m_nview.GetZDO().GetLong(key, 0L);
            if (last == 0L) { m_nview.GetZDO().Set(key, currentTime.Ticks); continue; }
            double elapsed = (currentTime - new DateTime(last)).TotalSeconds;
            int passes = elapsed <= 0.0 ? 0 : (int)Math.Min(elapsed / Math.Max(spawnData.m_spawnInterval, 1f), 1000.0);
            int chances = spawnData.m_maxSpawned > 0 ? Math.Min(passes, spawnData.m_maxSpawned) : passes;
            if (chances <= 0) continue;
            m_nview.GetZDO().Set(key, currentTime.Ticks);
            Player player = Player.m_localPlayer;
            int instances = GetNrOfInstances(spawnData.m_prefab, player.transform.position, 80f, eventSpawners, false);
            int spawnedThisPass = 0;
            for (int i = 0; i < chances; i++)
            {
                if (Random.Range(0f, 100f) > spawnData.m_spawnChance) continue;
                if (spawnData.m_maxSpawned > 0 && instances + spawnedThisPass >= spawnData.m_maxSpawned) break;
                if (!FindSpawnPoint(spawnData, player.transform.position, out Vector3 spawnPoint) || !IsSpawnPointGood(spawnData, ref spawnPoint)) continue;
                int available = spawnData.m_maxSpawned > 0 ? spawnData.m_maxSpawned - instances : int.MaxValue;
                int groupSize = Mathf.Min(Random.Range(spawnData.m_groupSizeMin, spawnData.m_groupSizeMax + 1), available);
                for (int g = 0; g < groupSize; g++)
                {
                    Vector2 offset = Random.insideUnitCircle * spawnData.m_groupRadius;
                    Vector3 point = g == 0 ? spawnPoint : spawnPoint + new Vector3(offset.x, 0f, offset.y);
                    point.y = GroundHeight(point);
                    Spawn(spawnData, point, eventSpawners);
                    spawnedThisPass++;
                }
            }
        }
    }

    static float GroundHeight(Vector3 point) => ZoneSystem.instance ? ZoneSystem.instance.GetGroundHeight(point) : point.y;

    bool CanSpawnNow(SpawnData spawn, bool eventSpawners)
    {
        bool day = EnvMan.IsDaylight();
        if (day && !spawn.m_spawnAtDay || !day && !spawn.m_spawnAtNight) return false;
        return eventSpawners || string.IsNullOrEmpty(spawn.m_requiredGlobalKey) || ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(spawn.m_requiredGlobalKey);
    }

    /// <summary>
    /// This stub always returns true: it picks a point on the ring between the rule's spawn radii
    /// (40 to 80 when they are unset) and sets it to ground height, with no further test. Valheim's
    /// spawn system tries several candidate points and can report that none was found.
    /// </summary>
    static bool FindSpawnPoint(SpawnData spawn, Vector3 center, out Vector3 point)
    {
        float min = spawn.m_spawnRadiusMin > 0f ? spawn.m_spawnRadiusMin : 40f;
        float max = spawn.m_spawnRadiusMax > 0f ? spawn.m_spawnRadiusMax : 80f;
        Vector2 dir = Random.insideUnitCircle.normalized;
        if (dir.sqrMagnitude < 0.5f) dir = Vector2.right;
        point = center + new Vector3(dir.x, 0f, dir.y) * Random.Range(min, max);
        point.y = GroundHeight(point);
        return true;
    }

    /// <summary>The point must lie in the rule's biome, distance from the world centre, altitude and forest cover.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsSpawnPointGood(SpawnData spawn, ref Vector3 spawnPoint)
    {
        // These tests are all this stub makes. Valheim's own check also weighs things such as
        // ground tilt, ocean depth and player bases, so points rejected in the game can pass here.
        if ((WorldGenerator.instance.GetBiome(spawnPoint) & spawn.m_biome) == Heightmap.Biome.None) return false;
        float fromCenter = new Vector2(spawnPoint.x, spawnPoint.z).magnitude;
        if (fromCenter < spawn.m_minDistanceFromCenter || spawn.m_maxDistanceFromCenter > 0f && fromCenter > spawn.m_maxDistanceFromCenter) return false;
        float altitude = spawnPoint.y - (ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : 30f);
        if (altitude < spawn.m_minAltitude || altitude > spawn.m_maxAltitude) return false;
        bool forest = WorldGenerator.InForest(spawnPoint);
        if (forest && !spawn.m_inForest || !forest && !spawn.m_outsideForest) return false;
        Player near = Player.GetClosestPlayer(spawnPoint, spawn.m_spawnDistance);
        return !near;
    }

    /// <summary>Creates one creature of the rule at the point, at a level rolled from the rule's range.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        GameObject spawned = Object.Instantiate(critter.m_prefab, spawnPoint, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
        BaseAI ai = spawned.GetComponent<BaseAI>();
        if (ai && critter.m_huntPlayer) ai.SetHuntPlayer(true);
        Character character = spawned.GetComponent<Character>();
        ItemDrop fish = spawned.GetComponent<ItemDrop>();
        if (!character && !fish) return;
        int level = critter.m_minLevel;
        while (level < critter.m_maxLevel && Random.Range(0f, 100f) <= m_levelupChance) level++;
        if (level <= 1) return;
        if (character) character.SetLevel(level);
        else fish.SetQuality(level);
    }

    /// <summary>Counts living creatures of the prefab within range of the centre.</summary>
    public static int GetNrOfInstances(GameObject prefab, Vector3 center, float maxRange, bool eventCreaturesOnly = false, bool procreationOnly = false)
    {
        string name = prefab.name;
        int count = 0;
        foreach (Character character in Character.GetAllCharacters())
            if (character && !character.IsDead() && Utils.GetPrefabName(character.gameObject) == name &&
                (maxRange <= 0f || Vector3.Distance(character.transform.position, center) <= maxRange)) count++;
        return count;
    }
}

/// <summary>Keeps one creature alive at its spot, respawning it after the respawn time.</summary>
public partial class CreatureSpawner
{
    public class Group : HashSet<CreatureSpawner>
    {
        public void CountSpawns(out int spawnedNow)
        {
            spawnedNow = 0;
            foreach (CreatureSpawner spawner in this) if (spawner && spawner.SpawnedCreatureStillExists()) spawnedNow++;
        }
    }

    static readonly List<CreatureSpawner> m_creatureSpawners = new List<CreatureSpawner>();

    public GameObject m_creaturePrefab;
    public int m_minLevel = 1;
    public int m_maxLevel = 1;
    public float m_levelupChance = 10f;
    public float m_respawnTimeMinuts = 20f;
    public float m_triggerDistance = 60f;
    public bool m_spawnAtDay = true;
    public bool m_spawnAtNight = true;
    public bool m_wakeUpAnimation;
    public bool m_setPatrolSpawnPoint;
    public int m_spawnGroupID;
    public float m_spawnGroupRadius;
    public int m_maxGroupSpawned = 1;
    public EffectList m_spawnEffects = new EffectList();
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_creatureSpawners.Add(this);
        InvokeRepeating(nameof(UpdateSpawner), Random.Range(3f, 5f), 5f);
    }

    void OnDestroy() => m_creatureSpawners.Remove(this);

    void UpdateSpawner()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || !m_creaturePrefab || !ZNet.instance) return;
        ZDO zdo = m_nview.GetZDO();
        if (SpawnedCreatureStillExists())
        {
            zdo.Set(ZDOVars.s_aliveTime, ZNet.instance.GetTime().Ticks);
            return;
        }
        long alive = zdo.GetLong(ZDOVars.s_aliveTime, 0L);
        if (alive != 0L && (m_respawnTimeMinuts <= 0f || (ZNet.instance.GetTime() - new DateTime(alive)).TotalMinutes < m_respawnTimeMinuts)) return;
        bool day = EnvMan.IsDaylight();
        if (day && !m_spawnAtDay || !day && !m_spawnAtNight || !Player.GetClosestPlayer(transform.position, m_triggerDistance)) return;
        if (m_spawnGroupID != 0)
        {
            GetGroup().CountSpawns(out int spawnedNow);
            if (spawnedNow >= m_maxGroupSpawned) return;
        }
        Spawn();
    }

    Group GetGroup()
    {
        var group = new Group();
        foreach (CreatureSpawner other in m_creatureSpawners)
            if (other && other.m_spawnGroupID == m_spawnGroupID && Vector3.Distance(other.transform.position, transform.position) <= m_spawnGroupRadius) group.Add(other);
        group.Add(this);
        return group;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SpawnedCreatureStillExists()
    {
        if (!m_nview || !m_nview.IsValid()) return false;
        ZDOID spawned = m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned);
        return !spawned.IsNone() && ZDOMan.instance.GetZDO(spawned) != null;
    }

    /// <summary>Creates the creature at the spawner, levels it and links it to the spawner.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZNetView Spawn()
    {
        GameObject spawned = Object.Instantiate(m_creaturePrefab, transform.position, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
        ZNetView view = spawned.GetComponent<ZNetView>();
        if (m_wakeUpAnimation) spawned.GetComponent<ZSyncAnimation>()?.SetBool("wakeup", true);
        BaseAI ai = spawned.GetComponent<BaseAI>();
        if (ai && m_setPatrolSpawnPoint) ai.SetPatrolPoint();
        Character character = spawned.GetComponent<Character>();
        if (character)
        {
            int level = m_minLevel;
            while (level < m_maxLevel && Random.Range(0f, 100f) <= m_levelupChance) level++;
            if (level > 1) character.SetLevel(level);
        }
        if (view && view.IsValid() && m_nview && m_nview.IsValid())
        {
            m_nview.GetZDO().SetConnection(ZDOExtraData.ConnectionType.Spawned, view.GetZDO().m_uid);
            m_nview.GetZDO().Set(ZDOVars.s_aliveTime, ZNet.instance.GetTime().Ticks);
        }
        SpawnEffect(spawned);
        return view;
    }

    void SpawnEffect(GameObject spawnedObject)
    {
        Character character = spawnedObject.GetComponent<Character>();
        m_spawnEffects.Create(character ? character.GetCenterPoint() : spawnedObject.transform.position, Quaternion.identity);
    }
}

/// <summary>A spawner that keeps up to m_maxNear creatures near it and m_maxTotal in its far radius.</summary>
public partial class SpawnArea
{
    [Serializable]
    public class SpawnData
    {
        public GameObject m_prefab;
        public float m_weight = 1f;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
    }

    public List<SpawnData> m_prefabs = new List<SpawnData>();
    public float m_levelupChance = 15f;
    public float m_spawnIntervalSec = 30f;
    public float m_triggerDistance = 256f;
    public bool m_setPatrolSpawnPoint = true;
    public float m_spawnRadius = 2f;
    public float m_nearRadius = 10f;
    public float m_farRadius = 1000f;
    public int m_maxNear = 3;
    public int m_maxTotal = 20;
    public EffectList m_spawnEffects = new EffectList();
    ZNetView m_nview;
    float m_spawnTimer;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating(nameof(UpdateSpawn), 2f, 2f);
    }

    void UpdateSpawn()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || !Player.GetClosestPlayer(transform.position, m_triggerDistance)) return;
        m_spawnTimer += 2f;
        if (m_spawnTimer < m_spawnIntervalSec) return;
        m_spawnTimer = 0f;
        SpawnOne();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SpawnOne()
    {
        GetInstances(out int near, out int total);
        if (near >= m_maxNear || total >= m_maxTotal) return false;
        SpawnData data = SelectWeightedPrefab();
        if (data == null || !FindSpawnPoint(data.m_prefab, out Vector3 point)) return false;
        GameObject spawned = Object.Instantiate(data.m_prefab, point, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
        if (m_setPatrolSpawnPoint) spawned.GetComponent<BaseAI>()?.SetPatrolPoint();
        Character character = spawned.GetComponent<Character>();
        if (character)
        {
            int level = data.m_minLevel;
            while (level < data.m_maxLevel && Random.Range(0f, 100f) <= m_levelupChance) level++;
            if (level > 1) character.SetLevel(level);
            m_spawnEffects.Create(character.GetCenterPoint(), Quaternion.identity);
        }
        return true;
    }

    SpawnData SelectWeightedPrefab()
    {
        float total = 0f;
        foreach (SpawnData data in m_prefabs) if (data.m_prefab) total += data.m_weight;
        float roll = Random.Range(0f, total);
        foreach (SpawnData data in m_prefabs)
        {
            if (!data.m_prefab) continue;
            if ((roll -= data.m_weight) <= 0f) return data;
        }
        return null;
    }

    /// <summary>
    /// This stub always returns true, with a random point inside m_spawnRadius dropped to ground
    /// height and no obstacle or ground test. Valheim's SpawnArea tries several points and can fail
    /// to find one.
    /// </summary>
    bool FindSpawnPoint(GameObject prefab, out Vector3 point)
    {
        Vector2 offset = Random.insideUnitCircle * m_spawnRadius;
        point = transform.position + new Vector3(offset.x, 0f, offset.y);
        if (ZoneSystem.instance) point.y = ZoneSystem.instance.GetGroundHeight(point);
        return true;
    }

    void GetInstances(out int near, out int total)
    {
        near = total = 0;
        foreach (Character character in Character.GetAllCharacters())
        {
            if (!character || character.IsDead()) continue;
            string name = Utils.GetPrefabName(character.gameObject);
            if (!m_prefabs.Exists(data => data.m_prefab && data.m_prefab.name == name)) continue;
            float distance = Vector3.Distance(character.transform.position, transform.position);
            if (distance <= m_nearRadius) near++;
            if (distance <= m_farRadius) total++;
        }
    }
}

/// <summary>Spawns one of its creatures when triggered, up to a cap of living instances in range.</summary>
public partial class TriggerSpawner
{
    static readonly List<TriggerSpawner> m_allSpawners = new List<TriggerSpawner>();

    public GameObject[] m_creaturePrefabs = new GameObject[0];
    public int m_maxSpawned = 4;
    public float m_maxSpawnedRange = 30f;
    public float m_maxExtraPerPlayer;
    public bool m_useSpawnerRotation;
    public bool m_setPatrolSpawnPoint;
    public bool m_setHuntPlayer;
    public int m_minLevel = 1;
    public int m_maxLevel = 1;
    public float m_levelupChance = 10f;
    public float m_spawnChance = 100f;
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_allSpawners.Add(this);
    }

    void OnDestroy() => m_allSpawners.Remove(this);

    public static void TriggerAllInRange(Vector3 p, float range)
    {
        foreach (TriggerSpawner spawner in m_allSpawners.ToArray())
            if (spawner && Vector3.Distance(spawner.transform.position, p) <= range) spawner.Trigger();
    }

    void Trigger()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || m_creaturePrefabs.Length == 0) return;
        if (Random.Range(0f, 100f) <= m_spawnChance) Spawn();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn()
    {
        GameObject prefab = m_creaturePrefabs[Random.Range(0, m_creaturePrefabs.Length)];
        int cap = m_maxSpawned;
        if (cap > 0)
        {
            int limit = cap + (int)(m_maxExtraPerPlayer * Game.instance.GetPlayerDifficulty(transform.position));
            if (SpawnSystem.GetNrOfInstances(prefab, transform.position, m_maxSpawnedRange, false, false) >= limit) return;
        }
        Quaternion rotation = m_useSpawnerRotation ? transform.rotation : Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
        GameObject spawned = Object.Instantiate(prefab, transform.position, rotation);
        BaseAI ai = spawned.GetComponent<BaseAI>();
        if (ai)
        {
            if (m_setPatrolSpawnPoint) ai.SetPatrolPoint();
            if (m_setHuntPlayer) ai.SetHuntPlayer(true);
        }
        Character character = spawned.GetComponent<Character>();
        if (!character) return;
        int level = m_minLevel;
        while (level < m_maxLevel && Random.Range(0f, 100f) <= m_levelupChance) level++;
        if (level > 1) character.SetLevel(level);
    }
}

/// <summary>Spawns its prefab once where it stands.</summary>
public partial class SpawnPrefab : MonoBehaviour
{
    public GameObject m_prefab;
    ZNetView m_nview;
    static readonly int s_spawned = "spawned".GetStableHashCode();

    void Start()
    {
        m_nview = GetComponentInParent<ZNetView>();
        TrySpawn();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TrySpawn()
    {
        if (!m_prefab || !m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || m_nview.GetZDO().GetBool(s_spawned)) return;
        Object.Instantiate(m_prefab, transform.position, transform.rotation);
        m_nview.GetZDO().Set(s_spawned, true);
    }
}

/// <summary>Spawns its prefab each time the object is damaged.</summary>
public partial class SpawnOnDamaged : MonoBehaviour
{
    public GameObject m_spawnOnDamage;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDamaged()
    {
        if (m_spawnOnDamage) Object.Instantiate(m_spawnOnDamage, transform.position, Quaternion.identity);
    }
}

public partial class PersistentEventSystem : MonoBehaviour
{
    [Serializable]
    public class ObjectSpawnSettings
    {
        public GameObject m_prefab;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject Create(Vector3 position) => m_prefab ? Object.Instantiate(m_prefab, position, Quaternion.identity) : null;
    }
}

public partial class ZSyncAnimation : MonoBehaviour
{
    readonly Dictionary<string, bool> m_bools = new Dictionary<string, bool>();
    /// <summary>
    /// In this stub the value is only kept in a local dictionary. In Valheim it sets the Animator
    /// parameter and syncs the value to other clients through the object's ZDO.
    /// </summary>
    public void SetBool(string name, bool value) => m_bools[name] = value;
    public bool GetBool(string name) => m_bools.TryGetValue(name, out bool value) && value;
}
