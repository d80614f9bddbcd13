// Stand-in for Valheim's HUD (Hud, MessageHud, HotkeyBar, BuildUi, popups, TextInput, Menu): plain holders of what the HUD shows; nothing is drawn.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public RectTransform m_healthBarRoot;
    public RectTransform m_foodBarRoot;
    public Image m_foodIcon;
    public Image[] m_foodIcons = new Image[0];
    public TMP_Text m_healthText;
    public RectTransform m_statusEffectListRoot;
    public BuildUi m_buildUi;
    public HotkeyBar m_hotkeyBar;
    readonly List<StatusEffect> m_shownStatusEffects = new List<StatusEffect>();
    bool m_radialOpen;

    void Awake()
    {
        instance = this;
        m_rootObject = Part("hudroot", transform).gameObject;
        m_healthBarRoot = Part("healthbar", m_rootObject.transform);
        m_foodBarRoot = Part("food", m_healthBarRoot);
        m_foodIcon = Part("foodicon", m_foodBarRoot).gameObject.AddComponent<Image>();
        m_foodIcons = new[] { Part("food0", m_foodBarRoot).gameObject.AddComponent<Image>(), Part("food1", m_foodBarRoot).gameObject.AddComponent<Image>(), Part("food2", m_foodBarRoot).gameObject.AddComponent<Image>() };
        m_healthText = Part("healthtext", m_healthBarRoot).gameObject.AddComponent<TextMeshProUGUI>();
        m_statusEffectListRoot = Part("StatusEffects", m_rootObject.transform);
        m_buildUi = Part("BuildHud", m_rootObject.transform).gameObject.AddComponent<BuildUi>();
        m_hotkeyBar = Part("HotKeyBar", m_rootObject.transform).gameObject.AddComponent<HotkeyBar>();
    }

    internal static RectTransform Part(string name, Transform parent)
    {
        var go = new GameObject(name);
        var rect = go.AddComponent<RectTransform>();
        rect.SetParent(parent, false);
        return rect;
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public static bool InRadial() => instance && instance.m_radialOpen;
    /// <summary>
    /// This is always false here, unlike Valheim, where it reports whether the build piece
    /// selection is open. InRadial is likewise false here, since nothing shown sets m_radialOpen.
    /// </summary>
    public static bool IsPieceSelectionVisible() => false;

    void Update()
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        var effects = new List<StatusEffect>();
        player.GetSEMan().GetHUDStatusEffects(effects);
        UpdateStatusEffects(effects);
    }

    /// <summary>Shows the status effects the player has, in order, with each one's icon text.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void UpdateStatusEffects(List<StatusEffect> statusEffects)
    {
        // Unlike Valheim, no icon elements are made or updated. The list is only kept so that
        // GetShownStatusEffects can report it.
        m_shownStatusEffects.Clear();
        m_shownStatusEffects.AddRange(statusEffects);
    }

    /// <summary>The status effects the HUD shows, with their icon text.</summary>
    public IEnumerable<(string Name, string Text)> GetShownStatusEffects()
    {
        foreach (StatusEffect effect in m_shownStatusEffects) yield return (effect.m_name, effect.GetIconText());
    }
}

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    /// <summary>Messages shown so far, newest last.</summary>
    public readonly List<(MessageType Type, string Text)> m_shown = new List<(MessageType, string)>();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        if (string.IsNullOrEmpty(text)) return;
        string shown = Localization.instance != null ? Localization.instance.Localize(text) : text;
        if (amount > 1) shown += " x" + amount;
        m_shown.Add((type, shown));
    }
}

