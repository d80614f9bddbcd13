/*
 * Scales the local player's stamina costs by nearby danger, and lowers the cost near threats as
 * bosses are defeated. Bind creates the config entries and parses the creature lists. The Harmony
 * patches then tag which action is running and intercept stamina use and stamina checks through
 * CostFactor. CostFactor relies on ReliefFactor's cached scan in DetectThreats and on BossFactor's
 * progression math. A factor of 0 waives the cost and 1 leaves it unchanged. All state is static:
 * parsed lists, the last scan result with its expiry, and a per-thread current action. Bind must
 * run before any patch or command reads the entries.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace ValreFen;

internal static class Stamina
{
    /// <summary>
    /// Ordered by game progression, and BossFactor depends on that order because it counts defeated
    /// bosses from a biome's index onward. Ocean is absent and handled separately.
    /// </summary>
    private static readonly (Heightmap.Biome Biome, GlobalKeys Boss)[] milestones =
    {
        (Heightmap.Biome.Meadows, GlobalKeys.defeated_eikthyr), (Heightmap.Biome.BlackForest, GlobalKeys.defeated_gdking),
        (Heightmap.Biome.Swamp, GlobalKeys.defeated_bonemass), (Heightmap.Biome.Mountain, GlobalKeys.defeated_dragon),
        (Heightmap.Biome.Plains, GlobalKeys.defeated_goblinking), (Heightmap.Biome.Mistlands, GlobalKeys.defeated_queen),
        (Heightmap.Biome.AshLands, GlobalKeys.defeated_fader), (Heightmap.Biome.DeepNorth, GlobalKeys.defeated_serpent)
    };

    /// <summary>
    /// Filled by Biome only for the milestone biomes plus Ocean. Any other biome falls back to
    /// baseRadius and counts as enabled.
    /// </summary>
    private static readonly Dictionary<Heightmap.Biome, ConfigEntry<float>> biomeRadii = new();
    private static readonly Dictionary<Heightmap.Biome, ConfigEntry<bool>> biomeEnabled = new();
    private static readonly Dictionary<string, ConfigEntry<float>> specialRadii = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Rebuilt by Rules from radiusList. Case-insensitive keys let one entry match either a prefab
    /// name or a localized display name.
    /// </summary>
    private static readonly Dictionary<string, float> configuredRadii = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> forcedThreats = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> ignoredCreatures = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Looked up by prefab name only, unlike the ignored list, which also matches display names.
    /// </summary>
    private static readonly Dictionary<string, ConfigEntry<bool>> quickIgnores = new(StringComparer.OrdinalIgnoreCase);
    internal const string OriginalId = "com.sampleauthor.trolltoll";
    internal static IReadOnlyList<(Heightmap.Biome Biome, GlobalKeys Boss)> BossMilestones => milestones;
    internal static ConfigEntry<bool> Enabled = null!;
    internal static bool Active;
    private static ConfigEntry<bool> requireAlert = null!, protectRaids = null!, protectPvp = null!, bossRelief = null!, oceanRelief = null!, includePassive = null!, allowSwimming = null!, allowEncumbered = null!;
    private static ConfigEntry<bool> multiplayer = null!, broadDiscount = null!, discountSneak = null!, discountDodge = null!, bossesAlwaysThreat = null!;
    private static ConfigEntry<bool> keepForcedCost = null!, entryMessage = null!, allDefeatedBosses = null!, reliefInDisabledBiomes = null!;
    private static ConfigEntry<float> baseRadius = null!, firstDiscount = null!, laterDiscount = null!, discountLimit = null!, scanInterval = null!;
    private static ConfigEntry<string> forcedList = null!, ignoredList = null!, radiusList = null!;
    /// <summary>
    /// Cache of the last scan: which player it was for, where they stood, when it expires and the
    /// resulting factor.
    /// </summary>
    private static Player evaluatedPlayer = null!;
    private static Vector3 evaluatedAt;
    private static float expiry, cachedFactor = 1f;
    private static Heightmap.Biome lastNotice;
    /// <summary>
    /// Per thread, so each thread keeps its own tag. Stays None outside the patched action methods.
    /// </summary>
    [ThreadStatic] private static Action currentAction = Action.None;
    private enum Action { None, Sprint, Build, Jump, Dodge, Sneak }

    internal static void Bind(ConfigFile config)
    {
        // Rebuilds the parsed lists from the string entries and clears the scan cache so that
        // edits apply on the next stamina use.
        void Rules()
        {
            void Names(HashSet<string> names, string value)
            {
                names.Clear();
                // Blank pieces are dropped, so "Troll,,Wolf " yields Troll and Wolf.
                foreach (string name in value.Split(',')) { string trimmed = name.Trim(); if (trimmed.Length > 0) names.Add(trimmed); }
            }
            Names(forcedThreats, forcedList.Value);
            Names(ignoredCreatures, ignoredList.Value);
            configuredRadii.Clear();
            foreach (string entry in radiusList.Value.Split(','))
            {
                // Splits on the last colon and keeps only radii within 1 to 256. For " Wolf:22",
                // the separator is at 5, the number parses as 22, and the name is trimmed to
                // "Wolf". "Wolf" with no colon or ":5" with an empty name is skipped.
                int separator = entry.LastIndexOf(':');
                if (separator > 0 && float.TryParse(entry[(separator + 1)..], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float radius) && radius is >= 1 and <= 256)
                    configuredRadii[entry[..separator].Trim()] = radius;
            }
            // Setting expiry to 0 makes the next ReliefFactor call treat the cache as stale.
            expiry = 0;
        }
        var original = new LegacyConfig(OriginalId);
        Enabled = Use(config, original, "Enabled", "1 - General", "Enabled", true, "Enable contextual stamina relief.");
        baseRadius = Radius(config, "SafeStamina", "DefaultThreatRadius", original.Read("1 - General", "DetectionRadius", 15f));
        requireAlert = Use(config, original, "RequireAlertForOrdinaryEnemies", "2 - Detection", "RequireAlertedOnly", false, "Only count ordinary enemies that are alert or have a target.");
        protectRaids = Use(config, original, "KeepFullCostDuringRaids", "2 - Detection", "EnforceDuringRaids", true, "Use normal stamina cost during an active raid.");
        protectPvp = Use(config, original, "KeepFullCostNearPvPPlayers", "2 - Detection", "EnableInPVP", true, "Use normal cost when another nearby player also has PvP enabled.");
        includePassive = Use(config, original, "IncludePassiveCreatures", "2 - Detection", "IncludePassiveCreatures", false, "Treat nearby wild passive creatures as threats.");
        allowSwimming = Use(config, original, "AllowSwimmingRelief", "3 - Restrictions", "AllowSwimmingStaminaDiscount", false, "Allow relief while swimming.");
        allowEncumbered = Use(config, original, "AllowEncumberedRelief", "3 - Restrictions", "AllowEncumberedStaminaDiscount", false, "Allow relief while encumbered.");
        // The default follows original.Found, and KeepFullCostForForcedThreats below takes the
        // opposite default.
        multiplayer = config.Bind("SafeStamina", "EnableInMultiplayer", original.Found, "Allow the stamina module on multiplayer clients.");
        broadDiscount = config.Bind("SafeStamina", "ApplyToAllStaminaUses", original.Found, "Apply relief across player stamina uses, matching Troll Toll. Otherwise apply it to the configured movement, building and farming actions.");
        discountDodge = config.Bind("SafeStamina", "IncludeDodge", false, "Include dodging when ApplyToAllStaminaUses is false.");
        discountSneak = config.Bind("SafeStamina", "IncludeSneak", false, "Include sneaking when ApplyToAllStaminaUses is false.");
        keepForcedCost = config.Bind("SafeStamina", "KeepFullCostForForcedThreats", !original.Found, "Use full cost near bosses and forced threats even after boss progression.");
        reliefInDisabledBiomes = config.Bind("SafeStamina", "BossReliefInDisabledBiomes", original.Found, "Allow boss progression relief in biomes with basic relief disabled.");
        bossesAlwaysThreat = Use(config, original, "BossesAlwaysThreat", "6 - Creature Controls", "BossesAlwaysThreat", true, "Count bosses as threats regardless of alert state.");
        bossRelief = Use(config, original, "EnableBossProgressRelief", "7 - Boss Relief System", "BossReliefEnabled", true, "Allow partial stamina relief near threats after defeating the biome boss.");
        oceanRelief = Use(config, original, "UseBossProgressInOcean", "7 - Boss Relief System", "OceanBossRelief", true, "Base ocean relief on defeated world bosses.");
        entryMessage = Use(config, original, "ShowBiomeEntryMessage", "7 - Boss Relief System", "ShowBiomeEntryMessage", false, "Show the progression relief when entering a biome.");
        // Defaults to true only when the old calculation-mode string is exactly
        // "AllDefeatedBosses".
        allDefeatedBosses = config.Bind("SafeStamina", "CountAllDefeatedBosses", original.Read("7 - Boss Relief System", "BossReliefCalculationMode", "") == "AllDefeatedBosses", "Count all additional defeated bosses after the biome boss is defeated. Otherwise count only later tiers.");
        firstDiscount = Percent(config, original, "FirstBossReliefPercent", "BossReliefBasePercent", 25F);
        laterDiscount = Percent(config, original, "ReliefPerLaterBossPercent", "BossReliefPerAdditionalBossPercent", 25F);
        discountLimit = Percent(config, original, "MaxThreatReliefPercent", "BossReliefCapPercent", 75F);
        scanInterval = config.Bind("SafeStamina", "ThreatScanInterval", original.Read("4 - Performance", "UpdateInterval", .2f), new ConfigDescription("Seconds between scans while standing near the last sampled point.", new AcceptableValueRange<float>(.05f, 5)));
        forcedList = config.Bind("SafeStamina", "EnforcedThreats", original.Read("6 - Creature Controls", "EnforcedThreatCreatures", "Troll, Abomination, StoneGolem, Gjall, SeekerSoldier, SeekerBrute"), "Comma-separated creature prefab names or display names that count as threats.");
        ignoredList = config.Bind("SafeStamina", "IgnoredCreatures", original.Read("6 - Creature Controls", "IgnoredCreatures", "Deer, Seagull, Crow"), "Comma-separated creature prefab or display names to ignore.");
        radiusList = config.Bind("SafeStamina", "CustomCreatureRadii", original.Read("6 - Creature Controls", "CustomCreatureRadii", ""), "Comma-separated prefab or display names with distance in meters, for example Troll:50, Wolf:22.");
        // Editing any of the three list settings reparses all of them.
        foreach (ConfigEntry<string> entry in new[] { forcedList, ignoredList, radiusList }) entry.SettingChanged += delegate { Rules(); };
        // Each pair gives the prefab key looked up in DetectThreats and the plural used to name
        // the setting.
        foreach ((string quick, string oldName) in new[] { ("Boar", "Boars"), ("Neck", "Necks"), ("Greyling", "Greylings"), ("Bat", "Bats"), ("Skeleton", "Skeletons") })
            quickIgnores[quick] = Use(config, original, "Ignore" + oldName, "6 - Creature Controls", "Ignore" + oldName, false, "Ignore this creature as a stamina threat.");
        foreach ((Heightmap.Biome biome, _) in milestones) Biome(config, original, biome);
        // Ocean gets its own radius and toggle even though it has no milestone boss.
        Biome(config, original, Heightmap.Biome.Ocean);
        specialRadii["Troll"] = Radius(config, "SafeStamina.Creatures", "Troll", 50);
        specialRadii["Abomination"] = Radius(config, "SafeStamina.Creatures", "Abomination", 40);
        specialRadii["Gjall"] = Radius(config, "SafeStamina.Creatures", "Gjall", 50);
        // Must follow the binding of forcedList, ignoredList and radiusList, because Rules reads
        // their values.
        Rules();
        // StartsWith also matches SafeStamina.Biomes and SafeStamina.Creatures, so any module
        // setting change forces a rescan.
        config.SettingChanged += delegate(object _, SettingChangedEventArgs args) { if (args.ChangedSetting.Definition.Section.StartsWith("SafeStamina", StringComparison.Ordinal)) expiry = 0; };
    }

    internal static void RegisterCommands()
    {
        // Commands exist only when Active was already true at registration time.
        if (!Active) return;
        new Terminal.ConsoleCommand("trolltoll", "Show contextual stamina and boss progression in the current biome.", delegate(Terminal.ConsoleEventArgs args)
        {
            Player player = Player.m_localPlayer;
            if (!Plugin.Local(player)) return;
            // The last figure is 1 minus Progression, so a factor of 0.5 prints as 50% relief.
            args.Context.AddString($"{player.GetCurrentBiome()} · stamina cost {ReliefFactor(player):0%} · boss progression relief {(1 - Progression(player.GetCurrentBiome())):0%}");
        });
        new Terminal.ConsoleCommand("tt", "Show contextual stamina and boss progression in the current biome.", delegate(Terminal.ConsoleEventArgs args)
        {
            Player player = Player.m_localPlayer;
            if (!Plugin.Local(player)) return;
            args.Context.AddString($"{player.GetCurrentBiome()} · stamina cost {ReliefFactor(player):0%} · boss progression relief {(1 - Progression(player.GetCurrentBiome())):0%}");
        });
    }

    private static ConfigEntry<bool> Use(ConfigFile config, LegacyConfig original, string key, string oldSection, string oldKey, bool fallback, string description) =>
        config.Bind("SafeStamina", key, original.Read(oldSection, oldKey, fallback), description);
    private static ConfigEntry<float> Radius(ConfigFile config, string group, string key, float value) =>
        config.Bind(group, key, value, new ConfigDescription("Threat detection distance in meters.", new AcceptableValueRange<float>(1, 256)));
    private static ConfigEntry<float> Percent(ConfigFile config, LegacyConfig original, string key, string oldKey, float fallback) =>
        config.Bind("SafeStamina", key, original.Read("7 - Boss Relief System", oldKey, fallback), new ConfigDescription("Percentage of ordinary-threat stamina cost to waive.", new AcceptableValueRange<float>(0, 100)));
    /// <summary>
    /// Creates a radius entry and an enabled entry per biome. Both default from the old per-biome
    /// keys, with fallbacks of 30 meters and true.
    /// </summary>
    private static void Biome(ConfigFile config, LegacyConfig original, Heightmap.Biome biome)
    {
        string name = biome.ToString();
        biomeRadii[biome] = Radius(config, "SafeStamina.Biomes", name, original.Read("5 - Biome Controls", name + "_DetectionRadius", 30F));
        biomeEnabled[biome] = config.Bind("SafeStamina.Biomes", name + "Enabled", original.Read("5 - Biome Controls", name + "_Enabled", true), "Allow basic stamina relief in this biome.");
    }

    /// <summary>
    /// Returns 1, meaning full cost, for any ineligible state. Otherwise it reuses or refreshes the
    /// cached scan result.
    /// </summary>
    private static float ReliefFactor(Player player)
    {
        if (!Active || !Enabled.Value || !ZNet.instance || (!Plugin.GameplayAllowed && !multiplayer.Value) || !Plugin.Local(player) ||
            player.IsSwimming() && !allowSwimming.Value || player.IsEncumbered() && !allowEncumbered.Value || player.IsDead() || player.IsTeleporting() || !broadDiscount.Value && (player.InDodge() || player.IsBlocking() || player.IsDrawingBow() || player.IsStaggering())) return 1;
        if (WorldGenerator.instance == null || !ZoneSystem.instance || protectRaids.Value && RandEventSystem.instance && RandEventSystem.instance.GetActiveEvent() != null) return 1;
        Vector3 playerPosition = player.transform.position;
        float now = Time.unscaledTime;
        // The cache is reused while it is the same player, before expiry, and within 2 meters of
        // the sampled point (4 is 2 squared). Walking away forces a rescan even before the
        // interval ends.
        if (player == evaluatedPlayer && now < expiry && (playerPosition - evaluatedAt).sqrMagnitude < 4F) return cachedFactor;
        evaluatedPlayer = player;
        evaluatedAt = playerPosition;
        expiry = now + scanInterval.Value;
        // The biome comes from the world generator at the player's position, not from the player's
        // current-biome value.
        cachedFactor = DetectThreats(player, playerPosition, WorldGenerator.instance.GetBiome(playerPosition));
        return cachedFactor;
    }

    /// <summary>
    /// Returns 0 with no threats in range, Progression(biome) for ordinary enemies, and 1 or
    /// Progression for bosses and forced threats. The first forced or boss hit ends the scan.
    /// </summary>
    private static float DetectThreats(Player player, Vector3 position, Heightmap.Biome biome)
    {
        float biomeRadius = biomeRadii.TryGetValue(biome, out ConfigEntry<float> radius) ? radius.Value : baseRadius.Value;
        // A disabled biome skips the scan entirely and never yields 0. It returns boss relief or
        // full cost.
        if (biomeEnabled.TryGetValue(biome, out ConfigEntry<bool> enabled) && !enabled.Value) return reliefInDisabledBiomes.Value ? Progression(biome) : 1;
        bool regular = false;
        foreach (Character character in Character.GetAllCharacters())
        {
            if (!character || character == player || character.IsDead()) continue;
            float distanceSqr = (character.transform.position - position).sqrMagnitude;
            // 65536 is 256 squared, the largest allowed radius, so farther characters can never be
            // in range.
            if (distanceSqr > 65536F) continue;
            // Players never count as threats by themselves. They only force full cost when both
            // have PvP on within the biome radius, and per-creature radii do not apply to them.
            if (character.IsPlayer()) { if (protectPvp.Value && distanceSqr <= biomeRadius * biomeRadius && player.IsPVPEnabled() && character.IsPVPEnabled()) return 1; continue; }
            if (character.IsTamed()) continue;
            string prefab = Utils.GetPrefabName(character.gameObject);
            string display = Localization.instance?.Localize(character.m_name) ?? character.m_name;
            if (ignoredCreatures.Contains(prefab) || ignoredCreatures.Contains(display) || quickIgnores.TryGetValue(prefab, out ConfigEntry<bool> quick) && quick.Value) continue;
            // Radius precedence: custom list by prefab, then by display name, then the Troll,
            // Abomination or Gjall entries, then the biome radius.
            float range = configuredRadii.TryGetValue(prefab, out float custom) || configuredRadii.TryGetValue(display, out custom) ? custom :
                          specialRadii.TryGetValue(prefab, out ConfigEntry<float> specificRadius) ? specificRadius.Value : biomeRadius;
            if (distanceSqr > range * range) continue;
            // Runs only after the range test, so a forced threat outside its radius is ignored.
            if (bossesAlwaysThreat.Value && character.IsBoss() || forcedThreats.Contains(prefab) || forcedThreats.Contains(display)) return keepForcedCost.Value ? 1 : Progression(biome);
            BaseAI ai = character.GetBaseAI();
            // With includePassive on, every untamed, unignored creature in range counts. Otherwise
            // it needs non-animal AI that is hostile to the player and, if requireAlert is set,
            // alerted or targeting.
            if (!includePassive.Value && (!ai || ai is AnimalAI || !BaseAI.IsEnemy(player, character) || requireAlert.Value && !ai.IsAlerted() && !ai.HaveTarget())) continue;
            regular = true;
        }
        return regular ? Progression(biome) : 0;
    }

    /// <summary>
    /// Example with allDefeatedBosses off, Swamp at index 2, and Eikthyr, Elder, Bonemass and Moder
    /// dead: counting from index 2 gives 2 bosses, 25 + 1×25 = 50%, capped at 75, so the result is
    /// 0.5. With all bosses counted it is 4 bosses, 100% capped to 75%, so 0.25.
    /// </summary>
    internal static float BossFactor(Heightmap.Biome biome, Func<GlobalKeys, bool> defeated)
    {
        int milestone = Array.FindIndex(milestones, milestone => milestone.Biome == biome);
        // Outside Ocean, the biome's own boss must be dead for any relief. Ocean skips this check
        // and counts from index 0.
        if (biome != Heightmap.Biome.Ocean && (milestone < 0 || !defeated(milestones[milestone].Boss))) return 1;
        int relevant = 0;
        for (int index = allDefeatedBosses.Value || biome == Heightmap.Biome.Ocean ? 0 : milestone; index < milestones.Length; index++) if (defeated(milestones[index].Boss)) relevant++;
        if (relevant == 0) return 1;
        // The first counted boss gives firstDiscount and each further one adds laterDiscount. The
        // cap is applied before converting the percent to a factor.
        float percent = firstDiscount.Value + (relevant - 1) * laterDiscount.Value;
        return 1 - Mathf.Min(percent, discountLimit.Value) / 100F;
    }

    private static float Progression(Heightmap.Biome biome)
    {
        // Returns 1 when the zone system is missing, boss relief is off, or Ocean relief is
        // disabled.
        if (!ZoneSystem.instance || !bossRelief.Value || biome == Heightmap.Biome.Ocean && !oceanRelief.Value) return 1;
        return BossFactor(biome, ZoneSystem.instance.GetGlobalKey);
    }

    /// <summary>
    /// Without a tagged action, only broad mode applies relief. Sprinting additionally multiplies
    /// by the second value of Roads.Sample.
    /// </summary>
    private static float CostFactor(Player player)
    {
        if (currentAction == Action.None && (!Active || !broadDiscount.Value)) return 1;
        float factor = ReliefFactor(player);
        return currentAction != Action.Sprint ? factor : factor * Roads.Sample(player).Item2;
    }

    /// <summary>
    /// Each patch tags the action for the duration of the original method. The Finalizer restores
    /// the previous tag even if the method throws, so nested patched calls unwind correctly.
    /// </summary>
    [HarmonyPatch(typeof(Player), "CheckRun")] internal static class RunPatch
    {
        private static void Prefix(Player __instance, out Action __state) => Enter(Plugin.Local(__instance) ? Action.Sprint : Action.None, out __state);
        private static void Finalizer(Action __state) => currentAction = __state;
    }

    [HarmonyPatch(typeof(Player), "UpdatePlacement")] internal static class BuildPatch
    {
        private static void Prefix(Player __instance, out Action __state) => Enter(Plugin.Local(__instance) ? Action.Build : Action.None, out __state);
        private static void Finalizer(Action __state) => currentAction = __state;
    }

    [HarmonyPatch(typeof(Character), "Jump")] internal static class JumpPatch
    {
        /// <summary>
        /// Only grounded jumps by the local player are tagged.
        /// </summary>
        private static void Prefix(Character __instance, out Action __state) => Enter(__instance is Player player && Plugin.Local(player) && player.IsOnGround() ? Action.Jump : Action.None, out __state);
        private static void Finalizer(Action __state) => currentAction = __state;
    }

    [HarmonyPatch(typeof(Player), "UpdateDodge")] internal static class DodgePatch
    {
        private static void Prefix(Player __instance, out Action __state) => Enter(Plugin.Local(__instance) && discountDodge.Value ? Action.Dodge : Action.None, out __state);
        private static void Finalizer(Action __state) => currentAction = __state;
    }

    [HarmonyPatch(typeof(Player), "OnSneaking")] internal static class SneakPatch
    {
        private static void Prefix(Player __instance, out Action __state) => Enter(Plugin.Local(__instance) && discountSneak.Value ? Action.Sneak : Action.None, out __state);
        private static void Finalizer(Action __state) => currentAction = __state;
    }

    private static void Enter(Action action, out Action previous) { previous = currentAction; currentAction = action; }

    [HarmonyPatch(typeof(Player), "UpdateBiome")]
    internal static class BiomeNoticePatch
    {
        private static void Postfix(Player __instance)
        {
            if (!Enabled.Value || !entryMessage.Value || !Plugin.Local(__instance)) return;
            Heightmap.Biome biome = __instance.GetCurrentBiome();
            if (biome == lastNotice) return;
            lastNotice = biome;
            __instance.Message(MessageHud.MessageType.TopLeft, $"{biome} · boss progression relief {(1 - Progression(biome)):0%}");
        }
    }

    /// <summary>
    /// Only positive drains by the local player are scaled, so stamina gains pass through
    /// unchanged.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UseStamina")]
    internal static class DrainPatch
    {
        private static void Prefix(Player __instance, ref float v)
        {
            if (v > 0 && Plugin.Local(__instance)) v *= CostFactor(__instance);
        }
    }

    /// <summary>
    /// Keeps the availability check consistent with the scaled drain. A factor of 0 skips the
    /// original and reports enough stamina, even at zero.
    /// </summary>
    [HarmonyPatch(typeof(Player), "HaveStamina")]
    internal static class CheckPatch
    {
        private static bool Prefix(Player __instance, ref float amount, ref bool __result)
        {
            if (!Plugin.Local(__instance) || currentAction == Action.None && (!Active || !broadDiscount.Value)) return true;
            float factor = CostFactor(__instance);
            if (factor == 0) { __result = true; return false; }
            amount *= factor;
            return true;
        }
    }

    /// <summary>
    /// Only in targeted mode: Farming-skill attack costs get ReliefFactor, without the road
    /// multiplier. The weapon and character are read from Attack's private fields.
    /// </summary>
    [HarmonyPatch(typeof(Attack), "GetAttackStamina")]
    internal static class ToolPatch
    {
        private static void Postfix(Humanoid ___m_character, ItemDrop.ItemData ___m_weapon, ref float __result)
        {
            if (!broadDiscount.Value && __result > 0 && ___m_character is Player player && ___m_weapon != null && ___m_weapon.m_shared.m_skillType == Skills.SkillType.Farming)
                __result *= ReliefFactor(player);
        }
    }
}
