/*
 * Registers a forge-crafted trinket, cloned from an existing trinket prefab, and a Harmony patch
 * that raises the local player's auto-pickup range while that item is in the trinket slot. Bind
 * must run first. It stores the logger and config entries that RegisterItem and the patch read,
 * and it subscribes RegisterItem to the vanilla-prefab event. The patch's prefix saves the old
 * range in Harmony state and its finalizer restores it, so the larger radius only lasts for a
 * single AutoPickup call.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ValreFen {
    /// <summary>Adds a forge-crafted trinket magnet that extends the auto-pickup radius while equipped.</summary>
    internal static class MagnetTrinket {
        /// <summary>
        /// The cloned prefab is created under this id, and the patch compares the equipped
        /// trinket's prefab name against it, so both uses must stay identical.
        /// </summary>
        internal const string PrefabId = "ValreFen_LodestoneMagnet";
        internal static ConfigEntry<bool> Enabled;
        static ConfigEntry<float> pickupRadius;
        static ManualLogSource log;

        internal static void Bind(ConfigFile config, ManualLogSource logger) {
            log = logger;
            Enabled = config.Bind("MagnetTrinket", "Enabled", true,
                "Enable the Lodestone Magnet recipe and pickup effect.");
            // The acceptable range clamps the configured radius to between 2 and 20 meters.
            pickupRadius = config.Bind("MagnetTrinket", "PickupRadius", 6f,
                new ConfigDescription("Auto-pickup radius in meters while wearing the magnet.",
                    new AcceptableValueRange<float>(2f, 20f)));
            // Registration waits for this event because the clone source prefab and the forge only
            // exist once vanilla prefabs are loaded.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterItem;
        }

        static void RegisterItem() {
            // Unsubscribing first makes registration run at most once, even if the event is raised
            // again later.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterItem;
            try {
                ItemConfig itemConfig = new ItemConfig {
                    Name = "Lodestone Magnet",
                    Description = "While equipped in your trinket slot, extends the range of auto-pickup.",
                    CraftingStation = CraftingStations.Forge,
                    MinStationLevel = 1,
                    Amount = 1,
                    Enabled = Enabled.Value
                };
                // LoadIcon returns null on headless machines or when the image fails to load, and
                // then itemConfig.Icons stays unset.
                Sprite icon = LoadIcon();
                if (icon != null) itemConfig.Icons = new Sprite[] { icon };
                itemConfig.AddRequirement(new RequirementConfig("Iron", 4));
                itemConfig.AddRequirement(new RequirementConfig("Chain", 2));
                GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabId, "TrinketIronStamina");
                ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
                // The source shared data is captured before it is replaced, so its attach
                // override, icons and effects can be copied over.
                ItemDrop.ItemData.SharedData original = itemDrop.m_itemData.m_shared;
                itemDrop.m_itemData = itemDrop.m_itemData.Clone();
                // A new SharedData is assigned instead of editing the existing one, so the source
                // trinket's shared definition is left as it was. Only the listed fields are
                // carried over, and every other field keeps its default.
                itemDrop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData {
                    m_itemType = ItemDrop.ItemData.ItemType.Trinket,
                    m_attachOverride = original.m_attachOverride,
                    m_icons = original.m_icons, m_variants = 1, m_weight = 0.5f,
                    m_armor = 0f, m_armorPerLevel = 0f, m_useDurability = false,
                    m_equipEffect = original.m_equipEffect,
                    m_unequipEffect = original.m_unequipEffect
                };
                ItemManager.Instance.AddItem(new CustomItem(prefab, false, itemConfig));
            } catch (Exception ex) {
                // After a failure the item is not added, but the pickup patch can still install;
                // it then never finds a matching trinket.
                log.LogError("Lodestone Magnet could not be registered. " + ex);
            }
        }

        static Sprite LoadIcon() {
            using (Stream stream = typeof(MagnetTrinket).Assembly
                .GetManifestResourceStream("ValreFen.MagnetIcon.png")) {
                if (stream == null || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
                    return null; // Server/headless clients do not need an icon for recipes or pickup logic.
                using (MemoryStream memory = new MemoryStream()) {
                    stream.CopyTo(memory);
                    // The 2x2 size is only a starting size, because LoadImage resizes the texture
                    // to the image's dimensions; the true flag marks it non-readable after upload.
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!ImageConversion.LoadImage(texture, memory.ToArray(), true)) {
                        // The unused texture is destroyed so a failed decode does not leave a
                        // texture object behind.
                        UnityEngine.Object.Destroy(texture);
                        return null;
                    }
                    texture.name = "ValreFen Lodestone Magnet";
                    return Sprite.Create(texture,
                        new Rect(0f, 0f, texture.width, texture.height),
                        new Vector2(0.5f, 0.5f));
                }
            }
        }

        [HarmonyPatch(typeof(Player), "AutoPickup")]
        internal static class PickupRangePatch {
            static void Prefix(Player __instance, ItemDrop.ItemData ___m_trinketItem,
                out float? __state) {
                // A null state tells the finalizer that the range was not changed.
                __state = null;
                // The patch never lowers an already larger range. For example, with a range of 2
                // and a setting of 6, the range is 6 during the call and goes back to 2
                // afterwards; with a range of 8, nothing changes.
                if (!Enabled.Value || !Plugin.Local(__instance) ||
                    ___m_trinketItem?.m_dropPrefab == null ||
                    Utils.GetPrefabName(___m_trinketItem.m_dropPrefab) != PrefabId ||
                    __instance.m_autoPickupRange >= pickupRadius.Value) return;
                __state = __instance.m_autoPickupRange;
                __instance.m_autoPickupRange = pickupRadius.Value;
            }

            static void Finalizer(Player __instance, float? __state) {
                // Finalizers run even when AutoPickup throws, so a raised range is still put back.
                if (__state.HasValue) __instance.m_autoPickupRange = __state.Value;
            }
        }
    }
}
