/*
 * Keeps one set of raid settings per world on the server, mirrors it to clients and applies it to
 * the game's random-event system. Clients send requests on a named RPC channel that is registered
 * when a connection opens. The server checks admin rights, the rune's position and the packet's
 * shape in Process, then answers with a notice plus the current settings. It also pushes settings
 * to each peer once that peer is ready, and to all ready peers after a change. A host acting
 * locally skips the network by calling Process and the panel directly. EnsureWorld lazily sets up
 * the shared static state for the current ZNet instance and must succeed before that state is
 * used.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ValreFen
{
    internal static class RaidRuneWorld
    {
        /// <summary>
        /// The member order defines the byte sent on the wire, so reordering changes how the other
        /// side decodes requests.
        /// </summary>
        internal enum Action : byte { Read, Apply, Start, End }
        /// <summary>
        /// Both sides must use identical channel strings, or the request and response handlers
        /// never match.
        /// </summary>
        private const string RequestChannel = "ValreFen.RaidRune.Request.1";
        private const string ResponseChannel = "ValreFen.RaidRune.State.1";
        /// <summary>
        /// Compared against a ZDO's prefab hash to confirm that a request targets a Raid Rune
        /// object.
        /// </summary>
        private static readonly int RuneHash = "ValreFen_RaidRune".GetStableHashCode();
        /// <summary>
        /// The ZNet instance the cached settings belong to; a different instance forces EnsureWorld
        /// to rebuild everything.
        /// </summary>
        private static ZNet network;
        private static RaidSettings current;
        private static bool hasSettings;
        /// <summary>
        /// Stays null on clients, because only the server reads and writes the settings file.
        /// </summary>
        private static string path;
        /// <summary>
        /// Unscaled time before which TryStart refuses a manual start; it is reset to 0 whenever
        /// the world state is rebuilt.
        /// </summary>
        private static float nextManualRaid;

        /// <summary>
        /// A raid must be enabled, able to occur either by random roll or on its own interval, and
        /// have at least one spawn entry.
        /// </summary>
        internal static bool IsRaid(RandomEvent raid) => raid != null && raid.m_enabled && (raid.m_random || raid.m_standaloneInterval > 0f) && raid.m_spawn.Count > 0;

        /// <summary>
        /// Packet layout is the action byte, then the rune id, then settings only for Apply or the
        /// raid name only for Start. Process reads the fields in this same order.
        /// </summary>
        internal static void Request(Action action, ZDOID id, RaidSettings settings = default, string raidName = "")
        {
            ZNet net = ZNet.instance;
            if (!net || !Player.m_localPlayer || !RandEventSystem.instance) return;
            ZPackage packet = new ZPackage();
            packet.Write((byte)action);
            packet.Write(id);
            if (action == Action.Apply) settings.Write(packet);
            if (action == Action.Start) packet.Write(raidName);
            // Writing leaves the read position at the end, so it is rewound before the host
            // processes its own packet with a null peer.
            if (net.IsServer()) { packet.SetPos(0); Process(net, null, packet); }
            else net.GetServerRPC()?.Invoke(RequestChannel, new object[] { packet });
        }

        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        internal static class ConnectPatch
        {
            /// <summary>
            /// Clients register only the response handler and drop packets from any peer other than
            /// the server. The server registers the request handler on each new peer.
            /// </summary>
            private static void Postfix(ZNet __instance, ZNetPeer peer)
            {
                if (!__instance.IsServer())
                {
                    peer.m_rpc.Register<ZPackage>(ResponseChannel, (_, packet) =>
                    {
                        if (peer == __instance.GetServerPeer()) Receive(packet);
                    });
                    return;
                }
                peer.m_rpc.Register<ZPackage>(RequestChannel, (_, packet) => Process(__instance, peer, packet));
            }
        }

        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        internal static class PeerReadyPatch
        {
            /// <summary>
            /// Runs after a peer's info is handled, so that a peer which is now ready receives the
            /// world's current settings.
            /// </summary>
            private static void Postfix(ZNet __instance, ZRpc rpc)
            {
                if (!__instance.IsServer() || !EnsureWorld()) return;
                ZNetPeer peer = __instance.GetPeers().Find(connection => connection.m_rpc == rpc);
                if (peer != null && peer.IsReady()) Push(peer);
            }
        }

        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        internal static class ClosePatch
        {
            private static void Prefix(ZNet __instance)
            {
                // Only the ZNet instance the settings were built for clears them, so tearing down
                // a different instance leaves the state intact.
                if (network != __instance) return;
                network = null;
                hasSettings = false;
                if (RaidRune.Panel) RaidRune.Panel.Close();
            }
        }

        [HarmonyPatch(typeof(RandEventSystem), "UpdateRandomEvent")]
        internal static class AutomaticPatch
        {
            /// <summary>
            /// Returns with a null state when the game's own automatic schedule should apply, which
            /// makes the finalizer do nothing. Otherwise it saves the interval and chance first.
            /// Automatic mode swaps in the configured values. Manual mode sets chance to -1 and
            /// disables each raid that has its own interval, recording it in Suspended.
            /// </summary>
            private static void Prefix(RandEventSystem __instance, out (float interval, float chance)? __state)
            {
                __state = null;
                if (!RaidRune.Enabled.Value || !ZNet.instance || !ZNet.instance.IsServer() || !EnsureWorld() || (current.Automatic && !current.OverrideSchedule)) return;
                __state = (__instance.m_eventIntervalMin, __instance.m_eventChance);
                if (current.Automatic)
                {
                    __instance.m_eventIntervalMin = current.Interval;
                    // A chance of zero or less becomes -1 rather than 0.
                    __instance.m_eventChance = current.Chance <= 0 ? -1f : current.Chance;
                }
                else
                {
                    __instance.m_eventChance = -1f;
                    foreach (RandomEvent raid in __instance.m_events)
                        if (raid.m_standaloneInterval > 0f && IsRaid(raid)) { raid.m_enabled = false; Suspended.Add(raid); }
                }
            }

            /// <summary>
            /// Finalizers run even if the patched method throws, so the schedule and suspended
            /// raids are restored after every update. The changes last only for that single call.
            /// </summary>
            private static void Finalizer(RandEventSystem __instance, (float interval, float chance)? __state)
            {
                if (!__state.HasValue) return;
                (__instance.m_eventIntervalMin, __instance.m_eventChance) = __state.Value;
                foreach (RandomEvent raid in Suspended) raid.m_enabled = true;
                Suspended.Clear();
            }

            /// <summary>
            /// Shared between Prefix and Finalizer within one update call, and emptied after each
            /// restore.
            /// </summary>
            private static readonly List<RandomEvent> Suspended = new List<RandomEvent>();
        }

        [HarmonyPatch(typeof(RandEventSystem), "SetRandomEvent")]
        internal static class EventPatch
        {
            /// <summary>
            /// Rescales whichever event the game just set, so it matches the current settings.
            /// </summary>
            private static void Postfix(RandEventSystem __instance)
            {
                if (RaidRune.Enabled.Value && EnsureWorld()) RetuneCurrent(__instance);
            }
        }

        /// <summary>
        /// Returns false while there is no world or event system. Rebuilding starts from defaults.
        /// On the server, config-driven settings win over the saved file. Clients keep the defaults
        /// until the server pushes its settings.
        /// </summary>
        private static bool EnsureWorld()
        {
            ZNet net = ZNet.instance;
            if (!net || net.GetWorld() == null || !RandEventSystem.instance) return false;
            if (net == network && hasSettings) return true;
            network = net;
            current = RaidSettings.Defaults(RandEventSystem.instance);
            hasSettings = true;
            nextManualRaid = 0f;
            path = null;
            if (net.IsServer())
            {
                // The world UID is written as 16 lowercase hex digits, so UID 255 gives
                // 00000000000000ff.raid.
                path = Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "ValreFen", "RaidRunes", $"{net.GetWorldUID():x16}.raid");
                if (RaidRune.UsesConfigSettings) current = RaidRune.ConfigSettings();
                else Load();
            }
            return true;
        }

        private static void Load()
        {
            try
            {
                // A file of any length other than 22 bytes is ignored. Decoded settings that fail
                // Valid are also ignored, leaving the defaults in place.
                if (!File.Exists(path) || new FileInfo(path).Length != 22L) return;
                RaidSettings loaded = RaidSettings.Read(new ZPackage(File.ReadAllBytes(path)));
                if (loaded.Valid) current = loaded;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            { RaidRune.Log.LogWarning("Raid Rune settings could not be loaded. " + ex.Message); }
        }

        /// <summary>
        /// Writes to a .tmp file first and then replaces the target, keeping a .bak copy, or moves
        /// the file into place if none exists yet. IO errors propagate to Process, which reports
        /// them.
        /// </summary>
        private static void Save(RaidSettings settings)
        {
            ZPackage packet = new ZPackage();
            settings.Write(packet);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temporary = path + ".tmp";
            File.WriteAllBytes(temporary, packet.GetArray());
            if (File.Exists(path)) File.Replace(temporary, path, path + ".bak");
            else File.Move(temporary, path);
        }

        /// <summary>
        /// A null peer means the host itself. Packets larger than 256 bytes are dropped. Every
        /// action also requires the packet to be fully consumed; otherwise the request is dropped
        /// silently with no response.
        /// </summary>
        private static void Process(ZNet net, ZNetPeer peer, ZPackage packet)
        {
            if (!net.IsServer() || !RaidRune.Enabled.Value || packet.Size() > 32 * 8 || !EnsureWorld()) return;
            try
            {
                Action action = (Action)packet.ReadByte();
                ZDOID id = packet.ReadZDOID();
                // Remote requesters must be ready and listed as admin by their socket host name.
                if (peer != null && (!peer.IsReady() || !net.IsAdmin(peer.m_socket.GetHostName()))) { Respond(peer, id, false, "Raid controls require server admin privileges."); return; }
                ZDO rune = ZDOMan.instance.GetZDO(id);
                ZDO character = peer == null ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
                // If the requester's character ZDO is missing, the origin becomes infinity, so the
                // distance check below always fails.
                Vector3 origin = peer == null ? Player.m_localPlayer.transform.position : character?.GetPosition() ?? Vector3.positiveInfinity;
                // The rune must have a nonzero creator, lie within UseDistance of the requester,
                // and not be inside an interior.
                if (rune == null || rune.GetPrefab() != RuneHash || rune.GetLong(ZDOVars.s_creator, 0L) == 0L || Vector3.Distance(rune.GetPosition(), origin) > RaidRune.UseDistance || Character.InInterior(rune.GetPosition())) { Respond(peer, id, false, "Stand next to a placed Raid Rune outdoors."); return; }
                RandEventSystem events = RandEventSystem.instance;
                switch (action)
                {
                    case Action.Read:
                        if (packet.GetPos() != packet.Size()) return;
                        Respond(peer, id, true, ""); break;
                    case Action.Apply:
                        RaidSettings settings = RaidSettings.Read(packet);
                        if (!settings.Valid || packet.GetPos() != packet.Size()) return;
                        // In config mode, Apply is acknowledged but nothing is saved and current
                        // stays unchanged.
                        if (RaidRune.UsesConfigSettings) { Respond(peer, id, true, "Raid settings are set in the host's Freddie QoL config."); return; }
                        try { Save(settings); }
                        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                        { RaidRune.Log.LogWarning("Raid Rune settings could not be saved. " + ex.Message); Respond(peer, id, true, "The server could not write the raid settings."); return; }
                        // Save runs first, so a failed write leaves current untouched. Then the
                        // active event is retuned and every peer is updated.
                        current = settings; RetuneCurrent(events); Broadcast(net); Respond(peer, id, true, "Raid settings saved for this world."); break;
                    case Action.Start:
                        string name = packet.ReadString();
                        if (packet.GetPos() != packet.Size()) return;
                        Respond(peer, id, true, TryStart(events, name, rune.GetPosition())); break;
                    case Action.End:
                        if (packet.GetPos() != packet.Size()) return;
                        if (events.GetCurrentRandomEvent() == null) { Respond(peer, id, true, "There is no active raid."); break; }
                        events.ResetRandomEvent(); Respond(peer, id, true, "Active raid ended."); break;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is FormatException)
            { RaidRune.Log.LogWarning("Raid Rune request could not be completed. " + ex.Message); }
        }

        /// <summary>
        /// Checks run in order: an active event, world raid rate, cooldown, raid lookup by name,
        /// then biome. The 10-second cooldown starts only after a successful start.
        /// </summary>
        private static string TryStart(RandEventSystem events, string name, Vector3 position)
        {
            if (events.GetCurrentRandomEvent() != null) return "End the active raid before starting another.";
            if (Game.m_eventRate <= 0f) return "This world has raids disabled in its Valheim world modifiers.";
            if (Time.unscaledTime < nextManualRaid) return "The rune is recharging. Try again in a moment.";
            RandomEvent raid = events.m_events.Find(candidate => IsRaid(candidate) && candidate.m_name == name);
            if (raid == null) return "That raid is unavailable on the server.";
            // Biomes are bit flags. A raid limited to Meadows and BlackForest has no bit in common
            // with Swamp, so a rune placed in Swamp is refused.
            if (raid.m_biome != Heightmap.Biome.None && (WorldGenerator.instance.GetBiome(position) & raid.m_biome) == Heightmap.Biome.None) return "This raid requires a rune in " + raid.m_biome + ".";
            events.SetRandomEventByName(name, position);
            nextManualRaid = Time.unscaledTime + 10f;
            return "Raid started at the rune.";
        }

        private static void Respond(ZNetPeer peer, ZDOID id, bool allowed, string notice)
        {
            // The host's own request is answered straight into its panel without a packet.
            if (peer == null) { RaidRune.Panel.Receive(id, allowed, notice, current); return; }
            ZPackage response = new ZPackage();
            // Detailed layout is: true, rune id, allowed, notice, settings. Receive branches on
            // that leading bool.
            response.Write(true); response.Write(id); response.Write(allowed); response.Write(notice); current.Write(response);
            peer.m_rpc.Invoke(ResponseChannel, new object[] { response });
        }

        private static void Push(ZNetPeer peer)
        {
            ZPackage response = new ZPackage();
            // Pushes carry only false followed by the settings; Receive treats them as allowed
            // with no notice.
            response.Write(false); current.Write(response);
            peer.m_rpc.Invoke(ResponseChannel, new object[] { response });
        }

        private static void Broadcast(ZNet net) { foreach (ZNetPeer peer in net.GetPeers()) if (peer.IsReady()) Push(peer); }

        /// <summary>
        /// Responses over 512 bytes are ignored. Settings are adopted only when allowed, so a
        /// refusal still carries settings to the panel without changing local state. Only detailed
        /// responses reach the panel.
        /// </summary>
        private static void Receive(ZPackage response)
        {
            if (response.Size() > 64 * 8 || !EnsureWorld()) return;
            try
            {
                bool detailed = response.ReadBool();
                ZDOID id = detailed ? response.ReadZDOID() : ZDOID.None;
                bool allowed = !detailed || response.ReadBool();
                string notice = detailed ? response.ReadString() : "";
                RaidSettings settings = RaidSettings.Read(response);
                if (!settings.Valid || response.GetPos() != response.Size()) return;
                if (allowed)
                {
                    current = settings;
                    RetuneCurrent(RandEventSystem.instance);
                }
                if (detailed) RaidRune.Panel.Receive(id, allowed, notice, settings);
            }
            catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is FormatException)
            { RaidRune.Log.LogDebug("Raid Rune ignored an incomplete response. " + ex.Message); }
        }

        /// <summary>
        /// Looks up the event's base definition by name and scales it by current percentages,
        /// reading every value from that source entry. Non-raid events are left alone.
        /// </summary>
        private static void RetuneCurrent(RandEventSystem events)
        {
            RandomEvent active = events.GetCurrentRandomEvent();
            if (active == null) return;
            RandomEvent source = events.m_events.Find(raid => raid.m_name == active.m_name);
            if (!IsRaid(source)) return;
            active.m_duration = source.m_duration * current.Duration / 100f;
            active.m_eventRange = source.m_eventRange * current.Radius / 100f;
            // Iterates only over the spawn entries both lists have, so lists of different lengths
            // can't index out of range.
            for (int index = 0; index < Math.Min(source.m_spawn.Count, active.m_spawn.Count); index++)
            {
                SpawnSystem.SpawnData original = source.m_spawn[index];
                SpawnSystem.SpawnData configured = active.m_spawn[index];
                // The minimum is at least 1 and the maximum at least the minimum. With GroupSize
                // 150 and an original range of 2 to 3, the result is 3 to RoundToInt(4.5), which
                // is 4.
                configured.m_groupSizeMin = Mathf.Max(1, Mathf.RoundToInt(original.m_groupSizeMin * current.GroupSize / 100f));
                configured.m_groupSizeMax = Mathf.Max(configured.m_groupSizeMin, Mathf.RoundToInt(original.m_groupSizeMax * current.GroupSize / 100f));
                // An original maxSpawned of 0 stays 0. Any other value scales but never drops
                // below 1.
                configured.m_maxSpawned = original.m_maxSpawned == 0 ? 0 : Mathf.Max(1, Mathf.RoundToInt(original.m_maxSpawned * current.GroupSize / 100f));
            }
        }
    }
}
