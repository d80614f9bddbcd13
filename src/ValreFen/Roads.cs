/*
 * Multiplies the local player's jog and run speed factors and adds to its maximum carry weight
 * while it stands on a spot that the terrain heightmap reports as cleared. It also puts a status
 * showing the speed gain at the front of the HUD's status list. Bind has to run before any patch
 * fires, because every patch reads the entries Bind creates. All effects share one test, OnRoad,
 * so they start and stop together as the player steps on or off a road. Active gates the speed and
 * HUD effects and CarryActive gates the carry bonus, so either can be on without the other.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValreFen
{
    /// <summary>
    /// On roads and paths, the ground the game paints as cleared, the local player moves faster,
    /// sprints for less stamina, carries more and sees a HUD status.
    /// </summary>
    internal static class Roads
    {
        /// <summary>
        /// Plugin id handed to LegacyConfig, whose Read calls supply the defaults of
        /// SpeedMultiplier and SprintStaminaMultiplier.
        /// </summary>
        internal const string OriginalId = "nex.SpeedyPaths";
        internal static ConfigEntry<bool> Enabled;
        internal static bool Active, CarryActive;
        private static ConfigEntry<float> speed, sprintCost, carryBonus;
        private static ConfigEntry<bool> showHud;
        private static RoadHudEffect status;

        internal static void Bind(ConfigFile config)
        {
            var original = new LegacyConfig(OriginalId);
            Enabled = ReplacementSync.Track(config.Bind("Roads", "Enabled", true,
                "Move faster, sprint for less stamina and carry more on roads and paths."));
            // The default is whatever original.Read returns for that section and key, with 1.15
            // passed along. The range of 1 to 2 means this setting can never slow the player down.
            speed = ReplacementSync.Track(config.Bind("Roads", "SpeedMultiplier", original.Read("Speed", "PathSpeedModifier", 1.15f),
                new ConfigDescription("Movement speed on roads and paths.", new AcceptableValueRange<float>(1f, 2f))));
            sprintCost = ReplacementSync.Track(config.Bind("Roads", "SprintStaminaMultiplier", original.Read("Stamina", "PathStaminaModifier", 0.75f),
                new ConfigDescription("Sprint stamina cost on roads and paths.", new AcceptableValueRange<float>(0f, 1f))));
            carryBonus = ReplacementSync.Track(config.Bind("Roads", "CarryWeightBonus", 100f,
                new ConfigDescription("Extra carry weight on roads and paths.", new AcceptableValueRange<float>(0f, 300f))));
            // This is the only entry not passed to ReplacementSync.Track, and HudPatch reads its
            // Value directly rather than through ReplacementSync.Value.
            showHud = config.Bind("Roads", "ShowHudStatus", true, "Show a status while on a road or path.");
        }

        /// <summary>
        /// True for every entry under Roads, ShowHudStatus included.
        /// </summary>
        internal static bool SharesSetting(ConfigEntryBase entry) => entry.Definition.Section == "Roads";

        /// <summary>
        /// The speed and sprint stamina factors where the player stands; both are 1 off the road or
        /// while the Roads patches are not installed.
        /// </summary>
        internal static (float, float) Sample(Player player) =>
            Active && OnRoad(player) ? (ReplacementSync.Value(speed), ReplacementSync.Value(sprintCost)) : (1f, 1f);

        private static bool OnRoad(Player player)
        {
            // The cheap checks run first, so the heightmap lookup happens only for a grounded
            // local player; while airborne the player gets no bonus.
            if (!Plugin.GameplayAllowed || !ReplacementSync.Value(Enabled) || !Plugin.Local(player) || !player.IsOnGround()) return false;
            Vector3 position = player.transform.position;
            Heightmap ground = Heightmap.FindHeightmap(position);
            // The Unity object test makes a missing or destroyed heightmap count as off the road.
            return ground && ground.IsCleared(position);
        }

        [HarmonyPatch]
        internal static class SpeedPatch
        {
            private static IEnumerable<MethodBase> TargetMethods() => new[] {
                AccessTools.DeclaredMethod(typeof(Player), "GetJogSpeedFactor"),
                AccessTools.DeclaredMethod(typeof(Player), "GetRunSpeedFactor") };

            /// <summary>
            /// Off the road the factor is 1 and the result is unchanged; on a road, a run factor of
            /// 1.0 with the default multiplier of 1.15 becomes 1.15.
            /// </summary>
            private static void Postfix(Player __instance, ref float __result) => __result *= Sample(__instance).Item1;
        }

        [HarmonyPatch(typeof(Hud), "UpdateStatusEffects")]
        internal static class HudPatch
        {
            private static void Prefix(List<StatusEffect> statusEffects)
            {
                float factor = Sample(Player.m_localPlayer).Item1;
                // Sample returns exactly 1f off the road, so the equality test is exact; a
                // SpeedMultiplier of 1 also hides the status while on a road.
                if (!showHud.Value || factor == 1f) return;
                // Created on first use and reused on every later call.
                if (!status)
                {
                    status = ScriptableObject.CreateInstance<RoadHudEffect>();
                    status.m_name = "Road";
                }
                // Example: a factor of 1.15 leaves 0.15, which the percent format shows as +15%.
                status.Caption = $"+{factor - 1f:0%}";
                statusEffects.Insert(0, status);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight))]
        internal static class CarryPatch
        {
            private static void Postfix(Player __instance, ref float __result)
            {
                // Example: a limit of 300 becomes 400 with the default bonus of 100.
                if (CarryActive && OnRoad(__instance)) __result += ReplacementSync.Value(carryBonus);
            }
        }
    }
}
