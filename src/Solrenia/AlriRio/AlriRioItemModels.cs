/*
 * Builds Unity render objects for mod items and wagons out of materials and textures borrowed from
 * the game's own item prefabs. ItemModel.BuildModel loads a mesh through Files, gives each submesh
 * a material from NativeSurface, and squeezes that submesh's UVs into the rectangle of the
 * borrowed texture that NativeSurface returns for the finish. NativeSurface caches one material
 * per key for the whole process. WagonModel gathers primitive boxes and cylinders per material and
 * turns each group into one combined mesh when Commit runs, so it must be called after every part
 * has been added.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Solrenia.AlriRio;

internal static class ItemModel
{
  // One cached material per native finish.
  private static readonly Dictionary<string, Material> Surfaces = [];

  /// <summary>
  /// The finish callback can rename a slot's finish key, and when it returns null the slot's own
  /// name is used. With dropCollider on, a BoxCollider fitted to the mesh bounds is added.
  /// </summary>
  internal static GameObject BuildModel(ObjectDB db, IModHost host, Transform parent, string meshName,
      bool dropCollider = true, System.Func<string, string> finish = null)
  {
    var prepared = Files.Mesh(host, meshName);
    // The mesh is copied so that rewriting its UVs leaves the cached mesh in Files untouched for
    // later callers.
    var mesh = Object.Instantiate(prepared.mesh);
    var holder = new GameObject($"AlriRio {meshName}") { layer = parent.gameObject.layer };
    holder.transform.SetParent(parent, false);
    holder.AddComponent<MeshFilter>().sharedMesh = mesh;

    var uv = mesh.uv;
    var materials = new Material[prepared.slots.Length];
    for(var slot = 0; slot < prepared.slots.Length; slot++)
    {
      var source = NativeSurface(db, finish?.Invoke(prepared.slots[slot]) ??
          prepared.slots[slot]);
      materials[slot] = source.Item1;
      // Distinct keeps a vertex that several triangles of this slot share from being remapped more
      // than once. For example, with rect min (.2,.52) and size (.19,.17), uv (.5,.5) becomes
      // (.295,.605).
      foreach(var index in mesh.GetTriangles(slot).Distinct())
        uv[index] = source.Item2.min + Vector2.Scale(uv[index], source.Item2.size);
    }
    mesh.uv = uv;
    mesh.RecalculateTangents();
    holder.AddComponent<MeshRenderer>().sharedMaterials = materials;

    if(dropCollider)
    {
      var body = holder.AddComponent<BoxCollider>();
      body.center = mesh.bounds.center;
      // Each axis is at least .05, so a flat mesh with bounds size (.4, 0, 1.2) gets a collider of
      // (.4, .05, 1.2).
      body.size = Vector3.Max(mesh.bounds.size, Vector3.one * .05f);
    }
    return holder;
  }

  /// <summary>
  /// Returns the material for a finish key and the UV rectangle of its texture that geometry should
  /// be mapped into. Unknown keys use the default arm. The rectangle is worked out again on every
  /// call, but the material is built only once per key.
  /// </summary>
  internal static (Material, Rect) NativeSurface(ObjectDB db, string key)
  {
    var source = key switch
    {
      "wood" or "worked_ash" => ("SpearFlint", "Planks1c", Rect.MinMaxRect(.035f, .180f, .965f, .790f)
          , new Color(.82f, .77f, .69f)),
      "rawwood" => ("SpearFlint", "Planks1c", Rect.MinMaxRect(.060f, .210f, .950f, .760f),
          new Color(.67f, .59f, .48f)),
      "finewood" => ("SpearFlint", "Planks1c", Rect.MinMaxRect(.041f, .240f, .951f, .730f),
          new Color(.58f, .43f, .36f)),
      "leather" => ("LeatherScraps", "leatherscraps_d", Rect.MinMaxRect(.300f, .470f, .500f, .610f),
          new Color(.84f, .76f, .67f)),
      "flint" or "chipped_flint" => ("SpearFlint", "flint", Rect.MinMaxRect(.080f, .080f, .920f, .920f),
          Color.white),
      "bronze" or "aged_bronze" => ("SpearBronze", "BronzeSpear_d", Rect.MinMaxRect(.200f, .520f, .390f, .690f),
          new Color(1.08f, .99f, .83f)),
      "ember" => ("SpearBronze", "BronzeSpear_d", Rect.MinMaxRect(.200f, .520f, .390f, .690f),
          new Color(.94f, .41f, .13f)),
      "silver" => ("KnifeSilver", "silverknife_d", Rect.MinMaxRect(.510f, .550f, .870f, .860f),
          new Color(.90f, .94f, .97f)),
      "blackmetal" => ("BlackMetal", "blackmetal_d", Rect.MinMaxRect(.110f, .300f, .580f, .710f),
          new Color(.91f, .95f, .88f)),
      "repeater_blackmetal" => ("BlackMetal", "blackmetal_d", Rect.MinMaxRect(.110f, .300f, .580f, .710f),
          new Color(.57f, .67f, .54f)),
      "blackmarble" => ("BlackMarble", "marble_item_d", Rect.MinMaxRect(.100f, .110f, .890f, .890f),
          new Color(.82f, .86f, .82f)),
      "blackwood" => ("Blackwood", "blackwood_d", Rect.MinMaxRect(.200f, .130f, .830f, .820f),
          new Color(.88f, .72f, .64f)),
      "dark" => ("CrossbowArbalest", "Arbalest_d", Rect.MinMaxRect(.530f, .090f, .920f, .490f),
          new Color(.10f, .11f, .12f)),
      _ => ("CrossbowArbalest", "Arbalest_d", Rect.MinMaxRect(.530f, .090f, .920f, .490f),
          new Color(.57f, .61f, .65f))
    };

    if(!Surfaces.TryGetValue(key, out var material))
    {
      var source_prefab = db.GetItemPrefab(source.Item1);
      // Looks for a material on the source prefab whose main texture has the expected name. A
      // missing prefab or no match leaves template null, and the Arbalest's unloaded renderer then
      // supplies it.
      Material template = source_prefab?.GetComponentsInChildren<MeshRenderer>(true)
          .SelectMany(r => r.sharedMaterials)
          .FirstOrDefault(m => m && m.mainTexture?.name == source.Item2);
      if(template == null)
        template = db.GetItemPrefab("CrossbowArbalest").transform
            .Find("attach/Unloaded").GetComponent<MeshRenderer>().sharedMaterial;
      // Metal finishes start from the Iron item's material shader and take only the texture and
      // normal map from the template. The normal-map keyword follows whether a bump texture
      // exists.
      if(key is "iron" or "dark" or "bronze" or "silver" or "aged_bronze" or "ember" or "blackmetal" or "repeater_blackmetal")
      {
        material = new Material(db.GetItemPrefab("Iron").GetComponentInChildren<MeshRenderer>(true).sharedMaterial)
        { mainTexture = template.mainTexture };
        var normal = template.GetTexture("_BumpMap");
        material.SetTexture("_BumpMap", normal);
        if(normal == null) material.DisableKeyword("_NORMALMAP");
        else material.EnableKeyword("_NORMALMAP");
        material.SetFloat("_BumpScale", .35f);
        material.SetFloat("_Metallic", key == "dark" ? 0f : .35f);
        material.SetFloat("_Glossiness", key == "silver" ? .38f : .22f);
      }
      else
      {
        material = new Material(template);
        if(key == "blackmarble")
        {
          material.SetFloat("_Metallic", .04f);
          material.SetFloat("_Glossiness", .12f);
        }
      }
      material.name = $"AlriRio {key}";
      material.color = source.Item4;
      // Only the ember finish glows, through the emission keyword and colour.
      if(key == "ember") { material.EnableKeyword("_EMISSION"); material.SetColor("_EmissionColor", new Color(.48f, .075f, .012f)); }
      Surfaces.Add(key, material);
    }
    return (material, source.Item3);
  }
}

/// <summary>Composes native-material boxes into a small number of render batches.</summary>
internal sealed class WagonModel(ObjectDB db, Transform parent)
{
  /// <summary>
  /// Cached per shape and finish together, because each finish bakes its own UV rectangle into the
  /// mesh. The cache is shared by every WagonModel.
  /// </summary>
  private static readonly Dictionary<(PrimitiveType, string), Mesh> StockShapes = [];
  /// <summary>
  /// Parts waiting to be combined, grouped by finish key, one list per key.
  /// </summary>
  private readonly Dictionary<string, List<CombineInstance>> surfaces = [];

  internal static Transform Child(Transform parent, string name, Vector3 point)
  {
    var child = new GameObject(name) { layer = parent.gameObject.layer }.transform;
    child.SetParent(parent, false);
    child.localPosition = point;
    return child;
  }

  internal void Box(string material, float x, float y, float z, float width, float height, float length,
      Vector3 rotation = default)
    => Part(PrimitiveType.Cube, material, new Vector3(x, y, z), new Vector3(width, height, length), rotation);

  /// <summary>
  /// The 90° turn about z lays the cylinder's axis along local x, the way an axle runs.
  /// </summary>
  internal void Bearing(float x, float y, float z, float radius, float width, string material = "bronze")
    => Cylinder(material, x, y, z, radius, width, new Vector3(0f, 0f, 90f));

  internal void Cylinder(string material, float x, float y, float z, float radius, float height,
      Vector3 rotation = default)
    => Part(PrimitiveType.Cylinder, material, new Vector3(x, y, z),
        new Vector3(2f * radius, height * .5f, 2f * radius), rotation);

  /// <summary>
  /// The box is centred between the two points and stretched along its local z to the distance
  /// between them. LookRotation turns that z axis along the path.
  /// </summary>
  internal void Beam(string material, Vector3 start, Vector3 end, float width, float depth)
  {
    var path = end - start;
    Part(PrimitiveType.Cube, material, (start + end) * .5f,
        new Vector3(width, depth, path.magnitude), Quaternion.LookRotation(path).eulerAngles);
  }

  private void Part(PrimitiveType shape, string material, Vector3 point, Vector3 scale,
      Vector3 rotation)
  {
    if(!StockShapes.TryGetValue((shape, material), out var mesh))
    {
      // A temporary primitive only supplies the stock mesh and is then destroyed. Its UVs are
      // remapped into the finish's rectangle once, before caching.
      var proxy = GameObject.CreatePrimitive(shape);
      proxy.SetActive(false);
      mesh = Object.Instantiate(proxy.GetComponent<MeshFilter>().sharedMesh);
      var source = ItemModel.NativeSurface(db, material).Item2;
      var uv = mesh.uv;
      for(var index = 0; index < uv.Length; index++)
        uv[index] = source.min + Vector2.Scale(uv[index], source.size);
      mesh.uv = uv;
      mesh.RecalculateTangents();
      StockShapes.Add((shape, material), mesh);
      Object.Destroy(proxy);
    }
    if(!surfaces.TryGetValue(material, out var list)) surfaces.Add(material, list = []);
    list.Add(new CombineInstance
    {
      mesh = mesh, transform = Matrix4x4.TRS(point, Quaternion.Euler(rotation), scale)
    });
  }

  /// <summary>
  /// Makes one child per finish, each holding all of that finish's parts merged into a single
  /// submesh with their transforms applied. The lists are not cleared, so a second call adds a
  /// second set of children.
  /// </summary>
  internal void Commit()
  {
    foreach(var surface in surfaces)
    {
      var child = Child(parent, surface.Key, Vector3.zero);
      var mesh = new Mesh { name = $"{parent.name} {surface.Key}" };
      mesh.CombineMeshes(surface.Value.ToArray(), true, true);
      child.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
      child.gameObject.AddComponent<MeshRenderer>().sharedMaterial =
          ItemModel.NativeSurface(db, surface.Key).Item1;
    }
  }
}
