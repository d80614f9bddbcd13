/*
 * Draws a row of extra hotbar-style slots beside the food and health display, one per Extras
 * shortcut, cloned from the vanilla hotkey bar's element prefab. A Harmony postfix on
 * HotkeyBar.UpdateIcons drives it. The postfix hides the row when the feature, its HUD option or a
 * living player is missing; otherwise it finds the row by name under the food bar's parent, or
 * builds it, then positions it and calls Refresh. Refresh shows only slots whose shortcut has a
 * main key and passes each the item from SpecialSlots.Quick. Slot caches its child widgets and
 * rewrites the key label and stack text only when they change.
 */
namespace ValreFen;

using System;
using UnityEngine;
using BepInEx.Configuration;
using UnityEngine.UI;

internal sealed class QuickSlotHud : MonoBehaviour
{
    /// <summary>
    /// Slots are spaced by the bar's own element spacing, so slot 2 sits at x = 2 × m_elementSpace
    /// before the row's 0.7 scale.
    /// </summary>
    private static QuickSlotHud Build(HotkeyBar bar, Transform parent)
    {
        var root = new GameObject(RowName, typeof(RectTransform), typeof(CanvasGroup));
        root.transform.SetParent(parent, false);
        root.transform.localScale = Vector3.one * 0.7f;
        // Not blocking raycasts keeps the row from catching clicks meant for the HUD or world.
        root.GetComponent<CanvasGroup>().blocksRaycasts = false;
        var hud = root.AddComponent<QuickSlotHud>();
        hud.slots = new Slot[Extras.ShortcutCount];
        for (var index = 0; index < hud.slots.Length; index++)
        {
            var copy = Instantiate(bar.m_elementPrefab, root.transform);
            copy.name = "Quick slot " + (index + 1);
            copy.transform.localPosition = Vector3.right * (bar.m_elementSpace * index);
            var button = copy.GetComponent<Button>();
            // With no navigation, controller or keyboard UI focus never lands on these slots.
            button.navigation = new() { mode = Navigation.Mode.None };
            if (button.targetGraphic)
            {
                var tint = button.targetGraphic.color;
                // Dims the background to 58% of its alpha; the key label is dimmed to 80% below.
                tint.a *= 0.58f;
                button.targetGraphic.color = tint;
            }
            var key = copy.transform.Find("binding").GetComponent<TMPro.TMP_Text>();
            key.alpha *= 0.8f;
            copy.transform.Find("selected").gameObject.SetActive(false);
            hud.slots[index] = new(copy);
        }
        return hud;
    }

    private void Refresh(Player player)
    {
        var inventory = player.GetInventory();
        for (int index = 0; index < slots.Length; index++)
        {
            var key = Extras.Shortcut(index);
            // A shortcut whose main key is None counts as unbound, and its slot is hidden.
            var bound = !key.MainKey.Equals(KeyCode.None);
            var slot = slots[index];
            // SetActive is called only when visibility actually changes.
            if (slot.Root.activeSelf != bound)
            {
                slot.Root.SetActive(bound);
            }
            if (bound)
            {
                slot.Show(player, key, SpecialSlots.Quick(inventory, index));
            }
        }
    }

    /// <summary>
    /// Needs children named binding, icon, durability, amount, equiped and queued; a missing one
    /// throws when the slot is built.
    /// </summary>
    internal sealed class Slot(GameObject root)
    {
        internal readonly GameObject Root = root;
        private readonly TMPro.TMP_Text binding = root.transform.Find("binding").GetComponent<TMPro.TMP_Text>();
        private readonly Image icon = root.transform.Find("icon").GetComponent<Image>();
        private readonly GuiBar durability = root.transform.Find("durability").GetComponent<GuiBar>();
        private readonly TMPro.TMP_Text amount = root.transform.Find("amount").GetComponent<TMPro.TMP_Text>();
        private readonly GameObject equipped = root.transform.Find("equiped").gameObject;
        private readonly GameObject queued = root.transform.Find("queued").gameObject;
        private KeyboardShortcut bound;
        /// <summary>
        /// Starts at −1 so the first item shown always writes its count.
        /// </summary>
        private int stack = -1;

