/*
 * Makes wild forage plantable. Once stock prefabs are available, each catalog entry clones the
 * wild prefab into a cultivated harvest, then clones the Cultivator's carrot seedling into a
 * sapling that grows into it. Harvest clones share HarvestPrefix, which IsCultivated checks and
 * CropSeasons uses to treat them as seasonal crops. A Pickable.Awake postfix tags their ZDO on the
 * owner.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System.Linq;
using UnityEngine;

namespace Solrenia.AlriRio
{
    internal static class CultivatedForage
    {
        internal const string SeedlingPrefix = "zaldarex_forage_seedling_";
        internal const string HarvestPrefix = "zaldarex_forage_harvest_";
        private const string LegacyProvider = "advize.PlantEverything";
        /// <summary>
        /// Count of the forage item spent per seedling; not refunded when the piece is removed.
        /// </summary>
        private const int PlantingCost = 5;

        private readonly struct Forage
        {
            internal readonly string Id;
            internal readonly string WildPrefab;
            internal readonly float Radius;
            internal readonly float GrowthSeconds;

            public Forage(string id, string prefab, float radius, float seconds)
            {
                Id = id;
                WildPrefab = prefab;
                Radius = radius;
                GrowthSeconds = seconds;
            }
        }

        /// <summary>
        /// Each entry gives the id suffix for both clone names, the stock prefab to copy, the grow
        /// radius, and growth time in seconds.
        /// </summary>
        private static readonly Forage[] Catalog =
        {
            new Forage("raspberry", "RaspberryBush", 0.95f, 1200f),
            new Forage("blueberries", "BlueberryBush", 0.95f, 1200f),
            new Forage("cloudberry", "CloudberryBush", 0.75f, 1200f),
            new Forage("thistle", "Pickable_Thistle", 0.46f, 900f),
            new Forage("dandelion", "Pickable_Dandelion", 0.38f, 900f),
            new Forage("mushroom", "Pickable_Mushroom", 0.38f, 900f),
            new Forage("yellow_mushroom", "Pickable_Mushroom_yellow", 0.38f, 900f)
        };

        /// <summary>
        /// The handler removes itself on first run, so registration happens once.
        /// </summary>
        internal static void Apply(BepInEx.Logging.ManualLogSource log)
        {
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += RegisterForage;

            new Harmony("com.quabebex.obdero.CultivatedForage").Patch(
                AccessTools.Method(typeof(Pickable), "Awake"),
                postfix: new HarmonyMethod(typeof(CultivatedForage), "MarkCultivated"));

            void RegisterForage()
            {
                Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable -= RegisterForage;
                Jotunn.Managers.PrefabManager prefabs = Jotunn.Managers.PrefabManager.Instance;
                // The template is the first Cultivator plant piece that costs CarrotSeeds; without
                // it no forage is registered.
                GameObject seedling = prefabs.GetPrefab("Cultivator")?.GetComponent<ItemDrop>()
                    ?.m_itemData.m_shared.m_buildPieces
                    ?.m_pieces.FirstOrDefault(piece => piece && piece.GetComponent<Plant>() &&
                        piece.GetComponent<Piece>().m_resources.Any(resource => resource.m_resItem &&
                            resource.m_resItem.name == "CarrotSeeds"));
                if (!seedling)
                {
                    log.LogWarning("ZALDAREX Tweaks could not find the Cultivator's stock carrot seedling.");
                    return;
                }
                // When LegacyProvider is loaded, seedlings are registered as prefabs only, without
                // Cultivator build entries.
                bool showRecipes = !Chainloader.PluginInfos.ContainsKey(LegacyProvider);
                foreach (Forage forage in Catalog)
                    RegisterPlant(prefabs, seedling, forage, showRecipes, log);
            }
        }

        private static readonly int WildCropPatch =
            "gunnr_wild_crop_patch".GetStableHashCode();

        /// <summary>
        /// Owner-only, so the ZDO write is done by one peer.
        /// </summary>
        private static void MarkCultivated(Pickable __instance, ZNetView ___m_nview)
        {
            if (___m_nview && ___m_nview.IsValid() && ___m_nview.IsOwner() &&
                IsCultivated(__instance))
                ___m_nview.GetZDO().Set(WildCropPatch, true);
        }

        internal static bool IsCultivated(Pickable crop)
        {
            return Utils.GetPrefabName(crop.gameObject)
                .StartsWith(HarvestPrefix, System.StringComparison.Ordinal);
        }

        /// <summary>
        /// Skips with a warning if the wild prefab lacks a Pickable whose item has an ItemDrop.
        /// </summary>
        private static void RegisterPlant(Jotunn.Managers.PrefabManager prefabs,
            GameObject seedling, Forage forage, bool showRecipes,
            BepInEx.Logging.ManualLogSource log)
        {
            GameObject wild = prefabs.GetPrefab(forage.WildPrefab);
            if (!wild || !wild.TryGetComponent(out Pickable harvest) ||
                !harvest.m_itemPrefab || !harvest.m_itemPrefab.TryGetComponent(out ItemDrop item))
            {
                log.LogWarning($"ZALDAREX Tweaks could not find the stock forage prefab {forage.WildPrefab}.");
                return;
            }

            GameObject grownPrefab = prefabs.CreateClonedPrefab(HarvestPrefix + forage.Id, wild);
            prefabs.AddPrefab(new Jotunn.Entities.CustomPrefab(grownPrefab, false));
            Pickable grownCrop = grownPrefab.GetComponent<Pickable>();
            // Forage with no stock respawn time gets 240 minutes, so picked patches regrow.
            if (grownCrop.m_respawnTimeMinutes <= 0f)
                grownCrop.m_respawnTimeMinutes = 240f;
            // Cleared so a grown clone does not start in the picked state.
            grownCrop.m_defaultPicked = false;

            GameObject seedlingPrefab = prefabs.CreateClonedPrefab(SeedlingPrefix + forage.Id, seedling);
            Piece piece = seedlingPrefab.GetComponent<Piece>();
            ItemDrop.ItemData data = item.m_itemData;
            piece.m_name = data.m_shared.m_name;
            piece.m_description = "Plant gathered forage in cultivated soil. The patch regrows after picking.";
            piece.m_icon = data.GetIcon();
            piece.m_cultivatedGroundOnly = true;
            piece.m_resources = new[]
            {
                new Piece.Requirement { m_resItem = item, m_amount = PlantingCost, m_recover = false }
            };
            Plant plant = seedlingPrefab.GetComponent<Plant>();
            plant.m_name = data.m_shared.m_name;
            plant.m_grownPrefabs = new[] { grownPrefab };
            plant.m_growRadius = forage.Radius;
            // Equal minimum and maximum make the growth time fixed.
            plant.m_growTime = forage.GrowthSeconds;
            plant.m_growTimeMax = forage.GrowthSeconds;
            // Every bit of the biome mask is set, so no biome is excluded.
            plant.m_biome = (Heightmap.Biome)int.MaxValue;
            plant.m_needCultivatedGround = true;
            plant.m_destroyIfCantGrow = false;
            plant.m_minScale = 1f;
            plant.m_maxScale = 1f;

            // The seedling becomes a Cultivator build piece only when showRecipes is true.
            if (showRecipes)
                Jotunn.Managers.PieceManager.Instance.AddPiece(
                    new Jotunn.Entities.CustomPiece(seedlingPrefab, "Cultivator", false));
            else
                prefabs.AddPrefab(new Jotunn.Entities.CustomPrefab(seedlingPrefab, false));
        }
    }
}
