// Stand-in for Valheim's building pieces (Piece, PieceTable, WearNTear, PrivateArea, Sign, Door, Switch): their build data and the state they keep in their ZDO.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public partial interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

/// <summary>A hover menu that offers items a player may put into a station.</summary>
public interface IHasHoverMenu
{
    bool CanUseItems(Player player, bool sendErrorMessage = true);
    bool TryGetItems(Player player, out List<string> items);
}

/// <summary>A hover menu whose items depend on which switch of the station is used.</summary>
public interface IHasHoverMenuExtended
{
    bool CanUseItems(Player player, Switch switchRef, bool sendErrorMessage = true);
    bool TryGetItems(Player player, Switch switchRef, out List<string> items);
}

public partial class Piece : MonoBehaviour
{
    [Serializable]
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_extraAmountOnlyOneIngredient;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Feasts = 5, Food = 6, Meads = 7, Max = 8, Building = 2, All = 100 }

    [Flags]
    public enum UsageTagFlags { None = 0, Walkable = 1, Fortified = 2, MeadowFence = 4, MeadowFenceEntrance = 8, MeadowFenceRoof = 16 }

    public static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public UsageTagFlags m_usage;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public EffectList m_placeEffect = new EffectList();
    public GameObject m_destroyedLootPrefab;
    public bool m_enabled = true;
    public bool m_canBeRemoved = true;
    public bool m_repairPiece;
    public bool m_removePiece;
    public bool m_groundPiece;
    public bool m_groundOnly;
    public bool m_allowAltGroundPlacement;
    public bool m_cultivatedGroundOnly;
    public bool m_waterPiece;
    public bool m_noInWater;
    public bool m_notOnFloor;
    public bool m_noClipping;
    public bool m_clipGround;
    public bool m_clipEverything;
    public bool m_allowedInDungeons;
    public bool m_vegetationGroundOnly;
    public bool m_isUpgrade;
    public Heightmap.Biome m_onlyInBiome;
    public int m_comfort;
    public float m_spaceRequirement;
    public bool m_harvest;
    public float m_harvestRadius;
    public string m_dlc = "";
    ZNetView m_nview;
    long m_creator;

    void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid()) m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator);
    }

    void OnDestroy() => s_allPieces.Remove(this);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetCreator(long uid)
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_creator = uid;
        m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public long GetCreator() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator, m_creator) : m_creator;
    public bool IsCreator() => Player.m_localPlayer && GetCreator() == Player.m_localPlayer.GetPlayerID();
    public bool IsPlacedByPlayer() => GetCreator() != 0;

    /// <summary>The global key that lets anyone build without paying the cost.</summary>
    public string FreeBuildKey() => "nobuildcost";

    /// <summary>Snap points are the children tagged "snappoint".</summary>
    public void GetSnapPoints(List<Transform> points)
    {
        foreach (Transform child in GetComponentsInChildren<Transform>(true))
            if (child.CompareTag("snappoint")) points.Add(child);
    }
    public bool CanBeRemoved() => m_canBeRemoved;

    /// <summary>Drops the recoverable build resources where the piece stood.</summary>
    public void DropResources()
    {
        foreach (Requirement requirement in m_resources)
        {
            if (requirement.m_resItem == null || !requirement.m_recover || requirement.m_amount <= 0) continue;
            ItemDrop.ItemData item = requirement.m_resItem.m_itemData.Clone();
            item.m_dropPrefab = requirement.m_resItem.gameObject;
            ItemDrop.DropItem(item, requirement.m_amount, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        }
    }
}

public partial class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    public bool m_useCategories = true;
    public bool m_canRemovePieces = true;
    public int m_selectedPiece;
}

