// Stand-in for Valheim's production pieces (Plant, Pickable, Smelter, CookingStation, Fireplace, Turret, ShieldGenerator): their state lives in their ZNetView's ZDO and changes through RPCs.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>Shared plumbing: the game clock, adding one item from the user's bag through an RPC.</summary>
static class StationUtil
{
    internal static double Now() => ZNet.instance ? ZNet.instance.GetTimeSeconds() : Time.time;

    internal static ItemDrop.ItemData FindIn(Humanoid user, ItemDrop.ItemData item, IEnumerable<ItemDrop> accepted)
    {
        var names = accepted.Where(i => i).Select(i => i.m_itemData.m_shared.m_name).ToList();
        if (item != null) return names.Contains(item.m_shared.m_name) ? item : null;
        Inventory inventory = user.GetInventory();
        foreach (string name in names)
            if (inventory.GetItem(name) is { } found) return found;
        return null;
    }

    internal static bool Has(Player player, IEnumerable<ItemDrop> accepted) => FindIn(player, null, accepted) != null;

    internal static List<string> Names(IEnumerable<ItemDrop> accepted) => accepted.Where(i => i).Select(i => i.m_itemData.m_shared.m_name).ToList();

    internal static void Output(GameObject prefab, Vector3 position, int stack = 1)
    {
        if (!prefab) return;
        GameObject go = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
        if (go.TryGetComponent(out ItemDrop drop))
        {
            drop.m_itemData.m_stack = stack;
            drop.Save();
        }
    }
}

[Serializable]
public class ItemConversion
{
    public ItemDrop m_from;
    public ItemDrop m_to;
    public float m_cookTime = 10f;
}

public partial class Plant : MonoBehaviour, Hoverable
{
    public enum Status { Healthy, NoSun, NotEnoughSpace, WrongBiome, NoAttachPiece, TooHot, TooCold }

