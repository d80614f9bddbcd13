using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Solrenia.AlriRio;
using HarmonyLib;
using UnityEngine;

namespace ValreFen;

/// <summary>
/// A host-operated survival world uses host-owned replacement settings for its entire session.
/// The server sends typed settings on request; connected clients poll for them and validate them.
/// Local config files remain unchanged; the guards fall back to them after disconnection.
/// </summary>
internal static class ReplacementSync {
    /// <summary>
    /// Both sides register and invoke this name, so peers using a different name never exchange
    /// settings.
    /// </summary>
    private const string Channel = "ValreFen.Settings.1";
    private const int PacketLimit = 16 * 1024;
    // Version 2 adds the WildDifficulty settings. A response older than one already received is ignored.
    private const int CurrentVersion = 2;
    /// <summary>
    /// Keys are "Section/Key", compared ordinally. Track throws on a duplicate key because
    /// Dictionary.Add does.
    /// </summary>
    private static readonly Dictionary<string, ConfigEntryBase> Known = new Dictionary<string, ConfigEntryBase>(StringComparer.Ordinal);
    private static Dictionary<ConfigEntryBase, object> remote;
    private static ZNet network;
    private static ZNetPeer upstream;
    private static int attempts;
    private static int receivedVersion;
    private static float requestAfter;

    internal static ConfigEntry<T> Track<T>(ConfigEntry<T> entry) { Known.Add(Key(entry), entry); return entry; }
    /// <summary>
    /// Server values count only while the ZNet that received them is still the current instance.
    /// Otherwise the local config applies.
    /// </summary>
    internal static bool HasServerValue(ConfigEntryBase entry) => network && network == ZNet.instance && remote?.ContainsKey(entry) == true;
    /// <summary>
    /// A missing or wrongly typed server value falls back to the local config value.
    /// </summary>
    internal static T Value<T>(ConfigEntry<T> entry) => network && network == ZNet.instance && remote != null && remote.TryGetValue(entry, out object raw) && raw is T value
        ? value : entry.Value;

    private static string Key(ConfigEntryBase entry) => entry.Definition.Section + "/" + entry.Definition.Key;
    private static bool HostShares(ConfigEntryBase entry) => entry.Definition.Section switch {
        "Crop Seasons" => CropSeasons.Available,
        "WildDifficulty" => true,
        "Exploration" => Exploration.Active && Exploration.Enabled.Value && Exploration.ServerAuthoritative.Value,
        _ => Roads.SharesSetting(entry),
    };

    /// <summary>
    /// Layout is version, count, then count pairs of key and value. Entries are filtered first so
    /// the count matches what follows.
    /// </summary>
    private static ZPackage CurrentSettings(int version) {
        ZPackage package = new ZPackage();
        package.Write(version);
        List<KeyValuePair<string, ConfigEntryBase>> shared = new List<KeyValuePair<string, ConfigEntryBase>>();
        foreach (KeyValuePair<string, ConfigEntryBase> item in Known) {
            // Version 1 clients don't know the WildDifficulty settings.
            if (version < 2 && item.Value.Definition.Section == "WildDifficulty") continue;
            if (HostShares(item.Value)) shared.Add(item);
        }
        package.Write(shared.Count);
        foreach (KeyValuePair<string, ConfigEntryBase> item in shared) {
            package.Write(item.Key);
            switch (item.Value.BoxedValue) {
                case float value: package.Write(value); break;
                case int value: package.Write(value); break;
                // WildDifficulty only travels as enabled while gameplay changes are allowed.
                case bool value: package.Write(value && (item.Value != WildDifficulty.Enabled || Plugin.GameplayAllowed)); break;
            }
        }
        return package;
    }

