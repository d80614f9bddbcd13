// Stand-in for Valheim's ObjectDB, ZNetScene, Recipe and EffectList: the item and prefab catalogues, filled with the vanilla prefabs on Awake.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<TerrainOp> m_terrainOps = new List<TerrainOp>();
    public Dictionary<int, TerrainOp> m_terrainOpsByHash = new Dictionary<int, TerrainOp>();
    readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        if (m_items.Count == 0)
        {
            m_items.AddRange(VanillaPrefabs.Items);
            m_recipes.AddRange(VanillaPrefabs.Recipes);
        }
        UpdateRegisters();
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    /// <summary>Takes over another database's items and recipes (the game copies the main menu's database into the world's).</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = other.m_items.Where(i => i).ToList();
        m_recipes = other.m_recipes.Where(r => r).ToList();
        m_StatusEffects = other.m_StatusEffects.Where(s => s).ToList();
        UpdateRegisters();
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) && item ? item : null;

    public Recipe GetRecipe(ItemDrop.ItemData item) =>
        m_recipes.FirstOrDefault(r => r && r.m_item && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(s => s && s.name.GetStableHashCode() == nameHash);
}

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        if (m_prefabs.Count == 0) m_prefabs.AddRange(VanillaPrefabs.All);
        foreach (GameObject prefab in m_prefabs) if (prefab) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        foreach (GameObject prefab in m_nonNetViewPrefabs) if (prefab) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    void OnDestroy() { if (instance == this) instance = null; }

    readonly HashSet<ZDOID> m_noObject = new HashSet<ZDOID>();

    /// <summary>Each frame, as the game's scene does, creates the objects of ZDOs that have none here yet: those loaded
    /// from the world file, sent by a peer, or made by code without an object. A ZDO whose prefab makes no view for it is left.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void Update()
    {
        if (ZDOMan.instance == null) return;
        foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values.ToList())
        {
            if (!zdo.IsValid() || HaveInstance(zdo) || m_noObject.Contains(zdo.m_uid)) continue;
            GameObject go = CreateObject(zdo);
            if (!HaveInstance(zdo))
            {
                m_noObject.Add(zdo.m_uid);
                if (go) Object.Destroy(go);
            }
        }
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab ? prefab : null;
    public List<string> GetPrefabNames() => m_namedPrefabs.Values.Where(p => p).Select(p => p.name).ToList();

    public bool IsPrefabZDOValid(ZDO zdo) => GetPrefab(zdo.GetPrefab()) != null;

    /// <summary>The live view of a ZDO; views add themselves when they wake with a ZDO.</summary>
    public void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    public void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);
    public bool HaveInstance(ZDO zdo) => m_instances.ContainsKey(zdo);

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view ? view : null;

    public GameObject FindInstance(ZDOID id)
    {
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances)
            if (pair.Value && pair.Key.m_uid.Equals(id)) return pair.Value.gameObject;
        return null;
    }

    /// <summary>Creates the object of a ZDO this peer has no object for (its prefab at its position), the view taking that ZDO.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (!prefab) return null;
        ZNetView.m_initZDO = zdo;
        ZNetView.m_useInitZDO = true;
        try
        {
            GameObject go = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            go.SetActive(true);
            return go;
        }
        finally { ZNetView.m_initZDO = null; ZNetView.m_useInitZDO = false; }
    }

    /// <summary>Destroys a networked object and its ZDO (the owner's call).</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }
}

public partial class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public float m_qualityResultAmountMultiplier = 1f;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public bool m_noCraftOnlyUpgrade;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + (quality - 1);
    public CraftingStation GetRequiredStation(int quality) => m_craftingStation ? m_craftingStation : quality > 1 ? m_repairStation : null;
}

[System.Serializable]
public partial class EffectList
{
    [System.Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_inheritParentRotation;
        public bool m_inheritParentScale;
        public bool m_randomRotation;
        public bool m_scale;
        public string m_childTransform = "";
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public bool HasEffects() => m_effectPrefabs.Any(e => e != null && e.m_enabled && e.m_prefab);

    /// <summary>Spawns each enabled effect prefab at the point (attached to the parent when asked).</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || !effect.m_prefab || (variant >= 0 && effect.m_variant >= 0 && effect.m_variant != variant)) continue;
            // This stub ignores m_randomRotation, m_inheritParentRotation, m_inheritParentScale
            // and m_childTransform, all of which the game's EffectList applies when it spawns an
            // effect.
            GameObject go = Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_scale) go.transform.localScale = effect.m_prefab.transform.localScale * scale;
            if (effect.m_attach && baseParent) go.transform.SetParent(baseParent, true);
            created.Add(go);
        }
        return created.ToArray();
    }
}
