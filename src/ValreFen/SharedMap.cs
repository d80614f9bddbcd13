/*
 * Keeps map exploration and named map pins in sync between a multiplayer host and its clients over
 * one RPC channel. Harmony patches on the networking object create one Session per ZNet, register
 * the channel on each new connection and call Tick every frame. Tick loads the host's saved board,
 * rebuilds the view when a minimap appears, captures local tiles and pin changes, and limits how
 * much is sent. The host sends Offer, the client answers Join with its map width and wanted
 * features, and the host replies Accepted with the agreed features and then queues its stored
 * tiles and pins for that peer. Clients buffer their own changes for upload, while the host merges
 * incoming changes into the board and passes them on through per-peer pending sets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValreFen
{
    internal static class SharedMap
    {
        internal static ConfigEntry<bool> Enabled;
        static ConfigEntry<bool> shareExploration, sharePins, importLegacy, publicPinRemoval;
        static ConfigEntry<string> legacyFile;
        static ConfigEntry<float> duplicateRadius;
        static ConfigEntry<KeyboardShortcut> convertPinsKey, convertUniquePinsKey;
        static ManualLogSource log;
        static Session current;
        /// <summary>
        /// Host and client both register and invoke this exact RPC name, so it must match on both
        /// ends.
        /// </summary>
        const string Channel = "ValreFen.SharedMap.1";
        /// <summary>
        /// Tile batches also have to fit the single count byte; packets over MaxPacketSize are
        /// dropped unread; pins are sent at most MaxPinsPerTick per 0.2-second transmit interval.
        /// </summary>
        const int MaxTilesPerPacket = 24, MaxPacketSize = 16 * 1024, MaxPinsPerTick = 24;
        const float HandshakeRetrySeconds = 2f;
        /// <summary>
        /// Reads the minimap's private generated flag, so Tick builds no view before the map
        /// texture exists.
        /// </summary>
        static readonly AccessTools.FieldRef<Minimap, bool> Generated = AccessTools.FieldRefAccess<Minimap, bool>("m_hasGenerated");

        internal static void Bind(ConfigFile config, ManualLogSource logger)
        {
            // Kept in a static so Session code, which has no logger of its own, can write warnings
            // and info.
            log = logger;
            Enabled = config.Bind("SharedMap", "Enabled", true,
                "Enable server-side map sync for multiplayer worlds.");
            // Values from the older plugin's settings only seed defaults: BepInEx uses a Bind
            // default only when the key is not yet in this config file.
            var previous = new LegacyConfig("eu.examplemaker.plugins.serversidemap");
            KeyboardShortcut ReadKey(string name)
            {
                // A string that Deserialize rejects becomes KeyboardShortcut.Empty, whose MainKey
                // is None, so Pressed never fires for it.
                try { return KeyboardShortcut.Deserialize(previous.Read("Hotkeys", name, "")); }
                catch (ArgumentException) { return KeyboardShortcut.Empty; }
            }
            shareExploration = config.Bind("SharedMap", "ShareExploration",
                previous.Read("General", "EnableMapShare", true),
                "Merge personal exploration with other players. Both server and client must allow sharing.");
            sharePins = config.Bind("SharedMap", "SharePins",
                previous.Read("General", "EnableMarkerShare", false),
                "Share named map pins. Both server and client must allow sharing.");
            // The default comes from the same legacy EnableMarkerShare key as SharePins.
            publicPinRemoval = config.Bind("SharedMap", "AllowAnyoneToDeleteSharedPins",
                previous.Read("General", "EnableMarkerShare", false),
                "Allow participants to remove other players' shared pins. Controlled by the host.");
            importLegacy = config.Bind("SharedMap", "ImportServerSideMap", true,
                "Merge an existing ServerSideMap save into each matching world once.");
            legacyFile = config.Bind("SharedMap", "ServerSideMapFile", "",
                "Optional explicit path to one world's legacy .explored file. Leave blank to find the matching file beside each world save.");
            // Clamped to 0–100 world units; it is read only when the duplicate-skipping upload
            // runs.
            duplicateRadius = config.Bind("SharedMap", "DuplicatePinRadius",
                previous.Read("PinShare", "DuplicatePinRadius", 15f),
                new ConfigDescription("Distance at which a pin is ignored by the duplicate-skipping bulk upload.",
                    new AcceptableValueRange<float>(0f, 100f)));
            convertPinsKey = config.Bind("SharedMap.Hotkeys", "UploadPins", ReadKey("KeyConvertAll"),
                "Optional shortcut to upload personal map pins.");
            convertUniquePinsKey = config.Bind("SharedMap.Hotkeys", "UploadDistinctPins", ReadKey("KeyConvertIgnoreDupes"),
                "Optional shortcut to upload pins while skipping nearby shared pins.");
        }

        internal static void RegisterCommands()
        {
            // The second argument is matched case-insensitively; when no session exists yet, the
            // fallback text is shown instead.
            new Terminal.ConsoleCommand("convertpins",
                "Share your personal pins. Add ignorelocaldupes to skip nearby shared pins.",
                args => args.Context.AddString(current?.ManagePins(PinAction.Upload,
                    args.Length > 1 && args[1].Equals("ignorelocaldupes", StringComparison.OrdinalIgnoreCase))
                    ?? "Shared pins are unavailable."));
            new Terminal.ConsoleCommand("downloadpins", "Save personal copies of the shared pins.",
                args => args.Context.AddString(current?.ManagePins(PinAction.Download, false)
                    ?? "Shared pins are unavailable."));
            new Terminal.ConsoleCommand("deletealllocalpins", "Remove personal map pins from this character's current map.",
                args => args.Context.AddString(current?.ManagePins(PinAction.Clear, false)
                    ?? "Shared pins are unavailable."));
        }

        /// <summary>
        /// Fires only on the frame the main key goes down while every modifier is held; other keys
        /// held at the same time are not checked.
        /// </summary>
        static bool Pressed(KeyboardShortcut shortcut)
        {
            if (shortcut.MainKey == KeyCode.None || !ZInput.GetKeyDown(shortcut.MainKey, true)) return false;
            foreach (var modifier in shortcut.Modifiers)
                if (!ZInput.GetKey(modifier, true)) return false;
            return true;
        }

        /// <summary>
        /// Builds a bitmask from the two toggles, for example exploration on and pins off gives
        /// Exploration (1). The host uses it as the most it offers, and a client uses it as what it
        /// asks for.
        /// </summary>
        static Features ConfigFeatures => (shareExploration.Value ? Features.Exploration : 0)
            | (sharePins.Value ? Features.Pins : 0);

        /// <summary>
        /// A different ZNet instance replaces the session, so per-world state never carries over
        /// into the next connection.
        /// </summary>
        static Session For(ZNet net)
        {
            if (current == null || current.Net != net) current = new Session(net);
            return current;
        }

        /// <summary>
        /// Before any tile is accepted, the whole packet is checked: one count byte, then exactly
        /// count entries of a ushort index plus TileBytes pixels. For example, count 3 needs
        /// exactly 3 × (2 + TileBytes) bytes left.
        /// </summary>
        static void ReadTiles(BinaryReader input, int maximum, Action<int, byte[]> accept)
        {
            int count = input.ReadByte();
            if (count < 1 || count > MaxTilesPerPacket ||
                input.BaseStream.Length - input.BaseStream.Position != count * (2 + SharedMapData.TileBytes)) return;
            var payload = new (int tile, byte[] bytes)[count];
            for (int i = 0; i < count; i++)
            {
                int tile = input.ReadUInt16();
                // One out-of-range index drops the whole packet; payload is filled first so that
                // nothing is applied partway.
                if (tile >= maximum) return;
                payload[i] = (tile, SharedMapData.ReadExact(input, SharedMapData.TileBytes));
            }
            foreach (var item in payload) accept(item.tile, item.bytes);
        }

        /// <summary>
        /// Writes the same layout that ReadTiles expects. The batch is copied out of pending first,
        /// so the sent callbacks can remove entries from that same set.
        /// </summary>
        static void SendTiles(Peer peer, IEnumerable<int> pending, Func<int, byte[]> pixels, Action<int> sent)
        {
            int[] batch = First(pending, MaxTilesPerPacket);
            Send(peer, Message.Tiles, output =>
            {
                output.Write((byte)batch.Length);
                foreach (int tile in batch)
                {
                    output.Write((ushort)tile);
                    output.Write(pixels(tile));
                }
            });
            // Tiles leave the pending set as soon as they are written, so a tile is sent again
            // only if something queues it again.
            foreach (int tile in batch) sent(tile);
        }

        /// <summary>
        /// Returns a copy of at most limit items, so callers can change the source collection while
        /// looping over the result.
        /// </summary>
        static T[] First<T>(IEnumerable<T> source, int limit)
        {
            var result = new List<T>(limit);
            foreach (var item in source)
            {
                result.Add(item);
                if (result.Count == limit) break;
            }
            return result.ToArray();
        }

        static bool AtEnd(BinaryReader input) => input.BaseStream.Position == input.BaseStream.Length;

        /// <summary>
        /// Every packet starts with its Message byte, followed by any payload; the whole buffer is
        /// wrapped in one ZPackage.
        /// </summary>
        static void Send(Peer peer, Message message, Action<BinaryWriter> write = null)
        {
            using (var memory = new MemoryStream())
            using (var output = new BinaryWriter(memory))
            {
                output.Write((byte)message);
                write?.Invoke(output);
                output.Flush();
                peer.Connection.m_rpc.Invoke(Channel, new ZPackage(memory.ToArray()));
            }
        }

        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        internal static class ConnectPatch
        {
            /// <summary>
            /// Runs for every new connection on host and client alike; on a client the server
            /// connection becomes a Peer here.
            /// </summary>
            static void Postfix(ZNet __instance, ZNetPeer peer) => For(__instance).Connect(peer);
        }

        [HarmonyPatch(typeof(ZNet), "Disconnect")]
        internal static class DisconnectPatch
        {
            static void Postfix(ZNet __instance, ZNetPeer peer)
            {
                if (current?.Net == __instance) current.Disconnect(peer);
            }
        }

        [HarmonyPatch(typeof(ZNet), "Update")]
        internal static class TickPatch
        {
            static void Postfix(ZNet __instance)
            {
                // Also creates the session lazily, so the first multiplayer frame sets everything
                // up.
                if (!ZNet.IsSinglePlayer && Enabled.Value) For(__instance).Tick(Time.unscaledTime);
            }
        }

        [HarmonyPatch(typeof(ZNet), "Save")]
        internal static class SavePatch
        {
            /// <summary>
            /// Prefix writes the board whenever the game saves its world.
            /// </summary>
            static void Prefix(ZNet __instance)
            {
                if (current?.Net == __instance) current.Save();
            }
        }

        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        internal static class ClosePatch
        {
            static void Prefix(ZNet __instance)
            {
                // Saves before dropping the session, so changes since the last periodic save are
                // not lost.
                if (current == null || current.Net != __instance) return;
                current.Save();
                current = null;
            }
        }

        [HarmonyPatch(typeof(Minimap), "OnPinTextEntered")]
        internal static class NamePinPatch
        {
            /// <summary>
            /// Prefix keeps the pin being named in __state so that Postfix can still use it after
            /// the original method has run.
            /// </summary>
            static void Prefix(Minimap.PinData ___m_namePin, out Minimap.PinData __state) => __state = ___m_namePin;
            static void Postfix(Minimap __instance, Minimap.PinData __state)
            {
                if (__state != null) current?.NewPin(__instance, __state);
            }
        }

        [HarmonyPatch(typeof(Minimap), "RemovePin", new[] { typeof(Minimap.PinData) })]
        internal static class RemovePinPatch
        {
            static void Postfix(Minimap __instance, Minimap.PinData pin) => current?.RemovedPin(__instance, pin);
        }

        [HarmonyPatch(typeof(Minimap), "GetClosestPin")]
        internal static class FindPinPatch
        {
            /// <summary>
            /// Lets the view replace the game's own result, so a shared pin nearer to pos can be
            /// found and hovered.
            /// </summary>
            static void Postfix(Minimap __instance, Vector3 pos, float radius, bool mustBeVisible, ref Minimap.PinData __result)
            {
                if (current != null) __result = current.FindPin(__instance, pos, radius, mustBeVisible, __result);
            }
        }

        /// <summary>
        /// All masks off unknown bits taken from the network.
        /// </summary>
        [Flags] enum Features : byte { None = 0, Exploration = 1, Pins = 2, All = 3 }
        /// <summary>
        /// These byte values are the wire format, so reordering them breaks compatibility between
        /// host and client.
        /// </summary>
        enum Message : byte { Offer, Join, Accepted, Tiles, PutPin, RemovePin }
        enum PinAction { Upload, Download, Clear }

        /// <summary>
        /// Per-connection state. On the host it covers the handshake, the granted features, rate
        /// limiting and what still has to be sent; on a client only Offered is used, for the server
        /// peer.
        /// </summary>
        sealed class Peer
        {
            internal readonly ZNetPeer Connection;
            /// <summary>
            /// Owner identity for pins comes from the socket's host name in canonical form, not
            /// from anything the peer sends.
            /// </summary>
            internal string Owner => SharedMapData.CanonicalOwner(Connection.m_socket.GetHostName());
            internal Features Allowed;
            internal bool Offered;
            internal bool Joined;
            internal float NextOffer;
            /// <summary>
            /// Received counts packets inside a one-second window that ends at TrafficWindowEnd.
            /// </summary>
            internal float TrafficWindowEnd;
            internal int Received;
            internal readonly HashSet<int> PendingTiles = new HashSet<int>();
            internal readonly HashSet<Guid> PendingPins = new HashSet<Guid>();
            internal Peer(ZNetPeer connection) { Connection = connection; }
        }

        /// <summary>
        /// Holds all sync state for one ZNet: the host's persistent board, the local minimap view,
        /// the client's handshake with upstream, and outgoing buffers.
        /// </summary>
        sealed class Session
        {
            internal readonly ZNet Net;
            SharedMapData board;
            SharedMapView view;
            Peer upstream;
            Features upstreamAllowed;
            bool joinSent;
            bool joinAccepted;
            float nextJoin;
            string storePath;
            long world;
            float nextScan, nextTransmit, nextSave;
            readonly Dictionary<ZNetPeer, Peer> peers = new Dictionary<ZNetPeer, Peer>();
            readonly Dictionary<int, byte[]> outgoingTiles = new Dictionary<int, byte[]>();
            readonly Dictionary<Guid, SharedMapData.MapPin> outgoingPins = new Dictionary<Guid, SharedMapData.MapPin>();
            internal Session(ZNet net) => Net = net;
            /// <summary>
            /// False while the NoMap world key is set, so no tiles or pins are captured or applied
            /// in such worlds.
            /// </summary>
            bool WorldReady => Enabled.Value && !ZNet.IsSinglePlayer && Net.GetWorld() != null &&
                (bool)ZoneSystem.instance && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoMap);
            /// <summary>
            /// A client shares only what both its own config and the host's Accepted reply allow;
            /// before Accepted arrives upstreamAllowed is None, so nothing is captured.
            /// </summary>
            Features LocalFeatures => Net.IsServer() ? ConfigFeatures : upstreamAllowed & ConfigFeatures;

            internal void Connect(ZNetPeer connection)
            {
                var peer = new Peer(connection);
                peers[connection] = peer;
                // Every packet on this connection reaches Receive together with this Peer object.
                connection.m_rpc.Register<ZPackage>(Channel, (_, packet) => Receive(peer, packet));
            }

            internal void Disconnect(ZNetPeer connection)
            {
                // Losing the server resets the handshake, drops unsent changes and clears the
                // view, so the next Tick rebuilds it and joins again.
                if (peers.TryGetValue(connection, out var peer) && peer == upstream)
                {
                    upstream = null; upstreamAllowed = Features.None;
                    joinSent = false; joinAccepted = false; nextJoin = 0f;
                    outgoingTiles.Clear(); outgoingPins.Clear(); view = null;
                }
                peers.Remove(connection);
            }

            internal void Tick(float time)
            {
                if (!WorldReady) return;
                bool server = Net.IsServer();
                // The host resolves its store path once, from the world UID as 16 hex digits; for
                // example UID 255 gives 00000000000000ff.fqlmap.
                if (server && storePath == null)
                {
                    world = Net.GetWorldUID();
                    storePath = Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local),
                        "ValreFen", "SharedMaps", $"{world:x16}.fqlmap");
                    board = SharedMapData.Load(storePath, world, log);
                    // Runs after Load, so a board already marked LegacyImported blocks a second
                    // import.
                    ImportLegacy();
                }
                var map = Minimap.instance;
                // Rebuilds only once the minimap has generated its texture, its width is valid,
                // and the current view belongs to a different minimap (or none).
                if (map != null && Player.m_localPlayer != null && Generated(map) &&
                    SharedMapData.ValidWidth(map.m_textureSize) && view?.Map != map)
                {
                    // A new view may have a new width, so buffers and handshake state are reset
                    // and the client sends Join again.
                    view = new SharedMapView(map);
                    outgoingTiles.Clear();
                    outgoingPins.Clear();
                    joinSent = false;
                    joinAccepted = false;
                    nextJoin = 0f;
                    upstreamAllowed = Features.None;
                    if (server)
                    {
                        // Without a saved or imported board, the host takes the width of its own
                        // view.
                        if (board == null) board = new SharedMapData(view.Width);
                        FillLocalView();
                    }
                }
                // A client sends Join only after an Offer from the actual server peer, and repeats
                // it every HandshakeRetrySeconds until Accepted arrives.
                if (!server && !joinAccepted && time >= nextJoin && view != null &&
                    upstream is Peer serverPeer && serverPeer.Offered && upstream.Connection == Net.GetServerPeer())
                {
                    joinSent = true;
                    nextJoin = time + HandshakeRetrySeconds;
                    Send(upstream, Message.Join, output =>
                    {
                        output.Write(view.Width);
                        output.Write((byte)ConfigFeatures);
                    });
                }
                if (view != null)
                {
                    view.RenderFog(time);
                    if (time >= nextScan)
                    {
                        // Tile and pin changes are scanned every 2 seconds rather than every
                        // frame.
                        nextScan = time + 2f;
                        // The host captures only when its board has the view's width, since tiles
                        // of different resolutions cannot be merged.
                        if ((LocalFeatures & Features.Exploration) != 0 &&
                            (!server || board?.Width == view.Width))
                            view.CaptureTiles(server ? ApplyTile : (tile, bytes) => outgoingTiles[tile] = bytes);
                        if ((LocalFeatures & Features.Pins) != 0)
                            view.CapturePinChanges(SubmitPin);
                    }
                }
                // Sends every 0.2 seconds; a client uploads at most one tile batch and
                // MaxPinsPerTick pins per interval.
                if (time >= nextTransmit)
                {
                    nextTransmit = time + 0.2f;
                    if (server) TransmitServer(time);
                    else
                    {
                        if ((LocalFeatures & Features.Exploration) != 0 && outgoingTiles.Count > 0)
                            SendTiles(upstream, outgoingTiles.Keys, tile => outgoingTiles[tile],
                                tile => outgoingTiles.Remove(tile));
                        if ((LocalFeatures & Features.Pins) != 0)
                            foreach (var id in First(outgoingPins.Keys, MaxPinsPerTick))
                            {
                                Send(upstream, Message.PutPin, outgoingPins[id].Write);
                                outgoingPins.Remove(id);
                            }
                    }
                }
                if (Minimap.IsOpen() && (LocalFeatures & Features.Pins) != 0)
                {
                    // The distinct-upload shortcut is checked first, so when both shortcuts fire
                    // together the duplicate-skipping upload wins.
                    bool unique = SharedMap.Pressed(convertUniquePinsKey.Value);
                    if (unique || SharedMap.Pressed(convertPinsKey.Value))
                        Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                            ManagePins(PinAction.Upload, unique));
                }
                if (server && time >= nextSave)
                {
                    // Autosaves every 15 seconds; Save itself returns early when the board is not
                    // dirty.
                    nextSave = time + 15f;
                    Save();
                }
            }

            void ImportLegacy()
            {
                if (!importLegacy.Value || board?.LegacyImported == true) return;
                // By default the legacy file sits beside the world database, with its extension
                // replaced by LegacyExploration.Extension.
                string path = Path.ChangeExtension(Net.GetWorld().GetDBPath(), null) + LegacyExploration.Extension;
                if (!string.IsNullOrWhiteSpace(legacyFile.Value))
                {
                    string candidate = legacyFile.Value.Trim();
                    // An explicit path is used only when its file name matches this world's
                    // expected name; otherwise the default location is checked.
                    if (string.Equals(Path.GetFileName(candidate), Path.GetFileName(path),
                        StringComparison.OrdinalIgnoreCase)) path = candidate;
                    else log.LogWarning("The explicit ServerSideMap file name does not match this world. Checking its original save location.");
                }
                var previous = LegacyExploration.Load(path, log);
                if (previous == null) return;
                // With no board yet, the shared map takes the legacy file's resolution.
                if (board == null) board = new SharedMapData(previous.Width);
                if (!board.MergeLegacy(previous))
                {
                    log.LogWarning("ServerSideMap exploration was skipped because the shared map uses a different resolution.");
                    return;
                }
                log.LogInfo($"Imported ServerSideMap exploration and {previous.Pins.Count} legacy pins from {Path.GetFileName(path)}.");
                Save();
            }

            void FillLocalView()
            {
                // The host fills its own view from the board; pins count as local when their owner
                // matches the host's own platform identity.
                if ((ConfigFeatures & Features.Exploration) != 0 && board.Width == view.Width)
                    for (int tile = 0; tile < board.TileCount; tile++)
                        if (board.TilePresent(tile)) view.QueueTile(tile, BoardTile(tile));
                if ((ConfigFeatures & Features.Pins) != 0)
                {
                    string local = LocalOwner();
                    foreach (var pin in board.Pins.Values) view.ShowPin(pin, pin.Owner == local);
                }
            }

            void TransmitServer(float time)
            {
                foreach (var peer in peers.Values)
                {
                    // Peers that are not ready, or have more than 131072 bytes queued on the
                    // socket, are skipped; their pending sets wait for a later interval.
                    if (!peer.Connection.IsReady() || peer.Connection.m_rpc.GetSocket().GetSendQueueSize() > 131072)
                        continue;
                    // Offer is repeated every HandshakeRetrySeconds until the peer joins; nothing
                    // is offered while the host shares no feature.
                    if (!peer.Joined && time >= peer.NextOffer && ConfigFeatures != 0)
                    {
                        peer.Offered = true;
                        peer.NextOffer = time + HandshakeRetrySeconds;
                        Send(peer, Message.Offer);
                    }
                    // The granted features are intersected with the current config, so switching a
                    // feature off at runtime stops sending it.
                    if ((peer.Allowed & ConfigFeatures & Features.Exploration) != 0 && peer.PendingTiles.Count > 0)
                        SendTiles(peer, peer.PendingTiles, BoardTile, tile => peer.PendingTiles.Remove(tile));
                    if ((peer.Allowed & ConfigFeatures & Features.Pins) != 0 && peer.PendingPins.Count > 0)
                        foreach (var id in First(peer.PendingPins, MaxPinsPerTick))
                        {
                            // One pending set serves both cases: an id still on the board is sent
                            // as a put, a missing id as a removal. The trailing bool tells the
                            // client whether it owns the pin.
                            if (board.Pins.TryGetValue(id, out var pin))
                                Send(peer, Message.PutPin, output =>
                                {
                                    pin.Write(output);
                                    output.Write(pin.Owner == peer.Owner);
                                });
                            else Send(peer, Message.RemovePin, output => output.Write(id.ToByteArray()));
                            peer.PendingPins.Remove(id);
                        }
                }
            }

            void Receive(Peer peer, ZPackage packet)
            {
                // Empty or oversized packets are dropped, and a client ignores every connection
                // except the server.
                if (!Enabled.Value || !peer.Connection.IsReady() || packet.Size() == 0 ||
                    packet.Size() > MaxPacketSize || (!Net.IsServer() && peer.Connection != Net.GetServerPeer())) return;
                float time = Time.unscaledTime;
                // At most 192 packets per peer per second; for example the 193rd packet inside one
                // window is ignored.
                if (time >= peer.TrafficWindowEnd)
                {
                    peer.TrafficWindowEnd = time + 1f;
                    peer.Received = 0;
                }
                if (++peer.Received > 192) return;
                try
                {
                    using (var data = new MemoryStream(packet.GetArray(), false))
                    using (var input = new BinaryReader(data))
                    {
                        var message = (Message)input.ReadByte();
                        if (Net.IsServer() && WorldReady) ReceiveServer(peer, message, input);
                        else if (!Net.IsServer() && (WorldReady || message == Message.Offer))
                            ReceiveClient(peer, message, input);
                    }
                }
                catch (Exception exception) when (exception is IOException || exception is InvalidDataException ||
                    exception is FormatException || exception is ArgumentException) { }
            }

            void ReceiveServer(Peer peer, Message message, BinaryReader input)
            {
                // Join is honoured only from a peer that was sent an Offer.
                if (message == Message.Join && peer.Offered)
                {
                    int width = input.ReadInt32();
                    // The requested features are cut down to what the host offers; for example a
                    // request of 3 against a host offering only Exploration yields 1.
                    var features = (Features)(input.ReadByte() & (int)ConfigFeatures & (int)Features.All);
                    if (!SharedMapData.ValidWidth(width) || !AtEnd(input)) return;
                    peer.Joined = true;
                    if (board == null) board = new SharedMapData(width);
                    // A width that differs from the board removes exploration but keeps pin
                    // sharing.
                    peer.Allowed = board.Width == width ? features : features & ~Features.Exploration;
                    // Joining again clears and rebuilds the queues, so the peer receives the full
                    // state once more.
                    peer.PendingTiles.Clear();
                    peer.PendingPins.Clear();
                    Send(peer, Message.Accepted, output => output.Write((byte)peer.Allowed));
                    if ((peer.Allowed & Features.Exploration) != 0)
                        for (int tile = 0; tile < board.TileCount; tile++)
                            if (board.TilePresent(tile)) peer.PendingTiles.Add(tile);
                    if ((peer.Allowed & Features.Pins) != 0) peer.PendingPins.UnionWith(board.Pins.Keys);
                    log.LogInfo($"Shared map joined with {peer.Allowed} at {width}×{width}.");
                }
                else
                {
                    var applicable = peer.Allowed & ConfigFeatures;
                    if (message == Message.Tiles && (applicable & Features.Exploration) != 0)
                        ReadTiles(input, board.TileCount, ApplyTile);
                    // Pin messages need a non-empty sender identity of at most 96 characters.
                    if ((applicable & Features.Pins) != 0 && !string.IsNullOrEmpty(peer.Owner) &&
                        peer.Owner.Length <= 96)
                    {
                        if (message == Message.PutPin)
                        {
                            // The owner is replaced with the sender's identity, so a client cannot
                            // store pins under someone else's name.
                            var pin = SharedMapData.MapPin.Read(input).WithOwner(peer.Owner);
                            if (AtEnd(input)) PutPin(pin);
                        }
                        else if (message == Message.RemovePin)
                        {
                            var id = new Guid(SharedMapData.ReadExact(input, 16));
                            // Passes the stored pin's owner when public removal is on, and the
                            // sender's own identity otherwise.
                            if (AtEnd(input)) DeletePin(id, publicPinRemoval.Value &&
                                board.Pins.TryGetValue(id, out var pin) ? pin.Owner : peer.Owner);
                        }
                    }
                }
            }

            void ReceiveClient(Peer peer, Message message, BinaryReader input)
            {
                // An Offer has no payload; it marks this peer as upstream so that Tick can send
                // Join.
                if (message == Message.Offer && AtEnd(input))
                {
                    upstream = peer;
                    peer.Offered = true;
                    return;
                }
                // Nothing except Offer is handled before Join has been sent and a view exists.
                if (peer != upstream || !joinSent || view == null) return;
                if (message == Message.Accepted)
                {
                    var allowed = (Features)input.ReadByte();
                    if (AtEnd(input))
                    {
                        // The host's grant is intersected with the client's own config once more
                        // before it takes effect.
                        upstreamAllowed = allowed & ConfigFeatures & Features.All;
                        joinAccepted = true;
                        // Resetting nextScan makes the next Tick capture local changes straight
                        // away.
                        nextScan = 0f;
                        log.LogInfo($"Connected to shared map with {upstreamAllowed} enabled.");
                    }
                }
                else if (message == Message.Tiles && (LocalFeatures & Features.Exploration) != 0)
                    ReadTiles(input, view.Width * view.Width / 4096, view.QueueTile);
                if ((LocalFeatures & Features.Pins) == 0) return;
                if (message == Message.PutPin)
                {
                    var pin = SharedMapData.MapPin.Read(input);
                    // The host sets this flag to say whether the receiving client owns the pin.
                    bool local = input.ReadBoolean();
                    if (AtEnd(input)) view.ShowPin(pin, local);
                }
                else if (message == Message.RemovePin)
                {
                    var id = new Guid(SharedMapData.ReadExact(input, 16));
                    if (AtEnd(input)) view.ForgetPin(id);
                }
            }

            void ApplyTile(int tile, byte[] bytes)
            {
                // When the merge adds nothing, no peer is sent the tile again.
                if (!board.MergeTile(tile, bytes)) return;
                foreach (var peer in peers.Values)
                    if ((peer.Allowed & Features.Exploration) != 0) peer.PendingTiles.Add(tile);
                // The host's own view is updated only when its width matches the board.
                if (view != null && view.Width == board.Width) view.QueueTile(tile, BoardTile(tile));
            }

            byte[] BoardTile(int tile)
            {
                var bytes = new byte[SharedMapData.TileBytes];
                // The board keeps all tiles in one flat array; tile n occupies TileBytes bytes
                // starting at n × TileBytes.
                Buffer.BlockCopy(board.Pixels, tile * SharedMapData.TileBytes, bytes, 0, SharedMapData.TileBytes);
                return bytes;
            }

            internal void NewPin(Minimap map, Minimap.PinData pin)
            {
                if (view?.Map == map && WorldReady && (LocalFeatures & Features.Pins) != 0)
                    view.CapturePin(pin, SubmitPin);
            }

            internal void RemovedPin(Minimap map, Minimap.PinData pin)
            {
                if (view?.Map == map && WorldReady && (LocalFeatures & Features.Pins) != 0)
                    view.PinRemoved(pin, SubmitDelete);
            }

            internal Minimap.PinData FindPin(Minimap map, Vector3 position, float radius, bool visible,
                Minimap.PinData personal)
            {
                // Outside a shared, pin-enabled world the game's own result is returned unchanged.
                if (view?.Map != map || !WorldReady || (LocalFeatures & Features.Pins) == 0) return personal;
                return view.FindClosestPin(position, radius, visible, personal);
            }

            /// <summary>
            /// Used by both the console commands and the upload shortcuts; the returned text is
            /// shown to the player.
            /// </summary>
            internal string ManagePins(PinAction action, bool skipNearby)
            {
                if (view == null || !WorldReady || (LocalFeatures & Features.Pins) == 0)
                    return "Shared pins are unavailable in this world.";
                switch (action)
                {
                    case PinAction.Upload:
                        return $"Queued {view.PublishPersonalPins(skipNearby, duplicateRadius.Value, SubmitPin)} personal pins to share.";
                    case PinAction.Download:
                        return $"Saved {view.CopySharedPins()} local copies of shared pins.";
                    default:
                        return $"Removed {view.ClearPersonalPins()} personal pins.";
                }
            }

            void SubmitPin(SharedMapData.MapPin pin)
            {
                // The host stamps its own identity and stores the pin at once. A client caps its
                // queue at 256 ids, but updates to an id already queued are always accepted.
                if (Net.IsServer()) PutPin(pin.WithOwner(LocalOwner()));
                else if (outgoingPins.Count < 256 || outgoingPins.ContainsKey(pin.Id))
                    outgoingPins[pin.Id] = pin;
            }

            void SubmitDelete(Guid id)
            {
                // Dropping any queued put first keeps a deleted pin from being uploaded after its
                // removal.
                outgoingPins.Remove(id);
                if (Net.IsServer())
                    DeletePin(id, publicPinRemoval.Value && board.Pins.TryGetValue(id, out var pin)
                        ? pin.Owner : LocalOwner());
                else Send(upstream, Message.RemovePin, output => output.Write(id.ToByteArray()));
            }

            static string LocalOwner() => SharedMapData.CanonicalOwner(Splatform.PlatformManager
                .DistributionPlatform.LocalUser.PlatformUserID.ToString());

            void PutPin(SharedMapData.MapPin pin)
            {
                // Pins that are invalid, have no owner, or are rejected by the board change
                // nothing and are not broadcast.
                if (!pin.IsValid || string.IsNullOrEmpty(pin.Owner) || !board.Put(pin)) return;
                QueuePin(pin.Id);
                view?.ShowPin(pin, pin.Owner == LocalOwner());
            }

            void DeletePin(Guid id, string owner)
            {
                // When the board removes nothing, neither peers nor the view are updated.
                if (!board.Remove(id, owner)) return;
                QueuePin(id);
                view?.ForgetPin(id);
            }

            /// <summary>
            /// Any change is sent as an id alone; TransmitServer checks the board at send time to
            /// choose between a put and a removal.
            /// </summary>
            void QueuePin(Guid id)
            {
                foreach (var peer in peers.Values)
                    if ((peer.Allowed & Features.Pins) != 0) peer.PendingPins.Add(id);
            }

            internal void Save()
            {
                // Only the host has a store path, and nothing is written unless the board is
                // dirty. IO and permission errors are logged instead of thrown, so the game's own
                // save goes on.
                if (storePath == null || board?.Dirty != true) return;
                try { board.Save(storePath, world); }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                { log.LogWarning($"Shared map save failed and will retry. {exception.Message}"); }
            }
        }
    }
}