    public string m_name = "Plant";
    public float m_growTime = 10f;
    public float m_growTimeMax = 2000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_minScale = 1f;
    public float m_maxScale = 1f;
    public float m_growRadius = 1f;
    public bool m_needCultivatedGround;
    public bool m_destroyIfCantGrow;
    public Heightmap.Biome m_biome = (Heightmap.Biome)(-1);
    ZNetView m_nview;
    Status m_status;
    float m_updateTime;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetLong(ZDOVars.s_plantTime) == 0)
            m_nview.GetZDO().Set(ZDOVars.s_plantTime, (long)(StationUtil.Now() * TimeSpan.TicksPerSecond));
    }

    void Update()
    {
        if (Time.time < m_updateTime) return;
        m_updateTime = Time.time + 10f;
        SUpdate();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void SUpdate()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        // The status is always Healthy in this stub: no sun, space, biome, ground or temperature
        // check is made. Valheim's Plant checks these before it lets the plant grow, and can set
        // one of the other statuses.
        m_status = Status.Healthy;
        if (TimeSincePlanted() > GetGrowTime()) Grow();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    double TimeSincePlanted()
    {
        long planted = m_nview.GetZDO().GetLong(ZDOVars.s_plantTime);
        return planted == 0 ? 0 : StationUtil.Now() - (double)planted / TimeSpan.TicksPerSecond;
    }

    /// <summary>This plant's growth time, between the minimum and maximum, fixed per plant.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public float GetGrowTime()
    {
        int seed = m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid.GetHashCode() : 0;
        return Mathf.Lerp(m_growTime, m_growTimeMax, (float)new System.Random(seed).NextDouble());
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void Grow()
    {
        if (m_grownPrefabs.Length == 0) return;
        GameObject prefab = m_grownPrefabs[new System.Random(m_nview.GetZDO().m_uid.GetHashCode()).Next(m_grownPrefabs.Length)];
        GameObject grown = Instantiate(prefab, transform.position, transform.rotation);
        // Every grown plant gets the midpoint of the two scales. Valheim picks a random scale
        // between m_minScale and m_maxScale.
        grown.transform.localScale = Vector3.one * Mathf.Lerp(m_minScale, m_maxScale, 0.5f);
        m_nview.Destroy();
    }

    public string GetHoverName() => m_name;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + " ( " + (m_status == Status.Healthy ? "$piece_plant_healthy" : "$piece_plant_" + m_status.ToString().ToLowerInvariant()) + " )";
}

public partial class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public string m_overrideName = "";
    public float m_respawnTimeMinutes;
    public bool m_defaultPicked;
    public float m_spawnOffset = 0.5f;
    public EffectList m_pickEffector = new EffectList();
    ZNetView m_nview;
    bool m_picked;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.Register<int>("RPC_Pick", RPC_Pick);
        m_picked = m_nview.GetZDO().GetBool(ZDOVars.s_picked, m_defaultPicked);
    }

    void Update()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        m_picked = m_nview.GetZDO().GetBool(ZDOVars.s_picked, m_defaultPicked);
        if (!m_picked || !m_nview.IsOwner() || m_respawnTimeMinutes <= 0f) return;
        double pickedAt = (double)m_nview.GetZDO().GetLong(ZDOVars.s_pickedTime) / TimeSpan.TicksPerSecond;
        if (StationUtil.Now() - pickedAt > m_respawnTimeMinutes * 60f) SetPicked(false);
    }

    public string GetHoverName() => !string.IsNullOrEmpty(m_overrideName) ? m_overrideName : m_itemPrefab ? m_itemPrefab.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name ?? m_itemPrefab.name : name;
    public string GetHoverText() => m_picked ? "" : GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup";
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (!m_nview || !m_nview.IsValid() || m_picked) return false;
        m_nview.InvokeRPC("RPC_Pick", 0);
        return true;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void RPC_Pick(long sender, int bonus)
    {
        if (!m_nview.IsOwner() || m_picked) return;
        m_pickEffector.Create(transform.position, Quaternion.identity);
        int offset = 0;
        for (int i = 0; i < m_amount + bonus; i++) Drop(m_itemPrefab, offset++, 1);
        SetPicked(true);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void Drop(GameObject prefab, int offset, int stack)
    {
        Vector3 position = transform.position + Vector3.up * m_spawnOffset + new Vector3(0.1f * offset, 0f, 0f);
        StationUtil.Output(prefab, position, stack);
    }

    void SetPicked(bool picked)
    {
        m_picked = picked;
        m_nview.GetZDO().Set(ZDOVars.s_picked, picked);
        if (picked) m_nview.GetZDO().Set(ZDOVars.s_pickedTime, (long)(StationUtil.Now() * TimeSpan.TicksPerSecond));
    }
}

