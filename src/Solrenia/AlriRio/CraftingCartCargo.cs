/*
 * Rewrites the stored cargo of crafting carts once per cart so every item fits the container's
 * current grid. Harmony prefixes on the container's Load and request RPCs run Normalize first.
 * Prefixes on the open, stack and take-all responses normalize the cargo and reload the inventory
 * when access is granted. Items outside the grid or on an already taken cell move to free cells,
 * and any that still don't fit go into recovery crates spawned beside the wagon. A bool on the ZDO
 * marks a cart as done, and only the owner rewrites the data.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.AlriRio;

internal static class CraftingCartCargo
{
    /// <summary>
    /// ZDO key whose bool is set once the cart's saved items fit the current grid; it is checked
    /// before any rewrite.
    /// </summary>
    private static readonly int StockCargoLayout = "gunnr_cart_stock_cargo".GetStableHashCode();
    private static BepInEx.Logging.ManualLogSource log;
    /// <summary>
    /// Delegates bound to the container's non-public Save and Load, resolved once in Apply and used
    /// to persist crates and reload cargo.
    /// </summary>
    private static Action<Container> save;
    private static Func<Container, bool> load;

    internal static void Apply(Harmony harmony, IModHost host)
    {
        log = host.Log;
        save = AccessTools.MethodDelegate<Action<Container>>(AccessTools.Method(typeof(Container), "Save"));
        load = AccessTools.MethodDelegate<Func<Container, bool>>(AccessTools.Method(typeof(Container), "Load"));

        // Priority.First runs the rewrite before other prefixes on the same methods.
        var normalize = new HarmonyMethod(typeof(CraftingCartCargo), nameof(Normalize)) { priority = Priority.First };
        foreach (string method in new[] { "Load", "RPC_RequestOpen", "RPC_RequestStack", "RPC_RequestTakeAll" })
            harmony.Patch(AccessTools.Method(typeof(Container), method), prefix: normalize);
        var grant = new HarmonyMethod(typeof(CraftingCartCargo), nameof(LoadGrantedCargo)) { priority = Priority.First };
        foreach (string response in new[] { "RPC_OpenResponse", "RPC_StackResponse", "RPC_TakeAllResponse" })
            harmony.Patch(AccessTools.Method(typeof(Container), response), prefix: grant);
    }

    /// <summary>
    /// Returns false to skip the patched method while the cart's data is not yet in grid layout or
    /// can't be rewritten. Returns true when the container is not a crafting cart's cargo, is
    /// already flagged, or has just been rewritten.
    /// </summary>
    private static bool Normalize(Container __instance, ZNetView ___m_nview)
    {
        var view = ___m_nview;
        var wagon = FindCraftingWagon(__instance, view);
        if (wagon == null)
            return true;
        var zdo = view.GetZDO();
        if (zdo.GetBool(StockCargoLayout))
            return true;
        // Non-owners are held off until the owner writes the flag, because only the owner changes
        // the ZDO.
        if (!view.IsOwner())
            return false;

        byte[] bytes = zdo.GetByteArray(ZDOVars.s_items);
        if (bytes is not { Length: > 0 })
        {
            zdo.Set(StockCargoLayout, true);
            return true;
        }

        int width = __instance.m_width, height = __instance.m_height;
        // The scratch inventory is at least 8 by 30, so items saved at positions outside a smaller
        // current grid still load.
        var source = new Inventory("Old crafting cart cargo", null, Mathf.Max(8, width), Mathf.Max(30, height));
        var package = new ZPackage(bytes);
        // Reads the item count from the header: a leading int of 108 or more means the count
        // follows as a ushort, otherwise as an int. On a count mismatch after loading, nothing is
        // written, so items dropped during the load are not lost from the ZDO.
        int expected = package.ReadInt() >= 108 ? package.ReadUShort() : package.ReadInt();
        source.Load(new ZPackage(bytes));
        if (source.NrOfItems() != expected)
            return false;

        var cargoSide = new Inventory(__instance.m_name, __instance.m_bkg, width, height);
        var overflow = new List<ItemDrop.ItemData>();
        // Occupancy is row-major with index y * width + x; with width 6, the item at (2,1) takes
        // index 8. The first item at a cell keeps it, and later items at that cell go to overflow.
        var occupied = new bool[width * height];
        foreach (var item in source.GetAllItems())
        {
            var pos = item.m_gridPos;
            if (pos.x < 0 || pos.x >= width || pos.y < 0 || pos.y >= height || occupied[pos.y * width + pos.x])
                overflow.Add(item);
            else
            {
                occupied[pos.y * width + pos.x] = true;
                cargoSide.GetAllItems().Add(item);
            }
        }

        var recoveries = new List<ItemDrop.ItemData>();
        int cell = 0;
        foreach (var item in overflow)
        {
            while (cell < occupied.Length && occupied[cell]) cell++;
            if (cell == occupied.Length) recoveries.Add(item);
            else
            {
                item.m_gridPos = new Vector2i(cell % width, cell / width);
                cargoSide.GetAllItems().Add(item);
                cell++;
            }
        }

        var normalized = new ZPackage();
        cargoSide.Save(normalized);
        // Crates are placed before the ZDO is rewritten. If they can't be made, the old data stays
        // and the call is skipped, so overflow items are neither dropped nor duplicated.
        if (recoveries.Count > 0 && !PlaceRecoveryCrates(__instance, wagon.transform, recoveries))
            return false;
        zdo.Set(ZDOVars.s_items, normalized.GetArray());
        zdo.Set(StockCargoLayout, true);
        return true;
    }

    /// <summary>
    /// When access to a crafting cart is granted, normalizes first, then reloads the inventory from
    /// the rewritten ZDO so the opened container shows the new layout. A failed normalize skips the
    /// response.
    /// </summary>
    private static bool LoadGrantedCargo(Container __instance, ZNetView ___m_nview, bool granted)
    {
        if (!granted || FindCraftingWagon(__instance, ___m_nview) == null)
            return true;
        if (!Normalize(__instance, ___m_nview))
            return false;
        load(__instance);
        return true;
    }

    /// <summary>
    /// Returns the wagon only when the view belongs to a MobileCraftingCart and this container is
    /// that wagon's cargo, leaving any other container on the object untouched.
    /// </summary>
    private static Vagon FindCraftingWagon(Container cargo, ZNetView view)
    {
        if (view == null || !view.IsValid() || view.GetComponent<MobileCraftingCart>() == null)
            return null;
        var wagon = view.GetComponent<Vagon>();
        return wagon != null && wagon.m_container == cargo ? wagon : null;
    }

    private static bool PlaceRecoveryCrates(Container cargo, Transform wagon, List<ItemDrop.ItemData> overflow)
    {
        // Uses the container's destroyed-loot prefab or else the scene's CargoCrate prefab, and
        // needs both a Container and a ZNetView on it.
        var prefab = cargo.m_destroyedLootPrefab ?? ZNetScene.instance.GetPrefab("CargoCrate");
        var template = prefab?.GetComponent<Container>();
        if (template == null || prefab.GetComponent<ZNetView>() == null)
            return false;
        int perCrate = template.m_width * template.m_height;
        if (perCrate <= 0)
            return false;

        var crates = new List<Container>();
        // Ceiling division: 25 items with 12 slots per crate need (25 + 11) / 12 = 3 crates.
        int needed = (overflow.Count + perCrate - 1) / perCrate;
        for (int n = 0; n < needed; n++)
        {
            // Crates alternate 2 m to the wagon's right and left, and each pair steps 1.25 m
            // forward: n = 2 lands on the right at 1.25 m, and n = 3 on the left at 1.25 m.
            int side = n % 2 == 0 ? 1 : -1;
            var outward = Vector3.ProjectOnPlane(wagon.right, Vector3.up).normalized;
            var along = Vector3.ProjectOnPlane(wagon.forward, Vector3.up).normalized;
            var at = wagon.position + outward * (2f * side) + along * ((n / 2) * 1.25f) + Vector3.up * 0.35f;
            var crate = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<Container>();
            crates.Add(crate);
            // If any crate lacks an inventory or a valid view, every crate made so far is removed
            // and the call reports failure. Networked crates go through their ZNetView, and the
            // others are destroyed as plain objects.
            if (crate.GetInventory() == null || !crate.GetComponent<ZNetView>().IsValid())
            {
                foreach (var created in crates)
                {
                    if (created.GetComponent<ZNetView>().IsValid())
                        created.GetComponent<ZNetView>().Destroy();
                    else
                        UnityEngine.Object.Destroy(created.gameObject);
                }
                return false;
            }
        }

        for (int n = 0; n < overflow.Count; n++)
        {
            var item = overflow[n];
            // Items fill crates in order: with 12 slots per crate and width 4, item 13 goes to
            // crate 1, slot 1, at grid (1,0).
            int slot = n % perCrate;
            item.m_gridPos = new Vector2i(slot % template.m_width, slot / template.m_width);
            crates[n / perCrate].GetInventory().GetAllItems().Add(item);
        }
        // Saving writes each crate's new items to its ZDO.
        foreach (var crate in crates)
            save(crate);
        log.LogInfo($"Moved {overflow.Count} excess crafting cart stacks into {crates.Count} recovery crates.");
        return true;
    }
}
