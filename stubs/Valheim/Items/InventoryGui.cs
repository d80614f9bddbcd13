// Stand-in for Valheim's inventory screen (InventoryGui, InventoryGrid, InventoryElement): grids over inventories, drag and drop, take/stack all. Nothing is drawn.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_player;
    public RectTransform m_container;
    public RectTransform m_crafting;
    public TMP_Text m_containerName;
    public Button m_takeAllButton;
    public Button m_stackAllButton;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public GameObject m_inventoryRoot;
    public float m_autoCloseDistance = 4f;
    Container m_currentContainer;
    ItemDrop.ItemData m_dragItem;
    Inventory m_dragInventory;
    int m_dragAmount = 1;
    bool m_visible;

    public InventoryGrid ContainerGrid => m_containerGrid;
    bool IsSplitDropping { get; set; }

    void Awake()
    {
        instance = this;
        m_inventoryRoot = Child("root", transform).gameObject;
        m_player = Child("Player", m_inventoryRoot.transform);
        m_container = Child("Container", m_inventoryRoot.transform);
        m_crafting = Child("Crafting", m_inventoryRoot.transform);
        m_containerName = Child("container_name", m_container).gameObject.AddComponent<TextMeshProUGUI>();
        m_takeAllButton = Child("TakeAll", m_container).gameObject.AddComponent<Button>();
        m_stackAllButton = Child("StackAll", m_container).gameObject.AddComponent<Button>();
        Child("Text", m_takeAllButton.transform).gameObject.AddComponent<TextMeshProUGUI>().text = "$inventory_takeall";
        Child("Text", m_stackAllButton.transform).gameObject.AddComponent<TextMeshProUGUI>().text = "$inventory_stackall";
        m_takeAllButton.onClick.AddListener(OnTakeAll);
        m_stackAllButton.onClick.AddListener(OnStackAll);
        m_playerGrid = Grid("PlayerGrid", m_player);
        m_containerGrid = Grid("ContainerGrid", m_container);
        // The inventory sits on a screen-sized canvas. The container panel (580 x 400) shows its grid through a
        // viewport four rows of 70 high that scrolls, with the title and the two buttons along its top.
        var canvas = (RectTransform)m_inventoryRoot.transform;
        canvas.anchorMin = Vector2.zero;
        canvas.anchorMax = Vector2.one;
        canvas.sizeDelta = Vector2.zero;
        m_inventoryRoot.AddComponent<Canvas>();
        m_container.sizeDelta = new Vector2(580f, 400f);
        m_container.anchoredPosition = new Vector2(-300f, 80f);
        m_containerName.rectTransform.anchoredPosition = new Vector2(-150f, 175f);
        ((RectTransform)m_takeAllButton.transform).anchoredPosition = new Vector2(120f, 175f);
        ((RectTransform)m_stackAllButton.transform).anchoredPosition = new Vector2(230f, 175f);
        var gridRect = (RectTransform)m_containerGrid.transform;
        gridRect.sizeDelta = new Vector2(560f, 290f);
        gridRect.anchoredPosition = new Vector2(0f, -40f);
        RectTransform view = Child("Viewport", gridRect);
        view.sizeDelta = new Vector2(560f, 280f);
        m_containerGrid.m_gridRoot.SetParent(view, false);
        var scroll = m_containerGrid.gameObject.AddComponent<ScrollRect>();
        scroll.viewport = view;
        scroll.content = m_containerGrid.m_gridRoot;
        m_containerGrid.m_scrollbar = Child("Scrollbar", m_container).gameObject.AddComponent<Scrollbar>();
        m_container.gameObject.SetActive(false);
    }

    static RectTransform Child(string name, Transform parent)
    {
        var go = new GameObject(name);
        var rect = go.AddComponent<RectTransform>();
        rect.SetParent(parent, false);
        return rect;
    }

    InventoryGrid Grid(string name, Transform parent)
    {
        var grid = Child(name, parent).gameObject.AddComponent<InventoryGrid>();
        grid.m_gridRoot = Child("Root", grid.transform);
        grid.m_onSelected = OnSelectedItem;
        grid.m_onRightClick = OnRightClickItem;
        return grid;
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance && instance.m_visible;
    public bool IsContainerOpen() => m_currentContainer != null;

    /// <summary>
    /// The activeGroup argument is ignored in this stub; Valheim's Show uses it to choose which
    /// part of the inventory screen gets gamepad focus.
    /// </summary>
    public void Show(Container container, int activeGroup = 1)
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        if (m_currentContainer && m_currentContainer != container)
        {
            m_currentContainer.SetInUse(false);
            m_currentContainer = null;
        }
        m_visible = true;
        m_currentContainer = container;
        UpdateInventory(player);
        UpdateContainer(player);
    }

    public void Hide()
    {
        if (!m_visible) return;
        m_visible = false;
        SetupDragItem(null, null, 1);
        CloseContainer();
    }

    void CloseContainer()
    {
        if (m_dragInventory != null && m_dragInventory != Player.m_localPlayer?.GetInventory()) SetupDragItem(null, null, 1);
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_containerGrid.UpdateInventory(null, null, null);
        m_container.gameObject.SetActive(false);
    }

    void Update()
    {
        Player player = Player.m_localPlayer;
        if (!m_visible || !player) return;
        if (m_currentContainer == null && !ReferenceEquals(m_currentContainer, null)) CloseContainer();
        if (m_currentContainer && Vector3.Distance(m_currentContainer.transform.position, player.transform.position) > m_autoCloseDistance) CloseContainer();
        UpdateGamepad();
        UpdateInventory(player);
        UpdateContainer(player);
    }

    /// <summary>
    /// Empty in this stub, so no gamepad input is ever read here; in Valheim this method handles
    /// gamepad navigation between the parts of the inventory screen.
    /// </summary>
    void UpdateGamepad() { }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void UpdateInventory(Player player)
    {
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void UpdateContainer(Player player)
    {
        if (m_currentContainer && m_currentContainer.IsOwner())
        {
            m_currentContainer.SetInUse(true);
            m_container.gameObject.SetActive(true);
            m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
            m_containerName.text = Localization.instance.Localize(m_currentContainer.GetInventory().GetName());
        }
        else m_container.gameObject.SetActive(false);
    }

    void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    /// <summary>A click on a cell: picks up its item (whole, or half with Split) or drops the held item there.</summary>
    void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player player = Player.m_localPlayer;
        if (!player || player.IsTeleporting()) return;
        if (m_dragItem == null)
        {
            if (item == null) return;
            if (mod == InventoryGrid.Modifier.Move)
            {
                Inventory other = grid == m_playerGrid ? (m_currentContainer ? m_currentContainer.GetInventory() : null) : player.GetInventory();
                if (other != null && !item.m_equipped) other.MoveItemToThis(grid.GetInventory(), item);
                return;
            }
            if (mod == InventoryGrid.Modifier.Drop) { player.DropItem(grid.GetInventory(), item, item.m_stack); return; }
            SetupDragItem(item, grid.GetInventory(), mod == InventoryGrid.Modifier.Split && item.m_stack > 1 ? item.m_stack / 2 : item.m_stack);
            return;
        }
        if (m_dragItem.m_equipped && m_dragInventory != grid.GetInventory()) player.UnequipItem(m_dragItem);
        if (grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos)) SetupDragItem(null, null, 1);
        UpdateInventory(player);
        UpdateContainer(player);
    }

    void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        Player player = Player.m_localPlayer;
        if (item != null && player) player.UseItem(grid.GetInventory(), item, true);
    }

    void OnDropOutside()
    {
        Player player = Player.m_localPlayer;
        if (m_dragItem != null && player && m_dragInventory.ContainsItem(m_dragItem))
            player.DropItem(m_dragInventory, m_dragItem, m_dragAmount);
        SetupDragItem(null, null, 1);
    }

    void OnTakeAll()
    {
        Player player = Player.m_localPlayer;
        if (!player || !m_currentContainer) return;
        SetupDragItem(null, null, 1);
        player.GetInventory().MoveAll(m_currentContainer.GetInventory());
    }

    void OnStackAll()
    {
        if (!Player.m_localPlayer || !m_currentContainer) return;
        SetupDragItem(null, null, 1);
        m_currentContainer.StackAll();
    }

    /// <summary>
    /// This stub only switches the given group on and ignores playSound; in Valheim, making one
    /// group active also turns the screen's other groups off.
    /// </summary>
    void SetActiveGroup(UIGroupHandler group, bool playSound)
    {
        if (group) group.SetActive(true);
    }

    /// <summary>The recipe picked in the crafting list.</summary>
    public Recipe m_selectedRecipe;

    /// <summary>
    /// This stub crafts as soon as the button is pressed; in Valheim the press starts a crafting
    /// timer, and DoCrafting runs only when that timer runs out.
    /// </summary>
    public void OnCraftPressed()
    {
        if (Player.m_localPlayer && m_selectedRecipe) DoCrafting(Player.m_localPlayer);
    }

    /// <summary>Crafts the selected recipe: needs its station (at its level) and its resources, which it takes from the bag.</summary>
    void DoCrafting(Player player)
    {
        // This stub always crafts at quality 1: the station, the station level and the resource
        // amounts are all asked for quality 1, and nothing is upgraded. Valheim's crafting can
        // also upgrade an item the player already owns to a higher quality.
        Recipe recipe = m_selectedRecipe;
        Inventory inventory = player.GetInventory();
        CraftingStation needed = recipe.GetRequiredStation(1);
        CraftingStation current = player.GetCurrentCraftingStation();
        if (needed && (!current || current.m_name != needed.m_name || current.GetLevel() < recipe.GetRequiredStationLevel(1)))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingstation");
            return;
        }
        foreach (Piece.Requirement requirement in recipe.m_resources)
            if (requirement.m_resItem && inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.GetAmount(1))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                return;
            }
        if (!inventory.CanAddItem(recipe.m_item.gameObject, recipe.m_amount))
        {
            player.Message(MessageHud.MessageType.Center, "$inventory_full");
            return;
        }
        foreach (Piece.Requirement requirement in recipe.m_resources)
            if (requirement.m_resItem) inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.GetAmount(1));
        inventory.AddItem(recipe.m_item.gameObject.name, recipe.m_amount, 1, 0, player.GetPlayerID(), player.GetPlayerName());
        if (current) current.m_craftItemDoneEffects.Create(current.transform.position, Quaternion.identity);
    }
}

