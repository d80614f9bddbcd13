/*
 * Provides inventory and item helpers: a row count that respects another plugin's visible rows
 * when that plugin is present, an equipped check that includes the hidden left and right item
 * fields, and the rules for merging stacks. Until Bind finds the other plugin's API, visibleRows
 * is null and BagRows uses the full inventory height.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace ValreFen
{
    /// <summary>
    /// Optional integration with the Equipment and Quick Slots mod.
    /// </summary>
    internal static class ItemStacks
    {
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenRight =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenLeft =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");

        private static Func<int> visibleRows;

        internal static void Bind()
        {
            // Returns when the plugin is not registered or its instance is a null or destroyed
            // Unity object, leaving visibleRows null.
            if (!Chainloader.PluginInfos.TryGetValue("randyknapp.mods.equipmentandquickslots", out var info) || !info.Instance)
                return;

            var type = info.Instance.GetType().Assembly.GetType("EquipmentAndQuickSlots.API");
            var method = type == null ? null : AccessTools.Method(type, "GetVisibleRows");
            if (method != null)
                visibleRows = AccessTools.MethodDelegate<Func<int>>(method);
        }

        /// <summary>
        /// With a height of 6, a reported 4 rows gives 4 and a reported 8 gives 6.
        /// </summary>
        internal static int BagRows(Inventory inventory) => Math.Min(inventory.GetHeight(), visibleRows?.Invoke() ?? inventory.GetHeight());
        internal static bool IsEquipped(Player player, ItemDrop.ItemData item) =>
            item.m_equipped || player.IsItemEquiped(item) || HiddenLeft(player) == item || HiddenRight(player) == item;

        internal static bool SameItem(ItemDrop.ItemData a, ItemDrop.ItemData b) => a.m_dropPrefab && a.m_dropPrefab == b.m_dropPrefab;
        /// <summary>
        /// Durability must match only for items that use it. Custom data must match key for key,
        /// and because the counts are also equal, the match holds in both directions.
        /// </summary>
        internal static bool CanMerge(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
            SameItem(a, b) && a.IsSameType(b) && a.m_quality == b.m_quality && a.m_variant == b.m_variant &&
            a.m_cheated == b.m_cheated && a.m_crafterID == b.m_crafterID && a.m_crafterName == b.m_crafterName &&
            (!a.m_shared.m_useDurability || a.m_durability == b.m_durability) && a.m_customData.Count == b.m_customData.Count &&
            a.m_customData.All(pair => b.m_customData.TryGetValue(pair.Key, out var other) && other == pair.Value);
    }
}
