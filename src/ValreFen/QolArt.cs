/*
 * Dresses up three rune pieces and the lodestone magnet item once the zone system has started. It
 * refreshes their icons, swaps each rune's own visuals for tinted copies of an installed
 * lore-stone prefab, and builds a small pendant model for the magnet. Apply must run first: it
 * stores the host used for icons and logging and hooks Finish onto ZoneSystem.Start. Finish skips
 * any prefab that already carries its added child, so later runs do not stack a second model. The
 * lore-stone asset is cached in static fields after its first successful load and shared by all
 * three runes.
 */
namespace ValreFen;

using Solrenia.AlriRio;
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using SoftReferenceableAssets;
using UnityEngine;

internal static class QolArt
{
    /// <summary>
    /// Set by Apply and read by Finish and FitLoreStone, so it must be assigned before the postfix
    /// fires.
    /// </summary>
    private static IModHost host;

    internal static void Apply(HarmonyLib.Harmony harmony, IModHost modHost)
    {
        host = modHost;
        harmony.Patch(AccessTools.Method(typeof(ZoneSystem), "Start"), postfix: new(typeof(QolArt), nameof(Finish)));
    }

    private static void Finish()
    {
        // If either singleton is not ready yet, nothing is changed.
        if (ObjectDB.instance is not { } objects || ZNetScene.instance is not { } scene)
        {
            return;
        }

        foreach (var id in new[] { "ValreFen_StorageRune", "ValreFen_RecyclerRune", "ValreFen_RaidRune" })
        {
            if (scene.GetPrefab(id) is not { } prefab)
            {
                continue;
            }

            var piece = prefab.GetComponent<Piece>();
            // The current icon is passed as the fallback argument.
            piece.m_icon = Files.PrefabIcon(host, id, piece.m_icon);
            // A prefab fitted on an earlier call already has this child, so it keeps its model.
            if (prefab.transform.Find("Valheim lore stone") is null)
            {
                FitLoreStone(prefab, id);
            }
        }

        if (objects.GetItemPrefab("ValreFen_LodestoneMagnet") is not { } magnet)
        {
            return;
        }

        var shared = magnet.GetComponent<ItemDrop>().m_itemData.m_shared;
        // A null or empty icon array gives a null fallback instead of an index error.
        var fallback = shared.m_icons is { Length: > 0 } ? shared.m_icons[0] : null;
        shared.m_icons = [Files.PrefabIcon(host, magnet.name, fallback)];
        // Reuses the item's "attach" child, or creates one at the origin, so the pendant always
        // has a parent.
        var anchor = magnet.transform.Find("attach") ?? WagonModel.Child(magnet.transform, "attach", Vector3.zero);
        if (anchor.Find("Lodestone pendant") is null)
        {
            BuildMagnet(objects, anchor);
        }
    }

    /// <summary>
    /// Both are filled only after a successful load, so a failed attempt is retried on the next
    /// call.
    /// </summary>
    private static SoftReference<GameObject> loreAsset;
    private static GameObject loreStone;

    private const string LorePath = "Assets/world/Props/RuneStones/RuneStone_Boars.prefab";

