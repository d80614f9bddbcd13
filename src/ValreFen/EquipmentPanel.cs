/*
 * Adds a grid of six gear slots and optional dedicated shortcut slots beside the player's
 * inventory, and replaces the minimap's explore radius with one computed from light, weather,
 * altitude and terrain. The first UpdateInventory call with a HUD present builds the gear panel
 * from the hotkey bar's element prefab. Later calls find it by name and refresh it. Clicks on the
 * panel read and write the inventory screen's private drag state through Harmony accessors.
 * Exploration binds its settings, using legacy values as defaults. Its UpdateExplore prefix swaps
 * in the computed radius, a finalizer restores it, and static text fields carry the result to an
 * OnGUI overlay.
 */
using System;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValreFen;

/// <summary>
/// A UI component that lives on the panel root under the player grid and is refreshed from the
/// inventory patch. Cells are laid out three per row, in the order of Definitions followed by any
/// shortcuts.
/// </summary>
internal sealed class EquipmentPanel : MonoBehaviour
{
    /// <summary>
    /// The panel is created under this name and looked up by it, so this name decides whether the
    /// patch reuses the panel or builds a new one.
    /// </summary>
    private const string PanelName = "ZALDAREX Tweaks equipment";

    /// <summary>
    /// Horizontal distance between cell centres. Three columns give a panel width of 186.
    /// </summary>
    private const float Pitch = 62f;
    /// <summary>
    /// Vertical distance between rows. The extra height over Pitch leaves room for the label under
    /// each cell.
    /// </summary>
    private const float RowPitch = 78f;

    /// <summary>
    /// Indexed like Definitions. Entries stay null when equipment slots are inactive, and Refresh
    /// skips them.
    /// </summary>
    private readonly Cell[] cells = new Cell[Definitions.Length];
    /// <summary>
    /// Stays null unless quick slots are active when the panel is built. Refresh stops before the
    /// shortcut loop in that case.
    /// </summary>
    private QuickSlotHud.Slot[] shortcuts;
    private InventoryGui gui;
    private Player player;

    /// <summary>
    /// The array index is the slot number passed to SpecialSlots.Equipment and GearPosition. It
    /// also sets grid placement: index % 3 is the column and index / 3 is the row.
    /// </summary>
    private static readonly (string Name, ItemDrop.ItemData.ItemType Type)[] Definitions =
    {
        ("Head", ItemDrop.ItemData.ItemType.Helmet),
        ("Chest", ItemDrop.ItemData.ItemType.Chest),
        ("Legs", ItemDrop.ItemData.ItemType.Legs),
        ("Cape", ItemDrop.ItemData.ItemType.Shoulder),
        ("Utility", ItemDrop.ItemData.ItemType.Utility),
        ("Trinket", ItemDrop.ItemData.ItemType.Trinket)
    };

    /// <summary>
    /// This and the next three accessors reach InventoryGui's private drag state. Calling SetDrag
    /// with null, null, 1 clears the cursor item after a successful drop.
    /// </summary>
    private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
    private static readonly AccessTools.FieldRef<InventoryGui, Inventory> DragInventory = AccessTools.FieldRefAccess<InventoryGui, Inventory>("m_dragInventory");
    private static readonly AccessTools.FieldRef<InventoryGui, int> DragAmount = AccessTools.FieldRefAccess<InventoryGui, int>("m_dragAmount");
    private static readonly Action<InventoryGui, ItemDrop.ItemData, Inventory, int> SetDrag = AccessTools.MethodDelegate<Action<InventoryGui, ItemDrop.ItemData, Inventory, int>>(AccessTools.DeclaredMethod(typeof(InventoryGui), "SetupDragItem"));
    /// <summary>
    /// Reused corner buffer for GetWorldCorners, so repositioning on every refresh allocates
    /// nothing.
    /// </summary>
    private readonly Vector3[] craftingCorners = new Vector3[4];

    [HarmonyPatch(typeof(InventoryGui), "UpdateInventory")]
    internal static class InventoryPatch
    {
        /// <summary>
        /// Runs after each UpdateInventory. If Build returns null because no template was found,
        /// nothing is cached, so the next update tries again.
        /// </summary>
        private static void Postfix(InventoryGui __instance, Player player)
        {
            if (!player || !__instance.m_player || !Hud.instance) return;

            Transform existing = __instance.m_player.Find(PanelName);
            EquipmentPanel panel = existing ? existing.GetComponent<EquipmentPanel>() : Build(__instance);
            if (panel) panel.Refresh(player);
        }
    }

