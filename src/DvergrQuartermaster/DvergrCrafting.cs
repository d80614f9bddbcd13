/*
 * Turns a crafting station prefab into a Dvergr crafter whose level is bought with Coins instead
 * of built extensions, and clones the hammer's extension pieces for that station as coin-priced
 * upgrade pieces. Harmony patches on CraftingStation send a coin item used on the crafter to a
 * yes/no quote that starts WorkshopExchange.BeginUpgrade. Other patches add the purchased upgrade
 * count from DvergrBuildInvestment to the extension count and rewrite the hover name and text.
 * Interaction is refused while the placement payment is pending, and extension lookup keeps marked
 * upgrade pieces and ordinary extensions on their own kinds of station.
 */
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace DvergrQuartermaster
{
    internal sealed class DvergrCrafting : MonoBehaviour
    {
        private const int Price = 250;
        [SerializeField] private int maximumLevel;
        internal int MaximumLevel => maximumLevel;
        private CraftingStation station;
        private ZNetView view;
        private Animator animator;
        private float nextVoice;

        /// <summary>
        /// Clears the roof and fire requirements and their indicator objects, and uses the prefab
        /// root as the connection point for extensions.
        /// </summary>
        internal static void Attach(GameObject prefab, int maximumLevel)
        {
            prefab.AddComponent<DvergrCrafting>().maximumLevel = maximumLevel;
            var station = prefab.GetComponent<CraftingStation>();
            station.m_craftRequireRoof = false;
            station.m_craftRequireFire = false;
            station.m_inUseObject = null;
            station.m_haveFireObject = null;
            station.m_connectionPoint = prefab.transform;
            station.m_hoverOffset = 1f;
            station.m_useDistance = 3f;
        }

        // Only hammer pieces that extend this station become Dvergr upgrade pieces.
        internal static int RegisterLegacyUpgrades(CraftingStation station, string crafter)
        {
            // Returns 0 without cloning when the Hammer or Coins prefab, or the hammer's build
            // piece table, is missing.
            var manager = PrefabManager.Instance;
            var hammer = manager.GetPrefab("Hammer");
            var coins = manager.GetPrefab("Coins");
            var pieces = hammer ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
            if (!pieces || !coins) return 0;
            int count = 0;
            foreach (var original in pieces.m_pieces)
            {
                // Skips pieces that do not extend a station with the same m_name as the given one.
                if (!original || !original.TryGetComponent(out StationExtension legacy) || !legacy.m_craftingStation || legacy.m_craftingStation.m_name != station.m_name) continue;
                var clone = manager.CreateClonedPrefab("Solrenia_DvergrUpgrade_" + original.name, original);
                var piece = clone.GetComponent<Piece>();
                piece.m_name = "Dvergr " + piece.m_name;
                piece.m_description = "Adds one crafting level to a nearby " + crafter + ".";
                // A single requirement of 250 Coins with recovery off replaces the whole recipe,
                // and the crafting station requirement is removed as well.
                piece.m_resources = new[] { new Piece.Requirement { m_resItem = coins.GetComponent<ItemDrop>(), m_amount = Price, m_recover = false } };
                piece.m_craftingStation = null;
                piece.m_onlyInBiome = Heightmap.Biome.None;
                clone.GetComponent<StationExtension>().m_maxStationDistance = 5f;
                // Both components are needed: DvergrStationUpgrade routes the clone to Dvergr
                // stations, and DvergrBuildInvestment sends its placement through coin tracking.
                clone.AddComponent<DvergrStationUpgrade>();
                clone.AddComponent<DvergrBuildInvestment>();
                manager.AddPrefab(clone);
                count++;
            }
            return count;
        }

        private void Start()
        {
            animator = GetComponentInChildren<Animator>(true);
            DvergrPresentation.Stand(animator);
            station = GetComponent<CraftingStation>();
            view = GetComponent<ZNetView>();
        }

        private void LateUpdate()
        {
            if (Player.m_localPlayer) DvergrPresentation.MaintainIdlePose(animator);
        }

        private bool CanUpgrade(Player player)
        {
            // Requires a local, living player who is not teleporting or in a cutscene, plus a
            // valid view, use distance and private area access at the station's position.
            return player && player == Player.m_localPlayer && !player.IsDead() && !player.IsTeleporting() && !player.InCutscene() &&
                view && view.IsValid() && station.InUseDistance(player) && PrivateArea.CheckAccess(transform.position, 0f, true, false);
        }

        private void Quote(Player player)
        {
            if (!CanUpgrade(player) || !DvergrBuildInvestment.AllowInteraction(gameObject, player)) return;
            var level = station.GetLevel(true);
            // The level already includes purchased upgrades through the extension count patch
            // below.
            if (level >= maximumLevel) { Tell(player, "This Dvergr is fully upgraded."); return; }
            var name = station.GetHoverName();
            // answered stops a second button press from acting once either callback has run.
            bool answered = false;
            UnifiedPopup.Push(new YesNoPopup("Upgrade " + name, "Raise the crafting level to " + (level + 1) + " for " + Price + " Coins?",
                new PopupButtonCallback(() => { if (answered) return; answered = true; UnifiedPopup.Pop();
                    // The Yes path checks again that the crafter still exists, that the player may
                    // still upgrade, and that the level has not changed since the quote. A quote
                    // made at level 3 therefore cannot buy again after another purchase has raised
                    // it.
                    if (this && CanUpgrade(player) && station.GetLevel(true) == level) WorkshopExchange.BeginUpgrade(player, view); }),
                new PopupButtonCallback(() => { if (answered) return; answered = true; UnifiedPopup.Pop(); }), true, false));
        }

        internal void PlayVoice()
        {
            // Voice lines are throttled to one per eight seconds of unscaled time.
            if (Time.unscaledTime < nextVoice) return;
            nextVoice = Time.unscaledTime + 8;
            DvergrPresentation.PlayNativeVoice(transform);
        }

        [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.GetHoverName))]
        private static class CrafterHoverName
        {
            private static void Postfix(CraftingStation __instance, ref string __result) { if (__instance.TryGetComponent(out DvergrCrafting _)) __result = __instance.GetComponent<Piece>().m_name; }
        }
        [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.GetHoverText))]
        private static class CrafterHoverText
        {
            private static void Postfix(CraftingStation __instance, ref string __result)
            {
                var player = Player.m_localPlayer;
                // Hover text is replaced only for Dvergr crafters within use distance of the local
                // player.
                if (!player || !__instance.TryGetComponent(out DvergrCrafting crafter) || !__instance.InUseDistance(player)) return;
                int level = __instance.GetLevel(true);
                __result = Localization.instance.Localize(__instance.GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
                // The coin offer line appears only while the level is below maximumLevel.
                if (level < crafter.maximumLevel) __result += "\nOffer " + Price + " Coins from your hotbar";
            }
        }

        private static void Tell(Player player, string message)
        {
            player.Message(MessageHud.MessageType.Center, message);
        }

        [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.Interact))]
        private static class CrafterVoice
        {
            private static bool Prefix(CraftingStation __instance, Humanoid user, bool repeat)
            {
                // Repeated presses, non-player users and ordinary stations pass through. For the
                // rest, AllowInteraction decides.
                return repeat || user is not Player player || !__instance.TryGetComponent(out DvergrCrafting _) ||
                    DvergrBuildInvestment.AllowInteraction(__instance.gameObject, player);
            }
            private static void Postfix(CraftingStation __instance, Humanoid user, bool repeat)
            {
                // Plays the voice only when this interaction left the local player using this
                // station.
                if (!repeat && user is Player player && player == Player.m_localPlayer && player.GetCurrentCraftingStation() == __instance && __instance.TryGetComponent(out DvergrCrafting crafter)) crafter.PlayVoice();
            }
        }
        [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.UseItem))]
        private static class PayCrafter
        {
            private static bool Prefix(CraftingStation __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
            {
                // Only Coins (shared name $item_coins) used by the local player on a Dvergr
                // crafter are intercepted.
                if (!__instance.TryGetComponent(out DvergrCrafting crafter) || user is not Player player || player != Player.m_localPlayer ||
                    item?.m_shared.m_name != "$item_coins") return true;
                // Reports the item as handled and skips the original UseItem.
                crafter.Quote(player); __result = true; return false;
            }
        }
        [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.GetExtentionCount))]
        private static class CraftingLevel
        {
            private static void Postfix(CraftingStation __instance, ref int __result)
            {
                if (!__instance.TryGetComponent(out DvergrCrafting crafter)) return;
                // Purchased upgrades count as extensions, and count as 0 when the view is
                // unavailable.
                int purchased = crafter.view && crafter.view.IsValid() ? DvergrBuildInvestment.UpgradeCount(crafter.view.GetZDO()) : 0;
                // The sum is capped at maximumLevel - 1: with maximumLevel 5, 2 built extensions
                // and 3 purchased upgrades give 4.
                __result = Mathf.Min(__result + purchased, crafter.maximumLevel - 1);
            }
        }

        [HarmonyPatch(typeof(StationExtension), nameof(StationExtension.FindExtensions))]
        private static class IsolateLegacyUpgrades
        {
            private static void Postfix(CraftingStation station, System.Collections.Generic.List<StationExtension> extensions)
            {
                bool dvergr = station.TryGetComponent(out DvergrCrafting _);
                // A Dvergr station keeps only marked upgrade pieces, and every other station keeps
                // only unmarked extensions.
                extensions.RemoveAll(extension => extension.TryGetComponent(out DvergrStationUpgrade _) != dvergr);
            }
        }
    }

    // Inert marker that keeps Dvergr upgrade pieces apart from ordinary station extensions.
    internal sealed class DvergrStationUpgrade : MonoBehaviour { }
}
