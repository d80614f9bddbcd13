/*
 * Adds wooded Meadows spawns and tunes early-game threats through Harmony patches. Apply binds the
 * settings and installs every patch. When a spawn system wakes, Register appends patrol, roaming
 * and lair rules to its base list. UpdatePatrol then retunes the Greydwarf patrol on each list
 * update according to the Eikthyr global key. Border rules only pass spawn-point checks near a
 * Meadows/Black Forest edge. Eikthyr and Elder raids centred in the Meadows get rescaled clones of
 * their spawn data. Before Eikthyr, listed wild creatures in the Meadows fear fire only for the
 * length of one AI update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.AlriRio
{
  internal static class MeadowEncounters
  {
    private const string RulePrefix = "Gunnr Meadows: ";
    /// <summary>
    /// Starts with RulePrefix, so IsPatrolRule also matches border rules.
    /// </summary>
    private const string BorderPrefix = "Gunnr Meadows: Border ";
    private const string EikthyrDefeated = "defeated_eikthyr";
    private static ConfigEntry<bool> enabled;
    private static ConfigEntry<int> earlyPatrolSize;
    private static ConfigEntry<int> laterPatrolSize;
    private static ConfigEntry<bool> raidProgression;
    private static ConfigEntry<int> earlyRaidPercent;
    private static ConfigEntry<int> laterRaidPercent;
    private static ConfigEntry<bool> earlyFire;
    private static ConfigEntry<bool> borderEnabled;
    private static ConfigEntry<float> borderWidth;
    /// <summary>
    /// Stable name hashes, compared with the prefab hash stored in each creature's ZDO.
    /// </summary>
    private static readonly HashSet<int> EarlyCreatures = new[]
    {
      "Greyling", "Greydwarf", "Boar", "Neck"
    }.Select(name => StringExtensionMethods.GetStableHashCode(name)).ToHashSet();
    /// <summary>
    /// Maps a spawn list instance to its patrol rule without keeping the list alive.
    /// </summary>
    private static readonly ConditionalWeakTable<List<SpawnSystem.SpawnData>, SpawnSystem.SpawnData> PatrolTables = new();
    /// <summary>
    /// Marks raid clones made by TuneRaid; every value is the shared Tuned object.
    /// </summary>
    private static readonly ConditionalWeakTable<SpawnSystem.SpawnData, object> TunedRaids = new();
    private static readonly object Tuned = new();
    /// <summary>
    /// Eight horizontal unit vectors at 45-degree steps.
    /// </summary>
    private static readonly Vector3[] BorderDirections =
      Enumerable.Range(0, 8).Select(direction => Quaternion.Euler(0.0f, direction * 45.0f, 0.0f) * Vector3.forward).ToArray();

    internal static void Apply(Harmony harmony, ConfigFile config)
    {
      // Both raid percentages accept 25 to 200.
      ConfigEntry<int> BindRaidPercent(string key, int initial, string raid) =>
        config.Bind("Meadows", key, initial, new ConfigDescription(
          $"Group size and living cap for {raid}, as a percentage of its raid settings in the Meadows.",
          new AcceptableValueRange<int>(25, 200)));

      // Register copies this value into m_enabled, so a change reaches only rules created
      // afterwards.
      enabled = config.Bind("Meadows", "BlackForestEnemies", LegacyGunnrConfig.Default("Meadows", "BlackForestEnemies", true), "Add Greydwarf patrols and later Brutes, Shamans, bears, and ghosts to wooded Meadows. Restart after changing.");
      earlyPatrolSize = config.Bind("Meadows", "PatrolSizeBeforeEikthyr", 2, new ConfigDescription("Maximum Greydwarfs in a wooded Meadows patrol before Eikthyr.", new AcceptableValueRange<int>(1, 6)));
      laterPatrolSize = config.Bind("Meadows", "PatrolSizeAfterEikthyr", 3, new ConfigDescription("Maximum Greydwarfs in a wooded Meadows patrol after Eikthyr.", new AcceptableValueRange<int>(1, 6)));
      raidProgression = config.Bind("Meadows", "RaidProgression", true, "Tune group sizes and living caps for the first two native raids when centered in the Meadows.");
      earlyRaidPercent = BindRaidPercent("EikthyrRaidGroupPercent", 75, "Eikthyr's animal raid");
      laterRaidPercent = BindRaidPercent("ElderRaidGroupPercent", 150, "the Elder's Greydwarf raid");
      earlyFire = config.Bind("Meadows", "FireDetersEarlyCreatures", true, "Before Eikthyr falls, wild Greylings, Greydwarfs, boars, and necks in the Meadows back away from lit fires, including during raids.");
      borderEnabled = config.Bind("Meadows", "BorderEncounters", true, "After Eikthyr, add tougher roaming packs along wooded Meadows and Black Forest borders.");
      borderWidth = config.Bind("Meadows", "BorderWidth", 80.0f, new ConfigDescription("Maximum distance in metres to look for the neighboring biome on either side of the border.", new AcceptableValueRange<float>(30.0f, 160.0f)));

      harmony.Patch(AccessTools.Method(typeof(SpawnSystem), "Awake"),
        postfix: new HarmonyMethod(typeof(MeadowEncounters), nameof(Register)));
      harmony.Patch(AccessTools.Method(typeof(SpawnSystem), "UpdateSpawnList"),
        prefix: new HarmonyMethod(typeof(MeadowEncounters), nameof(UpdatePatrol)));
      harmony.Patch(AccessTools.Method(typeof(SpawnSystem), "IsSpawnPointGood"),
        postfix: new HarmonyMethod(typeof(MeadowEncounters), nameof(LimitBorderSpawn)));
      harmony.Patch(AccessTools.Method(typeof(RandEventSystem), "GetCurrentSpawners"),
        postfix: new HarmonyMethod(typeof(MeadowEncounters), nameof(TuneRaid)));
      // The finalizer runs even if UpdateAI throws, so a fear flag set by the prefix is always
      // cleared.
      harmony.Patch(AccessTools.DeclaredMethod(typeof(MonsterAI), "UpdateAI"),
        prefix: new HarmonyMethod(typeof(MeadowEncounters), nameof(ApplyEarlyFireFear)),
        finalizer: new HarmonyMethod(typeof(MeadowEncounters), nameof(RestoreFireFear)));
    }

    internal static bool IsPatrolRule(SpawnSystem.SpawnData rule) => rule.m_name.StartsWith(RulePrefix, StringComparison.Ordinal);

    /// <summary>
    /// True for rules added by Register and for raid clones made by TuneRaid.
    /// </summary>
    internal static bool UsesFixedGroupSizes(SpawnSystem.SpawnData rule) => IsPatrolRule(rule) || TunedRaids.TryGetValue(rule, out _);

    private static void Register(SpawnSystem __instance)
    {
      // Prefab lookups in Add need ZNetScene.
      if (!ZNetScene.instance)
        return;

      var table = __instance.m_spawnLists.FirstOrDefault(list => list != null && list.name == "_SpawnList_base");
      // Skips a base list that already holds these rules, so running Awake again adds no
      // duplicates.
      if (!table || table.m_spawners.Any(IsPatrolRule))
        return;

      // Only this patrol needs no global key. It is recorded so UpdatePatrol can find it by its
      // list.
      var greydwarf = Add("Greydwarf", 200.0f, 240.0f, 35.0f, earlyPatrolSize!.Value, afterEikthyr: false);
      if (greydwarf is not null)
        PatrolTables.Add(table.m_spawners, greydwarf);
      Add("Greydwarf_Elite", 300.0f, 360.0f, 32.0f);
      Add("Greydwarf_Shaman", 300.0f, 360.0f, 32.0f);
      Add("Bjorn", 450.0f, 900.0f, 16.0f, daylight: true);
      Add("Ghost", 360.0f, 650.0f, 22.0f);
      // Arguments after the id are distance, interval, chance, minimum, group size and cap; for
      // example, 3 to 5 Greydwarfs, at most 7 alive.
      AddLair("Greydwarf", 300.0f, 85.0f, 75.0f, 3, 5, 7);
      AddLair("Greydwarf_Elite", 350.0f, 140.0f, 65.0f, 1, 2, 3);
      AddLair("Greydwarf_Shaman", 350.0f, 140.0f, 65.0f, 1, 2, 2);
      AddLair("Troll", 500.0f, 420.0f, 28.0f, 1, 1, 1);

      void AddLair(string id, float distance, float interval, float chance, int minimum, int group, int cap)
      {
        // Lairs are border rules, allowed by day, and require Eikthyr's key by default.
        var spawn = Add(id, distance, interval, chance, group, daylight: true, border: true);
        if (spawn is null)
          return;
        spawn.m_groupSizeMin = minimum;
        spawn.m_maxSpawned = cap;
        spawn.m_groupRadius = 5;
      }

      SpawnSystem.SpawnData Add(string id, float distance, float interval, float chance,
        int group = 1, bool afterEikthyr = true, bool daylight = false, bool border = false)
      {
        var prefab = ZNetScene.instance.GetPrefab(id);
        // A missing prefab is logged and skipped, and the caller gets null.
        if (!prefab)
        {
          ZLog.LogWarning("Gunnr: Meadows spawn prefab " + id + " was unavailable.");
          return null;
        }

        var spawn = new SpawnSystem.SpawnData();
        spawn.m_name = (border ? BorderPrefix : RulePrefix) + id;
        spawn.m_enabled = border ? borderEnabled!.Value : enabled!.Value;
        spawn.m_prefab = prefab;
        spawn.m_biome = border ? (Heightmap.Biome.BlackForest | Heightmap.Biome.Meadows) : Heightmap.Biome.Meadows;
        // An empty key means no global key is required.
        spawn.m_requiredGlobalKey = afterEikthyr ? EikthyrDefeated : string.Empty;
        spawn.m_minDistanceFromCenter = distance;
        // Limited to forested spots.
        spawn.m_inForest = true;
        spawn.m_outsideForest = false;
        spawn.m_minAltitude = 0.2f;
        spawn.m_spawnInterval = interval;
        spawn.m_spawnChance = chance;
        spawn.m_spawnAtDay = daylight;
        spawn.m_spawnAtNight = true;
        // The cap equals the largest group unless a lair overrides it.
        spawn.m_maxSpawned = group;
        spawn.m_groupSizeMin = 1;
        spawn.m_groupSizeMax = group;
        spawn.m_spawnDistance = 30;
        table.m_spawners.Add(spawn);
        return spawn;
      }
    }

    /// <summary>
    /// Only narrows the result: a border rule's passing point fails unless border encounters are on
    /// and the point is near the edge.
    /// </summary>
    private static void LimitBorderSpawn(SpawnSystem.SpawnData spawn, ref Vector3 spawnPoint, ref bool __result)
    {
      if (__result && spawn.m_name.StartsWith(BorderPrefix, StringComparison.Ordinal))
        __result = borderEnabled!.Value && NearBlackForestBorder(spawnPoint);
    }

    private static bool NearBlackForestBorder(Vector3 point)
    {
      var world = WorldGenerator.instance;
      if (world == null)
        return false;

      // Only Meadows and Black Forest points can be near this border; any other biome returns
      // false.
      Heightmap.Biome other = world.GetBiome(point) switch
      {
        Heightmap.Biome.Meadows => Heightmap.Biome.BlackForest,
        Heightmap.Biome.BlackForest => Heightmap.Biome.Meadows,
        _ => (Heightmap.Biome)0
      };
      if (other == 0)
        return false;

      var width = borderWidth!.Value;
      // Samples each direction at full and half width, for example 16 points at 40 m and 80 m for
      // width 80. Any sample in the other biome counts.
      foreach (var direction in BorderDirections)
      {
        if (world.GetBiome(point + direction * width) == other ||
            world.GetBiome(point + direction * (width * 0.5f)) == other)
          return true;
      }
      return false;
    }

    private static void UpdatePatrol(List<SpawnSystem.SpawnData> spawners)
    {
      // Lists Register never recorded are left alone.
      if (!PatrolTables.TryGetValue(spawners, out var greydwarf))
        return;

      var eikthyrDefeated = ZoneSystem.instance.GetGlobalKey(EikthyrDefeated);
      var size = eikthyrDefeated ? laterPatrolSize!.Value : earlyPatrolSize!.Value;
      // Overrides Register's values on every call. After Eikthyr with size 3, the patrol is 2 to 3
      // with a cap of 4, an interval of 165 and a chance of 48. Before Eikthyr with size 2, it is
      // 1 to 2 with a cap of 2, an interval of 240 and a chance of 35.
      greydwarf.m_groupSizeMin = eikthyrDefeated ? Mathf.Min(2, size) : 1;
      greydwarf.m_groupSizeMax = size;
      greydwarf.m_maxSpawned = eikthyrDefeated ? size + 1 : size;
      greydwarf.m_spawnInterval = eikthyrDefeated ? 165.0f : 240.0f;
      greydwarf.m_spawnChance = eikthyrDefeated ? 48.0f : 35.0f;
    }

    private static void TuneRaid(RandEventSystem __instance, ref List<SpawnSystem.SpawnData> __result)
    {
      if (!raidProgression!.Value || __result == null || WorldGenerator.instance == null)
        return;
      var active = __instance.GetActiveEvent();
      // Acts only when the active event is also the current random event.
      if (active == null || active != __instance.GetCurrentRandomEvent())
        return;

      var percent = active.m_name switch
      {
        "army_eikthyr" => earlyRaidPercent!.Value,
        "army_theelder" => laterRaidPercent!.Value,
        _ => 0
      };
      if (percent == 0 || WorldGenerator.instance.GetBiome(active.m_pos) != Heightmap.Biome.Meadows)
        return;

      // Scales clones into a new list, leaving the spawn data in the original result unwritten
      // here.
      var tuned = new List<SpawnSystem.SpawnData>(__result.Count);
      foreach (var source in __result)
      {
        var spawn = source.Clone();
        spawn.m_groupSizeMin = ScaleGroupSize(source.m_groupSizeMin, percent);
        // Keeps the maximum no smaller than the scaled minimum.
        spawn.m_groupSizeMax = Mathf.Max(spawn.m_groupSizeMin, ScaleGroupSize(source.m_groupSizeMax, percent));
        // A cap of zero or less is kept as it is.
        spawn.m_maxSpawned = source.m_maxSpawned <= 0 ? source.m_maxSpawned : ScaleGroupSize(source.m_maxSpawned, percent);
        TunedRaids.Add(spawn, Tuned);
        tuned.Add(spawn);
      }
      __result = tuned;
    }

    /// <summary>
    /// Sizes of 1 or less stay 1. Above 100 percent the result rounds up, otherwise down, and is
    /// never below 1. So 5 at 75 gives 3, 5 at 150 gives 8, and 2 at 25 gives 1.
    /// </summary>
    private static int ScaleGroupSize(int size, int percent)
    {
      if (size <= 1)
        return 1;
      var scaled = size * (percent / 100.0f);
      return Mathf.Max(1, percent > 100 ? Mathf.CeilToInt(scaled) : Mathf.FloorToInt(scaled));
    }

    /// <summary>
    /// Sets fear only for an owned, untamed early creature in the Meadows that isn't already
    /// afraid, while Eikthyr's key is unset. __state records whether this call set it.
    /// </summary>
    private static void ApplyEarlyFireFear(MonsterAI __instance, ZNetView ___m_nview, Character ___m_character, out bool __state)
    {
      __state = false;
      if (!earlyFire!.Value || __instance.m_afraidOfFire || !___m_nview || !___m_nview.IsValid() || !___m_nview.IsOwner() ||
          !EarlyCreatures.Contains(___m_nview.GetZDO().GetPrefab()) || !___m_character || ___m_character.IsTamed() ||
          !ZoneSystem.instance || ZoneSystem.instance.GetGlobalKey(EikthyrDefeated) != false ||
          Heightmap.FindBiome(__instance.transform.position) != Heightmap.Biome.Meadows)
        return;

      __state = true;
      __instance.m_afraidOfFire = true;
    }

    /// <summary>
    /// Clears only a flag that the prefix set, so creatures that are afraid of fire by default keep
    /// their fear.
    /// </summary>
    private static void RestoreFireFear(MonsterAI __instance, bool __state)
    {
      if (__state)
        __instance.m_afraidOfFire = false;
    }
  }
}
