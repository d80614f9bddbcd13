/*
 * Adds core-wood fortification pieces by cloning stock prefabs once vanilla prefabs are available,
 * clearing their stock parts and rebuilding them from the stock vertical-log mesh and its fresh
 * and worn materials. Register fills the shared static mesh, material and item fields first, and
 * every Make method and helper below reads them, so none of them may run before that setup
 * succeeds. Each piece gets snap points, box colliders (mostly tagged leaky) and usually two art
 * children, one fresh and one worn. Finish then sets wear, cost and name, and registers the prefab
 * with or without a hammer entry.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Solrenia.AlriRio;

/// <summary>
/// Core wood, wall-walk, diagonal-gate, and sharp-post variants of the vanilla palisade.
/// </summary>
internal static class PalisadeBuilding
{
    /// <summary>
    /// Prefab-name prefix for the palisade family; the picket fence writes the same prefix out as a
    /// literal.
    /// </summary>
    internal const string Prefix = "zaldarex_palisade_";
    /// <summary>
    /// Stake bottom and ground-snap height. Stakes run from here up to Tip, about 4.1 m, and wall
    /// colliders are BodyHeight tall, centered at Bottom + BodyHeight / 2 = 0.96, so they span -1
    /// to 2.92.
    /// </summary>
    private const float Bottom = -1f;
    private const float Tip = 3.1f;
    private const float BodyHeight = 3.92f;
    /// <summary>
    /// UpperBraceHeight is where the top wall brace, the wall-walk snaps and the tower deck surface
    /// all meet; BraceInset is how far braces and those snaps sit behind a run.
    /// </summary>
    private const float UpperBraceHeight = 2.2f;
    private const float BraceInset = 0.2f;

    /// <summary>
    /// Set by Apply; Register and the Make methods use it only for warnings.
    /// </summary>
    private static ManualLogSource log;
    /// <summary>
    /// Filled by Register: logMesh is the stock vertical log, and stakeMesh is its sharpened copy,
    /// shared by every pointed stake.
    /// </summary>
    private static Mesh logMesh, stakeMesh;
    private static Material freshWood, wornWood;
    /// <summary>
    /// The only resource in every piece's requirement list, set in Finish.
    /// </summary>
    private static ItemDrop coreWood;

    /// <summary>
    /// Each tower wall runs from TowerOutside to TowerInside, so TowerWidth is 2.52 and TowerCenter
    /// is 0.74. C# constants may refer to ones declared later, so this order compiles.
    /// </summary>
    private const float TowerInside = 2f;
    private const float TowerOutside = -0.52f;
    private const float TowerCenter = TowerOutside + TowerWidth / 2f;
    private const float TowerWidth = TowerInside - TowerOutside;
    /// <summary>
    /// Thickness of the tower deck and the wall-walk collider; the tower deck's top face sits at
    /// UpperBraceHeight.
    /// </summary>
    private const float DeckDepth = 0.16f;
    private const float RailHeight = 0.48f;
    private const float EaveHeight = 4.65f;
    private const string BridgePrefix = "zaldarex_corebridge_";
    /// <summary>
    /// Every bridge piece is 2 × BridgeHalfLength = 4 m long, and a ramp rises BridgeRampRise over
    /// that length.
    /// </summary>
    private const float BridgeHalfLength = 2f;
    private const float BridgePostDepth = 10f;
    private const float BridgeRampRise = 1f;
    private const float BridgeDeckThickness = 0.18f;

    internal static void Apply(ManualLogSource logger)
    {
        // Stored before subscribing because Register warns through it.
        log = logger;
        // Register removes itself only after the stock prefabs are found; on failure it stays
        // subscribed and tries again the next time the event fires.
        PrefabManager.OnVanillaPrefabsAvailable += Register;
    }

    private static void Register()
    {
        var prefabs = PrefabManager.Instance;
        var wall = prefabs.GetPrefab("stake_wall");
        var gate = prefabs.GetPrefab("wood_gate");
        var woodWall = prefabs.GetPrefab("wood_wall_log");
        // If RoundLog is missing or has no ItemDrop, coreWood stays null and the check below stops
        // registration.
        coreWood = prefabs.GetPrefab("RoundLog")?.GetComponent<ItemDrop>();
        var wearNTear = woodWall ? woodWall.GetComponent<WearNTear>() : null;
        // Searches the stock log wall's fresh visuals, inactive children included, for the mesh
        // named VerticalLog; the worn visuals' first renderer supplies the worn material.
        var newLog = wearNTear?.m_new?.GetComponentsInChildren<MeshFilter>(true)
            .FirstOrDefault(filter => filter.sharedMesh && filter.sharedMesh.name == "VerticalLog");
        var wornLog = wearNTear?.m_worn?.GetComponentInChildren<MeshRenderer>(true);
        // Any missing prefab, mesh, material source or door child aborts before anything is
        // cloned, so no half-built set is registered.
        if (!wall || !gate || !coreWood || !newLog || !wornLog || !gate.transform.Find("door"))
        {
            log.LogWarning("ZALDAREX Tweaks could not load the stock palisade, wood gate, or core wood log.");
            return;
        }
        PrefabManager.OnVanillaPrefabsAvailable -= Register;

        freshWood = newLog.GetComponent<MeshRenderer>().sharedMaterial;
        wornWood = wornLog.sharedMaterial;
        logMesh = newLog.sharedMesh;
        // Built once here, after logMesh is known, because every stake below shares it.
        stakeMesh = Sharpen(logMesh);
        // Unit vectors, so a left-to-right run is 2 m long and the halved run 1 m.
        var left = Vector3.left;
        var right = Vector3.right;
        var forward = Vector3.forward;
        MakePalisade(prefabs, wall, "straight", "Fortified Palisade", 6, 1400f,
            new Run(left, right));
        MakePalisade(prefabs, wall, "short", "Fortified Palisade (1 m)", 4, 1000f,
            new Run(left / 2, right / 2));
        // Ends at (-1, -0.5, 0) and (1, 0.5, 0): a rise of 1 m over 2 m. AddRun measures length
        // horizontally, so this run still gets 7 stakes like the straight one.
        MakePalisade(prefabs, wall, "slope", "Sloped Fortified Palisade", 6, 1400f,
            new Run(left + Vector3.down / 2, right + Vector3.up / 2));
        // Two 1 m runs meeting at the origin, one along x and one along z; the shared origin
        // yields a single snap column in MakePalisade.
        MakePalisade(prefabs, wall, "corner", "Fortified Palisade Corner", 6, 1400f,
            new Run(left, Vector3.zero), new Run(Vector3.zero, forward));

        var post = prefabs.CreateClonedPrefab(Prefix + "post", wall);
        // The post keeps the palisade template's components but loses its stock children and root
        // collider.
        StripWall(post);
        // Snap columns at the centre and a quarter metre out on each side.
        foreach (var point in new[] { Vector3.zero, left * 0.25f, right * 0.25f,
                                      forward * 0.25f, -forward * 0.25f })
            SnapColumn(post.transform, point);
        var paintedPost = MeadowFencing.Child(post.transform, "Core wood post");
        var wornPost = MeadowFencing.Child(post.transform, "Worn core wood post");
        // Both stakes span Bottom to Tip with radius 0.25, and the 0.49 × 0.49 collider below
        // roughly matches that 0.5 m diameter.
        BuildPost(paintedPost, Vector3.zero, freshWood, 0.25f);
        BuildPost(wornPost, Vector3.zero, wornWood, 0.25f);
        AddWallCollider(post.transform, Vector3.zero, 0.49f, 0.49f);
        Finish(post, paintedPost, wornPost, "Fortified Palisade Post",
            "A heavy corner or end post with snap points on all four sides.", 3, 1100f);

        MakeGate(prefabs, gate);
        MakeGate(prefabs, gate, wide: true);
        MakeWallWalk(prefabs, "walkway", "Fortified Palisade Wall Walk", 2f, 6, 900f);
        MakeWallWalk(prefabs, "walkway_1m", "Fortified Palisade Wall Walk (1 m)", 1f, 3, 650f);
        MakePicketFence(prefabs, wall);
        MakeCornerTowers(prefabs, wall);
        MakeCoreWoodBridges(prefabs);
    }

    /// <summary>
    /// Copies the vanilla vertical-log mesh and draws its top 15 percent in to a point.
    /// </summary>
    private static Mesh Sharpen(Mesh source)
    {
        // Instantiate gives a separate mesh, so editing its vertices leaves the stock log
        // unchanged.
        var stake = Object.Instantiate(source);
        stake.name = "Fortified stake point";
        var vertices = stake.vertices;
        var bounds = stake.bounds;
        // The code treats local z as the log's length axis; every vertex in the top 15 percent of
        // that length is narrowed.
        var shoulder = bounds.max.z - bounds.size.z * 0.15f;
        for (var index = 0; index < vertices.Length; index++)
        {
            var vertex = vertices[index];
            // Vertices at or below the shoulder keep their shape.
            if (vertex.z <= shoulder) continue;
            // amount is 1 at the shoulder and 0.05 at the very top, so halfway up the tip a vertex
            // keeps 0.525 of its distance from the center line and the top ring keeps 5 percent.
            var amount = Mathf.Lerp(1f, 0.05f, Mathf.InverseLerp(shoulder, bounds.max.z, vertex.z));
            vertex.x = Mathf.Lerp(bounds.center.x, vertex.x, amount);
            vertex.y = Mathf.Lerp(bounds.center.y, vertex.y, amount);
            vertices[index] = vertex;
        }
        stake.vertices = vertices;
        // Bounds are recomputed so culling and placement use the narrowed shape.
        stake.RecalculateBounds();
        return stake;
    }

    /// <summary>
    /// Clears the cloned piece's children and root collider and sets it up as a building piece.
    /// </summary>
    private static void StripWall(GameObject piece)
    {
        MeadowFencing.KeepChildren(piece.transform);
        var collider = piece.GetComponent<BoxCollider>();
        if (collider)
        {
            // Object.Destroy takes effect only at the end of the frame, so the box is disabled
            // first to stop it colliding in the meantime.
            collider.enabled = false;
            Object.Destroy(collider);
        }
        var stock = piece.GetComponent<Piece>();
        stock.m_category = Piece.PieceCategory.BuildingWorkbench;
        // These flags are replaced here; pieces that need other tags overwrite or add to them
        // after this call.
        stock.m_usage = Piece.UsageTagFlags.Fortified | Piece.UsageTagFlags.MeadowFence |
                        Piece.UsageTagFlags.MeadowFenceEntrance;
        // Clears the ground-placement and clipping flags copied from the stock piece.
        stock.m_groundPiece = false;
        stock.m_groundOnly = false;
        stock.m_clipGround = false;
        stock.m_clipEverything = false;
    }

    /// <summary>Horizontal offset from a run to its back side, at the brace inset.</summary>
    private static Vector3 BackOfRun(Run run)
    {
        // y is zeroed so a sloped run is still offset straight back, not tilted.
        var along = run.End - run.Start;
        along.y = 0f;
        // Worked example: for a left-to-right run, along is (1, 0, 0), up × along is (0, 0, -1),
        // and the result is (0, 0, -0.2). Reversing a run moves its back to the other side; a run
        // with no horizontal length gives zero.
        return Vector3.Cross(Vector3.up, along.normalized) * BraceInset;
    }

    private static void AddRun(Transform parent, Run run, Material wood,
        Transform collisions = null, float stakeTop = Tip, float stakeDensity = 0.52f)
    {
        // Example for the 2 m straight run: length 2, posts = round(6.67) = 7, spacing ≈ 0.286,
        // stake radius ≈ 0.149 at the default density. The 1 m run gives round(3.33) = 3 and the
        // minimum of 3 applies for any run under about 0.75 m.
        var vector = run.End - run.Start;
        var flat = new Vector3(vector.x, 0f, vector.z);
        var length = flat.magnitude;
        var back = BackOfRun(run);
        var posts = Mathf.Max(3, Mathf.RoundToInt(length / 0.3f));
        var spacing = length / posts;
        for (var index = 0; index < posts; index++)
        {
            // Centers are interpolated in 3D, so stakes on a sloped run follow the slope.
            var center = Vector3.Lerp(run.Start, run.End, (index + 0.5f) / posts);
            // Vary the tip height slightly so the top is never level.
            BuildPost(parent, center, wood, spacing * stakeDensity,
                stakeTop + (index % 3 - 1) * 0.045f);
            // Only the fresh pass passes a collisions parent, so each run gets one collider per
            // stake, not two.
            if (collisions != null)
                AddWallCollider(collisions, center, spacing, 0.33f, flat);
        }
        // Braces above the stake tops are left out; the upper one is level with the wall-walk snaps.
        foreach (var height in new[] { -0.45f, 0.76f, UpperBraceHeight })
        {
            // Example: a door leaf with stakeTop 1.22 keeps the braces at -0.45 and 0.76 and drops
            // the one at 2.2.
            if (height > stakeTop) continue;
            var brace = back + Vector3.up * height;
            MeadowFencing.AddPole(parent, logMesh, wood, "Core wood brace",
                run.Start + brace, run.End + brace, 0.097f);
        }
    }

    private static void BuildPost(Transform parent, Vector3 center, Material wood,
        float radius, float stakeTop = Tip, float stakeBottom = Bottom)
    {
        // The pointed stake mesh runs from stakeBottom up to stakeTop above the center.
        MeadowFencing.AddPole(parent, stakeMesh, wood, "Pointed core wood stake",
            center + Vector3.up * stakeBottom, center + Vector3.up * stakeTop, radius);
    }

    private static void AddWallCollider(Transform parent, Vector3 point, float width, float depth,
        Vector3 axis = default)
    {
        var collision = MeadowFencing.Child(parent, "Palisade collision");
        collision.localPosition = point + Vector3.up * (Bottom + BodyHeight / 2f);
        // With no axis the box keeps its local orientation; otherwise its x side, the width, is
        // turned to lie along the run.
        if (axis != default)
            collision.localRotation = Quaternion.FromToRotation(Vector3.right, axis.normalized);
        // Every wall collider is tagged leaky.
        collision.tag = "leaky";
        collision.gameObject.AddComponent<BoxCollider>().size =
            new Vector3(width, BodyHeight, depth);
    }

    private static void SnapColumn(Transform parent, Vector3 position)
    {
        // Snaps at 1 m below, 1 m above and 3 m above the point; the ground snap matches Bottom
        // when the point is at y = 0.
        AddSnap(parent, "Ground", position + Vector3.down);
        AddSnap(parent, "Wall height", position + Vector3.up);
        AddSnap(parent, "Top", position + Vector3.up * 3f);
    }

    private static void AddWallWalkSnaps(Transform parent, Run run)
    {
        // Uses the same offset as the upper brace in AddRun, so a wall walk snapped here lines up
        // with that brace at both run ends.
        var back = BackOfRun(run) + Vector3.up * UpperBraceHeight;
        AddSnap(parent, "Upper brace", run.Start + back);
        AddSnap(parent, "Upper brace", run.End + back);
    }

    private static void AddSnap(Transform parent, string name, Vector3 position)
    {
        var snap = MeadowFencing.Child(parent, name);
        snap.localPosition = position;
        // The snappoint tag marks the child as a snap point, and the object is left inactive.
        snap.tag = "snappoint";
        snap.gameObject.SetActive(false);
    }

    private static void MakeGate(PrefabManager prefabs, GameObject gate, bool wide = false)
    {
        var displayName = wide ? "Wide Fortified Palisade Gate" : "Fortified Palisade Gate";
        var identifier = Prefix + (wide ? "gate_wide" : "gate");
        var clone = prefabs.CreateClonedPrefab(identifier, gate);
        var door = clone.transform.Find("door");
        // Keeps the door child while clearing the clone's other children, then clears the door's
        // own children so both can be rebuilt.
        MeadowFencing.KeepChildren(clone.transform, false, door);
        MeadowFencing.KeepChildren(door);
        var frame = MeadowFencing.Child(clone.transform, "Fortified gate frame");
        // Openings are 2 m or 4 m; the frame posts sit 0.12 m inside each end.
        var half = wide ? 2f : 1f;
        var post1 = Vector3.left * (half - 0.12f);
        var post2 = Vector3.right * (half - 0.12f);
        if (wide)
            door.localPosition += Vector3.right * (half - 1f);
        BuildPost(frame, post1, freshWood, 0.122f);
        BuildPost(frame, post2, freshWood, 0.122f);
        AddWallCollider(frame, post1, 0.24f, 0.33f);
        AddWallCollider(frame, post2, 0.24f, 0.33f);
        SnapColumn(clone.transform, Vector3.left * half);
        SnapColumn(clone.transform, Vector3.right * half);
        AddWallWalkSnaps(clone.transform, new Run(Vector3.left * half, Vector3.right * half));

        // Example, narrow gate: lintelHeight 1.22, lintelBottom 1.30, lintelTop 1.63, so the fixed
        // box spans 1.30 to 2.93, close to the 2.92 wall-collider top. The wide gate gives 2.26
        // and 0.67.
        var lintelHeight = wide ? 2.18f : 1.22f;
        var lintelBottom = lintelHeight + 0.08f;
        var lintelTop = 2.93f - lintelBottom;
        var lintel = MeadowFencing.Child(frame, "Fixed gate lintel");
        // Fixed stakes fill the wall above the door opening.
        lintel.localPosition = new Vector3(0f, lintelBottom + lintelTop * 0.5f, 0f);
        lintel.tag = "leaky";
        lintel.gameObject.AddComponent<BoxCollider>().size =
            new Vector3(half * 2f - 0.45f, lintelTop, 0.33f);
        // Fixed stakes every 0.3 m, five from -0.6 to 0.6 or eleven from -1.5 to 1.5, standing
        // from lintelBottom to Tip.
        var rankEnd = wide ? 5 : 2;
        for (var index = -rankEnd; index <= rankEnd; index++)
            BuildPost(frame, Vector3.right * (index * 0.3f), freshWood, 0.158f, Tip, lintelBottom);
        // The narrow gate's fixed brace is level with palisade upper braces; the wide gate's sits
        // at 2.58, 0.32 above its lintel bottom.
        var fixedBrace = wide ? lintelBottom + 0.32f : UpperBraceHeight;
        MeadowFencing.AddPole(frame, logMesh, freshWood, "Fixed upper core wood brace",
            new Vector3(-half, fixedBrace, -0.2f), new Vector3(half, fixedBrace, -0.2f), 0.097f);
        if (wide)
        {
            MeadowFencing.AddPole(frame, logMesh, wornWood, "Thick gate lintel",
                post1 + new Vector3(0f, lintelBottom + 0.12f, 0.085f),
                post2 + new Vector3(0f, lintelBottom + 0.12f, 0.085f), 0.14f);
        }

        // doorOffset is the x distance from the door pivot back to 0.25 m inside the opening's
        // left edge, and the leaf run spans that distance. If the stock door sits at x = X, the
        // narrow leaf is X + 0.75 long and the wide one X + 2.75.
        var doorGap = -half + 0.25f;
        var doorOffset = door.localPosition.x - doorGap;
        // Leaf stakes stop at lintelHeight, below the fixed lintel; the wide leaf uses density
        // 0.68 for thicker stakes.
        AddRun(door, new Run(Vector3.left * doorOffset, Vector3.zero), freshWood, null,
            lintelHeight, wide ? 0.68f : 0.52f);
        var doorCollider = door.GetComponent<BoxCollider>();
        // The stock door collider is reused but resized to the new leaf: along x from -doorOffset
        // to the pivot, and from Bottom to lintelHeight, so 2.22 m tall centered at 0.11 for the
        // narrow gate.
        doorCollider.center = new Vector3(-doorOffset / 2f, (Bottom + lintelHeight) / 2f, 0f);
        doorCollider.size = new Vector3(doorOffset, lintelHeight - Bottom, 0.32f);
        // Diagonal from high near the free edge down to the pivot's bottom.
        MeadowFencing.AddPole(door, logMesh, freshWood, "Gate diagonal brace",
            new Vector3(-doorOffset + 0.09f, wide ? 1.7f : 0.76f, -0.2f),
            new Vector3(-0.08f, -0.45f, -0.2f), 0.095f);
        MeadowFencing.AddPole(door, logMesh, wornWood, "Gate latch",
            new Vector3(-doorOffset + 0.03f, 0.08f, 0.27f),
            new Vector3(-doorOffset + 0.29f, 0.08f, 0.27f), 0.04f);

        clone.GetComponent<Door>().m_name = displayName;
        // Added with OR because the gate skips StripWall and keeps its other stock usage flags.
        clone.GetComponent<Piece>().m_usage |= Piece.UsageTagFlags.MeadowFenceEntrance;
        // frame is passed as both fresh and worn, so Finish hides nothing; the door leaf is
        // outside both and always shown.
        Finish(clone, frame, frame, displayName,
            wide
                ? "A four-metre fortified entrance with room for carts."
                : "A heavy core wood gate for a defended entrance.",
            wide ? 20 : 10, wide ? 1800f : 1200f);
    }

    private static void MakeWallWalk(PrefabManager prefabs, string id,
        string name, float width, int cost, float health)
    {
        // The wall walk is cloned from the stock floor, not the palisade; without it this piece
        // alone is skipped.
        var floor = prefabs.GetPrefab("wood_floor");
        if (!floor)
        {
            log.LogWarning("ZALDAREX Tweaks could not load the stock floor for the fortified wall walk.");
            return;
        }
        var halfWidth = width / 2f;
        void BuildDeck(Transform parent, Material wood)
        {
            // round(width × 5) planks at 0.2 m pitch: 10 for 2 m, centered from -0.9 to 0.9; 5 for
            // 1 m.
            var planks = Mathf.RoundToInt(width * 5f);
            for (var index = 0; index < planks; index++)
            {
                var x = 0.1f - halfWidth + index * BraceInset;
                // Front ends are staggered by 0, 0.013 and 0.026 m in turn.
                var seam = -2f + index % 3 * 0.013f;
                MeadowFencing.AddPole(parent, logMesh, wood, "Split core wood decking",
                    new Vector3(x, -0.08f, seam), new Vector3(x, -0.08f, -0.115f), 0.102f, 0.08f);
            }
            MeadowFencing.AddPole(parent, logMesh, wood, "Inside deck beam",
                new Vector3(-halfWidth, -0.18f, -1.86f),
                new Vector3(halfWidth, -0.18f, -1.86f), 0.105f);
            // Joists and brackets sit at 72 percent of the half width on each side.
            foreach (var joistX in new[] { -halfWidth * 0.72f, halfWidth * 0.72f })
            {
                MeadowFencing.AddPole(parent, logMesh, wood, "Deck joist",
                    new Vector3(joistX, -0.18f, -0.1f), new Vector3(joistX, -0.18f, -1.93f), 0.105f);
                MeadowFencing.AddPole(parent, logMesh, wood, "Diagonal timber bracket",
                    new Vector3(joistX, -0.85f, -0.12f),
                    new Vector3(joistX, -0.2f, -1.79f), 0.087f);
            }
        }

        var clone = prefabs.CreateClonedPrefab(Prefix + id, floor);
        StripWall(clone);
        // Replaces the usage StripWall set, adding Walkable.
        clone.GetComponent<Piece>().m_usage = Piece.UsageTagFlags.Fortified | Piece.UsageTagFlags.Walkable |
                                              Piece.UsageTagFlags.MeadowFenceEntrance;
        foreach (var x in new[] { -halfWidth, halfWidth })
        {
            // Front snaps at y 0, z -0.2 meet a palisade's upper-brace snap, which is 2.2 up and
            // 0.2 behind, so the deck top lands level with the brace. Inside snaps at z -2 let
            // another deck continue.
            AddSnap(clone.transform, "Palisade edge", new Vector3(x, 0f, -0.2f));
            AddSnap(clone.transform, "Inside deck edge", new Vector3(x, 0f, -2f));
        }
        var collisions = MeadowFencing.Child(clone.transform, "Wall walk collision");
        // The collider spans z -2.0 to -0.115 and y -0.16 to 0, matching the planks, and is not
        // tagged leaky.
        collisions.localPosition = new Vector3(0f, -0.08f, -1.0575f);
        collisions.gameObject.AddComponent<BoxCollider>().size =
            new Vector3(width, DeckDepth, 1.885f);
        var fresh = MeadowFencing.Child(clone.transform, "Core wood wall walk");
        var worn = MeadowFencing.Child(clone.transform, "Worn core wood wall walk");
        BuildDeck(fresh, freshWood);
        BuildDeck(worn, wornWood);
        // Only an exact width of 1 picks the narrow text.
        var description = width == 1f
            ? "A one-metre deck for closing narrow gaps behind fortified palisades."
            : "A two-metre deck that snaps behind a fortified palisade. Add stairs on the open side.";
        Finish(clone, fresh, worn, name, description, cost, health,
            centerOfMass: new Vector3(0f, -0.12f, -1f));
    }

    private static void Finish(GameObject prefab, Transform fresh, Transform worn,
        string name, string description, int cost, float health, Vector3? centerOfMass = null,
        bool inHammer = true)
    {
        // When fresh and worn are the same object, as for gates, nothing is hidden.
        if (worn != fresh) worn.gameObject.SetActive(false);
        var wear = prefab.GetComponent<WearNTear>();
        MeadowFencing.SetWearVisuals(wear, fresh.gameObject, worn.gameObject);
        wear.m_health = health;
        wear.m_materialType = WearNTear.MaterialType.HardWood;
        // Defaults to 0.45 m up when no offset is passed.
        wear.m_comOffset = centerOfMass ?? Vector3.up * 0.45f;
        var stock = prefab.GetComponent<Piece>();
        stock.m_name = name;
        stock.m_description = description;
        // Cost is paid in coreWood only, recoverable on deconstruction.
        stock.m_resources = new[]
        {
            new Piece.Requirement { m_resItem = coreWood, m_amount = cost, m_recover = true }
        };
        if (!inHammer)
        {
            PrefabManager.Instance.AddPrefab(
                new Jotunn.Entities.CustomPrefab(prefab, false));
            return;
        }
        // The icon is rendered only if the hammer piece was added.
        if (PieceManager.Instance.AddPiece(new CustomPiece(prefab, "Hammer", false)))
            MeadowFencing.RenderIcon(prefab, stock);
    }

    private static void MakePicketFence(PrefabManager prefabs, GameObject template)
    {
        void BuildFence(Transform parent, Material wood)
        {
            // Three posts, at both ends 0.02 inside ±1.9 and in the middle, topped at 1.12.
            foreach (var x in new[] { -1.9f + 0.02f, 0f, 1.9f - 0.02f })
                BuildPost(parent, Vector3.right * x, wood, 0.14f, 1.12f);
            // Six pickets on each side of the middle post, from 0.27 to 1.595 m out in 0.265 m
            // steps, with tops varied ±0.045 around 1.
            for (var side = -1; side <= 1; side += 2)
                for (var index = 0; index < 6; index++)
                {
                    var along = side * (0.27f + index * 0.265f);
                    var top = 1f + (index % 3 - 1) * 0.045f;
                    MeadowFencing.AddPole(parent, stakeMesh, wood, "Split core wood picket",
                        new Vector3(along, Bottom + 0.19f, 0f),
                        new Vector3(along, top, 0f), 0.092f, 0.063f);
                }
            foreach (var rail in new[] { -0.43f, 0.45f })
                MeadowFencing.AddPole(parent, logMesh, wood, "Core wood fence rail",
                    new Vector3(-2f, rail, -0.1f), new Vector3(2f, rail, -0.1f), 0.085f, 0.069f);
        }

        // Same name as Prefix + "picket_fence".
        var clone = prefabs.CreateClonedPrefab("zaldarex_palisade_picket_fence", template);
        StripWall(clone);
        // Ground snaps at Bottom and fence-height snaps at 1 at both ends and the center.
        foreach (var x in new[] { -2f, 0f, 2f })
        {
            AddSnap(clone.transform, "Ground", new Vector3(x, Bottom, 0f));
            AddSnap(clone.transform, "Fence height", new Vector3(x, 1f, 0f));
        }
        var collisions = MeadowFencing.Child(clone.transform, "Picket fence collision");
        collisions.localPosition = Vector3.down * 0.04f;
        collisions.tag = "leaky";
        // The 4 m box spans y -1.0 to 0.92.
        collisions.gameObject.AddComponent<BoxCollider>().size = new Vector3(4f, 1.92f, 0.24f);
        var paintedFence = MeadowFencing.Child(clone.transform, "Core wood fence");
        var wornFence = MeadowFencing.Child(clone.transform, "Worn core wood fence");
        BuildFence(paintedFence, freshWood);
        BuildFence(wornFence, wornWood);
        Finish(clone, paintedFence, wornFence, "Core Wood Picket Fence (4 m)",
            "A long fence of split core wood pickets for marking or defending a perimeter. Snaps at both ends and the center.",
            5, 700f);
    }

    private static void MakeCornerTowers(PrefabManager prefabs, GameObject template)
    {
        // Open corner tower without a roof.
        MakeTower(prefabs, template, null);
        // Thatched corner tower, built only when the stock roof and its meshes are found.
        var stockRoof = prefabs.GetPrefab("wood_roof_top");
        // Both the fresh and the worn roof visuals must have the combined mesh, since
        // AddThatchCanopy copies from each.
        if (stockRoof && stockRoof.TryGetComponent(out WearNTear stockSkin) &&
            ThatchMesh(stockSkin.m_new) && ThatchMesh(stockSkin.m_worn))
        {
            MakeTower(prefabs, template, stockSkin);
        }
        else
        {
            log.LogWarning("ZALDAREX Tweaks could not load the stock thatched ridge for its roofed corner tower.");
        }
    }

    private static void MakeTower(PrefabManager prefabs, GameObject template, WearNTear thatch)
    {
        // Unity's object-to-bool conversion makes a missing or destroyed thatch count as
        // uncovered.
        bool covered = thatch;
        var identifier = Prefix + (covered ? "tower_corner_thatch" : "tower_corner");
        var prefab = prefabs.CreateClonedPrefab(identifier, template);
        StripWall(prefab);
        var root = prefab.transform;
        var piece = prefab.GetComponent<Piece>();
        piece.m_usage |= Piece.UsageTagFlags.Walkable;
        if (covered)
            piece.m_usage |= Piece.UsageTagFlags.MeadowFenceRoof;
        // Worked example: turn false gives a snap column at (2, 0, 0) and wall-walk snaps at (2,
        // 2.2, 0.2) and (2, 2.2, 2); turn true gives (0, 0, 2) and (0.2, 2.2, 2). Its (2, 2.2, 2)
        // would repeat the first pass, so the condition skips it.
        foreach (var turn in new[] { false, true })
        {
            SnapColumn(root, Side(2f, 0f, 0f, turn));
            foreach (var setback in new[] { BraceInset, TowerInside })
                if (!turn || setback != TowerInside)
                    AddSnap(root, "Wall walk connection", Side(2f, UpperBraceHeight, setback, turn));
        }
        // The deck box covers -0.52 to 2 on x and z, with its top at 2.2, level with the wall-walk
        // snaps.
        AddTowerBox(root, "Corner tower deck",
            new Vector3(TowerCenter, UpperBraceHeight - DeckDepth / 2f, TowerCenter),
            new Vector3(TowerWidth, DeckDepth, TowerWidth), leaky: true);

        var fresh = MeadowFencing.Child(root, "Core wood corner tower");
        var worn = MeadowFencing.Child(root, "Worn core wood corner tower");
        // Colliders are built only in the fresh pass, so the tower has one set.
        BuildTower(fresh, freshWood, root, covered);
        BuildTower(worn, wornWood, null, covered);
        if (covered) AddThatchCanopy(root, fresh, worn, thatch);

        var name = covered ? "Thatched Palisade Corner Tower" : "Palisade Corner Tower";
        var description = covered
            ? "A roofed core wood corner platform with open sides and level wall walk connections."
            : "A core wood corner platform with room for a turret and a view along both outside walls.";
        Finish(prefab, fresh, worn, name, description,
            covered ? 22 : 16, 1600f, new Vector3(TowerCenter, 0.45f, TowerCenter));
    }

    /// <summary>
    /// A walk-on corner deck on two staked, braced walls with an outer rail; the covered
    /// variant adds a taller corner post and a canopy frame.
    /// </summary>
    private static void BuildTower(Transform art, Material wood,
        Transform collision, bool covered)
    {
        // Twelve planks 0.21 m apart across the 2.52 m footprint, each running the full depth.
        for (var index = 0; index < 12; index++)
        {
            var outsetX = TowerOutside + (index + 0.5f) * TowerWidth / 12f;
            var plank = new Vector3(outsetX, UpperBraceHeight - DeckDepth / 2f, TowerOutside);
            MeadowFencing.AddPole(art, logMesh, wood, "Split core wood decking",
                plank, new Vector3(outsetX, UpperBraceHeight - DeckDepth / 2f, TowerInside),
                DeckDepth * 0.7f, 0.08f);
        }
        foreach (var turn in new[] { false, true })
        {
            Vector3 Across(float along, float height, float setback) =>
                Side(along, height, setback, turn);
            // Seven stakes per wall at 2/7 m pitch, topped at 2.16, just under the 2.2 deck top.
            for (var index = 0; index < 7; index++)
            {
                var along = (index + 0.5f) * TowerInside / 7f;
                BuildPost(art, Across(along, 0f, 0f), wood, DeckDepth, 2.16f);
            }
            // Bottom + 3.08 / 2, so the wall box spans -1.0 to 2.08.
            var wallCenter = 0.5400001f;
            if (collision)
                AddTowerBox(collision, "Fortified corner wall", Across(1f, wallCenter, 0f),
                    turn ? new Vector3(0.33f, 3.0800002f, TowerInside)
                         : new Vector3(TowerInside, 3.0800002f, 0.33f), leaky: true);
            MeadowFencing.AddPole(art, logMesh, wood, "Lower wall brace",
                Across(0f, -0.45f, -0.19f), Across(TowerInside, -0.45f, -0.19f), 0.095f);
            MeadowFencing.AddPole(art, logMesh, wood, "Diagonal corner brace",
                Across(0.03f, 0.25f, -0.21f), Across(TowerInside - 0.22f, 2.16f - 0.25f, -0.21f), 0.105f);
            MeadowFencing.AddPole(art, logMesh, wood, "Outer deck beam",
                Across(TowerOutside, 2.02f, -0.39f), Across(TowerInside, 2.02f, -0.39f), 0.115f);
            MeadowFencing.AddPole(
                art, logMesh, wood, "Low outer rail",
                Across(-0.39f, 2.68f, -0.39f),
                Across(TowerInside - 0.11f, 2.68f, -0.39f), 0.062f);
            // The covered tower drops the second peg at 1.89 because a canopy upright stands at
            // 1.87 on the same rail line.
            for (var index = 1; index <= 2; index++)
            {
                var along = index == 1 ? 0.88f : TowerInside - 0.11f;
                if (!covered || index != 2)
                    MeadowFencing.AddPole(art, logMesh, wood, "Rail peg",
                        Across(along, 2.06f, -0.39f), Across(along, 2.7250001f, -0.39f), 0.07f);
            }
            // The box spans -0.39 to 1.89 along the wall, matching the rail's ends.
            if (collision)
                AddTowerBox(collision, "Low outer rail", Across(0.75f, 2.65f, -0.39f),
                    turn ? new Vector3(0.125f, 0.18f, 2.28f)
                         : new Vector3(2.28f, 0.18f, 0.125f), leaky: true);
        }

        // The covered post reaches the canopy beams; the open one stops at 2.74.
        var postTop = covered ? 4.76f : 2.74f;
        MeadowFencing.AddPole(art, logMesh, wood, "Fortified corner post",
            new Vector3(-0.39f, Bottom, -0.39f), new Vector3(-0.39f, postTop, -0.39f), 0.125f);
        foreach (var along in new[] { -0.24f, -0.06f })
            BuildPost(art, new Vector3(along, 0f, along), wood, 0.155f, 2.16f);
        if (collision)
        {
            // Example, open tower: center 0.87 and height 3.74, covering Bottom to 2.74.
            AddTowerBox(collision, "Fortified corner post", new Vector3(-0.39f, (Bottom + postTop) / 2f, -0.39f),
                new Vector3(0.21f, postTop - Bottom, 0.21f), leaky: true);
            // Fills the corner gap from -1.0 to 2.06.
            AddTowerBox(collision, "Corner infill", new Vector3(-0.16f, 0.53f, -0.16f),
                new Vector3(0.35f, 3.06f, 0.35f), leaky: true);
        }

        if (!covered) return;
        // One upright per wall, on the outer rail line near that wall's far end.
        foreach (var position in new[] { new Vector2(-0.39f, 1.87f), new Vector2(1.87f, -0.39f) })
        {
            MeadowFencing.AddPole(art, logMesh, wood, "Canopy upright",
                new Vector3(position.x, 2.05f, position.y), new Vector3(position.x, postTop, position.y), 0.085f);
            // The box spans 2.2 to 4.65, from the deck top to EaveHeight.
            if (collision)
                AddTowerBox(collision, "Canopy upright", new Vector3(position.x, 3.4250002f, position.y),
                    new Vector3(0.15f, 2.45f, 0.15f), leaky: true);
        }
        foreach (var turn in new[] { false, true })
        {
            MeadowFencing.AddPole(art, logMesh, wood, "Canopy beam",
                Side(-0.51f, 4.58f, -0.39f, turn), Side(TowerInside + 0.01f, 4.58f, -0.39f, turn), 0.085f);
            MeadowFencing.AddPole(
                art, logMesh, wood, "Canopy knee brace",
                Side(-0.39f, 4.09f, -0.39f, turn),
                Side(-0.39f + 0.55f, 4.55f, -0.39f, turn), 0.055f);
        }
    }

    /// <summary>
    /// turn swaps along and setback so the same call describes the wall along z; Side(2, 0, 0.2,
    /// true) is (0.2, 0, 2).
    /// </summary>
    private static Vector3 Side(float along, float height, float setback, bool turn)
    {
        if (!turn) return new Vector3(along, height, setback);
        return new Vector3(setback, height, along);
    }

    private static BoxCollider AddTowerBox(Transform parent, string name, Vector3 at, Vector3 size,
        bool leaky = false)
    {
        var box = MeadowFencing.Child(parent, name);
        box.localPosition = at;
        // The tag is set only when asked; callers set other tags on the returned collider.
        if (leaky) box.tag = "leaky";
        var collider = box.gameObject.AddComponent<BoxCollider>();
        collider.size = size;
        return collider;
    }

    /// <summary>
    /// Copies the stock thatch roof mesh and its roof colliders onto the tower's canopy.
    /// </summary>
    private static void AddThatchCanopy(Transform tower, Transform fresh, Transform worn,
        WearNTear thatch)
    {
        // Copies are scaled 1.29× about an anchor at the tower center and eave height.
        const float EaveScale = 1.29f;
        Transform Anchor(Transform parent, string name)
        {
            var anchor = MeadowFencing.Child(parent, name);
            anchor.localPosition = new Vector3(TowerCenter, EaveHeight, TowerCenter);
            anchor.localScale = Vector3.one * EaveScale;
            return anchor;
        }
        var stock = thatch.transform;

        void AddRoofArt(Transform parent, MeshFilter filter)
        {
            var roof = Anchor(parent, "Stock thatched canopy");
            var clone = MeadowFencing.Child(roof, "Thatched ridge mesh");
            Pose(clone, filter.transform);
            // The copy shares the stock mesh and materials rather than duplicating them.
            clone.gameObject.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
            clone.gameObject.AddComponent<MeshRenderer>().sharedMaterials =
                filter.GetComponent<MeshRenderer>().sharedMaterials;
        }

        void Pose(Transform target, Transform source)
        {
            // Gives the source's transform relative to the stock roof's root; applying it as a
            // local transform under the anchor reproduces the stock layout around that anchor.
            var match = stock.worldToLocalMatrix * source.localToWorldMatrix;
            // Column 3 of the matrix holds the translation.
            target.SetLocalPositionAndRotation(match.GetColumn(3), match.rotation);
            target.localScale = match.lossyScale;
        }

        AddRoofArt(fresh, ThatchMesh(thatch.m_new));
        AddRoofArt(worn, ThatchMesh(thatch.m_worn));
        // This anchor hangs from the tower root, not from fresh or worn, so the roof colliders
        // stay active in both wear states.
        var collision = Anchor(tower, "Thatched canopy collision");
        foreach (var collider in stock.GetComponentsInChildren<BoxCollider>(true))
        {
            // Only enabled boxes tagged roof are copied.
            if (!collider.enabled || !collider.CompareTag("roof")) continue;
            var copy = AddTowerBox(collision, "Thatch roof slope",
                Vector3.zero, collider.size);
            // AddTowerBox was called with leaky false, so the roof tag is set here.
            copy.tag = "roof";
            copy.center = collider.center;
            Pose(copy.transform, collider.transform);
        }
    }

    private static MeshFilter ThatchMesh(GameObject roofVisuals)
    {
        if (!roofVisuals) return null;
        // Returns null when either the visuals object or the named child is missing.
        return roofVisuals.transform.Find("_Combined Mesh [high]")?.GetComponent<MeshFilter>();
    }

    private static void MakeCoreWoodBridges(PrefabManager prefabs)
    {
        var floor = prefabs.GetPrefab("wood_floor");
        if (!floor)
        {
            log.LogWarning("ZALDAREX Tweaks could not load the stock floor for its Core Wood bridges.");
            return;
        }
        // Three widths, each as a span and a ramp: six pieces.
        foreach (var width in new[] { 2, 4, 6 })
        {
            MakeBridgePiece(prefabs, floor, width, ramp: false);
            MakeBridgePiece(prefabs, floor, width, ramp: true);
        }
    }

    private static void MakeBridgePiece(PrefabManager prefabs, GameObject stock, int width, bool ramp)
    {
        var kind = ramp ? "Shore Ramp" : "Span";
        var prefab = prefabs.CreateClonedPrefab(
            BridgePrefix + (ramp ? "ramp_" : "span_") + width + "m", stock);
        StripWall(prefab);
        var piece = prefab.GetComponent<Piece>();
        // Replaces StripWall's usage flags with Fortified and Walkable only.
        piece.m_usage = Piece.UsageTagFlags.Fortified |
                        Piece.UsageTagFlags.Walkable;
        piece.m_waterPiece = false;
        piece.m_noInWater = false;
        var halfWidth = width / 2f;
        // The low end is at y -1 for a ramp and 0 for a span; the high end is always at y 0, z 2.
        var lowEnd = new Vector3(0f, BridgeHeight(-BridgeHalfLength, ramp), -BridgeHalfLength);
        var highEnd = Vector3.forward * BridgeHalfLength;
        // Six snaps: the left edge, center and right edge at each end.
        foreach (var end in new[] { lowEnd, highEnd })
            foreach (var offset in new[] { -halfWidth, 0f, halfWidth })
                AddSnap(prefab.transform, "Bridge end", end + Vector3.right * offset);
        AddBridgeDeck(prefab.transform, halfWidth, lowEnd, highEnd);

        var paintedFrame = MeadowFencing.Child(prefab.transform, "Core wood bridge frame");
        var wornFrame = MeadowFencing.Child(prefab.transform, "Worn core wood bridge frame");
        BuildBridgeFrame(paintedFrame, freshWood, prefab.transform, halfWidth, ramp);
        BuildBridgeFrame(wornFrame, wornWood, null, halfWidth, ramp);
        Finish(prefab, paintedFrame, wornFrame,
            $"Core Wood Bridge {kind} ({width} m)",
            ramp
                ? "A four-metre shore approach that rises one metre to the bridge. Turn it around at the far bank."
                : "A four-metre deck with a ten-metre pile at the center of each side. Connect to a matching bridge ramp or span.",
            ramp ? 3 * width + 4 : 4 * width + 8,
            ramp ? 900f + 100f * width : 1200f + 100f * width,
            centerOfMass: new Vector3(0f, ramp ? -0.65f : -0.23f, 0f));
    }

    private static float BridgeHeight(float z, bool ramp)
    {
        if (!ramp) return 0f;
        // For a ramp, height = (z - 2) / 4, so z -2 gives -1, z 0 gives -0.5 and z 2 gives 0.
        return (z - BridgeHalfLength) * BridgeRampRise / (2f * BridgeHalfLength);
    }

    /// <summary>A leaky walking collider laid along the deck from the low to the high end.</summary>
    private static void AddBridgeDeck(Transform parent, float halfWidth, Vector3 lowEnd, Vector3 highEnd)
    {
        var deck = MeadowFencing.Child(parent, "Core wood bridge deck");
        var span = highEnd - lowEnd;
        // The box's local z runs along the deck, so its size uses span length on z.
        deck.localRotation = Quaternion.LookRotation(span, Vector3.up);
        // Shifts the center down half a thickness along the tilted up axis so the top face passes
        // through both end lines; a ramp's length is √17 ≈ 4.12.
        deck.localPosition = (lowEnd + highEnd) / 2f -
                             deck.localRotation * (Vector3.up * BridgeDeckThickness / 2f);
        deck.gameObject.AddComponent<BoxCollider>().size =
            new Vector3(halfWidth * 2f, BridgeDeckThickness, span.magnitude);
        deck.tag = "leaky";
    }

    /// <summary>Decking, side beams, handrails, rail posts, and piles or shore sills of a bridge piece.</summary>
    private static void BuildBridgeFrame(Transform art, Material wood, Transform collision,
        float halfWidth, bool ramp)
    {
        // Side beams, posts and piles sit 0.15 m inside each edge.
        var baseWidth = halfWidth - 0.15f;
        for (var index = 0; index < 20; index++)
        {
            // Twenty planks centered from z -1.9 to 1.9, each 0.09 below the deck line at its own
            // height.
            var z = -BridgeHalfLength + (index + 0.5f) * BraceInset;
            var logTop = BridgeHeight(z, ramp) - BridgeDeckThickness / 2f;
            MeadowFencing.AddPole(art, logMesh, wood, "Split core wood decking",
                new Vector3(-halfWidth, logTop, z), new Vector3(halfWidth, logTop, z), 0.104f, 0.09f);
        }
        foreach (var sideSign in new[] { -1f, 1f })
        {
            var x = sideSign * baseWidth;
            // beamTop is at the low end and beamEnd at the high end.
            var beamTop = new Vector3(x, BridgeHeight(-BridgeHalfLength, ramp), -BridgeHalfLength);
            var beamEnd = new Vector3(x, 0f, BridgeHalfLength);
            MeadowFencing.AddPole(art, logMesh, wood, "Outer deck beam",
                beamTop + Vector3.down * 0.235f, beamEnd + Vector3.down * 0.235f, 0.125f);
            MeadowFencing.AddPole(art, logMesh, wood, "Core wood handrail",
                beamTop + Vector3.up * 0.63f, beamEnd + Vector3.up * 0.63f, 0.072f);
            if (collision)
            {
                var railCollision = MeadowFencing.Child(collision, "Bridge handrail");
                // With the 0.58 height, the box spans 0.14 to 0.72 above the beam line, around the
                // handrail at 0.63.
                railCollision.localPosition = (beamTop + beamEnd) / 2f + Vector3.up * 0.43f;
                railCollision.localRotation = Quaternion.LookRotation(beamEnd - beamTop, Vector3.up);
                var railBox = railCollision.gameObject.AddComponent<BoxCollider>();
                const float RailThickness = 0.15f;
                // This local constant hides the class RailHeight inside this block.
                const float RailHeight = 0.58f;
                var railVector = beamEnd - beamTop;
                railBox.size = new Vector3(
                    RailThickness,
                    RailHeight,
                    railVector.magnitude);
                railCollision.tag = "leaky";
            }
            foreach (var z in new[] { -1.82f, 1.82f })
            {
                // Rail posts follow the ramp height at their z.
                var topY = BridgeHeight(z, ramp);
                var top = new Vector3(x, topY, z);
                MeadowFencing.AddPole(art, stakeMesh, wood, "Palisade rail post",
                    top + Vector3.down * 0.28f, top + Vector3.up * 0.79f, 0.104f);
            }
            if (ramp)
            {
                // Example: the sill sits at y = (-1.71 - 2) / 4 ≈ -0.93.
                var sillTopY = BridgeHeight(-1.71f, ramp);
                var sillTop = new Vector3(x, sillTopY, -1.71f);
                MeadowFencing.AddPole(art, logMesh, wood, "Shore sill post",
                    sillTop + Vector3.down * 0.65f, sillTop + Vector3.up * 0.05f, 0.15f);
                if (collision)
                    AddTowerBox(collision, "Shore sill support", sillTop + Vector3.down * 0.32f,
                        new Vector3(0.28f, 0.64f, 0.28f), leaky: true);
            }
            else
            {
                // The pile runs from -10 to 0.78; its box covers -10.0 to 0.77.
                MeadowFencing.AddPole(art, logMesh, wood, "Ten-metre bridge pile",
                    new Vector3(x, -BridgePostDepth, 0f), new Vector3(x, 0.78f, 0f), 0.226f);
                if (collision)
                    AddTowerBox(collision, "Ten-metre bridge pile", new Vector3(x, -4.615f, 0f),
                        new Vector3(0.4f, 10.77f, 0.4f), leaky: true);
                foreach (var bifurcationZ in new[] { -1.55f, 1.55f })
                    MeadowFencing.AddPole(art, logMesh, wood, "Pile knee brace",
                        new Vector3(x, -1.73f, 0f), new Vector3(x, -0.28f, bifurcationZ), 0.105f);
            }
        }
        MeadowFencing.AddPole(art, logMesh, wood, "Under-deck cross beam",
            new Vector3(-baseWidth, -0.31f, 0f), new Vector3(baseWidth, -0.31f, 0f), 0.135f);
        // Only spans get the low tie between their two piles.
        if (!ramp)
            MeadowFencing.AddPole(art, logMesh, wood, "Pile cross tie",
                new Vector3(-baseWidth, -2.6f, 0f), new Vector3(baseWidth, -2.6f, 0f), 0.124f);
    }

    private static void MakePalisade(PrefabManager prefabs, GameObject wall, string id, string name,
        int cost, float health, params Run[] runs)
    {
        var clone = prefabs.CreateClonedPrefab(Prefix + id, wall);
        StripWall(clone);
        // Distinct uses exact vector equality, so the corner's shared origin produces one snap
        // column, three in all.
        var post = runs.SelectMany(run => new[] { run.Start, run.End })
            .Distinct();
        foreach (var point in post)
            SnapColumn(clone.transform, point);
        foreach (var run in runs)
            AddWallWalkSnaps(clone.transform, run);

        var fresh = MeadowFencing.Child(clone.transform, "Fortified stakes");
        var worn = MeadowFencing.Child(clone.transform, "Worn fortified stakes");
        foreach (var run in runs)
        {
            // Only the fresh pass adds per-stake colliders, parented to the clone root.
            AddRun(fresh, run, freshWood, clone.transform);
            AddRun(worn, run, wornWood);
        }
        var description = id == "slope"
            ? "A palisade that rises one metre over a two-metre run. Turn it around to go downhill."
            : "A thick core wood barrier for defending a perimeter.";
        // The corner palisade is registered but not offered in the hammer.
        Finish(clone, fresh, worn, name, description, cost, health,
            inHammer: id != "corner");
    }

    /// <summary>
    /// Start and End are in piece-local space; a run's direction sets which side is its back.
    /// </summary>
    private readonly struct Run
    {
        internal readonly Vector3 Start;
        internal readonly Vector3 End;

        public Run(Vector3 start, Vector3 end)
        {
            Start = start;
            End = end;
        }
    }
}
