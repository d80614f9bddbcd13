// Stand-in for Valheim's Humanoid: the inventory, equipped gear, item use, dropping and attacks.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Humanoid
{
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem, m_ammoItem;
    protected ItemDrop.ItemData m_hiddenRightItem, m_hiddenLeftItem;
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected Attack m_currentAttack;

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public ItemDrop.ItemData GetLeftItem() => m_leftItem;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem;
    public override bool InAttack() => m_currentAttack != null;

    public bool IsItemEquiped(ItemDrop.ItemData item) =>
        item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem || item == m_helmetItem ||
                         item == m_shoulderItem || item == m_utilityItem || item == m_trinketItem || item == m_ammoItem);

    static bool Equipable(ItemDrop.ItemData item)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon: case ItemDrop.ItemData.ItemType.TwoHandedWeapon: case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Bow: case ItemDrop.ItemData.ItemType.Shield: case ItemDrop.ItemData.ItemType.Torch: case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Helmet: case ItemDrop.ItemData.ItemType.Chest: case ItemDrop.ItemData.ItemType.Legs: case ItemDrop.ItemData.ItemType.Shoulder:
            case ItemDrop.ItemData.ItemType.Utility: case ItemDrop.ItemData.ItemType.Trinket: case ItemDrop.ItemData.ItemType.Ammo:
                return true;
            default: return false;
        }
    }

    /// <summary>Puts the item in the slot of its type, taking out what held that slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item) || !Equipable(item) || !m_inventory.ContainsItem(item)) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_rightItem, false); UnequipItem(m_leftItem, false); m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: case ItemDrop.ItemData.ItemType.Bow:
                UnequipItem(m_rightItem, false); UnequipItem(m_leftItem, false); m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Shield:
                if (TwoHanded(m_rightItem)) UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false); m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Torch: case ItemDrop.ItemData.ItemType.OneHandedWeapon: case ItemDrop.ItemData.ItemType.Tool:
                if (TwoHanded(m_leftItem)) UnequipItem(m_leftItem, false);
                UnequipItem(m_rightItem, false); m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: UnequipItem(m_trinketItem, false); m_trinketItem = item; break;
            case ItemDrop.ItemData.ItemType.Ammo: UnequipItem(m_ammoItem, false); m_ammoItem = item; break;
        }
        // The triggerEquipEffects argument is never read in this stub, while Valheim plays the
        // item's equip effects when it is true.
        item.m_equipped = true;
        if (item.m_shared.m_equipStatusEffect) m_seman.AddStatusEffect(item.m_shared.m_equipStatusEffect);
        m_hiddenRightItem = m_hiddenLeftItem = null;
        m_inventory.Changed();
        return true;
    }

    static bool TwoHanded(ItemDrop.ItemData item) => item != null &&
        (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_hiddenRightItem == item) m_hiddenRightItem = null;
        if (m_hiddenLeftItem == item) m_hiddenLeftItem = null;
        if (!IsItemEquiped(item)) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false;
        if (item.m_shared.m_equipStatusEffect) m_seman.RemoveStatusEffect(item.m_shared.m_equipStatusEffect.NameHash());
        m_inventory.Changed();
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem, m_ammoItem })
            UnequipItem(item, false);
    }

    /// <summary>Puts the hand items away, remembering them so ShowHandItems brings them back.</summary>
    public void HideHandItems()
    {
        if (m_rightItem == null && m_leftItem == null) return;
        ItemDrop.ItemData right = m_rightItem, left = m_leftItem;
        UnequipItem(right, false);
        UnequipItem(left, false);
        m_hiddenRightItem = right;
        m_hiddenLeftItem = left;
    }

    public void ShowHandItems()
    {
        ItemDrop.ItemData right = m_hiddenRightItem, left = m_hiddenLeftItem;
        m_hiddenRightItem = m_hiddenLeftItem = null;
        if (left != null) EquipItem(left, false);
        if (right != null) EquipItem(right, false);
    }

    /// <summary>Equipable items toggle between equipped and not; consumables are eaten.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        // An item used from the hotbar is offered first to the hovered object (a chest, a station, a trader).
        if (!fromInventoryGui && this is Player user && user.GetHoverObject() is GameObject hover && hover.GetComponentInParent<Interactable>() is Interactable target && target.UseItem(this, item)) return;
        if (Equipable(item))
        {
            if (IsItemEquiped(item)) UnequipItem(item);
            else if (inventory == m_inventory) EquipItem(item);
            return;
        }
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && ConsumeItem(inventory, item))
            inventory.RemoveItem(item, 1);
    }

    protected virtual bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item) => true;

    /// <summary>Takes the amount out of the inventory and puts it in the world in front of the humanoid.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (item == null || amount <= 0 || item.m_shared.m_questItem) return false;
        if (amount > item.m_stack) amount = item.m_stack;
        if (amount == item.m_stack) UnequipItem(item, false);
        inventory.RemoveItem(item, amount);
        ItemDrop.DropItem(item, amount, transform.position + transform.forward + Vector3.up, transform.rotation);
        return true;
    }

    /// <summary>Drops every item whose cell lies outside the inventory grid.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropInvalidItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
            if (item.m_gridPos.x < 0 || item.m_gridPos.y < 0 || item.m_gridPos.x >= m_inventory.GetWidth() || item.m_gridPos.y >= m_inventory.GetHeight())
                DropItem(m_inventory, item, item.m_stack);
    }

    /// <summary>Swings the weapon in hand; the attack pays its stamina and hits at once.</summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || InAttack() || weapon.m_shared.m_attack == null) return false;
        Attack attack = weapon.m_shared.m_attack.Clone();
        m_currentAttack = attack;
        // In Valheim, Attack.Start only begins the swing and the hit lands later from an animation
        // event. Here m_currentAttack is cleared as soon as Start returns, so InAttack is true
        // only during this call.
        try { return attack.Start(this, weapon); }
        finally { m_currentAttack = null; }
    }
}
