/*
 * Turns a prefab into a Dvergr trader whose behaviour comes from Harmony patches on Trader and
 * StoreGui, not from the Trader component itself. Attach adds this component and a disabled
 * Trader. The patches then open the store on interaction, supply each shop's offers and vet
 * purchases. Selling goes through FirstSale, which picks the first inventory item the merchant
 * buys and how many to take, and PaySale, which credits Coins before removing that item. Merchants
 * rewrite the sell-button tooltip, and its vanilla topic and text come back when another trader's
 * button updates or the store hides.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DvergrQuartermaster;

/// <summary>
/// Dvergr merchants are Valheim's native traders with native merchant behaviour. The Trophy Merchant buys
/// trophies, the Crop Merchant buys crops and sells its discovered seeds, and the Goods Merchant sells raw
/// materials through vanilla's own store.
/// </summary>
internal sealed class DvergrMerchant : MonoBehaviour
{
    /// <summary>
    /// Picks the catalog a merchant uses; Goods is the only shop whose offers come from vanilla's
    /// m_items list.
    /// </summary>
    internal enum Shop { Trophies, Crops, Goods }

    /// <summary>
    /// Serialized so the shop set on the prefab in Attach is copied to every instantiated merchant.
    /// </summary>
    [SerializeField]
    private Shop shop;
    private Animator animator;
    private float nextVoice;
    /// <summary>
    /// Static and shared by all merchants: the one tooltip currently rewritten, kept so a single
    /// restore can put back its original topic and text.
    /// </summary>
    private static UITooltip sellTooltip;
    private static (string Topic, string Text) vanillaSellTooltip;

    internal static void Attach(GameObject prefab, Shop shop)
    {
        prefab.AddComponent<DvergrMerchant>().shop = shop;
        Trader trader = prefab.AddComponent<Trader>();
        trader.m_name = shop == Shop.Crops ? "Crop Merchant" : shop == Shop.Goods ? "Goods Merchant" : "Trophy Merchant";
        if (shop == Shop.Goods)
        {
            // Goods stock is built once, at attach time; table entries whose prefab can't be
            // resolved are simply absent from this list.
            trader.m_items = GoodsCatalog.Offers();
        }
        trader.m_hoverOffset = 1f;
        // The trader component stays disabled; interaction is routed through the patches below.
        trader.enabled = false;
    }

    private void Start()
    {
        // Includes inactive children, so a model that starts disabled is still found.
        animator = GetComponentInChildren<Animator>(true);
        DvergrPresentation.Stand(animator);
    }

    private void LateUpdate()
    {
        // Reapplied every frame, so anything else that changes the idle parameter is overridden
        // again.
        DvergrPresentation.MaintainIdlePose(animator);
    }

    private void PlayVoice()
    {
        // Throttles voices to one per 8 seconds of unscaled time, so pausing or time scale doesn't
        // change the gap; a voice at t=10 blocks further voices until t=18.
        if (Time.unscaledTime < nextVoice)
        {
            return;
        }

        nextVoice = Time.unscaledTime + 8f;
        DvergrPresentation.PlayNativeVoice(transform);
    }

    private static DvergrMerchant For(Trader trader)
    {
        // Returns null for traders without this component, which makes every patch fall through to
        // vanilla for them.
        return trader ? trader.GetComponent<DvergrMerchant>() : null;
    }

    private static bool IsCurrentShop(StoreGui gui, Trader trader, Player player)
    {
        // Rejects actions from a store window that should already be closed: the panel is hidden,
        // the player is dead or teleporting, or the player is beyond the store's hide distance.
        return gui && gui.m_rootPanel.activeInHierarchy && trader && player &&
            !player.IsDead() && !player.IsTeleporting() &&
            Vector3.Distance(player.transform.position, trader.transform.position) <= gui.m_hideDistance;
    }

    // The Goods Merchant buys nothing.
    private ItemDrop.ItemData FirstSale(Player player, ItemDrop coin, out int amount, out int payout)
    {
        // Both outputs are zeroed first, so callers that only test for null still get 0 and 0.
        amount = 0;
        payout = 0;
        if (!player || shop == Shop.Goods)
        {
            return null;
        }

        Inventory inventory = player.GetInventory();
        // Coin capacity of the transfer rows: for example, a coin max stack of 999, width 8 and 4
        // rows gives 31968. Without a coin prefab the limit is int.MaxValue, so trophies are never
        // split.
        long limit = coin
            ? (long)coin.m_itemData.m_shared.m_maxStackSize * inventory.GetWidth() * QuartermasterPlugin.TransferRows(inventory)
            : int.MaxValue;

        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            int unit = MerchantCatalog.SalePrice(item, shop == Shop.Crops);
            // Skips items this shop doesn't price (unit 0) and items from a lower world level than
            // the current one.
            if (unit == 0 || item.m_worldLevel < Game.m_worldLevel)
            {
                continue;
            }

            // Multiplied in long to avoid overflow; stacks worth more than int.MaxValue in total
            // are skipped entirely rather than sold in part.
            long value = (long)unit * item.m_stack;
            if (value > int.MaxValue)
            {
                continue;
            }

            // Trophies worth more than the bag can hold in Coins sell one by one; all other sales take the whole stack.
            amount = shop == Shop.Trophies && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy && value > limit
                ? 1
                : item.m_stack;
            // Trace: a trophy priced 5000 with stack 10 against a limit of 31968 is worth 50000,
            // so amount is 1 and payout 5000. Payout can't overflow, because it never exceeds
            // value.
            payout = unit * amount;
            // The first qualifying item in GetAllItems order wins, so the tooltip, the sellable
            // item and the sale all agree while the inventory is unchanged.
            return item;
        }

        return null;
    }

    private bool SellOneStack(StoreGui gui, Player player)
    {
        // The sale is recomputed at click time, not taken from the values the tooltip showed.
        ItemDrop.ItemData item = FirstSale(player, gui.m_coinPrefab, out int amount, out int payout);
        if (item is null || !gui.m_coinPrefab)
        {
            return false;
        }

        // The item's own world level and cheated flag are passed on to the Coins it pays out.
        if (!PaySale(gui, player, item, amount, payout, item.m_worldLevel, item.m_cheated, out _))
        {
            return false;
        }

        PlayVoice();
        return true;
    }

    private static bool PaySale(
        StoreGui gui,
        Player player,
        ItemDrop.ItemData item,
        int amount,
        int payout,
        int worldLevel,
        bool cheated,
        out string sold)
    {
        // Builds the label passed to $msg_sold, e.g. "3x" followed by the item's name token.
        sold = amount == 1 ? item.m_shared.m_name : amount + "x" + item.m_shared.m_name;
        Inventory inventory = player.GetInventory();
        // Coins are credited before the item is touched; if fewer than payout are reported
        // received, the sale stops and the item stays in the inventory.
        if (TradeCoins.Receive(inventory, payout, worldLevel, true, cheated) != payout)
        {
            player.Message(MessageHud.MessageType.Center, "$inventory_full");
            return false;
        }

        // A full sale takes the item out of the list; a partial trophy sale only lowers the stack.
        if (amount == item.m_stack)
        {
            inventory.GetAllItems().Remove(item);
        }
        else
        {
            item.m_stack -= amount;
        }

        // The item list was edited directly, so the change is reported explicitly.
        QuartermasterPlugin.NotifyInventoryChanged(inventory);
        gui.m_sellEffects.Create(gui.transform.position, Quaternion.identity);
        player.Message(
            MessageHud.MessageType.TopLeft,
            Localization.instance.Localize("$msg_sold", sold, payout.ToString()),
            0,
            item.m_shared.m_icons.Length == 0 ? null : item.m_shared.m_icons[0]);
        return true;
    }

    private static void RestoreSellTooltip()
    {
        // Unity's null check also catches a destroyed tooltip; in every case the reference is
        // cleared so the next merchant captures a fresh original.
        if (sellTooltip)
        {
            sellTooltip.m_topic = vanillaSellTooltip.Topic;
            sellTooltip.m_text = vanillaSellTooltip.Text;
        }

        sellTooltip = null;
    }

    [HarmonyPatch(typeof(Trader), nameof(Trader.Interact))]
    private static class OpenMerchant
    {
        /// <summary>
        /// Replaces Trader.Interact for merchants; every other trader runs vanilla.
        /// </summary>
        private static bool Prefix(Trader __instance, Humanoid character, bool hold, ref bool __result)
        {
            DvergrMerchant merchant = For(__instance);
            if (!merchant)
            {
                return true;
            }

            // The build-investment check can refuse a local player's interaction, and then no
            // store opens.
            if (!hold && character is Player player && player == Player.m_localPlayer && StoreGui.instance &&
                !player.IsDead() && !player.IsTeleporting() && !player.InCutscene() &&
                !DvergrBuildInvestment.AllowInteraction(merchant.gameObject, player))
            {
                return false;
            }

            // Only a tap (not a hold) by the living local player opens the store; every other case
            // ends here without running vanilla.
            if (!hold && character is Player local && local == Player.m_localPlayer && StoreGui.instance &&
                !local.IsDead() && !local.IsTeleporting() && !local.InCutscene())
            {
                StoreGui.instance.Show(__instance);
                merchant.PlayVoice();
                __result = true;
            }

            return false;
        }
    }

    // The Crop Merchant's offers are derived on read from the discovered seeds and the Trophy Merchant offers
    // nothing; the Goods Merchant keeps its fixed stock.
    [HarmonyPatch(typeof(Trader), nameof(Trader.GetAvailableItems))]
    private static class MerchantOffers
    {
        /// <summary>
        /// Goods falls through to vanilla, which reads the m_items list set in Attach.
        /// </summary>
        private static bool Prefix(Trader __instance, ref List<Trader.TradeItem> __result)
        {
            DvergrMerchant merchant = For(__instance);
            if (!merchant || merchant.shop == Shop.Goods)
            {
                return true;
            }

            // Crop offers are rebuilt from the local player's discoveries on every call, so they
            // follow new discoveries immediately.
            __result = merchant.shop == Shop.Crops
                ? MerchantCatalog.DiscoveredSeeds(Player.m_localPlayer)
                : new List<Trader.TradeItem>();
            return false;
        }
    }

    [HarmonyPatch(typeof(Trader), nameof(Trader.OnBought))]
    private static class MerchantPurchaseVoice
    {
        /// <summary>
        /// For merchants, OnBought only plays the throttled voice.
        /// </summary>
        private static bool Prefix(Trader __instance)
        {
            DvergrMerchant merchant = For(__instance);
            if (!merchant)
            {
                return true;
            }

            merchant.PlayVoice();
            return false;
        }
    }

    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.BuySelectedItem))]
    private static class ValidateMerchantPurchase
    {
        /// <summary>
        /// Non-merchant traders buy as usual. Merchants refuse trophy-shop purchases, stale
        /// windows, no selection, and a selection that is no longer among the offers returned now.
        /// </summary>
        private static bool Prefix(StoreGui __instance, Trader ___m_trader, Trader.TradeItem ___m_selectedItem)
        {
            DvergrMerchant merchant = For(___m_trader);
            return !merchant ||
                merchant.shop != Shop.Trophies &&
                IsCurrentShop(__instance, ___m_trader, Player.m_localPlayer) &&
                ___m_selectedItem != null &&
                ___m_trader.GetAvailableItems().Contains(___m_selectedItem);
        }
    }

    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.SelectItem))]
    private static class EmptyMerchantSelection
    {
        /// <summary>
        /// Runs before vanilla, so the replaced index is what vanilla uses.
        /// </summary>
        private static void Prefix(Trader ___m_trader, List<GameObject> ___m_itemList, ref int index)
        {
            if (For(___m_trader) && index >= ___m_itemList.Count)
            {
                // Merchant offers can shrink while the selected index is kept. A negative index clears
                // vanilla's selected item.
                index = -1;
            }
        }
    }

    // The sell button always offers the merchant's first sale.
    [HarmonyPatch(typeof(StoreGui), "GetSellableItem")]
    private static class MerchantSellableItem
    {
        /// <summary>
        /// Vanilla's sell code and button see FirstSale's choice of item for merchants.
        /// </summary>
        private static bool Prefix(StoreGui __instance, Trader ___m_trader, ref ItemDrop.ItemData __result)
        {
            DvergrMerchant merchant = For(___m_trader);
            if (!merchant)
            {
                return true;
            }

            __result = merchant.FirstSale(Player.m_localPlayer, __instance.m_coinPrefab, out _, out _);
            return false;
        }
    }

    [HarmonyPatch(typeof(StoreGui), "SellItem")]
    private static class MerchantSale
    {
        /// <summary>
        /// Delegates to private StoreGui methods, resolved once when the class is first used.
        /// </summary>
        private static readonly System.Action<StoreGui> FillList =
            AccessTools.MethodDelegate<System.Action<StoreGui>>(AccessTools.Method(typeof(StoreGui), "FillList"));

        private static readonly System.Func<StoreGui, ItemDrop.ItemData> GetSellable =
            AccessTools.MethodDelegate<System.Func<StoreGui, ItemDrop.ItemData>>(
                AccessTools.Method(typeof(StoreGui), "GetSellableItem"));

        private static bool Prefix(StoreGui __instance, Trader ___m_trader)
        {
            DvergrMerchant merchant = For(___m_trader);
            Player player = Player.m_localPlayer;
            if (merchant)
            {
                // The list is refreshed only after a successful sale; merchants never reach
                // vanilla's SellItem.
                if (IsCurrentShop(__instance, ___m_trader, player) &&
                    merchant.SellOneStack(__instance, player))
                {
                    FillList(__instance);
                }

                return false;
            }

            // Other traders paying in Coins sell the whole stack through the same payout.
            if (!IsCurrentShop(__instance, ___m_trader, player) || !__instance.m_coinPrefab ||
                __instance.m_coinPrefab.gameObject != ObjectDB.instance.GetItemPrefab("Coins"))
            {
                return true;
            }

            ItemDrop.ItemData item = GetSellable(__instance);
            // Price is the item's shared value times the whole stack, at the current world level,
            // with the cheated flag taken from the inventory.
            if (item is not null && PaySale(
                    __instance,
                    player,
                    item,
                    item.m_stack,
                    item.m_shared.m_value * item.m_stack,
                    Game.m_worldLevel,
                    player.GetInventory().ItemCheated(item.m_shared.m_name),
                    out string sold))
            {
                // After a successful payout, the trader is notified, the list refreshed and the
                // sale logged.
                ___m_trader.OnSold();
                FillList(__instance);
                Gogan.LogEvent("Game", "SoldItem", sold, 0L);
            }

            return false;
        }
    }

    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.UpdateSellButton))]
    private static class MerchantSellTooltip
    {
        /// <summary>
        /// A postfix, so vanilla sets the button state first and this then overrides only the
        /// tooltip.
        /// </summary>
        private static void Postfix(StoreGui __instance, Trader ___m_trader)
        {
            DvergrMerchant merchant = For(___m_trader);
            UITooltip tooltip = __instance.m_sellButton.GetComponent<UITooltip>();
            if (!merchant || !tooltip)
            {
                RestoreSellTooltip();
                return;
            }

            // The vanilla text is captured the first time a tooltip is taken over; switching to
            // another tooltip restores the previous one first, so only one is rewritten at a time.
            if (sellTooltip != tooltip)
            {
                RestoreSellTooltip();
                sellTooltip = tooltip;
                vanillaSellTooltip = (tooltip.m_topic, tooltip.m_text);
            }

            ItemDrop.ItemData item = merchant.FirstSale(Player.m_localPlayer, __instance.m_coinPrefab, out int amount, out int payout);
            // With a sale available this reads, for example, "Sell 1 for 5000 Coins" under the
            // item's localized name.
            tooltip.m_topic = item is null ? vanillaSellTooltip.Topic : Localization.instance.Localize(item.m_shared.m_name);
            tooltip.m_text = item is null
                ? "No items this merchant buys."
                : string.Format("Sell {0} for {1} Coins", amount, payout);
        }
    }

    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.Hide))]
    private static class ResetMerchantTooltip
    {
        /// <summary>
        /// Restoring on hide means the next trader opened starts with vanilla tooltip text.
        /// </summary>
        private static void Prefix()
        {
            RestoreSellTooltip();
        }
    }
}
