/*
 * Loads mod assets (meshes, icon sprites and WAV sounds) from bytes supplied by the host and
 * caches each by name for the life of the process. Meshes come from a custom binary layout with
 * named slots that become submeshes. Sounds accept only 16-bit PCM WAV. A malformed asset throws
 * InvalidDataException, and nothing is cached for it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Solrenia.AlriRio;

internal static class Files
{
  private static readonly Dictionary<string /*=name*/, Model> Models = [];
  private static readonly Dictionary<string /*=name*/, Sprite> Icons = [];
  private static readonly Dictionary<string /*=name*/, AudioClip> Audio = [];

  internal sealed class Model
  {
    public Mesh mesh;
    /// <summary>
    /// Holds one finish name per submesh, in submesh order.
    /// </summary>
    public string[] slots;
  }

  /// <summary>
  /// Layout: a 4-byte tag, a slot count, then for each slot its name, a vertex block of position,
  /// normal and UV, and its triangle indices.
  /// </summary>
  internal static Model Mesh(IModHost host, string name)
  {
    if(Models.TryGetValue(name, out var model)) return model;

    using var reader = new BinaryReader(new MemoryStream(host.ReadAsset($"meshes/{name}.bfm")));
    if(Encoding.ASCII.GetString(reader.ReadBytes(4)) != "BFM5")
      throw new InvalidDataException($"Unrecognized mesh format for {name}.");
    var slots = new string[reader.ReadInt32()];
    var vertices = new List<Vector3>();
    var normals = new List<Vector3>();
    var uvs = new List<Vector2>();
    var triangles = new List<int[]>(slots.Length);
    for(var s = 0; s < slots.Length; s++)
    {
      slots[s] = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
      var vc = reader.ReadInt32();
      // Indices in the file are local to their slot's vertex block, so they are shifted by the
      // vertices already read. If the first slot has 10 vertices, the second slot's index 0
      // becomes 10.
      var done = vertices.Count;
      for(var v = 0; v < vc; v++)
      {
        vertices.Add(ReadVector(reader));
        normals.Add(ReadVector(reader));
        uvs.Add(new Vector2(reader.ReadSingle(), reader.ReadSingle()));
      }
      var tris = new int[reader.ReadInt32()];
      for(var t = 0; t < tris.Length; t++) tris[t] = done + reader.ReadInt32();
      triangles.Add(tris);
    }

    var mesh = new Mesh
    {
      name = $"gunnr_{name}", indexFormat = vertices.Count > ushort.MaxValue ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16
    };
    mesh.SetVertices(vertices);
    mesh.SetNormals(normals);
    mesh.SetUVs(0, uvs);
    mesh.subMeshCount = triangles.Count;
    for(var s = 0; s < triangles.Count; s++) mesh.SetTriangles(triangles[s], s);
    mesh.RecalculateTangents();
    model = new Model { mesh = mesh, slots = slots };
    Models.Add(name, model);
    return model;
  }

  internal static Sprite Icon(IModHost host, string name)
  {
    if(Icons.TryGetValue(name, out var icon)) return icon;

    // The 2×2 size is a placeholder, since LoadImage resizes the texture to the image. The final
    // argument makes the pixels non-readable afterwards.
    var texture = new Texture2D(2, 2) { name = name };
    if(!ImageConversion.LoadImage(texture, host.ReadAsset($"icons/{name}.png"), true))
      throw new InvalidDataException($"Invalid image for {name}.");
    icon = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), Vector2.one * .5f);
    icon.name = name;
    Icons.Add(name, icon);
    return icon;
  }

  /// <summary>Returns the piece's own crafting icon when the mod ships one.</summary>
  internal static Sprite PrefabIcon(IModHost host, string id, Sprite fallback = null)
    => host.HasAsset($"icons/{id}.png") ? Icon(host, id) : fallback;

  internal static AudioClip Sound(IModHost host, string name)
  {
    if(string.IsNullOrEmpty(name)) return null;
    if(Audio.TryGetValue(name, out var clip)) return clip;

    using var stream = new MemoryStream(host.ReadAsset($"sounds/{name}.wav"));
    using var reader = new BinaryReader(stream);
    if(ReadChunkId(reader) != "RIFF") throw new InvalidDataException($"Invalid WAV for {name}.");
    // The RIFF size is skipped. Chunk sizes are checked against the stream instead.
    reader.ReadInt32();
    if(ReadChunkId(reader) != "WAVE") throw new InvalidDataException($"Invalid WAV for {name}.");

    var channels = 0;
    var rate = 0;
    var bits = 0;
    while(stream.Length - stream.Position >= 8)
    {
      var id = ReadChunkId(reader);
      var size = reader.ReadInt32();
      if(size < 0 || size > stream.Length - stream.Position) break;
      // Chunks are padded to even length, so a 5-byte chunk moves the reader 6 bytes on.
      var end = stream.Position + size + (size & 1);
      if(id == "fmt ")
      {
        var format = reader.ReadInt16();
        channels = reader.ReadInt16();
        rate = reader.ReadInt32();
        reader.ReadInt32();
        reader.ReadInt16();
        bits = reader.ReadInt16();
        // Anything but plain PCM ends the search, which leads to the throw below.
        if(format != 1) break;
      }
      // A data chunk is used only after a fmt chunk has set channels and 16 bits. Until then it is
      // skipped.
      if(id == "data" && channels > 0 && bits == 16)
      {
        var samples = new float[size / 2];
        // Each 16-bit sample becomes a float in [-1, 1). 8000 bytes of stereo give 4000 samples
        // and 2000 frames.
        for(var i = 0; i < samples.Length; i++) samples[i] = reader.ReadInt16() / 32768f;
        clip = AudioClip.Create($"Gunnr {name}", samples.Length / channels, channels, rate, false);
        clip.SetData(samples, 0);
        Audio.Add(name, clip);
        return clip;
      }
      stream.Position = end;
    }
    throw new InvalidDataException($"No 16-bit PCM audio found for {name}.");
  }

  private static string ReadChunkId(BinaryReader reader)
    => Encoding.ASCII.GetString(reader.ReadBytes(4));

  private static Vector3 ReadVector(BinaryReader reader)
    => new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
}
