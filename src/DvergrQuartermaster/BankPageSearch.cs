/*
 * Holds a search direction and a set of stable prefab-name hashes. It writes them to a package and
 * reads them back under strict size checks. Items are tested by hashing their drop prefab's name,
 * and the answer is cached per prefab object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DvergrQuartermaster;

/// <summary>Carries a normalized same-page item query without keeping item text on the server.</summary>
internal sealed class BankPageSearch(int direction, HashSet<int> prefabs)
{
    internal readonly int Direction = direction;
    private readonly HashSet<int> prefabs = prefabs;
    private readonly Dictionary<GameObject, bool> evaluated = [];

    internal bool Matches(ItemDrop.ItemData item)
    {
        GameObject prefab = item.m_dropPrefab;
        if (!prefab)
        {
            return false;
        }
        // Each prefab is hashed once, and later items with the same prefab reuse the cached
        // result.
        if (!evaluated.TryGetValue(prefab, out bool match))
        {
            evaluated.Add(prefab, match = prefabs.Contains(prefab.name.GetStableHashCode()));
        }
        return match;
    }

    internal void Write(ZPackage package)
    {
        package.Write(Direction);
        // No count is written, so the reader consumes hashes up to the package end and the search
        // must be the last data in the package.
        foreach (int prefab in prefabs)
        {
            package.Write(prefab);
        }
    }

    internal static bool TryRead(
        ZPackage package,
        out BankPageSearch search)
    {
        search = null;
        int available = package.Size() - package.GetPos();
        if (available == 0)
        {
            // An empty remainder means no search was sent; this is valid and yields a null search.
            return true;
        }
        // At least 8 bytes means the direction plus one hash; every value is a four-byte int.
        if (available is < 8 or > MaxBytes || available % 4 != 0)
        {
            return false;
        }
        int direction = package.ReadInt();
        if (direction is not (1 or -1))
        {
            return false;
        }
        HashSet<int> hashes = [];
        while (package.GetPos() < package.Size())
        {
            hashes.Add(package.ReadInt());
        }
        search = new(direction, hashes);
        return true;
    }

    internal const int MaxPrefabs = 16384;
    internal const int MaxBytes = 4 + MaxPrefabs * 4;
}
