/*
 * Builds the Goods Merchant's trade list from a fixed table, resolving each prefab name through
 * Jotunn's PrefabManager. Each call creates new TradeItem objects, and Attach calls it once per
 * merchant prefab. Entries whose prefab is missing or has no ItemDrop are dropped, so the list can
 * be shorter than the table.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace DvergrQuartermaster;

/// <summary>
/// The Goods Merchant's fixed stock of wood, stone and metals, each offer optionally gated by a boss global key.
/// </summary>
internal static class GoodsCatalog
{
    /// <summary>
    /// Stack is the quantity delivered per purchase and Price is the cost of that bundle: Wood
    /// gives 10 for 100, while each metal entry gives a single unit.
    /// </summary>
    private static readonly (string Prefab, int Stack, int Price, string RequiredGlobalKey)[] Stock =
    {
        ("Wood", 10, 100, ""),
        ("RoundLog", 10, 140, "defeated_eikthyr"),
        ("FineWood", 10, 160, "defeated_eikthyr"),
        ("ElderBark", 10, 160, "defeated_gdking"),
        ("YggdrasilWood", 10, 200, "defeated_goblinking"),
        ("Blackwood", 10, 225, "defeated_queen"),
        ("Frostwood", 10, 200, "defeated_fader"),
        ("Stone", 10, 100, ""),
        ("Flint", 10, 120, ""),
        ("Obsidian", 10, 180, "defeated_bonemass"),
        ("Crystal", 10, 225, "defeated_bonemass"),
        ("BlackMarble", 10, 200, "defeated_goblinking"),
        ("Grausten", 10, 225, "defeated_queen"),
        ("Tin", 1, 100, "defeated_eikthyr"),
        ("Copper", 1, 100, "defeated_eikthyr"),
        ("Bronze", 1, 300, "defeated_eikthyr"),
        ("Iron", 1, 400, "defeated_gdking"),
        ("Silver", 1, 500, "defeated_bonemass"),
        ("BlackMetal", 1, 600, "defeated_dragon"),
        ("FlametalNew", 1, 700, "defeated_queen"),
    };

    internal static List<Trader.TradeItem> Offers()
    {
        // Capacity is preset to the table size, the most entries the list can hold.
        List<Trader.TradeItem> offers = new(Stock.Length);
        foreach ((string prefabName, int stack, int price, string requiredGlobalKey) in Stock)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
            if (!prefab || !prefab.TryGetComponent(out ItemDrop item))
            {
                continue;
            }

            // The name comes from the item's shared data; the empty effect list gives purchases a
            // non-null effect list.
            offers.Add(new Trader.TradeItem
            {
                m_prefab = item,
                m_name = item.m_itemData.m_shared.m_name,
                m_stack = stack,
                m_price = price,
                m_requiredGlobalKey = requiredGlobalKey,
                m_tooltip = "",
                m_buyPlayerEffects = new EffectList()
            });
        }

        return offers;
    }
}
