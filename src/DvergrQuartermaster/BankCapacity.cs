/*
 * Derives vault geometry from the tier number. Each tier adds three rows of eight slots, and each
 * page holds 25 tiers.
 */
using System;

namespace DvergrQuartermaster;

/// <summary>Defines the persisted capacity of a single player's vault.</summary>
internal static class BankCapacity
{
    internal const int Width = 8;
    internal const int SlotsPerTier = Width * 3;
    internal const int TiersPerPage = 25;
    internal const int SlotsPerPage = SlotsPerTier * TiersPerPage;
    internal const int UpgradeCost = 250;

    internal static int PageCount(int tier)
    {
        return tier <= 0 ? 0 : (tier - 1) / TiersPerPage + 1;
    }

    internal static int PageTiers(int tier, int page)
    {
        // The last page holds the remainder, so tier 26 has pages of 25 tiers and 1 tier, which
        // are 75 rows and 3 rows.
        return page >= 0 && page < PageCount(tier) ? Math.Min(TiersPerPage, tier - page * TiersPerPage) : 0;
    }

    internal static int PageHeight(int tier, int page) => PageTiers(tier, page) * SlotsPerTier / Width;

    internal static long TotalSlots(int tier) => (long)tier * SlotsPerTier;
}