    private static void FitLoreStone(GameObject target, string id)
    {
        if (loreStone is null)
        {
            // The path is matched case-insensitively. When nothing matches, the default entry
            // comes back, and an invalid ID leaves the rune with its native visuals.
            var entry = Runtime.GetAllAssetPathsInBundleMappedToAssetID()
                .FirstOrDefault(entry => string.Equals(entry.Key, LorePath, StringComparison.OrdinalIgnoreCase));
            var assetId = entry.Value;
            if (!assetId.IsValid)
            {
                host.Log.LogWarning("The installed Valheim lore-stone asset was unavailable. Using the native ward visual.");
                return;
            }
            loreAsset = new(entry.Value);
            loreAsset.Load();
            loreStone = loreAsset.Asset;
            // A load that yields no asset leaves loreStone null and the target untouched.
            if (loreStone is null)
            {
                return;
            }
        }
        var asset = loreStone.transform;
        // Collects renderers that appear only in LOD1 or later, never in LOD0. For example, LOD0
        // {A}, LOD1 {B} and LOD2 {B, C} give {B, C}, so only the full-detail meshes get copied.
        HashSet<Renderer> reducedLods = loreStone.GetComponentsInChildren<LODGroup>()
            .SelectMany(group =>
            {
                var lods = group.GetLODs();
                return lods.Skip(1).SelectMany(lod => lod.renderers).Except(lods.Take(1).SelectMany(lod => lod.renderers));
            })
            .ToHashSet();
        var meshes = loreStone.GetComponentsInChildren<MeshRenderer>()
            .Where(renderer => renderer.enabled && !reducedLods.Contains(renderer) && renderer.GetComponent<MeshFilter>()?.sharedMesh is not null)
            .ToArray();
        // Returning here, before the root is made and the rune meshes are hidden, leaves the
        // target unchanged.
        if (meshes.Length == 0)
        {
            return;
        }

        // The raid rune and any other id fall through to orange.
        Color color = id switch
        {
            "ValreFen_StorageRune" => new(0.24f, 0.71f, 1f),
            "ValreFen_RecyclerRune" => new(0.34f, 0.94f, 0.35f),
            _ => new(1f, 0.5f, 0.16f)
        };
        var root = WagonModel.Child(target.transform, "Valheim lore stone", Vector3.zero);
        // Runs before any copy exists under the root, so only the target's own meshes are hidden,
        // including inactive ones.
        foreach (var mesh in target.GetComponentsInChildren<MeshRenderer>(true))
        {
            mesh.enabled = false;
        }
        // Collects the eight corners of every copied mesh in the target's local space. The first
        // corner seeds the box, and each later one expands it.
        Bounds bounds = default;
        bool first = true;
        var found = 0;
        foreach (var source in meshes)
        {
            var shared = source.GetComponent<MeshFilter>().sharedMesh;
            // Position and rotation are taken relative to the lore-stone root, so the copies keep
            // their layout under the new root.
            var copy = WagonModel.Child(root, source.name, asset.InverseTransformPoint(source.transform.position));
            copy.localRotation = Quaternion.Inverse(asset.rotation) * source.transform.rotation;
            copy.localScale = source.transform.lossyScale;
            copy.gameObject.AddComponent<MeshFilter>().sharedMesh = shared;
            var materials = source.sharedMaterials;
            for (var index = 0; index < materials.Length; index++)
            {
                var current = materials[index];
                var main = current is not null && current.HasProperty("_MainTex") ? current.mainTexture : null;
                var emission = current is not null && current.HasProperty("_EmissionMap") ? current.GetTexture("_EmissionMap") : null;
                // A material counts as a glyph when its main or emission texture name, or its own
                // name, mentions runes.
                var isGlyph = main?.name.Contains("runestone_runes", StringComparison.OrdinalIgnoreCase) == true ||
                    emission?.name.Contains("runestone_runes", StringComparison.OrdinalIgnoreCase) == true;
                if (current is null || !(isGlyph || current.name.Contains("runes", StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                // Cloning keeps the shared lore-stone material unchanged.
                var glow = new Material(current) { name = $"{id} rune glow" };
                if (glow.HasProperty("_EmissionColor"))
                {
                    // Keeps the original HDR brightness. An existing emission peak of 3 gives
                    // color × 3, while a dim or black one gives color × 1.
                    glow.SetColor("_EmissionColor", color * Mathf.Max(1f, current.GetColor("_EmissionColor").maxColorComponent));
                }
                else if (glow.HasProperty("_TintColor"))
                {
                    glow.SetColor("_TintColor", color);
                }
                else if (glow.HasProperty("_Color"))
                {
                    glow.SetColor("_Color", color);
                }
                materials[index] = glow;
                found++;
            }
            copy.gameObject.AddComponent<MeshRenderer>().sharedMaterials = materials;
            foreach (var x in new[] { -1f, 1f })
                foreach (var y in new[] { -1f, 1f })
                    foreach (var z in new[] { -1f, 1f })
                    {
                        var point = target.transform.InverseTransformPoint(copy.TransformPoint(shared.bounds.center + Vector3.Scale(shared.bounds.extents, new(x, y, z))));
                        if (first)
                        {
                            bounds = new(point, Vector3.zero);
                        }
                        else
                        {
                            bounds.Encapsulate(point);
                        }
                        first = false;
                    }
        }
        // Normalize unpredictable upstream coordinates and scale to a 1.5m marker.
        var scale = Mathf.Min(1f, 1.5f / Mathf.Max(0.1f, bounds.size.y));
        root.localScale = Vector3.one * scale;
        // Centres x and z and puts the bottom at y = 0. Because the root scales about its own
        // origin, the offsets are scaled too: centre x 0.4, min y −0.2 and scale 0.5 give (−0.2,
        // 0.1, …).
        root.localPosition = new Vector3(-bounds.center.x, -bounds.min.y, -bounds.center.z) * scale;
        // The old colliders are turned off so the box below is the only collision shape.
        foreach (var collider in target.GetComponentsInChildren<Collider>(true))
        {
            collider.enabled = false;
        }
        var body = target.AddComponent<BoxCollider>();
        body.size = bounds.size * scale;
        // Shifts the box up by half its height so it rests on the ground, matching the model's
        // bottom at y = 0.
        body.center = Vector3.up * body.size.y * 0.5f;
        foreach (var light in target.GetComponentsInChildren<Light>(true))
        {
            light.color = color;
        }
        host.Log.LogInfo($"{id} fitted with {meshes.Length} installed lore-stone meshes and {found} recolored glyph materials.");
        // When no glyph material was recognised, the distinct material and texture names are
        // logged so the name checks can be matched against them.
        if (found == 0)
        {
            host.Log.LogWarning($"Lore-stone materials: {string.Join(", ", meshes.SelectMany(mesh => mesh.sharedMaterials).Where(material => material is not null).Select(material => $"{material.name} ({material.mainTexture?.name})").Distinct())}");
        }
    }

    private static void BuildMagnet(ObjectDB db, Transform anchor)
    {
        // Collected before the pendant child exists, so only the item's original meshes are
        // hidden.
        foreach (var source in anchor.GetComponentsInChildren<MeshRenderer>(true))
        {
            source.enabled = false;
        }
        // Gives a point on a circle of radius 0.064 centred at y = 0.099 in the XY plane, with 0°
        // at the top. For example, 0° gives (0, 0.163, 0) and 90° gives (0.064, 0.099, 0).
        Vector3 Point(float angle) => new(Mathf.Sin(angle * Mathf.Deg2Rad) * 0.064f, 0.099f + Mathf.Cos(angle * Mathf.Deg2Rad) * 0.064f, 0f);
        var model = new WagonModel(db, WagonModel.Child(anchor, "Lodestone pendant", Vector3.zero));
        // Ten beams, each spanning 21°, run from −105° to 105°. This leaves a 150° gap centred on
        // the bottom of the circle.
        for (var index = 0; index < 10; index++)
        {
            model.Beam("iron", Point(-105f + index * 21f), Point(-84f + index * 21f), 0.027f, 0.026f);
        }
        for (var side = -1; side <= 1; side += 2)
        {
            model.Box("iron", side * 0.062f, 0.058f, 0f, 0.029f, 0.053f, 0.027f);
            model.Box("bronze", side * 0.062f, 0.041f, 0f, 0.035f, 0.018f, 0.033f);
        }
        model.Box("blackmetal", 0f, 0.121f, 0f, 0.044f, 0.048f, 0.036f, new(7f, -6f, 35f));
        model.Box("bronze", 0f, 0.171f, 0f, 0.029f, 0.017f, 0.021f);
        // Called last, after every beam and box has been added.
        model.Commit();
    }
}
