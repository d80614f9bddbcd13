/*
 * Keeps a player's vault as inventories keyed by page index, created on demand at the height the
 * tier allows. Single-page vaults save in format 1 with page 0 only. Larger vaults save in format
 * 2 with just the non-empty pages and their indices. Reading checks the format against the tier,
 * then checks page indices and every stored item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace DvergrQuartermaster;

/// <summary>Owns a sparse set of bounded per-player inventory pages.</summary>
internal sealed class BankVaultPages
{
    private const int LegacyFormat = 1;
    private const int PagedFormat = 2;
    private const int MinItemVersion = 108;

    private readonly SortedDictionary<int, Inventory> pages = new();

    internal IEnumerable<Inventory> Inventories => pages.Values;

    internal bool IsFull(int tier)
    {
        // The vault is full only when every page the tier needs exists and its item count reaches
        // its slot count. Tier 26 needs 600 items on page 0 and 24 on page 1.
        int required = BankCapacity.PageCount(tier);
        if (required == 0 || pages.Count < required)
        {
            return false;
        }
        for (int page = 0; page < required; page++)
        {
            if (!pages.TryGetValue(page, out Inventory inventory) ||
                inventory.NrOfItems() < BankCapacity.PageHeight(tier, page) * BankCapacity.Width)
            {
                return false;
            }
        }
        return true;
    }

    internal int FindMatchingPage(int from, int direction, Func<ItemDrop.ItemData, bool> matches)
    {
        // Only existing pages are scanned. The first page past from in the given direction that
        // holds a match wins, and from is returned when none does.
        IEnumerable<KeyValuePair<int, Inventory>> order =
            direction > 0 ? pages : pages.Reverse();
        foreach ((int page, Inventory inventory) in order)
        {
            if ((direction > 0 ? page > from : page < from) &&
                inventory.GetAllItems().Any(matches))
            {
                return page;
            }
        }
        return from;
    }

    internal Inventory GetPage(int tier, int page, Action<Inventory> initialize = null)
    {
        int height = BankCapacity.PageHeight(tier, page);
        if (height == 0)
        {
            // Negative indices and pages the tier does not reach have height zero and are refused.
            throw new ArgumentOutOfRangeException(nameof(page));
        }
        if (!pages.TryGetValue(page, out Inventory inventory))
        {
            pages.Add(page, inventory = new(
                "Dvergr Bank",
                null,
                BankCapacity.Width,
                height));
            // initialize runs only for a freshly created page, not for a page already held.
            initialize?.Invoke(inventory);
        }
        else if (inventory.GetHeight() != height)
        {
            // An existing page is resized to the tier's current height, for example a last page
            // that gained rows after an upgrade.
            inventory.SetHeight(height);
        }
        return inventory;
    }

    internal void Write(ZPackage package, int tier)
    {
        if (BankCapacity.PageCount(tier) == 1)
        {
            package.Write(LegacyFormat);
            package.Write(tier);
            // A missing page 0 is written as an empty inventory, so the single-page record is
            // always complete.
            WriteInventory(package, pages.TryGetValue(0, out Inventory page)
                ? page : new("Dvergr Bank", null, BankCapacity.Width,
                    BankCapacity.PageHeight(tier, 0)));
            return;
        }

        package.Write(PagedFormat);
        package.Write(tier);
        // Empty pages are omitted, and GetPage recreates them when they are opened later.
        KeyValuePair<int, Inventory>[] occupied =
            pages.Where(entry => entry.Value.NrOfItems() > 0).ToArray();
        package.Write(occupied.Length);
        foreach ((int page, Inventory inventory) in occupied)
        {
            if (BankCapacity.PageHeight(tier, page) == 0)
            {
                // A non-empty page beyond the tier stops the save instead of dropping its items.
                throw new InvalidDataException(
                    "A bank page exceeds current capacity.");
            }
            package.Write(page);
            WriteInventory(package, inventory);
        }
    }

    internal static BankVaultPages Read(ZPackage package, out int tier)
    {
        BankVaultPages pages = new();
        tier = 1;
        if (package == null)
        {
            return pages;
        }

        int format = package.ReadInt();
        tier = package.ReadInt();
        int required = BankCapacity.PageCount(tier);
        if (required == 0)
        {
            throw new InvalidDataException("Invalid bank capacity.");
        }
        if (format == LegacyFormat && required == 1)
        {
            ReadInventory(package, pages.GetPage(tier, 0));
            return pages;
        }
        // Format 1 is accepted only for single-page tiers, and format 2 only for multi-page tiers.
        if (format != PagedFormat || required == 1)
        {
            throw new InvalidDataException("Unknown bank format.");
        }

        int count = package.ReadInt();
        // Each saved page takes at least 14 bytes: page index, item count, version and short
        // count. This bounds count by the bytes left.
        if (count < 0 || count > required || count > (package.Size() - package.GetPos()) / 14)
        {
            throw new InvalidDataException("Invalid bank page count.");
        }
        for (int saved = 0; saved < count; saved++)
        {
            int page = package.ReadInt();
            // Duplicate indices are rejected, so two records cannot load into one page.
            if (page < 0 || page >= required || pages.pages.ContainsKey(page))
            {
                throw new InvalidDataException("Invalid bank page index.");
            }
            ReadInventory(package, pages.GetPage(tier, page));
        }
        return pages;
    }

    internal static void WriteInventory(ZPackage package, Inventory inventory)
    {
        package.Write(inventory.NrOfItems());
        inventory.Save(package);
    }

    internal static void ReadInventory(ZPackage package, Inventory inventory)
    {
        int width = inventory.GetWidth();
        int cells = width * inventory.GetHeight();
        int count = package.ReadInt();
        Version.Item version = (Version.Item)package.ReadInt();
        // Rejects negative counts, more items than cells, versions below 108, and a prefix that
        // differs from the short count.
        if (count < 0 || count > cells || (int)version < MinItemVersion ||
            package.ReadUShort() != count)
        {
            throw new InvalidDataException("Invalid bank inventory.");
        }
        bool[] occupied = new bool[cells];
        List<ItemDrop.ItemData> items = inventory.GetAllItems();
        for (int index = 0; index < count; index++)
        {
            (int prefabHash, ItemDrop.ItemData item) = ItemDrop.ItemData.Load(package, version);
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabHash);
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop || item.m_stack < 1 ||
                !VaultStackTransfer.ContainsSlot(inventory, item.m_gridPos))
            {
                throw new InvalidDataException("A stored item is unavailable or has an invalid slot.");
            }
            // The cell index is row-major, so slot (3, 2) on an 8-wide page is cell 19.
            int cell = item.m_gridPos.y * width + item.m_gridPos.x;
            if (occupied[cell])
            {
                throw new InvalidDataException("Two stored items occupy the same bank slot.");
            }
            occupied[cell] = true;
            // The prefab and shared data are taken from the current item database rather than from
            // the save.
            item.m_dropPrefab = prefab;
            item.m_shared = drop.m_itemData.m_shared;
            items.Add(item);
        }

        QuartermasterPlugin.NotifyInventoryChanged(inventory);
    }
}