        internal void Show(Player player, KeyboardShortcut key, ItemDrop.ItemData item)
        {
            // The label text is rebuilt only when the shortcut changes.
            if (!bound.Equals(key))
            {
                bound = key;
                binding.text = key.ToString();
            }
            icon.gameObject.SetActive(item is not null);
            amount.gameObject.SetActive(item is { m_shared.m_maxStackSize: > 1 });
            equipped.SetActive(item is { m_equipped: true });
            queued.SetActive(item is not null && player.IsEquipActionQueued(item));
            // The gauge appears only for items that use durability and are below maximum.
            var itemHasDurability = item is { m_shared.m_useDurability: true } && item.m_durability < item.GetMaxDurability();
            durability.gameObject.SetActive(itemHasDurability);
            // For an empty slot only the visibility flags change; the stale icon stays hidden.
            if (item is null)
            {
                return;
            }
            icon.sprite = item.GetIcon();
            if (stack != item.m_stack)
            {
                stack = item.m_stack;
                amount.text = stack.ToString();
            }
            if (itemHasDurability)
            {
                // Broken gear shows a full gauge painted red.
                durability.SetValue(item.m_durability > 0f ? item.GetDurabilityPercentage() : 1f);
                if (item.m_durability > 0f)
                {
                    durability.ResetColor();
                }
                else
                {
                    durability.SetColor(Color.red);
                }
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(HotkeyBar), "UpdateIcons")]
    internal static class HotbarPatch
    {
        /// <summary>
        /// One buffer is reused for every GetWorldCorners call to avoid allocating each frame.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];

        private static void Postfix(HotkeyBar __instance, Player player)
        {
            // Ignores hotkey bars that are not part of the main Hud.
            if (!Hud.instance || !__instance.transform.IsChildOf(Hud.instance.transform))
            {
                return;
            }
            var foodRow = Hud.instance.m_foodBarRoot;
            if (!foodRow || !foodRow.parent)
            {
                return;
            }
            // The fixed name is the lookup key, so only one row is ever made under this parent.
            var existing = foodRow.parent.Find(RowName);
            var show = Extras.QuickSlots.Value && Extras.ShowQuickSlotsOnHud.Value && player && !player.IsDead();
            if (!show)
            {
                if (existing)
                {
                    existing.gameObject.SetActive(false);
                }
                return;
            }

            // Build runs only the first time; afterwards the stored row is reused.
            var hud = existing ? existing.GetComponent<QuickSlotHud>() : Build(__instance, foodRow.parent);
            hud.gameObject.SetActive(true);
            var basis = Hud.instance;
            var space = foodRow.parent;
            // Match the active food/status extent rather than snapping to empty
            // prefab innards; then mirror vanilla's first-text vertical middle.
            var bounds = new Bounds(space.InverseTransformPoint(foodRow.position), Vector3.zero);
            Include(space, foodRow, ref bounds);
            Include(space, basis.m_healthBarRoot, ref bounds);
            if (basis.m_foodIcon)
            {
                Include(space, basis.m_foodIcon.rectTransform, ref bounds);
            }
            foreach (var icon in basis.m_foodIcons)
            {
                if (icon)
                {
                    Include(space, icon.rectTransform, ref bounds);
                }
            }
            // Used only when there is no health text: 26 units above the bottom of the bounds.
            var middle = bounds.min.y + 26f;
            if (basis.m_healthText)
            {
                var text = basis.m_healthText.rectTransform;
                middle = space.InverseTransformPoint(text.TransformPoint(text.rect.center)).y;
            }
            // Places the row 34 units to the right of the measured right edge.
            hud.transform.localPosition = new(bounds.max.x + 34f, middle, bounds.center.z);
            hud.Refresh(player);
        }

        /// <summary>
        /// Expands the bounds by the element's four world corners, converted into the basis's local
        /// space; a destroyed or null element adds nothing.
        /// </summary>
        private static void Include(Transform basis, RectTransform element, ref Bounds bounds)
        {
            if (!element)
            {
                return;
            }
            element.GetWorldCorners(Corners);
            foreach (var corner in Corners)
            {
                bounds.Encapsulate(basis.InverseTransformPoint(corner));
            }
        }
    }

    private const string RowName = "ZALDAREX Tweaks quick slots";
    private Slot[] slots;
}