public partial class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }

    public RectTransform m_gridRoot;
    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    public UIGroupHandler m_uiGroup;
    public Scrollbar m_scrollbar;
    public event Action<Vector2i> OnMoveToLowerInventoryGrid;
    public event Action<Vector2i> OnMoveToUpperInventoryGrid;
    Inventory m_inventory;
    readonly List<InventoryElement> m_elements = new List<InventoryElement>();
    Vector2i m_selected;
    int m_width, m_height;

    public Inventory GetInventory() => m_inventory;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGamepad();
        UpdateGui(player, dragItem);
    }

    /// <summary>
    /// Empty in this stub, so the selected cell moves only through clicks, SetGamepadSelection and
    /// MoveSelection; in Valheim the grid moves its selection from gamepad input here.
    /// </summary>
    void UpdateGamepad() { }

    public void ResetView()
    {
        if (m_gridRoot) m_gridRoot.anchoredPosition = Vector2.zero;
    }

    // One element per cell, row by row, showing the item in that cell.
    void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        int width = m_inventory?.GetWidth() ?? 0, height = m_inventory?.GetHeight() ?? 0;
        if (width != m_width || height != m_height)
        {
            foreach (InventoryElement element in m_elements) if (element) Destroy(element.gameObject);
            m_elements.Clear();
            m_width = width;
            m_height = height;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    m_elements.Add(InventoryElement.Create(this, new Vector2i(x, y)));
        }
        foreach (InventoryElement element in m_elements)
        {
            element.m_used = false;
            element.m_selected.SetActive(element.m_pos.x == m_selected.x && element.m_pos.y == m_selected.y);
        }
        if (m_inventory == null) return;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            InventoryElement element = GetElement(item.m_gridPos.x, item.m_gridPos.y, width);
            if (element == null) continue;
            element.m_used = true;
            element.m_icon.enabled = true;
            element.m_icon.sprite = item.GetIcon();
            element.m_icon.color = item == dragItem ? Color.grey : Color.white;
            element.m_amount.text = item.m_shared.m_maxStackSize > 1 ? item.m_stack + "/" + item.m_shared.m_maxStackSize : "";
            element.m_quality.text = item.m_shared.m_maxQuality > 1 ? item.m_quality.ToString() : "";
            element.m_equiped.SetActive(item.m_equipped);
            element.m_durability.gameObject.SetActive(item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability());
            if (item.m_shared.m_useDurability) element.m_durability.SetValue(item.m_durability / item.GetMaxDurability());
            CreateItemTooltip(item, element.m_tooltip);
        }
        foreach (InventoryElement element in m_elements)
        {
            if (element.m_used) continue;
            element.m_icon.enabled = false;
            element.m_amount.text = "";
            element.m_quality.text = "";
            element.m_equiped.SetActive(false);
            element.m_durability.gameObject.SetActive(false);
            element.m_tooltip.m_text = "";
        }
    }

    InventoryElement GetElement(int x, int y, int width)
    {
        int index = y * width + x;
        return x >= 0 && x < width && index >= 0 && index < m_elements.Count ? m_elements[index] : null;
    }

    public InventoryElement GetElement(Vector2i pos) => GetElement(pos.x, pos.y, m_width);

    public void SetGamepadSelection(Vector2i pos) => m_selected = pos;
    public RectTransform GetGamepadSelectedElement() => GetElement(m_selected)?.GetElementRectTransform();

    /// <summary>Gamepad navigation past the grid's bottom or top row hands focus to the grid below or above.</summary>
    public void MoveSelection(int dx, int dy)
    {
        var next = new Vector2i(m_selected.x + dx, m_selected.y + dy);
        if (next.y >= m_height) { OnMoveToLowerInventoryGrid?.Invoke(m_selected); return; }
        if (next.y < 0) { OnMoveToUpperInventoryGrid?.Invoke(m_selected); return; }
        m_selected = new Vector2i(Mathf.Clamp(next.x, 0, Mathf.Max(0, m_width - 1)), next.y);
    }

    void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip)
    {
        tooltip.Set(item.m_shared.m_name, item.GetTooltip(), null, default);
    }

    /// <summary>A click on a cell, as the game's pointer handler reports it.</summary>
    public void OnLeftClick(Vector2i pos, Modifier mod = Modifier.Select)
    {
        m_selected = pos;
        m_onSelected?.Invoke(this, m_inventory?.GetItemAt(pos.x, pos.y), pos, mod);
    }

    public void OnRightClick(Vector2i pos)
    {
        m_selected = pos;
        m_onRightClick?.Invoke(this, m_inventory?.GetItemAt(pos.x, pos.y), pos);
    }

    /// <summary>Drops (part of) a dragged stack onto a cell: onto an empty cell or a matching stack, or swapping whole stacks.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        ItemDrop.ItemData target = m_inventory.GetItemAt(pos.x, pos.y);
        if (target == item) return true;
        if (target != null && (target.m_shared.m_name != item.m_shared.m_name || target.m_quality != item.m_quality ||
                               target.m_worldLevel != item.m_worldLevel || target.m_shared.m_maxStackSize == 1))
        {
            if (amount != item.m_stack) return false;
            if (fromInventory != m_inventory && (item.m_shared.m_questItem || target.m_shared.m_questItem)) return false;
            if (fromInventory == m_inventory)
            {
                target.m_gridPos = item.m_gridPos;
                item.m_gridPos = pos;
                m_inventory.Changed();
                return true;
            }
            Vector2i from = item.m_gridPos;
            fromInventory.RemoveItem(item);
            m_inventory.RemoveItem(target);
            fromInventory.AddItem(target, from);
            m_inventory.AddItem(item, pos);
            return true;
        }
        if (target == null && fromInventory == m_inventory && amount == item.m_stack)
        {
            item.m_gridPos = pos;
            m_inventory.Changed();
            return true;
        }
        if (fromInventory != m_inventory && item.m_shared.m_questItem) return false;
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }
}

