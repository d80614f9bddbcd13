/*
 * Gates a client's vault interaction behind a server check that the client's recorded save
 * revision for this world matches the server's checkpoint. On a client, Interact sends the
 * expected revision and parks the action in a single pending slot. On the server, Validate checks
 * the requesting peer, the world and the character's position, compares the revision and replies
 * with one bool. Complete then runs the parked action only if the reply answers the latest request
 * and the player is still alive and close by. A Harmony postfix on ZNet.OnNewConnection registers
 * both RPCs for each connection.
 */
using HarmonyLib;
using System;
using System.Buffers.Binary;
using System.IO;
using UnityEngine;

namespace DvergrQuartermaster
{
    internal static class RemoteSaveGuard
    {
        private const string CheckRpc = "Solrenia_DQ_CheckSaveHistory_1";
        private const string ReplyRpc = "Solrenia_DQ_SaveHistoryReply_1";
        /// <summary>
        /// The longest revision string is 149 characters: 19 digits for a long, two spaces and two
        /// 64-character hashes. Because 149 exceeds 127 it needs a two-byte length prefix, which
        /// gives 151 bytes.
        /// </summary>
        internal const int MaxRecordBytes = 151;
        private const string Mismatch =
            "Bank save mismatch. Restore the world and mod files that match this character.";
        /// <summary>
        /// Incremented for each request and allowed to wrap through unchecked; a reply carrying any
        /// other id is ignored.
        /// </summary>
        private static int requestId;
        /// <summary>
        /// Only one check can be outstanding at a time. A new Interact replaces the pending entry,
        /// so a reply to an earlier request fails the id test in Complete.
        /// </summary>
        private static (ZNetPeer peer, Player player, QuartermasterPiece piece,
            Func<bool> action, float deadline) pending;

        /// <summary>
        /// Returns whether the interaction was handled. On a server or without networking the
        /// action runs at once. After a request is sent the result is true, and the action runs
        /// later from Complete or not at all.
        /// </summary>
        internal static bool Interact(QuartermasterPiece piece, Player player,
            Func<bool> action)
        {
            ZNet net = ZNet.instance;
            if (!net || net.IsServer())
            {
                return action();
            }
            long worldId = net.GetWorldUID();
            SaveRevision expected;
            try
            {
                expected = CharacterSaveCheckpoint.WorldRecord(
                    player, worldId, "vault");
            }
            catch (InvalidDataException error)
            {
                // A local record that cannot be read blocks the action but still reports the
                // interaction as handled.
                Debug.LogWarning("[Dvergr Banker] " + error.Message);
                TellMismatch(player);
                return true;
            }
            // When no revision is recorded for this world, there is nothing for the server to
            // confirm.
            if (expected.Number == 0L)
            {
                return action();
            }
            ZNetPeer peer = net.GetServerPeer();
            if (peer == null || !peer.IsReady() ||
                !piece.TryGetComponent(out ZNetView view) || !view.IsValid())
            {
                // Without a ready server connection or a valid networked piece, the interaction is
                // refused outright.
                return false;
            }
            // The deadline uses unscaled time, so changing the time scale does not stretch the
            // eight-second window.
            pending = (peer, player, piece, action, Time.unscaledTime + 8f);
            ZPackage request = new ZPackage();
            request.Write(worldId);
            // The request holds the world id, a new request id, the anchor ZDOID, the expected
            // world revision, and an empty character revision that Write encodes as an empty
            // string.
            request.Write(requestId = unchecked(requestId + 1));
            request.Write(view.GetZDO().m_uid);
            Write(request, expected);
            Write(request, default);
            peer.m_rpc.Invoke(CheckRpc, request);
            return true;
        }

        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        private static class RegisterSaveCheck
        {
            /// <summary>
            /// On the server, listen for checks from each new peer. On the client, drop any check
            /// left over from an earlier connection before listening for replies.
            /// </summary>
            private static void Postfix(ZNet __instance, ZNetPeer peer)
            {
                if (__instance.IsServer())
                {
                    peer.m_rpc.Register<ZPackage>(CheckRpc,
                        (_, message) => Validate(__instance, peer, message));
                }
                else
                {
                    pending = default;
                    peer.m_rpc.Register<ZPackage>(ReplyRpc,
                        (_, message) => Complete(__instance, peer, message));
                }
            }
        }

