/*
 * Shows, on a storage piece's door plaques, the icon of the item with the largest total stack in
 * its container. BindInventory hooks Refresh to the inventory's change event at Start and again on
 * each later re-enable. OnDisable unhooks it and cancels any pending retry. Refresh totals stacks
 * per item, picks the winner, and sizes and centres its sprite on both the closed and open
 * renderers. If the winner has no icon yet, a placeholder is shown and a retry runs after two
 * seconds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Solrenia.AlriRio;

internal sealed class StorageItemLabel : MonoBehaviour
{
    /// <summary>
    /// Assigned on the prefab by Attach. SerializeField makes instantiated copies keep the
    /// references.
    /// </summary>
    [SerializeField] private SpriteRenderer? facing;
    [SerializeField] private SpriteRenderer? openFacing;
    private Inventory? inventory;
    /// <summary>
    /// OnEnable runs before Start on first activation. This flag makes that first OnEnable skip
    /// binding, so the event is not subscribed twice.
    /// </summary>
    private bool started;
    private readonly Dictionary<string, (int Count, Sprite? Icon)> totals =
        new Dictionary<string, (int Count, Sprite? Icon)>(StringComparer.Ordinal);
    private static Sprite? unknownItem;

    internal static void Attach(GameObject prefab, SpriteRenderer closed, SpriteRenderer open)
    {
        var label = prefab.AddComponent<StorageItemLabel>();
        label.facing = closed;
        label.openFacing = open;
    }

    private void Start()
    {
        started = true;
        BindInventory();
    }

    private void OnEnable()
    {
        if (started) BindInventory();
    }

    private void BindInventory()
    {
        // Headless instances never bind, so the labels stay disabled.
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
        inventory = GetComponent<Container>().GetInventory();
        if (inventory == null) return;
        inventory.m_onChanged += Refresh;
        Refresh();
    }

    private void OnDisable()
    {
        CancelInvoke(nameof(Refresh));
        if (inventory != null) inventory.m_onChanged -= Refresh;
        inventory = null;
    }

    private void Refresh()
    {
        totals.Clear();
        foreach (var item in inventory!.GetAllItems())
        {
            if (item == null || item.m_stack <= 0) continue;
            // Stacks are grouped by drop-prefab name, falling back to the shared item name. Items
            // with neither are ignored.
            var key = item.m_dropPrefab ? Utils.GetPrefabName(item.m_dropPrefab) : item.m_shared?.m_name;
            if (string.IsNullOrEmpty(key)) continue;
            var icon = ResolveIcon(item, key!);
            if (totals.TryGetValue(key!, out var value))
                totals[key!] = (value.Count + item.m_stack, value.Icon ? value.Icon : icon);
            else
                totals.Add(key!, (item.m_stack, icon));
        }
        string? dominant = null;
        var count = 0;
        Sprite? dominantIcon = null;
        foreach (var entry in totals)
        {
            // The higher count wins. On a tie, the ordinally smaller key wins. Example: Wood 30
            // and Stone 30 gives Stone.
            if (entry.Value.Count < count || (entry.Value.Count == count &&
                string.CompareOrdinal(entry.Key, dominant) >= 0)) continue;
            dominant = entry.Key;
            count = entry.Value.Count;
            dominantIcon = entry.Value.Icon;
        }
        // Any earlier retry is cancelled, so at most one is ever pending.
        CancelInvoke(nameof(Refresh));
        if (dominant != null && !dominantIcon)
        {
            dominantIcon = UnknownItemIcon();
            Invoke(nameof(Refresh), 2f);
        }
        facing!.sprite = openFacing!.sprite = dominantIcon;
        facing!.enabled = openFacing!.enabled = dominantIcon;
        if (!dominantIcon) return;
        var bounds = dominantIcon!.bounds;
        // Scales the sprite so its longer side is 0.37. The offset then centres it on the mount
        // whatever its pivot. Example: a 1.28-wide sprite gets a scale of about 0.289.
        var scale = 0.37f / Mathf.Max(bounds.size.x, bounds.size.y);
        var center = new Vector3(bounds.center.x, bounds.center.y, 0f);
        facing.transform.localScale = openFacing.transform.localScale = Vector3.one * scale;
        facing.transform.localPosition = openFacing.transform.localPosition = -center * scale;
    }

    /// <summary>
    /// Tries the item's own icons first. Otherwise it takes the prefab from ObjectDB by key, or the
    /// item's drop prefab if ObjectDB is absent, and tries that prefab's icons.
    /// </summary>
    private static Sprite? ResolveIcon(ItemDrop.ItemData item, string key)
    {
        var icon = ChooseIcon(item.m_shared?.m_icons, item.m_variant);
        if (icon) return icon;
        var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(key) : item.m_dropPrefab;
        if (!prefab || !prefab.TryGetComponent(out ItemDrop drop)) return null;
        return ChooseIcon(drop.m_itemData.m_shared?.m_icons, item.m_variant);
    }

    private static Sprite? ChooseIcon(Sprite[]? icons, int variant)
    {
        if (icons == null) return null;
        // The unsigned cast rejects negative and too-large variants in one test. Failing that, the
        // first non-null icon is used.
        if ((uint)variant < (uint)icons.Length && icons[variant]) return icons[variant];
        foreach (var icon in icons) if (icon) return icon;
        return null;
    }

    /// <summary>
    /// Built once and cached in a static field. Each '#' cell of the pattern becomes an ink pixel,
    /// and every other pixel stays transparent.
    /// </summary>
    private static Sprite UnknownItemIcon()
    {
        if (unknownItem) return unknownItem;
        string[] rows = {
            ".###.",
            "##.##",
            "...##",
            "..##.",
            "..#..",
            ".....",
            "..#.."
        };
        var texture = new Texture2D(9, 9, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Point
        };
        var pixels = new Color32[81];
        var ink = new Color32(221, 185, 129, 255);
        for (var y = 0; y < rows.Length; ++y)
            for (var x = 0; x < rows[y].Length; ++x)
                if (rows[y][x] == '#') pixels[(rows.Length - y) * 9 + x + 2] = ink;
        texture.SetPixels32(pixels);
        texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        return unknownItem = Sprite.Create(texture, new Rect(0, 0, 9, 9), Vector2.one * 0.5f);
    }
}
