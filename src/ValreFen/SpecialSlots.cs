/*
 * Keeps two dedicated grid rows in the local player's inventory, one for equipped gear and one for
 * quick slots, by storing items there under ordinary grid positions on rows far past the bag.
 * Harmony patches make free-space queries count only bag cells, file newly equipped gear into its
 * column, stop dedicated-row items from being dropped during inventory validation, give them real
 * cells in a grave, and control drops onto occupied cells. A per-player Update postfix reapplies
 * the layout whenever the quick-slot or equipment setting changes, and it runs a one-time
 * migration from the legacy shortcut row. Code here that edits positions directly then calls the
 * inventory's Changed method.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValreFen;

static class SpecialSlots
{
    const int GearRow = 253;                                          // dedicated equipment row, outside the bag
    const int QuickRow = 254;                                         // second dedicated grid row

    const string MigrationKey = "zaldarex.dedicatedInventorySlots";        // save-local Player private data
    /// <summary>
    /// Holds the last layout applied per player, so the Update postfix can return early when
    /// nothing changed; ConditionalWeakTable lets an entry go away with its Player.
    /// </summary>
    static readonly ConditionalWeakTable<Player, Settings> Applied = new();
    /// <summary>
    /// The order here fixes each type's column in the equipment row: Helmet is column 0 and Trinket
    /// is column 5.
    /// </summary>
    static readonly ItemDrop.ItemData.ItemType[] Gear =
    {
        ItemDrop.ItemData.ItemType.Helmet,
        ItemDrop.ItemData.ItemType.Chest,
        ItemDrop.ItemData.ItemType.Legs,
        ItemDrop.ItemData.ItemType.Shoulder,
        ItemDrop.ItemData.ItemType.Utility,
        ItemDrop.ItemData.ItemType.Trinket,
    };
    /// <summary>
    /// Bound once to Inventory's non-public Changed method, so that direct m_gridPos edits still
    /// trigger the inventory's change handling.
    /// </summary>
    static readonly Action<Inventory, bool, bool> InventoryChanged =
        AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(AccessTools.DeclaredMethod(typeof(Inventory), "Changed"));
    /// <summary>
    /// Gates both the filing of equipment into the gear row and its return to the bag.
    /// </summary>
    internal static bool EquipmentActive;

    [ThreadStatic] static Humanoid validatingPositions;               // set while Humanoid.DropInvalidItems runs

    internal static Vector2i QuickPosition(int column) => new(column, QuickRow);
    internal static Vector2i GearPosition(int column) => new(column, GearRow);

    // Items in the dedicated rows keep their normal Inventory.m_gridPos, just on rows past the bag.
    internal static bool IsQuick(Vector2i pos) => pos.y == QuickRow && pos.x is >= 0 and < 3;
    /// <summary>
    /// Valid gear columns run from 0 to Gear.Length - 1, which is six cells.
    /// </summary>
    static bool IsGear(Vector2i pos) => pos.y == GearRow && pos.x >= 0 && pos.x < Gear.Length;
    static bool IsSpecial(Vector2i pos) => IsQuick(pos) || IsGear(pos);

    /// <summary>
    /// Ready stays false until the first pass, so the first Update always applies the layout.
    /// </summary>
    sealed class Settings
    {
        internal bool Ready;
        internal bool Quick, Armor;
    }

    internal static ItemDrop.ItemData Quick(Inventory inventory, int column) => inventory.GetItemAt(column, QuickRow);
    internal static ItemDrop.ItemData Equipment(Inventory inventory, int column) => inventory.GetItemAt(column, GearRow);

    static bool LocalInventory(Inventory inventory) =>
        Player.m_localPlayer && Player.m_localPlayer.GetInventory() == inventory;

    // Bag cells left free, counting only items that are not in a dedicated row.
    static int FreeBagCells(Inventory inventory)
    {
        var occupied = 0;
        foreach (var item in inventory.GetAllItems()) occupied += IsSpecial(item.m_gridPos) ? 0 : 1;
        return Math.Max(0, inventory.GetWidth() * inventory.GetHeight() - occupied);
    }

    /// <summary>
    /// Moves items out of any dedicated row that is now disabled and into free bag cells. With both
    /// features on, nothing is disabled, so it returns at once.
    /// </summary>
    static void RestoreDisabled(Inventory bag, bool quick)
    {
        if (quick && EquipmentActive) return;

        var height = bag.GetHeight();
        foreach (var item in bag.GetAllItems())
        {
            if (!quick && IsQuick(item.m_gridPos) || !EquipmentActive && IsGear(item.m_gridPos))
            {
                var pos = FreeCell(bag);
                // A negative y means the bag is full and already at its height cap, so the item
                // stays in its dedicated row.
                if (pos.y >= 0) item.m_gridPos = pos;
            }
        }

        // FreeCell may have grown the bag, so the local player's stored inventory size is updated
        // to the new height.
        if (height != bag.GetHeight() && Player.m_localPlayer)
            Player.m_localPlayer.SetInventorySize(bag.GetHeight());
    }

    /// <summary>
    /// Scans row by row for the first empty cell. If every cell is taken and the height is under 9,
    /// it adds one row and returns its first cell: a full 8x4 bag becomes 8x5 and yields (0,4).
    /// </summary>
    static Vector2i FreeCell(Inventory bag)
    {
        var width = bag.GetWidth();
        var height = bag.GetHeight();
        for (var y = 0; y < height; ++y)
            for (var x = 0; x < width; ++x)
                if (bag.GetItemAt(x, y) == null) return new(x, y);

        if (height >= 9) return new(-1, -1);
        bag.SetHeight(height + 1);
        return new(0, height);
    }

    // Moves an equipment item into its column of the equipment row; an item already there takes
    // the moved item's old position.
    static bool FileEquipment(Inventory inventory, ItemDrop.ItemData item)
    {
        var column = Array.IndexOf(Gear, item.m_shared.m_itemType);
        if (column < 0) return false;

        var previous = Equipment(inventory, column);
        if (previous == item) return false;
        if (previous != null) previous.m_gridPos = item.m_gridPos;
        item.m_gridPos = GearPosition(column);
        return true;
    }

    /// <summary>
    /// Places amount of item at position in bag, merging, swapping or moving it. It returns false
    /// without changing anything when the request is invalid or cannot fit.
    /// </summary>
    internal static bool Place(Inventory bag, Inventory source, ItemDrop.ItemData item, int amount, Vector2i position)
    {
        if (source == null || !source.ContainsItem(item) || amount <= 0 || amount > item.m_stack) return false;
        // Quest items may be rearranged within this bag, but they are never pulled in from another
        // inventory.
        if (source != bag && item.m_shared.m_questItem) return false;

        var target = bag.GetItemAt(position.x, position.y);
        if (target == item) return true;
        // A gear cell accepts only the matching type for its column, and only the whole stack.
        if (IsGear(position) && (item.m_shared.m_itemType != Gear[position.x] || amount != item.m_stack)) return false;
        if (target != null && ItemStacks.CanMerge(target, item))
        {
            // A merge that would overflow is refused rather than split: 40 plus 20 with a max
            // stack of 50 fails.
            if (target.m_stack + amount > target.m_shared.m_maxStackSize) return false;
            target.m_stack += amount;
            source.RemoveItem(item, amount);
        }
        else if (source == bag && amount == item.m_stack)
        {
            // Swap positions within the same inventory.
            if (target != null)
            {
                // Refused because the swap would push an ordinary item into the gear row.
                if (IsGear(item.m_gridPos)) return false;
                target.m_gridPos = item.m_gridPos;
            }

            item.m_gridPos = position;
        }
        else
        {
            if (target != null) return false;

            // Move (part of) the stack from another inventory into the free cell.
            var clone = item.Clone();
            clone.m_gridPos = position;
            clone.m_stack = amount;
            clone.m_equipped = false;
            source.RemoveItem(item, amount);
            bag.GetAllItems().Add(clone);
        }

        InventoryChanged(bag, false, false);
        return true;
    }

    // Free-space queries on the local player's inventory ignore items held in the dedicated rows.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetEmptySlots))]
    internal static class EmptySlotsPatch
    {
        static void Postfix(Inventory __instance, ref int __result)
        {
            if (LocalInventory(__instance)) __result = FreeBagCells(__instance);
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveEmptySlot))]
    internal static class HasSpacePatch
    {
        static void Postfix(Inventory __instance, ref bool __result)
        {
            if (LocalInventory(__instance)) __result = FreeBagCells(__instance) > 0;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.SlotsUsedPercentage))]
    internal static class FillPercentagePatch
    {
        static void Postfix(Inventory __instance, ref float __result)
        {
            if (!LocalInventory(__instance)) return;
            // For example, with a capacity of 32 and 5 free bag cells, the result becomes 27 * 100
            // / 32 = 84.375. When the capacity is zero, the original result stays.
            var capacity = __instance.GetWidth() * __instance.GetHeight();
            if (capacity > 0) __result = (capacity - FreeBagCells(__instance)) * 100f / capacity;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), typeof(ItemDrop.ItemData), typeof(int))]
    internal static class CanAddPatch
    {
        static void Postfix(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
        {
            if (!LocalInventory(__instance)) return;
            // Replaces the original answer: room in matching stacks plus free bag cells times the
            // max stack must cover the request. A stack of zero or less means the item's whole
            // stack, so 10 + 2 * 50 = 110 covers any request up to 110.
            __result = __instance.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) +
                FreeBagCells(__instance) * item.m_shared.m_maxStackSize >= (stack > 0 ? stack : item.m_stack);
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    internal static class MigrationPatch
    {
        static void Postfix(Player __instance)
        {
            // Runs every frame, but it does real work only when a setting changed or the migration
            // is still pending.
            if (!Plugin.Local(__instance)) return;

            var quick = Extras.QuickSlotsActive && Extras.QuickSlots.Value;
            var migrate = quick && !__instance.m_customData.ContainsKey(MigrationKey);
            var state = Applied.GetOrCreateValue(__instance);
            // The state is recorded before the work, so a failure later in this pass is not
            // retried until a setting changes.
            if (state.Ready && state.Quick == quick && state.Armor == EquipmentActive && !migrate) return;
            state.Ready = true;
            state.Quick = quick;
            state.Armor = EquipmentActive;

            var inventory = __instance.GetInventory();
            if (EquipmentActive)
                foreach (var item in inventory.GetEquippedItems()) FileEquipment(inventory, item);

            // Once per save, move items from the old shortcut row into empty bound quick slots.
            if (migrate)
            {
                for (var column = 0; column < Extras.ShortcutCount; ++column)
                {
                    // Only columns with a bound key and an empty quick slot take the legacy item;
                    // otherwise that item stays where it was.
                    if (Extras.Shortcut(column).MainKey == KeyCode.None || Quick(inventory, column) != null) continue;
                    if (inventory.GetItemAt(column, Extras.LegacyShortcutRow) is { } legacy)
                        legacy.m_gridPos = QuickPosition(column);
                }

                // Written even when nothing moved, so the migration never runs twice for this
                // player's save data.
                __instance.m_customData[MigrationKey] = "1";
            }

            RestoreDisabled(inventory, quick);
            InventoryChanged(inventory, false, false);
        }
    }

    // Remembers which humanoid is currently validating its inventory.
    [HarmonyPatch(typeof(Humanoid), "DropInvalidItems")]
    internal static class ValidatePositionsPatch
    {
        /// <summary>
        /// The previous value is saved in __state and restored in the Finalizer, so nested calls
        /// and thrown exceptions still leave the outer value in place.
        /// </summary>
        static void Prefix(Humanoid __instance, out Humanoid __state)
        {
            __state = validatingPositions;
            validatingPositions = __instance;
        }

        static void Finalizer(Humanoid __state) => validatingPositions = __state;
    }

    // During that validation, a player's items in the dedicated rows are not dropped.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem), typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int))]
    internal static class KeepValidatedSlotsPatch
    {
        /// <summary>
        /// Returning false skips DropItem; non-players, other humanoids and bag items take the
        /// normal path.
        /// </summary>
        static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
            => __instance is not Player || validatingPositions != __instance || !IsSpecial(item.m_gridPos);
    }

    // Equipped gear of the local player moves into the equipment row.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    internal static class EquipPatch
    {
        static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            // Changed fires only when FileEquipment actually moved something.
            if (__result && EquipmentActive && Plugin.Local(__instance as Player) && FileEquipment(__instance.GetInventory(), item))
                InventoryChanged(__instance.GetInventory(), false, false);
        }
    }

    // Items from the dedicated rows get real cells in new rows of the grave inventory.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveInventoryToGrave))]
    internal static class GravePatch
    {
        /// <summary>
        /// Rows are appended below the grave's existing height, in row-major order. With a width of
        /// 8, a height of 4 and 10 such items, item 0 goes to (0,4), item 8 to (0,5) and item 9 to
        /// (1,5), and the height becomes 4 + ceil(10/8) = 6.
        /// </summary>
        static void Postfix(Inventory __instance, Inventory original)
        {
            if (!LocalInventory(original)) return;

            var rows = __instance.GetHeight();
            var width = __instance.GetWidth();
            var moved = 0;
            foreach (var item in __instance.GetAllItems()) if (IsSpecial(item.m_gridPos))
                item.m_gridPos = new(moved % width, rows + moved++ / width);
            if (moved == 0) return;

            __instance.SetHeight(rows + (moved + width - 1) / width);
            InventoryChanged(__instance, false, false);
        }
    }

    // Dropping an item from a dedicated row onto an occupied grid cell: a full quick-slot stack
    // swaps within the same inventory; other such drops are refused.
    [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
    internal static class SafeSwapPatch
    {
        static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item,
                           int amount, Vector2i pos, ref bool __result)
        {
            // Drops of ordinary bag items, and drops from other inventories, go straight to the
            // original method.
            if (!LocalInventory(fromInventory) || !IsSpecial(item.m_gridPos)) return true;

            var destination = __instance.GetInventory();
            var target = destination.GetItemAt(pos.x, pos.y);
            // Empty cells, the item itself and mergeable stacks are left to the original logic.
            if (target == null || target == item || ItemStacks.CanMerge(target, item)) return true;

            // Gear-row items, partial stacks and drops into another inventory end here with a
            // false result and no change.
            __result = destination == fromInventory && IsQuick(item.m_gridPos) && amount == item.m_stack;
            if (__result)
            {
                target.m_gridPos = item.m_gridPos;
                item.m_gridPos = pos;
                InventoryChanged(destination, false, false);
            }

            return false;
        }
    }
}
