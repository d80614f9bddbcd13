/*
 * Decides where item stacks may go in an inventory's transfer rows and how a drag between slots
 * resolves. FindSlot and CapacityAt only use rows below QuartermasterPlugin.TransferRows, and
 * TryPlace works through CapacityAt, so it shares that limit. PlanRearrangement checks against the
 * whole grid. All of them treat two items as one stack only through SameStackData.
 */
using System;

namespace DvergrQuartermaster;

internal static class VaultStackTransfer
{
    /// <summary>
    /// Outcome of PlanRearrangement; the quantity it returns alongside is zero only when Blocked.
    /// </summary>
    internal enum Rearrangement
    {
        Blocked,
        Move,
        Merge,
        Swap
    }

    /// <summary>
    /// Empty slots take a full stack and occupied ones only their merge room; slots outside the
    /// transfer rows take nothing.
    /// </summary>
    internal static int CapacityAt(Inventory inventory, Vector2i slot, ItemDrop.ItemData item)
    {
        if (!ContainsTransferSlot(inventory, slot))
            return 0;
        ItemDrop.ItemData existing = inventory.GetItemAt(slot.x, slot.y);
        return existing != null ? MergeCapacity(existing, item) : item.m_shared.m_maxStackSize;
    }

    internal static bool FindSlot(Inventory inventory, ItemDrop.ItemData item, int quantity,
        out Vector2i slot, bool topFirst = false)
    {
        slot = default;
        // A quantity that no single stack could hold is refused before any slot is searched.
        if (quantity <= 0 || quantity > item.m_shared.m_maxStackSize)
            return false;
        int vaultRows = QuartermasterPlugin.TransferRows(inventory);
        // Partial stacks are filled first, in the inventory's item order, before any empty slot is
        // used.
        foreach (ItemDrop.ItemData existing in inventory.GetAllItems())
        {
            if (existing.m_gridPos.y >= vaultRows)
                continue;
            if (MergeCapacity(existing, item) >= quantity)
            {
                slot = existing.m_gridPos;
                return true;
            }
        }
        for (int row = 0; row < vaultRows; row++)
        {
            // With three transfer rows, topFirst visits y 0,1,2, and otherwise 2,1,0; each row is
            // scanned left to right.
            int y = topFirst ? row : vaultRows - row - 1;
            for (int x = 0; x < inventory.GetWidth(); x++)
                if (inventory.GetItemAt(x, y) == null)
                {
                    slot = new Vector2i(x, y);
                    return true;
                }
        }
        return false;
    }

    internal static bool TryPlace(Inventory inventory, Vector2i slot, ItemDrop.ItemData incoming,
        out ItemDrop.ItemData affected, out int previousQuantity)
    {
        affected = null;
        previousQuantity = 0;
        // The whole incoming stack must fit, so a partial placement never happens.
        if (CapacityAt(inventory, slot, incoming) < incoming.m_stack)
            return false;
        affected = inventory.GetItemAt(slot.x, slot.y);
        if (affected == null)
        {
            // The incoming object itself becomes the stored item at that slot.
            affected = incoming;
            affected.m_gridPos = slot;
            inventory.GetAllItems().Add(affected);
            return true;
        }
        // Zero for a fresh placement and the old count after a merge, so the caller can restore
        // the stack.
        previousQuantity = affected.m_stack;
        affected.m_stack += incoming.m_stack;
        return true;
    }

    internal static Rearrangement PlanRearrangement(Inventory inventory, ItemDrop.ItemData source,
        Vector2i to, int requested, out int quantity)
    {
        quantity = 0;
        if (source == null || source.m_gridPos == to || source.m_shared.m_questItem ||
            requested <= 0 || requested > source.m_stack || !ContainsSlot(inventory, to))
            return Rearrangement.Blocked;
        // Each check above returns Blocked with quantity left at zero.
        ItemDrop.ItemData existing = inventory.GetItemAt(to.x, to.y);
        if (existing == null)
        {
            quantity = requested;
            return Rearrangement.Move;
        }
        if (SameStackData(existing, source))
        {
            // A stack of max 50 holding 45, with 10 requested, merges 5.
            quantity = Math.Min(requested, existing.m_shared.m_maxStackSize - existing.m_stack);
            return quantity <= 0 ? Rearrangement.Blocked : Rearrangement.Merge;
        }
        // Unlike items only swap when the entire source stack moves.
        if (requested != source.m_stack || existing.m_shared.m_questItem)
            return Rearrangement.Blocked;
        quantity = requested;
        return Rearrangement.Swap;
    }
    internal static bool ContainsSlot(Inventory inventory, Vector2i slot) =>
        slot.x >= 0 && slot.x < inventory.GetWidth() && slot.y >= 0 && slot.y < inventory.GetHeight();

    internal static bool ContainsTransferSlot(Inventory inventory, Vector2i slot) =>
        slot.x >= 0 && slot.x < inventory.GetWidth() &&
        slot.y >= 0 && slot.y < QuartermasterPlugin.TransferRows(inventory);

    /// <summary>
    /// Zero when the stack is full or the items differ, so FindSlot and CapacityAt skip such
    /// stacks.
    /// </summary>
    private static int MergeCapacity(ItemDrop.ItemData existing, ItemDrop.ItemData incoming)
    {
        int space = existing.m_shared.m_maxStackSize - existing.m_stack;
        return space > 0 && SameStackData(existing, incoming) ? space : 0;
    }

    /// <summary>
    /// Durability matches to hundredths, so 99.996 and 100.004 both round to 10000. Crafter names
    /// count only for crafted items. With equal counts, the key check means the custom data are
    /// identical.
    /// </summary>
    internal static bool SameStackData(ItemDrop.ItemData existing, ItemDrop.ItemData incoming) =>
        !ReferenceEquals(existing, incoming) && !existing.m_equipped && !incoming.m_equipped &&
        existing.m_dropPrefab == incoming.m_dropPrefab && existing.IsSameType(incoming) &&
        existing.m_quality == incoming.m_quality && existing.m_variant == incoming.m_variant &&
        existing.m_pickedUp == incoming.m_pickedUp && existing.m_crafterID == incoming.m_crafterID &&
        (existing.m_crafterID == 0L || existing.m_crafterName == incoming.m_crafterName) &&
        Math.Round(existing.m_durability * 100f) == Math.Round(incoming.m_durability * 100f) &&
        existing.m_cheated == incoming.m_cheated && existing.m_customData.Count == incoming.m_customData.Count &&
        System.Linq.Enumerable.All(existing.m_customData, entry =>
            incoming.m_customData.TryGetValue(entry.Key, out string value) && value == entry.Value);
}
