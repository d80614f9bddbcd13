// Stand-in for Jotunn's configs: what a custom piece, item or location is made of.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Configs
{
    public static class PieceTables
    {
        public const string Hammer = "Hammer";
    }

    public static class CraftingStations
    {
        public const string Workbench = "piece_workbench";
        public const string Forge = "forge";
    }

    /// <summary>Names of Piece.UsageTagFlags members.</summary>
    public static class PieceUsages
    {
        public const string Misc = "Misc";
        public const string Decor = "Decor";
    }

    public class RequirementConfig
    {
        public RequirementConfig() { }
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover;
        }
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        /// <summary>The game's requirement, or null while the item is not known.</summary>
        internal Piece.Requirement Resolve()
        {
            ItemDrop item = PrefabManager.Instance.GetPrefab(Item)?.GetComponent<ItemDrop>();
            if (!item) return null;
            return new Piece.Requirement { m_resItem = item, m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover };
        }

        /// <summary>All requirements resolved, or null if any item is still missing.</summary>
        internal static Piece.Requirement[] ResolveAll(IEnumerable<RequirementConfig> configs)
        {
            var resolved = configs.Select(r => r.Resolve()).ToArray();
            return resolved.Any(r => r == null) ? null : resolved;
        }

        internal static CraftingStation Station(string name) =>
            string.IsNullOrEmpty(name) ? null : PrefabManager.Instance.GetPrefab(name)?.GetComponent<CraftingStation>();
    }

    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        public string[] Usage { get; set; }
        public RequirementConfig[] Requirements { get; set; } = Array.Empty<RequirementConfig>();

        public void AddRequirement(RequirementConfig requirement) => Requirements = Requirements.Append(requirement).ToArray();
        public void AddRequirement(string item, int amount, bool recover) => AddRequirement(new RequirementConfig(item, amount, 0, recover));

        /// <summary>Settings that need no other prefab.</summary>
        internal void Apply(Piece piece)
        {
            if (Name != null) piece.m_name = Name;
            if (Description != null) piece.m_description = Description;
            // A name that is not a Piece.PieceCategory member is ignored here, while Jotunn adds
            // such a name as a new custom category.
            if (Category != null && Enum.TryParse(Category, true, out Piece.PieceCategory category)) piece.m_category = category;
            foreach (string usage in Usage ?? Array.Empty<string>())
                if (Enum.TryParse(usage, true, out Piece.UsageTagFlags flag)) piece.m_usage |= flag;
        }
    }

    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public int Amount { get; set; } = 1;
        public bool Enabled { get; set; } = true;
        public Sprite[] Icons { get; set; }
        public RequirementConfig[] Requirements { get; set; } = Array.Empty<RequirementConfig>();

        public void AddRequirement(RequirementConfig requirement) => Requirements = Requirements.Append(requirement).ToArray();

        internal void Apply(ItemDrop item)
        {
            var shared = item.m_itemData.m_shared;
            if (Name != null) shared.m_name = Name;
            if (Description != null) shared.m_description = Description;
            if (Icons != null && Icons.Length > 0) shared.m_icons = Icons;
        }
    }

    public class LocationConfig
    {
        public LocationConfig() { }
        /// <summary>Starts from the placement rules of an existing location.</summary>
        public LocationConfig(ZoneSystem.ZoneLocation template)
        {
            Biome = template.m_biome;
            BiomeArea = template.m_biomeArea;
            Quantity = template.m_quantity;
            Group = template.m_group;
            MinDistance = template.m_minDistance;
            MinDistanceFromSimilar = template.m_minDistanceFromSimilar;
            InForest = template.m_inForest;
        }
        public Heightmap.Biome Biome { get; set; }
        public Heightmap.BiomeArea BiomeArea { get; set; }
        public int Quantity { get; set; }
        public string Group { get; set; }
        public float MinDistance { get; set; }
        public float MinDistanceFromSimilar { get; set; }
        public bool InForest { get; set; }

        internal void Apply(ZoneSystem.ZoneLocation location)
        {
            location.m_biome = Biome;
            location.m_biomeArea = BiomeArea;
            location.m_quantity = Quantity;
            location.m_group = Group ?? "";
            location.m_minDistance = MinDistance;
            location.m_minDistanceFromSimilar = MinDistanceFromSimilar;
            location.m_inForest = InForest;
        }
    }
}
