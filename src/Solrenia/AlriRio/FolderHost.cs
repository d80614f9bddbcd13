/*
 * Defines the services the building code needs from its host and implements them over one
 * directory. Asset paths are combined with that directory and then read or tested with File calls.
 * AddPrefabs registers prefabs with a ZNetScene, replacing any other prefab of the same name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.AlriRio;

/// <summary>
/// What the building code needs from the plug-in that hosts it: its log, its asset files and the
/// scene's prefab list.
/// </summary>
internal interface IModHost
{
    ManualLogSource Log { get; }
    byte[] ReadAsset(string path);
    bool HasAsset(string path);
    void AddPrefabs(ZNetScene scene, IEnumerable<GameObject> prefabs);
}

internal sealed class FolderHost : IModHost
{
    private readonly ManualLogSource log;
    private readonly string directory;

    public FolderHost(ManualLogSource log, string directory)
    {
        this.log = log;
        this.directory = directory;
    }

    public ManualLogSource Log => log;

    public byte[] ReadAsset(string path) => File.ReadAllBytes(Path.Combine(directory, path));

    public bool HasAsset(string path) => File.Exists(Path.Combine(directory, path));

    public void AddPrefabs(ZNetScene scene, IEnumerable<GameObject> prefabs)
    {
        foreach (var prefab in prefabs)
        {
            // Null entries are skipped, so a partly failed prefab list can still be registered.
            if (prefab == null) continue;
            var hash = prefab.name.GetStableHashCode();
            // Other objects with the same name are removed first, so re-registering replaces
            // rather than duplicates. The prefab itself is kept.
            scene.m_prefabs.RemoveAll(existing => existing != prefab && existing != null && existing.name == prefab.name);
            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
            // Only the live scene's hash-to-prefab lookup is updated. Its key comes from the name,
            // so a same-named earlier entry is overwritten.
            if (scene == ZNetScene.instance) KnownPrefabs(scene)[hash] = prefab;
        }
    }

    /// <summary>
    /// Harmony field reference to ZNetScene's private m_namedPrefabs dictionary.
    /// </summary>
    private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<int, GameObject>> KnownPrefabs =
        AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs");
}