    private static void Receive(ZNet net, ZNetPeer peer, ZPackage data) {
        // A request is exactly one int (4 bytes). Anything shorter, or larger than 16 KiB, is
        // dropped.
        if (!peer.IsReady() || data.Size() < sizeof(int) || data.Size() > PacketLimit) return;
        try {
            if (net.IsServer()) {
                if (data.Size() == sizeof(int)) {
                    int version = data.ReadInt();
                    // The reply uses the version the client asked for, so a version 1 client gets
                    // a payload it can read. Unsupported versions get no reply.
                    if (version is >= 1 and <= CurrentVersion) peer.m_rpc.Invoke(Channel, CurrentSettings(version));
                }
                return;
            }
            // Only replies from the current server peer of the tracked ZNet are accepted.
            if (net != network || peer != upstream || peer != net.GetServerPeer()) return;
            int responseVersion = data.ReadInt();
            // A late reply to an older probe cannot downgrade settings already accepted at a newer
            // version.
            if (responseVersion is < 1 or > CurrentVersion || responseVersion < receivedVersion) return;
            int count = data.ReadInt();
            // Bounding count by the number of known settings keeps a bad count from driving the
            // loop.
            if (count < 0 || count > Known.Count) return;
            Dictionary<ConfigEntryBase, object> decoded = new Dictionary<ConfigEntryBase, object>();
            for (int i = 0; i < count; i++) {
                // Any unknown key rejects the whole response.
                if (!Known.TryGetValue(data.ReadString(), out ConfigEntryBase entry)) return;
                object value;
                switch (entry) {
                    case ConfigEntry<float>: float floatValue = data.ReadSingle(); if (float.IsNaN(floatValue) || float.IsInfinity(floatValue)) return; value = floatValue; break;
                    case ConfigEntry<int>: value = data.ReadInt(); break;
                    case ConfigEntry<bool>: value = data.ReadBool(); break;
                    default: return;
                }
                // Values outside a setting's acceptable range are rejected.
                if (entry.Description.AcceptableValues?.IsValid(value) == false) return;
                // A key repeated within one payload rejects the response.
                if (!decoded.TryAdd(entry, value)) return;
            }
            // A payload with trailing data is rejected whole; nothing is partially applied.
            if (data.GetPos() == data.Size()) { remote = decoded; receivedVersion = responseVersion; }
        } catch (Exception error) when (error is System.IO.IOException or ArgumentException or FormatException) { }
    }

#pragma warning disable CA1515 // Harmony loads these single-use local nested types.
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
    internal static class ConnectPatch {
        private static void Postfix(ZNet __instance, ZNetPeer peer) {
            // This value is captured per connection, so the rate limit applies to each peer
            // separately.
            float nextRequest = 0f;
            peer.m_rpc.Register<ZPackage>(Channel, (ZRpc _, ZPackage data) => {
                // Limit each peer to two requests per second.
                if (__instance.IsServer()) {
                    if (Time.unscaledTime < nextRequest) return;
                    nextRequest = Time.unscaledTime + 0.5f;
                }
                Receive(__instance, peer, data);
            });
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Update))]
    internal static class PollPatch {
        private static void Postfix(ZNet __instance) {
            if (__instance.IsServer()) return;
            ZNetPeer server = __instance.GetServerPeer();
            if (network != __instance || upstream != server) {
                // Connection objects may be recycled. A stale server answer is never accepted.
                network = __instance; upstream = server; remote = null; attempts = 0; receivedVersion = 0; requestAfter = 0f;
            }
            // Polling stops after three unanswered probes. Once values have arrived, it continues.
            if (server == null || !server.IsReady() || (attempts >= 3 && remote == null) || Time.unscaledTime < requestAfter) return;
            ZPackage request = new ZPackage();
            // Keep a received version; otherwise the second probe falls back to version 1 for older hosts.
            request.Write(receivedVersion > 0 ? receivedVersion : attempts == 1 ? 1 : CurrentVersion);
            server.m_rpc.Invoke(Channel, request);
            attempts++;
            // A host without support gets at most three probes. Supported hosts are refreshed less often.
            requestAfter = Time.unscaledTime + (remote == null ? 2f : 10f);
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnDestroy))]
    internal static class ClosePatch {
        private static void Prefix(ZNet __instance) {
            if (network != __instance) return;
            // Clearing this makes Value fall back to local config. The remaining counters reset
            // when the next ZNet is seen.
            network = null; upstream = null; remote = null;
        }
    }
#pragma warning restore CA1515
}