    private static EquipmentPanel Build(InventoryGui gui)
    {
        // The true argument includes inactive children, so the bar is found even while hidden.
        HotkeyBar toolbar = Hud.instance.GetComponentInChildren<HotkeyBar>(true);
        GameObject template = toolbar?.m_elementPrefab;
        if (!template) return null;

        GameObject root = new(PanelName, typeof(RectTransform));
        RectTransform rect = (RectTransform)root.transform;
        rect.SetParent(gui.m_player, false);

        // The player grid has a fixed design-time width and its context panel leaves an uneven gap on the two sides.
        // Anchoring relative to the measured remaining space keeps every column away from the gear preview on both sides.
        rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
        // With the anchor at the grid's top-right, a top-left pivot makes anchoredPosition place
        // the panel's upper-left corner relative to that corner.
        rect.pivot = new Vector2(0f, 1f);
        // Room for three rows of three cells. Cells with index nine or more would fall below this
        // rect.
        rect.sizeDelta = new Vector2(Pitch * 3f, RowPitch * 3f);

        EquipmentPanel panel = root.AddComponent<EquipmentPanel>();
        panel.gui = gui;
        // The EquipmentActive check stops the loop before any cell is built, which leaves every
        // entry in cells null.
        for (int i = 0; i < Definitions.Length && SpecialSlots.EquipmentActive; i++)
        {
            // Copied per iteration so that each listener captures its own slot number.
            int slot = i;
            GameObject element = CreateElement(Definitions[i].Name, i);
            RectTransform item = (RectTransform)element.transform;

            // These children come from the toolbar prefab. The equipped marker hidden here is
            // shown again by Refresh when its item is worn.
            foreach (string hidden in new[] { "binding", "selected", "queued", "equiped", "amount", "durability" })
                item.Find(hidden).gameObject.SetActive(false);
            element.GetComponent<Button>().onClick.AddListener(() => panel.Select(slot));
            UIInputHandler input = element.GetComponent<UIInputHandler>() ?? element.AddComponent<UIInputHandler>();
            // A right-click equips or unequips through UseEquipment, while a left-click goes to
            // Select for dragging.
            input.m_onRightDown += _ => panel.UseEquipment(slot);
            UITooltip tooltip = element.GetComponent<UITooltip>() ?? element.AddComponent<UITooltip>();
            tooltip.Set(Definitions[i].Name, "Place a matching item here. Right-click to equip or unequip.", item, Vector2.zero);

            // The equipment glyph inherits an inventory-size binding label. Keep its label readable at this reduced size
            // without changing the unmodified bottom toolbar.
            GameObject label = UnityEngine.Object.Instantiate(item.Find("binding").gameObject, item, false);
            // The cloned label is anchored along the cell's bottom edge with a top pivot, so it
            // hangs 18 units tall, 1 unit below the cell.
            label.name = "Equipment label";
            RectTransform labelRect = (RectTransform)label.transform;
            labelRect.anchorMin = new Vector2(0f, 0f);
            labelRect.anchorMax = new Vector2(1f, 0f);
            labelRect.pivot = new Vector2(0.5f, 1f);
            labelRect.sizeDelta = new Vector2(1f, 18f);
            labelRect.anchoredPosition = new Vector2(0f, -1f);
            TMP_Text text = label.GetComponent<TMP_Text>();
            text.fontSize = 17f;
            text.alignment = TextAlignmentOptions.Center;
            // Without this, the label would catch pointer events meant for the slot button.
            text.raycastTarget = false;
            text.text = Definitions[i].Name;
            label.SetActive(true);

            // Keeps the parts that Refresh updates every frame.
            panel.cells[slot] = new Cell(item.Find("icon").GetComponent<Image>(), item.Find("equiped").gameObject, tooltip);
        }

        if (Extras.QuickSlotsActive)
        {
            panel.shortcuts = new QuickSlotHud.Slot[Extras.ShortcutCount];
            for (int shortcut = 0; shortcut < panel.shortcuts.Length; shortcut++)
            {
                int slot = shortcut;
                // Shortcuts continue numbering after the gear cells. With gear active, shortcut 0
                // gets index 6, which is column 0 of row 2. Without gear it starts at index 0.
                GameObject element = CreateElement($"Dedicated shortcut {shortcut + 1}", (SpecialSlots.EquipmentActive ? Definitions.Length : 0) + shortcut);
                element.transform.Find("selected").gameObject.SetActive(false);
                element.GetComponent<Button>().onClick.AddListener(() => panel.SelectShortcut(slot));
                UIInputHandler input = element.GetComponent<UIInputHandler>() ?? element.AddComponent<UIInputHandler>();
                input.m_onRightDown += _ => panel.UseShortcut(slot);
                // The slot wrapper draws its key binding and item when Refresh calls Show.
                panel.shortcuts[shortcut] = new QuickSlotHud.Slot(element);
            }
        }

        return panel;

        // A local function that captures template and rect from Build, so every cell is parented
        // to the panel root.
        GameObject CreateElement(string name, int index)
        {
            GameObject clone = UnityEngine.Object.Instantiate(template, rect, false);
            clone.name = name;
            RectTransform item = (RectTransform)clone.transform;
            item.anchorMin = item.anchorMax = new Vector2(0f, 1f);
            item.pivot = new Vector2(0.5f, 0.5f);
            // Index 4 gives column 1 and row 1. The position is x = 62 × 1.5 = 93 and y = −78 ×
            // 1.45 = −113.1. The 0.45 row offset lifts cells slightly, leaving label space at the
            // bottom.
            item.anchoredPosition = new Vector2(Pitch * (index % 3 + 0.5f), -RowPitch * (index / 3 + 0.45f));
            item.localScale = Vector3.one * 0.88f;
            // Clears the prefab's own click handlers so a click reaches only the panel's listener.
            clone.GetComponent<Button>().onClick.RemoveAllListeners();
            return clone;
        }
    }

