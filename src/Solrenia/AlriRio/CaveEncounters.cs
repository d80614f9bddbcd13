/*
 * Turns a copy of the Troll Cave location into a Meadows Bear Cave, and makes cave residents fixed
 * level-4 single spawns. Apply binds the cave count, hooks Register to Jotunn's vanilla-locations
 * event and installs four Harmony patches on ZoneSystem and CreatureSpawner. Register builds and
 * registers the location; the ZoneSystem.Update postfix later seeds missing caves into an already
 * generated world, and a global key stops that from running again in the same world. The spawner
 * patches configure residents on Awake and raise spawned creatures to level 4. On each update they
 * also make troll spawners sharing a cave yield to the one with the lowest x, then z, position.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using SoftReferenceableAssets;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Solrenia.AlriRio;

internal static class CaveEncounters
{
    internal const string BearCave = "ZALDAREX_BearCave01";
    internal const string BearSpawner = "ZALDAREX_Spawner_BearCave";
    private const string ForestBearCave = "BearCave";
    private const string ForestBearSpawner = "Spawner_Bjorn_sleeping";
    private const string TrollCave = "TrollCave02";
    private const string TrollSpawner = "Spawner_Troll";
    /// <summary>
    /// Global key set once seeding has run for a world, whether or not every missing cave could be
    /// placed.
    /// </summary>
    private const string MigrationKey = "zaldarex_bear_caves_placed";
    private const int ResidentLevel = 4;
    /// <summary>
    /// Stable hashes used as spawn group IDs, so every troll resident shares one group and every
    /// bear resident shares another.
    /// </summary>
    private static readonly int TrollGroup = StringExtensionMethods.GetStableHashCode("ObdeRo_TrollCaveResident");
    private static readonly int BearGroup = StringExtensionMethods.GetStableHashCode("ObdeRo_BearCaveResident");
    /// <summary>
    /// Private vanilla generator that places instances of one location over several frames; it is
    /// run as a coroutine in SeedMissingCaves.
    /// </summary>
    private static readonly MethodInfo GenerateOne = AccessTools.Method(typeof(ZoneSystem), "GenerateLocationsTimeSliced",
        [typeof(ZoneSystem.ZoneLocation), typeof(Stopwatch), typeof(ZPackage)]);
    /// <summary>
    /// Static list of the game's spawners, read with a null target in HasEarlierTrollResident.
    /// </summary>
    private static readonly FieldInfo NativeSpawners = AccessTools.Field(typeof(CreatureSpawner), "m_creatureSpawners");
    private static ConfigEntry<int> count;
    private static ManualLogSource log;
    /// <summary>
    /// ZoneSystem whose seeding coroutine was already started, so the per-frame postfix starts it
    /// only once per instance.
    /// </summary>
    private static ZoneSystem scheduled;

    internal static void Apply(Harmony harmony, ConfigFile config, ManualLogSource logger)
    {
        log = logger;
        count = config.Bind("Caves", "MeadowsBearCaves", 18, new ConfigDescription(
            "Target number of Bear Caves on a new world or when first adding Bear Caves to an existing world. Set to zero to skip new placements.",
            new AcceptableValueRange<int>(0, 80)));
        Jotunn.Managers.ZoneManager.OnVanillaLocationsAvailable += Register;
        harmony.Patch(
            original: AccessTools.Method(typeof(ZoneSystem), nameof(ZoneSystem.Update)),
            postfix: new HarmonyMethod(typeof(CaveEncounters), nameof(PlaceInExistingWorld)));
        harmony.Patch(
            original: AccessTools.Method(typeof(CreatureSpawner), "Awake"),
            postfix: new HarmonyMethod(typeof(CaveEncounters), nameof(ConfigureResident)));
        harmony.Patch(
            original: AccessTools.Method(typeof(CreatureSpawner), "UpdateSpawner"),
            prefix: new HarmonyMethod(typeof(CaveEncounters), nameof(UpdateResident)));
        harmony.Patch(
            original: AccessTools.Method(typeof(CreatureSpawner), nameof(CreatureSpawner.Spawn)),
            postfix: new HarmonyMethod(typeof(CaveEncounters), nameof(FinishSpawn)));
    }

    private static void Register()
    {
        var zones = Jotunn.Managers.ZoneManager.Instance;
        // The event can fire more than once, and a second registration under the same name is
        // skipped.
        if (zones.GetZoneLocation(BearCave) != null)
        {
            return;
        }
        var template = zones.GetZoneLocation(TrollCave);
        var bear = ZNetScene.instance?.GetPrefab("Bjorn");
        if (template == null || !template.m_prefab.IsValid || !bear)
        {
            log.LogWarning("Bear Cave requires the installed Troll Cave and bear prefabs.");
            return;
        }
        // Load and the Release in finally are paired; HoldReferenceTo keeps the asset alive for
        // the cloned container after the template's own load is released.
        template.m_prefab.Load();
        try
        {
            var prefab = zones.CreateLocationContainer(template.m_prefab.Asset);
            prefab.HoldReferenceTo(template.m_prefab);
            prefab.name = BearCave;
            var discovery = prefab.GetComponent<Location>();
            discovery.m_discoverLabel = "Bear Cave";
            discovery.m_biome = Heightmap.Biome.Meadows;
            foreach (var portal in prefab.GetComponentsInChildren<Teleport>(true))
            {
                // Portals at or below 1000 units above the root are treated as the outside
                // entrance; interior parts sit higher, which the spawner test below relies on too.
                if (prefab.transform.InverseTransformPoint(portal.transform.position).y <= 1000f)
                {
                    portal.m_hoverText = "Enter Bear Cave";
                    portal.m_enterText = "Bear Cave";
                }
            }
            var spawners = prefab.GetComponentsInChildren<CreatureSpawner>(true);
            // Only an interior spawner whose branch is active up to the container counts, so
            // disabled variants are never chosen.
            var spawner = spawners.FirstOrDefault(spawner => prefab.transform.InverseTransformPoint(spawner.transform.position).y > 1000f &&
                spawner.gameObject.IsEnabledInheirarcy(prefab));
            if (!spawner)
            {
                UnityEngine.Object.DestroyImmediate(prefab);
                log.LogWarning("The Troll Cave template has no interior resident spawner for Bear Cave.");
                return;
            }
            // Every other spawner is deleted, leaving exactly one resident spawner in the cave.
            foreach (var old in spawners)
            {
                if (old != spawner && old)
                {
                    UnityEngine.Object.DestroyImmediate(old.gameObject);
                }
            }
            var random = spawner.GetComponentInParent<RandomSpawn>(true);
            if (random)
            {
                // Reparenting with world position kept takes the spawner out from under the
                // RandomSpawn object while leaving it where it was.
                spawner.transform.SetParent(random.transform.parent, true);
            }
            spawner.gameObject.name = BearSpawner;
            spawner.m_creaturePrefab = bear;
            Configure(spawner, BearGroup);
            var placement = new Jotunn.Configs.LocationConfig(template)
            {
                Biome = Heightmap.Biome.Meadows,
                BiomeArea = Heightmap.BiomeArea.Everything,
                Quantity = count.Value,
                Group = BearCave,
                MinDistance = 450f,
                MinDistanceFromSimilar = 425f,
                InForest = false
            };
            zones.AddCustomLocation(new Jotunn.Entities.CustomLocation(prefab, null, false, placement));
        }
        finally
        {
            template.m_prefab.Release();
        }
    }

    private static void PlaceInExistingWorld(ZoneSystem __instance)
    {
        if (scheduled == __instance || !__instance.LocationsGenerated || !ZNet.instance || !ZNet.instance.IsServer() ||
            ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected || count.Value == 0 || __instance.GetGlobalKey(MigrationKey))
        {
            return;
        }
        var location = Jotunn.Managers.ZoneManager.Instance.GetZoneLocation(BearCave);
        if (location == null) return;
        scheduled = __instance;
        __instance.StartCoroutine(SeedMissingCaves(__instance, location));
    }

    private static IEnumerator SeedMissingCaves(ZoneSystem zones, ZoneSystem.ZoneLocation location)
    {
        int Count()
        {
            return zones.m_locationInstances.Values.Count(entry => entry.m_location == location);
        }

        var start = Count();
        if (start < location.m_quantity)
        {
            // The nested IEnumerator is yielded so the key is set only after generation finishes.
            // Example: 5 existing caves with quantity 18 runs the generator, and a result of 18
            // logs 13 added.
            yield return GenerateOne.Invoke(zones, [location, Stopwatch.StartNew(), new ZPackage()]) as IEnumerator;
        }
        zones.SetGlobalKey(MigrationKey);
        log.LogInfo($"Bear Caves placed in this world: {Count()} total, {Count() - start} added to unexplored Meadows.");
    }

    internal static bool IsResidentSpawner(CreatureSpawner spawner)
    {
        var name = spawner.gameObject.GetPrefabName();
        if (name == BearSpawner)
        {
            return true;
        }
        // && binds tighter than ||, so any other name, or a position outside an interior, returns
        // false.
        if (name != TrollSpawner && name != ForestBearSpawner || !Character.InInterior(spawner.transform.position))
        {
            return false;
        }
        var location = Location.GetZoneLocation(spawner.transform.position);
        // With no enclosing location the spawner is accepted; otherwise it must sit in its own
        // vanilla cave, Troll Cave for trolls and Bear Cave for sleeping bears.
        return !location || location.gameObject.GetPrefabName() == (name == TrollSpawner ? TrollCave : ForestBearCave);
    }

    private static void ConfigureResident(CreatureSpawner __instance)
    {
        if (IsResidentSpawner(__instance))
        {
            // Both bear spawner names share BearGroup.
            Configure(__instance, __instance.gameObject.GetPrefabName() == TrollSpawner ? TrollGroup : BearGroup);
        }
    }

    private static void Configure(CreatureSpawner spawner, int group)
    {
        // Fixing min and max to 4 makes every spawn exactly level 4; one creature per group inside
        // 24 m stops neighbouring residents from spawning extras.
        spawner.m_minLevel = ResidentLevel;
        spawner.m_maxLevel = ResidentLevel;
        spawner.m_respawnTimeMinuts = 0;
        spawner.m_spawnGroupID = group;
        spawner.m_spawnGroupRadius = 24f;
        spawner.m_maxGroupSpawned = 1;
    }

    private static void UpdateResident(CreatureSpawner __instance, ZNetView ___m_nview)
    {
        // Only the owner of a valid spawner acts, so one peer decides the resident's fate.
        if (!___m_nview || !___m_nview.IsValid() || !___m_nview.IsOwner() || !IsResidentSpawner(__instance))
        {
            return;
        }
        var source = ___m_nview.GetZDO();
        // Continues only while the spawner's ZDO records a Spawned connection.
        if (source.GetConnectionType() != ZDOExtraData.ConnectionType.Spawned)
        {
            return;
        }
        var residentHash = __instance.m_creaturePrefab.name.GetStableHashCode();
        var residentID = ValreFen.WildDifficulty.ReduceOldCavePack(source, residentHash);
        var companion = ZDOMan.instance.GetZDO(residentID);
        // When another troll spawner in the same cave wins the ordering, this spawner's creature
        // is removed instead of levelled.
        if (companion != null && __instance.m_spawnGroupID == TrollGroup && HasEarlierTrollResident(__instance, source))
        {
            ValreFen.WildDifficulty.RemoveCaveCompanion(companion);
            return;
        }
        var resident = ZNetScene.instance.FindInstance(residentID);
        if (resident)
        {
            RaiseResidentLevel(resident.GetComponent<ZNetView>());
        }
    }

    private static bool HasEarlierTrollResident(CreatureSpawner spawner, ZDO source)
    {
        var location = Location.GetZoneLocation(spawner.transform.position);
        if (!location) return false;
        var position = source.GetPosition();
        // Candidates must share the troll group and the location and lie within 48 m, where 2304
        // is 48 squared, twice the 24 m group radius.
        foreach (var other in (List<CreatureSpawner>)NativeSpawners.GetValue(null))
        {
            if (!other || other == spawner || other.m_spawnGroupID != TrollGroup ||
                (other.transform.position - position).sqrMagnitude > 2304f ||
                Location.GetZoneLocation(other.transform.position) != location)
            {
                continue;
            }
            var otherZDO = other.GetComponent<ZNetView>()?.GetZDO();
            if (otherZDO == null) continue;
            var otherPosition = otherZDO.GetPosition();
            // Lower x wins, then lower z on a tie, and the winner must still have a live spawned
            // creature. Example: spawners at x 10 and 12 make the one at 12 give up its troll.
            if ((otherPosition.x < position.x || otherPosition.x == position.x && otherPosition.z < position.z) &&
                ZDOMan.instance.GetZDO(otherZDO.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned)) != null)
            {
                return true;
            }
        }
        return false;
    }

    private static void FinishSpawn(CreatureSpawner __instance, ZNetView __result)
    {
        // Catches residents at the moment they spawn; UpdateResident covers creatures that already
        // exist.
        if (__result && IsResidentSpawner(__instance))
        {
            RaiseResidentLevel(__result);
        }
    }

    private static void RaiseResidentLevel(ZNetView view)
    {
        if (view && view.IsValid() && view.IsOwner() && view.TryGetComponent(out Character resident))
        {
            // Level 2 becomes 4; level 5 not yet levelled by WildDifficulty is set again to 5, so
            // levels are never lowered.
            if (resident.GetLevel() < ResidentLevel || !ValreFen.WildDifficulty.WasLeveled(resident.gameObject))
            {
                ValreFen.WildDifficulty.SetCreatureLevel(resident, view, Mathf.Max(ResidentLevel, resident.GetLevel()));
            }
        }
    }
}

internal static class CaveObjects
{
    /// <summary>
    /// Extension wrapper so calls in this file read as gameObject.GetPrefabName().
    /// </summary>
    internal static string GetPrefabName(this GameObject gameObject) => Utils.GetPrefabName(gameObject);

    /// <summary>
    /// Whether the object and each parent up to the root are active, whatever the root's own state.
    /// </summary>
    internal static bool IsEnabledInheirarcy(this GameObject gameObject, GameObject root)
    {
        // The root itself is never tested, and when root is not an ancestor the loop checks up to
        // the top of the scene hierarchy.
        for (Transform node = gameObject.transform; node != null && node.gameObject != root; node = node.parent)
            if (!node.gameObject.activeSelf) return false;
        return true;
    }
}
