// Stand-in for Valheim's ItemDrop: an item lying in the world, and the item data (ItemData, SharedData) that inventories hold.
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    public bool m_autoDestroy = true;
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_itemData.m_dropPrefab && ObjectDB.instance)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject.name));
        if (m_nview && m_nview.IsValid() && m_nview.GetZDO().GetInt("stack") > 0) LoadFromZDO(m_itemData, m_nview.GetZDO());
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetQuality(int quality)
    {
        m_itemData.m_quality = quality;
        transform.localScale = Vector3.one * (1f + (quality - 1) * 0.1f);
    }

    public void Save()
    {
        if (m_nview && m_nview.IsValid()) SaveToZDO(m_itemData, m_nview.GetZDO());
    }

    public static void SaveToZDO(ItemData item, ZDO zdo)
    {
        zdo.Set("durability", item.m_durability);
        zdo.Set("stack", item.m_stack);
        zdo.Set("quality", item.m_quality);
        zdo.Set("variant", item.m_variant);
        zdo.Set("crafterID", item.m_crafterID);
        zdo.Set("crafterName", item.m_crafterName ?? "");
        zdo.Set("worldLevel", item.m_worldLevel);
        zdo.Set("pickedUp", item.m_pickedUp);
        zdo.Set("dataCount", item.m_customData.Count);
        int i = 0;
        foreach (var pair in item.m_customData)
        {
            zdo.Set("data_" + i, pair.Key);
            zdo.Set("data__" + i++, pair.Value);
        }
    }

    public static void LoadFromZDO(ItemData item, ZDO zdo)
    {
        item.m_durability = zdo.GetFloat("durability", item.m_durability);
        item.m_stack = zdo.GetInt("stack", item.m_stack);
        item.m_quality = zdo.GetInt("quality", item.m_quality);
        item.m_variant = zdo.GetInt("variant", item.m_variant);
        item.m_crafterID = zdo.GetLong("crafterID", item.m_crafterID);
        item.m_crafterName = zdo.GetString("crafterName", item.m_crafterName);
        item.m_worldLevel = zdo.GetInt("worldLevel", item.m_worldLevel);
        item.m_pickedUp = zdo.GetBool("pickedUp", item.m_pickedUp);
        int count = zdo.GetInt("dataCount");
        item.m_customData.Clear();
        for (int i = 0; i < count; i++) item.m_customData[zdo.GetString("data_" + i)] = zdo.GetString("data__" + i);
    }

    /// <summary>Spawns the item's prefab at a place in the world holding <paramref name="amount"/> of it.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (!item.m_dropPrefab) return null;
        GameObject go = Instantiate(item.m_dropPrefab, position, rotation);
        go.SetActive(true);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        drop.Save();
        return drop;
    }

    /// <summary>
    /// The body is empty in this stub, so a new object gets no extra setup here; the game's version
    /// passes the object's ItemDrop on to set up its item data.
    /// </summary>
    public static void OnCreateNew(GameObject go) { }

    [System.Serializable]
    public partial class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_pickedUp;
        public Vector2i m_gridPos;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        [System.NonSerialized] public GameObject m_dropPrefab;
        public bool m_cheated;
        public float m_lastUseTime;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.Material: case ItemType.Consumable: case ItemType.Trophy: case ItemType.Misc: case ItemType.AmmoNonEquipable: case ItemType.Fish: case ItemType.None:
                    return false;
                default: return true;
            }
        }
        public bool IsWeapon()
        {
            var t = m_shared.m_itemType;
            return t == ItemType.OneHandedWeapon || t == ItemType.Bow || t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft || t == ItemType.Torch;
        }
        public bool IsTwoHanded() => m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft || m_shared.m_itemType == ItemType.Bow;
        public Sprite GetIcon() => m_shared.m_icons != null && m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
        public float GetWeight() => m_shared.m_weight * m_stack;
        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        public float GetArmor() => m_shared.m_armor + Mathf.Max(0, m_quality - 1) * m_shared.m_armorPerLevel;
        public int GetValue() => m_shared.m_value * m_stack;
        public float GetDurabilityPercentage() => m_durability / GetMaxDurability();
        public bool IsSameType(ItemData other) => other != null && m_shared.m_name == other.m_shared.m_name && m_worldLevel == other.m_worldLevel;

        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, m_worldLevel);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            HitData.DamageTypes damage = m_shared.m_damages;
            if (quality > 1) damage.Add(m_shared.m_damagesPerLevel, quality - 1);
            if (worldLevel > 0) damage.Modify(1f + worldLevel * 0.5f);
            return damage;
        }

        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride);

        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1)
        {
            var text = new StringBuilder();
            text.Append(item.m_shared.m_description);
            text.Append("\n");
            if (item.m_crafterID != 0) text.AppendFormat("\n$item_crafter: <color=orange>{0}</color>", item.m_crafterName);
            if (!item.m_shared.m_teleportable) text.Append("\n<color=orange>$item_noteleport</color>");
            if (item.m_shared.m_value > 0) text.AppendFormat("\n$item_value: <color=orange>{0}  ({1})</color>", item.GetValue(), item.m_shared.m_value);
            if (item.m_shared.m_maxStackSize > 1)
                text.AppendFormat("\n$item_stack: <color=orange>{0}/{1}</color>", stackOverride >= 0 ? stackOverride : item.m_stack, item.m_shared.m_maxStackSize);
            text.AppendFormat("\n$item_weight: <color=orange>{0}</color>", item.GetWeight().ToString("0.0"));
            if (item.m_shared.m_maxQuality > 1 && !crafting) text.AppendFormat("\n$item_quality: <color=orange>{0}</color>", qualityLevel);
            if (item.m_shared.m_useDurability)
                text.AppendFormat("\n$item_durability: <color=orange>{0}%</color>", Mathf.CeilToInt(item.m_durability / item.GetMaxDurability(qualityLevel) * 100f));
            if (item.m_shared.m_armor > 0) text.AppendFormat("\n$item_armor: <color=orange>{0}</color>", item.GetArmor());
            return text.ToString();
        }

        public void Save(ZPackage pkg)
        {
            pkg.Write(m_dropPrefab ? m_dropPrefab.name.GetStableHashCode() : 0);
            pkg.Write(m_stack);
            pkg.Write(m_durability);
            pkg.Write(m_gridPos);
            pkg.Write(m_equipped);
            pkg.Write(m_quality);
            pkg.Write(m_variant);
            pkg.Write(m_crafterID);
            pkg.Write(m_crafterName ?? "");
            pkg.Write(m_customData.Count);
            foreach (var pair in m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
            pkg.Write(m_worldLevel);
            pkg.Write(m_pickedUp);
        }

        /// <summary>Reads an item written by Save: the prefab's name hash and the item; shared data comes from the prefab.</summary>
        public static (int, ItemData) Load(ZPackage pkg, Version.Item version)
        {
            int hash = pkg.ReadInt();
            var item = new ItemData
            {
                m_stack = pkg.ReadInt(),
                m_durability = pkg.ReadSingle(),
                m_gridPos = pkg.ReadVector2i(),
                m_equipped = pkg.ReadBool(),
                m_quality = pkg.ReadInt(),
                m_variant = pkg.ReadInt(),
                m_crafterID = pkg.ReadLong(),
                m_crafterName = pkg.ReadString(),
            };
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            item.m_worldLevel = pkg.ReadInt();
            item.m_pickedUp = pkg.ReadBool();
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null;
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (drop)
            {
                item.m_dropPrefab = prefab;
                item.m_shared = drop.m_itemData.m_shared;
            }
            return (hash, item);
        }

        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7,
            Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16,
            Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24
        }

        [System.Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public bool m_autoStack = true;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public int m_variants;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_armor;
            public float m_armorPerLevel;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public Skills.SkillType m_skillType;
            public Attack m_attack = new Attack();
            public PieceTable m_buildPieces;
            public StatusEffect m_equipStatusEffect;
            public ItemType m_attachOverride;
            public EffectList m_equipEffect = new EffectList();
            public EffectList m_unequipEffect = new EffectList();
        }
    }
}

public static partial class Version
{
    public enum Item { Initial = 100, CraftingInfo = 104, WorldLevel = 106, PickedUp = 108, Current = 110 }
    public static Item m_itemDataVersion = Item.Current;
}