/// <summary>One cell of a grid: the parts that show the item in it.</summary>
public partial class InventoryElement : MonoBehaviour
{
    public Vector2i m_pos;
    public Image m_icon;
    public TMP_Text m_amount;
    public TMP_Text m_quality;
    public GameObject m_equiped;
    public GameObject m_queued;
    public GameObject m_selected;
    public GameObject m_noteleport;
    public GuiBar m_durability;
    public UITooltip m_tooltip;
    public bool m_used;

    internal static InventoryElement Create(InventoryGrid grid, Vector2i pos)
    {
        GameObject go = grid.m_elementPrefab ? UnityEngine.Object.Instantiate(grid.m_elementPrefab, grid.m_gridRoot) : new GameObject("Element");
        if (!(go.transform is RectTransform)) go.AddComponent<RectTransform>();
        go.transform.SetParent(grid.m_gridRoot, false);
        ((RectTransform)go.transform).anchoredPosition = new Vector2(pos.x * grid.m_elementSpace, -pos.y * grid.m_elementSpace);
        GameObject Part(string name) { var part = new GameObject(name); part.AddComponent<RectTransform>().SetParent(go.transform, false); return part; }
        InventoryElement element = go.AddComponent<InventoryElement>();
        element.m_pos = pos;
        element.m_icon = Part("icon").AddComponent<Image>();
        element.m_amount = Part("amount").AddComponent<TextMeshProUGUI>();
        element.m_quality = Part("quality").AddComponent<TextMeshProUGUI>();
        element.m_equiped = Part("equiped");
        element.m_queued = Part("queued");
        element.m_selected = Part("selected");
        element.m_noteleport = Part("noteleport");
        element.m_durability = Part("durability").AddComponent<GuiBar>();
        element.m_tooltip = go.AddComponent<UITooltip>();
        return element;
    }

