/*
 * Looks up a coin price for a trophy name in a table built once when the class is first used.
 * Ordinary trophies cost 2 to the power of their biome number, times a rarity factor and a
 * difficulty factor. Bosses cost 120, doubled once per biome after Meadows. Any name not in the
 * table falls back to the Meadows base price of 2.
 */
using System;
using System.Collections.Generic;

namespace DvergrQuartermaster
{
    internal static class TrophyPrices
    {
        /// <summary>
        /// The numeric values feed the price formulas directly, so reordering or inserting members
        /// changes the price of every later biome.
        /// </summary>
        private enum Biome
        {
            /// <summary>
            /// Starting at 1 makes the lowest base price 2 rather than 1.
            /// </summary>
            Meadows = 1,
            BlackForest,
            Swamp,
            Mountains,
            Plains,
            Mistlands,
            Ashlands,
            DeepNorth
        }

        internal static int For(string name)
        {
            // Unlisted names, including differently cased ones under the ordinal comparer, get 2
            // coins.
            return Prices.TryGetValue(name, out int price) ? price : BasePrice(Biome.Meadows);
        }

        private static int BasePrice(Biome biome)
        {
            // The base price doubles per biome: Meadows 2, Swamp 8, DeepNorth 256.
            return 1 << (int)biome;
        }

        private static Dictionary<string, int> BuildPrices()
        {
            var prices = new Dictionary<string, int>(StringComparer.Ordinal);
            void Add(Biome biome, int rarity, int difficulty, string[] trophies)
            {
                // TrophyGreydwarfBrute in BlackForest costs 4 × 2 × 2 = 16, and TrophyJotunWarrior
                // in DeepNorth costs 256 × 2 × 3 = 1536.
                int price = BasePrice(biome) * rarity * difficulty;
                foreach (string trophy in trophies)
                {
                    // Dictionary.Add throws on a name listed twice, which would make the type
                    // initializer fail on first use, so each trophy must appear once.
                    prices.Add(trophy, price);
                }
            }
            void Boss(Biome biome, string trophy)
            {
                // Meadows gives 120, Swamp 120 << 2 = 480, and Ashlands 120 << 6 = 7680.
                prices.Add(trophy, 120 << ((int)biome - 1));
            }

            Add(Biome.Meadows, 1, 1, new[] { "TrophyBoar", "TrophyDeer", "TrophyNeck" });
            Add(Biome.Meadows, 3, 1, new[] { "TrophyDeerWhite" });
            Boss(Biome.Meadows, "TrophyEikthyr");
            Add(Biome.BlackForest, 1, 1, new[] { "TrophyGreydwarf", "TrophySkeleton" });
            Add(Biome.BlackForest, 1, 2, new[] { "TrophyGreydwarfShaman" });
            Add(Biome.BlackForest, 2, 2, new[] { "TrophyGreydwarfBrute" });
            Add(Biome.BlackForest, 3, 1, new[] { "TrophyGhost" });
            Add(Biome.BlackForest, 3, 2, new[] { "TrophySkeletonPoison" });
            Add(Biome.BlackForest, 1, 4, new[] { "TrophyForestTroll", "TrophyFrostTroll" });
            Add(Biome.BlackForest, 2, 4, new[] { "TrophyBjorn", "TrophySkeletonHildir" });
            Boss(Biome.BlackForest, "TrophyTheElder");
            Add(Biome.Swamp, 1, 1, new[] { "TrophyLeech", "TrophyBlob", "TrophyDraugr", "TrophyDraugrFem", "TrophySurtling" });
            Add(Biome.Swamp, 2, 2, new[] { "TrophyDraugrElite" });
            Add(Biome.Swamp, 3, 2, new[] { "TrophyWraith" });
            Add(Biome.Swamp, 4, 2, new[] { "TrophyKvastur" });
            Add(Biome.Swamp, 3, 3, new[] { "TrophyWrithan" });
            // 8 × 5 × 5 = 200.
            Add(Biome.Swamp, 5, 5, new[] { "TrophyAbomination" });
            Boss(Biome.Swamp, "TrophyBonemass");
            Add(Biome.Mountains, 1, 1, new[] { "TrophyBlob_Frost", "TrophyWolf", "TrophyHatchling" });
            Add(Biome.Mountains, 2, 1, new[] { "TrophyUlv" });
            Add(Biome.Mountains, 2, 2, new[] { "TrophyFenring", "TrophyCultist" });
            Add(Biome.Mountains, 3, 3, new[] { "TrophySGolem" });
            Add(Biome.Mountains, 2, 5, new[] { "TrophyCultist_Hildir" });
            Boss(Biome.Mountains, "TrophyDragonQueen");
            Add(Biome.Plains, 1, 1, new[] { "TrophyGoblin" });
            Add(Biome.Plains, 2, 1, new[] { "TrophyDeathsquito" });
            Add(Biome.Plains, 1, 2, new[] { "TrophyGoblinShaman" });
            Add(Biome.Plains, 2, 2, new[] { "TrophyGrowth" });
            Add(Biome.Plains, 1, 3, new[] { "TrophyLox" });
            Add(Biome.Plains, 2, 3, new[] { "TrophyGoblinBrute" });
            Add(Biome.Plains, 2, 4, new[] { "TrophyBjornUndead", "TrophyGoblinBruteBrosShaman" });
            Add(Biome.Plains, 2, 5, new[] { "TrophyGoblinBruteBrosBrute" });
            Boss(Biome.Plains, "TrophyGoblinKing");
            Add(Biome.Mistlands, 1, 1, new[] { "TrophyHare", "TrophyTick" });
            Add(Biome.Mistlands, 2, 1, new[] { "TrophySeeker" });
            Add(Biome.Mistlands, 2, 2, new[] { "TrophyDvergr" });
            Add(Biome.Mistlands, 1, 4, new[] { "TrophyGjall" });
            Add(Biome.Mistlands, 2, 4, new[] { "TrophySeekerBrute" });
            Boss(Biome.Mistlands, "TrophySeekerQueen");
            Add(Biome.Ashlands, 1, 1, new[] { "TrophyBlob_Lava", "TrophyVolture" });
            Add(Biome.Ashlands, 1, 2, new[] { "TrophyAsksvin", "TrophyCharredArcher" });
            Add(Biome.Ashlands, 1, 3, new[] { "TrophyCharredMage", "TrophyCharredMelee" });
            Add(Biome.Ashlands, 2, 3, new[] { "TrophyFallenValkyrie", "TrophyMorgen" });
            Boss(Biome.Ashlands, "TrophyFader");
            Add(Biome.DeepNorth, 1, 1, new[] { "TrophyBlob_Morkhalla", "TrophyElaking", "TrophySeal" });
            Add(Biome.DeepNorth, 1, 2, new[] { "TrophyMoose" });
            Add(Biome.DeepNorth, 2, 2, new[] { "TrophyJotunWitch" });
            Add(Biome.DeepNorth, 2, 3, new[] { "TrophyJotunWarrior", "TrophyMole", "TrophyBarka" });
            // These two entries use the Swamp and Ashlands factors; where a line sits in this list
            // has no effect on its price.
            Add(Biome.Swamp, 2, 3, new[] { "TrophySerpent" });
            Add(Biome.Ashlands, 1, 4, new[] { "TrophyBonemawSerpent" });
            return prices;
        }

        /// <summary>
        /// Filled by static initialization before For first reads it.
        /// </summary>
        private static readonly Dictionary<string, int> Prices = BuildPrices();
    }
}
