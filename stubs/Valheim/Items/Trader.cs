// Stand-in for Valheim's Trader and StoreGui: a trader's offers, bought and sold against the player's inventory and Coins.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class Trader : MonoBehaviour, Hoverable, Interactable
{
    [System.Serializable]
    public partial class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
        public string m_name = "";
        public string m_tooltip = "";
        public EffectList m_buyPlayerEffects = new EffectList();
    }

    public string m_name = "Haldor";
    public float m_hoverOffset;
    public float m_standRange = 15f;
    public float m_greetRange = 5f;
    public List<TradeItem> m_items = new List<TradeItem>();

    public string GetHoverText() => m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $raven_interact";
    public string GetHoverName() => m_name;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player) || player != Player.m_localPlayer || !StoreGui.instance) return false;
        StoreGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public List<TradeItem> GetAvailableItems() =>
        m_items.Where(i => string.IsNullOrEmpty(i.m_requiredGlobalKey) || (ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(i.m_requiredGlobalKey))).ToList();

    /// <summary>
    /// OnBought and OnSold do nothing in this stub, whereas in Valheim the trader says one of its
    /// random buy or sell lines and plays its buy or sell effect.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnBought(TradeItem item) { }

    public void OnSold() { }
}

public partial class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public GameObject m_rootPanel;
    public Button m_buyButton;
    public Button m_sellButton;
    public RectTransform m_listRoot;
    public GameObject m_listElement;
    public TMP_Text m_coinText;
    public EffectList m_buyEffects = new EffectList();
    public EffectList m_sellEffects = new EffectList();
    public float m_hideDistance = 5f;
    public ItemDrop m_coinPrefab;
    readonly List<GameObject> m_itemList = new List<GameObject>();
    Trader.TradeItem m_selectedItem;
    Trader m_trader;

    void Awake()
    {
        instance = this;
        m_rootPanel = Child("Store", transform);
        m_listRoot = (RectTransform)Child("List", m_rootPanel.transform).transform;
        m_buyButton = Child("Buy", m_rootPanel.transform).AddComponent<Button>();
        m_sellButton = Child("Sell", m_rootPanel.transform).AddComponent<Button>();
        m_sellButton.gameObject.AddComponent<UITooltip>();
        m_coinText = Child("Coins", m_rootPanel.transform).AddComponent<TextMeshProUGUI>();
        m_buyButton.onClick.AddListener(OnBuyItem);
        m_sellButton.onClick.AddListener(OnSellItem);
        m_rootPanel.SetActive(false);
    }

    static GameObject Child(string name, Transform parent)
    {
        var go = new GameObject(name);
        go.AddComponent<RectTransform>().SetParent(parent, false);
        return go;
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance && instance.m_rootPanel.activeSelf;

    public void Show(Trader trader)
    {
        if (m_trader == trader && IsVisible()) return;
        m_trader = trader;
        if (!m_coinPrefab && ObjectDB.instance) m_coinPrefab = ObjectDB.instance.GetItemPrefab("Coins")?.GetComponent<ItemDrop>();
        m_rootPanel.SetActive(true);
        FillList();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_trader = null;
        m_rootPanel.SetActive(false);
    }

    void Update()
    {
        if (!m_rootPanel.activeSelf) return;
        Player player = Player.m_localPlayer;
        // Only a missing trader, a missing or dead player, or too much distance closes the store
        // in this stub; Valheim's StoreGui also closes it when its close or use keys are pressed.
        if (!m_trader || !player || player.IsDead() || Vector3.Distance(m_trader.transform.position, player.transform.position) > m_hideDistance)
        {
            Hide();
            return;
        }
        UpdateBuyButton();
        UpdateSellButton();
        m_coinText.text = GetPlayerCoins().ToString();
    }

    void OnBuyItem() => BuySelectedItem();
    void OnSellItem() => SellItem();

    public int GetPlayerCoins() => Player.m_localPlayer && m_coinPrefab ? Player.m_localPlayer.GetInventory().CountItems(m_coinPrefab.m_itemData.m_shared.m_name) : 0;
    bool CanAfford(Trader.TradeItem item) => GetPlayerCoins() >= item.m_price;

    // One list element per available offer; the selection is kept by index.
    void FillList()
    {
        int selected = m_selectedItem == null ? 0 : Mathf.Max(0, GetSelectedItemIndex());
        foreach (GameObject element in m_itemList) Destroy(element);
        m_itemList.Clear();
        List<Trader.TradeItem> items = m_trader.GetAvailableItems();
        foreach (Trader.TradeItem item in items)
        {
            // List elements here carry only the offer's name and have no click handler, so the
            // selection changes only through SelectItem; Valheim's StoreGui fills each element
            // with icon, name and price, and selects an offer when its element is clicked.
            GameObject element = m_listElement ? Instantiate(m_listElement, m_listRoot) : Child(item.m_name, m_listRoot);
            element.name = item.m_name;
            m_itemList.Add(element);
        }
        SelectItem(Mathf.Min(selected, items.Count - 1), false);
    }

    int GetSelectedItemIndex() => m_trader.GetAvailableItems().IndexOf(m_selectedItem);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SelectItem(int index, bool center)
    {
        // The center argument is ignored here; Valheim's StoreGui uses it to scroll the list onto
        // the selected element, which it also highlights.
        List<Trader.TradeItem> items = m_trader ? m_trader.GetAvailableItems() : new List<Trader.TradeItem>();
        m_selectedItem = index >= 0 && index < items.Count ? items[index] : null;
    }

    /// <summary>Pays the offer's price in Coins and puts the offered stack in the player's inventory.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void BuySelectedItem()
    {
        Player player = Player.m_localPlayer;
        if (m_selectedItem == null || !player || !m_coinPrefab || !CanAfford(m_selectedItem)) return;
        Inventory inventory = player.GetInventory();
        Trader.TradeItem offer = m_selectedItem;
        ItemDrop.ItemData item = offer.m_prefab.m_itemData;
        if (!inventory.CanAddItem(offer.m_prefab.gameObject, offer.m_stack))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noroom");
            return;
        }
        inventory.RemoveItem(m_coinPrefab.m_itemData.m_shared.m_name, offer.m_price);
        inventory.AddItem(offer.m_prefab.gameObject.name, offer.m_stack, item.m_quality, item.m_variant, 0L, "");
        m_trader.OnBought(offer);
        m_buyEffects.Create(transform.position, Quaternion.identity);
        offer.m_buyPlayerEffects.Create(player.transform.position, Quaternion.identity);
        player.Message(MessageHud.MessageType.TopLeft, "$msg_added " + offer.m_name, offer.m_stack, item.GetIcon());
        FillList();
    }

    /// <summary>The first item in the player's inventory that has a value in Coins.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    ItemDrop.ItemData GetSellableItem()
    {
        Player player = Player.m_localPlayer;
        if (!player) return null;
        return player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_value > 0 && !i.m_equipped &&
            !(m_coinPrefab && i.m_shared.m_name == m_coinPrefab.m_itemData.m_shared.m_name));
    }

    /// <summary>Sells the whole stack of the sellable item for its value in Coins.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void SellItem()
    {
        Player player = Player.m_localPlayer;
        ItemDrop.ItemData item = GetSellableItem();
        if (item == null || !player || !m_coinPrefab) return;
        int price = item.m_shared.m_value * item.m_stack;
        Inventory inventory = player.GetInventory();
        inventory.RemoveItem(item);
        inventory.AddItem(m_coinPrefab.gameObject.name, price, m_coinPrefab.m_itemData.m_quality, m_coinPrefab.m_itemData.m_variant, 0L, "");
        m_sellEffects.Create(transform.position, Quaternion.identity);
        player.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize("$msg_sold", item.m_stack + "x" + item.m_shared.m_name, price.ToString()), 0, item.GetIcon());
        m_trader.OnSold();
        FillList();
    }

    void UpdateBuyButton()
    {
        m_buyButton.interactable = m_selectedItem != null && CanAfford(m_selectedItem);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateSellButton()
    {
        m_sellButton.interactable = GetSellableItem() != null;
    }
}