    public RectTransform GetElementRectTransform() => (RectTransform)transform;
}

/// <summary>A tooltip's topic and text, shown when the pointer rests on its element.</summary>
public partial class UITooltip : MonoBehaviour
{
    public string m_topic = "";
    public string m_text = "";
    public RectTransform m_anchor;
    public Vector2 m_fixedPosition;

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default)
    {
        m_topic = topic;
        m_text = text;
        m_anchor = anchor;
        m_fixedPosition = fixedPosition;
    }
}

/// <summary>A filled bar: its value is a 0..1 fraction of its maximum.</summary>
public partial class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
    public Color m_color = Color.white;
    float m_value = 1f;
    float m_maxValue = 1f;

    public void SetValue(float value) => m_value = Mathf.Clamp01(value / m_maxValue);
    public float GetValue() => m_value;
    public void SetMaxValue(float max) => m_maxValue = Mathf.Max(max, 0.0001f);
    public void SetColor(Color color) => m_color = color;
    public void SetBar(float value) => SetValue(value);
    public void ResetColor() => m_color = Color.white;
}

/// <summary>A group of UI controls that takes gamepad focus as one.</summary>
public partial class UIGroupHandler : MonoBehaviour
{
    public GameObject m_defaultElement;
    bool m_active;
    public bool IsActive => m_active;
    public void SetActive(bool active) => m_active = active;
}
