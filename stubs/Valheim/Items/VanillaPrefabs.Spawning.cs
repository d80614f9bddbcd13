// Stand-in for Valheim's vanilla creatures, spawners, zone control, spawn list, raids, caves and dungeon locations.
using System.Collections.Generic;
using SoftReferenceableAssets;
using UnityEngine;

static partial class VanillaPrefabs
{
    static readonly List<ZoneSystem.ZoneLocation> locations = new List<ZoneSystem.ZoneLocation>();
    static readonly List<RandomEvent> raids = new List<RandomEvent>();

    /// <summary>The world's location table (ZoneSystem's m_locations).</summary>
    internal static IEnumerable<ZoneSystem.ZoneLocation> Locations { get { Build(); return locations; } }
    /// <summary>The raids of RandEventSystem's m_events.</summary>
    internal static IEnumerable<RandomEvent> Raids { get { Build(); return raids.ConvertAll(r => r.Clone()); } }

    // creature, faction, health, boss, drop
    static readonly (string Name, Character.Faction Faction, float Health, bool Boss, string Drop)[] CreatureTable =
    {
        ("Boar", Character.Faction.AnimalsVeg, 10f, false, "RawMeat"), ("Neck", Character.Faction.AnimalsVeg, 5f, false, "NeckTail"),
        ("Deer", Character.Faction.AnimalsVeg, 10f, false, "DeerHide"), ("Greyling", Character.Faction.ForestMonsters, 20f, false, "Resin"),
        ("Greydwarf", Character.Faction.ForestMonsters, 40f, false, "GreydwarfEye"), ("Greydwarf_Elite", Character.Faction.ForestMonsters, 150f, false, "GreydwarfEye"),
        ("Greydwarf_Shaman", Character.Faction.ForestMonsters, 60f, false, "GreydwarfEye"), ("Troll", Character.Faction.ForestMonsters, 600f, false, "TrollHide"),
        ("Bjorn", Character.Faction.ForestMonsters, 400f, false, "TrophyBjorn"), ("Skeleton", Character.Faction.Undead, 40f, false, "BoneFragments"),
        ("Ghost", Character.Faction.Undead, 60f, false, ""), ("Wolf", Character.Faction.MountainMonsters, 80f, false, "TrophyWolf"),
        ("Dverger", Character.Faction.Dverger, 200f, false, ""), ("Eikthyr", Character.Faction.Boss, 500f, true, "TrophyEikthyr"),
        ("gd_king", Character.Faction.Boss, 2500f, true, "TrophyTheElder"), ("Bonemass", Character.Faction.Boss, 5000f, true, "TrophyBonemass"),
        ("Dragon", Character.Faction.Boss, 7500f, true, "TrophyDragonQueen"), ("GoblinKing", Character.Faction.Boss, 10000f, true, "TrophyGoblinKing"),
        ("SeekerQueen", Character.Faction.Boss, 12500f, true, "TrophySeekerQueen"), ("Fader", Character.Faction.Boss, 15000f, true, "TrophyFader"),
    };