        /// <summary>
        /// Drops anything malformed or out of place without replying. The size must be at least 26
        /// bytes, made of an 8-byte world id, a 4-byte request id, a 12-byte ZDOID and two one-byte
        /// empty strings. It may be at most those fixed fields plus two maximum-length revision
        /// strings.
        /// </summary>
        private static void Validate(ZNet net, ZNetPeer peer, ZPackage request)
        {
            // Routed loopback peers can share UID 0; never authorize a raw RPC
            // passed directly to the wrong ZNet instance.
            if (net != ZNet.instance || !net.IsServer() || !peer.IsReady() ||
                net.GetPeer(peer.m_uid) != peer || request == null ||
                request.Size() < 8 + 4 + 12 + 1 + 1 ||
                request.Size() > 8 + 4 + 12 + MaxRecordBytes * 2)
            {
                return;
            }
            long worldId = request.ReadLong();
            if (worldId != net.GetWorldUID())
            {
                return;
            }
            int packetRequest = request.ReadInt();
            ZDOID anchorId = request.ReadZDOID();
            // The requester's character must stand near the piece it named; otherwise no reply is
            // sent and the client never runs the action.
            if (!SharedVaultLink.TryGetPlayer(peer,
                out _, out ZDO character) ||
                !SharedVaultLink.NearQuartermaster(anchorId, character))
            {
                return;
            }
            bool shared = false;
            try
            {
                // Revisions without a chain are accepted here. Trailing bytes reject the request
                // with no reply.
                if (!TryRead(request, out SaveRevision worldRequirement, true) ||
                    !TryRead(request, out SaveRevision characterRequirement, true) ||
                    request.GetPos() != request.Size())
                {
                    return;
                }
                // An empty world revision skips the server-side check and is answered as shared.
                if (worldRequirement.Number > 0L)
                {
                    WorldSaveCheckpoint.CheckCharacter(worldId, "vault", worldRequirement);
                }
                shared = true;
            }
            catch (Exception error) when (error is IOException ||
                error is UnauthorizedAccessException || error is InvalidDataException)
            {
                Debug.LogWarning("[Dvergr Banker] Dedicated save history mismatch: " +
                    error.Message);
            }
            ZPackage response = new ZPackage();
            response.Write(worldId);
            response.Write(packetRequest);
            response.Write(shared);
            peer.m_rpc.Invoke(ReplyRpc, response);
        }

        /// <summary>
        /// The guard reads the world id and the request id, which leaves the read position at the
        /// final bool. pending is cleared only once both match, so a stray reply leaves the
        /// outstanding request in place.
        /// </summary>
        private static void Complete(ZNet net, ZNetPeer peer, ZPackage response)
        {
            var check = pending;
            if (net != ZNet.instance || net.IsServer() || peer != net.GetServerPeer() ||
                peer != check.peer || response == null ||
                response.Size() != 8 + 4 + 1 ||
                response.ReadLong() != net.GetWorldUID() ||
                response.ReadInt() != requestId)
            {
                return;
            }
            // Accept one peer response only; never resend a side effect, and
            // require the same visible character at the same world-space anchor.
            pending = default;
            // Checked again when the reply arrives: the same local player, still alive, the piece
            // still present, within the deadline and less than 5 units from the piece.
            if (!check.player || check.player != Player.m_localPlayer ||
                check.player.IsDead() || !check.piece ||
                Time.unscaledTime > check.deadline ||
                Vector3.Distance(check.piece.transform.position,
                    check.player.transform.position) >= 5f)
            {
                return;
            }
            bool shared = response.ReadBool();
            if (shared)
            {
                check.action();
            }
            else
            {
                TellMismatch(check.player);
            }
        }

        private static void TellMismatch(Player player)
        {
            player.Message(MessageHud.MessageType.Center, Mismatch, 0);
        }

        /// <summary>
        /// A zero revision is sent as an empty string, which TryRead reads back as the default
        /// revision.
        /// </summary>
        internal static void Write(ZPackage message, SaveRevision revision)
        {
            message.Write(revision.Number == 0L ? "" : revision.ToString());
        }

        /// <summary>
        /// An empty string reads back as the default revision. Otherwise the text needs a positive
        /// number, a real digest and, unless allowLegacy is set, a chain. The string is consumed
        /// even when parsing fails.
        /// </summary>
        internal static bool TryRead(ZPackage message, out SaveRevision revision,
            bool allowLegacy = false)
        {
            revision = default;
            string text = message.ReadString();
            return text.Length == 0 ||
                (SaveRevision.TryParse(text, false, out revision) &&
                    revision.Number > 0L && revision.Digest != "-" &&
                    (allowLegacy || revision.Chain != null));
        }
    }
}
