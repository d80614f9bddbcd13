/*
 * Adds a temporary search field, a category picker, a clear button, a match counter and bank page
 * controls under the open container grid, and filters what that grid shows without touching the
 * inventory. Open starts a session for one container and EndSession tears it down, and Harmony
 * patches on the native GUI and grid drive everything in between. After each container grid
 * UpdateGui, the postfix renders the filter: it makes non-matching item slots transparent and
 * non-clickable through a CanvasGroup, and it records their positions. It also deactivates rows
 * far outside the scroll viewport. The recorded positions feed AllowsSlot, which the selection,
 * tooltip, use and drop prefixes consult, while separate prefixes block Take All and Stack All
 * during filtering and hand controller focus between the native grid and these controls.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using GUIFramework;

/// <summary>
/// Temporary inventory search and category filter. Quartermaster owns the visible container session from
/// open through close; the native inventory objects are reused, filtering does not move any item, and the real
/// inventory never learns that a search result is being viewed.
/// </summary>
internal sealed class QuartermasterSearch : MonoBehaviour
{
    /// <summary>
    /// Order must match CategoryNames, because SetCategory and Initialize convert between this enum
    /// and array indices with plain int casts.
    /// </summary>
    internal enum Category
    {
        All,
        Materials,
        FoodAndMead,
        Weapons,
        Armor,
        Tools,
        Ammunition,
        Trophies,
        Other
    }

    /// <summary>
    /// Indexed by (int)Category for the picker label, and its length also sizes categoryButtons and
    /// the picker grid.
    /// </summary>
    internal static readonly string[] CategoryNames =
    {
        "All items", "Materials", "Food & mead", "Weapons",
        "Armor", "Tools", "Ammunition", "Trophies", "Other"
    };

    private InventoryGui gui;
    private Container container;
    private GuiInputField search;
    private GameObject categories;
    private Button filter;
    private Button clear;
    private TMP_Text filterLabel;
    private TMP_Text results;
    private TMP_Text bulkHint;
    private TMP_Text bankPage;
    private Button previousPage;
    private Button nextPage;
    private TMP_Text previousPageLabel;
    private TMP_Text nextPageLabel;
    /// <summary>
    /// The last (current, count) pair applied to the page controls, so the per-frame
    /// RefreshBankPagination only redoes layout when it changes; (0, 0) means no pages are shown.
    /// </summary>
    private (int Current, int Count) renderedPage;
    /// <summary>
    /// Page and grid height last seen by the UpdateGui postfix; any change stops scrolling, resets
    /// the view and forces a fresh filter pass with a jump to the first match.
    /// </summary>
    private (int Page, int Height) renderedGrid;
    private readonly Button[] categoryButtons = new Button[CategoryNames.Length];
    /// <summary>
    /// Slots hidden by RenderFilter, paired with the CanvasGroup used to hide them so RestoreSlots
    /// can undo exactly those; hiddenPositions holds the same slots as grid coordinates for
    /// AllowsSlot.
    /// </summary>
    private readonly Dictionary<InventoryElement, CanvasGroup> hiddenSlots = new Dictionary<InventoryElement, CanvasGroup>();
    private readonly HashSet<Vector2i> hiddenPositions = new HashSet<Vector2i>();
    private string query = "";
    private Category category = Category.All;
    /// <summary>
    /// Set by ShowPageSearchMiss and cleared on any filter change or page turn; while set it
    /// replaces the match count text in RenderFilter.
    /// </summary>
    private string pageSearchStatus;
    /// <summary>
    /// Incremented by every RefreshFilter and read through FilterRevision.
    /// </summary>
    private int filterRevision;
    private bool jumpToMatch;
    /// <summary>
    /// Set when the query, category, page or watched inventory changes, and cleared once
    /// RenderFilter has rebuilt the hidden slots.
    /// </summary>
    private bool filterNeedsRefresh;
    private Inventory observedInventory;
    /// <summary>
    /// Together with renderedLanguage, forms the cache key for RenderFilter: a rebuilt grid gives a
    /// new first element, and a language switch changes localized names, so either change forces a
    /// new pass.
    /// </summary>
    private InventoryElement renderedFirstSlot;
    private string renderedLanguage;
    /// <summary>
    /// True while this class holds Take All and Stack All disabled; the two flags after it keep
    /// their prior interactable state for RestoreBulkActions.
    /// </summary>
    private bool bulkDisabled;
    private bool takeAllEnabled;
    private bool stackAllEnabled;
    private QuartermasterGamepadFocus gamepad;
    /// <summary>
    /// Native navigation of the bulk buttons, saved on entering controller controls because
    /// ConfigureGamepadControls overwrites it.
    /// </summary>
    private Navigation takeAllNavigation;
    private Navigation stackAllNavigation;
    /// <summary>
    /// Slot objects deactivated by CullOffscreenSlots; viewportFirstSlot and visibleRows are the
    /// cache key that lets an unchanged viewport skip the pass.
    /// </summary>
    private readonly List<GameObject> offscreenSlots = new List<GameObject>();
    private InventoryElement viewportFirstSlot;
    private (int FirstActive, int LastActive, int Selected) visibleRows;

    /// <summary>
    /// Private members reached by reflection; when lookup fails the field is null, and the ?. calls
    /// in SearchTemplate and EnterGamepadControls then yield no template or skip the group switch.
    /// </summary>
    private static readonly FieldInfo BuildSearch = AccessTools.Field(typeof(BuildUi), "m_searchField");
    private static readonly MethodInfo SetInventoryGroup = AccessTools.Method(typeof(InventoryGui), "SetActiveGroup", new[] { typeof(UIGroupHandler), typeof(bool) });
    /// <summary>
    /// Extra rows kept active above and below the viewport, and the grid height below which no rows
    /// are culled.
    /// </summary>
    private const int ViewportPaddingRows = 2;
    private const int ViewportCullingMinRows = 15;

    /// <summary>
    /// True when there is a non-empty trimmed query or a category other than All.
    /// </summary>
    private bool Filtering => query.Length > 0 || category != Category.All;

    /// <summary>
    /// Reuses the component on the container panel or creates it once. If the build UI search field
    /// is unavailable, no search UI is created at all. EndSession runs first so a previous
    /// container's filter and focus are cleared, and it also closes the category panel, which
    /// starts out active when created. The second RefreshBankPagination then sees the new container
    /// and shows the page controls if the bank has more than one page.
    /// </summary>
    internal static void Open(InventoryGui gui, Container container)
    {
        QuartermasterSearch search = gui.m_container.GetComponent<QuartermasterSearch>();
        if (!search)
        {
            GuiInputField template = SearchTemplate();
            if (!template) return;
            search = gui.m_container.gameObject.AddComponent<QuartermasterSearch>();
            search.Initialize(gui, template);
        }
        search.EndSession();
        search.container = container;
        search.search.gameObject.SetActive(true);
        search.filter.gameObject.SetActive(true);
        search.clear.gameObject.SetActive(true);
        search.results.gameObject.SetActive(true);
        search.RefreshBankPagination();
    }

    /// <summary>
    /// Only ends the session if it belongs to this container, so closing a different container
    /// leaves the current filter alone.
    /// </summary>
    internal static void Close(Container container)
    {
        QuartermasterSearch search = Current();
        if (search && search.container == container) search.EndSession();
    }

    internal static bool HasFilter(Container container)
    {
        QuartermasterSearch search = Current();
        return search && search.container == container && search.Filtering;
    }

    /// <summary>
    /// Returns 0 when the inventory GUI or its component is absent.
    /// </summary>
    internal static int FilterRevision => Current()?.filterRevision ?? 0;

    /// <summary>
    /// The message is also kept in pageSearchStatus, which makes RenderFilter show it instead of
    /// the match count until the filter changes or a page is turned.
    /// </summary>
    internal static void ShowPageSearchMiss(int direction)
    {
        QuartermasterSearch search = Current();
        if (!search || !search.container || !search.Filtering) return;
        search.pageSearchStatus = direction > 0 ? "No later matches" : "No earlier matches";
        search.results.text = search.pageSearchStatus;
    }

    /// <summary>
    /// Null when the inventory GUI, its container panel or this component is missing; every static
    /// entry point treats null as "no search active".
    /// </summary>
    private static QuartermasterSearch Current()
    {
        InventoryGui gui = InventoryGui.instance;
        return gui && gui.m_container ? gui.m_container.GetComponent<QuartermasterSearch>() : null;
    }

    /// <summary>
    /// Builds all controls once. Position anchors at the panel's bottom edge with negative tops, so
    /// the search row spans 4 to 33 units below the panel and the result and page row spans 35 to
    /// 58 units below.
    /// </summary>
    private void Initialize(InventoryGui inventoryGui, GuiInputField template)
    {
        gui = inventoryGui;
        search = CloneSearch(template, transform, "Quartermaster Search", "Search storage");
        Position((RectTransform)search.transform, 0.01f, 0.53f, -4f, 29f);
        search.onValueChanged.AddListener(value =>
        {
            // Trimmed, so "  iron " filters like "iron" and a query of only spaces counts as no
            // query.
            query = value.Trim();
            RefreshFilter();
        });
        filter = MakeButton("All items", transform, 0.54f, 0.83f, -4f);
        filterLabel = filter.GetComponentInChildren<TMP_Text>();
        filter.onClick.AddListener(ToggleCategories);
        gamepad = new QuartermasterGamepadFocus(search, filter, "Search storage", "JoyDPadDown", null, false);
        // Removed again in OnDestroy.
        gui.ContainerGrid.OnMoveToLowerInventoryGrid += FocusBelowVault;

        clear = MakeButton("Clear", transform, 0.84f, 0.99f, -4f);
        clear.onClick.AddListener(() =>
        {
            // SetTextWithoutNotify skips the onValueChanged listener, so the single RefreshFilter
            // comes from SetCategory.
            search.SetTextWithoutNotify("");
            query = "";
            SetCategory(Category.All);
        });

        results = Instantiate(gui.m_containerName, transform, false);
        results.name = "Quartermaster Match Count";
        results.text = "";
        results.raycastTarget = false;
        results.fontSize = 15f;
        results.enableAutoSizing = false;
        results.alignment = TextAlignmentOptions.Left;
        Position((RectTransform)results.transform, 0.01f, 0.4f, -35f, 23f);

        // Cloned from results so it keeps that text's font settings, and it shares the row with
        // the page controls.
        bulkHint = Instantiate(results, transform, false);
        bulkHint.name = "Quartermaster Filtered Bulk Hint";
        bulkHint.text = "Clear filters to use bulk actions";
        bulkHint.alignment = TextAlignmentOptions.Right;
        Position((RectTransform)bulkHint.transform, 0.41f, 0.99f, -35f, 23f);
        bulkHint.gameObject.SetActive(false);

        previousPage = MakeButton("Prev", transform, 0.41f, 0.58f, -35f);
        previousPageLabel = previousPage.GetComponentInChildren<TMP_Text>();
        previousPage.onClick.AddListener(() => TurnPage(-1));
        nextPage = MakeButton("Next", transform, 0.81f, 0.99f, -35f);
        nextPageLabel = nextPage.GetComponentInChildren<TMP_Text>();
        nextPage.onClick.AddListener(() => TurnPage(1));
        bankPage = Instantiate(results, transform, false);
        bankPage.name = "Quartermaster Bank Page";
        bankPage.alignment = TextAlignmentOptions.Center;
        Position((RectTransform)bankPage.transform, 0.59f, 0.8f, -35f, 28f);
        previousPage.gameObject.SetActive(false);
        nextPage.gameObject.SetActive(false);
        bankPage.gameObject.SetActive(false);

        // A 3-column grid of category buttons: i = 7 gives column 1 and row 2, so it is anchored
        // from 0.338 to 0.662 of the width with its top 60 units down.
        categories = new GameObject("Quartermaster Categories", typeof(RectTransform));
        categories.transform.SetParent(transform, false);
        Position((RectTransform)categories.transform, 0f, 1f, -32f, 1f);
        for (int i = 0; i < CategoryNames.Length; i++)
        {
            // Copied into a per-iteration local so each listener captures its own category instead
            // of the final loop value.
            Category choice = (Category)i;
            int column = i % 3, row = i / 3;
            categoryButtons[i] = MakeButton(CategoryNames[i], categories.transform,
                column / 3f + 0.005f, (column + 1) / 3f - 0.005f, -row * 30f);
            categoryButtons[i].onClick.AddListener(() => SetCategory(choice));
        }
    }

    /// <summary>
    /// Returns null when the HUD or build UI is missing, or when the field could not be read.
    /// </summary>
    internal static GuiInputField SearchTemplate()
    {
        return Hud.instance && Hud.instance.m_buildUi
            ? BuildSearch?.GetValue(Hud.instance.m_buildUi) as GuiInputField
            : null;
    }

    /// <summary>
    /// New event objects replace the cloned ones, so listeners copied from the template never fire
    /// for the clone. The hotkey is stripped, the text is capped at 80 characters, and the hint is
    /// used for both the placeholder and the virtual keyboard title.
    /// </summary>
    internal static GuiInputField CloneSearch(GuiInputField template, Transform parent,
        string name, string hint)
    {
        GuiInputField field = Instantiate(template, parent, false);
        field.name = name;
        field.onValueChanged = new TMP_InputField.OnChangeEvent();
        field.onSelect = new TMP_InputField.SelectionEvent();
        field.onDeselect = new TMP_InputField.SelectionEvent();
        field.onSubmit = new TMP_InputField.SubmitEvent();
        field.onEndEdit = new TMP_InputField.SubmitEvent();
        field.navigation = new Navigation { mode = Navigation.Mode.Automatic };
        field.shouldActivateOnSelect = false;
        field.restoreOriginalTextOnEscape = false;
        field.VirtualKeyboardOnActivate = true;
        field.VirtualKeyboardTitle = hint;
        QuartermasterGamepadFocus.RemoveTemplateHotkey(field);
        field.characterLimit = 80;
        if (field.placeholder is TMP_Text placeholder) placeholder.text = hint;
        return field;
    }

    /// <summary>
    /// Clones the native Stack All button for its look, then swaps in a fresh onClick and strips
    /// its hotkey so the clone acts only on its own listener.
    /// </summary>
    private Button MakeButton(string label, Transform parent, float left, float right, float top)
    {
        Button button = Instantiate(gui.m_stackAllButton, parent, false);
        button.name = "Quartermaster " + label;
        button.onClick = new Button.ButtonClickedEvent();
        QuartermasterGamepadFocus.RemoveTemplateHotkey(button);
        button.interactable = true;
        var navigation = button.navigation;
        navigation.mode = Navigation.Mode.Automatic;
        button.navigation = navigation;
        button.GetComponentInChildren<TMP_Text>().text = label;
        Position((RectTransform)button.transform, left, right, top, 28f);
        button.gameObject.SetActive(true);
        return button;
    }

    /// <summary>
    /// Both anchors sit at y = 0, so vertical offsets are measured from the parent's bottom edge:
    /// top -35 with height 23 spans -58 to -35, while left and right are fractions of the parent
    /// width.
    /// </summary>
    private static void Position(RectTransform rect, float left, float right, float top, float height)
    {
        rect.anchorMin = new Vector2(left, 0f);
        rect.anchorMax = new Vector2(right, 0f);
        rect.offsetMin = new Vector2(0f, top - height);
        rect.offsetMax = new Vector2(0f, top);
        rect.localScale = Vector3.one;
    }

    private void SetCategory(Category choice)
    {
        category = choice;
        filterLabel.text = CategoryNames[(int)choice];
        CloseCategories();
        RefreshFilter();
        if (gamepad.Active) QuartermasterGamepadFocus.Select(filter);
    }

    /// <summary>
    /// Runs on every query or category change. The bulk buttons' states are captured only on the
    /// first filtered call, guarded by bulkDisabled, so later keystrokes do not overwrite the saved
    /// values with the already forced false. Clearing the filter stops watching the inventory,
    /// shows the hidden slots and restores the buttons.
    /// </summary>
    private void RefreshFilter()
    {
        filterRevision++;
        pageSearchStatus = null;
        filterNeedsRefresh = true;
        jumpToMatch = Filtering;
        clear.interactable = Filtering;
        previousPageLabel.text = Filtering ? "Prev match" : "Prev";
        nextPageLabel.text = Filtering ? "Next match" : "Next";
        // Hidden while the page label is visible, because the hint shares that row with the page
        // controls.
        bulkHint.gameObject.SetActive(Filtering && !bankPage.gameObject.activeSelf);
        if (Filtering && !bulkDisabled)
        {
            // Preserve the player's own Take All lock. We restore the exact previous value.
            takeAllEnabled = gui.m_takeAllButton.interactable;
            stackAllEnabled = gui.m_stackAllButton.interactable;
            gui.m_takeAllButton.interactable = false;
            gui.m_stackAllButton.interactable = false;
            bulkDisabled = true;
        }
        else if (!Filtering)
        {
            WatchInventory(null);
            RestoreSlots();
            RestoreBulkActions();
            results.text = "";
        }
        if (gamepad.Active) ConfigureGamepadControls();
    }

    /// <summary>
    /// While filtering, passes Matches as the predicate, so paging is treated as match navigation,
    /// as the Prev match and Next match labels say.
    /// </summary>
    private void TurnPage(int direction)
    {
        pageSearchStatus = null;
        filterNeedsRefresh = Filtering;
        QuartermasterPlugin.TurnBankPage(direction, Filtering ? new Func<ItemDrop.ItemData, bool>(Matches) : null);
    }

    private void EndSession()
    {
        // Controller focus is released first, restoring the bulk buttons' own navigation before
        // the filter reset rewires anything.
        gamepad.Release(_ => RestoreBulkNavigation());
        container = null;
        // Cleared so the first grid update of the next session sees a change and resets the scroll
        // view.
        renderedGrid = default;
        ResetViewportSlots();
        // Root search is not container-specific, so clear the shared temporary field before storage closes.
        search.DeactivateInputField();
        search.SetTextWithoutNotify("");
        query = "";
        SetCategory(Category.All);
        search.gameObject.SetActive(false);
        filter.gameObject.SetActive(false);
        clear.gameObject.SetActive(false);
        results.gameObject.SetActive(false);
        RefreshBankPagination();
    }

    /// <summary>
    /// Called every frame from the Update prefix; the cached pair returns early unless the page
    /// changed. With no container the pair is (0, 0), which hides everything. For current 0 and
    /// count 3, the label reads "1 / 3", Prev is disabled and Next is enabled.
    /// </summary>
    private void RefreshBankPagination()
    {
        (int current, int count) = container
            ? QuartermasterPlugin.VisibleBankPages() : default;
        if (current == renderedPage.Current && count == renderedPage.Count) return;

        renderedPage = (current, count);
        bool visible = count > 1;
        previousPage.gameObject.SetActive(visible);
        nextPage.gameObject.SetActive(visible);
        bankPage.gameObject.SetActive(visible);
        bulkHint.gameObject.SetActive(container && Filtering && !visible);
        if (visible)
        {
            bankPage.text = $"{current + 1} / {count}";
            GameObject selected = EventSystem.current?.currentSelectedGameObject;
            previousPage.interactable = current > 0;
            nextPage.interactable = current + 1 < count;
            // Page boundaries must not strand gamepad focus on the now unavailable edge.
            if (gamepad.Active && selected == previousPage.gameObject && !previousPage.interactable)
                QuartermasterGamepadFocus.Select(nextPage);
            else if (gamepad.Active && selected == nextPage.gameObject && !nextPage.interactable)
                QuartermasterGamepadFocus.Select(previousPage);
        }
        if (gamepad.Active) ConfigureGamepadControls();
    }

    /// <summary>
    /// Toggles the panel. When a controller is in use, it links each button to its grid neighbours:
    /// i = 4 links left to 3, right to 5, up to 1 and down to 7, and i = 7 gets no down link
    /// because 10 is out of range.
    /// </summary>
    private void ToggleCategories()
    {
        if (CloseCategories()) return;
        categories.SetActive(true);
        if (!gamepad.Active) return;
        for (int i = 0; i < categoryButtons.Length; i++)
        {
            int column = i % 3;
            QuartermasterGamepadFocus.SetNavigation(categoryButtons[i],
                column > 0 ? categoryButtons[i - 1] : null,
                column + 1 < 3 ? categoryButtons[i + 1] : null,
                i >= 3 ? categoryButtons[i - 3] : null,
                i + 3 < categoryButtons.Length ? categoryButtons[i + 3] : null);
        }
        QuartermasterGamepadFocus.Select(categoryButtons[(int)category]);
    }

    /// <summary>
    /// Returns whether the panel was open, which lets ToggleCategories treat a second press as
    /// close.
    /// </summary>
    private bool CloseCategories()
    {
        if (!categories.activeSelf) return false;
        categories.SetActive(false);
        if (gamepad.Active) QuartermasterGamepadFocus.Select(filter);
        return true;
    }

    /// <summary>
    /// Switches the native active UI group to the container grid's group, then saves the bulk
    /// buttons' navigation before ConfigureGamepadControls replaces it.
    /// </summary>
    private void EnterGamepadControls()
    {
        SetInventoryGroup?.Invoke(gui, new object[] { gui.ContainerGrid.m_uiGroup, false });
        takeAllNavigation = gui.m_takeAllButton.navigation;
        stackAllNavigation = gui.m_stackAllButton.navigation;
        ConfigureGamepadControls();
    }

    /// <summary>
    /// Raised when the controller moves down past the container grid; entering the controls is
    /// skipped while a popup is up.
    /// </summary>
    private void FocusBelowVault(Vector2i position)
    {
        if (container && !UnifiedPopup.IsVisible())
            gamepad.EnterControls(EnterGamepadControls, CloseCategories);
    }

    /// <summary>
    /// Wires explicit left, right, up and down links between the controls. Page buttons join only
    /// while shown and interactable, and each link falls back to the other page button when one is
    /// missing. Stack All moves down to Clear only while Clear is interactable, which is while
    /// filtering.
    /// </summary>
    private void ConfigureGamepadControls()
    {
        Button takeAll = gui.m_takeAllButton, stackAll = gui.m_stackAllButton;
        Button previous = previousPage.gameObject.activeSelf && previousPage.interactable ? previousPage : null;
        Button next = nextPage.gameObject.activeSelf && nextPage.interactable ? nextPage : null;
        QuartermasterGamepadFocus.SetNavigation(search, null, filter, takeAll, previous ? previous : next);
        QuartermasterGamepadFocus.SetNavigation(filter, search, clear, takeAll, next ? next : previous);
        QuartermasterGamepadFocus.SetNavigation(clear, filter, null, stackAll, next ? next : previous);
        QuartermasterGamepadFocus.SetNavigation(takeAll, null, stackAll, null, filter);
        QuartermasterGamepadFocus.SetNavigation(stackAll, takeAll, null, null, clear.interactable ? clear : filter);
        if (previous) QuartermasterGamepadFocus.SetNavigation(previous, null, next, search, null);
        if (next) QuartermasterGamepadFocus.SetNavigation(next, previous, null, filter, null);
    }

    private void RestoreBulkNavigation()
    {
        gui.m_takeAllButton.navigation = takeAllNavigation;
        gui.m_stackAllButton.navigation = stackAllNavigation;
    }

    /// <summary>
    /// On returning to the grid, filtering picks the matching item with the smallest row, then
    /// smallest column. For example, items at (3,1) and (0,2) resolve to (3,1). The grid is pointed
    /// there so the focus lands on a visible match.
    /// </summary>
    private void LeaveGamepadControls(GameObject previous)
    {
        RestoreBulkNavigation();
        if (Filtering)
        {
            ItemDrop.ItemData first = null;
            foreach (var item in container.GetInventory().GetAllItems())
                if (Matches(item) && (first == null || item.m_gridPos.y < first.m_gridPos.y
                    || item.m_gridPos.y == first.m_gridPos.y && item.m_gridPos.x < first.m_gridPos.x))
                    first = item;
            // Store the result before activation captures the grid's remembered selection.
            if (first != null) gui.ContainerGrid.SetGamepadSelection(first.m_gridPos);
        }
        RectTransform selected = gui.ContainerGrid.GetGamepadSelectedElement();
        if (selected) QuartermasterGamepadFocus.Select(selected.GetComponent<Selectable>());
    }

    /// <summary>
    /// Unsubscribes the grid event and the inventory change callback so neither keeps calling into
    /// a destroyed component.
    /// </summary>
    private void OnDestroy()
    {
        if (gui && gui.ContainerGrid) gui.ContainerGrid.OnMoveToLowerInventoryGrid -= FocusBelowVault;
        WatchInventory(null);
    }

    /// <summary>
    /// Moves the change subscription to the given inventory, or drops it for null. Passing the
    /// inventory already watched changes nothing, and any real switch forces a new filter pass.
    /// </summary>
    private void WatchInventory(Inventory inventory)
    {
        if (ReferenceEquals(observedInventory, inventory)) return;
        if (observedInventory != null) observedInventory.m_onChanged -= InvalidateFilter;
        observedInventory = inventory;
        if (observedInventory != null) observedInventory.m_onChanged += InvalidateFilter;
        filterNeedsRefresh = true;
    }

    private void InvalidateFilter() { filterNeedsRefresh = true; }

    private void RestoreBulkActions()
    {
        if (!bulkDisabled) return;
        gui.m_takeAllButton.interactable = takeAllEnabled;
        gui.m_stackAllButton.interactable = stackAllEnabled;
        bulkDisabled = false;
    }

    /// <summary>
    /// Destroyed slot objects test false and are skipped; both sets are emptied either way.
    /// </summary>
    private void RestoreSlots()
    {
        foreach (var slot in hiddenSlots.Values)
        {
            if (slot)
            {
                slot.alpha = 1f;
                slot.blocksRaycasts = true;
            }
        }
        hiddenSlots.Clear();
        hiddenPositions.Clear();
    }

    /// <summary>
    /// Reactivates every culled slot and clears the cache key, so the next cull pass runs in full.
    /// </summary>
    private void ResetViewportSlots()
    {
        foreach (GameObject slot in offscreenSlots) if (slot) slot.SetActive(true);
        offscreenSlots.Clear();
        viewportFirstSlot = null;
    }

    // Hides only whole rows outside the scroll viewport plus a small lag buffer. Rows, the
    // grid root, and scroll bounds keep their normal size, so kinetic scrolling still has an
    // inertia budget.
    private void CullOffscreenSlots(InventoryGrid grid, Inventory inventory,
        List<InventoryElement> elements, Vector2i selected)
    {
        // Grids under 15 rows, empty grids and touch input are never culled, and any rows culled
        // earlier are reactivated.
        if (inventory.GetHeight() < ViewportCullingMinRows || elements.Count == 0
            || ZInput.IsTouchActive())
        {
            if (viewportFirstSlot) ResetViewportSlots();
            return;
        }
        ScrollRect scroll = grid.m_gridRoot.GetComponentInParent<ScrollRect>();
        if (!scroll) return;
        RectTransform viewport = scroll.viewport ? scroll.viewport : (RectTransform)scroll.transform;
        if (viewport.rect.height <= 0f || grid.m_elementSpace <= 0f) return;

        RectTransform root = grid.m_gridRoot;
        InventoryElement firstSlot = elements[0];
        RectTransform first = firstSlot.GetElementRectTransform();
        // All three heights are in the grid root's space, where y falls going down. With the first
        // row centre at -35, the viewport top at -300 and a spacing of 70, floor(265 / 70) - 2
        // gives row 1. With the bottom at -700, ceil(665 / 70) + 2 gives row 12.
        float firstRow = root.InverseTransformPoint(first.TransformPoint(first.rect.center)).y;
        float viewportTop = root.InverseTransformPoint(viewport.TransformPoint(0f, viewport.rect.yMax, 0f)).y;
        float viewportBottom = root.InverseTransformPoint(viewport.TransformPoint(0f, viewport.rect.yMin, 0f)).y;
        var rows = (Mathf.FloorToInt((firstRow - viewportTop) / grid.m_elementSpace) - ViewportPaddingRows,
            Mathf.CeilToInt((firstRow - viewportBottom) / grid.m_elementSpace) + ViewportPaddingRows,
            // Keep the remembered controller slot's own row available.
            ZInput.IsExclusiveGamepadActive() ? selected.y : -1);
        if (ReferenceEquals(viewportFirstSlot, firstSlot) && visibleRows.Equals(rows)) return;
        viewportFirstSlot = firstSlot;
        visibleRows = rows;
        // The list is rebuilt from scratch each pass; the loop below reactivates any slot now back
        // in range.
        offscreenSlots.Clear();

        int width = inventory.GetWidth();
        for (int i = 0; i < elements.Count; i++)
        {
            // The row comes from the element index, which assumes elements are laid out row by row
            // at the inventory width.
            int row = i / width;
            bool visible = row == rows.Item3 ||
                (row >= rows.Item1 && row <= rows.Item2);
            var element = elements[i].gameObject;
            if (element.activeSelf != visible) element.SetActive(visible);
            if (!visible) offscreenSlots.Add(element);
        }
    }

    private bool Matches(ItemDrop.ItemData item) => Matches(item, category, query);

    /// <summary>
    /// An item passes when its type maps to the category, or the category is All, and when its
    /// localized name contains the query under a case-insensitive current-culture comparison. An
    /// empty query matches every name.
    /// </summary>
    internal static bool Matches(ItemDrop.ItemData item, Category category, string query)
    {
        return (category == Category.All || GetCategory(item.m_shared.m_itemType) == category)
            && (query.Length == 0
                || Localization.instance.Localize(item.m_shared.m_name)
                    .IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0);
    }

    /// <summary>
    /// Any type not listed here, including ones added later, falls into Other.
    /// </summary>
    private static Category GetCategory(ItemDrop.ItemData.ItemType type)
    {
        switch (type)
        {
            case ItemDrop.ItemData.ItemType.Material:
            case ItemDrop.ItemData.ItemType.Fish:
                return Category.Materials;
            case ItemDrop.ItemData.ItemType.Consumable:
                return Category.FoodAndMead;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                return Category.Weapons;
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Helmet:
            case ItemDrop.ItemData.ItemType.Chest:
            case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Hands:
            case ItemDrop.ItemData.ItemType.Shoulder:
            case ItemDrop.ItemData.ItemType.Utility:
            case ItemDrop.ItemData.ItemType.Trinket:
                return Category.Armor;
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                return Category.Tools;
            case ItemDrop.ItemData.ItemType.Ammo:
            case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                return Category.Ammunition;
            case ItemDrop.ItemData.ItemType.Trophy:
                return Category.Trophies;
            default:
                return Category.Other;
        }
    }

    /// <summary>
    /// Skipped when not filtering or when the cache key is unchanged. Each pass first unhides
    /// everything, then hides only occupied slots whose item fails Matches, so empty slots stay
    /// visible. It also counts matches and notes the topmost matching row.
    /// </summary>
    private void RenderFilter(InventoryGrid grid, Inventory inventory, List<InventoryElement> elements)
    {
        if (!Filtering) return;
        WatchInventory(inventory);
        InventoryElement firstSlot = elements.Count > 0 ? elements[0] : null;
        string language = Localization.instance.GetSelectedLanguage();
        if (!filterNeedsRefresh && ReferenceEquals(renderedFirstSlot, firstSlot) && renderedLanguage == language) return;
        filterNeedsRefresh = false;
        renderedFirstSlot = firstSlot;
        renderedLanguage = language;
        RestoreSlots();
        int width = inventory.GetWidth(), matches = 0, firstRow = int.MaxValue;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            Vector2i position = item.m_gridPos;
            if (Matches(item)) { matches++; firstRow = Math.Min(firstRow, position.y); continue; }
            // The slot index is row-major: with width 8, the item at (3,2) is element 19, and
            // positions outside the element list are skipped.
            int index = position.y * width + position.x;
            if (index < 0 || index >= elements.Count) continue;
            InventoryElement element = elements[index];
            CanvasGroup group = element.GetComponent<CanvasGroup>();
            if (!group) group = element.gameObject.AddComponent<CanvasGroup>();
            group.alpha = 0f;
            group.blocksRaycasts = false;
            // The tooltip text is blanked so a hidden slot shows nothing on hover.
            element.m_tooltip.m_text = "";
            element.m_tooltip.m_topic = "";
            hiddenSlots.Add(element, group);
            hiddenPositions.Add(position);
        }
        // For example, it shows "1 matching stack", "5 matching stacks", "No matches on page" on a
        // multi-page bank, and otherwise "No matching stacks".
        results.text = pageSearchStatus ?? (matches > 0
            ? $"{matches} matching {(matches == 1 ? "stack" : "stacks")}"
            : renderedPage.Count > 1 ? "No matches on page" : "No matching stacks");
        if (!jumpToMatch) return;
        jumpToMatch = false;
        ScrollRect scroll = grid.m_gridRoot.GetComponentInParent<ScrollRect>();
        if (!scroll || firstRow == int.MaxValue) return;
        RectTransform viewport = scroll.viewport ? scroll.viewport : (RectTransform)scroll.transform;
        // A normalized position of 1 is the top. With the first match on row 4, a spacing of 70
        // and 560 scrollable units, 280 / 560 gives 0.5, so the view scrolls halfway.
        float scrollable = grid.m_gridRoot.rect.height - viewport.rect.height;
        if (scrollable > 0f)
            scroll.verticalNormalizedPosition = 1f - Mathf.Clamp01(firstRow * grid.m_elementSpace / scrollable);
    }

    /// <summary>
    /// Denies only a hidden position on the container grid during an active filtered session; every
    /// other grid, or no session, is allowed.
    /// </summary>
    internal static bool AllowsSlot(InventoryGrid grid, Vector2i position)
    {
        QuartermasterSearch search = Current();
        return !search || !search.container || !search.Filtering
            || grid != search.gui.ContainerGrid
            || !search.hiddenPositions.Contains(position);
    }

    /// <summary>
    /// Lets the native grid and GUI read the controller unless these controls currently hold
    /// controller focus.
    /// </summary>
    private static bool NativeGamepadRoutesAvailable()
    {
        QuartermasterSearch search = Current();
        return !search || !search.container || !search.gamepad.Active;
    }

    /// <summary>
    /// Other GUIs and no session are left alone. While filtering, bulk actions are always refused.
    /// Otherwise they are refused only when these controls hold controller focus under exclusive
    /// gamepad input and the button itself is not selected, so a stray press elsewhere does not
    /// take or stack everything.
    /// </summary>
    private static bool CanInvokeBulkButton(InventoryGui gui, Button button)
    {
        QuartermasterSearch search = Current();
        if (!search || !search.container || search.gui != gui) return true;
        if (!search.Filtering)
            return !search.gamepad.Active || !ZInput.IsExclusiveGamepadActive()
                || EventSystem.current?.currentSelectedGameObject == button.gameObject;
        return false;
    }

    // Hidden elements have no tooltip, and drag/drop is stopped at its single native item boundary.
    [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
    private static class FilterNativeSelection { private static bool Prefix(InventoryGrid grid, Vector2i pos) { return AllowsSlot(grid, pos); } }

    /// <summary>
    /// A Harmony bool prefix returning false skips the native method, so hidden slots get no
    /// tooltip.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGrid), "CreateItemTooltip")]
    private static class FilterNativeTooltip { private static bool Prefix(InventoryGrid __instance, ItemDrop.ItemData item) { return AllowsSlot(__instance, item.m_gridPos); } }

    /// <summary>
    /// Blocks using, by right-click, an item hidden by the filter.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
    private static class FilterNativeUse { private static bool Prefix(InventoryGrid grid, Vector2i pos) { return AllowsSlot(grid, pos); } }

    [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
    private static class FilterNativeDrop
    {
        /// <summary>
        /// Also refuses to move a non-matching item out of the filtered container, not only drops
        /// onto hidden positions.
        /// </summary>
        private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, Vector2i pos)
        {
            if (!AllowsSlot(__instance, pos)) return false;
            QuartermasterSearch search = Current();
            return !search || !search.container || !search.Filtering || !ReferenceEquals(fromInventory, search.container.GetInventory()) || search.Matches(item);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Update")]
    private static class ProtectSearchTyping
    {
        /// <summary>
        /// Runs each frame while a container session is open. It refreshes pagination and routes
        /// controller focus, and it clears JoyUse while these controls hold focus. While the search
        /// field has focus, it clears Use and Inventory so typing those keys neither uses an item
        /// nor closes the window.
        /// </summary>
        private static void Prefix()
        {
            QuartermasterSearch search = Current();
            if (!search || !search.container || !search.gui.IsContainerOpen()) return;
            search.RefreshBankPagination();
            search.gamepad.Update(search.EnterGamepadControls, search.LeaveGamepadControls,
                search.CloseCategories);
            if (search.gamepad.Active) ZInput.ResetButtonStatus("JoyUse");
            if (!search.search.isFocused) return;
            ZInput.ResetButtonStatus("Use");
            ZInput.ResetButtonStatus("Inventory");
        }
    }

    /// <summary>
    /// Priority.First makes this refusal run ahead of other prefixes on the same method.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "OnTakeAll")]
    private static class ProtectTakeAllControllerFocus { [HarmonyPriority(Priority.First)] private static bool Prefix(InventoryGui __instance) { return CanInvokeBulkButton(__instance, __instance.m_takeAllButton); } }

    [HarmonyPatch(typeof(InventoryGui), "OnStackAll")]
    private static class ProtectPlaceStacksControllerFocus { [HarmonyPriority(Priority.First)] private static bool Prefix(InventoryGui __instance) { return CanInvokeBulkButton(__instance, __instance.m_stackAllButton); } }

    /// <summary>
    /// Stops the native grid's own controller handling while focus is on these controls.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGrid), "UpdateGamepad")]
    private static class HoldNativeGridFocus { private static bool Prefix() { return NativeGamepadRoutesAvailable(); } }

    [HarmonyPatch(typeof(InventoryGui), "UpdateGamepad")]
    private static class HoldNativeInventoryFocus { private static bool Prefix() { return NativeGamepadRoutesAvailable(); } }

    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    private static class UpdateVaultResults
    {
        /// <summary>
        /// Harmony fills the triple-underscore parameters from the grid's private fields. Order
        /// matters: a page or height change resets the view and forces a filter pass first, then
        /// RenderFilter hides slots, and culling runs on the updated layout.
        /// </summary>
        private static void Postfix(InventoryGrid __instance, Inventory ___m_inventory,
            List<InventoryElement> ___m_elements, Vector2i ___m_selected)
        {
            QuartermasterSearch search = Current();
            if (search && search.container && __instance == search.gui.ContainerGrid)
            {
                if (___m_inventory != null)
                {
                    var grid = (QuartermasterPlugin.VisibleBankPages().Item1, ___m_inventory.GetHeight());
                    if (search.renderedGrid.Item1 != grid.Item1 || search.renderedGrid.Item2 != grid.Item2)
                    {
                        ScrollRect scroll = __instance.m_gridRoot.GetComponentInParent<ScrollRect>();
                        if (scroll) scroll.StopMovement();
                        __instance.ResetView();
                        search.renderedGrid = grid;
                        search.jumpToMatch = search.Filtering;
                        search.filterNeedsRefresh = search.Filtering;
                    }
                }
                search.RenderFilter(__instance, ___m_inventory, ___m_elements);
                if (___m_inventory != null)
                    search.CullOffscreenSlots(__instance, ___m_inventory, ___m_elements, ___m_selected);
                // Native grid leaves the remembered static slot active while controller focus is
                // in an unrelated Quartermaster control. Keep that identity but hide its cue.
                if (search.gamepad.Active && ___m_inventory != null)
                {
                    // The remembered slot's index is row-major; its selection cue is hidden each
                    // update while these controls hold focus.
                    int index = ___m_selected.y * ___m_inventory.GetWidth() + ___m_selected.x;
                    if (index >= 0 && index < ___m_elements.Count) ___m_elements[index].m_selected.SetActive(false);
                }
            }
        }
    }
}
