// Stand-in for Valheim's Container: a chest whose inventory is saved in its ZDO, opened, stacked into and emptied through owner-checked RPCs.
using UnityEngine;

public partial class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    public ZNetView m_rootObjectOverride;
    public Vagon m_wagon;
    public float m_hoverOffset;
    public GameObject m_destroyedLootPrefab;
    public GameObject m_open;
    public GameObject m_closed;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    ZNetView m_nview;
    Piece m_piece;
    Inventory m_inventory;
    bool m_inUse;
    bool m_loading;
    uint m_lastRevision = uint.MaxValue;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void Awake()
    {
        m_nview = m_rootObjectOverride ? m_rootObjectOverride : GetComponent<ZNetView>();
        if (!m_nview || m_nview.GetZDO() == null) return;
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        m_piece = GetComponent<Piece>();
        m_nview.Register<long>("RPC_RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("RPC_OpenResponse", RPC_OpenResponse);
        m_nview.Register<long>("RPC_RequestStack", RPC_RequestStack);
        m_nview.Register<bool>("RPC_StackResponse", RPC_StackResponse);
        m_nview.Register<long>("RPC_RequestTakeAll", RPC_RequestTakeAll);
        m_nview.Register<bool>("RPC_TakeAllResponse", RPC_TakeAllResponse);
        Load();
    }

    void Update()
    {
        if (m_nview && m_nview.IsValid() && !m_nview.IsOwner()) Load();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public Inventory GetInventory() => m_inventory;

    public string GetHoverName() => m_name;
    public string GetHoverText() => m_name + (m_inventory != null && m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "") + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !m_nview || !m_nview.IsValid() || !(character is Player player)) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return false;
        if (!CheckAccess(player.GetPlayerID()))
        {
            character.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        m_nview.InvokeRPC("RPC_RequestOpen", player.GetPlayerID());
        return true;
    }

    public bool CheckAccess(long playerID)
    {
        switch (m_privacy)
        {
            case PrivacySetting.Public: return true;
            case PrivacySetting.Private: return !m_piece || m_piece.GetCreator() == playerID;
            default: return !m_piece || m_piece.GetCreator() == playerID || m_piece.GetCreator() == 0;
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool IsOwner() => m_nview && m_nview.IsValid() && m_nview.IsOwner();

    public bool IsInUse() => m_inUse || (m_nview && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse) == 1);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetInUse(bool inUse)
    {
        if (!IsOwner() || m_inUse == inUse) return;
        m_inUse = inUse;
        m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
        (inUse ? m_openEffects : m_closeEffects).Create(transform.position, Quaternion.identity);
        if (m_open) m_open.SetActive(inUse);
        if (m_closed) m_closed.SetActive(!inUse);
    }

    // The owner grants the request by handing the ZDO to the requester, who then works on a current copy.
    bool Grant(long uid, string response)
    {
        if (!IsOwner()) return false;
        bool granted = !IsInUse() || uid == ZDOMan.GetSessionID();
        if (granted) m_nview.GetZDO().SetOwner(uid);
        m_nview.InvokeRPC(uid, response, granted);
        return true;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void RPC_RequestOpen(long uid, long playerID) => Grant(uid, "RPC_OpenResponse");

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void RPC_OpenResponse(long uid, bool granted)
    {
        if (!Player.m_localPlayer) return;
        if (!granted) { Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse"); return; }
        Load();
        if (InventoryGui.instance) InventoryGui.instance.Show(this);
    }

    public void StackAll()
    {
        if (m_nview && m_nview.IsValid() && Player.m_localPlayer) m_nview.InvokeRPC("RPC_RequestStack", Player.m_localPlayer.GetPlayerID());
    }

    public void TakeAll(Humanoid character)
    {
        if (m_nview && m_nview.IsValid() && character is Player player) m_nview.InvokeRPC("RPC_RequestTakeAll", player.GetPlayerID());
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void RPC_RequestStack(long uid, long playerID) => Grant(uid, "RPC_StackResponse");

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void RPC_StackResponse(long uid, bool granted)
    {
        if (!Player.m_localPlayer || !granted) return;
        Load();
        m_inventory.StackAll(Player.m_localPlayer.GetInventory(), true);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void RPC_RequestTakeAll(long uid, long playerID) => Grant(uid, "RPC_TakeAllResponse");

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void RPC_TakeAllResponse(long uid, bool granted)
    {
        if (!Player.m_localPlayer || !granted) return;
        Load();
        Player.m_localPlayer.GetInventory().MoveAll(m_inventory);
    }

    void OnContainerChanged()
    {
        if (m_loading || !IsOwner()) return;
        Save();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void Save()
    {
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        ZDO zdo = m_nview.GetZDO();
        // Items are kept as a raw byte array here, while Valheim's Container writes the package as
        // a base64 string under this key, so data saved by one is not read back by the other.
        zdo.Set(ZDOVars.s_items, pkg.GetArray());
        m_lastRevision = zdo.DataRevision;
    }

    /// <summary>Reads the inventory from the ZDO when it changed since the last read.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    bool Load()
    {
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) return false;
        m_lastRevision = zdo.DataRevision;
        byte[] bytes = zdo.GetByteArray(ZDOVars.s_items);
        if (bytes == null || bytes.Length == 0) return false;
        m_loading = true;
        m_inventory.Load(new ZPackage(bytes));
        m_loading = false;
        return true;
    }
}
