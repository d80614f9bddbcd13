// Stand-in for Jotunn's entities: a prefab with what the managers need to register it in the game.
using Jotunn.Configs;
using Jotunn.Managers;
using SoftReferenceableAssets;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        /// <summary>
        /// fixReference is ignored here and in the constructors below; in Jotunn, true makes it
        /// replace the prefab's mock references with the real vanilla objects.
        /// </summary>
        public CustomPrefab(GameObject prefab, bool fixReference) { Prefab = prefab; }
        public GameObject Prefab { get; }
    }

    public class CustomPiece
    {
        readonly PieceConfig config;
        bool requirementsResolved;

        public CustomPiece(GameObject piecePrefab, string pieceTable, bool fixReference)
        {
            PiecePrefab = piecePrefab;
            PieceTable = pieceTable;
            Piece = piecePrefab ? piecePrefab.GetComponent<Piece>() : null;
        }

        /// <summary>Clones the vanilla prefab <paramref name="baseName"/> as <paramref name="name"/>.</summary>
        public CustomPiece(string name, string baseName, PieceConfig config)
            : this(PrefabManager.Instance.CreateClonedPrefab(name, baseName), config.PieceTable, false)
        {
            this.config = config;
            if (Piece) config.Apply(Piece);
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; set; }

        /// <summary>Fills in what the config names by other prefabs: the requirements and the crafting station.</summary>
        internal void Resolve()
        {
            if (config == null || requirementsResolved) return;
            Piece.Requirement[] resources = RequirementConfig.ResolveAll(config.Requirements);
            if (resources == null) return;
            Piece.m_resources = resources;
            CraftingStation station = RequirementConfig.Station(config.CraftingStation);
            if (station) Piece.m_craftingStation = station;
            requirementsResolved = true;
        }
    }

    public class CustomItem
    {
        readonly ItemConfig config;

        public CustomItem(GameObject itemPrefab, bool fixReference, ItemConfig itemConfig)
        {
            ItemPrefab = itemPrefab;
            ItemDrop = itemPrefab ? itemPrefab.GetComponent<ItemDrop>() : null;
            config = itemConfig;
            if (ItemDrop && config != null) config.Apply(ItemDrop);
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        /// <summary>The crafting recipe, made once its requirements are known.</summary>
        public Recipe Recipe { get; private set; }

        internal void Resolve()
        {
            if (Recipe || config == null || config.Requirements.Length == 0) return;
            Piece.Requirement[] resources = RequirementConfig.ResolveAll(config.Requirements);
            if (resources == null) return;
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + ItemPrefab.name;
            recipe.m_item = ItemDrop;
            recipe.m_amount = config.Amount;
            recipe.m_enabled = config.Enabled;
            recipe.m_craftingStation = RequirementConfig.Station(config.CraftingStation);
            recipe.m_minStationLevel = config.MinStationLevel;
            recipe.m_resources = resources;
            Recipe = recipe;
        }
    }

    public class CustomLocation
    {
        public CustomLocation(GameObject exteriorPrefab, GameObject interiorPrefab, bool fixReference, LocationConfig locationConfig)
        {
            Prefab = exteriorPrefab;
            Name = exteriorPrefab.name;
            ZoneLocation = new ZoneSystem.ZoneLocation
            {
                m_enable = true,
                m_prefabName = Name,
                m_prefab = new SoftReference<GameObject>(Runtime.Register("Assets/CustomLocations/" + Name + ".prefab", exteriorPrefab))
            };
            locationConfig.Apply(ZoneLocation);
        }

        public GameObject Prefab { get; }
        public string Name { get; }
        public ZoneSystem.ZoneLocation ZoneLocation { get; }
    }
}
