/*
 * Builds placeable rune pieces by cloning the guard stone prefab, removing its ward and
 * effect-area behaviour, adding a small colored light and attaching a caller-chosen behaviour
 * component. Shared helpers then decide whether a rune can be used. A rune is usable only when its
 * config toggle is on, the local player is alive, not teleporting and within six units, the piece
 * was player-placed, and ward access allows it. A status effect subclass shows a settable caption
 * as its icon text.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace ValreFen {
    internal sealed class RoadHudEffect : StatusEffect {
        internal string Caption;
        public override string GetIconText() { return Caption; }
    }
    internal static class RunePiece {
        internal const float UseDistance = 6f;

        internal static CustomPiece Create<T>(string id, PieceConfig config, Color color, bool enabled) where T : MonoBehaviour {
            CustomPiece piece = new CustomPiece(id, "guard_stone", config);
            GameObject prefab = piece.PiecePrefab;

            // The ward's marker and effect objects are deactivated first, because destroying the
            // PrivateArea component leaves those referenced objects in place on the clone.
            PrivateArea area = prefab.GetComponent<PrivateArea>();
            if (area) {
                if (area.m_areaMarker) area.m_areaMarker.gameObject.SetActive(false);
                if (area.m_inRangeEffect) area.m_inRangeEffect.SetActive(false);
                if (area.m_enabledEffect) area.m_enabledEffect.SetActive(false);
                UnityEngine.Object.DestroyImmediate(area);
            }
            // Passing true includes inactive children, so effect areas under objects that were
            // just deactivated are removed too.
            foreach (EffectArea destroyed in prefab.GetComponentsInChildren<EffectArea>(true))
                UnityEngine.Object.DestroyImmediate(destroyed);

            GameObject glow = new GameObject(config.Name + " Glow");
            glow.transform.SetParent(prefab.transform, false);
            glow.transform.localPosition = new Vector3(0f, 1.25f, 0.25f);
            Light light = glow.AddComponent<Light>();
            light.color = color;
            light.intensity = 0.65f;
            light.range = 2.8f;
            light.shadows = LightShadows.None;

            Piece structural = prefab.GetComponent<Piece>();
            structural.m_enabled = enabled;
            structural.m_allowedInDungeons = false;
            prefab.AddComponent<T>();
            return piece;
        }

        internal static bool InReach(Player player, Component rune) {
            // Compares squared distance with UseDistance squared (6 × 6 = 36), so no square root
            // is needed.
            return Plugin.Local(player) && rune && !player.IsDead() && !player.IsTeleporting() &&
                   (player.transform.position - rune.transform.position).sqrMagnitude <= UseDistance * UseDistance;
        }

        internal static bool CanUse(Player player, Component rune, ConfigEntry<bool> enabled) {
            // Short-circuiting means the Piece lookup only runs after InReach has confirmed the
            // rune exists.
            return enabled.Value && InReach(player, rune) && rune.GetComponent<Piece>().IsPlacedByPlayer() &&
                   PrivateArea.CheckAccess(rune.transform.position, 0f, false, false);
        }

        internal static string HoverText(string name, string action) {
            return Localization.instance.Localize(name + "\n[<color=yellow><b>$KEY_Use</b></color>] " + action);
        }

        internal static void Tell(Player player, string text) {
            player.Message(MessageHud.MessageType.Center, text);
        }
    }
}
