/*
 * Adds three snap-together storage pieces to the Hammer once Jotunn reports that vanilla prefabs
 * are available. Apply stores the logger and subscribes Register. Register looks up the vanilla
 * chest, the Wood item and the beam, floor and iron materials, and logs a warning and stops if any
 * is missing. Each piece is a clone of the chest with a new box model built from scaled copies of
 * one beam mesh, a box collider and a grid of snap points sized to its width and height. The item
 * plaques on its doors are filled in at run time by StorageItemLabel.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Managers;
using static Solrenia.AlriRio.MeadowFencing;

namespace Solrenia.AlriRio;

internal static class ModularStorage
{
    /// <summary>
    /// Set by Apply. Register dereferences it, so Apply must run before the event fires.
    /// </summary>
    private static ManualLogSource? log;

    internal static void Apply(ManualLogSource logger)
    {
        log = logger;
        PrefabManager.OnVanillaPrefabsAvailable += Register;
    }

    private static void Register()
    {
        // Unsubscribing first means the pieces are built only once, even if the event is raised
        // again.
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        var prefabs = PrefabManager.Instance;
        var chest = prefabs.GetPrefab("piece_chest_wood");
        var wood = prefabs.GetPrefab("Wood")?.GetComponent<ItemDrop>();
        // The first child mesh named "new" that has a mesh assigned becomes the unit block that
        // every model part is scaled from. Its renderer's material becomes the frame wood.
        var beam = prefabs.GetPrefab("wood_beam")?.GetComponentsInChildren<MeshFilter>(true)
            .FirstOrDefault(mesh => mesh.name == "new" && mesh.sharedMesh);
        // The plank's material supplies the panel wood, and the iron item's material below
        // supplies the hardware.
        var floor = prefabs.GetPrefab("wood_floor_1x1")?.GetComponentsInChildren<MeshFilter>(true)
            .FirstOrDefault(mesh => mesh.name == "plank (8)" && mesh.sharedMesh);
        var iron = prefabs.GetPrefab("Iron")?.GetComponentInChildren<MeshRenderer>(true);
        // Unity's bool conversion is false for null and destroyed objects, so this also catches a
        // missing child mesh or component.
        if (!chest || !wood || !beam || !floor || !iron)
        {
            log!.LogWarning("ZALDAREX Tweaks could not load the vanilla chest or the wood and iron materials for snap storage.");
            return;
        }

        var model = new StorageModel(
            beam.sharedMesh,
            beam.GetComponent<MeshRenderer>().sharedMaterial,
            floor.GetComponent<MeshRenderer>().sharedMaterial,
            iron.sharedMaterial);

        // Builds one piece. Width and height are the case size in model units. Columns and rows
        // set the slot grid, and cost is the Wood required, recovered on removal. Example: "chest"
        // passes 2 by 1 with 6 by 4 slots, so its description says 24 stacks and it costs 16 Wood.
        void Add(string id, string name, int width, int height, int columns, int rows, int cost)
        {
            var prefab = prefabs.CreateClonedPrefab("zaldarex_storage_" + id, chest);
            KeepChildren(prefab.transform, false, null);
            // The chest's own colliders are removed so that only the box added below gives the
            // piece its shape.
            foreach (var existing in prefab.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(existing);
            var piece = prefab.GetComponent<Piece>();
            piece.m_name = name;
            piece.m_description = $"Snaps to storage and building pieces. Holds {columns * rows} stacks.";
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = cost, m_recover = true } };
            piece.m_category = Piece.PieceCategory.Furniture;
            // These four flags let the piece be placed off the ground and on floors.
            piece.m_groundOnly = false;
            piece.m_groundPiece = false;
            piece.m_notOnFloor = false;
            piece.m_clipGround = false;
            var container = prefab.GetComponent<Container>();
            container.m_name = name;
            container.m_width = columns;
            container.m_height = rows;
            // The hover text rises with the case: 0.6 above the base for height 1, and 1.2 for
            // height 2.
            container.m_hoverOffset = height * 0.6f;
            var wear = prefab.GetComponent<WearNTear>();
            // Marking the piece as a support lets other pieces rest on it. The wear-stage objects
            // are cleared, so no damage-stage model is swapped in.
            wear.m_supports = true;
            wear.m_new = wear.m_worn = wear.m_broken = null;
            model.Build(container, width, height);
            var collider = prefab.AddComponent<BoxCollider>();
            // Centring the collider at half the height puts the piece's pivot at its base. Each
            // side is 0.012 smaller than the grid size, so pieces placed edge to edge do not
            // overlap. Example: width 2 gives 1.988.
            collider.center = Vector3.up * (height * 0.5f);
            collider.size = new Vector3(width - 0.012f, height - 0.012f, 0.988f);
            AddSnaps(prefab.transform, width, height);
            // With no graphics device (headless), icon rendering is skipped and the cloned chest's
            // icon is kept.
            if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                // The icon is rendered at a fixed three-quarter view. It is replaced only if
                // rendering returned a sprite.
                var icon = RenderManager.Instance.Render(prefab, Quaternion.Euler(14f, 156f, 0f));
                if (icon) piece.m_icon = icon;
            }
            PieceManager.Instance.AddPiece(new CustomPiece(prefab, "Hammer", false));
        }

        Add("crate", "Storage Crate", 1, 1, 4, 3, 8);
        Add("chest", "Storage Chest", 2, 1, 6, 4, 16);
        Add("cabinet", "Storage Cabinet", 2, 2, 8, 6, 32);
    }

    /// <summary>
    /// Puts a snap point at each whole-unit corner of the front and back faces,
    /// (width+1)·(height+1)·2 in all. Example: width 2, height 1 gives x of -1, 0 and 1, y of 0 and
    /// 1, z of ±0.5, for 12 points.
    /// </summary>
    private static void AddSnaps(Transform root, int width, int height)
    {
        for (var row = 0; row <= height; ++row)
        for (var column = 0; column <= width; ++column)
        for (var depth = 0; depth <= 1; ++depth)
        {
            var snap = Child(root, "Storage snap");
            snap.localPosition = new Vector3(column - width * 0.5f, row, depth - 0.5f);
            snap.tag = "snappoint";
            snap.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Builds the case from boxes that all share one plank mesh. The tinted materials are created
    /// once per Register and shared by all three pieces.
    /// </summary>
    private sealed class StorageModel
    {
        private readonly Mesh plank;
        private readonly Material frame, panels, innerWood, hardware, plaque;

        internal StorageModel(Mesh plank, Material frame, Material panels, Material hardware)
        {
            this.plank = plank;
            // Tinted copies leave the vanilla materials unchanged.
            this.frame = Tint(frame, "Storage frame", new Color(0.75f, 0.58f, 0.43f));
            this.panels = panels;
            innerWood = Tint(panels, "Recessed storage boards", new Color(0.72f, 0.64f, 0.53f));
            this.hardware = hardware;
            // A dark, matte copy of the panel wood, so the item sprite stands out against the
            // plaque.
            plaque = Tint(panels, "Dark storage label wood", new Color(0.29f, 0.25f, 0.21f));
            if (plaque.HasProperty("_Metallic")) plaque.SetFloat("_Metallic", 0f);
            if (plaque.HasProperty("_Glossiness")) plaque.SetFloat("_Glossiness", 0.05f);
            if (plaque.HasProperty("_Smoothness")) plaque.SetFloat("_Smoothness", 0.05f);
            if (plaque.HasProperty("_MetallicGlossMap")) plaque.SetTexture("_MetallicGlossMap", null);
            plaque.DisableKeyword("_METALLICGLOSSMAP");
        }

        /// <summary>
        /// x is centred on the pivot, y rises from the base and the front is at about z = +0.44.
        /// The closed and open door sets are sibling groups handed to the container as its closed
        /// and open objects. The open set starts inactive, so a new piece shows closed doors.
        /// </summary>
        internal void Build(Container container, int width, int height)
        {
            var root = container.transform;
            var model = Child(root, "Square wooden case");
            var halfWidth = width * 0.5f;
            var middle = height * 0.5f;
            for (var side = -1; side <= 1; side += 2)
            {
                Block(model, "Side panel", new Vector3(side * (halfWidth - 0.06f), middle, 0f), new Vector3(0.095f, height - 0.072f, 0.97f), panels);
                Block(model, "Front post", new Vector3(side * (halfWidth - 0.071f), middle, 0.438f), new Vector3(0.113f, height - 0.045f, 0.104f), frame);
            }
            Block(model, "Back", new Vector3(0f, middle, -0.438f), new Vector3(width - 0.145f, height - 0.091f, 0.091f), innerWood);
            Block(model, "Top", new Vector3(0f, height - 0.045f, 0f), new Vector3(width - 0.022f, 0.073f, 0.974f), panels);
            Block(model, "Base", new Vector3(0f, 0.052f, 0f), new Vector3(width - 0.022f, 0.087f, 0.974f), frame);
            Block(model, "Front sill", new Vector3(0f, 0.103f, 0.442f), new Vector3(width - 0.13f, 0.08f, 0.092f), frame);
            Block(model, "Front header", new Vector3(0f, height - 0.16f, 0.437f), new Vector3(width - 0.125f, 0.183f, 0.102f), frame);
            // Only the 2-high cabinet gets a shelf, placed near its middle height.
            if (height == 2) Block(model, "Interior shelf", new Vector3(0f, 0.94f, -0.055f), new Vector3(width - 0.18f, 0.065f, 0.73f), innerWood);
            var shut = Child(model, "Front doors shut");
            var open = Child(model, "Front doors open");
            // Worked example for width 2, height 1: the opening is 1.718 wide, with two panes, so
            // each door is (1.718 − 0.027)/2 = 0.8455. The doors are 0.58 tall and centred at y =
            // 0.154 + 0.29 = 0.444. For width 1 there is a single door 0.718 wide.
            var openingWidth = width - 0.282f;
            var doorHeight = height - 0.42f;
            var doorY = 0.154f + doorHeight * 0.5f;
            var panes = width == 1 ? 1 : 2;
            var doorWidth = (openingWidth - (panes - 1) * 0.027f) / panes;
            // The left door's hinge sits at the opening's left edge and its boards extend toward
            // +x. Only this door, in both its shut and open copies, carries the item plaque.
            var leftLabel = Door(shut, -openingWidth * 0.5f, 1, doorY, doorWidth, doorHeight, false);
            var leftOpenLabel = Door(open, -openingWidth * 0.5f, 1, doorY, doorWidth, doorHeight, true);
            if (panes == 2)
            {
                Door(shut, openingWidth * 0.5f, -1, doorY, doorWidth, doorHeight, false);
                Door(open, openingWidth * 0.5f, -1, doorY, doorWidth, doorHeight, true);
            }
            container.m_closed = shut.gameObject;
            container.m_open = open.gameObject;
            container.m_open.SetActive(false);
            // Both labels are passed so the item art shows whether the doors are shut or open.
            StorageItemLabel.Attach(root.gameObject,
                MakeLabel(leftLabel, doorWidth),
                MakeLabel(leftOpenLabel, doorWidth));
        }

        /// <summary>
        /// Finds the frontmost z of the door's existing blocks in hinge space, as local z plus
        /// scaled mesh bounds. It then places a dark plaque whose front face sits 0.003 beyond
        /// that, centred half a door width from the hinge. A sprite mount goes 0.018 in front of
        /// it, turned 180° about y. The sprite starts disabled until StorageItemLabel assigns an
        /// icon.
        /// </summary>
        private SpriteRenderer MakeLabel(Transform door, float width)
        {
            var faceZ = float.NegativeInfinity;
            foreach (var mesh in door.GetComponentsInChildren<MeshFilter>(true))
            {
                faceZ = Mathf.Max(faceZ,
                    mesh.transform.localPosition.z + mesh.transform.localScale.z * mesh.sharedMesh.bounds.max.z);
            }
            var scale = new Vector3(0.444f, 0.409f, 0.038f);
            // Subtracting the plaque's scaled forward extent puts its front face exactly at faceZ
            // + 0.003.
            var center = new Vector3(width * 0.5f, 0f, faceZ + 0.003f - plank.bounds.max.z * scale.z);
            Block(door, "Item plaque", center, scale, plaque);
            var mount = Child(door, "Item art mount");
            // This adds back the same extent, giving the plaque's front face.
            var faceOutward = center.z + plank.bounds.max.z * scale.z;
            mount.localPosition = new Vector3(center.x, center.y, faceOutward + 0.018f);
            mount.localRotation = Quaternion.Euler(0f, 180f, 0f);
            var art = Child(mount, "Dominant item art");
            var renderer = art.gameObject.AddComponent<SpriteRenderer>();
            renderer.enabled = false;
            return renderer;
        }

        /// <summary>
        /// Builds one door under a hinge at the opening's edge. With side +1 (left) the parts
        /// extend toward +x, and with side −1 (right) toward −x. The open copy is turned 58° about
        /// y, in opposite directions for the two sides. The returned hinge is the parent that
        /// MakeLabel attaches to.
        /// </summary>
        private Transform Door(Transform parent, float hingeX, int side, float y, float width, float height, bool open)
        {
            var hinge = Child(parent, side == 1 ? "Left hinge" : "Right hinge");
            hinge.localPosition = new Vector3(hingeX, y, 0.439f);
            hinge.localRotation = Quaternion.Euler(0f, open ? -side * 58f : 0f, 0f);
            var sheetWidth = width / 4f;
            // Four boards split the door width equally, leaving a 0.008 gap between them and
            // alternating panel and inner wood.
            for (var board = 0; board < 4; ++board)
            {
                Block(hinge, "Door plank", new Vector3(side * (board + 0.5f) * sheetWidth, 0f, -0.019f),
                    new Vector3(sheetWidth - 0.008f, height, 0.057f), board % 2 == 0 ? panels : innerWood);
            }
            var edge = side * width * 0.5f;
            // Iterates bottom (−1) and top (+1): the crosspieces sit near each end and the iron
            // hinges at ±28% of the height.
            for (var side_level = -1; side_level <= 1; side_level += 2)
            {
                Block(hinge, "Door crosspiece", new Vector3(edge, side_level * (height * 0.5f - 0.046f), 0.022f), new Vector3(width, 0.071f, 0.026f), frame);
                Block(hinge, "Iron hinge", new Vector3(side * 0.045f, side_level * height * 0.28f, 0.029f), new Vector3(0.11f, 0.049f, 0.032f), hardware);
            }
            // The handle sits 0.099 in from the door's free edge, with two mounts just above and
            // below it.
            var handle = side * (width - 0.099f);
            for (var mount = -1; mount <= 1; mount += 2) Block(hinge, "Handle mount", new Vector3(handle, mount * 0.055f, 0.024f), new Vector3(0.05f, 0.034f, 0.057f), hardware);
            Block(hinge, "Iron handle", new Vector3(handle, 0f, 0.048f), new Vector3(0.031f, 0.145f, 0.025f), hardware);
            return hinge;
        }

        /// <summary>
        /// Each part is a child holding the shared plank mesh. Its size is applied as local scale,
        /// so dimensions are multiples of that mesh's extent.
        /// </summary>
        private void Block(Transform parent, string name, Vector3 center, Vector3 size, Material material)
        {
            var part = Child(parent, name);
            part.localPosition = center;
            part.localScale = size;
            part.gameObject.AddComponent<MeshFilter>().sharedMesh = plank;
            part.gameObject.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        /// <summary>
        /// Copies the source material so the tint does not alter the original. The colour is
        /// multiplied only where the shader has _Color.
        /// </summary>
        private static Material Tint(Material source, string name, Color multiplier)
        {
            var material = new Material(source) { name = name };
            if (material.HasProperty("_Color")) material.color *= multiplier;
            return material;
        }
    }
}
