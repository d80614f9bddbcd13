// Stand-in for Valheim's Inventory: items held in a width x height grid, with stacking, moves between inventories and saving.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;
    float m_totalWeight;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;
    public Sprite GetBkg() => m_bkg;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public void SetHeight(int height) { m_height = height; Changed(); }
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public void GetAllItems(string name, List<ItemDrop.ItemData> items) => items.AddRange(m_inventory.Where(i => i.m_shared.m_name == name));
    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.Where(i => i.m_equipped).ToList();
    public int NrOfItems() => m_inventory.Count;
    public float GetTotalWeight() => m_totalWeight;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public bool ItemCheated(string name) => m_inventory.Any(i => i.m_shared.m_name == name && i.m_cheated);

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (Named(item, name, isPrefabName) && (quality < 0 || item.m_quality == quality)) return item;
        return null;
    }

    static bool Named(ItemDrop.ItemData item, string name, bool isPrefabName) =>
        isPrefabName ? item.m_dropPrefab && item.m_dropPrefab.name == name : item.m_shared.m_name == name;

    public bool HaveItem(string name, bool matchWorldLevel = true) => m_inventory.Any(i => i.m_shared.m_name == name && (!matchWorldLevel || i.m_worldLevel >= Game.m_worldLevel));

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if ((name == null || item.m_shared.m_name == name) && (quality < 0 || item.m_quality == quality) &&
                (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel))
                count += item.m_stack;
        return count;
    }

    public int CountItems() => m_inventory.Sum(i => i.m_stack);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public float SlotsUsedPercentage() => m_width * m_height == 0 ? 100f : (float)m_inventory.Count / (m_width * m_height) * 100f;

    bool InGrid(Vector2i pos) => pos.x >= 0 && pos.y >= 0 && pos.x < m_width && pos.y < m_height;

    /// <summary>Room left in stacks of the named item that are not full.</summary>
    public int FindFreeStackSpace(string name, float worldLevel)
    {
        int room = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && item.m_worldLevel == (int)worldLevel && item.m_stack < item.m_shared.m_maxStackSize)
                room += item.m_shared.m_maxStackSize - item.m_stack;
        return room;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        return FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + GetEmptySlots() * item.m_shared.m_maxStackSize >= stack;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        return drop && CanAddItem(drop.m_itemData, stack);
    }

    // Whether a new stack of the item goes to the first free cell from the top (true) or from the bottom.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    bool TopFirst(ItemDrop.ItemData item) => item.IsEquipable() || m_height <= 4;

    Vector2i FindEmptySlot(bool topFirst)
    {
        if (topFirst)
        {
            for (int y = 0; y < m_height; y++)
                for (int x = 0; x < m_width; x++)
                    if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        else
        {
            for (int y = m_height - 1; y >= 0; y--)
                for (int x = 0; x < m_width; x++)
                    if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    ItemDrop.ItemData FindFreeStackItem(string name, int quality, float worldLevel)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && item.m_quality == quality && item.m_worldLevel == (int)worldLevel && item.m_stack < item.m_shared.m_maxStackSize)
                return item;
        return null;
    }

    /// <summary>Adds the whole item: first onto matching stacks, then into free cells. False (and nothing added) when it does not fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        if (!CanAddItem(item)) return false;
        int left = item.m_stack;
        if (item.m_shared.m_maxStackSize > 1)
        {
            ItemDrop.ItemData stack;
            while (left > 0 && (stack = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel)) != null)
            {
                int moved = Math.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack);
                stack.m_stack += moved;
                left -= moved;
            }
        }
        while (left > 0)
        {
            Vector2i pos = FindEmptySlot(TopFirst(item));
            if (pos.x < 0) break;
            ItemDrop.ItemData copy = left == item.m_stack ? item : item.Clone();
            copy.m_stack = Math.Min(left, item.m_shared.m_maxStackSize);
            copy.m_gridPos = pos;
            left -= copy.m_stack;
            m_inventory.Add(copy);
        }
        Changed();
        return left == 0;
    }

    /// <summary>Places <paramref name="amount"/> of the item at a cell, merging with a matching stack there; the item itself is left as it is.</summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool skipValidPositionCheck = false)
    {
        amount = Math.Min(amount, item.m_stack);
        if (amount <= 0 || (!skipValidPositionCheck && (x < 0 || y < 0 || x >= m_width || y >= m_height))) return false;
        ItemDrop.ItemData there = GetItemAt(x, y);
        bool added;
        if (there != null)
        {
            if (there.m_shared.m_name != item.m_shared.m_name || there.m_quality != item.m_quality || there.m_worldLevel != item.m_worldLevel) return false;
            int moved = Math.Min(there.m_shared.m_maxStackSize - there.m_stack, amount);
            there.m_stack += moved;
            added = moved == amount;
        }
        else
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
            added = true;
        }
        Changed();
        return added;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (GetItemAt(pos.x, pos.y) != null) return false;
        item.m_gridPos = pos;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = NewItem(prefab);
        if (item == null) return null;
        item.m_stack = Math.Min(amount, item.m_shared.m_maxStackSize);
        return AddItem(item) ? item : null;
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false)
    {
        ItemDrop.ItemData item = NewItem(ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null);
        if (item == null) return null;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_pickedUp = pickedUp;
        item.m_durability = item.GetMaxDurability(quality);
        item.m_worldLevel = (byte)Game.m_worldLevel;
        ItemDrop.ItemData last = null;
        while (stack > 0)
        {
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = Math.Min(stack, item.m_shared.m_maxStackSize);
            stack -= part.m_stack;
            if (!AddItem(part)) break;
            last = part;
        }
        return last;
    }

    static ItemDrop.ItemData NewItem(GameObject prefab)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_durability = item.GetMaxDurability();
        return item;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        amount = Math.Min(amount, item.m_stack);
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToList())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality) ||
                (worldLevelBased && item.m_worldLevel < Game.m_worldLevel)) continue;
            int taken = Math.Min(item.m_stack, amount);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    /// <summary>Moves the item (all of it that fits) from another inventory into this one; null moves every item.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        foreach (ItemDrop.ItemData moving in item == null ? fromInventory.m_inventory.ToList() : new List<ItemDrop.ItemData> { item })
        {
            if (!fromInventory.ContainsItem(moving) || moving.m_equipped) continue;
            int room = FindFreeStackSpace(moving.m_shared.m_name, moving.m_worldLevel) + GetEmptySlots() * moving.m_shared.m_maxStackSize;
            int amount = Math.Min(room, moving.m_stack);
            if (amount <= 0) continue;
            ItemDrop.ItemData copy = moving.Clone();
            copy.m_stack = amount;
            AddItem(copy);
            fromInventory.RemoveItem(moving, amount);
        }
        Changed();
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (!fromInventory.ContainsItem(item) || amount <= 0 || amount > item.m_stack) return false;
        ItemDrop.ItemData copy = item.Clone();
        copy.m_equipped = false;
        int held = GetItemAt(x, y)?.m_stack ?? 0;
        bool all = AddItem(copy, amount, x, y);
        fromInventory.RemoveItem(item, (GetItemAt(x, y)?.m_stack ?? 0) - held);
        return all;
    }

    /// <summary>Moves every item of another inventory into this one, keeping cells where they are free.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.m_inventory.ToList())
        {
            if (item.m_equipped) continue;
            if (InGrid(item.m_gridPos) && MoveItemToThis(fromInventory, item, item.m_stack, item.m_gridPos.x, item.m_gridPos.y)) continue;
            MoveItemToThis(fromInventory, item);
        }
        Changed();
        fromInventory.Changed();
    }

    /// <summary>Moves the items of another inventory that this one already holds; returns how many items moved.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public int StackAll(Inventory fromInventory, bool message = false)
    {
        var names = new HashSet<string>(m_inventory.Select(i => i.m_shared.m_name));
        int moved = 0;
        foreach (ItemDrop.ItemData item in fromInventory.m_inventory.ToList())
        {
            if (item.m_equipped || !names.Contains(item.m_shared.m_name) || item.m_shared.m_questItem) continue;
            int before = item.m_stack;
            MoveItemToThis(fromInventory, item);
            moved += fromInventory.ContainsItem(item) ? before - item.m_stack : before;
        }
        if (message && Player.m_localPlayer)
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, moved == 0 ? "$msg_stackall_none" : "$msg_stackall " + moved);
        return moved;
    }

    /// <summary>A grave takes every item of the dead player's inventory, in the same cells.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void MoveInventoryToGrave(Inventory original)
    {
        m_inventory.Clear();
        m_width = original.m_width;
        m_height = original.m_height;
        foreach (ItemDrop.ItemData item in original.m_inventory)
        {
            item.m_equipped = false;
            m_inventory.Add(item);
        }
        original.m_inventory.Clear();
        original.Changed();
        Changed();
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write((int)Version.m_itemDataVersion);
        pkg.Write((ushort)m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory) item.Save(pkg);
    }

    public void Load(ZPackage pkg)
    {
        var version = (Version.Item)pkg.ReadInt();
        int count = pkg.ReadUShort();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            (int hash, ItemDrop.ItemData item) = ItemDrop.ItemData.Load(pkg, version);
            if (!item.m_dropPrefab) { Debug.LogWarning("Skipping unknown item " + hash); continue; }
            // Saved cells are kept, even outside the grid or taken: the owner's validation (Humanoid.DropInvalidItems) judges those.
            if (item.m_gridPos.x >= 0 && item.m_gridPos.y >= 0) m_inventory.Add(item);
            else AddItem(item);
        }
        Changed();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal void Changed(bool loading = false, bool keepWeight = false)
    {
        if (!keepWeight) m_totalWeight = m_inventory.Sum(i => i.GetWeight());
        if (!loading) m_onChanged?.Invoke();
    }
}
