// Stand-in for Jotunn's managers: custom prefabs, pieces, items and locations kept here and
// registered in the game's ZNetScene, ObjectDB, piece tables and ZoneSystem.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        static PrefabManager instance;
        public static PrefabManager Instance => instance ??= new PrefabManager();

        /// <summary>Raised once ObjectDB and ZNetScene hold the vanilla prefabs.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>Called by the host when the game's ObjectDB and ZNetScene have woken with the vanilla
        /// prefabs: runs the handlers, then registers every custom prefab, item and piece in them.</summary>
        public static void RaiseVanillaPrefabsAvailable()
        {
            Invoke(OnVanillaPrefabsAvailable, nameof(OnVanillaPrefabsAvailable));
            Instance.RegisterAll();
            ItemManager.Instance.RegisterAll();
            PieceManager.Instance.RegisterAll();
        }

        internal static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Jotunn");

        internal static void Invoke(Action handlers, string name)
        {
            if (handlers == null) return;
            foreach (Action handler in handlers.GetInvocationList().Cast<Action>())
            {
                try { handler(); }
                catch (Exception e) { Log.LogError($"Exception in {name} handler {handler.Method.DeclaringType?.Name}.{handler.Method.Name}: {e}"); }
            }
        }

        internal static void Reset()
        {
            if (instance != null && instance.container) Object.DestroyImmediate(instance.container);
            instance = null;
            OnVanillaPrefabsAvailable = null;
        }

        readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        readonly List<GameObject> added = new List<GameObject>();
        GameObject container;

        /// <summary>The hidden, inactive parent of cloned prefabs: they never wake as live objects.</summary>
        internal Transform Container
        {
            get
            {
                if (!container)
                {
                    container = new GameObject("Jotunn prefab container");
                    container.SetActive(false);
                    container.hideFlags = HideFlags.HideAndDontSave;
                    Object.DontDestroyOnLoad(container);
                }
                return container.transform;
            }
        }

        /// <summary>A prefab made or added through Jotunn, else the vanilla one in ZNetScene or ObjectDB.</summary>
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (prefabs.TryGetValue(name, out GameObject own) && own) return own;
            return Find(ZNetScene.instance ? ZNetScene.instance.m_prefabs : null, name)
                ?? Find(ObjectDB.instance ? ObjectDB.instance.m_items : null, name);
        }

        static GameObject Find(List<GameObject> list, string name) => list?.FirstOrDefault(p => p && p.name == name);

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject template = GetPrefab(baseName);
            if (template) return CreateClonedPrefab(name, template);
            Log.LogWarning($"Cannot clone {name}: no prefab named {baseName}.");
            return null;
        }

        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (prefabs.TryGetValue(name, out GameObject known) && known)
            {
                Log.LogWarning($"Prefab {name} already exists.");
                return known;
            }
            GameObject clone = Object.Instantiate(baseObject, Container);
            clone.name = name;
            // Active like any prefab, so that its instances wake; the container keeps this copy asleep.
            clone.SetActive(true);
            prefabs[name] = clone;
            return clone;
        }

        public void AddPrefab(GameObject prefab) => AddPrefab(new CustomPrefab(prefab, false));

        public void AddPrefab(CustomPrefab customPrefab)
        {
            GameObject prefab = customPrefab?.Prefab;
            if (!prefab) { Log.LogWarning("Cannot add a custom prefab without a GameObject."); return; }
            if (added.Any(p => p && p != prefab && p.name == prefab.name)) { Log.LogWarning($"Prefab {prefab.name} was already added."); return; }
            if (!added.Contains(prefab)) added.Add(prefab);
            Remember(prefab);
            AddToScene(prefab);
        }

        internal void Remember(GameObject prefab) => prefabs[prefab.name] = prefab;

        void RegisterAll()
        {
            foreach (GameObject prefab in added) if (prefab) AddToScene(prefab);
        }

        internal static void AddToScene(GameObject prefab)
        {
            ZNetScene scene = ZNetScene.instance;
            if (!scene) return;
            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
            Index(scene, "m_namedPrefabs", prefab);
        }

        /// <summary>Puts the prefab in the owner's lookup by name hash, where the owner keeps one.</summary>
        internal static void Index(object owner, string field, GameObject prefab)
        {
            FieldInfo info = owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (info?.GetValue(owner) is Dictionary<int, GameObject> lookup) lookup[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    public class PieceManager
    {
        internal static PieceManager instance;
        public static PieceManager Instance => instance ??= new PieceManager();

        readonly List<CustomPiece> pieces = new List<CustomPiece>();

        /// <summary>False when the piece has no prefab or Piece, or one of that name was already added.</summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece?.PiecePrefab == null || !customPiece.Piece)
            {
                PrefabManager.Log.LogWarning("Cannot add a custom piece without a prefab holding a Piece.");
                return false;
            }
            string name = customPiece.PiecePrefab.name;
            if (pieces.Any(p => p.PiecePrefab && p.PiecePrefab.name == name))
            {
                PrefabManager.Log.LogWarning($"Piece {name} was already added.");
                return false;
            }
            pieces.Add(customPiece);
            PrefabManager.Instance.Remember(customPiece.PiecePrefab);
            Register(customPiece);
            return true;
        }

        internal void RegisterAll()
        {
            foreach (CustomPiece piece in pieces) if (piece.PiecePrefab) Register(piece);
        }

        static void Register(CustomPiece piece)
        {
            if (!ObjectDB.instance || !ZNetScene.instance) return;
            piece.Resolve();
            PieceTable table = FindPieceTable(piece.PieceTable);
            if (!table) PrefabManager.Log.LogWarning($"Piece table {piece.PieceTable} of {piece.PiecePrefab.name} not found.");
            else if (!table.m_pieces.Contains(piece.PiecePrefab)) table.m_pieces.Add(piece.PiecePrefab);
            PrefabManager.AddToScene(piece.PiecePrefab);
        }

        /// <summary>The build table of the tool item of that name ("Hammer"), or the table object of that name.</summary>
        static PieceTable FindPieceTable(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                PieceTable table = item ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
                if (table && (item.name == name || table.name == name)) return table;
            }
            return null;
        }
    }

    public class ItemManager
    {
        internal static ItemManager instance;
        public static ItemManager Instance => instance ??= new ItemManager();

        readonly List<CustomItem> items = new List<CustomItem>();

        /// <summary>False when the item has no prefab or ItemDrop, or one of that name was already added.</summary>
        public bool AddItem(CustomItem customItem)
        {
            if (customItem?.ItemPrefab == null || !customItem.ItemDrop)
            {
                PrefabManager.Log.LogWarning("Cannot add a custom item without a prefab holding an ItemDrop.");
                return false;
            }
            string name = customItem.ItemPrefab.name;
            if (items.Any(i => i.ItemPrefab && i.ItemPrefab.name == name))
            {
                PrefabManager.Log.LogWarning($"Item {name} was already added.");
                return false;
            }
            items.Add(customItem);
            PrefabManager.Instance.Remember(customItem.ItemPrefab);
            Register(customItem);
            return true;
        }

        internal void RegisterAll()
        {
            foreach (CustomItem item in items) if (item.ItemPrefab) Register(item);
        }

        static void Register(CustomItem item)
        {
            ObjectDB db = ObjectDB.instance;
            if (!db || !ZNetScene.instance) return;
            item.ItemDrop.m_itemData.m_dropPrefab = item.ItemPrefab;
            if (!db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
            PrefabManager.Index(db, "m_itemByHash", item.ItemPrefab);
            PrefabManager.AddToScene(item.ItemPrefab);
            item.Resolve();
            if (item.Recipe && !db.m_recipes.Contains(item.Recipe)) db.m_recipes.Add(item.Recipe);
        }
    }

    public class ZoneManager
    {
        static ZoneManager instance;
        public static ZoneManager Instance => instance ??= new ZoneManager();

        /// <summary>Raised once ZoneSystem holds the vanilla locations.</summary>
        public static event Action OnVanillaLocationsAvailable;

        /// <summary>Called by the host when ZoneSystem has woken with the vanilla locations: runs the
        /// handlers, then puts every custom location in ZoneSystem.m_locations.</summary>
        public static void RaiseVanillaLocationsAvailable()
        {
            PrefabManager.Invoke(OnVanillaLocationsAvailable, nameof(OnVanillaLocationsAvailable));
            foreach (CustomLocation location in Instance.locations) Register(location);
        }

        internal static void Reset()
        {
            instance = null;
            OnVanillaLocationsAvailable = null;
        }

        readonly List<CustomLocation> locations = new List<CustomLocation>();

        /// <summary>A custom location of that name, else the game's.</summary>
        public ZoneSystem.ZoneLocation GetZoneLocation(string name)
        {
            CustomLocation custom = locations.FirstOrDefault(l => l.Name == name);
            if (custom != null) return custom.ZoneLocation;
            return ZoneSystem.instance ? ZoneSystem.instance.m_locations.FirstOrDefault(l => l != null && l.m_prefabName == name) : null;
        }

        /// <summary>A copy of the location prefab that stays hidden and asleep, to be edited into a new location.</summary>
        public GameObject CreateLocationContainer(GameObject gameObject)
        {
            GameObject copy = Object.Instantiate(gameObject, PrefabManager.Instance.Container);
            copy.name = gameObject.name;
            copy.SetActive(true);
            return copy;
        }

        public bool AddCustomLocation(CustomLocation customLocation)
        {
            if (customLocation?.Prefab == null) { PrefabManager.Log.LogWarning("Cannot add a custom location without a prefab."); return false; }
            if (locations.Any(l => l.Name == customLocation.Name)) { PrefabManager.Log.LogWarning($"Location {customLocation.Name} was already added."); return false; }
            locations.Add(customLocation);
            Register(customLocation);
            return true;
        }

        static void Register(CustomLocation location)
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones && !zones.m_locations.Contains(location.ZoneLocation)) zones.m_locations.Add(location.ZoneLocation);
        }
    }

    public class GUIManager
    {
        internal static int blocks;

        /// <summary>True while a mod's window has asked the game to ignore player input.</summary>
        public static bool InputBlocked => blocks > 0;

        /// <summary>Calls pair up: each true is undone by one false.</summary>
        public static void BlockInput(bool state) => blocks = Math.Max(0, blocks + (state ? 1 : -1));
    }

    public class RenderManager
    {
        static RenderManager instance;
        public static RenderManager Instance => instance ??= new RenderManager();

        const int IconSize = 128;

        /// <summary>Nothing is drawn: the icon is a blank placeholder named after the object.</summary>
        public Sprite Render(GameObject target, Quaternion rotation)
        {
            var texture = new Texture2D(IconSize, IconSize, TextureFormat.RGBA32, false) { name = target.name + " icon" };
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, IconSize, IconSize), new Vector2(0.5f, 0.5f));
            sprite.name = target.name;
            return sprite;
        }
    }
}
