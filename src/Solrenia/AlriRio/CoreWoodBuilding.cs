/*
 * Creates tougher copies of the Hammer's plain wooden build pieces that cost round logs and show
 * log-wall textures. Apply stores the logger and subscribes Register to the vanilla-prefab event.
 * Register finds the Hammer's piece table and filters it with IsBasicStructure, then adds
 * MeadowFencing.Pieces. Each chosen piece is cloned as HardWood with more health, a new name, a
 * recipe from CoreRecipe and materials from the local CoreMaterial. The replacements dictionary is
 * shared by every clone in one call, so each source material is copied only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Solrenia.AlriRio
{
    /// <summary>
    /// Core wood is a higher-durability variant of vanilla wooden structures.
    /// </summary>
    internal static class CoreWoodBuilding
    {
        /// <summary>
        /// IsBasicStructure accepts a piece if its usage flags share any bit with this mask.
        /// </summary>
        private const Piece.UsageTagFlags Structure =
            (Piece.UsageTagFlags)426104;

        /// <summary>
        /// Set by Apply before Register can run, so Register always has a logger to report through.
        /// </summary>
        private static ManualLogSource log;

        internal static void Apply(ManualLogSource logger)
        {
            log = logger;
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }

        private static void Register()
        {
            PrefabManager prefabs = PrefabManager.Instance;
            GameObject hammer = prefabs.GetPrefab("Hammer");
            PieceTable pieceTable =
                hammer?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
            ItemDrop roundLog = prefabs.GetPrefab("RoundLog")?.GetComponent<ItemDrop>();
            GameObject woodWall = prefabs.GetPrefab("wood_wall_log");
            // These are Unity null checks on each lookup. If any lookup fails, the method returns
            // while still subscribed, so a later raise of the event tries again.
            if (!pieceTable || !roundLog || !woodWall)
            {
                log.LogWarning("ZALDAREX Tweaks could not load the Hammer or stock core wood.");
                return;
            }

            // Collects the distinct logwall materials from the wall prefab, including its inactive
            // children, to supply textures for every recolored clone.
            Material[] woodMaterials = woodWall
                .GetComponentsInChildren<MeshRenderer>(true)
                .SelectMany(renderer => renderer.sharedMaterials)
                .Where(
                    material => material &&
                                material.name.StartsWith(
                                    "logwall",
                                    StringComparison.Ordinal))
                .Distinct()
                .ToArray();
            Material fresh = woodMaterials
                .FirstOrDefault(material => material.name == "logwall");
            if (!fresh)
            {
                log.LogWarning("ZALDAREX Tweaks could not load the core wood material.");
                return;
            }

            // Unsubscribes only after all prerequisites are found, so a later raise of the event
            // does not register the clones a second time.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            // If the worn variant is missing, fresh is used. If the broken variant is missing,
            // worn is used, which may itself be fresh.
            Material worn = woodMaterials
                .FirstOrDefault(material => material.name == "logwall_worn") ?? fresh;
            Material broken = woodMaterials
                .FirstOrDefault(material => material.name == "logwall_broken") ?? worn;
            Dictionary<Material, Material> replacements = new();

            // Distinct drops prefabs found in both sources, so no source is cloned twice under the
            // same prefixed name.
            GameObject[] vanilla = pieceTable.m_pieces
                .Where(IsBasicStructure)
                .Concat(MeadowFencing.Pieces)
                .Distinct()
                .ToArray();

            foreach (GameObject source in vanilla)
            {
                Piece vanillaPiece = source.GetComponent<Piece>();
                GameObject clone = prefabs.CreateClonedPrefab(
                    "zaldarex_corewood_" + source.name,
                    source);
                Piece piece = clone.GetComponent<Piece>();
                WearNTear wear = clone.GetComponent<WearNTear>();
                // Health is scaled from the source's value, so 400 becomes 600.
                wear.m_materialType = WearNTear.MaterialType.HardWood;
                wear.m_health *= 1.5f;

                string localized = Localization.instance
                    .Localize(vanillaPiece.m_name);
                // Only one leading word is removed, and case is ignored. For example, "Wood door"
                // becomes "door", and the piece is then named "Core Wood door".
                if (localized.StartsWith("Wood ", StringComparison.OrdinalIgnoreCase))
                {
                    localized = localized.Substring(5);
                }
                else if (
                    localized.StartsWith(
                        "Wooden ",
                        StringComparison.OrdinalIgnoreCase))
                {
                    localized = localized.Substring(7);
                }
                piece.m_name = "Core Wood " + localized;
                piece.m_description =
                    "Core wood construction with higher durability and stronger support.";
                piece.m_resources = CoreRecipe(vanillaPiece.m_resources, roundLog);

                // Gives each door component the piece's new name as well.
                foreach (Door door in clone.GetComponentsInChildren<Door>(true))
                {
                    door.m_name = piece.m_name;
                }

                foreach (Renderer renderer in clone.GetComponentsInChildren<Renderer>(true))
                {
                    // Each renderer gets a new material array. Non-wood entries keep their
                    // original instance, because CoreMaterial returns them unchanged.
                    renderer.sharedMaterials = Array.ConvertAll(
                        renderer.sharedMaterials,
                        material => CoreMaterial(material));
                }

                prefabs.AddPrefab(new CustomPrefab(clone, false));
            }

            log.LogInfo(
                $"ZALDAREX Tweaks retained {vanilla.Length} legacy core wood prefab IDs for saved worlds.");

            // A local function that captures fresh, worn, broken and replacements from Register.
            Material CoreMaterial(Material material)
            {
                // A material without a main texture has nothing to retexture, so it is returned as
                // is.
                if (!material || !material.mainTexture)
                {
                    return material;
                }

                string name = material.name;
                if (!name.StartsWith("wood", StringComparison.OrdinalIgnoreCase) &&
                    !name.StartsWith("door_wood", StringComparison.Ordinal) &&
                    !name.StartsWith("window_", StringComparison.Ordinal) &&
                    !name.StartsWith("fence_gate", StringComparison.Ordinal) &&
                    !name.StartsWith("stake", StringComparison.Ordinal) &&
                    name != "DarkWood_mat")
                {
                    return material;
                }

                if (replacements.TryGetValue(material, out Material replacement))
                {
                    return replacement;
                }

                // "broken" is checked first, so a name containing both words takes the broken
                // texture. For example, "stake_old" gets worn and "wood_pole" gets fresh.
                Material source = name.Contains(
                    "broken",
                    StringComparison.OrdinalIgnoreCase)
                    ? broken
                    : name.Contains("worn", StringComparison.OrdinalIgnoreCase) ||
                      name.EndsWith("_old", StringComparison.Ordinal)
                        ? worn
                        : fresh;
                // The copy keeps the original shader and properties, and only the name and main
                // texture change.
                Material clone = new(material)
                {
                    name = "Core Wood " + name,
                    mainTexture = source.mainTexture
                };
                // Normal and metallic maps are copied only when both materials have the property
                // and the source texture exists. Otherwise the clone keeps the original's maps.
                foreach (string property in new[] { "_BumpMap", "_MetallicGlossMap" })
                {
                    if (clone.HasProperty(property) &&
                        source.HasProperty(property) &&
                        source.GetTexture(property))
                    {
                        clone.SetTexture(property, source.GetTexture(property));
                    }
                }
                // Add runs only after a cache miss, so the key cannot already be present.
                replacements.Add(material, clone);
                return clone;
            }
        }

        /// <summary>
        /// These prefab names pass the category test whatever their category is.
        /// </summary>
        private static readonly HashSet<string> WoodlandDefenses =
            new(StringComparer.Ordinal)
            {
                "wood_fence",
                "wood_fence_gate",
                "stake_wall",
                "piece_sharpstakes"
            };

        /// <summary>
        /// Rejects a prefab that lacks a Piece or WearNTear, has no Structure usage bit, or is not
        /// plain Wood material.
        /// </summary>
        private static bool IsBasicStructure(GameObject prefab)
        {
            if (!prefab || !prefab.TryGetComponent(out Piece piece) ||
                (piece.m_usage & Structure) == 0 ||
                !prefab.TryGetComponent(out WearNTear wear) ||
                wear.m_materialType != WearNTear.MaterialType.Wood)
            {
                return false;
            }

            // Because && binds tighter than ||, the wood_ prefix applies only to Furniture. The
            // category result must then also pass both recipe tests: the recipe needs at least one
            // Wood entry and may use only Wood, RoundLog or BronzeNails.
            return (piece.m_category == Piece.PieceCategory.Building ||
                    piece.m_category == Piece.PieceCategory.Furniture &&
                    prefab.name.StartsWith("wood_", StringComparison.Ordinal) ||
                    WoodlandDefenses.Contains(prefab.name)) &&
                   piece.m_resources.Any(
                       requirement => requirement.m_resItem?.name == "Wood") &&
                   piece.m_resources.All(
                       requirement =>
                           requirement.m_resItem?.name is "Wood" or "RoundLog" or "BronzeNails");
        }

        /// <summary>
        /// Merges Wood and RoundLog into a single RoundLog requirement and sums their amounts. For
        /// example, 4 Wood, 2 RoundLog and 2 BronzeNails become 6 RoundLog and 2 BronzeNails.
        /// </summary>
        private static Piece.Requirement[] CoreRecipe(
            Piece.Requirement[] resources,
            ItemDrop roundLog)
        {
            return resources
                .GroupBy(requirement =>
                    requirement.m_resItem.name is "Wood" or "RoundLog"
                        ? roundLog
                        : requirement.m_resItem)
                .Select(group =>
                {
                    // Flags such as recover and upgrader come from the first requirement in each
                    // group, and only the amounts are summed.
                    Piece.Requirement template = group.First();
                    return new Piece.Requirement
                    {
                        m_resItem = group.Key,
                        m_amount = group.Sum(requirement => requirement.m_amount),
                        m_amountPerLevel = group.Sum(
                            requirement => requirement.m_amountPerLevel),
                        m_extraAmountOnlyOneIngredient =
                            template.m_extraAmountOnlyOneIngredient,
                        m_upgraderResource = template.m_upgraderResource,
                        m_recover = template.m_recover
                    };
                })
                .ToArray();
        }
    }
}
