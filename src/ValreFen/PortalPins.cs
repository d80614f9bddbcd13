/*
 * Drops a saved map pin on a named portal when the local player comes close to one they can
 * access, using a Harmony postfix on the portal's update. A weak table remembers the last name
 * handled for each portal, so the pin work runs once per name change rather than on every update.
 * When a portal's name changes, its earlier prefixed pin at that spot is removed before the new
 * one is added.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValreFen {
    /// <summary>Adds normal, removable map markers for discovered named portals.</summary>
    internal static class PortalPins {
        const string MarkerPrefix = "[Portal] ";
        /// <summary>
        /// Tag starts as null, so the first sighting differs from any name, even an empty one.
        /// </summary>
        sealed class SeenPortal { internal string Tag; }
        internal static ConfigEntry<bool> Enabled;
        static ConfigEntry<float> discoveryRadius;
        /// <summary>
        /// The keys are weak, so an entry goes away once its portal object is collected.
        /// </summary>
        static readonly ConditionalWeakTable<TeleportWorld, SeenPortal> Observed =
            new ConditionalWeakTable<TeleportWorld, SeenPortal>();

        internal static void Bind(ConfigFile config) {
            Enabled = config.Bind("PortalPins", "Enabled", false,
                "Save a normal map pin when you approach a named portal. Pins stay in your map and can be removed normally.");
            discoveryRadius = config.Bind("PortalPins", "DiscoveryRadius", 8f,
                new ConfigDescription("Distance in meters at which a named portal is added to your map.",
                    new AcceptableValueRange<float>(1f, 50f)));
        }

        [HarmonyPatch(typeof(TeleportWorld), "UpdatePortal")]
        internal static class DiscoveryPatch {
            /// <summary>
            /// This reads Minimap's private pin list directly.
            /// </summary>
            static readonly AccessTools.FieldRef<Minimap, System.Collections.Generic.List<Minimap.PinData>> Pins =
                AccessTools.FieldRefAccess<Minimap, System.Collections.Generic.List<Minimap.PinData>>("m_pins");

            static void Postfix(TeleportWorld __instance, ZNetView ___m_nview) {
                Player player = Player.m_localPlayer;
                Minimap map = Minimap.instance;
                // The squared distance is compared with the squared radius, so no square root is
                // needed; at 8 m, the limit is 64.
                if (!Enabled.Value || !player || !map || !___m_nview ||
                    !___m_nview.IsValid() || !ZoneSystem.instance ||
                    ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoMap) ||
                    player.IsDead() || player.IsTeleporting() ||
                    (__instance.transform.position - player.transform.position).sqrMagnitude >
                        discoveryRadius.Value * discoveryRadius.Value ||
                    !PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false)) return;
                // Null text becomes empty, and rich-text tags and surrounding spaces are stripped
                // before comparing.
                string tag = (__instance.GetText() ?? "").RemoveRichTextTags().Trim();
                SeenPortal seen = Observed.GetOrCreateValue(__instance);
                // The tag is recorded before any pin change, so an unchanged name is skipped on
                // later updates.
                if (seen.Tag == tag) return;
                seen.Tag = tag;
                Vector3 position = __instance.transform.position;
                foreach (Minimap.PinData existing in Pins(map)) {
                    // Only this module's own pins match: saved, with no owner, of type Icon4,
                    // carrying the prefix, and within 1 m horizontally. The loop stops at the
                    // first match.
                    if (existing.m_save && existing.m_ownerID == 0L &&
                        existing.m_type == Minimap.PinType.Icon4 &&
                        existing.m_name.StartsWith(MarkerPrefix) &&
                        Utils.DistanceXZ(position, existing.m_pos) < 1f) {
                        // A pin that already has the current name is kept.
                        if (existing.m_name == MarkerPrefix + tag) break;
                        map.RemovePin(existing);
                        break;
                    }
                }
                // An empty name removes the old pin without adding a new one.
                if (tag.Length > 0)
                    map.DiscoverLocation(position, Minimap.PinType.Icon4, MarkerPrefix + tag, false);
            }
        }
    }
}
