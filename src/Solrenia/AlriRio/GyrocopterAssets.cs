/*
 * Creates the gyrocopter prefab once and registers it as a hammer build piece and a network
 * prefab. Apply installs Harmony postfixes on ObjectDB.Awake, ObjectDB.CopyOtherDB and
 * ZNetScene.Awake that all end in Register. Register needs both ObjectDB and ZNetScene, so
 * whichever hook runs once both exist does the work. The built prefab is cached in a static field,
 * so later calls only re-add it where it is missing. Build assembles physics, networking, piece
 * data, wear, seats and the coal hopper, then the model through GyrocopterArt, and finally wires
 * them into Gyrocopter.Configure.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.AlriRio;

internal static class GyrocopterAssets
{
    internal const string PrefabId = "solrenia_surtling_gyrocopter";
    internal const string DisplayName = "Surtling Gyrocopter";
    /// <summary>
    /// Each item must resolve in ObjectDB before the prefab is built. The same list becomes the
    /// piece's requirements, all recoverable on removal.
    /// </summary>
    private static readonly (string Item, int Amount)[] Recipe =
    {
        ("FineWood", 24), ("Bronze", 18), ("BronzeNails", 12), ("SurtlingCore", 6), ("LeatherScraps", 8)
    };
    private static GameObject prefab;
    private static IModHost host;
    /// <summary>
    /// host is stored first because Register and Build read it later; the same Harmony instance is
    /// passed to GyrocopterStation for its prefixes.
    /// </summary>
    internal static void Apply(string id, IModHost modHost)
    {
        host = modHost;
        var harmony = new Harmony(id);
        void After(Type type, string target, string method)
        {
            // Priority.Last makes these postfixes run after other postfixes on the same methods.
            harmony.Patch(AccessTools.Method(type, target), postfix: new HarmonyMethod(typeof(GyrocopterAssets), method) { priority = Priority.Last });
        }
        After(typeof(ObjectDB), nameof(ObjectDB.Awake), nameof(Register));
        After(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB), nameof(Register));
        After(typeof(ZNetScene), nameof(ZNetScene.Awake), nameof(RegisterScene));
        GyrocopterStation.Apply(harmony);
    }
    /// <summary>
    /// The ZNetScene.Awake postfix has no ObjectDB argument, so it falls back to ObjectDB.instance
    /// and does nothing if none exists yet.
    /// </summary>
    private static void RegisterScene()
    {
        if (ObjectDB.instance != null) Register(ObjectDB.instance);
    }
    private static void Register(ObjectDB __instance)
    {
        ZNetScene scene = ZNetScene.instance;
        // The null-conditional chain yields null when there is no Hammer prefab or its build piece
        // table is null, and the guard below then stops.
        var pieces = __instance.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces
            ?.m_pieces;
        if (scene == null || pieces is null) return;
        var stock = scene.GetPrefab("Cart");
        var kiln = scene.GetPrefab("charcoal_kiln")?.GetComponent<Smelter>();
        var forge = pieces.Find(piece => piece.name == "forge")?.GetComponent<CraftingStation>();
        // prefab == null limits building to the first call where the cart, kiln, forge and every
        // recipe item are all available.
        if (prefab == null && stock != null && forge != null
            && kiln != null && Recipe.All(cost => __instance.GetItemPrefab(cost.Item) != null))
        {
            prefab = Build(__instance, stock, kiln, forge);
        }
        if (prefab == null) return;
        // Register can run several times per session, so both lists are checked before adding to
        // avoid duplicates.
        if (!pieces.Contains(prefab)) pieces.Add(prefab);
        // Compares against this exact object, so the prefab is registered again when a new scene
        // lacks it.
        if (scene.GetPrefab(prefab.name) != prefab) host.AddPrefabs(scene, new[] { prefab });
    }
    private static GameObject Build(ObjectDB db, GameObject stock, Smelter kiln, CraftingStation forge)
    {
        // The holder is inactive, so the child prefab never becomes active itself and its
        // components do not wake until copies are instantiated; DontDestroyOnLoad keeps it across
        // scene loads.
        var holder = new GameObject("Gunnr gyrocopter prefabs");
        holder.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(holder);
        var built = WagonModel.Child(holder.transform, PrefabId, Vector3.zero).gameObject;
        built.layer = LayerMask.NameToLayer("piece");
        var body = built.AddComponent<Rigidbody>();
        // Gravity is off and only yaw rotation is free, so movement and lift come from code acting
        // on the body rather than from physics tipping it.
        body.useGravity = false; body.mass = 125f; body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
        body.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ; body.maxAngularVelocity = 3f;
        AddChassisCollider(built.transform, "Frame collision", new(0f, .39f, -.12f), new(1.11f, .67f, 2.70f));
        // The skids sit at x ±0.55, under the iron rails drawn at ±0.56 by GyrocopterArt.
        AddChassisCollider(built.transform, "Port landing skid", new(-.55f, .10f, 0f), new(.16f, .15f, 2.34f));
        AddChassisCollider(built.transform, "Starboard landing skid", new(.55f, .10f, 0f), new(.16f, .15f, 2.34f));
        var view = built.AddComponent<ZNetView>(); view.m_persistent = true;
        // The network object type is copied from the cart, and body velocity is synced along with
        // the transform.
        view.m_type = stock.GetComponent<ZNetView>().m_type; built.AddComponent<ZSyncTransform>().m_syncBodyVelocity = true;
        var sample = stock.GetComponent<Piece>();
        var piece = built.AddComponent<Piece>();
        piece.m_name = DisplayName; piece.m_description = "A two-seat flying craft. Feed Coal into the kiln hopper and use the pilot's seat to take off.";
        piece.m_category = Piece.PieceCategory.Crafting; piece.m_craftingStation = forge;
        // The icon falls back to the kiln piece's icon, or to the cart's icon if the kiln has no
        // Piece.
        piece.m_icon = Files.PrefabIcon(host, PrefabId, kiln.GetComponent<Piece>()?.m_icon ?? sample.m_icon);
        piece.m_groundPiece = true; piece.m_noInWater = true; piece.m_placeEffect = sample.m_placeEffect;
        piece.m_resources = Recipe.Select(cost => new Piece.Requirement
        { m_resItem = db.GetItemPrefab(cost.Item).GetComponent<ItemDrop>(), m_amount = cost.Amount, m_recover = true }).ToArray();
        var sampleWear = stock.GetComponent<WearNTear>();
        var wear = built.AddComponent<WearNTear>();
        wear.m_health = 650f; wear.m_noRoofWear = wear.m_noSupportWear = wear.m_supports = false;
        if (sampleWear != null)
        {
            wear.m_materialType = sampleWear.m_materialType; wear.m_hitEffect = sampleWear.m_hitEffect;
            wear.m_destroyedEffect = sampleWear.m_destroyedEffect;
        }
        var flight = built.AddComponent<Gyrocopter>();
        // Role 0 is the pilot at z 0.76 and role 1 the passenger at z -0.24, matching the two seat
        // rows of the model.
        GyrocopterStation pilot = MakeSeat(flight, 0, .76f), rider = MakeSeat(flight, 1, -.24f);
        var hopperHinge = WagonModel.Child(built.transform, "Coal hopper hatch", new(.51f, .92f, -.99f));
        var hopperTrigger = hopperHinge.gameObject.AddComponent<BoxCollider>();
        hopperTrigger.isTrigger = true; hopperTrigger.size = new(.42f, .55f, .59f);
        var hopper = hopperHinge.gameObject.AddComponent<Container>();
        // m_rootObjectOverride ties the hopper to the craft's ZNetView; GyrocopterStation's hopper
        // prefixes find the Gyrocopter through it.
        hopper.m_name = "Gyrocopter Coal Hopper"; hopper.m_width = 1; hopper.m_height = 1; hopper.m_rootObjectOverride = view;
        hopper.m_checkGuardStone = true;
        var sampleContainer = stock.GetComponent<Vagon>()?.m_container;
        if (sampleContainer != null)
        { hopper.m_bkg = sampleContainer.m_bkg; hopper.m_openEffects = sampleContainer.m_openEffects; hopper.m_closeEffects = sampleContainer.m_closeEffects; hopper.m_destroyedLootPrefab = sampleContainer.m_destroyedLootPrefab; }
        // The model is built only after the hopper and Gyrocopter exist, because the furnace
        // fitting takes both; Configure comes last since it needs the rotor and flame that Build
        // returns.
        GyrocopterArt.Build(db, built.transform, host, hopper, flight, out Transform rotor, out GameObject flame);
        flight.Configure(pilot, rider, hopper, rotor, flame, onWater: false);
        return built;
    }
    private static void AddChassisCollider(Transform root, string name, Vector3 position, Vector3 size)
    { WagonModel.Child(root, name, position).gameObject.AddComponent<BoxCollider>().size = size; }
    /// <summary>
    /// The local named host here is the seat transform and hides the static mod host field inside
    /// this method. The hover trigger sits at x -0.49, while the attach point is centred at x 0, y
    /// 0.54 on the same z.
    /// </summary>
    private static GyrocopterStation MakeSeat(Gyrocopter craft, int role, float z)
    {
        var host = WagonModel.Child(craft.transform, role == 0 ? "Pilot controls" : "Passenger steps", new(-.49f, .98f, z));
        var trigger = host.gameObject.AddComponent<BoxCollider>();
        trigger.isTrigger = true; trigger.size = new(.57f, .76f, .76f);
        var attach = WagonModel.Child(craft.transform, role == 0 ? "Gunnr gyro pilot attach" : "Gunnr gyro passenger attach", new(0f, .54f, z));
        var station = host.gameObject.AddComponent<GyrocopterStation>(); station.Configure(craft, role, attach);
        return station;
    }
}