/// <summary>Turns queued ore into bars over time, burning fuel per bar.</summary>
public partial class Smelter : MonoBehaviour, Hoverable, IHasHoverMenuExtended
{
    public string m_name = "Smelter";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public int m_fuelPerProduct = 4;
    public float m_secPerProduct = 10f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Switch m_addOreSwitch;
    public Switch m_addWoodSwitch;
    public Transform m_outputPoint;
    public GameObject m_enabledObject;
    public EffectList m_oreAddedEffects = new EffectList();
    public EffectList m_fuelAddedEffects = new EffectList();
    public EffectList m_produceEffect = new EffectList();
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) return;
        if (m_addOreSwitch) m_addOreSwitch.m_onUse = OnAddOre;
        if (m_addWoodSwitch) m_addWoodSwitch.m_onUse = OnAddFuel;
        m_nview.Register<string, bool>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_AddFuel", new Action<long>(RPC_AddFuel));
    }

    public string GetHoverName() => m_name;
    public string GetHoverText() => m_name + " ( " + GetQueueSize() + "/" + m_maxOre + ", $piece_smelter_fuel " + GetFuel() + "/" + m_maxFuel + " )";

    float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
    int GetQueueSize() => m_nview.GetZDO().GetInt(ZDOVars.s_queued);
    string GetQueuedOre() => GetQueueSize() > 0 ? m_nview.GetZDO().GetString("item0") : "";

    ItemConversion GetItemConversion(string prefabName) => m_conversion.FirstOrDefault(c => c.m_from && c.m_from.gameObject.name == prefabName);

    bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        item = StationUtil.FindIn(user, item, m_conversion.Select(c => c.m_from));
        if (item == null || GetQueueSize() >= m_maxOre) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddOre", item.m_dropPrefab.name, item.m_cheated);
        return true;
    }

    bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        item = StationUtil.FindIn(user, item, new[] { m_fuelItem });
        if (item == null || GetFuel() > m_maxFuel - 1) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void RPC_AddOre(long sender, string name, bool cheated)
    {
        if (!m_nview.IsOwner() || GetItemConversion(name) == null || GetQueueSize() >= m_maxOre) return;
        ZDO zdo = m_nview.GetZDO();
        int count = GetQueueSize();
        zdo.Set("item" + count, name);
        zdo.Set(ZDOVars.s_queued, count + 1);
        m_oreAddedEffects.Create(transform.position, transform.rotation);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner() || GetFuel() > m_maxFuel - 1) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, GetFuel() + 1f);
        m_fuelAddedEffects.Create(transform.position, transform.rotation);
    }

    void Update()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        bool working = GetQueueSize() > 0 && (!m_fuelItem || GetFuel() >= m_fuelPerProduct);
        if (m_enabledObject) m_enabledObject.SetActive(working);
        if (!working) { zdo.Set(ZDOVars.s_accTime, 0f); return; }
        // Progress counts only frame time while the owner has the smelter loaded. Valheim works
        // from the world time stored in the ZDO, so a smelter catches up on the time that passed
        // while it was unloaded.
        float progress = zdo.GetFloat(ZDOVars.s_accTime) + Time.deltaTime;
        if (progress < m_secPerProduct) { zdo.Set(ZDOVars.s_accTime, progress); return; }
        zdo.Set(ZDOVars.s_accTime, 0f);
        ItemConversion conversion = GetItemConversion(GetQueuedOre());
        int count = GetQueueSize();
        for (int i = 1; i < count; i++) zdo.Set("item" + (i - 1), zdo.GetString("item" + i));
        zdo.Set(ZDOVars.s_queued, count - 1);
        if (m_fuelItem) zdo.Set(ZDOVars.s_fuel, GetFuel() - m_fuelPerProduct);
        if (conversion == null) return;
        m_produceEffect.Create(transform.position, transform.rotation);
        StationUtil.Output(conversion.m_to.gameObject, (m_outputPoint ? m_outputPoint : transform).position);
    }

    public bool CanUseItems(Player player, Switch switchRef, bool sendErrorMessage = true) =>
        switchRef == m_addOreSwitch ? GetQueueSize() < m_maxOre && StationUtil.Has(player, m_conversion.Select(c => c.m_from))
        : switchRef == m_addWoodSwitch && GetFuel() <= m_maxFuel - 1 && StationUtil.Has(player, new[] { m_fuelItem });

    public bool TryGetItems(Player player, Switch switchRef, out List<string> items)
    {
        items = switchRef == m_addOreSwitch ? StationUtil.Names(m_conversion.Select(c => c.m_from))
            : switchRef == m_addWoodSwitch ? StationUtil.Names(new[] { m_fuelItem }) : new List<string>();
        return items.Count > 0;
    }
}

