/*
 * Serializes an upgrade request as a tier target followed by byte-keyed coin amounts. It parses
 * the request back only when the amounts are positive, use each key once and add up exactly to the
 * cost. A five-byte form carrying a single key is also read.
 */
using System;
using System.Collections.Generic;

namespace DvergrQuartermaster;

/// <summary>Encodes a complete tier target and an exact atomic multi-metal payment.</summary>
internal static class BankUpgradePayment
{
    internal const int LegacySize = 5;
    private const int EntrySize = 5;

    internal static byte[] Write(int tier, Dictionary<byte, int> coins)
    {
        ZPackage package = new();
        package.Write(-tier);
        foreach (KeyValuePair<byte, int> contribution in coins)
        {
            package.Write(contribution.Key);
            package.Write(contribution.Value);
        }
        return package.GetArray();
    }

    internal static bool TryRead(
        byte[] bytes,
        out int tier,
        out Dictionary<byte, int> coins)
    {
        tier = 0;
        coins = null;
        int payload = bytes.Length - 4;
        bool legacy = bytes.Length == LegacySize;
        // After the four-byte target, each entry is a byte plus an int, with at most one entry per
        // byte value, so 256 entries at most.
        if (!legacy && (payload < LegacySize || payload % EntrySize != 0 || payload / EntrySize > byte.MaxValue + 1))
        {
            return false;
        }

        ZPackage package = new(bytes);
        int target = package.ReadInt();
        if (target == int.MinValue || legacy && target < 0)
        {
            return false;
        }

        tier = Math.Abs(target);
        if (tier < 1 || tier == int.MaxValue)
        {
            return false;
        }

        // A negative target, as Write produces, costs one tier. A positive target costs 250 per
        // tier, capped at one page, so tier 2 costs 500 and tier 40 costs 6250.
        int remaining = target < 0
            ? BankCapacity.UpgradeCost
            : (int)Math.Min((long)BankCapacity.UpgradeCost * tier,
                (long)BankCapacity.UpgradeCost * BankCapacity.TiersPerPage);
        if (legacy)
        {
            coins = new() { [package.ReadByte()] = remaining };
            return true;
        }

        Dictionary<byte, int> parsed = [];
        // For example, target -3 with entries of 100 and 150 brings remaining from 250 to zero and
        // is accepted.
        while (package.GetPos() < package.Size())
        {
            byte denomination = package.ReadByte();
            int amount = package.ReadInt();
            if (amount <= 0 || amount > remaining || !parsed.TryAdd(denomination, amount))
            {
                return false;
            }
            remaining -= amount;
        }
        if (remaining != 0)
        {
            return false;
        }
        coins = parsed;
        return true;
    }
}
