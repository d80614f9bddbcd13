/*
 * Prices the items this merchant buys and builds the list of seeds it sells. Three static tables
 * map prefab names to a tier taken from the row each name sits in. SalePrice uses those tables
 * when crop prices are asked for, and otherwise falls back to trophy prices or the item's base
 * value. DiscoveredSeeds builds seed offers once per ObjectDB instance from the Cultivator's plant
 * pieces, then filters the cached offers down to what the player has already discovered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DvergrQuartermaster
{
    internal static class MerchantCatalog
    {
        /// <summary>
        /// The row index plus one is the tier: Raspberry is 1, Turnip 3 and Kale 8. A name may
        /// appear only once per table, because Prices uses Dictionary.Add and a duplicate would
        /// make the class's static initialization throw.
        /// </summary>
        private static readonly Dictionary<string, int> Crops = Prices(new[]
        {
            "Raspberry Mushroom Dandelion RawMeat LeatherScraps DeerHide",
            "Blueberries Carrot MushroomYellow Thistle",
            "Turnip",
            "Onion",
            "Cloudberry Barley Flax LoxMeat LoxPelt",
            "MushroomJotunPuffs MushroomMagecap",
            "Vineberry Fiddleheadfern MushroomSmokePuff",
            "Kale Lingonberry OatSeeds Poteitr"
        });
        /// <summary>
        /// Animal goods pay three times their tier in CropPayout, so LoxMeat at tier 5 pays 15.
        /// </summary>
        private static readonly HashSet<string> AnimalProducts = new HashSet<string>(StringComparer.Ordinal)
        {
            "RawMeat",
            "LeatherScraps",
            "DeerHide",
            "LoxMeat",
            "LoxPelt"
        };
        /// <summary>
        /// Gathered goods pay twice their tier: Cloudberry at tier 5 pays 10, while Barley from the
        /// same row pays 5.
        /// </summary>
        private static readonly HashSet<string> Forage = new HashSet<string>(StringComparer.Ordinal)
        {
            "Raspberry",
            "Mushroom",
            "Dandelion",
            "Blueberries",
            "MushroomYellow",
            "Thistle",
            "Cloudberry",
            "MushroomJotunPuffs",
            "MushroomMagecap",
            "Vineberry",
            "Fiddleheadfern",
            "MushroomSmokePuff",
            "Lingonberry"
        };
        /// <summary>
        /// Tiers that set the base asking price for seeds in BuildSeedOffers. The price starts at
        /// three times the tier, so KaleSeeds at tier 8 asks at least 24.
        /// </summary>
        private static readonly Dictionary<string, int> SeedTiers = Prices(new[]
        {
            "BeechSeeds BirchSeeds",
            "CarrotSeeds FirCone PineCone Acorn",
            "TurnipSeeds VineGreenSeeds",
            "OnionSeeds",
            "Barley Flax",
            "MushroomJotunPuffs MushroomMagecap",
            "VineberrySeeds",
            "KaleSeeds OatSeeds PoteitrSeeds FirConeFrost"
        });
        /// <summary>
        /// Extra crop tiers, checked after Crops. A seed whose prefab name is one of these keys
        /// plus "_seed" takes its tier from here, so a tier 2 entry makes its seed ask 6.
        /// </summary>
        private static readonly Dictionary<string, int> FarmerCrops = Prices(new[]
        {
            "solrenia_crop_oats solrenia_crop_radish solrenia_crop_cabbage",
            "solrenia_crop_peas solrenia_crop_leek"
        });
        /// <summary>
        /// The ObjectDB instance the cached offers were built from. It is compared by reference, so
        /// a different database instance forces a rebuild.
        /// </summary>
        private static ObjectDB seedDatabase;
        private static List<Trader.TradeItem> seedOffers;

        /// <summary>
        /// Returns a price per unit that does not depend on m_stack. Zero marks an item that cannot
        /// be sold: one with no prefab, an equipped item, a quest item, coins, or a stack outside
        /// the range 1 to the maximum stack size.
        /// </summary>
        internal static int SalePrice(ItemDrop.ItemData item, bool crops)
        {
            if (!item.m_dropPrefab || item.m_equipped || item.m_shared.m_questItem ||
                item.m_dropPrefab.name == "Coins" ||
                item.m_stack <= 0 || item.m_stack > item.m_shared.m_maxStackSize)
            {
                return 0;
            }

            string itemName = item.m_dropPrefab.name;
            // In crop mode Crops is tried first, and FarmerCrops only when the name is absent from
            // Crops.
            if (crops &&
                (Crops.TryGetValue(itemName, out int tier) ||
                 FarmerCrops.TryGetValue(itemName, out tier)))
            {
                return CropPayout(itemName, tier);
            }

            // Trophies fetch nothing in crop mode. Anything not found in a crop table pays its
            // base value, clamped so that a negative value returns 0.
            return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy
                ? crops ? 0 : TrophyPrices.For(itemName)
                : Math.Max(0, item.m_shared.m_value);
        }

        /// <summary>
        /// The multiplier is 3 for animal goods, 2 for forage and 1 for everything else; a tier of
        /// 0 gives 0.
        /// </summary>
        private static int CropPayout(string name, int tier)
        {
            return tier * (AnimalProducts.Contains(name)
                ? 3
                : Forage.Contains(name) ? 2 : 1);
        }

        /// <summary>
        /// Returns a new list on each call, but the TradeItem objects in it are the cached ones,
        /// shared between calls.
        /// </summary>
        internal static List<Trader.TradeItem> DiscoveredSeeds(Player player)
        {
            ObjectDB database = ObjectDB.instance;
            if (!player || !database)
            {
                return new List<Trader.TradeItem>();
            }
            if (!ReferenceEquals(seedDatabase, database))
            {
                seedOffers = BuildSeedOffers(database);
                seedDatabase = database;
            }
            // Keeps only the offers whose item shared name the player has as a known material.
            return seedOffers.Where(offer => player.IsMaterialKnown(
                offer.m_prefab.m_itemData.m_shared.m_name)).ToList();
        }

        private static List<Trader.TradeItem> BuildSeedOffers(ObjectDB database)
        {
            // A missing Cultivator, ItemDrop or piece table yields an empty list, and that empty
            // list is still cached for this database.
            GameObject cultivator = database.GetItemPrefab("Cultivator");
            PieceTable pieces = cultivator
                ? cultivator.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces
                : null;
            List<Trader.TradeItem> result = new List<Trader.TradeItem>();
            if (!pieces)
            {
                return result;
            }
            HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
            foreach (GameObject gameObject in pieces.m_pieces)
            {
                // Only prefabs that carry both a Plant and a Piece component count.
                if (gameObject && gameObject.TryGetComponent(out Plant plant) &&
                    gameObject.TryGetComponent(out Piece piece))
                {
                    foreach (var item in piece.m_resources)
                    {
                        ItemDrop drop = item.m_resItem;
                        // A resource counts when it is a listed seed or the sole cost of its
                        // piece. names.Add skips items already taken, so the first piece that uses
                        // an item sets its price.
                        if (drop && (SeedTiers.ContainsKey(drop.name) ||
                                     piece.m_resources.Length == 1) && names.Add(drop.name))
                        {
                            int cropTier = Crops.TryGetValue(drop.name, out int tier)
                                ? tier : 0;
                            // The asked tier comes from SeedTiers first, then from FarmerCrops
                            // using the name without its 5-character "_seed" suffix, and last from
                            // the Crops tier with a floor of 1.
                            int requested = SeedTiers.TryGetValue(drop.name, out int named)
                                ? named
                                : drop.name.EndsWith("_seed", StringComparison.Ordinal) &&
                                FarmerCrops.TryGetValue(
                                    drop.name.Substring(0, drop.name.Length - 5), out int farmerTier)
                                ? farmerTier : Math.Max(1, cropTier);
                            // What the item could pay back: its payout from the Crops tier or its
                            // own base value, whichever is higher.
                            int output = Math.Max(CropPayout(drop.name, cropTier),
                                drop.m_itemData.m_shared.m_value);
                            result.Add(new Trader.TradeItem
                            {
                                m_prefab = drop,
                                m_stack = 1,
                                m_price = (int)Math.Min(int.MaxValue,
                                    Math.Max(requested * 3L, output + 1L)),
                                m_name = drop.m_itemData.m_shared.m_name,
                                m_tooltip = "",
                                m_buyPlayerEffects = new EffectList()
                            });
                        }
                    }
                }
            }
            // Cheapest offers come first; ties are broken by ordinal prefab name so the order is
            // stable.
            return result.OrderBy(offer => offer.m_price).ThenBy(
                offer => offer.m_prefab.name, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Builds a name-to-tier map from space-separated rows, where each row's tier is its index
        /// plus one.
        /// </summary>
        private static Dictionary<string, int> Prices(string[] biomes)
        {
            Dictionary<string, int> result = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int tier = 0; tier < biomes.Length; tier++)
            {
                foreach (string item in biomes[tier].Split(' '))
                {
                    result.Add(item, tier + 1);
                }
            }
            return result;
        }
    }
}