/// <summary>The hotbar: one element per item in the first inventory row.</summary>
public partial class HotkeyBar : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;
    readonly List<GameObject> m_elements = new List<GameObject>();

    void Awake()
    {
        if (m_elementPrefab) return;
        m_elementPrefab = new GameObject("HotkeyElement");
        m_elementPrefab.AddComponent<RectTransform>();
        m_elementPrefab.AddComponent<Button>().targetGraphic = m_elementPrefab.AddComponent<Image>();
        Hud.Part("binding", m_elementPrefab.transform).gameObject.AddComponent<TextMeshProUGUI>();
        Hud.Part("icon", m_elementPrefab.transform).gameObject.AddComponent<Image>();
        Hud.Part("durability", m_elementPrefab.transform).gameObject.AddComponent<GuiBar>();
        Hud.Part("amount", m_elementPrefab.transform).gameObject.AddComponent<TextMeshProUGUI>();
        Hud.Part("equiped", m_elementPrefab.transform);
        Hud.Part("queued", m_elementPrefab.transform);
        Hud.Part("selected", m_elementPrefab.transform);
        // An active prefab kept under an inactive holder, so its copies start active as a prefab asset's do.
        RectTransform prefabs = Hud.Part("prefabs", transform);
        prefabs.gameObject.SetActive(false);
        m_elementPrefab.transform.SetParent(prefabs, false);
    }

    void Update()
    {
        if (Player.m_localPlayer) UpdateIcons(Player.m_localPlayer);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void UpdateIcons(Player player)
    {
        Inventory inventory = player ? player.GetInventory() : null;
        int width = inventory?.GetWidth() ?? 0;
        while (m_elements.Count < width)
        {
            GameObject element = Instantiate(m_elementPrefab, transform);
            element.SetActive(true);
            element.transform.localPosition = Vector3.right * (m_elementSpace * m_elements.Count);
            element.transform.Find("binding").GetComponent<TMP_Text>().text = (m_elements.Count + 1).ToString();
            m_elements.Add(element);
        }
        // Unlike Valheim's hotbar, durability, queued and selected marks are never updated. Only
        // the icon, the amount and the equipped mark follow the item.
        for (int x = 0; x < m_elements.Count; x++)
        {
            ItemDrop.ItemData item = inventory?.GetItemAt(x, 0);
            Transform element = m_elements[x].transform;
            element.Find("icon").gameObject.SetActive(item != null);
            element.Find("amount").GetComponent<TMP_Text>().text = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack.ToString() : "";
            element.Find("equiped").gameObject.SetActive(item != null && item.m_equipped);
            if (item != null) element.Find("icon").GetComponent<Image>().sprite = item.GetIcon();
        }
    }
}

/// <summary>The build menu: its search field.</summary>
public partial class BuildUi : MonoBehaviour
{
    GUIFramework.GuiInputField m_searchField;

    void Awake()
    {
        var go = new GameObject("Search");
        go.AddComponent<RectTransform>().SetParent(transform, false);
        m_searchField = go.AddComponent<GUIFramework.GuiInputField>();
    }
}

public delegate void PopupButtonCallback();

public abstract class PopupBase
{
    public readonly string m_header;
    public readonly string m_text;
    protected PopupBase(string header, string text) { m_header = header; m_text = text; }
}

/// <summary>A question with Yes and No answers.</summary>
public class YesNoPopup : PopupBase
{
    public readonly PopupButtonCallback m_yesCallback;
    public readonly PopupButtonCallback m_noCallback;

    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback, bool localizeText = true, bool blockInput = false)
        : base(localizeText && Localization.instance != null ? Localization.instance.Localize(header) : header, localizeText && Localization.instance != null ? Localization.instance.Localize(text) : text)
    {
        m_yesCallback = yesCallback;
        m_noCallback = noCallback;
    }
}

/// <summary>The stack of open popups; a caller (a player, a test) answers the top one.</summary>
public static class UnifiedPopup
{
    static readonly List<PopupBase> popups = new List<PopupBase>();

    public static void Push(PopupBase popup) => popups.Add(popup);
    public static void Pop() { if (popups.Count > 0) popups.RemoveAt(popups.Count - 1); }
    public static bool IsVisible() => popups.Count > 0;
    public static PopupBase Current => popups.Count > 0 ? popups[popups.Count - 1] : null;

    /// <summary>Presses Yes or No on the top popup, as a player would.</summary>
    public static void Answer(bool yes)
    {
        if (!(Current is YesNoPopup popup)) return;
        (yes ? popup.m_yesCallback : popup.m_noCallback)?.Invoke();
    }
}

/// <summary>The text entry dialog (sign text, portal names).</summary>
public partial class TextInput : MonoBehaviour
{
    public static TextInput instance;
    TextReceiver m_queuedSign;
    bool m_visible;

    void Awake() => instance = this;
    public static bool IsVisible() => instance && instance.m_visible;

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        // The topic and charLimit are ignored here. In Valheim they label the dialog and cap the
        // input field, so here OnEnter hands the text to the receiver at any length.
        m_queuedSign = sign;
        m_visible = true;
    }

    /// <summary>Enters the typed text into the receiver that asked for it.</summary>
    public void OnEnter(string text)
    {
        m_visible = false;
        m_queuedSign?.SetText(text);
        m_queuedSign = null;
    }
}

public partial class Menu : MonoBehaviour
{
    public static Menu instance;
    bool m_visible;

    void Awake() => instance = this;
    public static bool IsVisible() => instance && instance.m_visible;
    public void Show() => m_visible = true;
    public void Hide() => m_visible = false;
}