public partial class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }

    public static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    public MaterialType m_materialType;
    public float m_health = 100f;
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    public bool m_supports = true;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_wet;
    public Renderer m_snow;
    public Renderer m_snowWorn;
    public Renderer m_snowBroken;
    public GameObject[] m_fragmentRoots = new GameObject[0];
    public Vector3 m_comOffset;
    public Action m_onDestroyed;
    ZNetView m_nview;
    Piece m_piece;

    void Awake()
    {
        s_allInstances.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (m_nview && m_nview.IsValid() && m_nview.GetZDO().GetFloat(ZDOVars.s_health, -1f) < 0f)
            m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
    }

    void OnDestroy() => s_allInstances.Remove(this);

    public float GetHealthPercentage() => m_nview && m_nview.IsValid() ? Mathf.Clamp01(m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) / m_health) : 1f;

    public bool Repair()
    {
        // Health is restored at once on whichever client calls this, with no ownership check and
        // no RPC. In Valheim, Repair instead asks the owner through an RPC to restore the health.
        if (!m_nview || !m_nview.IsValid() || GetHealthPercentage() >= 1f) return false;
        m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        return true;
    }

    /// <summary>The piece is taken down: its resources drop (unless blocked) and the object is destroyed.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Remove(bool blockDrop = false)
    {
        if (!m_nview || !m_nview.IsValid()) return;
        if (m_piece && !blockDrop) m_piece.DropResources();
        m_destroyedEffect.Create(transform.position, transform.rotation);
        m_onDestroyed?.Invoke();
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

/// <summary>A ward: inside its radius, only its creator and the permitted players may use things while it is enabled.</summary>
public partial class PrivateArea : MonoBehaviour, Hoverable, Interactable
{
    static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public string m_name = "Guard stone";
    public float m_radius = 10f;
    public bool m_enabledByDefault;
    public GameObject m_enabledEffect;
    public GameObject m_inRangeEffect;
    public CircleProjector m_areaMarker;
    ZNetView m_nview;
    Piece m_piece;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (!m_nview || !m_nview.IsValid()) return;
        m_allAreas.Add(this);
        m_nview.Register("ToggleEnabled", (long sender, long playerID) => RPC_ToggleEnabled(sender, playerID));
        m_nview.Register("TogglePermitted", (long sender, long playerID, string name) => RPC_TogglePermitted(sender, playerID, name));
    }

    void OnDestroy() => m_allAreas.Remove(this);

    public string GetHoverName() => m_name;
    public string GetHoverText() => m_name + (IsEnabled() ? " ( $piece_guardstone_active )" : " ( $piece_guardstone_inactive )");
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || !(human is Player player)) return false;
        if (m_piece && m_piece.GetCreator() == player.GetPlayerID()) m_nview.InvokeRPC("ToggleEnabled", player.GetPlayerID());
        else m_nview.InvokeRPC("TogglePermitted", player.GetPlayerID(), player.GetPlayerName());
        return true;
    }

    void RPC_ToggleEnabled(long uid, long playerID)
    {
        if (m_nview.IsOwner() && m_piece && m_piece.GetCreator() == playerID) SetEnabled(!IsEnabled());
    }

    void RPC_TogglePermitted(long uid, long playerID, string name)
    {
        if (!m_nview.IsOwner() || IsEnabled()) return;
        List<KeyValuePair<long, string>> permitted = GetPermittedPlayers();
        if (permitted.RemoveAll(p => p.Key == playerID) == 0) permitted.Add(new KeyValuePair<long, string>(playerID, name));
        SetPermittedPlayers(permitted);
    }

    public void SetEnabled(bool enabled)
    {
        m_nview.GetZDO().Set(ZDOVars.s_enabled, enabled);
        if (m_enabledEffect) m_enabledEffect.SetActive(enabled);
    }

    bool IsEnabled() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled, m_enabledByDefault);
    bool IsInside(Vector3 point, float radius) => new Vector2(point.x - transform.position.x, point.z - transform.position.z).magnitude < m_radius + radius;

    bool IsPermitted(long playerID)
    {
        foreach (KeyValuePair<long, string> player in GetPermittedPlayers())
            if (player.Key == playerID) return true;
        return false;
    }

    public void AddPermitted(long playerID, string playerName)
    {
        List<KeyValuePair<long, string>> permitted = GetPermittedPlayers();
        if (permitted.Exists(p => p.Key == playerID)) return;
        permitted.Add(new KeyValuePair<long, string>(playerID, playerName));
        SetPermittedPlayers(permitted);
    }

    List<KeyValuePair<long, string>> GetPermittedPlayers()
    {
        var players = new List<KeyValuePair<long, string>>();
        ZDO zdo = m_nview.GetZDO();
        int count = zdo.GetInt(ZDOVars.s_permitted);
        for (int i = 0; i < count; i++)
        {
            long id = zdo.GetLong("pu_id" + i);
            if (id != 0) players.Add(new KeyValuePair<long, string>(id, zdo.GetString("pu_name" + i)));
        }
        return players;
    }

    void SetPermittedPlayers(List<KeyValuePair<long, string>> players)
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_permitted, players.Count);
        for (int i = 0; i < players.Count; i++)
        {
            zdo.Set("pu_id" + i, players[i].Key);
            zdo.Set("pu_name" + i, players[i].Value);
        }
    }

    bool HaveLocalAccess()
    {
        Player player = Player.m_localPlayer;
        return player && ((m_piece && m_piece.GetCreator() == player.GetPlayerID()) || IsPermitted(player.GetPlayerID()));
    }

    /// <summary>Whether the local player may act at a point: false inside an enabled ward that does not admit them.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (PrivateArea area in m_allAreas)
        {
            if (!area || !area.IsEnabled() || !area.IsInside(point, radius)) continue;
            // The flash argument is ignored in this stub, so a ward that denies access gives no
            // feedback. In Valheim, a denying ward flashes its shield when flash is true.
            if (wardCheck || !area.HaveLocalAccess()) return false;
        }
        return true;
    }

}

