/*
 * Registers a hammer-built rune that lets the local player break gear back into the materials of
 * its crafting recipe. Preview finds each recipe in ObjectDB that yields the item's prefab and
 * totals its materials over every quality level the item has reached. It refuses when those
 * recipes disagree, or when the stack can't cover one batch. Recycle recomputes the preview and
 * proceeds only if it still matches what the panel showed. It then removes the gear, tops up
 * matching stacks, fills empty bag slots and drops any remainder at the player's feet. The piece
 * component routes interaction to Open, which shows the panel.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValreFen
{
    internal static class RecyclerRune
    {
        internal const string Name = "Recycler Rune";
        internal const string PrefabId = "ValreFen_RecyclerRune";
        internal static ConfigEntry<bool> Enabled;
        private static ManualLogSource log;
        private static RecyclerRunePanel panel;

        internal static void Bind(ConfigFile config, ManualLogSource logger, GameObject plugin)
        {
            log = logger;
            Enabled = config.Bind("RecyclerRune", "Enabled", true, "Enable the hammer-built Recycler Rune in every world mode.");
            panel = plugin.AddComponent<RecyclerRunePanel>();
            // Registration is deferred until vanilla prefabs exist, because the requirements name
            // vanilla items.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterPiece;
        }

        private static void RegisterPiece()
        {
            // Unsubscribing first makes registration run once, even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPiece;
            try
            {
                PieceConfig config = new PieceConfig
                {
                    Name = Name,
                    Description = "Recover the materials used to make and upgrade gear.",
                    PieceTable = PieceTables.Hammer,
                    Usage = new[] { PieceUsages.Misc, PieceUsages.Decor },
                    CraftingStation = CraftingStations.Workbench,
                };
                config.AddRequirement(new RequirementConfig("Stone", 12, 0, true));
                config.AddRequirement(new RequirementConfig("Bronze", 2, 0, true));
                config.AddRequirement(new RequirementConfig("SurtlingCore", 1, 0, true));
                // The piece's enabled state is taken from the config value at registration time.
                PieceManager.Instance.AddPiece(RunePiece.Create<RecyclerRunePiece>(PrefabId, config, new Color(0.45f, 1f, 0.39f), Enabled.Value));
            }
            catch (Exception ex) { log.LogError($"{Name} registration failed. {ex}"); }
        }

        internal static void Open(RecyclerRunePiece rune, Player player)
        {
            if (!RunePiece.CanUse(player, rune, Enabled)) { RunePiece.Tell(player, $"You can't use this {Name}."); return; }
            // The raid panel is closed before this one opens, so the two panels are not shown
            // together.
            RaidRune.Panel.Close();
            panel.Open(rune, player);
        }

        /// <summary>
        /// Besides equipable items, customization and hands item types also count as gear.
        /// </summary>
        internal static bool IsGear(ItemDrop.ItemData item) => item.IsEquipable() || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Customization || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Hands;

        internal static Refund Preview(ItemDrop.ItemData item, out string reason)
        {
            reason = "This gear has no crafting recipe with materials to refund.";
            // Quality must be 1 to 255. The default reason is returned whenever no refund comes
            // back.
            if (!IsGear(item) || !item.m_dropPrefab || !ObjectDB.instance || item.m_quality < 1 || item.m_quality > 255) return null;
            Refund refund = null;
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                // Skips recipes that are upgrade-only, produce nothing, have no resources, or
                // yield a different prefab.
                if (!recipe || !recipe.m_item || recipe.m_item.gameObject != item.m_dropPrefab || recipe.m_noCraftOnlyUpgrade || recipe.m_amount <= 0 || recipe.m_resources == null || recipe.m_resources.Length == 0) continue;
                Refund candidate = RecipeCost(recipe, item);
                // Identical refunds from duplicate recipes are accepted. A recipe that can't be
                // costed, or two that differ, makes the result ambiguous.
                if (candidate == null || refund != null && !refund.SameAs(candidate)) { reason = "Valheim hasn't recorded which recipe or materials made this gear."; return null; }
                refund = candidate;
            }
            if (refund == null) return null;
            // One recycle consumes a whole batch. If a recipe yields 20 and the stack holds 15,
            // the request is refused.
            if (item.m_stack < refund.Consumed) { reason = $"Put {refund.Consumed} of this gear into one stack to recycle a full recipe batch."; return null; }
            reason = null; return refund;
        }

        /// <summary>
        /// Sums GetAmount(level) for every level from 1 to the item's quality. Levels above the
        /// shared max quality draw on upgrader resources. A quality 3 item therefore adds the level
        /// 1, 2 and 3 amounts of each resource.
        /// </summary>
        private static Refund RecipeCost(Recipe recipe, ItemDrop.ItemData item)
        {
            Refund refund = null;
            for (int level = 1; level <= item.m_quality; level++)
            {
                bool upgrader = level > item.m_shared.m_maxQuality && level > 1;
                Piece.Requirement[] required = recipe.m_resources.Where(req => req != null && req.m_resItem && req.m_upgraderResource == upgrader && req.GetAmount(level) > 0).ToArray();
                // One-ingredient recipes must have exactly one matching resource. They are also
                // refused when that resource can itself have quality while a result multiplier is
                // set.
                if (recipe.m_requireOnlyOneIngredient && (required.Length != 1 || required[0].m_resItem.m_itemData.m_shared.m_maxQuality > 1 && recipe.m_qualityResultAmountMultiplier != 0f)) return null;
                if (level == 1)
                {
                    int amount = recipe.m_amount + (recipe.m_requireOnlyOneIngredient ? required[0].m_extraAmountOnlyOneIngredient : 0);
                    // Batch recipes (amount above 1) can only be refunded for quality 1 items.
                    if (amount <= 0 || required.Length == 0 || amount > 1 && item.m_quality > 1) return null;
                    refund = new Refund(amount);
                }
                if (upgrader && required.Length == 0) return null;
                foreach (Piece.Requirement requirement in required)
                {
                    ItemDrop material = requirement.m_resItem;
                    if (!material.m_itemData.m_dropPrefab && !ObjectDB.instance.GetItemPrefab(material.name)) return null;
                    refund.Materials.TryGetValue(material, out int current);
                    // The running total is summed as a long, and a total past int.MaxValue cancels
                    // the refund instead of wrapping.
                    long total = (long)current + requirement.GetAmount(level);
                    if (total > int.MaxValue) return null;
                    refund.Materials[material] = (int)total;
                }
            }
            return refund;
        }

        internal static bool Recycle(RecyclerRunePiece rune, Player player, ItemDrop.ItemData item, Refund expected, out string message)
        {
            Inventory inventory = player.GetInventory();
            // Recomputing the preview ensures a stale panel selection can never pay out a
            // different refund.
            if (!RunePiece.CanUse(player, rune, Enabled) || expected == null || !inventory.ContainsItem(item) || !expected.SameAs(Preview(item, out _))) { message = "The item or its refund changed. Select it again."; return false; }
            List<ItemDrop.ItemData> materials = new List<ItemDrop.ItemData>();
            foreach (KeyValuePair<ItemDrop, int> required in expected.Materials)
            {
                ItemDrop.ItemData copy = required.Key.m_itemData.Clone();
                // The material's prefab is resolved by name in ObjectDB, falling back to the
                // clone's own drop prefab.
                copy.m_dropPrefab = ObjectDB.instance.GetItemPrefab(required.Key.name) ?? copy.m_dropPrefab;
                if (!copy.m_dropPrefab || copy.m_shared.m_maxStackSize <= 0) { message = "A recipe material is unavailable."; return false; }
                copy.m_stack = required.Value;
                copy.m_equipped = false;
                copy.m_worldLevel = Game.m_worldLevel;
                // Refunded materials inherit the cheated flag of the consumed gear.
                copy.m_cheated |= item.m_cheated;
                materials.Add(copy);
            }
            if (ItemStacks.IsEquipped(player, item)) player.UnequipItem(item, false);
            // Materials are built before the gear is removed, so a missing material fails without
            // taking anything.
            if (!inventory.RemoveItem(item, expected.Consumed)) { message = "The selected gear is no longer in your inventory."; return false; }
            bool overflow = false;
            foreach (ItemDrop.ItemData material in materials)
            {
                FillInventory(inventory, material);
                // Remainders drop in chunks no larger than a stack. 250 stone with a stack size of
                // 50 gives five drops.
                while (material.m_stack > 0)
                {
                    int amount = Math.Min(material.m_stack, material.m_shared.m_maxStackSize);
                    ItemDrop.DropItem(material, amount, player.transform.position + Vector3.up * 0.6f, Quaternion.identity);
                    material.m_stack -= amount; overflow = true;
                }
            }
            message = overflow ? "Recycled. Overflow materials dropped at your feet." : "Recycled. Materials returned to your inventory.";
            return true;
        }

        private delegate bool AddAt(Inventory inventory, ItemDrop.ItemData item, int amount, int x, int y, bool skipValidPositionCheck);
        /// <summary>
        /// Bound by reflection to the Inventory.AddItem overload that takes a grid position.
        /// </summary>
        private static readonly AddAt AddToSlot = AccessTools.MethodDelegate<AddAt>(AccessTools.DeclaredMethod(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) }));

        /// <summary>
        /// Tops up mergeable stacks in the first BagRows rows, then fills empty slots row by row
        /// from the last bag row upward, left to right. Whatever does not fit stays in
        /// material.m_stack for the caller.
        /// </summary>
        private static void FillInventory(Inventory inventory, ItemDrop.ItemData material)
        {
            int rows = ItemStacks.BagRows(inventory);
            // Iterates over a copy, because adding items can change the inventory's list.
            foreach (ItemDrop.ItemData existing in inventory.GetAllItems().ToArray())
            {
                if (material.m_stack <= 0) break;
                int amount = Math.Min(material.m_stack, existing.m_shared.m_maxStackSize - existing.m_stack);
                if (amount > 0 && existing.m_gridPos.y < rows && ItemStacks.CanMerge(existing, material) && AddToSlot(inventory, material, amount, existing.m_gridPos.x, existing.m_gridPos.y, false)) material.m_stack -= amount;
            }
            for (int y = rows - 1; y >= 0 && material.m_stack > 0; y--)
                for (int x = 0; x < inventory.GetWidth() && material.m_stack > 0; x++)
                {
                    int amount = Math.Min(material.m_stack, material.m_shared.m_maxStackSize);
                    if (inventory.GetItemAt(x, y) == null && AddToSlot(inventory, material, amount, x, y, false)) material.m_stack -= amount;
                }
        }

        internal sealed class Refund
        {
            /// <summary>
            /// Consumed is the number of gear items taken per recycle, which is the recipe output
            /// amount. Materials maps each item prefab to its total count.
            /// </summary>
            internal readonly int Consumed;
            internal readonly Dictionary<ItemDrop, int> Materials = new Dictionary<ItemDrop, int>();
            internal Refund(int consumed) => Consumed = consumed;
            /// <summary>
            /// Equal only when both have the same batch size and the same materials with the same
            /// counts.
            /// </summary>
            internal bool SameAs(Refund other) => other != null && Consumed == other.Consumed && Materials.Count == other.Materials.Count && Materials.All(pair => other.Materials.TryGetValue(pair.Key, out int amount) && pair.Value == amount);
        }
    }

    public sealed class RecyclerRunePiece : MonoBehaviour, Hoverable, Interactable
    {
        public string GetHoverName() => RecyclerRune.Name;
        public float GetHoverOffset() => 0f;
        public string GetHoverText() => RecyclerRune.Enabled.Value ? RunePiece.HoverText(RecyclerRune.Name, "Recycle gear") : RecyclerRune.Name;
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a tap from the local player counts; holds and other humanoids are ignored.
            if (hold || !(user is Player player) || !Plugin.Local(player) || !RecyclerRune.Enabled.Value) return false;
            RecyclerRune.Open(this, player); return true;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