    /// <summary>
    /// Active and equipped states are recomputed on every call. The sprite and tooltip are
    /// rewritten only when the slot's item reference changes from the cached Cell.Item.
    /// </summary>
    private void Refresh(Player current)
    {
        player = current;
        PositionPanel();
        Inventory inventory = player.GetInventory();
        for (int i = 0; i < cells.Length; i++)
        {
            Cell cell = cells[i];
            if (cell == null) continue;
            ItemDrop.ItemData item = SpecialSlots.Equipment(inventory, i);
            cell.Icon.gameObject.SetActive(item != null);
            cell.Equipped.SetActive(item != null && player.IsItemEquiped(item));
            if (!ReferenceEquals(cell.Item, item))
            {
                cell.Item = item;
                if (item != null) cell.Icon.sprite = item.GetIcon();
                // An empty slot falls back to its definition name and the placement hint.
                cell.Tooltip.Set(item?.m_shared.m_name ?? Definitions[i].Name, item?.GetTooltip() ?? "Place a matching item here. Right-click to equip or unequip.", (RectTransform)cell.Tooltip.transform, Vector2.zero);
            }
        }

        if (shortcuts == null) return;
        for (int i = 0; i < shortcuts.Length; i++)
        {
            KeyboardShortcut shortcut = Extras.Shortcut(i);
            QuickSlotHud.Slot cell = shortcuts[i];
            // A shortcut cell is shown while its key is bound or while it still holds an item, so
            // an unbound slot with an item stays reachable.
            bool show = HasShortcut(i) || SpecialSlots.Quick(inventory, i) != null;
            // Toggles only on a change, to avoid calling SetActive every frame.
            if (cell.Root.activeSelf != show) cell.Root.SetActive(show);
            if (show) cell.Show(player, shortcut, SpecialSlots.Quick(inventory, i));
        }
    }

    /// <summary>
    /// Measures the gap between the player grid's right edge and the crafting panel's bottom-left
    /// corner in grid space, then shrinks the panel to fit. A gap of 150 with width 186 gives (150
    /// − 16) / 186 ≈ 0.72. The scale is clamped to the range 0.45 to 1.
    /// </summary>
    private void PositionPanel()
    {
        RectTransform rect = (RectTransform)transform;
        gui.m_crafting.GetWorldCorners(craftingCorners);
        float craftingLeft = gui.m_player.InverseTransformPoint(craftingCorners[0]).x - gui.m_player.rect.xMax;
        // The panel sits 8 units right of the grid, and its top sits 12 units above the grid's
        // bottom edge.
        rect.anchoredPosition = new Vector2(8f, -gui.m_player.rect.height + 12f);
        rect.localScale = Vector3.one * Mathf.Clamp((craftingLeft - 16f) / rect.rect.width, 0.45f, 1f);
    }

