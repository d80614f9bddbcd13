// Stand-in for Valheim's soft-referenced assets: assets known by path and ID, loaded and released by count.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SoftReferenceableAssets
{
    public struct AssetID : IEquatable<AssetID>
    {
        readonly int value;
        internal AssetID(int value) { this.value = value; }
        internal int Index => value - 1;
        public bool IsValid => value > 0;
        public bool Equals(AssetID other) => value == other.value;
        public override bool Equals(object obj) => obj is AssetID other && Equals(other);
        public override int GetHashCode() => value;
        public override string ToString() => "AssetID " + value;
    }

    public struct SoftReference<T> where T : UnityEngine.Object
    {
        public AssetID m_assetID;
        public SoftReference(AssetID assetID) { m_assetID = assetID; }
        public bool IsValid => m_assetID.IsValid;
        public bool IsLoaded => Runtime.IsLoaded(m_assetID);
        /// <summary>The asset while it is loaded, else null.</summary>
        public T Asset => IsLoaded ? Runtime.Asset(m_assetID) as T : null;
        public void Load() => Runtime.Load(m_assetID);
        public void Release() => Runtime.Release(m_assetID);
    }

    public static class Runtime
    {
        static readonly List<UnityEngine.Object> assets = new List<UnityEngine.Object>();
        static readonly List<int> references = new List<int>();
        static readonly Dictionary<string, AssetID> paths = new Dictionary<string, AssetID>();

        /// <summary>Used by the game's stand-in to make an asset loadable under a bundle path.</summary>
        public static AssetID Register(string path, UnityEngine.Object asset)
        {
            if (paths.TryGetValue(path, out AssetID known)) { assets[known.Index] = asset; return known; }
            assets.Add(asset);
            references.Add(0);
            return paths[path] = new AssetID(assets.Count);
        }

        public static Dictionary<string, AssetID> GetAllAssetPathsInBundleMappedToAssetID() => new Dictionary<string, AssetID>(paths);

        static bool Known(AssetID id) => id.IsValid && id.Index < assets.Count;
        internal static UnityEngine.Object Asset(AssetID id) => Known(id) ? assets[id.Index] : null;
        internal static bool IsLoaded(AssetID id) => Known(id) && references[id.Index] > 0 && assets[id.Index];
        internal static void Load(AssetID id) { if (Known(id)) references[id.Index]++; }
        internal static void Release(AssetID id) { if (Known(id) && references[id.Index] > 0) references[id.Index]--; }
    }

    public static class SoftReferenceExtensions
    {
        /// <summary>Keeps the asset loaded for as long as the object lives.</summary>
        public static void HoldReferenceTo<T>(this GameObject gameObject, SoftReference<T> reference) where T : UnityEngine.Object
        {
            AssetReferenceHolder holder = gameObject.GetComponent<AssetReferenceHolder>() ?? gameObject.AddComponent<AssetReferenceHolder>();
            holder.Hold(reference.m_assetID);
        }
    }

    sealed class AssetReferenceHolder : MonoBehaviour
    {
        // Not serialized: a copy of the object does not take the references over.
        readonly List<AssetID> held = new List<AssetID>();
        internal void Hold(AssetID id) { Runtime.Load(id); held.Add(id); }
        void OnDestroy()
        {
            foreach (AssetID id in held) Runtime.Release(id);
            held.Clear();
        }
    }
}
