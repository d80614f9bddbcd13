/*
 * Moves coins out of and into an inventory while keeping stacks of different world levels apart.
 * Debit takes a price from plain coin stacks at or above a minimum level and records how much came
 * from each level. Return puts that same breakdown back. Receive adds coins of one level, first
 * topping up partial stacks and then filling empty slots in the transfer rows. Receive and the
 * multi-level path of Return check capacity before changing anything, so a refund that does not
 * fit leaves the inventory unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DvergrQuartermaster
{
    /// <summary>
    /// Handles Coins operations. Coins can be in stacks with different world levels.
    /// </summary>
    internal static class TradeCoins
    {
        /// <summary>
        /// Removes coins from the player's inventory to pay the transaction price.
        /// </summary>
        /// <param name="inventory">Player's inventory.</param>
        /// <param name="amount">Amount of coins to remove.</param>
        /// <param name="minimumLevel">Lowest world level allowed.</param>
        /// <param name="paid">Returned dictionary keyed by world level.</param>
        /// <returns>True on success, otherwise false.</returns>
        internal static bool Debit(Inventory inventory, int amount, int minimumLevel, out Dictionary<byte, int> paid)
        {
            paid = null;
            GameObject prefab = ObjectDB.instance.GetItemPrefab("Coins");
            // Each stack is matched against its own level, so any level in range qualifies while
            // cheated, equipped, customized or higher-quality coins are skipped; the byte bound
            // keeps the later cast exact.
            var coins = inventory.GetAllItems().Where(item => item.m_worldLevel >= minimumLevel && item.m_worldLevel <= byte.MaxValue && Matches(item, prefab, item.m_worldLevel)).ToArray();
            // The sum uses long so many large stacks cannot overflow. A non-positive amount, a
            // missing prefab or too few coins fails before anything is removed, leaving paid null.
            if (!prefab || amount <= 0 || coins.Sum(item => (long)item.m_stack) < amount)
            {
                return false;
            }

            paid = new Dictionary<byte, int>();
            foreach (ItemDrop.ItemData item in coins)
            {
                // Stacks are drained in inventory order; for example, stacks of 50 at level 0 and
                // 30 at level 2 paying 60 give paid {0: 50, 2: 10} and leave 20 coins at level 2.
                int take = Math.Min(item.m_stack, amount);
                byte level = (byte)item.m_worldLevel;
                paid.TryGetValue(level, out int value);
                paid[level] = value + take;
                item.m_stack -= take;
                amount -= take;
                if (item.m_stack == 0)
                {
                    // An emptied stack is removed from the item list instead of being kept at
                    // zero.
                    inventory.GetAllItems().Remove(item);
                }
                if (amount == 0)
                {
                    break;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns any coins already taken from the player if the transaction failed.
        /// </summary>
        /// <param name="inventory">Player's inventory.</param>
        /// <param name="paid">Payment dictionary.</param>
        /// <returns>True on success, otherwise false.</returns>
        internal static bool Return(Inventory inventory, Dictionary<byte, int> paid)
        {
            // With a single level, Receive returns either the full amount or 0, since it checks
            // capacity before adding.
            if (paid.Count == 1)
            {
                var payment = paid.Single();
                return Receive(inventory, payment.Value, payment.Key, apply: true) == payment.Value;
            }

            GameObject prefab = ObjectDB.instance.GetItemPrefab("Coins");
            if (!prefab || !prefab.TryGetComponent(out ItemDrop coins))
            {
                return false;
            }

            // Every level is staged against the plan before the inventory itself is touched.
            VaultInventoryPlan vault = new VaultInventoryPlan(inventory);
            foreach (var payment in paid)
            {
                // Each level gets its own clone of the coin template so staged stacks keep their
                // world level.
                ItemDrop.ItemData value = coins.m_itemData.Clone();
                value.m_dropPrefab = prefab;
                value.m_worldLevel = payment.Key;
                value.m_pickedUp = true;
                // Any shortfall returns before Apply, so no coins are added.
                if (vault.Stage(value, payment.Value) != payment.Value)
                {
                    return false;
                }
            }
            vault.Apply();
            return true;
        }

        /// <summary>
        /// With apply false, only reports how many of amount would fit. With apply true, adds all
        /// of them or none and returns amount or 0.
        /// </summary>
        internal static int Receive(Inventory inventory, int amount, int level, bool apply, bool cheated = false)
        {
            GameObject coins = ObjectDB.instance.GetItemPrefab("Coins");
            if (!coins || !coins.TryGetComponent(out ItemDrop drop) || amount <= 0)
            {
                return 0;
            }

            List<ItemDrop.ItemData> inventoryItems = inventory.GetAllItems();
            ItemDrop.ItemData value = drop.m_itemData;
            int stackLimit = value.m_shared.m_maxStackSize;
            int rows = QuartermasterPlugin.TransferRows(inventory);
            // Only rows below TransferRows are used, for partial stacks as well as empty slots.
            ItemDrop.ItemData[] stacks = inventoryItems.Where(item => item.m_gridPos.y < rows && Matches(item, coins, level, cheated) && item.m_stack < stackLimit).ToArray();
            Vector2i[] emptySlots = Enumerable.Range(0, rows)
                .SelectMany(y => Enumerable.Range(0, inventory.GetWidth()).Select(x => new { y, x }))
                .Where(slot => inventory.GetItemAt(slot.x, slot.y) == null)
                .Select(slot => new Vector2i(slot.x, slot.y))
                .ToArray();
            // With a stack limit of 100, one stack of 70 and two empty slots give 30 + 200 = 230,
            // so asking for 250 previews 230 and applies nothing.
            int capacity = stacks.Sum(item => stackLimit - item.m_stack) + emptySlots.Length * stackLimit;
            if (!apply)
            {
                return Math.Min(amount, capacity);
            }
            if (capacity < amount)
            {
                return 0;
            }

            int remaining = amount;
            foreach (ItemDrop.ItemData item in stacks)
            {
                int take = Math.Min(remaining, stackLimit - item.m_stack);
                item.m_stack += take;
                remaining -= take;
                if (remaining == 0)
                {
                    break;
                }
            }
            foreach (Vector2i position in emptySlots)
            {
                if (remaining == 0)
                {
                    break;
                }
                ItemDrop.ItemData created = value.Clone();
                created.m_dropPrefab = coins;
                created.m_gridPos = position;
                created.m_worldLevel = level;
                created.m_pickedUp = true;
                // New stacks carry the cheated flag so Matches keeps them apart from ordinary
                // coins.
                created.m_cheated = cheated;
                created.m_stack = Math.Min(remaining, stackLimit);
                inventoryItems.Add(created);
                remaining -= created.m_stack;
            }
            return amount;
        }

        private static bool Matches(ItemDrop.ItemData item, GameObject coins, int level, bool cheated = false)
        {
            return item.m_dropPrefab == coins && item.m_worldLevel == level && item.m_quality == 1 && item.m_cheated == cheated && !item.m_equipped && item.m_customData.Count == 0;
        }
    }
}