/// <summary>Cooks items placed in its slots over a fire; overcooks what is left too long.</summary>
public partial class CookingStation : MonoBehaviour, Hoverable, Interactable, IHasHoverMenuExtended
{
    public string m_name = "Cooking station";
    public Transform[] m_slots = new Transform[0];
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_overCookedItem;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public int m_secPerFuel = 5000;
    public bool m_useFuel;
    public bool m_requireFire = true;
    public Switch m_addFoodSwitch;
    public Switch m_addFuelSwitch;
    public EffectList m_addEffect = new EffectList();
    public EffectList m_doneEffect = new EffectList();
    public EffectList m_fuelAddedEffects = new EffectList();
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) return;
        if (m_addFoodSwitch) m_addFoodSwitch.m_onUse = OnAddFood;
        if (m_addFuelSwitch) m_addFuelSwitch.m_onUse = OnAddFuel;
        m_nview.Register<string, bool>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_AddFuel", new Action<long>(RPC_AddFuel));
        m_nview.Register("RPC_RemoveDoneItem", new Action<long>(RPC_RemoveDoneItem));
    }

    public string GetHoverName() => m_name;
    public string GetHoverText() => m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_cook_take";
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => OnAddFood(null, user, item);

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !HaveDoneItem()) return false;
        m_nview.InvokeRPC("RPC_RemoveDoneItem");
        return true;
    }

    string Slot(int i) => m_nview.GetZDO().GetString("slot" + i);
    float SlotTime(int i) => m_nview.GetZDO().GetFloat("slot" + i + "_time");
    void SetSlot(int i, string item, float time)
    {
        m_nview.GetZDO().Set("slot" + i, item);
        m_nview.GetZDO().Set("slot" + i + "_time", time);
    }

    int GetFreeSlot()
    {
        for (int i = 0; i < m_slots.Length; i++) if (Slot(i) == "") return i;
        return -1;
    }

    float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);

    bool IsFireLit()
    {
        if (m_useFuel) return GetFuel() > 0f;
        // The fire is found by scanning every Fireplace for a burning one within 1.5 units.
        // Valheim instead tests the station's fire check points against burning effect areas.
        foreach (Fireplace fire in FindObjectsOfType<Fireplace>())
            if (fire.IsBurning() && Vector3.Distance(fire.transform.position, transform.position) < 1.5f) return true;
        return false;
    }

    ItemConversion GetItemConversion(string prefabName) => m_conversion.FirstOrDefault(c => c.m_from && c.m_from.gameObject.name == prefabName);
    bool IsDone(string item) => item != "" && GetItemConversion(item) == null;
    bool HaveDoneItem() { for (int i = 0; i < m_slots.Length; i++) if (IsDone(Slot(i))) return true; return false; }

    bool OnAddFood(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        item = StationUtil.FindIn(user, item, m_conversion.Select(c => c.m_from));
        if (item == null || GetFreeSlot() < 0 || (m_requireFire && !IsFireLit())) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddItem", item.m_dropPrefab.name, item.m_cheated);
        return true;
    }

    bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        item = StationUtil.FindIn(user, item, new[] { m_fuelItem });
        if (item == null || GetFuel() > m_maxFuel - 1) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void RPC_AddItem(long sender, string itemName, bool cheated)
    {
        int slot = GetFreeSlot();
        if (!m_nview.IsOwner() || slot < 0 || GetItemConversion(itemName) == null) return;
        SetSlot(slot, itemName, 0f);
        m_addEffect.Create(m_slots[slot] ? m_slots[slot].position : transform.position, Quaternion.identity);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner() || GetFuel() > m_maxFuel - 1) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, GetFuel() + 1f);
        m_fuelAddedEffects.Create(transform.position, transform.rotation);
    }

    void RPC_RemoveDoneItem(long sender)
    {
        if (!m_nview.IsOwner()) return;
        for (int i = 0; i < m_slots.Length; i++)
        {
            string item = Slot(i);
            if (!IsDone(item)) continue;
            StationUtil.Output(ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(item) : null, transform.position + Vector3.up);
            SetSlot(i, "", 0f);
            return;
        }
    }

    void Update()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        bool lit = IsFireLit();
        // Fuel and cook time advance only by frame time while the owner has the station loaded.
        // Valheim uses the elapsed world time kept in the ZDO.
        if (m_useFuel && lit) m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, GetFuel() - Time.deltaTime / m_secPerFuel));
        if (!lit) return;
        for (int i = 0; i < m_slots.Length; i++)
        {
            string item = Slot(i);
            if (item == "") continue;
            float time = SlotTime(i) + Time.deltaTime;
            ItemConversion conversion = GetItemConversion(item);
            if (conversion != null && time > conversion.m_cookTime)
            {
                m_doneEffect.Create(transform.position, Quaternion.identity);
                SetSlot(i, conversion.m_to.gameObject.name, 0f);
            }
            else if (conversion == null && m_overCookedItem && item != m_overCookedItem.gameObject.name && time > 2f * CookTimeOf(item))
                SetSlot(i, m_overCookedItem.gameObject.name, 0f);
            else SetSlot(i, item, time);
        }
    }

    float CookTimeOf(string done) => m_conversion.FirstOrDefault(c => c.m_to && c.m_to.gameObject.name == done)?.m_cookTime ?? float.MaxValue / 4f;

    public bool CanUseItems(Player player, Switch switchRef, bool sendErrorMessage = true) =>
        switchRef == m_addFuelSwitch ? GetFuel() <= m_maxFuel - 1 && StationUtil.Has(player, new[] { m_fuelItem })
        : GetFreeSlot() >= 0 && (!m_requireFire || IsFireLit()) && StationUtil.Has(player, m_conversion.Select(c => c.m_from));

    public bool TryGetItems(Player player, Switch switchRef, out List<string> items)
    {
        items = switchRef == m_addFuelSwitch ? StationUtil.Names(new[] { m_fuelItem }) : StationUtil.Names(m_conversion.Select(c => c.m_from));
        return items.Count > 0;
    }
}

