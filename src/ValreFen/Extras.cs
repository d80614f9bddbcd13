/*
 * Registers settings for several gameplay tweaks and applies each one through a Harmony patch.
 * Bind must run before any patched method executes, because the patches read the entries it
 * creates. The swimming, scythe and cart patches share one pattern: a Prefix saves a field into
 * __state and changes it, and a Finalizer writes the saved value back, so the change lasts for one
 * call even if that call throws. The quick-slot patches poll the shortcut keys after Player.Update
 * and cancel an auto-pickup press when a plain-V slot holds an item.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Linq;
using Solrenia.AlriRio;
using UnityEngine;

namespace ValreFen
{
    internal static class Extras
    {
        private static ConfigEntry<float> swimSpeed;
        private static ConfigEntry<float> wispBonus;
        private static ConfigEntry<float> growthSpeed;
        private static ConfigEntry<float> harvestRange;
        private static ConfigEntry<float> cartWeight;
        private static ConfigEntry<int> quickRow;
        /// <summary>
        /// Indexed by quick-slot column; Bind creates three entries, so columns run from 0 to 2.
        /// </summary>
        private static ConfigEntry<KeyboardShortcut>[] quickKeys;

        internal static ConfigEntry<bool> Swim;
        internal static ConfigEntry<bool> QuickSlots;
        internal static ConfigEntry<bool> ShowQuickSlotsOnHud;
        internal static ConfigEntry<bool> Wisp;
        internal static ConfigEntry<bool> Farm;
        internal static ConfigEntry<bool> Hauling;
        /// <summary>
        /// While this is false, IsShortcutSlot returns false for every position.
        /// </summary>
        internal static bool QuickSlotsActive = false;
        /// <summary>
        /// Subtracts 1 from the configured row, which is limited to 2 to 10, so the result is 1 to
        /// 9 and the default 2 gives 1.
        /// </summary>
        internal static int LegacyShortcutRow => quickRow.Value - 1;
        internal static int ShortcutCount => quickKeys.Length;
        internal static KeyboardShortcut Shortcut(int column) => quickKeys[column].Value;

        /// <summary>
        /// Shift+V or any other V with a modifier is not plain, so only a bare V can clash with
        /// auto pickup.
        /// </summary>
        private static bool IsPlainV(KeyboardShortcut key) => key.MainKey == KeyCode.V && !key.Modifiers.Any();
        /// <summary>
        /// The column is position.x, and a slot whose shortcut key is KeyCode.None is not a
        /// shortcut slot.
        /// </summary>
        internal static bool IsShortcutSlot(Vector2i position) => QuickSlotsActive && QuickSlots.Value && SpecialSlots.IsQuick(position) && Shortcut(position.x).MainKey != KeyCode.None;

        private static bool PickupModifierHeld() => ZInput.GetKey(KeyCode.LeftAlt) || ZInput.GetKey(KeyCode.RightAlt);

        /// <summary>
        /// True when any AutoPickup binding resolves to keyboard V, compared without regard to
        /// case. False when ZInput has no instance or the button definition is null.
        /// </summary>
        private static bool PickupUsesV()
        {
            var input = ZInput.instance;
            return input?.GetButtonDef("AutoPickup") is {} button &&
                button.ButtonAction.bindings.Any(binding =>
                    string.Equals(binding.effectivePath, "<Keyboard>/V", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Toggle always uses the key Enabled within its section, and Range attaches an
        /// AcceptableValueRange so BepInEx keeps each float between low and high.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            ConfigEntry<bool> Toggle(string section, bool enabled, string description) =>
                config.Bind(section, "Enabled", enabled, description);

            ConfigEntry<float> Range(string section, string key, float value, float low, float high, string description) =>
                config.Bind(section, key, value, new ConfigDescription(description, new AcceptableValueRange<float>(low, high)));

            Swim = Toggle("Swimming", true, "Increase surface swimming speed with skill.");
            swimSpeed = Range("Swimming", "MaxSkillSpeed", 4f, .5f, 8f,
                "Target swimming speed in meters per second at skill level 100, before other modifiers.");

            QuickSlots = Toggle("QuickSlots", true, "Use three dedicated shortcut slots beside the backpack.");
            ShowQuickSlotsOnHud = config.Bind("QuickSlots", "ShowOnHud", true, "Display the quick slots below the normal hotbar.");
            quickRow = config.Bind("QuickSlots", "InventoryRow", 2,
                new ConfigDescription("The old backpack row to migrate when loading a character from a previous version.",
                    new AcceptableValueRange<int>(2, 10)));
            // Array order is column order: Z is column 0, V is column 1 and B is column 2.
            quickKeys = [
                config.Bind("QuickSlots", "FirstCell", new KeyboardShortcut(KeyCode.Z), "Use the first dedicated shortcut slot."),
                config.Bind("QuickSlots", "SecondCell", new KeyboardShortcut(KeyCode.V), "Use the second dedicated shortcut slot."),
                config.Bind("QuickSlots", "ThirdCell", new KeyboardShortcut(KeyCode.B), "Use the third dedicated shortcut slot."),
            ];

            Wisp = Toggle("Wisp", true, "Widen the personal Wisplight's mist clearing radius.");
            wispBonus = Range("Wisp", "BonusRadius", 5f, 0f, 20f, "Additional mist clearing range in meters.");

            Farm = Toggle("Farming", true,
                "Adjust cultivated crop growth and show time remaining when inspecting a healthy crop.");
            growthSpeed = Range("Farming", "GrowthMultiplier", 2.5f, .25f, 10f,
                "Growth speed for cultivated crops. Vanilla biome, space and sunlight rules still apply.");
            harvestRange = Range("Farming", "ScytheRadiusMultiplier", 1f, 1f, 2f,
                "Multiply the scythe's native area, including removal of unhealthy crops. Vanilla range at 1.");

            Hauling = Toggle("Hauling", false, "Reduce the contribution of cargo to the vanilla cart's physical mass.");
            cartWeight = Range("Hauling", "CargoMassMultiplier", .6f, .05f, 1f,
                "Fraction of the standard cargo mass to apply to cart physics.");
        }

        [HarmonyPatch(typeof(Character), nameof(Character.UpdateSwimming))]
        internal static class SwimPatch
        {
            /// <summary>
            /// The original value is stored before any early return, so the Finalizer always has
            /// it. Lerp moves toward the target by the skill factor: a base of 2, a target of 4 and
            /// a factor of 0.5 give 3.
            /// </summary>
            private static void Prefix(Character __instance, out float __state)
            {
                __state = __instance.m_swimSpeed;

                if (!Swim.Value || !Plugin.GameplayAllowed ||
                    __instance is not Player player || !Plugin.Local(player))
                    return;

                __instance.m_swimSpeed = Mathf.Lerp(__state, swimSpeed.Value, player.GetSkillFactor(Skills.SkillType.Swim));
            }

            /// <summary>
            /// Restoring the base keeps the next Lerp from starting at an already raised speed.
            /// </summary>
            private static void Finalizer(Character __instance, float __state)
            {
                __instance.m_swimSpeed = __state;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        internal static class QuickSlotsPatch
        {
            /// <summary>
            /// Bound once, when the class is initialised, to Player's private TakeInput.
            /// </summary>
            private static readonly TakeInput CanReadInput =
                AccessTools.MethodDelegate<TakeInput>(AccessTools.DeclaredMethod(typeof(Player), "TakeInput"));

            private delegate bool TakeInput(Player player);

            /// <summary>
            /// Stops at the first pressed shortcut whether or not its slot holds an item, so at
            /// most one item is used per frame.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (!AcceptsInput(__instance)) return;
                Inventory inventory = __instance.GetInventory();

                for (int i = 0; i < ShortcutCount; i++)
                {
                    var shortcut = Shortcut(i);
                    if (!Pressed(shortcut)) continue;
                    ItemDrop.ItemData item = SpecialSlots.Quick(inventory, i);
                    if (item == null) break;
                    __instance.UseItem(null, item, false);
                    break;
                }
            }

            /// <summary>
            /// The main key must go down this frame, while each modifier only has to be held. For
            /// Ctrl+Z, pressing Z with Ctrl down counts and Z alone does not. A bare V with Alt
            /// held is rejected when auto pickup uses V.
            /// </summary>
            private static bool Pressed(KeyboardShortcut shortcut)
            {
                if (shortcut.MainKey == KeyCode.None || !ZInput.GetKeyDown(shortcut.MainKey))
                    return false;

                if (IsPlainV(shortcut) && PickupModifierHeld() && PickupUsesV())
                    return false;

                foreach (var key in shortcut.Modifiers)
                    if (!ZInput.GetKey(key))
                        return false;
                return true;
            }

            internal static bool AcceptsInput(Player player) => QuickSlots.Value && Plugin.Local(player) && CanReadInput(player);
        }

        // When a plain-V quick slot holds an item, V uses that item instead of
        // triggering auto pickup. Holding Alt keeps the pickup behaviour.
        [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonDown))]
        internal static class QuickSlotPickupPatch
        {
            /// <summary>
            /// Only turns a true AutoPickup result false, and only when V went down without Alt and
            /// a bare-V shortcut's slot holds an item. A shortcut such as Shift+V never blocks
            /// pickup.
            /// </summary>
            private static void Postfix(string name, ref bool __result)
            {
                if (!__result || name != "AutoPickup" || !ZInput.GetKeyDown(KeyCode.V) ||
                    PickupModifierHeld() || !PickupUsesV())
                    return;

                Player player = Player.m_localPlayer;
                if (!QuickSlotsPatch.AcceptsInput(player)) return;

                Inventory inventory = player.GetInventory();
                for (int i = 0; i < ShortcutCount; i++)
                {
                    if (!IsPlainV(Shortcut(i)) || SpecialSlots.Quick(inventory, i) == null)
                        continue;

                    __result = false;
                    break;
                }
            }
        }

        // Rebase the effect from its original range so that repeated status
        // effect refreshes do not stack the bonus.
        [HarmonyPatch(typeof(SE_Demister), nameof(SE_Demister.UpdateStatusEffect))]
        internal static class WispPatch
        {
            /// <summary>
            /// GetValue records the field's endRange the first time that field is seen and returns
            /// the stored value afterwards. With a base of 10 and a bonus of 5, each update sets
            /// 15; disabling the feature makes the bonus 0 and restores 10.
            /// </summary>
            private static void Postfix(Character ___m_character, GameObject ___m_ballInstance)
            {
                if (!Plugin.Local(___m_character as Player) || !___m_ballInstance) return;

                Demister demister = ___m_ballInstance.GetComponentInChildren<Demister>();
                if (!demister || !demister.m_forceField) return;

                ParticleSystemForceField field = demister.m_forceField;
                float bonus = Wisp.Value && Plugin.GameplayAllowed ? wispBonus.Value : 0f;
                float desired = BaseRanges.GetValue(field, value => new Range(value.endRange)).Base + bonus;
                if (!Mathf.Approximately(field.endRange, desired))
                    field.endRange = desired;
            }

            private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ParticleSystemForceField, Range> BaseRanges = new();

            /// <summary>
            /// Wrapped in a class because ConditionalWeakTable accepts only reference-type values.
            /// </summary>
            private sealed class Range(float original)
            {
                internal readonly float Base = original;
            }
        }

        [HarmonyPatch(typeof(Plant), nameof(Plant.GetGrowTime))]
        internal static class PlantTimePatch
        {
            /// <summary>
            /// Skips plants that do not need cultivated ground and plants that CropSeasons.Controls
            /// claims. Divides by the multiplier with a 10 second floor: 3000 at 2.5 gives 1200,
            /// and 20 at 10 gives 2, which is raised to 10. A multiplier of 0.25 makes growth four
            /// times slower.
            /// </summary>
            private static void Postfix(Plant __instance, ref float __result)
            {
                if (!Farm.Value || !Plugin.GameplayAllowed || !__instance.m_needCultivatedGround ||
                    CropSeasons.Controls(__instance)) return;

                __result = Mathf.Max(10f, __result / growthSpeed.Value);
            }
        }

        [HarmonyPatch(typeof(Plant), nameof(Plant.GetHoverText))]
        internal static class PlantHoverPatch
        {
            private delegate float GrowTime(Plant plant);
            private delegate double PlantAge(Plant plant);
            /// <summary>
            /// Calling the patched GetGrowTime means the target already includes PlantTimePatch's
            /// change.
            /// </summary>
            private static readonly GrowTime TargetTime =
                AccessTools.MethodDelegate<GrowTime>(AccessTools.DeclaredMethod(typeof(Plant), "GetGrowTime"));
            private static readonly PlantAge TimePlanted =
                AccessTools.MethodDelegate<PlantAge>(AccessTools.DeclaredMethod(typeof(Plant), "TimeSincePlanted"));

            /// <summary>
            /// Remaining seconds are the grow time minus the plant's age, passed through
            /// CropSeasons.StandaloneTimeUntilMature; positive infinity there means the crop cannot
            /// finish. Otherwise the value is rounded up, clamped at zero and shown as total
            /// minutes and seconds: 125.3 prints 2:06, 3725 prints 62:05, and a negative value
            /// prints Ready to grow.
            /// </summary>
            private static void Postfix(Plant __instance, Plant.Status ___m_status, ZNetView ___m_nview, ref string __result)
            {
                if (!Farm.Value || !Plugin.GameplayAllowed || !___m_nview || !___m_nview.IsValid() ||
                    !__instance.m_needCultivatedGround || ___m_status != Plant.Status.Healthy) return;

                double left = CropSeasons.StandaloneTimeUntilMature(__instance,
                    TargetTime(__instance) - TimePlanted(__instance));
                if (double.IsPositiveInfinity(left))
                {
                    __result += "\nWon't mature before winter";
                    return;
                }

                double rounded = Math.Ceiling(left);
                TimeSpan remaining = TimeSpan.FromSeconds(Math.Max(0d, rounded));

                __result += remaining.TotalSeconds > 0d
                    ? $"\nGrowth time left: {(int)remaining.TotalMinutes}:{remaining.Seconds:00}"
                    : "\nReady to grow";
            }
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
        internal static class HarvestPatch
        {
            /// <summary>
            /// __state stays null when nothing changes, including a multiplier of exactly 1, which
            /// tells the Finalizer not to restore. Both radii scale together, so 2 at 1.5 becomes 3
            /// for this swing.
            /// </summary>
            private static void Prefix(Attack __instance, Humanoid ___m_character, out (float, float)? __state)
            {
                __state = null;
                if (!Farm.Value || !Plugin.GameplayAllowed || !__instance.m_harvest ||
                    !Plugin.Local(___m_character as Player) || harvestRange.Value == 1f) return;

                __state = (__instance.m_harvestRadius, __instance.m_harvestRadiusMaxLevel);
                __instance.m_harvestRadius *= harvestRange.Value;
                __instance.m_harvestRadiusMaxLevel *= harvestRange.Value;
            }

            /// <summary>
            /// Restores the radii even if DoMeleeAttack throws, so the next swing does not scale an
            /// already scaled radius.
            /// </summary>
            private static void Finalizer(Attack __instance, (float, float)? __state)
            {
                if (__state is { } original)
                {
                    __instance.m_harvestRadius = original.Item1;
                    __instance.m_harvestRadiusMaxLevel = original.Item2;
                }
            }
        }

        [HarmonyPatch(typeof(Vagon), nameof(Vagon.UpdateMass))]
        internal static class CartPatch
        {
            /// <summary>
            /// Saved before the early return, so the Finalizer always restores it. At the default
            /// 0.6, a factor of 1 becomes 0.6 for this call only.
            /// </summary>
            private static void Prefix(Vagon __instance, out float __state)
            {
                __state = __instance.m_itemWeightMassFactor;

                // Only the vanilla Cart prefab is affected.
                if (!Hauling.Value || !Plugin.GameplayAllowed || Utils.GetPrefabName(__instance.gameObject) != "Cart")
                    return;

                __instance.m_itemWeightMassFactor *= cartWeight.Value;
            }

            private static void Finalizer(Vagon __instance, float __state)
            {
                __instance.m_itemWeightMassFactor = __state;
            }
        }
    }
}