    /// <summary>
    /// A column counts as bound only while quick slots are enabled and it has a main key.
    /// </summary>
    private static bool HasShortcut(int column) =>
        Extras.QuickSlots.Value && Extras.Shortcut(column).MainKey != KeyCode.None;
    /// <summary>
    /// Every click handler checks this first, so input is ignored while dead, teleporting or with
    /// the inventory closed.
    /// </summary>
    private bool CanUsePanel() => player && !player.IsDead() && !player.IsTeleporting() && InventoryGui.IsVisible();

    /// <summary>
    /// While dragging, the item is placed into the column's quick position only if the column is
    /// bound. The drag is cleared on success and kept on failure. Without a drag, the column's item
    /// is picked up with its whole stack.
    /// </summary>
    private void SelectShortcut(int column)
    {
        if (!CanUsePanel()) return;
        Inventory inventory = player.GetInventory();
        ItemDrop.ItemData dragging = DragItem(gui);
        if (dragging != null)
        {
            if (HasShortcut(column) && SpecialSlots.Place(inventory, DragInventory(gui), dragging, DragAmount(gui), SpecialSlots.QuickPosition(column)))
                SetDrag(gui, null, null, 1);
            return;
        }

        ItemDrop.ItemData quick = SpecialSlots.Quick(inventory, column);
        if (quick != null) SetDrag(gui, quick, inventory, quick.m_stack);
    }

    /// <summary>
    /// Dragged items must match the slot's item type exactly or the click is ignored. Items from
    /// the player's own inventory are equipped in place. Items from other inventories are moved
    /// into the gear position and then equipped.
    /// </summary>
    private void Select(int index)
    {
        if (!CanUsePanel()) return;
        Inventory inventory = player.GetInventory();
        ItemDrop.ItemData dragging = DragItem(gui);
        if (dragging != null)
        {
            Inventory source = DragInventory(gui);
            if (dragging.m_shared.m_itemType != Definitions[index].Type) return;

            if (source == inventory)
            {
                // The original inventory implements normal equip/move semantics; leave the drag item alone if the
                // game declines, so invalid drags keep its official feedback and do not move the item.
                if (!player.IsItemEquiped(dragging) && !player.IsEquipActionQueued(dragging)) player.UseItem(inventory, dragging, true);
                if (player.IsItemEquiped(dragging) || player.IsEquipActionQueued(dragging)) SetDrag(gui, null, null, 1);
                return;
            }

            // Equipping after placement goes through the same right-click path as the panel's own
            // right-click.
            if (SpecialSlots.Place(inventory, source, dragging, DragAmount(gui), SpecialSlots.GearPosition(index)))
            {
                UseEquipment(index);
                SetDrag(gui, null, null, 1);
            }
            return;
        }

        // Without a drag, an equipped item is passed to UseItem, and an unequipped one is lifted
        // onto the cursor with its full stack.
        ItemDrop.ItemData item = SpecialSlots.Equipment(inventory, index);
        if (item == null) return;
        if (player.IsItemEquiped(item)) player.UseItem(inventory, item, true);
        else SetDrag(gui, item, inventory, item.m_stack);
    }

    /// <summary>
    /// Routes through the player grid's right-click callback with the item's grid position, so the
    /// result matches a right-click in the inventory grid.
    /// </summary>
    private void UseEquipment(int index)
    {
        if (!CanUsePanel()) return;
        ItemDrop.ItemData item = SpecialSlots.Equipment(player.GetInventory(), index);
        if (item != null) gui.m_playerGrid.m_onRightClick?.Invoke(gui.m_playerGrid, item, item.m_gridPos);
    }

    private void UseShortcut(int index)
    {
        // Unbound shortcut columns ignore right-clicks even when they hold an item.
        if (!CanUsePanel() || !HasShortcut(index)) return;

        ItemDrop.ItemData item = SpecialSlots.Quick(player.GetInventory(), index);
        if (item != null) gui.m_playerGrid.m_onRightClick?.Invoke(gui.m_playerGrid, item, item.m_gridPos);
    }

