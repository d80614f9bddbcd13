/*
 * Lets players survive longer falls by rewriting Character.UpdateGroundContact so that both loads
 * of the 4 meter safe-fall threshold pass through ScaleThreshold together with the character. Only
 * the local player gets the multiplier. If the expected instruction pattern is missing, the
 * transpiler throws and the patch fails.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace ValreFen
{
    internal static class FallDamage
    {
        internal static ConfigEntry<bool> Enabled;
        private static ConfigEntry<float> safeDistanceMultiplier;

        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("FallDamage", "Enabled", true,
                "Increase the distance players can fall before taking damage.");
            safeDistanceMultiplier = config.Bind("FallDamage", "SafeDistanceMultiplier", 3f,
                new ConfigDescription(
                    "Multiply Valheim's safe fall distance. A value of 3 allows falls up to 12 meters without damage.",
                    new AcceptableValueRange<float>(1f, 10f)));
        }

        [HarmonyPatch(typeof(Character), nameof(Character.UpdateGroundContact))]
        internal static class GroundContactPatch
        {
            // Scale both uses of the 4 meter safe fall threshold.
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                List<CodeInstruction> code = instructions.ToList();
                MethodInfo scale = AccessTools.DeclaredMethod(typeof(FallDamage), nameof(ScaleThreshold));

                // Looks for X, 4, ble.un, X, 4, sub, where both X instructions share opcode and
                // operand. The index starts at 1 and stops four short of the end so every
                // neighbouring index exists.
                for (int i = 1; i + 4 < code.Count; i++)
                {
                    if (!IsThreshold(code[i]) ||
                        code[i + 1].opcode != OpCodes.Ble_Un && code[i + 1].opcode != OpCodes.Ble_Un_S)
                        continue;

                    if (code[i - 1].opcode != code[i + 2].opcode ||
                        !Equals(code[i - 1].operand, code[i + 2].operand) || !IsThreshold(code[i + 3]) ||
                        code[i + 4].opcode != OpCodes.Sub)
                        continue;

                    // The later site is inserted first so that i + 4 still points at the sub. At
                    // each site the stack holds the threshold; ldarg.0 adds the instance, and the
                    // call consumes both in ScaleThreshold's parameter order and leaves the scaled
                    // value.
                    code.InsertRange(i + 4, [
                        new(OpCodes.Ldarg_0),
                        new(OpCodes.Call, scale)
                    ]);
                    code.InsertRange(i + 1, [
                        new(OpCodes.Ldarg_0),
                        new(OpCodes.Call, scale)
                    ]);
                    // Only the first match is rewritten.
                    return code;
                }

                throw new InvalidOperationException("Valheim's fall damage calculation could not be found.");
            }

            private static bool IsThreshold(CodeInstruction instruction) => instruction.opcode == OpCodes.Ldc_R4 && instruction.operand is float f && f == 4f;
        }

        /// <summary>
        /// Returns the threshold unchanged for other characters, when the feature is disabled, or
        /// when gameplay is not allowed. With a multiplier of 2.5, the 4 meter threshold becomes
        /// 10.
        /// </summary>
        private static float ScaleThreshold(float threshold, Character character)
        {
            if (!Enabled.Value || character != Player.m_localPlayer || !Plugin.GameplayAllowed)
                return threshold;

            return threshold * safeDistanceMultiplier.Value;
        }
    }
}