    static partial void BuildSpawning()
    {
        foreach (var row in CreatureTable)
        {
            GameObject go = others[row.Name];
            Humanoid creature = go.GetComponent<Humanoid>();
            creature.m_name = "$enemy_" + row.Name.ToLowerInvariant();
            creature.m_faction = row.Faction;
            creature.m_health = row.Health;
            creature.m_boss = row.Boss;
            // Each creature here gets at most one drop, and it always drops; Valheim's creatures
            // carry several drops, most of them with a chance below one, such as their trophies.
            if (row.Drop != "")
                go.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = items[row.Drop], m_chance = 1f });
            if (row.Name is "Boar" or "Wolf") go.AddComponent<Tameable>();
            if (row.Name == "Deer")
            {
                Object.DestroyImmediate(go.GetComponent<MonsterAI>());
                go.AddComponent<AnimalAI>();
            }
            LevelEffects looks = go.transform.Find("Visual").gameObject.AddComponent<LevelEffects>();
            looks.m_levelSetups.Add(new LevelEffects.LevelSetup { m_scale = 1.1f });
            looks.m_levelSetups.Add(new LevelEffects.LevelSetup { m_scale = 1.2f });
        }
        items["Fish1"].AddComponent<Fish>();

        // The zone's control object: every active zone gets one, with its SpawnSystem.
        Net("_ZoneCtrl").AddComponent<SpawnSystem>();
        SpawnSystemList baseList = Child(root.gameObject, "_SpawnList_base").AddComponent<SpawnSystemList>();
        foreach (var (name, biome, max, group, night) in new[] { ("Greyling", Heightmap.Biome.Meadows, 2, 1, false), ("Boar", Heightmap.Biome.Meadows, 2, 2, false),
            ("Neck", Heightmap.Biome.Meadows, 2, 2, false), ("Deer", Heightmap.Biome.Meadows, 1, 1, false), ("Greydwarf", Heightmap.Biome.BlackForest, 3, 2, false),
            ("Skeleton", Heightmap.Biome.BlackForest, 2, 1, true), ("Troll", Heightmap.Biome.BlackForest, 1, 1, false) })
            baseList.m_spawners.Add(new SpawnSystem.SpawnData
            {
                m_name = name, m_prefab = others[name], m_biome = biome, m_maxSpawned = max, m_groupSizeMin = 1, m_groupSizeMax = group,
                m_spawnInterval = 300f, m_spawnChance = 50f, m_spawnAtDay = !night, m_spawnDistance = 30f,
            });

        // Raids of the first two bosses' progress.
        raids.Add(Raid("army_eikthyr", "$enemy_eikthyr_raid", ("Boar", 2, 4, 4), ("Neck", 2, 3, 4)));
        raids.Add(Raid("army_theelder", "$enemy_theelder_raid", ("Greydwarf", 2, 3, 6), ("Greydwarf_Elite", 1, 1, 2)));

        // Creature spawners that locations hold.
        foreach (var (name, creature) in new[] { ("Spawner_Troll", "Troll"), ("Spawner_Bjorn_sleeping", "Bjorn"), ("Spawner_Greydwarf", "Greydwarf") })
        {
            CreatureSpawner spawner = Net(name).AddComponent<CreatureSpawner>();
            spawner.m_creaturePrefab = others[creature];
            spawner.m_maxLevel = 3;
            spawner.m_respawnTimeMinuts = 60f;
        }

        // Caves: an entrance portal at the ground and the interior 5000 m above it.
        GameObject trollCave = NewLocation("TrollCave02", "$location_trollcave", Heightmap.Biome.BlackForest, 40, 400f);
        GameObject interior = Child(trollCave, "Interior");
        interior.transform.localPosition = new Vector3(0f, 5000f, 0f);
        Portal(trollCave, "Entrance", Vector3.zero, "Enter Troll Cave");
        Portal(interior, "Exit", Vector3.zero, "Exit");
        GameObject random = Child(interior, "RandomTroll");
        random.AddComponent<RandomSpawn>();
        Spawner(random, "Spawner_Troll", new Vector3(6f, 0f, 10f));
        Spawner(interior, "Spawner_Troll", new Vector3(-6f, 0f, 14f));
        Spawner(trollCave, "Spawner_Greydwarf", new Vector3(8f, 0f, 0f));
        GameObject bearCave = NewLocation("BearCave", "$location_bearcave", Heightmap.Biome.BlackForest, 10, 300f);
        GameObject den = Child(bearCave, "Interior");
        den.transform.localPosition = new Vector3(0f, 5000f, 0f);
        Portal(bearCave, "Entrance", Vector3.zero, "Enter Bear Cave");
        Spawner(den, "Spawner_Bjorn_sleeping", new Vector3(0f, 0f, 12f));

        // Dungeons: a location holding a generator that lays out its rooms.
        Dungeon("Crypt2", "DG_ForestCrypt", Heightmap.Biome.BlackForest, 20, 30);
        Dungeon("SunkenCrypt4", "DG_SunkenCrypt", Heightmap.Biome.Swamp, 20, 30);
        Dungeon("MountainCave02", "DG_Cave", Heightmap.Biome.Mountain, 20, 40);
        Dungeon("Mistlands_DvergrTownEntrance1", "DG_DvergrTown", Heightmap.Biome.Mistlands, 20, 30);
    }

    static RandomEvent Raid(string name, string start, params (string Creature, int Min, int Max, int Cap)[] spawns)
    {
        var raid = new RandomEvent { m_name = name, m_startMessage = start, m_endMessage = "$event_end", m_duration = 120f, m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest };
        foreach (var s in spawns)
            raid.m_spawn.Add(new SpawnSystem.SpawnData
            {
                m_name = s.Creature, m_prefab = others[s.Creature], m_groupSizeMin = s.Min, m_groupSizeMax = s.Max, m_maxSpawned = s.Cap,
                m_spawnInterval = 30f, m_spawnChance = 100f, m_huntPlayer = true,
            });
        return raid;
    }

    static GameObject NewLocation(string name, string label, Heightmap.Biome biome, int quantity, float minDistance)
    {
        var go = new GameObject(name);
        go.transform.SetParent(root, false);
        Location location = go.AddComponent<Location>();
        location.m_discoverLabel = label;
        location.m_biome = biome;
        locations.Add(new ZoneSystem.ZoneLocation
        {
            m_prefabName = name,
            m_prefab = new SoftReference<GameObject>(Runtime.Register("Assets/World/Locations/" + name + ".prefab", go)),
            m_biome = biome, m_quantity = quantity, m_minDistance = minDistance, m_minDistanceFromSimilar = 256f, m_group = name,
        });
        return go;
    }

    static void Portal(GameObject parent, string name, Vector3 at, string hover)
    {
        Teleport portal = Child(parent, name).AddComponent<Teleport>();
        portal.transform.localPosition = at;
        // No m_targetPoint is set on these portals in this stub, whereas in Valheim's caves each
        // portal's target point leads to the matching point inside or outside.
        portal.m_hoverText = hover;
        portal.m_enterText = hover;
    }

    static void Spawner(GameObject parent, string prefab, Vector3 at)
    {
        GameObject spawner = Object.Instantiate(others[prefab], parent.transform);
        spawner.name = prefab;
        spawner.transform.localPosition = at;
    }

    static void Dungeon(string location, string generator, Heightmap.Biome biome, int min, int max)
    {
        GameObject site = NewLocation(location, "$location_" + location.ToLowerInvariant(), biome, 50, 300f);
        GameObject dungeon = Child(site, generator);
        dungeon.transform.localPosition = new Vector3(0f, 5000f, 0f);
        DungeonGenerator layout = dungeon.AddComponent<DungeonGenerator>();
        layout.m_algorithm = DungeonGenerator.Algorithm.Dungeon;
        layout.m_minRooms = min;
        layout.m_maxRooms = max;
        foreach (string room in new[] { "entrance", "corridor", "chamber", "stairs" })
        {
            Room part = Child(dungeon, generator + "_" + room).AddComponent<Room>();
            part.m_entrance = room == "entrance";
            part.gameObject.SetActive(false);
            layout.m_rooms.Add(part);
        }
    }
}