    private sealed class Cell
    {
        internal readonly Image Icon;
        internal readonly UITooltip Tooltip;
        internal readonly GameObject Equipped;
        /// <summary>
        /// The item whose sprite and tooltip were last applied. It is compared by reference, so a
        /// different item of the same kind still counts as a change.
        /// </summary>
        internal ItemDrop.ItemData Item;
        public Cell(Image icon, GameObject equipped, UITooltip tooltip) { Icon = icon; Tooltip = tooltip; Equipped = equipped; }
    }
}

/// <summary>
/// Computes the map reveal radius and exposes its settings. The rule entries pass through
/// ReplacementSync, and values are read back through it.
/// </summary>
internal static class Exploration
{
    /// <summary>
    /// The legacy configuration is opened under this id, and its stored values become defaults for
    /// the new entries.
    /// </summary>
    internal const string OriginalId = "dev.crystal.pathfinder";
    internal static ConfigEntry<bool> Enabled, ServerAuthoritative;
    private static ConfigEntry<bool> visibilityModel, showRadius, showFactors;
    private static ConfigEntry<float> land, sea, minimum, maximum, altitude, forestPenalty, daylight, weather, oldForest, oldNight, oldStorm;
    /// <summary>
    /// The overlay draws only while this is true.
    /// </summary>
    internal static bool Active;
    /// <summary>
    /// Both text fields are cleared at the start of each explore update and filled only when a
    /// radius is computed, so stale text never shows.
    /// </summary>
    private static string radiusText;
    private static string factorsText;

    internal static void Bind(ConfigFile config, MonoBehaviour plugin)
    {
        // Clamps the default into the allowed range before binding. For example, a legacy land
        // radius of 2500 becomes a default of 2000. It also registers the entry with
        // ReplacementSync.
        ConfigEntry<float> Number(string key, float value, float low, float high, string description) =>
            Rule(config.Bind("Exploration", key, Mathf.Clamp(value, low, high), new ConfigDescription(description, new AcceptableValueRange<float>(low, high))));

        LegacyConfig old = new(OriginalId);
        // Enabled and the two display toggles are bound without Rule, so they stay local settings.
        Enabled = config.Bind("Exploration", "Enabled", true, "Use dynamic map reveal range.");
        ServerAuthoritative = config.Bind("Exploration", "ServerIsAuthoritative", true, "Share exploration rules with Jalmefen QoL clients when hosting.");
        visibilityModel = Rule(config.Bind("Exploration", "UseVisibilityModel", true, "Use continuous light, weather and forest effects. Disable to use the older Jalmefen QoL multipliers."));
        showRadius = config.Bind("Exploration", "DisplayCurrentRadius", old.Read("Miscellaneous", "DisplayCurrentRadiusValue", false), "Display the current reveal radius in the HUD.");
        showFactors = config.Bind("Exploration", "DisplayVisibilityFactors", old.Read("Miscellaneous", "DisplayVariables", false), "Display the light, weather, elevation and terrain contributions.");
        land = Number("LandRadius", old.Read("Base", "LandExploreRadius", 200f), 0f, 2000f, "Base land reveal radius in meters.");
        sea = Number("SeaRadius", old.Read("Base", "SeaExploreRadius", 300f), 0f, 2000f, "Base ship reveal radius in meters.");
        minimum = Number("MinimumRadius", old.Read("Base", "MinimumRadius", 20f), 0f, 10000f, "Smallest allowed reveal radius in meters.");
        maximum = Number("MaximumRadius", old.Read("Base", "MaximumRadius", 2000f), 0f, 10000f, "Largest allowed reveal radius in meters.");
        altitude = Number("AltitudeBonus", old.Read("Multipliers", "AltitudeRadiusBonus", .5f), 0f, 2f, "Altitude contribution for each 100 meters above the water.");
        forestPenalty = Number("ForestPenalty", old.Read("Multipliers", "ForestRadiusPenalty", .3f), 0f, 1f, "Base radius reduction in forest cover.");
        daylight = Number("DaylightScale", old.Read("Multipliers", "DaylightRadiusScale", .2f), 0f, 1f, "Sensitivity to directional and ambient light.");
        weather = Number("WeatherScale", old.Read("Multipliers", "WeatherRadiusScale", .5f), 0f, 1f, "Sensitivity to fog, mist and snow.");
        oldNight = Number("NightMultiplier", .8f, .1f, 1f, "Night multiplier when the older visibility model is selected.");
        oldStorm = Number("StormMultiplier", .5f, .1f, 1f, "Wet-weather multiplier when the older visibility model is selected.");
        oldForest = Number("BlackForestMultiplier", .7f, .1f, 1f, "Black Forest multiplier when the older visibility model is selected.");
        plugin.gameObject.AddComponent<Overlay>();
    }

