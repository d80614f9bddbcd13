/*
 * Adds six crafting carts and a cart upgrade tool to the hammer's build pieces, and patches the
 * game so the carts behave as crafting stations. Each cart is cloned from the stock Cart prefab.
 * It gets a CraftingStation copied from a stock station, a trigger box that forwards use to that
 * station, a cargo label sign, and upgrade levels taken from the station's extension pieces.
 * Registration runs from both ObjectDB and ZNetScene startup and needs both instances.
 * Registration and the sign patch are both skipped while the plugin named in LegacyPlugin is
 * loaded. Other patches steer hovering between bench and cargo, count upgrades as extensions, stop
 * crafting at an unusable cart, and turn repairs made with the upgrade tool into upgrades.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.AlriRio;

internal static class CraftingCarts
{
    /// <summary>
    /// Plugin GUID compared case-insensitively against the loaded plugins.
    /// </summary>
    private const string LegacyPlugin = "Azumatt.CraftyCarts";
    private const string UpgradeId = "piece_upgradecart";
    private static readonly Piece.Requirement[] NoRequirements = Array.Empty<Piece.Requirement>();
    private static IModHost host;
    /// <summary>
    /// Parent of every cloned prefab, created once in Register.
    /// </summary>
    private static Transform prefabs;
    private static GameObject upgradeTool;
    /// <summary>
    /// Each entry holds an id, a display name, the stock station prefab, a build range, and a piece
    /// cost as Item:Amount pairs. These are followed by the stock extension pieces that become the
    /// cart's upgrades, in order.
    /// </summary>
    private static readonly Design[] Designs =
    {
        new("workbench_cart", "Workbench Cart", "piece_workbench", 20, "Wood:10",
            "piece_workbench_ext1", "piece_workbench_ext2", "piece_workbench_ext3", "piece_workbench_ext4"),
        new("forge_cart", "Forge Cart", "forge", 10, "Stone:4,Coal:4,Wood:10,Copper:6",
            "forge_ext1", "forge_ext2", "forge_ext3", "forge_ext4", "forge_ext5", "forge_ext6"),
        new("stone_cart", "Stonecutter Cart", "piece_stonecutter", 20, "Wood:10,Copper:2,Stone:4"),
        new("cauldron_cart", "Cauldron Cart", "piece_cauldron", 15, "Tin:10,Wood:10",
            "cauldron_ext1_spice", "cauldron_ext3_butchertable", "cauldron_ext4_pots", "cauldron_ext5_mortarandpestle",
            "cauldron_ext6_rollingpins"),
        new("artisan_cart", "Artisan Table Cart", "piece_artisanstation", 40, "Wood:10,DragonTear:2", "artisan_ext1"),
        new("blackforge_cart", "Black Forge Cart", "blackforge", 20, "BlackMarble:10,YggdrasilWood:10,BlackCore:5",
            "blackforge_ext1", "blackforge_ext2_vise", "blackforge_ext3_metalcutter", "blackforge_ext4_gemcutter")
    };

    internal static void Apply(Harmony harmony, IModHost modHost)
    {
        host = modHost;
        // Register runs after both ObjectDB setup paths and after ZNetScene.Awake, and returns
        // early until both the scene's Cart prefab and the hammer's piece list are available.
        Patch(typeof(ObjectDB), "Awake", postfix: "Register");
        Patch(typeof(ObjectDB), "CopyOtherDB", postfix: "Register");
        Patch(typeof(ZNetScene), "Awake", postfix: "RegisterScene");
        Patch(typeof(Vagon), "AttachTo", postfix: "CartHitched");
        // Unhitching is a prefix, so IsAttached is checked before Detach runs.
        Patch(typeof(Vagon), "Detach", prefix: "CartUnhitched");
        Patch(typeof(CraftingStation), "GetExtentionCount", postfix: "CountCartUpgrades");
        Patch(typeof(InventoryGui), "DoCrafting", prefix: "RequireLiveCraftingCart");
        CraftingCartCargo.Apply(harmony, host);
        Patch(typeof(Player), "FindHoverObject", postfix: "SelectCartCargo");
        Patch(typeof(Player), "UpdateWearNTearHover", postfix: "ShowUpgradeCost");
        Patch(typeof(Player), "Repair", prefix: "UpgradeSelectedCart");
        if (!LegacyActive())
        {
            harmony.Patch(AccessTools.Method(typeof(Sign), "Awake"),
                transpiler: new HarmonyMethod(typeof(CraftingCarts), nameof(UseCartViewForSign)));
        }

        // Postfixes get Priority.Last so they run after other postfixes on the same method;
        // prefixes keep the default priority.
        void Patch(Type type, string method, string prefix = null, string postfix = null)
        {
            harmony.Patch(AccessTools.Method(type, method),
                prefix: prefix == null ? null : new HarmonyMethod(typeof(CraftingCarts), prefix),
                postfix: postfix == null ? null : new HarmonyMethod(typeof(CraftingCarts), postfix) { priority = Priority.Last });
        }
    }

    /// <summary>
    /// When the hover is the cart, its cargo, or a part of the cart with no Hoverable of its own,
    /// the camera ray decides. A bench hit within 50 m that is also within the player's interact
    /// distance selects the bench. Anything else selects the cargo.
    /// </summary>
    private static void SelectCartCargo(Player __instance, ref GameObject hover)
    {
        if (hover == null) return;
        var cart = hover.GetComponentInParent<MobileCraftingCart>();
        if (cart == null) return;
        var cargo = cart.Cargo.gameObject;
        if (hover != cart.gameObject && hover != cargo && hover.GetComponent<Hoverable>() != null) return;
        var camera = GameCamera.instance.transform;
        var ray = new Ray(camera.position, camera.forward);
        var bench = cart.BenchTarget;
        if (bench.Raycast(ray, out var hit, 50f) &&
            Vector3.Distance(__instance.GetEyePoint(), hit.point) < __instance.m_maxInteractDistance)
            hover = bench.gameObject;
        else
            hover = cargo;
    }

    private static void RegisterScene()
    {
        if (ObjectDB.instance != null) Register(ObjectDB.instance);
    }

    /// <summary>
    /// Plays the hitch cue only for crafting carts attached to the local player; unhitching mirrors
    /// this.
    /// </summary>
    private static void CartHitched(Vagon __instance)
    {
        if (__instance.GetComponent<MobileCraftingCart>() && Player.m_localPlayer &&
            __instance.IsAttached(Player.m_localPlayer))
            VehicleUse.HitchCue(__instance, true);
    }

    private static void CartUnhitched(Vagon __instance)
    {
        if (__instance.GetComponent<MobileCraftingCart>() && Player.m_localPlayer &&
            __instance.IsAttached(Player.m_localPlayer))
            VehicleUse.HitchCue(__instance, false);
    }

    /// <summary>
    /// Can run several times. The cached Design.Prefab and the checks in AddPiece keep repeats from
    /// building or adding anything twice.
    /// </summary>
    private static void Register(ObjectDB __instance)
    {
        if (LegacyActive()) return;
        var scene = ZNetScene.instance;
        var pieces = __instance.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()
            ?.m_itemData.m_shared.m_buildPieces?.m_pieces;
        var chassis = scene?.GetPrefab("Cart");
        if (chassis == null || pieces == null) return;

        if (prefabs == null)
        {
            // The holder is inactive and kept across scene loads, so the clones under it stay
            // inactive templates for later registrations.
            var holder = new GameObject("Gunnr crafting cart prefabs");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            prefabs = holder.transform;
        }
        foreach (var design in Designs)
        {
            var stock = scene.GetPrefab(design.Station);
            // A design whose station prefab is missing or has no CraftingStation is skipped, and
            // that cart is not added.
            if (stock?.GetComponentInChildren<CraftingStation>(true) == null) continue;
            design.Prefab ??= Build(__instance, scene, chassis, stock, design);
            AddPiece(design.Prefab);
        }
        if (upgradeTool == null)
        {
            // The tool is a clone of the first hammer piece marked as a repair piece, renamed to
            // UpgradeId so the Player patches recognize it. Its cost starts empty, and
            // ShowUpgradeCost fills it for the hovered cart.
            var template = pieces.Find(piece => piece != null && piece.GetComponent<Piece>().m_repairPiece);
            if (template != null)
            {
                upgradeTool = UnityEngine.Object.Instantiate(template, prefabs, false);
                upgradeTool.name = UpgradeId;
                var info = upgradeTool.GetComponent<Piece>();
                info.m_name = "Upgrade Cart";
                info.m_description = "Aim at a crafting cart with the hammer to see and install its next upgrade.";
                info.m_icon = Files.PrefabIcon(host, UpgradeId, info.m_icon);
                info.m_category = Piece.PieceCategory.Crafting;
                info.m_resources = NoRequirements;
            }
        }
        void AddPiece(GameObject prefab)
        {
            if (!pieces.Contains(prefab)) pieces.Add(prefab);
            // Adds the prefab to the scene only when its name doesn't already map to this exact
            // object.
            if (scene.GetPrefab(prefab.name) != prefab) host.AddPrefabs(scene, new[] { prefab });
        }
        if (upgradeTool != null) AddPiece(upgradeTool);
    }

    /// <summary>
    /// Clones the chassis and builds a station cart on it. This covers the piece data and cost, the
    /// wagon and cargo names, the rack model, a copied CraftingStation, the bench control and the
    /// upgrade list registered under the design id.
    /// </summary>
    private static GameObject Build(ObjectDB db, ZNetScene scene, GameObject chassis, GameObject stock, Design design)
    {
        var prefab = UnityEngine.Object.Instantiate(chassis, prefabs, false);
        prefab.name = design.Id;
        var info = prefab.GetComponent<Piece>();
        var stockInfo = stock.GetComponent<Piece>();
        info.m_name = design.Name;
        info.m_description = design.Id switch
        {
            "workbench_cart" => "Craft and repair workbench gear at camp or on the road.",
            "forge_cart" => "A portable forge for crafting and repairing metal gear.",
            "stone_cart" => "Cut stone and build stone pieces within reach of the cart.",
            "cauldron_cart" => "A travel cauldron with its own cooking station.",
            "artisan_cart" => "Supports Artisan Table crafting and buildings within reach of the cart.",
            _ => "A portable Black Forge for crafting and repairing late-game gear.",
        };
        info.m_description += "\nPark to use its station. Carries 18 inventory slots.";
        info.m_category = Piece.PieceCategory.Crafting;
        info.m_craftingStation = null;
        info.m_icon = Files.PrefabIcon(host, design.Id, stockInfo.m_icon);
        info.m_placeEffect = stockInfo.m_placeEffect;
        // Cost strings parse as comma-separated Item:Amount pairs; "Wood:10,Copper:2" gives 10
        // Wood and 2 Copper, both recoverable.
        info.m_resources = Array.ConvertAll(design.Cost.Split(','), recipe =>
        {
            var fields = recipe.Split(':');
            return new Piece.Requirement
            {
                m_resItem = db.GetItemPrefab(fields[0]).GetComponent<ItemDrop>(),
                m_amount = int.Parse(fields[1], System.Globalization.CultureInfo.InvariantCulture),
                m_recover = true,
            };
        });

        var wagon = prefab.GetComponent<Vagon>();
        wagon.m_name = design.Name;
        TowBalance.BalanceStockChassis(wagon);
        wagon.m_container.m_name = design.Name + " Cargo";
        wagon.m_container.m_checkGuardStone = true;
        // Disables every renderer under the chassis' load visuals; the objects themselves stay.
        foreach (var load in wagon.m_loadVis)
            if (load.m_gameobject != null)
                foreach (var renderer in load.m_gameobject.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
        GroundedHitch.AddHandle(wagon);

        var rack = CraftingCartArt.Build(db, wagon, stock, out var bench);
        AddLabel(scene.GetPrefab("sign"), rack);
        var original = stock.GetComponentInChildren<CraftingStation>(true);
        // The station is added fresh on the cart root and copies only the listed fields. It needs
        // no roof or fire, has a use distance of 2.6, and uses the design's build range.
        var station = prefab.AddComponent<CraftingStation>();
        station.m_name = original.m_name;
        station.m_icon = original.m_icon;
        station.m_showBasicRecipies = original.m_showBasicRecipies;
        station.m_hasCraftTab = original.m_hasCraftTab;
        station.m_canRepair = original.m_canRepair;
        station.m_upgrader = original.m_upgrader;
        station.m_useAnimation = original.m_useAnimation;
        station.m_craftingSkill = original.m_craftingSkill;
        station.m_craftRequireRoof = station.m_craftRequireFire = false;
        station.m_useDistance = 2.6f;
        station.m_rangeBuild = design.Range;
        station.m_craftItemEffects = original.m_craftItemEffects;
        station.m_craftItemDoneEffects = original.m_craftItemDoneEffects;
        station.m_repairItemDoneEffects = original.m_repairItemDoneEffects;
        station.m_craftItemDoneFailEffects = original.m_craftItemDoneFailEffects;
        // The area marker is cloned under the rack.
        if (original.m_areaMarker != null)
            station.m_areaMarker = UnityEngine.Object.Instantiate(original.m_areaMarker, rack, false);
        AddBenchControl(rack, bench);
        // Upgrade n takes its cost from extension n. A missing extension prefab gives a null cost
        // and no model for that level.
        var upgrades = new MobileCraftingCart.Upgrade[design.Extensions.Length];
        for (int n = 0; n < upgrades.Length; n++)
        {
            var source = scene.GetPrefab(design.Extensions[n]);
            var cost = source?.GetComponent<Piece>()?.m_resources;
            var model = cost == null ? null : CraftingCartArt.Upgrade(rack, source, n, upgrades.Length);
            upgrades[n] = new MobileCraftingCart.Upgrade(cost, model?.name);
        }
        // The upgrade list is registered under the design id before the MobileCraftingCart
        // component is added to the prefab.
        MobileCraftingCart.Register(design.Id, upgrades);
        prefab.AddComponent<MobileCraftingCart>();
        return prefab;
    }

    /// <summary>
    /// Builds a trigger box over the bench meshes in rack space. The bounds start as a point at a
    /// fixed offset and grow to include every mesh's bounds.
    /// </summary>
    private static void AddBenchControl(Transform rack, Transform bench)
    {
        var local = new Bounds(new Vector3(0.025f, 0.9f, -0.09f), Vector3.zero);
        foreach (var filter in bench.GetComponentsInChildren<MeshFilter>())
        {
            var mesh = filter.sharedMesh.bounds;
            var toRack = rack.worldToLocalMatrix * filter.transform.localToWorldMatrix;
            // Bits 0, 1 and 2 of n choose min or max on x, y and z, covering all eight corners; n
            // = 5 gives (max.x, min.y, max.z).
            for (int n = 0; n < 8; n++)
            {
                local.Encapsulate(toRack.MultiplyPoint3x4(new Vector3((n & 1) == 0 ? mesh.min.x : mesh.max.x,
                    (n & 2) == 0 ? mesh.min.y : mesh.max.y, (n & 4) == 0 ? mesh.min.z : mesh.max.z)));
            }
        }
        var interaction = WagonModel.Child(rack, "Crafting bench interaction", local.center + Vector3.up * 0.03f);
        // The box sits on the piece layer and is padded by 6 cm per axis. CartWorkstationControl
        // forwards hover and use to the cart's station.
        interaction.gameObject.layer = LayerMask.NameToLayer("piece");
        var collider = interaction.gameObject.AddComponent<BoxCollider>();
        collider.size = local.size + new Vector3(0.06f, 0.06f, 0.06f);
        collider.isTrigger = true;
        interaction.gameObject.AddComponent<CartWorkstationControl>();
    }

    /// <summary>
    /// Clones the stock sign under the rack and strips every root component except its transform,
    /// sign, renderers, mesh filters and colliders. Any network view on it is removed, so
    /// Sign.Awake is redirected to the cart's view.
    /// </summary>
    private static void AddLabel(GameObject stock, Transform art)
    {
        if (stock?.GetComponent<Sign>() == null) return;
        var label = UnityEngine.Object.Instantiate(stock, art, false);
        label.name = "Cart cargo label";
        label.transform.localPosition = new Vector3(0f, 0.88f, 0.8f);
        label.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
        label.transform.localScale = Vector3.one * 0.6f;
        foreach (var component in label.GetComponents<Component>())
            if (component is not Transform and not Sign and not Renderer and not MeshFilter and not Collider)
                UnityEngine.Object.DestroyImmediate(component);
        foreach (var collider in label.GetComponentsInChildren<Collider>(true))
        {
            // Mesh colliders are set convex before becoming triggers, since Unity does not support
            // non-convex mesh triggers.
            if (collider is MeshCollider mesh) mesh.convex = true;
            collider.isTrigger = true;
        }
        var sign = label.GetComponent<Sign>();
        sign.m_name = "Cargo Label";
        sign.m_defaultText = "";
    }

    /// <summary>
    /// Rewrites Sign.Awake so each GetComponent&lt;ZNetView&gt;() call becomes a call to
    /// FindSignView. The static method takes the same Sign from the stack that the instance call
    /// used.
    /// </summary>
    private static IEnumerable<CodeInstruction> UseCartViewForSign(IEnumerable<CodeInstruction> instructions)
    {
        var native = AccessTools.Method(typeof(Component), nameof(Component.GetComponent), Type.EmptyTypes, new[] { typeof(ZNetView) });
        var resolve = AccessTools.Method(typeof(CraftingCarts), nameof(FindSignView));
        foreach (var instruction in instructions)
        {
            if (instruction.Calls(native))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = resolve;
            }
            yield return instruction;
        }
    }

    /// <summary>
    /// Prefers the sign's own view and falls back to the enclosing crafting cart's view, so the
    /// cargo label works through the cart's network object.
    /// </summary>
    private static ZNetView FindSignView(Sign sign)
    {
        var view = sign.GetComponent<ZNetView>();
        return view != null ? view : sign.GetComponentInParent<MobileCraftingCart>()?.GetComponent<ZNetView>();
    }

    private static bool LegacyActive()
    {
        foreach (var plugin in Chainloader.PluginInfos.Keys)
            if (string.Equals(plugin, LegacyPlugin, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// The reference-null check lets crafting proceed when there is no station, while a destroyed
    /// station (Unity's == null) stops it. A cart station must also have a valid view, be within
    /// use distance and pass CheckUsable, or the craft is skipped.
    /// </summary>
    private static bool RequireLiveCraftingCart(Player player)
    {
        var station = player.GetCurrentCraftingStation();
        if (station is null) return true;
        if (station == null) return false;
        return station.GetComponent<MobileCraftingCart>() == null ||
            (station.GetComponent<ZNetView>().IsValid() && station.InUseDistance(player) &&
                station.CheckUsable(player, false));
    }

    /// <summary>
    /// Installed upgrades count as extensions: level 1 adds nothing, and level 3 adds 2 to the
    /// stock count.
    /// </summary>
    private static void CountCartUpgrades(CraftingStation __instance, ref int __result)
    {
        var cart = __instance.GetComponentInParent<MobileCraftingCart>();
        if (cart != null) __result += cart.Level - 1;
    }

    private static bool IsUpgradePiece(Piece piece) =>
        piece != null && Utils.GetPrefabName(piece.gameObject) == UpgradeId;

    /// <summary>
    /// While the upgrade tool is selected, its cost becomes the hovered cart's next upgrade cost.
    /// When nothing upgradeable is hovered, the cost is empty.
    /// </summary>
    private static void ShowUpgradeCost(Player __instance)
    {
        var piece = __instance.GetSelectedPiece();
        if (!IsUpgradePiece(piece)) return;
        piece.m_resources = __instance.GetHoveringPiece()?.GetComponent<MobileCraftingCart>()?.NextCost
            ?? NoRequirements;
    }

    /// <summary>
    /// With the upgrade tool, the original repair never runs. The hovered cart upgrades only if the
    /// player has access at its position.
    /// </summary>
    private static bool UpgradeSelectedCart(Player __instance, Piece repairPiece)
    {
        if (!IsUpgradePiece(repairPiece)) return true;
        var cart = __instance.GetHoveringPiece()?.GetComponent<MobileCraftingCart>();
        if (cart != null && PrivateArea.CheckAccess(cart.transform.position, 0f, true, false))
            cart.TryUpgrade(__instance);
        return false;
    }

    /// <summary>
    /// One cart type; Prefab caches its built template so later registrations reuse it.
    /// </summary>
    private sealed class Design
    {
        internal readonly string Id, Name, Station, Cost;
        internal readonly float Range;
        internal readonly string[] Extensions;
        internal GameObject Prefab;
        public Design(string id, string name, string station, float range, string cost, params string[] extensions)
        {
            Id = id; Name = name; Station = station; Cost = cost; Range = range; Extensions = extensions;
        }
    }
}

/// <summary>
/// Lets the bench trigger box act as the station. The parent CraftingStation is found once in
/// Awake, and every hover and interact call is passed to it.
/// </summary>
internal sealed class CartWorkstationControl : MonoBehaviour, Hoverable, Interactable
{
    private CraftingStation station;
    private void Awake() => station = GetComponentInParent<CraftingStation>();
    public string GetHoverText() => station.GetHoverText();
    public string GetHoverName() => station.GetHoverName();
    public float GetHoverOffset() => station.GetHoverOffset();
    public bool Interact(Humanoid user, bool hold, bool alt) => station.Interact(user, hold, alt);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => station.UseItem(user, item);
}
