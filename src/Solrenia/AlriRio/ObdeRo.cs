/*
 * Sets up a game plugin at load time. Awake builds one folder host and one Harmony instance and
 * hands them, with the config file and logger, to each feature's Apply method; each feature either
 * patches game methods or subscribes to the vanilla-prefabs-available event. In this file, player
 * weapon damage is scaled by postfixes on item, area-effect, projectile and an optional by-name
 * damage method. A flat-level hoe piece is cloned from the native leveling piece, and its terrain
 * operation is added to ObjectDB on Awake and CopyOtherDB. Roundpole fences and a gate are built
 * from vanilla wall, gate and fence prefabs with procedurally placed poles, and a helper
 * rebalances a wagon chassis around its wheel axle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.AlriRio
{
    /// <summary>
    /// The soft dependencies only order loading; the plugin still loads when they are absent.
    /// </summary>
    [BepInPlugin(Id, "ZALDAREX Tweaks", "1.5.13")]
    [BepInDependency("com.jotunn.jotunn", "2.30.3")]
    [BepInDependency("shudnal.Seasons", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("solrenia.alririo", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class ObdeRoPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as both the plugin GUID and the Harmony owner id, and is passed on to the
        /// gyrocopter assets.
        /// </summary>
        internal const string Id = "com.quabebex.obdero";

        private void Awake()
        {
            // The folder host is rooted at the directory holding this plugin's assembly.
            FolderHost host = new FolderHost(Logger, System.IO.Path.GetDirectoryName(Info.Location));
            // One Harmony instance is shared by every feature, so all patches carry the same owner
            // id.
            Harmony harmony = new Harmony(Id);
            MeadowEncounters.Apply(harmony, Config);
            WeaponDamage.Apply(harmony);
            HoeFlatLevel.Apply(harmony, Logger);
            MeadowFencing.Apply(host.Log);
            PalisadeBuilding.Apply(host.Log);
            CropSeasons.Apply(Config, Logger);
            CultivatedForage.Apply(Logger);
            CaveEncounters.Apply(harmony, Config, Logger);
            CoreWoodBuilding.Apply(host.Log);
            ModularStorage.Apply(Logger);
            // The stonecutter change needs the vanilla prefabs, so it waits for the
            // prefabs-available event instead of running here.
            PrefabManager.OnVanillaPrefabsAvailable += UseCopperStonecutter;
            BossWaves.Apply(harmony, Config);
            CraftingCarts.Apply(harmony, host);
            ValreFen.QolArt.Apply(harmony, host);
            GyrocopterAssets.Apply(Id, host);
        }

        /// <summary>
        /// Swaps every Iron requirement of the stonecutter recipe for Copper, keeping amounts and
        /// recovery flags. It stays subscribed, so a later run finds no Iron left and changes
        /// nothing.
        /// </summary>
        private static void UseCopperStonecutter()
        {
            PrefabManager prefabs = PrefabManager.Instance;
            GameObject table = prefabs.GetPrefab("piece_stonecutter");
            ItemDrop copper = prefabs.GetPrefab("Copper")?.GetComponent<ItemDrop>();
            // Unity's null-or-destroyed check: if either prefab is missing, the recipe is left
            // unchanged.
            if (!table || !copper) { return; }
            foreach (Piece.Requirement requirement in table.GetComponent<Piece>().m_resources)
                if (requirement.m_resItem && requirement.m_resItem.name == "Iron")
                    requirement.m_resItem = copper;
        }
    }

    /// <summary>
    /// Multiplies player damage at several points where the game computes or stores it, using
    /// Harmony postfixes that rewrite the result or the stored damage.
    /// </summary>
    internal static class WeaponDamage
    {
        /// <summary>
        /// Applied through DamageTypes.Modify or a plain multiply, so for example 20 slash becomes
        /// 30.
        /// </summary>
        private const float Multiplier = 1.5f;

        internal static void Apply(Harmony harmony)
        {
            // Binds a postfix by method name within this class, so each postfix name below must
            // match a private static method here.
            void Patch(System.Reflection.MethodInfo original, string postfix)
            {
                harmony.Patch(original, postfix: new HarmonyMethod(typeof(WeaponDamage), postfix));
            }
            // Selects the (int, float) overload of GetDamage explicitly, so other overloads stay
            // unpatched.
            System.Reflection.MethodInfo damage = AccessTools.Method(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage),
                new[] { typeof(int), typeof(float) });
            Patch(damage, nameof(ScaleItem));
            Patch(AccessTools.Method(typeof(Aoe), nameof(Aoe.GetDamage), new[] { typeof(int) }), nameof(ScaleArea));
            Patch(AccessTools.Method(typeof(Projectile), nameof(Projectile.Setup)), nameof(ScaleSecondaryProjectile));
            // The type is looked up by name at runtime, so the patch is added only when that
            // assembly is loaded and the method exists.
            Type showcase = AccessTools.TypeByName("Solrenia.AlriRio.ShotPresentation");
            if (showcase != null)
            {
                System.Reflection.MethodInfo mounted = AccessTools.Method(showcase, "WeaponDamage");
                if (mounted != null) Patch(mounted, nameof(ScaleMounted));
            }
        }

        /// <summary>
        /// Skips items that have no icon unless their drop prefab is the very prefab ObjectDB holds
        /// under that name. Because &amp;&amp; binds tighter than ||, weapons, Ammo and
        /// AmmoNonEquipable always scale, while Consumable scales only with a Projectile attack
        /// type.
        /// </summary>
        private static void ScaleItem(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
        {
            GameObject item = __instance.m_dropPrefab;
            if (__instance.GetIcon() == null && (item == null || ObjectDB.instance?.GetItemPrefab(item.name) != item)) return;
            ItemDrop.ItemData.ItemType type = __instance.m_shared.m_itemType;
            if (__instance.IsWeapon() || type == ItemDrop.ItemData.ItemType.Ammo
                || type == ItemDrop.ItemData.ItemType.AmmoNonEquipable || type == ItemDrop.ItemData.ItemType.Consumable
                && __instance.m_shared.m_attack.m_attackType == Attack.AttackType.Projectile)
                __result.Modify(Multiplier);
        }

        /// <summary>
        /// Harmony injects the private m_owner and m_hitData fields through the triple-underscore
        /// names. Only player-owned areas scale, and only when the area does not take attack
        /// settings from existing hit data.
        /// </summary>
        private static void ScaleArea(Aoe __instance, Character ___m_owner, HitData ___m_hitData,
            ref HitData.DamageTypes __result)
        {
            if (___m_owner is Player && (!__instance.m_useAttackSettings || ___m_hitData == null))
                __result.Modify(Multiplier);
        }

        /// <summary>
        /// Harmony binds owner and hitData to the patched Setup's parameters of the same names. A
        /// player projectile set up without hit data has its own stored m_damage multiplied.
        /// </summary>
        private static void ScaleSecondaryProjectile(Projectile __instance, Character owner, HitData hitData)
        {
            if (owner is Player && hitData == null) __instance.m_damage.Modify(Multiplier);
        }

        /// <summary>
        /// Scales the external method's float result with no conditions, for example 40 becomes 60.
        /// </summary>
        private static void ScaleMounted(ref float __result)
        {
            __result *= Multiplier;
        }
    }

    /// <summary>Levels one 2 m square to the ground height at the player.</summary>

    internal static class HoeFlatLevel
    {
        /// <summary>
        /// Its stable hash code is the key under which the terrain operation is stored in
        /// ObjectDB's hash lookup.
        /// </summary>
        internal const string PrefabName = "zaldarex_hoe_flat_level";
        /// <summary>
        /// Set by Register; while it is still null, RegisterTerrainOp does nothing.
        /// </summary>
        private static TerrainOp flat;
        private static ManualLogSource log;

        /// <summary>
        /// Registration has two paths, the ObjectDB postfixes and a direct call at the end of
        /// Register, so the operation lands whichever of the prefab event and ObjectDB creation
        /// comes first.
        /// </summary>
        internal static void Apply(Harmony harmony, ManualLogSource log)
        {
            HoeFlatLevel.log = log;
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            HarmonyMethod register = new HarmonyMethod(typeof(HoeFlatLevel), nameof(RegisterTerrainOp));
            harmony.Patch(AccessTools.Method(typeof(ObjectDB), "Awake"), postfix: register);
            harmony.Patch(AccessTools.Method(typeof(ObjectDB), "CopyOtherDB"), postfix: register);
        }

        private static void RegisterTerrainOp(ObjectDB __instance)
        {
            // The Contains check keeps the operation from being added twice when Awake,
            // CopyOtherDB and Register all reach the same ObjectDB.
            if (!flat || __instance.m_terrainOps.Contains(flat)) return;
            __instance.m_terrainOps.Add(flat);
            __instance.m_terrainOpsByHash[PrefabName.GetStableHashCode()] = flat;
        }

        private static void Register()
        {
            // Unsubscribes before searching, so a failed search is not retried on later events.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            PrefabManager prefabs = PrefabManager.Instance;
            // Picks the first Hoe build piece that is a ground piece allowing alternate placement,
            // with a TerrainOp that levels or smooths but does not raise.
            GameObject hoe = prefabs.GetPrefab("Hoe")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces?
                .m_pieces.FirstOrDefault(piece =>
                {
                    if (!piece) { return false; }
                    Piece surface = piece.GetComponent<Piece>();
                    if (surface == null || !surface.m_groundPiece || !surface.m_allowAltGroundPlacement) { return false; }
                    TerrainOp operation = piece.GetComponent<TerrainOp>();
                    return operation != null && (operation.m_settings.m_level || operation.m_settings.m_smooth)
                        && !operation.m_settings.m_raise;
                });
            if (!hoe) { log.LogWarning("Flat Level could not find the native Hoe leveling piece."); return; }
            // The clone keeps the hoe piece's components; only its name, description and terrain
            // settings are changed below.
            GameObject piece = prefabs.CreateClonedPrefab(PrefabName, hoe);
            Piece definition = piece.GetComponent<Piece>();
            definition.m_name = "Flat Level";
            definition.m_description = "Flattens a square to the ground height under your feet, within Valheim's terrain limits. Hold alternate placement to use the height at the cursor.";
            flat = piece.GetComponent<TerrainOp>();
            // A fresh Settings object leaves every field not listed at its default, so
            // cultivating, painting and smoothing from the source piece are dropped; only the half
            // offset is carried over.
            flat.m_settings = new TerrainOp.Settings
            {
                m_level = true,
                m_levelRadius = 2f,
                m_square = true,
                m_paintCleared = false,
                m_halfOffset = flat.m_settings.m_halfOffset
            };
            // Clearing the spawn-on-placed object stops placement from spawning the source piece's
            // extra object.
            flat.m_spawnOnPlaced = null;
            PieceManager.Instance.AddPiece(new CustomPiece(piece, "Hoe", false));
            // If ObjectDB already exists when this runs, its Awake postfix has already fired, so
            // the operation is registered directly.
            if (ObjectDB.instance) RegisterTerrainOp(ObjectDB.instance);
        }
    }

    /// <summary>
    /// Rebalances a wagon so the hitch sits at wheel-top height relative to the axle and the body
    /// tips less.
    /// </summary>
    internal static class TowBalance
    {
        internal const float ChassisAngularDamping = 1.25f;

        /// <summary>
        /// Reads the first two entries of m_wheels, so it needs at least two. It returns with the
        /// wagon unchanged if the first wheel has no MeshCollider with a mesh.
        /// </summary>
        internal static void BalanceStockChassis(Vagon wagon)
        {
            Component front = wagon.m_wheels[0];
            Rigidbody rear = wagon.m_wheels[1];
            Vector3 axle = (front.transform.localPosition + rear.transform.localPosition) * 0.5f;
            MeshCollider wheel = front.GetComponentInChildren<MeshCollider>(true);
            if (!wheel || !wheel.sharedMesh) return;
            float radius = WheelRadius(wheel, wagon.transform.up);
            Vector3 offset = wagon.m_attachOffset;
            // Attach height becomes attach point height plus wheel radius minus axle height. For
            // example, 0.5 + 0.6 - 0.2 gives 0.9.
            offset.y = wagon.m_attachPoint.localPosition.y + radius - axle.y;
            wagon.m_attachOffset = offset;
            Rigidbody body = wagon.GetComponent<Rigidbody>();
            // The center of mass sits on the axle in x and z but 0.45 radii below it. A radius of
            // 0.6 places it 0.27 below the axle.
            body.centerOfMass = new Vector3(axle.x, axle.y - radius * 0.45f, axle.z);
            body.angularDamping = ChassisAngularDamping;
        }

        /// <summary>
        /// Takes the mesh's half-extents along each local axis, transforms them with rotation and
        /// scale, and sums the absolute projections onto up. This is the half-height of the
        /// oriented bounding box along up. For extents (0.1, 0.6, 0.6), unrotated at scale 1 with
        /// world up, the result is 0.6. The offset of the bounds center is ignored.
        /// </summary>
        internal static float WheelRadius(MeshCollider wheel, Vector3 up)
        {
            Transform transform = wheel.transform;
            Vector3 extents = wheel.sharedMesh.bounds.extents;
            return Mathf.Abs(Vector3.Dot(transform.TransformVector(Vector3.right * extents.x), up))
                + Mathf.Abs(Vector3.Dot(transform.TransformVector(Vector3.up * extents.y), up))
                + Mathf.Abs(Vector3.Dot(transform.TransformVector(Vector3.forward * extents.z), up));
        }
    }

    internal static class MeadowFencing
    {
        private const string FenceId = "zaldarex_roundpole_fence";
        private const string GateId = "zaldarex_roundpole_gate";
        /// <summary>
        /// Post x on a 2 m panel. BuildFenceVisuals derives a 0.11 inset from each panel end from
        /// it.
        /// </summary>
        private const float PostX = 0.89f;
        /// <summary>
        /// Rail heights as fractions of half the panel height. The gate has a half height of 1, so
        /// it uses them directly as metres.
        /// </summary>
        private static readonly float[] RailHeights = { -0.57f, 0.03f, 0.63f };
        /// <summary>
        /// Holds only the pieces that PieceManager accepted.
        /// </summary>
        internal static readonly List<GameObject> Pieces = new();
        private static ManualLogSource log;

        internal static void Apply(ManualLogSource logger)
        {
            log = logger;
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }

        /// <summary>
        /// Stays subscribed until every source prefab and material is found, and unsubscribes only
        /// after that check passes.
        /// </summary>
        private static void Register()
        {
            PrefabManager prefabs = PrefabManager.Instance;
            GameObject wall = prefabs.GetPrefab("woodwall");
            GameObject gateBase = prefabs.GetPrefab("wood_gate");
            GameObject woodFence = prefabs.GetPrefab("wood_fence");
            WearNTear fenceWear = woodFence ? woodFence.GetComponent<WearNTear>() : null;
            MeshRenderer roundwood = fenceWear?.m_new?.GetComponentInChildren<MeshRenderer>(true);
            MeshRenderer weathered = fenceWear?.m_worn?.GetComponentInChildren<MeshRenderer>(true);
            // The VerticalLog mesh from the vanilla fence is reused for every post and rail and is
            // scaled per pole in AddPole.
            Mesh poleMesh = fenceWear?.m_new?.GetComponentsInChildren<MeshFilter>(true)
                .FirstOrDefault(filter => filter.sharedMesh && filter.sharedMesh.name == "VerticalLog")?.sharedMesh;

            // Clones the wood wall, strips every child except its snap points, and rescales those
            // snap points. A snap at local (1, 1) with width 2, height 2 and rise 1 moves to (1,
            // 1.5), while (-1, -1) moves to (-1, -1.5).
            void Panel(string id, string name, string description, int wood,
                float width, float height, float rise)
            {
                GameObject fence = prefabs.CreateClonedPrefab(id, wall);
                KeepChildren(fence.transform, preserveSnaps: true);
                List<Transform> snaps = new();
                fence.GetComponent<Piece>().GetSnapPoints(snaps);
                foreach (Transform snap in snaps)
                {
                    Vector3 localSnap = snap.localPosition;
                    snap.localPosition = new Vector3(localSnap.x * width / 2f,
                        (localSnap.y * height + localSnap.x * rise) / 2f, localSnap.z);
                }
                SetPanelCollider(fence, width, height, rise);

                // The fresh and worn visuals are separate child groups. The worn one starts
                // hidden, and WearNTear switches between them.
                Transform newPosts = Child(fence.transform, "Roundpoles");
                BuildFenceVisuals(newPosts, poleMesh, roundwood.sharedMaterial, width, height, rise);
                Transform wornPosts = Child(fence.transform, "Worn roundpoles");
                BuildFenceVisuals(wornPosts, poleMesh, weathered.sharedMaterial, width, height, rise);
                wornPosts.gameObject.SetActive(false);
                SetWearVisuals(fence.GetComponent<WearNTear>(), newPosts.gameObject, wornPosts.gameObject);
                AddPiece(fence, name, description, wood);
            }

            Transform gateDoor = gateBase ? gateBase.transform.Find("door") : null;
            BoxCollider wallCollider = wall ? wall.GetComponent<BoxCollider>() : null;
            // Panel is only declared above, so this check runs before any prefab is cloned.
            if (!wall || !wallCollider || !gateBase || !gateDoor || !gateDoor.GetComponent<BoxCollider>()
                || !poleMesh || !roundwood.sharedMaterial || !weathered || !weathered.sharedMaterial)
            { log.LogWarning("ZALDAREX Tweaks could not load the vanilla wood wall, gate hinge, or roundwood material."); return; }
            PrefabManager.OnVanillaPrefabsAvailable -= Register;

            // The trailing arguments are wood cost, width, height and rise, all in metres except
            // the cost.
            Panel(FenceId, "Straight Roundpole Fence",
                "A level roundwood fence that snaps to the standard wall grid.",
                3, 2f, 2f, 0f);
            Panel($"{FenceId}_1m", "Straight Roundpole Fence (1 m)",
                "A narrow panel for closing gaps in a roundpole fence.",
                2, 1f, 2f, 0f);
            Panel($"{FenceId}_low", "Low Roundpole Fence",
                "A low fence that snaps at the same height as a half wall.",
                2, 2f, 1f, 0f);
            Panel($"{FenceId}_slope", "Sloped Roundpole Fence",
                "Climbs one metre across a two-metre run. Turn it around to go downhill.",
                3, 2f, 2f, 1f);

            // Only the door child of the cloned gate survives, the door itself is emptied, and the
            // wall's snap points are copied onto the gate.
            GameObject gate = prefabs.CreateClonedPrefab(GateId, gateBase);
            Transform door = gate.transform.Find("door");
            KeepChildren(gate.transform, keep: door);
            KeepChildren(door);
            CopyWallSnapPoints(wall.GetComponent<Piece>(), gate.transform);

            Transform gateFrame = Child(gate.transform, "Roundpole frame");
            // Both frame posts are solid and span -1 to 0.98, matching the full-height panel
            // posts.
            AddPost(gateFrame, poleMesh, roundwood.sharedMaterial, -PostX, true, bottom: -1f, top: 0.98f);
            AddPost(gateFrame, poleMesh, roundwood.sharedMaterial, +PostX, true, bottom: -1f, top: 0.98f);
            // The door's local x is its hinge position in gate space. Door-space values below
            // subtract it, so the gate-space x -0.775 becomes -0.775 - gateX.
            float gateX = door.localPosition.x;
            foreach (float height in RailHeights)
            {
                // Each rail height gets a short latch-side stub from -1 to -0.81, a hinge-side
                // rail from just past the hinge to 1, and a door rail running from the latch edge
                // to the hinge at 0.
                AddPole(gateFrame, poleMesh, roundwood.sharedMaterial, "Latch-side rail",
                    new Vector3(-1f, height, 0f), new Vector3(-0.81f, height, 0f), 0.075f);
                AddPole(gateFrame, poleMesh, roundwood.sharedMaterial, "Hinge-side rail",
                    new Vector3(gateX + 0.02f, height, 0f), new Vector3(1f, height, 0f), 0.075f);
                AddPole(door, poleMesh, roundwood.sharedMaterial, "Gate rail",
                    new Vector3(-0.775f - gateX, height, 0f),
                    new Vector3(0, height, 0f), 0.075f);
            }
            AddPole(door, poleMesh, roundwood.sharedMaterial, "Diagonal brace",
                new Vector3(-0.13f, -0.63f, -0.077f), new Vector3(-0.775f - gateX + 0.08f, 0.69f, -0.077f), 0.055f);
            AddPole(door, poleMesh, roundwood.sharedMaterial, "Latch",
                new Vector3(-0.775f - gateX - 0.035f, 0.2f, 0.105f),
                new Vector3(-0.775f - gateX + 0.23f, 0.2f, 0.105f), 0.037f);

            BoxCollider collider = door.GetComponent<BoxCollider>();
            // The collider spans from the hinge back to the latch edge. With gateX 0.7, the width
            // is 1.475 and the center is -0.7375.
            float width = gateX - -0.775f;
            collider.center = new Vector3(-width / 2f, 0.015f, 0f);
            collider.size = new Vector3(width, 1.38f, 0.23f);
            // Fresh and worn both point to the same frame, so the gate's appearance does not
            // change with wear.
            SetWearVisuals(gate.GetComponent<WearNTear>(), gateFrame.gameObject, gateFrame.gameObject);
            gate.GetComponent<Door>().m_name = "Straight Roundpole Gate";
            AddPiece(gate, "Straight Roundpole Gate", "A hinged roundwood gate that joins fences and walls.", 5);
        }

        /// <summary>
        /// Wood is the only cost and is recoverable. A piece that PieceManager rejects is neither
        /// tracked nor given an icon.
        /// </summary>
        private static void AddPiece(GameObject piece, string name, string description, int wood)
        {
            Piece component = piece.GetComponent<Piece>();
            component.m_name = name;
            component.m_description = description;
            component.m_resources = new[]
            {
                new Piece.Requirement
                {
                    m_resItem = PrefabManager.Instance.GetPrefab("Wood").GetComponent<ItemDrop>(),
                    m_amount = wood,
                    m_recover = true
                }
            };
            if (!PieceManager.Instance.AddPiece(new CustomPiece(piece, "Hammer", false)))
                return;
            Pieces.Add(piece);
            RenderIcon(piece, component);
        }

        internal static void RenderIcon(GameObject prefab, Piece piece)
        {
            // With no graphics device there is nothing to render into, so the cloned icon is kept.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            Sprite icon = RenderManager.Instance.Render(prefab, Quaternion.Euler(12f, -24f, 0f));
            if (icon) piece.m_icon = icon;
        }

        private static void BuildFenceVisuals(Transform parent, Mesh mesh, Material material, float width, float height, float rise)
        {
            // A 2 m panel puts its posts at ±0.89 and a 1 m panel at ±0.39. Lean raises or lowers
            // each post by the slope at its x: 1 × 0.89 / 2 gives 0.445 on the sloped panel.
            float halfWidth = width / 2f, halfHeight = height / 2f, postX = halfWidth - (1f - PostX);
            float lean = rise * postX / width;
            AddPost(parent, mesh, material, -postX, false, -halfHeight - lean, 0.98f * halfHeight - lean);
            AddPost(parent, mesh, material, +postX, false, -halfHeight + lean, 0.98f * halfHeight + lean);
            // Rails run the full width, with their ends offset by ±rise/2. A 1 m high panel puts
            // them at -0.285, 0.015 and 0.315.
            foreach (float normalisedHeight in RailHeights)
                AddPole(parent, mesh, material, "Rail",
                    new Vector3(-halfWidth, normalisedHeight * halfHeight - rise / 2f, 0f),
                    new Vector3(+halfWidth, normalisedHeight * halfHeight + rise / 2f, 0f), 0.075f);
        }

        /// <summary>
        /// A level panel reuses the wall's box, resized to 86% of the height and lowered by 7%.
        /// With height 2, it spans -1.0 to 0.72.
        /// </summary>
        private static void SetPanelCollider(GameObject fence, float width, float height, float rise)
        {
            BoxCollider flat = fence.GetComponent<BoxCollider>();
            if (rise == 0f)
            {
                flat.center = new Vector3(0f, -0.07f * height, 0f);
                flat.size = new Vector3(width, 0.86f * height, 0.24f);
                return;
            }
            // Destroy is deferred, so the box is disabled first to keep it out of physics until it
            // is removed.
            flat.enabled = false;
            UnityEngine.Object.Destroy(flat);
            // A sloped panel instead gets a convex prism: a parallelogram 0.24 deep whose bottom
            // edge climbs by rise across the width, extruded upward by 0.86 of the height.
            float bottom = -height / 2f;
            Vector3 frontLow = new(-width / 2f, bottom - rise / 2f, -0.12f);
            Vector3 frontHigh = new(width / 2f, bottom + rise / 2f, -0.12f);
            Vector3 RearLow = new(-width / 2f, bottom - rise / 2f, 0.12f);
            Vector3 RearHigh = new(width / 2f, bottom + rise / 2f, 0.12f);
            Mesh mesh = new() { name = "Sloped roundpole collision" };
            mesh.vertices = new[] { frontLow, frontHigh, frontHigh + Vector3.up * 0.86f * height,
                frontLow + Vector3.up * 0.86f * height, RearLow, RearHigh,
                RearHigh + Vector3.up * 0.86f * height, RearLow + Vector3.up * 0.86f * height };
            // Twelve triangles make the six faces of the prism, two per face.
            mesh.triangles = new[] { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4,
                1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7 };
            MeshCollider collider = fence.AddComponent<MeshCollider>();
            collider.convex = true;
            collider.sharedMesh = mesh;
        }

        /// <summary>
        /// Posts have radius 0.1. Solid ones get the tag "leaky" and a box sized to the mesh bounds
        /// in the post's own scaled space.
        /// </summary>
        private static void AddPost(Transform parent, Mesh mesh, Material material, float x, bool solid, float bottom = -1f, float top = 0.98f)
        {
            GameObject post = AddPole(parent, mesh, material, "End post", new(x, bottom, 0f), new(x, top, 0f), 0.1f);
            if (solid)
            {
                post.tag = "leaky";
                BoxCollider collider = post.AddComponent<BoxCollider>();
                collider.center = mesh.bounds.center;
                collider.size = mesh.bounds.size;
            }
        }

        /// <summary>
        /// Turns the pole's local z toward end and scales the mesh so x equals the diameter, y
        /// equals the diameter or twice halfHeight, and z equals the length. A mesh 4 long on a 2 m
        /// pole gets z scale 0.5. The position subtracts the rotated, scaled bounds center, so
        /// off-center meshes still sit between start and end.
        /// </summary>
        internal static GameObject AddPole(Transform parent, Mesh mesh, Material material, string name,
            Vector3 start, Vector3 end, float radius, float? halfHeight = null)
        {
            Transform pole = Child(parent, name);
            Vector3 length = end - start;
            // For nearly vertical poles, forward replaces up as the hint, so LookRotation is not
            // given a direction parallel to its up vector.
            pole.localRotation = Quaternion.LookRotation(length, Mathf.Abs(length.normalized.y) > 0.95f ? Vector3.forward : Vector3.up);
            Bounds bounds = mesh.bounds;
            pole.localScale = new Vector3(radius * 2f / bounds.size.x, (halfHeight ?? radius) * 2f / bounds.size.y, length.magnitude / bounds.size.z);
            pole.localPosition = (start + end) / 2f - pole.localRotation * Vector3.Scale(bounds.center, pole.localScale);
            pole.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            pole.gameObject.AddComponent<MeshRenderer>().sharedMaterial = material;
            return pole.gameObject;
        }

        internal static Transform Child(Transform parent, string name)
        {
            // The child takes the parent's layer so collisions and rendering match the piece.
            GameObject child = new(name) { layer = parent.gameObject.layer };
            child.transform.SetParent(parent, false);
            return child.transform;
        }

        /// <summary>
        /// Each copy keeps the wall snap point's name, pose and scale, is tagged as a snap point,
        /// and starts inactive.
        /// </summary>
        private static void CopyWallSnapPoints(Piece wall, Transform gate)
        {
            List<Transform> sourcePoints = new();
            wall.GetSnapPoints(sourcePoints);
            foreach (Transform source in sourcePoints)
            {
                Transform point = Child(gate, source.name);
                point.SetLocalPositionAndRotation(source.localPosition, source.localRotation);
                point.localScale = source.localScale;
                point.tag = "snappoint";
                point.gameObject.SetActive(false);
            }
        }

        internal static void KeepChildren(Transform parent, bool preserveSnaps = false, Transform keep = null)
        {
            // Walks backward because detaching a child shifts the indices of the ones after it.
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                Transform child = parent.GetChild(i);
                if (child == keep || (preserveSnaps && child.CompareTag("snappoint")))
                    continue;
                // Destroy only happens at frame end, so the child is first deactivated, untagged
                // and detached to keep later GetSnapPoints calls and child counts from seeing it.
                child.gameObject.SetActive(false);
                if (child.CompareTag("snappoint"))
                    child.tag = "Untagged";
                child.SetParent(null, false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
        }

        /// <summary>
        /// The broken state reuses the worn visual. Wet and snow variants are cleared and no
        /// fragments are spawned on destruction.
        /// </summary>
        internal static void SetWearVisuals(WearNTear wear, GameObject fresh, GameObject worn)
        {
            wear.m_new = fresh;
            wear.m_worn = worn;
            wear.m_broken = worn;
            wear.m_wet = null;
            wear.m_snow = null;
            wear.m_snowWorn = null;
            wear.m_snowBroken = null;
            wear.m_fragmentRoots = Array.Empty<GameObject>();
        }
    }
}
