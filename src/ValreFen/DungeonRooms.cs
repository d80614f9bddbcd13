/*
 * Lets the server override room counts for dungeons built with the Dungeon algorithm. Bind creates
 * general settings and per-type sections for three dungeon prefabs, seeding defaults from an older
 * config read through LegacyConfig. Targets picks the pair that applies to a prefab. The Generate
 * patch swaps that pair into the generator's min and max rooms for the call and restores the
 * previous values afterwards.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValreFen;

internal static class DungeonRooms
{
    internal const string OriginalId = "digitalroot.mods.maxdungeonrooms";
    /// <summary>
    /// Lookups ignore case on the prefab name.
    /// </summary>
    private static readonly Dictionary<string, (ConfigEntry<bool> Enabled, ConfigEntry<int> Minimum,
        ConfigEntry<int> Attempts)> Overrides = new(StringComparer.OrdinalIgnoreCase);

    internal static ConfigEntry<bool> Enabled;
    private static ConfigEntry<bool> legacyDungeonTypes;
    private static ConfigEntry<int> minimum;
    private static ConfigEntry<int> attempts;

    internal static void Bind(ConfigFile config)
    {
        LegacyConfig previous = new(OriginalId);
        // Clamps the seeded value into the accepted range, so a legacy 150 becomes 120, and -5
        // becomes 0 for a minimum of 0.
        ConfigEntry<int> Rooms(string section, string key, int value, int minimum) =>
            config.Bind(section, key, Math.Clamp(value, minimum, 120),
                new ConfigDescription("Room target or placement attempts.", new AcceptableValueRange<int>(minimum, 120)));
        // Each type's override is off unless the legacy file enabled it. max is that type's
        // default maximum room target.
        void Add(string prefab, string label, string oldSection, string oldLabel, int max)
        {
            string section = "Dungeons." + label;
            Overrides[prefab] = (config.Bind(section, "Enabled", previous.Read(oldSection,
                "Enable " + oldLabel + " Override", false), "Use these settings for this dungeon type."),
                Rooms(section, "MinimumRoomTarget", previous.Read(oldSection, oldLabel + " Min Rooms", 20), 0),
                Rooms(section, "MaximumRoomTarget", previous.Read(oldSection, oldLabel + " Max Rooms", max), 1));
        }

        // Both general switches default on only when a legacy config was found.
        Enabled = config.Bind("Dungeons", "Enabled", previous.Found,
            "Configure room counts for newly generated dungeons.");
        legacyDungeonTypes = config.Bind("Dungeons", "OriginalDungeonTypesOnly", previous.Found,
            "Apply the general settings only to forest crypts, sunken crypts and caves, matching Max Dungeon Rooms.");
        minimum = Rooms("Dungeons", "MinimumRoomTarget", previous.Read("1. General", "Min Rooms", 20), 0);
        // Bound under MaximumRoomTarget, this value ends up in m_maxRooms.
        attempts = Rooms("Dungeons", "MaximumRoomTarget", previous.Read("1. General", "Max Rooms", 40), 1);
        Add("DG_ForestCrypt", "ForestCrypt", "2. Forest Crypt Overrides", "Forest Crypt", 40);
        Add("DG_SunkenCrypt", "SunkenCrypt", "3. Sunken Crypt Overrides", "Sunken Crypt", 30);
        Add("DG_Cave", "Cave", "4. Cave Overrides", "Cave", 40);
    }

    /// <summary>
    /// A listed prefab with its override enabled uses its own pair. A listed prefab with the
    /// override off uses the general pair. An unlisted prefab gets null when
    /// OriginalDungeonTypesOnly is set, otherwise the general pair.
    /// </summary>
    internal static (int Minimum, int Attempts)? Targets(string prefab)
    {
        return Overrides.TryGetValue(prefab, out var value) ?
            value.Enabled.Value ? (value.Minimum.Value, value.Attempts.Value) : (minimum.Value, attempts.Value) :
            legacyDungeonTypes.Value ? null : (minimum.Value, attempts.Value);
    }

    [HarmonyPatch(typeof(DungeonGenerator), nameof(DungeonGenerator.Generate),
        new Type[] { typeof(int), typeof(ZoneSystem.SpawnMode) })]
    internal static class GeneratePatch
    {
        private static void Prefix(DungeonGenerator __instance, ZoneSystem.SpawnMode mode,
            out (int Minimum, int Attempts)? __state)
        {
            __state = null;
            // Leaves generation untouched on clients, in client spawn mode, for non-Dungeon
            // algorithms, or when Targets returns null.
            if (!Enabled.Value || !ZNet.instance || !ZNet.instance.IsServer() ||
                mode == ZoneSystem.SpawnMode.Client || __instance.m_algorithm !=
                DungeonGenerator.Algorithm.Dungeon ||
                Targets(Utils.GetPrefabName(__instance.gameObject)) is not (var minimumRooms, var maximumRooms)) return;

            // Saves the generator's own values. A null state means nothing was changed.
            __state = (__instance.m_minRooms, __instance.m_maxRooms);
            __instance.m_minRooms = minimumRooms;
            __instance.m_maxRooms = maximumRooms;
        }

        // Finalizers run even when Generate throws, so the generator always gets its previous room
        // counts back.
        private static void Finalizer(DungeonGenerator __instance, (int Minimum, int Attempts)? __state)
        {
            if (__state.HasValue) (__instance.m_minRooms, __instance.m_maxRooms) = __state.Value;
        }
    }
}
