// Stand-in for Valheim's CraftingStation, StationExtension and Vagon (the cart): station level from extensions in range, the cart's cargo and hitching.
using System.Collections.Generic;
using UnityEngine;

public partial class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    public static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public Sprite m_icon;
    public float m_discoverRange = 4f;
    public float m_rangeBuild = 10f;
    public float m_extraRangePerLevel;
    public float m_useDistance = 2f;
    public float m_hoverOffset;
    public bool m_craftRequireRoof = true;
    public bool m_craftRequireFire = true;
    public bool m_showBasicRecipies;
    public bool m_hasCraftTab;
    public bool m_canRepair = true;
    public bool m_upgrader;
    public int m_useAnimation;
    public Skills.SkillType m_craftingSkill;
    public Transform m_connectionPoint;
    public GameObject m_areaMarker;
    public GameObject m_inUseObject;
    public GameObject m_haveFireObject;
    public EffectList m_craftItemEffects = new EffectList();
    public EffectList m_craftItemDoneEffects = new EffectList();
    public EffectList m_craftItemDoneFailEffects = new EffectList();
    public EffectList m_repairItemDoneEffects = new EffectList();
    readonly List<StationExtension> m_attachedExtensions = new List<StationExtension>();
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_connectionPoint) m_connectionPoint = transform;
        m_allStations.Add(this);
    }

    void OnDestroy() => m_allStations.Remove(this);

    public string GetHoverName() => m_name;
    public string GetHoverText() => m_name + " ( $msg_level " + GetLevel() + " )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use";
    public float GetHoverOffset() => m_hoverOffset;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat || !(user is Player player) || !InUseDistance(player) || !CheckUsable(player, true)) return false;
        player.SetCraftingStation(this);
        if (InventoryGui.instance) InventoryGui.instance.Show(null, 3);
        return true;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public bool CheckUsable(Player player, bool showMessage)
    {
        if (m_craftRequireRoof && !HaveRoof())
        {
            if (showMessage) player.Message(MessageHud.MessageType.Center, "$msg_stationneedroof");
            return false;
        }
        if (m_craftRequireFire && !HaveFire())
        {
            if (showMessage) player.Message(MessageHud.MessageType.Center, "$msg_needfire");
            return false;
        }
        return true;
    }

    // Sheltered when something solid that is not part of the station is straight above it; fire is any burning fireplace within reach.
    bool HaveRoof()
    {
        var hits = new RaycastHit[16];
        // One upward ray decides shelter in this stub. Valheim's Cover casts many rays and needs
        // enough of them blocked, so a single beam overhead counts as a roof here where it may not
        // in the game.
        int count = Physics.RaycastNonAlloc(transform.position + Vector3.up * 0.5f, Vector3.up, hits, 30f, -5, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++) if (!hits[i].collider.transform.IsChildOf(transform) && !hits[i].collider.GetComponentInParent<Character>()) return true;
        return false;
    }
    bool HaveFire()
    {
        // Any burning Fireplace within 4 metres counts as fire here, whereas Valheim looks for a
        // burning effect area at the station.
        foreach (Fireplace fire in FindObjectsOfType<Fireplace>())
            if (fire.IsBurning() && Vector3.Distance(fire.transform.position, transform.position) < 4f) return true;
        return false;
    }

    public bool InUseDistance(Humanoid human) => Vector3.Distance(human.transform.position, m_connectionPoint ? m_connectionPoint.position : transform.position) < m_useDistance;

    public int GetLevel(bool checkExtensions = true) => 1 + (checkExtensions ? GetExtentionCount(checkExtensions) : 0);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public int GetExtentionCount(bool checkExtensions = true)
    {
        m_attachedExtensions.Clear();
        StationExtension.FindExtensions(this, transform.position, m_attachedExtensions);
        return m_attachedExtensions.Count;
    }

    public float GetStationBuildRange() => m_rangeBuild + m_extraRangePerLevel * (GetLevel() - 1);

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation station in m_allStations)
            if (station && station.m_name == name && Vector3.Distance(station.transform.position, point) < station.GetStationBuildRange())
                return station;
        return null;
    }
}