/// <summary>The ring that shows an area's radius.</summary>
public partial class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
}

/// <summary>A sign: its text is kept in its ZDO.</summary>
public partial class Sign : MonoBehaviour, Hoverable, Interactable, TextReceiver
{
    public TMPro.TextMeshProUGUI m_textWidget;
    public string m_name = "Sign";
    public string m_defaultText = "Sign";
    public int m_characterLimit = 50;
    ZNetView m_nview;
    string m_currentText;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void Awake()
    {
        m_currentText = m_defaultText;
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        UpdateText();
    }

    void UpdateText()
    {
        string text = GetText();
        if (m_textWidget && m_textWidget.text != text) m_textWidget.text = text;
        m_currentText = text;
    }

    public string GetText() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_text, m_defaultText) : m_currentText;

    public void SetText(string text)
    {
        if (!m_nview || !m_nview.IsValid() || !PrivateArea.CheckAccess(transform.position)) return;
        m_nview.ClaimOwnership();
        if (text.Length > m_characterLimit) text = text.Substring(0, m_characterLimit);
        m_nview.GetZDO().Set(ZDOVars.s_text, text);
        UpdateText();
    }

    public string GetHoverName() => "";
    public string GetHoverText() => "\"" + GetText() + "\"\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use";
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !PrivateArea.CheckAccess(transform.position)) return false;
        TextInput.instance.RequestText(this, "$piece_sign_input", m_characterLimit);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>A receiver of text typed into the game's text input.</summary>
public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

/// <summary>A door: open state kept in its ZDO.</summary>
public partial class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "door";
    public ItemDrop m_keyItem;
    public bool m_checkGuardStone = true;
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid()) m_nview.Register("UseDoor", (long uid, bool forward) => RPC_UseDoor(uid, forward));
    }

    public bool IsOpen() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_state) != 0;
    public string GetHoverName() => m_name;
    public string GetHoverText() => m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] " + (IsOpen() ? "$piece_door_close" : "$piece_door_open");

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !m_nview || !m_nview.IsValid()) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position)) return true;
        // A character without the key gets no message here. Valheim shows a message that the door
        // needs the key.
        if (m_keyItem && !character.GetInventory().HaveItem(m_keyItem.m_itemData.m_shared.m_name)) return true;
        m_nview.InvokeRPC("UseDoor", Vector3.Dot(transform.forward, (character.transform.position - transform.position).normalized) < 0f);
        return true;
    }

    void RPC_UseDoor(long uid, bool forward)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_state, IsOpen() ? 0 : forward ? 1 : -1);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>A use point on a station (add fuel, add ore, ...): using it calls its handlers.</summary>
public partial class Switch : MonoBehaviour, Hoverable, Interactable
{
    public Func<Switch, Humanoid, ItemDrop.ItemData, bool> m_onUse;
    public Func<string> m_onHover;
    public string m_hoverText = "";
    public string m_name = "";

    public bool Interact(Humanoid character, bool hold, bool alt) => !hold && m_onUse != null && m_onUse(this, character, null);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse != null && m_onUse(this, user, item);
    public string GetHoverText() => m_onHover != null ? m_onHover() : m_hoverText;
    public string GetHoverName() => m_name;
}
