/*
 * Packs several item stacks into one vault transfer payload and stages their placement in an
 * inventory. A batch is an int count followed by each item as an int length and its serialized
 * bytes. ReadItems accepts it only if every count, length and grid position checks out and no
 * bytes are left over. WritePayload and TryReadPayload tell a batch from a single item by one
 * trailing kind byte after the length-prefixed data. VaultInventoryPlan records planned stack
 * sizes without touching the inventory, so a caller can Stage, check the counts, then Apply or
 * drop the plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DvergrQuartermaster
{
    internal static class VaultBatch
    {
        internal const int MaxEntries = 600;
        internal const int MaxPayloadBytes = 491520;
        private const byte BatchKind = 1;

        /// <summary>
        /// Excludes equipped items, quest items, and stacks that are empty or above their own
        /// limit.
        /// </summary>
        internal static bool IsTransferable(ItemDrop.ItemData item)
        {
            return item != null && item.m_dropPrefab && item.m_equipped is false &&
                !item.m_shared.m_questItem && item.m_stack > 0 && item.m_stack <= item.m_shared.m_maxStackSize;
        }

        /// <summary>
        /// Merges only into prefabs the vault already holds. Returns null if any item is new to the
        /// vault or does not fully fit, and nothing changes until the caller applies the plan.
        /// </summary>
        internal static VaultInventoryPlan PlanStackDeposit(Inventory vault, List<ItemDrop.ItemData> incoming)
        {
            var vaultPrefabs = vault.GetAllItems().Select(item => item.m_dropPrefab).ToHashSet();
            VaultInventoryPlan plan = new VaultInventoryPlan(vault);
            foreach (ItemDrop.ItemData item in incoming)
            {
                if (!vaultPrefabs.Contains(item.m_dropPrefab) || plan.Stage(item, item.m_stack) != item.m_stack)
                {
                    return null;
                }
            }
            return plan;
        }

        internal static ZPackage BeginItems(int count)
        {
            ZPackage items = new ZPackage();
            items.Write(count);
            return items;
        }

        internal static byte[] SerializeStack(ItemDrop.ItemData item, int count)
        {
            // A clone is saved so the caller's stack size is left untouched.
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = count;
            ZPackage onePackage = new ZPackage();
            copy.Save(onePackage);
            return onePackage.GetArray();
        }

        internal static List<ItemDrop.ItemData> ReadItems(byte[] bytes)
        {
            // The payload must be longer than the 4-byte count and no larger than the batch limit.
            if (bytes.Length <= sizeof(int) || bytes.Length > MaxPayloadBytes)
            {
                return null;
            }
            ZPackage package = new ZPackage(bytes);
            int count = package.ReadInt();
            if (count <= 0 || count > MaxEntries)
            {
                return null;
            }
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(count);
            HashSet<Vector2i> positions = new HashSet<Vector2i>();
            for (int i = 0; i < count; ++i)
            {
                // Checked before each length so a short package is rejected instead of read past
                // its end.
                if (package.Size() - package.GetPos() < sizeof(int))
                {
                    return null;
                }
                int length = package.ReadInt();
                if (length <= 0 || length > SharedVaultReceipt.MaxItemBytes ||
                    length > package.Size() - package.GetPos())
                {
                    return null;
                }
                ItemDrop.ItemData item = QuartermasterPlugin.ReadTransferredItem(package.ReadByteArray(length));
                // Two items at the same grid position are refused, as both could not be placed
                // where sent.
                if (item == null || !positions.Add(item.m_gridPos))
                {
                    return null;
                }
                items.Add(item);
            }
            // Trailing bytes after the last item invalidate the whole batch.
            return package.GetPos() == package.Size() ? items : null;
        }

        internal static void WritePayload(ZPackage package, byte[] bytes, bool batch)
        {
            package.Write(bytes);
            if (batch)
            {
                package.Write(BatchKind);
            }
        }

        internal static bool TryReadPayload(ZPackage package, out byte[] bytes, out bool batch)
        {
            bytes = null;
            batch = false;
            if (package.Size() - package.GetPos() < sizeof(int))
            {
                return false;
            }
            int length = package.ReadInt();
            if (length <= 0 || length > MaxPayloadBytes)
            {
                return false;
            }
            // Exactly 0 bytes after the data means a single item and exactly 1 means a batch. A
            // length of 100 followed by 101 bytes is a batch whose last byte must be the kind
            // marker. A length larger than what is left gives a negative value and fails.
            int remaining = package.Size() - package.GetPos() - length;
            if (remaining != 0 && remaining != 1)
            {
                return false;
            }
            batch = remaining == 1;
            // A single item keeps the tighter per-item limit, although the first check allowed up
            // to MaxPayloadBytes.
            if (!batch && length > SharedVaultReceipt.MaxItemBytes)
            {
                return false;
            }
            bytes = package.ReadByteArray(length);
            return !batch || package.ReadByte() == BatchKind;
        }
    }

    /// <summary>
    /// Holds one Slot per cell of the transfer rows, indexed row by row. Before is the original
    /// stack size (0 for a cell the plan fills) and Quantity is the planned size.
    /// </summary>
    internal sealed class VaultInventoryPlan
    {
        private readonly Inventory inventory;
        private readonly Slot[] slots;
        private readonly int width;
        private readonly int height;

        internal VaultInventoryPlan(Inventory inventory)
        {
            this.inventory = inventory;
            width = inventory.GetWidth();
            height = QuartermasterPlugin.TransferRows(inventory);
            slots = new Slot[width * height];
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                // Items outside the transfer rows are ignored, and their cells are never used.
                if (Contains(item.m_gridPos))
                {
                    slots[Index(item.m_gridPos)] = new Slot { Item = item, Before = item.m_stack, Quantity = item.m_stack };
                }
            }
        }

        /// <summary>
        /// Fills the preferred cell first, then compatible existing stacks, then empty cells in
        /// row-major order, and returns how many fitted. A partial fill stays staged, so callers
        /// needing the full count must compare the result.
        /// </summary>
        internal int Stage(ItemDrop.ItemData item, int count, Vector2i? preferred = null)
        {
            int remaining = count;
            if (preferred.HasValue && Contains(preferred.Value))
            {
                remaining -= Fill(Index(preferred.Value), item, remaining);
            }
            for (int i = 0; i < slots.Length && remaining > 0; ++i)
            {
                if (slots[i] != null)
                {
                    remaining -= Fill(i, item, remaining);
                }
            }
            for (int i = 0; i < slots.Length && remaining > 0; ++i)
            {
                if (slots[i] == null)
                {
                    remaining -= Fill(i, item, remaining);
                }
            }
            return count - remaining;
        }

        private int Fill(int index, ItemDrop.ItemData item, int remaining)
        {
            Slot slot = slots[index];
            // SameStackData decides whether the item may join this stack; on a mismatch nothing is
            // placed.
            if (slot != null && !VaultStackTransfer.SameStackData(slot.Item, item))
            {
                return 0;
            }
            int limit = slot != null ? slot.Item.m_shared.m_maxStackSize : item.m_shared.m_maxStackSize;
            int take = Math.Min(remaining, limit - (slot != null ? slot.Quantity : 0));
            if (take <= 0)
            {
                return 0;
            }
            if (slot == null)
            {
                ItemDrop.ItemData value = item.Clone();
                // The index maps back to a cell; for example, index 13 with a width of 8 is column
                // 5, row 1.
                value.m_gridPos = new Vector2i(index % width, index / width);
                slots[index] = new Slot { Item = value, Quantity = take };
            }
            else
            {
                slot.Quantity += take;
            }
            return take;
        }

        private bool Contains(Vector2i position)
        {
            return position.x >= 0 && position.x < width && position.y >= 0 && position.y < height;
        }

        private int Index(Vector2i position)
        {
            return position.y * width + position.x;
        }

        /// <summary>
        /// Writes planned quantities into existing stacks and adds the new clones, skipping cells
        /// whose quantity did not change.
        /// </summary>
        internal void Apply()
        {
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            foreach (Slot slot in slots)
            {
                if (slot != null && slot.Quantity != slot.Before)
                {
                    slot.Item.m_stack = slot.Quantity;
                    if (slot.Before == 0)
                    {
                        items.Add(slot.Item);
                    }
                }
            }
        }

        /// <summary>
        /// Undoes an Apply by removing added items and restoring original stack sizes.
        /// </summary>
        internal void Revert()
        {
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            foreach (Slot slot in slots)
            {
                if (slot != null && slot.Quantity != slot.Before)
                {
                    if (slot.Before == 0)
                    {
                        items.Remove(slot.Item);
                    }
                    else
                    {
                        slot.Item.m_stack = slot.Before;
                    }
                }
            }
        }

        private sealed class Slot
        {
            internal ItemDrop.ItemData Item;
            internal int Before;
            internal int Quantity;
        }
    }
}