/// <summary>A fire: fuel in its ZDO burns down with game time. The shield generator and the turret build on its
/// take-items-from-the-bag plumbing (hover text, use, hover menu), each with its own store.</summary>
public partial class Fireplace : MonoBehaviour, Hoverable, Interactable, IHasHoverMenu
{
    public string m_name = "Fire";
    public ItemDrop m_fuelItem;
    public float m_maxFuel = 10f;
    public float m_startFuel = 3f;
    public float m_secPerFuel = 3f * 60f * 60f;
    public bool m_canRefill = true;
    public bool m_infiniteFuel;
    public GameObject m_enabledObject;
    public EffectList m_fuelAddedEffects = new EffectList();
    protected ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        m_nview.Register("RPC_AddFuel", new Action<long>(RPC_AddFuel));
    }

    void Update()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        // Fuel burns only by frame time while the owner has the fire loaded. Valheim's fireplace
        // burns by the elapsed world time saved in its ZDO, so it also burns down across unloads.
        if (m_nview.IsOwner() && !m_infiniteFuel && GetFuel() > 0f)
            m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, GetFuel() - Time.deltaTime / m_secPerFuel));
        if (m_enabledObject) m_enabledObject.SetActive(IsBurning());
    }

    public float GetFuel() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) : 0f;
    public virtual bool IsBurning() => m_infiniteFuel || GetFuel() > 0f;

    public string GetHoverName() => m_name;
    public virtual string GetHoverText() => m_name + " ( $piece_fire_fuel " + Mathf.CeilToInt(GetFuel()) + "/" + (int)m_maxFuel + " )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use " + (m_fuelItem ? m_fuelItem.m_itemData.m_shared.m_name : "");

    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && UseItem(user, null);

    public virtual bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_canRefill || m_infiniteFuel) return false;
        item = StationUtil.FindIn(user, item, new[] { m_fuelItem });
        if (item == null || Mathf.CeilToInt(GetFuel()) >= m_maxFuel) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner() || Mathf.CeilToInt(GetFuel()) >= m_maxFuel) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(GetFuel() + 1f, 0f, m_maxFuel));
        m_fuelAddedEffects.Create(transform.position, transform.rotation);
    }

    public virtual bool CanUseItems(Player player, bool sendErrorMessage = true) =>
        m_canRefill && !m_infiniteFuel && Mathf.CeilToInt(GetFuel()) < m_maxFuel && StationUtil.Has(player, new[] { m_fuelItem });

    public virtual bool TryGetItems(Player player, out List<string> items)
    {
        items = StationUtil.Names(new[] { m_fuelItem });
        return items.Count > 0;
    }
}

