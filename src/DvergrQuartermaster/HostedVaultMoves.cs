/*
 * Intercepts the game's move, drop, take-all and stack-all paths for inventories. When either side
 * is the open hosted vault, the move is done here through MoveBatch or MoveToSlot and vanilla is
 * skipped. Otherwise, a move out of the local bag into another inventory, or a drop touching it,
 * first calls SettleHostedVaultBeforeExport and runs vanilla only if that returns true. MoveBatch
 * stages eligible items into a VaultInventoryPlan for the destination, applies the plan once, and
 * only then reduces the sources by the staged counts. Both move paths end by notifying each
 * changed inventory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace DvergrQuartermaster;

/// <summary>
/// Makes the native bag gestures move items between the local bag and the open hosted vault: drag/drop moves
/// the exact stack, Take all moves the container's items into the bag, and Stack all places bag items the
/// container already holds. Moves out of the local bag elsewhere settle the hosted vault first.
/// </summary>
internal static class HostedVaultMoves
{
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), typeof(Inventory), typeof(ItemDrop.ItemData))]
    private static class MoveStack
    {
        private static bool Prefix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item)
        {
            if (!IsVaultTransfer(fromInventory, __instance))
            {
                return CanMoveOutOfBag(fromInventory, __instance);
            }

            // Vanilla treats null as "every compatible item", which belongs to the bulk gestures below.
            if (item is not null)
            {
                MoveBatch(fromInventory, __instance, selected: item);
            }

            // Returning false for a null item also blocks vanilla's bulk move while the vault is
            // involved.
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
    private static class DropStack
    {
        // Runs last; other drops between the local bag and another inventory settle the hosted vault first.
        [HarmonyPriority(Priority.Last)]
        private static bool Prefix(
            InventoryGrid __instance,
            Inventory fromInventory,
            ItemDrop.ItemData item,
            int amount,
            Vector2i pos,
            ref bool __result)
        {
            Inventory target = __instance.GetInventory();
            if (!IsVaultTransfer(fromInventory, target))
            {
                // Drops within a single inventory, or between inventories that don't include the
                // local bag, run vanilla unchanged.
                if (!ReferenceEquals(fromInventory, target) && (IsLocalBag(fromInventory) || IsLocalBag(target)))
                {
                    return QuartermasterPlugin.SettleHostedVaultBeforeExport();
                }

                return true;
            }

            // __result is true only when the whole requested amount was placed.
            __result = MoveToSlot(fromInventory, target, item, amount, pos);
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveAll))]
    private static class TakeAll
    {
        private static bool Prefix(Inventory __instance, Inventory fromInventory)
        {
            if (!IsVaultTransfer(fromInventory, __instance))
            {
                return CanMoveOutOfBag(fromInventory, __instance);
            }

            // `fromInventory` is the container and `__instance` is the local bag.
            MoveBatch(fromInventory, __instance, preferSourceSlots: true);
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.StackAll))]
    private static class PlaceStacks
    {
        private static bool Prefix(Inventory __instance, Inventory fromInventory, bool message, ref int __result)
        {
            if (!IsVaultTransfer(fromInventory, __instance))
            {
                return CanMoveOutOfBag(fromInventory, __instance);
            }

            // `fromInventory` is the local bag, `__instance` is the container: put its compatible stacks back.
            int moved = MoveBatch(fromInventory, __instance, matchingOnly: true);
            if (message && Player.m_localPlayer)
            {
                Player.m_localPlayer.Message(
                    MessageHud.MessageType.Center,
                    moved == 0 ? "$msg_stackall_none" : "$msg_stackall " + moved);
            }

            if (Game.instance)
            {
                Game.instance.IncrementPlayerStat(PlayerStatType.Stackall);
            }

            // With a message, the result is the units moved; without one, it is the container's
            // item count.
            __result = message ? moved : __instance.CountItems();
            return false;
        }
    }

    private static bool IsVaultTransfer(Inventory from, Inventory to)
    {
        return from is not null && to is not null && (
            QuartermasterPlugin.IsOpenHostedVaultInventory(from) ||
            QuartermasterPlugin.IsOpenHostedVaultInventory(to));
    }

    private static bool CanMove(ItemDrop.ItemData item)
    {
        // An item can move only if it has a drop prefab, a positive stack, and is neither equipped
        // nor a quest item.
        return item is not null && item.m_dropPrefab && item.m_stack > 0 && !item.m_equipped &&
            !item.m_shared.m_questItem;
    }

    private static bool IsLocalBag(Inventory inventory)
    {
        return Player.m_localPlayer && ReferenceEquals(inventory, Player.m_localPlayer.GetInventory());
    }

    private static bool CanMoveOutOfBag(Inventory from, Inventory to)
    {
        // Rearranging within one inventory, and moves that don't start in the local bag, pass;
        // otherwise the settle result decides.
        return ReferenceEquals(from, to) || !IsLocalBag(from) || QuartermasterPlugin.SettleHostedVaultBeforeExport();
    }

    /// <summary>
    /// Transfers as much as fits the destination and returns the amount moved.
    /// </summary>
    internal static int MoveBatch(
        Inventory from,
        Inventory to,
        bool matchingOnly = false,
        bool preferSourceSlots = false,
        ItemDrop.ItemData selected = null)
    {
        if (ReferenceEquals(from, to))
        {
            return 0;
        }

        // For Stack all, only items whose prefab the destination already holds are considered.
        HashSet<GameObject> existing = matchingOnly
            ? to.GetAllItems().Select(item => item.m_dropPrefab).ToHashSet()
            : null;
        // A copy is iterated, so removals later on can't disturb the loop.
        ItemDrop.ItemData[] items = selected is null ? from.GetAllItems().ToArray() : new[] { selected };
        // Bulk gestures skip items at or below the transfer rows: with 4 rows, an item at y=4
        // stays put. A single selected item ignores this limit.
        int rows = QuartermasterPlugin.TransferRows(from);
        VaultInventoryPlan plan = new(to);
        List<(ItemDrop.ItemData Source, int Count)> removals = new();
        int moved = 0;

        foreach (ItemDrop.ItemData item in items)
        {
            if (!CanMove(item) || (selected is null && item.m_gridPos.y >= rows))
            {
                continue;
            }

            if (existing is not null && !existing.Contains(item.m_dropPrefab))
            {
                continue;
            }

            // Skips items no longer in the source inventory.
            if (!from.ContainsItem(item))
            {
                continue;
            }

            // Stage returns how many units the plan reserved in the destination; Take all passes
            // the item's own grid position as the preferred slot.
            int count = plan.Stage(item, item.m_stack, preferSourceSlots ? item.m_gridPos : null);
            if (count != 0)
            {
                removals.Add((item, count));
                moved += count;
            }
        }

        // Nothing is applied or notified when nothing fits; the destination is filled before any
        // source is reduced.
        if (moved > 0)
        {
            plan.Apply();
            foreach ((ItemDrop.ItemData source, int count) in removals)
            {
                // A partial count leaves the remainder in its source slot.
                RemoveQuantity(from, source, count);
            }

            Changed(from, to);
        }

        return moved;
    }

    /// <summary>
    /// Dragging a whole stack onto a slot occupied by a different item swaps the two; otherwise as much as
    /// fits the target slot is moved.
    /// </summary>
    internal static bool MoveToSlot(Inventory from, Inventory to, ItemDrop.ItemData item, int amount, Vector2i target)
    {
        // The amount must lie between 1 and the stack size, and the target must be a valid
        // transfer slot.
        if (!CanMove(item) || !from.ContainsItem(item) || amount < 1 || amount > item.m_stack ||
            !VaultStackTransfer.ContainsTransferSlot(to, target))
        {
            return false;
        }

        ItemDrop.ItemData existing = to.GetItemAt(target.x, target.y);
        // Dropping an item onto itself counts as success with no change.
        if (ReferenceEquals(existing, item))
        {
            return true;
        }

        // A different occupant is swapped only when the whole stack is dragged and the occupant
        // can move; dragging 5 of 10 onto it fails.
        if (existing is not null && !VaultStackTransfer.SameStackData(existing, item))
        {
            if (amount != item.m_stack || !CanMove(existing))
            {
                return false;
            }

            // Within one inventory, only the positions need exchanging.
            if (!ReferenceEquals(from, to))
            {
                from.GetAllItems().Remove(item);
                to.GetAllItems().Remove(existing);
                from.GetAllItems().Add(existing);
                to.GetAllItems().Add(item);
            }

            // The occupant takes the item's old position before the item's position is
            // overwritten.
            existing.m_gridPos = item.m_gridPos;
            item.m_gridPos = target;
            Changed(from, to);
            return true;
        }

        // Capped by the room at the target: 30 dragged onto 80 of a 100-stack moves 20, and the
        // call returns false because 20 is not 30.
        int requested = Math.Min(amount, VaultStackTransfer.CapacityAt(to, target, item));
        if (requested == 0)
        {
            return false;
        }

        // A clone is placed, so the source is reduced only after placement succeeds.
        ItemDrop.ItemData clone = item.Clone();
        clone.m_stack = requested;
        if (!VaultStackTransfer.TryPlace(to, target, clone, out _, out _))
        {
            return false;
        }

        RemoveQuantity(from, item, requested);
        Changed(from, to);
        return requested == amount;
    }

    private static void RemoveQuantity(Inventory inventory, ItemDrop.ItemData item, int count)
    {
        // An item emptied to zero is removed from its inventory.
        item.m_stack -= count;
        if (item.m_stack == 0)
        {
            inventory.GetAllItems().Remove(item);
        }
    }

    /// <summary>
    /// A single inventory is notified once, even when it is both source and destination.
    /// </summary>
    private static void Changed(Inventory from, Inventory to)
    {
        QuartermasterPlugin.NotifyInventoryChanged(from);
        if (!ReferenceEquals(from, to))
        {
            QuartermasterPlugin.NotifyInventoryChanged(to);
        }
    }
}
