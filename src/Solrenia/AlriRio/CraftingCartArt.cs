/*
 * Builds a workshop model on a cart and mounts station and extension visuals onto it. Build runs
 * first. It creates a rack from boxes and a lantern, copies the station's visible meshes into a
 * scaled mount, and returns the rack, which Upgrade then uses as the parent for hidden extension
 * mounts. Mount filters out lower LOD, snow and damaged renderers. It fits the copied meshes into
 * a target box and swaps textured piece materials for cached, darker copies from DrySurface. The
 * dry shader is looked up once, the first time Build finds one, and is kept in static state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Solrenia.AlriRio
{
  internal static class CraftingCartArt
  {
    /// <summary>
    /// Cache from each source material to its dry copy, so every renderer sharing a material also
    /// shares one copy.
    /// </summary>
    private static readonly Dictionary<Material, Material> DrySurfaces = new();
    /// <summary>
    /// Stays null if no "Standard" material is found, and then the search runs again on the next
    /// Build.
    /// </summary>
    private static Shader dryShader;

    /// <summary>
    /// The bench out value is the station mount, or the procedural fittings when the mount copied
    /// nothing for the artisan station.
    /// </summary>
    internal static Transform Build(ObjectDB db, Vagon wagon, GameObject station, out Transform bench)
    {
      if (dryShader is null)
      {
        // Takes the shader of the first non-null material named "Standard" among the mesh
        // renderers of the two item prefabs, including inactive children.
        dryShader = new[] { db.GetItemPrefab("CookedMeat"), db.GetItemPrefab("Iron") }
          .Where(item => item != null)
          .SelectMany(item => item.GetComponentsInChildren<MeshRenderer>(true))
          .SelectMany(renderer => renderer.sharedMaterials)
          .FirstOrDefault(material => material != null && material.shader.name == "Standard")?.shader;
      }

      var rack = WagonModel.Child(wagon.transform, "Workshop", Vector3.zero);
      // The horizontal part of the attach point's offset; the rack faces away from it.
      var alwaysForward = Vector3.ProjectOnPlane(wagon.m_attachPoint.localPosition, Vector3.up);
      // Skips the rotation when the offset is under 0.1 units horizontally, because LookRotation
      // needs a non-zero direction.
      if (alwaysForward.sqrMagnitude > 0.01f)
        rack.localRotation = Quaternion.LookRotation(-alwaysForward);
      var model = new WagonModel(db, rack);
      model.Box("wood", 0, 0.84f, 0.02f, 1.28f, 0.13f, 1.45f);
      // Runs for side -1 and +1 only, so each call made with a side factor builds a mirrored pair.
      for (var side = -1; side <= 1; side += 2)
      {
        model.Box("rawwood", side * 0.55f, 0.76f, 0.02f, 0.11f, 0.14f, 1.43f);
        model.Box("iron", side * 0.58f, 0.912f, 0.46f, 0.11f, 0.033f, 0.2f);
        model.Box("iron", side * 0.58f, 0.912f, -0.42f, 0.11f, 0.033f, 0.2f);
      }
      model.Box("wood", -0.48f, 1.08f, 0.56f, 0.055f, 0.43f, 0.055f);
      model.Box("iron", -0.48f, 1.31f, 0.56f, 0.15f, 0.033f, 0.14f);
      model.Box("iron", -0.48f, 1.17f, 0.56f, 0.13f, 0.032f, 0.12f);
      for (var side = -1; side <= 1; side += 2)
      {
        model.Box("bronze", -0.48f + side * 0.055f, 1.24f, 0.56f, 0.018f, 0.13f, 0.11f);
        model.Box("bronze", -0.48f, 1.24f, 0.56f + side * 0.05f, 0.11f, 0.13f, 0.018f);
      }
      // Commit follows every Box call for this model.
      model.Commit();
      // Sits beside the top of the post built from the boxes at -0.48, 0.56.
      var lantern = WagonModel.Child(rack, "Lantern light", new Vector3(-0.44f, 1.35f, 0.57f)).gameObject.AddComponent<Light>();
      lantern.color = new Color(1.0f, 0.59f, 0.24f);
      lantern.intensity = 0.85f;
      lantern.range = 4.0f;
      lantern.shadows = LightShadows.None;

      bench = Mount(rack, station, station.name + " workshop model",
        new Vector3(0.025f, 0.9f, -0.09f), new Vector3(1.11f, 0.76f, 1.3f)).transform;
      // An empty mount means every renderer was filtered out or lacked a mesh.
      if (bench.childCount == 0 && station.name == "piece_artisanstation")
        bench = AddArtisanBench(db, rack);
      return rack;
    }

    private static Transform AddArtisanBench(ObjectDB db, Transform rack)
    {
      var bench = WagonModel.Child(rack, "Artisan bench fittings", new Vector3(0.025f, 0.9f, -0.09f));
      var model = new WagonModel(db, bench);
      for (var side = -1; side <= 1; side += 2)
      {
        model.Box("rawwood", side * 0.39f, 0.16f, 0, 0.13f, 0.32f, 0.63f);
        model.Box("bronze", side * 0.36f, 0.32f, 0, 0.055f, 0.075f, 0.74f);
      }
      model.Box("dark", 0, 0.34f, 0, 0.83f, 0.12f, 0.72f);
      model.Box("iron", 0, 0.41f, 0.02f, 0.5f, 0.04f, 0.4f);
      model.Bearing(0.19f, 0.48f, -0.15f, 0.062f, 0.17f, "bronze");
      model.Cylinder("bronze", -0.22f, 0.46f, 0.2f, 0.075f, 0.11f);
      model.Box("iron", -0.03f, 0.45f, 0.23f, 0.29f, 0.052f, 0.053f, new Vector3(0, -19, 0));
      model.Commit();
      return bench;
    }

    /// <summary>
    /// Spreads extensions along one row. With total 3, index 0, 1 and 2 map to -0.58, -0.05 and
    /// 0.48; a single extension sits at 0.46. The mount starts inactive.
    /// </summary>
    internal static GameObject Upgrade(Transform rack, GameObject extension, int index, int total)
    {
      var across = total == 1 ? 0.46f : Mathf.Lerp(-0.58f, 0.48f, index / (float)(total - 1));
      var mounted = Mount(rack, extension, extension.name, new Vector3(-0.56f, 1.01f, across), new Vector3(0.21f, 0.26f, 0.172f));
      mounted.SetActive(false);
      return mounted;
    }

    private static GameObject Mount(Transform parent, GameObject stock, string name, Vector3 foot, Vector3 space)
    {
      var mount = WagonModel.Child(parent, name, Vector3.zero);
      // A renderer listed in LOD 1 or higher is dropped unless LOD 0 also lists it.
      var removed = new HashSet<Renderer>();
      foreach (var group in stock.GetComponentsInChildren<LODGroup>(true))
      {
        var levels = group.GetLODs();
        for (var level = 1; level < levels.Length; ++level)
          removed.UnionWith(levels[level].renderers);
        if (levels.Length > 0)
          removed.ExceptWith(levels[0].renderers);
      }
      // Snow overlay renderers named by WearNTear are always excluded.
      foreach (var wear in stock.GetComponentsInChildren<WearNTear>(true))
      {
        removed.Add(wear.m_snow);
        removed.Add(wear.m_snowWorn);
        removed.Add(wear.m_snowBroken);
      }

      var any = false;
      var bounds = new Bounds();
      foreach (var renderer in stock.GetComponentsInChildren<Renderer>(true))
      {
        var mesh = renderer is SkinnedMeshRenderer skinned ? skinned.sharedMesh : (renderer as MeshRenderer)?.GetComponent<MeshFilter>()?.sharedMesh;
        // Skips renderers with no mesh, disabled renderers, excluded renderers and any under a
        // hidden node.
        if (!mesh || !renderer.enabled || removed.Contains(renderer) || Hidden(renderer.transform, stock.transform))
          continue;
        // The matrix maps the renderer's space into stock-root space, so the copy keeps its pose
        // relative to the stock root.
        var path = stock.transform.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
        var child = WagonModel.Child(mount, renderer.name, path.GetColumn(3));
        child.localRotation = path.rotation;
        child.localScale = path.lossyScale;
        child.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        child.gameObject.AddComponent<MeshRenderer>().sharedMaterials = Array.ConvertAll(renderer.sharedMaterials, DrySurface);
        var box = mesh.bounds;
        for (var corner = 0; corner < 8; ++corner)
        {
          // Bits 0, 1 and 2 of corner pick the x, y and z sign; corner 5 (binary 101) gives (+x,
          // -y, +z).
          var local = box.center + Vector3.Scale(box.extents, new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
          var world = path.MultiplyPoint3x4(local);
          // The first corner seeds the bounds so the origin isn't included.
          if (any) bounds.Encapsulate(world); else bounds = new Bounds(world, Vector3.zero);
          any = true;
        }
      }
      if (any)
      {
        // Uniform scale that fits every axis into space and never enlarges, with each size floored
        // at 0.01. For example, a size of (2.22, 0.5, 1.3) in a space of (1.11, 0.76, 1.3) gives
        // min(0.5, 1.52, 1, 1) = 0.5.
        var scale = Mathf.Min(space.x / Mathf.Max(bounds.size.x, 0.01f), space.y / Mathf.Max(bounds.size.y, 0.01f), space.z / Mathf.Max(bounds.size.z, 0.01f), 1);
        mount.localScale = Vector3.one * scale;
        // Places the scaled bottom-centre of the bounds on foot.
        mount.localPosition = foot - new Vector3(bounds.center.x, bounds.min.y, bounds.center.z) * scale;
      }
      return mount.gameObject;
    }

    private static Material DrySurface(Material source)
    {
      // Only textured "Custom/Piece" materials are replaced; all others pass through unchanged.
      if (!source || source.shader.name != "Custom/Piece" || !source.mainTexture)
        return source;
      if (DrySurfaces.TryGetValue(source, out var dry))
        return dry;
      dry = dryShader ? new Material(dryShader) : new Material(source);
      dry.name = source.name + " dry cart surface";
      dry.mainTexture = source.mainTexture;
      dry.mainTextureScale = source.mainTextureScale;
      dry.mainTextureOffset = source.mainTextureOffset;
      // A white source becomes (0.76, 0.7, 0.62) with its alpha unchanged.
      dry.color = source.color * new Color(0.76f, 0.7f, 0.62f, 1);
      if (dryShader)
      {
        dry.SetFloat("_Metallic", source.GetFloat("_Metallic"));
        // Glossiness is capped at 0.3.
        dry.SetFloat("_Glossiness", Mathf.Min(0.3f, source.GetFloat("_Glossiness")));
        var normal = source.GetTexture("_BumpMap");
        if (normal != null)
        {
          dry.SetTexture("_BumpMap", normal);
          dry.SetFloat("_BumpScale", source.GetFloat("_BumpScale"));
          dry.EnableKeyword("_NORMALMAP");
        }
      }
      else
      {
        // Without the Standard shader, the copy keeps the source shader with its rain effect
        // turned off.
        dry.DisableKeyword("_ADDRAIN_ON");
        dry.SetFloat("_AddRain", 0);
        dry.SetFloat("_ValueNoise", 0.08f);
      }
      DrySurfaces.Add(source, dry);
      return dry;
    }

    /// <summary>
    /// Walks from node up to root, excluding root itself. A node counts as hidden if it or any
    /// ancestor is inactive or has a name containing "destroyed" or "snow" or equal to "worn".
    /// </summary>
    private static bool Hidden(Transform node, Transform root)
    {
      for (; node != root; node = node.parent)
      {
        if (!node.gameObject.activeSelf || node.name.Contains("destroyed", StringComparison.OrdinalIgnoreCase) ||
            node.name.Equals("worn", StringComparison.OrdinalIgnoreCase) || node.name.Contains("snow", StringComparison.OrdinalIgnoreCase))
          return true;
      }
      return false;
    }
  }
}