    private static ConfigEntry<T> Rule<T>(ConfigEntry<T> option) => ReplacementSync.Track(option);

    private static float Read(ConfigEntry<float> option) => ReplacementSync.Value(option);

    [HarmonyPatch(typeof(Minimap), "UpdateExplore")]
    internal static class ExplorePatch
    {
        /// <summary>
        /// Keeps the game's radius in __state. When disabled, local-check, death, teleport, debug
        /// flight or the no-map key applies, it returns early and the game's radius is used
        /// unchanged.
        /// </summary>
        private static void Prefix(Minimap __instance, Player player, out float __state)
        {
            __state = __instance.m_exploreRadius;
            factorsText = null;
            radiusText = null;
            if (!Enabled.Value || !Plugin.Local(player) || player.IsDead() || player.IsTeleporting() || player.IsDebugFlying() || (ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoMap))) return;
            float radius = Radius(player);
            __instance.m_exploreRadius = radius;
            if (showRadius.Value || showFactors.Value) radiusText = $"Map reveal {radius:F0} m";
        }

        /// <summary>
        /// A Harmony finalizer runs even if UpdateExplore throws, so the computed radius never
        /// stays in m_exploreRadius beyond the call.
        /// </summary>
        private static void Finalizer(Minimap __instance, float __state) => __instance.m_exploreRadius = __state;
    }

    /// <summary>
    /// Four additive contributions around a neutral 1. The multiplier is clamped to the range 0.2
    /// to 5.
    /// </summary>
    internal readonly struct Visibility
    {
        internal readonly float Light, Weather, Elevation, Terrain;
        internal Visibility(float light, float weather, float elevation, float terrain) { Light = light; Weather = weather; Elevation = elevation; Terrain = terrain; }
        internal float Multiplier => Mathf.Clamp(1f + Light + Weather + Elevation + Terrain, .2f, 5f);
    }

    /// <summary>
    /// For light 0.5, daylight scale 0.2, fog 0.01, weather 0.5, 200 m height and altitude 0.5 in
    /// open Meadows: Light = −0.1, Weather = −0.05, Elevation = 1.0, Terrain = 0. The multiplier is
    /// then 1.85.
    /// </summary>
    internal static Visibility Evaluate(float light, float fogDensity, bool mist, bool snowstorm, float heightAboveWater, Heightmap.Biome biome, bool forested)
    {
        // Snowstorm weight scales with light, so snow costs more range in bright conditions than
        // at night.
        float storm = (mist ? .5f : 0f) + (snowstorm ? .7f * light : 0f);
        float daylightScale = Read(daylight);
        // Height counts up to 400 m. Storm reduces the altitude gain but keeps at least 5% of it.
        float elevation = Mathf.Clamp(heightAboveWater, 0f, 400f) * .01f * Mathf.Max(.05f, 1f - storm) * Read(altitude);
        // The forest penalty grows with elevation. This term can push Terrain below −1.
        float terrain = forested ? -Read(forestPenalty) * (1f + elevation) : 0f;
        if (biome == Heightmap.Biome.BlackForest) terrain -= .25f * daylightScale;
        else if (biome == Heightmap.Biome.Plains) terrain += .1f * daylightScale;
        // The fog and storm total is capped at 1.5 before the weather scale is applied.
        return new Visibility((light - 1f) * daylightScale, -Mathf.Clamp(fogDensity * 10f + storm, 0f, 1.5f) * Read(weather), elevation, terrain);
    }

    private static float Radius(Player player)
    {
        // Inside interiors the radius is 20% of the land radius, but no less than 10 m.
        if (player.InInterior()) return Mathf.Max(Read(land) * .2f, 10f);

        bool ship = player.IsAttachedToShip() || player.GetStandingOnShip() || player.GetControlledShip();
        float radius = Read(ship ? sea : land);
        Vector3 position = player.transform.position;
        // Height is measured against water level when the zone system exists, and otherwise
        // against the world origin.
        float height = ZoneSystem.instance ? position.y - ZoneSystem.instance.m_waterLevel : position.y;
        Heightmap.Biome biomeUnderneath = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(position) : player.GetCurrentBiome();

        if (!ReplacementSync.Value(visibilityModel))
        {
            // Preserve the previous dedicated Pathfinder plugin's formula when the new model is disabled.
            if (EnvMan.instance && EnvMan.IsNight()) radius *= Read(oldNight);
            if (EnvMan.instance && EnvMan.IsWet()) radius *= Read(oldStorm);
            if (!ship)
            {
                if (biomeUnderneath == Heightmap.Biome.BlackForest) radius *= Read(oldForest);
                // In the older model the full altitude bonus is reached at 200 m, and ships skip
                // both forest and altitude effects.
                radius *= 1f + Read(altitude) * Mathf.Clamp01(height / 200f);
            }
            return Clamp(radius);
        }

        EnvMan environment = EnvMan.instance;
        float light = 1f;
        bool mist = false, snowstorm = false;
        if (environment)
        {
            // Light is the brighter of the directional light (color times intensity) and the
            // ambient light. Brightness is the RGB vector length, so white at intensity 1 gives
            // about 1.73, which makes the light term positive.
            if (environment.m_dirLight) light = Mathf.Max(Brightness(environment.m_dirLight.color * environment.m_dirLight.intensity), Brightness(RenderSettings.ambientLight));
            // Mist and snowstorm are detected only by the names of the current environment's
            // particle systems.
            foreach (GameObject system in environment.GetCurrentEnvironment()?.m_psystems ?? Array.Empty<GameObject>())
                if (system)
                {
                    mist |= system.name.Equals("Mist", StringComparison.OrdinalIgnoreCase);
                    snowstorm |= system.name.Equals("SnowStorm", StringComparison.OrdinalIgnoreCase);
                }
        }
        // Black Forest always counts as forested. Meadows and Plains count only when
        // WorldGenerator is available: Meadows inside a forest, and Plains with a forest factor
        // below 0.8.
        bool forested = biomeUnderneath == Heightmap.Biome.BlackForest || (WorldGenerator.instance != null && ((biomeUnderneath == Heightmap.Biome.Meadows && WorldGenerator.InForest(position)) || (biomeUnderneath == Heightmap.Biome.Plains && WorldGenerator.GetForestFactor(position) < .8f)));
        Visibility visibility = Evaluate(light, RenderSettings.fogDensity, mist, snowstorm, height, biomeUnderneath, forested);
        if (showFactors.Value) factorsText = $"Base {radius:F0} m · light {visibility.Light:+0.00;-0.00;0} · weather {visibility.Weather:+0.00;-0.00;0}\nAltitude {visibility.Elevation:+0.00;-0.00;0} · terrain {visibility.Terrain:+0.00;-0.00;0}";
        return Clamp(radius * visibility.Multiplier);

        static float Brightness(Color color) => new Vector3(color.r, color.g, color.b).magnitude;
    }

    /// <summary>
    /// Using Min and Max lets swapped bounds still work. A minimum of 500 with a maximum of 100
    /// clamps to the range 100 to 500.
    /// </summary>
    private static float Clamp(float radius)
    {
        float low = Read(minimum), high = Read(maximum);
        return Mathf.Clamp(radius, Mathf.Min(low, high), Mathf.Max(low, high));
    }

    private sealed class Overlay : MonoBehaviour
    {
        /// <summary>
        /// The factors box is taller and wider because it adds two lines under the radius line.
        /// Both boxes are anchored near the bottom-left of the screen.
        /// </summary>
        private void OnGUI()
        {
            if (!Active || !Player.m_localPlayer || radiusText == null || (!showRadius.Value && !showFactors.Value)) return;
            if (showFactors.Value && factorsText != null) GUI.Box(new Rect(18f, Screen.height - 104, 430f, 76f), radiusText + "\n" + factorsText);
            else GUI.Box(new Rect(18f, Screen.height - 66, 170f, 34f), radiusText);
        }
    }
}