/// <summary>A shield generator: fuel of any accepted kind, counted in its ZDO; it does not burn down over time.</summary>
public partial class ShieldGenerator : Fireplace
{
    public List<ItemDrop> m_fuelItems = new List<ItemDrop>();
    public Switch m_addFuelSwitch;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid()) return;
        if (m_addFuelSwitch) m_addFuelSwitch.m_onUse = (sw, user, item) => UseItem(user, item);
        m_nview.Register("RPC_AddFuel", new Action<long>(RPC_AddFuel));
    }

    // Replaces the fire's burn-down: a shield's fuel only changes when fuel is added.
    void Update() { }

    /// <summary>
    /// In Valheim, the shield generator and the turret are not Fireplace subclasses; here they
    /// inherit its use and hover-menu plumbing. The fuel of this stub's shield never drops, while
    /// Valheim's shield generator uses up fuel on attacks it absorbs.
    /// </summary>
    public override bool IsBurning() => false;
    public override string GetHoverText() => m_name + " ( " + Mathf.CeilToInt(GetFuel()) + "/" + (int)m_maxFuel + " )";

    public override bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        item = StationUtil.FindIn(user, item, m_fuelItems);
        if (item == null || GetFuel() > m_maxFuel - 1) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner() || GetFuel() > m_maxFuel - 1) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, GetFuel() + 1f);
        m_fuelAddedEffects.Create(transform.position, transform.rotation);
    }

    public override bool CanUseItems(Player player, bool sendErrorMessage = true) => GetFuel() <= m_maxFuel - 1 && StationUtil.Has(player, m_fuelItems);

    public override bool TryGetItems(Player player, out List<string> items)
    {
        items = StationUtil.Names(m_fuelItems);
        return items.Count > 0;
    }
}

/// <summary>A turret: loaded ammo of one type, counted in its ZDO.</summary>
public partial class Turret : ShieldGenerator
{
    [Serializable]
    public class AmmoType
    {
        public ItemDrop m_ammo;
    }

    public int m_maxAmmo = 40;
    public List<AmmoType> m_allowedAmmo = new List<AmmoType>();
    public EffectList m_addAmmoEffect = new EffectList();

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid()) m_nview.Register<string>("RPC_AddAmmo", RPC_AddAmmo);
    }

    /// <summary>
    /// Nothing in this stub ever spends ammo, since the turret never targets or fires. Valheim's
    /// turret shoots at enemies in range and uses ammo per shot.
    /// </summary>
    public int GetAmmo() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_ammo) : 0;
    public string GetAmmoType() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_ammoType) : "";

    public override string GetHoverText() => m_name + " ( " + GetAmmo() + "/" + m_maxAmmo + " )";

    public override bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        item = StationUtil.FindIn(user, item, m_allowedAmmo.Select(a => a.m_ammo));
        if (item == null || GetAmmo() >= m_maxAmmo || (GetAmmo() > 0 && GetAmmoType() != item.m_dropPrefab.name)) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddAmmo", item.m_dropPrefab.name);
        return true;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void RPC_AddAmmo(long sender, string name)
    {
        if (!m_nview.IsOwner() || GetAmmo() >= m_maxAmmo || !m_allowedAmmo.Exists(a => a.m_ammo && a.m_ammo.gameObject.name == name)) return;
        if (GetAmmo() > 0 && GetAmmoType() != name) return;
        m_nview.GetZDO().Set(ZDOVars.s_ammoType, name);
        m_nview.GetZDO().Set(ZDOVars.s_ammo, GetAmmo() + 1);
        m_addAmmoEffect.Create(transform.position, transform.rotation);
    }

    public override bool CanUseItems(Player player, bool sendErrorMessage = true) => GetAmmo() < m_maxAmmo && StationUtil.Has(player, m_allowedAmmo.Select(a => a.m_ammo));

    public override bool TryGetItems(Player player, out List<string> items)
    {
        items = StationUtil.Names(m_allowedAmmo.Select(a => a.m_ammo));
        return items.Count > 0;
    }
}
