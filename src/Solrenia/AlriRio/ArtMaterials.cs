/*
 * Retextures every shared material on each given part's MeshRenderer. A material gets a wood
 * texture if its name ends in _pine, _oak or _ash, and a grit texture otherwise. Wood, _hemp and
 * _flint materials are also made matte and non-metallic. Each PNG is read through the host once
 * and cached for all later calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Solrenia.AlriRio;

internal static class ArtMaterials
{
    /// <summary>
    /// Keyed by texture name. Entries are never removed, so every part and call reuses the same
    /// Texture2D.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> Textures = new();

    public static void Apply(IModHost host, params Transform[] parts)
    {
        foreach (var part in parts)
        foreach (var material in part.GetComponent<MeshRenderer>().sharedMaterials)
        {
            var name = material.name;
            var wood = name.EndsWith("_pine", StringComparison.Ordinal) || name.EndsWith("_oak", StringComparison.Ordinal) || name.EndsWith("_ash", StringComparison.Ordinal);
            var textureName = wood ? "wood-grain" : "surface-grit";
            if (!Textures.TryGetValue(textureName, out var texture))
            {
                // LoadImage replaces the 2x2 size with the PNG's own size. Mipmaps are enabled so
                // that trilinear filtering has levels to blend.
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                if (!texture.LoadImage(host.ReadAsset("textures/" + textureName + ".png"), markNonReadable: true))
                    throw new FormatException($"Cannot load {textureName} texture.");
                texture.name = textureName;
                texture.wrapMode = TextureWrapMode.Repeat;
                texture.filterMode = FilterMode.Trilinear;
                Textures.Add(textureName, texture);
            }

            // These are shared materials, so every renderer using one of them changes too.
            material.mainTexture = texture;
            // Each property is set only if the shader has it. The keyword is disabled so the
            // cleared gloss map is no longer used.
            if (wood || name.EndsWith("_hemp", StringComparison.Ordinal) || name.EndsWith("_flint", StringComparison.Ordinal))
            {
                if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
                if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.14f);
                if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.14f);
                if (material.HasProperty("_MetallicGlossMap")) material.SetTexture("_MetallicGlossMap", null);
                material.DisableKeyword("_METALLICGLOSSMAP");
            }
        }
    }
}