/// <summary>A piece that raises the level of a crafting station of its kind within range.</summary>
public partial class StationExtension : MonoBehaviour
{
    static readonly List<StationExtension> m_allExtensions = new List<StationExtension>();
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;
    public bool m_stack;
    public GameObject m_connectionPrefab;
    public Vector3 m_connectionOffset = new Vector3(0f, 0f, 0f);

    void Awake()
    {
        if (GetComponent<ZNetView>() && GetComponent<ZNetView>().GetZDO() == null) return;
        m_allExtensions.Add(this);
    }

    void OnDestroy() => m_allExtensions.Remove(this);

    public string GetExtensionName() => m_craftingStation ? m_craftingStation.m_name : "";

    /// <summary>Extensions of the station's kind within their reach of it; one per piece kind unless the piece stacks.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void FindExtensions(CraftingStation station, Vector3 pos, List<StationExtension> extensions)
    {
        var kinds = new HashSet<string>();
        foreach (StationExtension extension in m_allExtensions)
        {
            if (!extension || !extension.m_craftingStation || extension.m_craftingStation.m_name != station.m_name) continue;
            if (Vector3.Distance(extension.transform.position, pos) >= extension.m_maxStationDistance) continue;
            if (!extension.m_stack && !kinds.Add(Utils.GetPrefabName(extension.gameObject))) continue;
            extensions.Add(extension);
        }
    }
}

public partial class Vagon : MonoBehaviour, Hoverable, Interactable
{
    [System.Serializable]
    public class LoadData
    {
        public GameObject m_gameobject;
        public float m_minPercentage;
    }

    static readonly List<Vagon> m_instances = new List<Vagon>();
    public string m_name = "Cart";
    public Transform m_attachPoint;
    public Vector3 m_attachOffset = new Vector3(0f, 0.8f, 0f);
    public Container m_container;
    public Rigidbody[] m_wheels = new Rigidbody[0];
    public List<LoadData> m_loadVis = new List<LoadData>();
    public float m_baseMass = 20f;
    public float m_itemWeightMassFactor = 1f;
    public float m_detachDistance = 2f;
    ZNetView m_nview;
    Rigidbody m_body;
    Character m_attachedTo;
    float m_totalMass;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        if (!m_attachPoint) m_attachPoint = transform;
        if (m_container) m_container.m_wagon = this;
        m_instances.Add(this);
    }

    void OnDestroy() => m_instances.Remove(this);

    void FixedUpdate()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        UpdateMass();
        if (m_attachedTo && Vector3.Distance(m_attachedTo.transform.position, m_attachPoint.position) > m_detachDistance + 2f) Detach();
        // Hitched, the cart is pulled along the ground so its attach point stays with the character.
        Vector3 pull = m_attachedTo ? m_attachedTo.transform.position - m_attachPoint.position : Vector3.zero;
        pull.y = 0f;
        // The cart follows by having its position set directly, with no physics joint as Valheim's
        // cart uses, so wheels, mass and collisions play no part in how it is pulled.
        if (m_nview.IsOwner() && pull.sqrMagnitude > 0.01f) transform.position += pull;
    }

    public float GetHoverOffset() => 0.5f;
    public string GetHoverName() => m_name;
    public string GetHoverText() => m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] " + (m_attachedTo ? "$piece_cart_detach" : "$piece_cart_attach");
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (m_attachedTo) Detach();
        else if (Vector3.Distance(character.transform.position, m_attachPoint.position) < m_detachDistance + 1f) AttachTo(character.gameObject);
        return true;
    }

    public bool IsAttached(Character character) => m_attachedTo && m_attachedTo == character;
    public bool IsAttached() => m_attachedTo;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void AttachTo(GameObject go)
    {
        m_attachedTo = go.GetComponent<Character>();
        if (m_nview && m_nview.IsValid()) m_nview.ClaimOwnership();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void Detach() => m_attachedTo = null;

    /// <summary>The cart's mass: its own plus the cargo's weight scaled by the item weight factor.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateMass()
    {
        float cargo = m_container && m_container.GetInventory() != null ? m_container.GetInventory().GetTotalWeight() : 0f;
        m_totalMass = m_baseMass + cargo * m_itemWeightMassFactor;
        if (m_body) m_body.mass = m_totalMass;
    }

    public float GetMass() => m_totalMass;
}

