/*
 * Gives remote clients access to a server-held shared bank vault through named ZPackage RPCs, and
 * guards the inventory GUI while that vault is shown. A client asks for a bank page through
 * Request. The server checks the owner, the distance and a single-user claim, then answers with a
 * snapshot and a one-shot view token. The client shows the page and keeps the claim alive with
 * presence heartbeats. Withdrawals, Take all and rearrangements spend that token, and the server
 * answers with a delivery that the client places, saves and acknowledges. Deposits and upgrade
 * payments are first written into a sequenced marker in the character's custom data, saved
 * locally, then sent and settled by a result message; all state is static, reset when a new ZNet
 * instance appears, and Harmony patches route native GUI input into these requests.
 */
#nullable enable

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DvergrQuartermaster;
using HarmonyLib;
using UnityEngine;

namespace DvergrQuartermaster
{
    /// <summary>
    /// Client-to-server bridge for the shared bank.
    /// The native Banker flow stays unchanged; this only attaches the server's vault
    /// when a client opens a Banker container.
    /// </summary>
    internal static class SharedVaultLink
    {
        /// <summary>
        /// Message shown when the server answers a read with SnapshotFailure.Busy.
        /// </summary>
        internal const string BankBusy = "The bank is in use.";
        /// <summary>
        /// Reason byte that follows a false success flag in a snapshot reply. Unavailable is 0 and
        /// is never written: SendFailure leaves the byte out for it, and OnSnapshot reads 0 when no
        /// byte follows.
        /// </summary>
        private enum SnapshotFailure : byte
        {
            Unavailable,
            StaleCharacter,
            Busy
        }
        /// <summary>
        /// The client sends this every heartbeat, and once more with closing set when it leaves the
        /// bank. The payload is the access id plus one bool, 17 bytes, which OnPresence requires
        /// exactly.
        /// </summary>
        private const string Presence = "Solrenia_DQ_VaultPresence_1";
        /// <summary>
        /// Server answer to a heartbeat. It echoes the access id so the client can extend its own
        /// deadline.
        /// </summary>
        private const string PresenceReply = "Solrenia_DQ_VaultPresenceReply_1";
        /// <summary>
        /// Seconds a server claim or a client visit lasts without renewal. Heartbeats every 2
        /// seconds give about six chances to renew within one window.
        /// </summary>
        private const float AccessTimeout = 12f;
        private const float HeartbeatInterval = 2f;
        /// <summary>
        /// Server record of the one remote character allowed to use the bank: the ZNet and
        /// ZoneSystem it was claimed under, the peer, its character ZDO, the banker ZDO, the
        /// client's access id and the expiry time. The default value means nobody holds the bank.
        /// </summary>
        private static (ZNet Net, ZoneSystem Zones, ZNetPeer Peer,
            ZDOID Cid, ZDOID Banker, Guid Access, float Expires) access;
        /// <summary>
        /// Client id for the current bank visit, sent with every read, heartbeat and deposit. It is
        /// empty when no remote bank is open or being opened, and most client paths return early in
        /// that case.
        /// </summary>
        private static Guid clientAccess;
        /// <summary>
        /// Client deadline, extended by each snapshot and presence reply. Once it passes while the
        /// vault is shown, UpdateRemoteBank hides the GUI and ends the visit.
        /// </summary>
        private static float clientAccessUntil;
        private static float nextHeartbeat;
        /// <summary>
        /// Take all request: banker ZDOID, view token, entry count, then that many slot and amount
        /// pairs.
        /// </summary>
        private const string WithdrawBulk = "Solrenia_DQ_VaultTakeAll_1";
        /// <summary>
        /// Each bulk entry is a Vector2i (two ints) and an int amount, 12 bytes.
        /// </summary>
        private const int BulkSlotBytes = 12;
        /// <summary>
        /// ZDOID (12 bytes), view token (16) and entry count (4): 32 bytes before the first entry.
        /// </summary>
        private const int BulkHeaderBytes =
            12 + 16 + sizeof(int);
        /// <summary>
        /// Server throttle per peer: the earliest time another read is answered.
        /// </summary>
        private static readonly Dictionary<ZNetPeer, float> NextRead = [];
        /// <summary>
        /// Server view per peer: token, digest of the snapshot bytes, expiry and page. TryUseView
        /// spends it once, so each snapshot backs at most one withdrawal, Take all or
        /// rearrangement.
        /// </summary>
        private static readonly Dictionary<ZNetPeer, (Guid Id, byte[] Digest, float Expires, int Page)> Views =
            [];
        /// <summary>
        /// Deposit request and its result message. DepositResult echoes the sequence and id so the
        /// client can match it to its marker.
        /// </summary>
        private const string Deposit = "Solrenia_DQ_VaultDeposit_3";
        private const string DepositResult = "Solrenia_DQ_VaultDepositResult_2";
        /// <summary>
        /// World UID from the last snapshot. It is part of DepositMarker, so a pending deposit
        /// belongs to the world it was made in. It stays null until a snapshot arrives, which
        /// blocks deposits and upgrades.
        /// </summary>
        private static long? sharedWorld;
        /// <summary>
        /// Last deposit sequence the server reports as committed for this owner. The next pending
        /// deposit uses this value plus one.
        /// </summary>
        private static long lastDepositSequence;
        /// <summary>
        /// Sentinel ints that ReadDepositPayload looks for before the payload. PagedDeposit is
        /// followed by a positive page number, and UpgradeDeposit marks a coin payment.
        /// </summary>
        private const int PagedDeposit = -1;
        private const int UpgradeDeposit = -2;
        /// <summary>
        /// Largest snapshot the server sends or the client accepts, 2 MiB.
        /// </summary>
        private const int MaxSnapshotBytes = 2 * 1024 * 1024;
        /// <summary>
        /// Minimum read request: request id 4 + ZDOID 12 + page 4 + access id 16 + three save ids
        /// 48 + view-only flag 1 = 85 bytes. A search block may follow.
        /// </summary>
        private const int PageRequestBytes =
            sizeof(int) + 12 + sizeof(int) + 16 + 3 * 16 + sizeof(bool);
        /// <summary>
        /// Fetch and Reply form one read exchange, matched by the request id at the start of both.
        /// </summary>
        private const string Fetch = "Solrenia_DQ_VaultRead_8";
        private const string Withdraw = "Solrenia_DQ_VaultWithdraw_1";
        private const string WithdrawalRejected = "Solrenia_DQ_VaultWithdrawalRejected_1";
        private const string Delivery = "Solrenia_DQ_VaultDelivery_1";
        private const string Acknowledge = "Solrenia_DQ_VaultAck_1";
        private const string Reply = "Solrenia_DQ_VaultSnapshot_8";
        /// <summary>
        /// Prefab name of the banker piece. NearQuartermaster compares its stable hash with the
        /// prefab of the ZDO.
        /// </summary>
        private const string Piece = "Solrenia_DvergrQuartermaster";

        /// <summary>
        /// Client copy of the bank page currently shown. Click handlers compare grid and drag
        /// inventories with it by reference, so a replaced snapshot voids older drags.
        /// </summary>
        internal static Inventory? Snapshot { get; private set; }
        /// <summary>
        /// Storage tier decoded with the page. OfferRemoteUpgrade and RequestUpgrade compare
        /// against it to notice a tier change.
        /// </summary>
        internal static int SnapshotTier { get; private set; }
        internal static int SnapshotPage { get; private set; }
        /// <summary>
        /// Flag from the last snapshot. A deposit that finds no room offers an upgrade only when
        /// this flag is set.
        /// </summary>
        private static bool SnapshotBankFull { get; set; }
        /// <summary>
        /// Delegates bound through reflection to the GUI's private drag setter and its split-drop
        /// property setter. CancelNativeDrag uses them to clear any native drag.
        /// </summary>
        private static readonly Action<InventoryGui, ItemDrop.ItemData?, Inventory?, int> SetNativeDrag =
            AccessTools.MethodDelegate<Action<InventoryGui, ItemDrop.ItemData?, Inventory?, int>>(
                AccessTools.Method(typeof(InventoryGui), "SetupDragItem"));
        private static readonly Action<InventoryGui, bool> SetNativeSplitDropping =
            AccessTools.MethodDelegate<Action<InventoryGui, bool>>(
                AccessTools.PropertySetter(typeof(InventoryGui), "IsSplitDropping"));
        /// <summary>
        /// View token from the last snapshot. Each request that spends it also clears it, so
        /// further transfers wait for a fresh snapshot.
        /// </summary>
        private static Guid snapshotToken;
        /// <summary>
        /// Token of a withdrawal or Take all waiting for its delivery or rejection. Pages can't be
        /// turned while it is set.
        /// </summary>
        private static Guid pendingWithdrawalToken;
        /// <summary>
        /// Slot picked by a drag withdrawal; TryPlaceSingleDelivery tries it first.
        /// </summary>
        private static Vector2i? withdrawalDestination;
        /// <summary>
        /// ZNet instance the static state belongs to. A different instance means a new session, and
        /// RegisterVaultChannel resets everything.
        /// </summary>
        private static ZNet? session;
        /// <summary>
        /// Server peer while a read is in flight. OnSnapshot accepts replies only from it and
        /// clears it.
        /// </summary>
        private static ZNetPeer? waitingPeer;
        /// <summary>
        /// Banker the client is using. It stays set after the reply, so resends, refreshes and
        /// later requests go to it.
        /// </summary>
        private static QuartermasterPiece? waitingQuartermaster;
        /// <summary>
        /// Incremented for each read. Replies and deferred sends with an older id are ignored.
        /// </summary>
        private static int requestId;
        /// <summary>
        /// Deadline for the read in flight, 15 seconds after Request.
        /// </summary>
        private static float waitingUntil;
        /// <summary>
        /// Client spacing between reads. A read asked for before this time is deferred.
        /// </summary>
        private static float nextClientRead;
        /// <summary>
        /// Settings of the read in flight, applied when its snapshot arrives: whether to show an
        /// upgrade quote, whether it only refreshes the view, and the start page, direction and
        /// filter revision of a page search.
        /// </summary>
        private static bool waitingUpgradeQuote;
        private static bool waitingViewOnly;
        private static int waitingSearchFrom;
        private static int waitingSearchDirection;
        private static int waitingFilterRevision;
        /// <summary>
        /// Rearrangement request and answer. pendingRearrangementToken holds the spent view token
        /// until the answer arrives.
        /// </summary>
        private const string Rearrange = "Solrenia_DQ_VaultRearrange_1";
        private const string Rearranged = "Solrenia_DQ_VaultRearranged_1";
        private static Guid pendingRearrangementToken;

        /// <summary>
        /// Whether a nonlocal online character is using the Dwarven Banker.
        /// </summary>
        internal static bool HasRemoteBankUser()
        {
            // With no holder recorded, nobody uses the bank.
            if (access.Peer == null)
                return false;
            // The claim stands only while all of these hold: same ZNet and ZoneSystem as when it
            // was claimed, not expired, the peer still ready and registered under its uid, still
            // controlling the same character, and that character within 5 units of the same
            // banker.
            if (ZNet.instance &&
                ReferenceEquals(access.Net, ZNet.instance) &&
                access.Zones &&
                ReferenceEquals(access.Zones, ZoneSystem.instance) &&
                ZDOMan.instance != null && Time.unscaledTime <= access.Expires &&
                access.Peer.IsReady() &&
                ReferenceEquals(access.Net.GetPeer(access.Peer.m_uid), access.Peer) &&
                access.Peer.m_characterID == access.Cid &&
                TryGetPlayer(access.Peer, out _, out ZDO? character) &&
                NearQuartermaster(access.Banker, character!))
            {
                return true;
            }
            // Any failed check drops the claim and its view here. A caller that only asks
            // therefore also clears a stale user.
            ReleaseBankUser(access.Peer);
            return false;
        }

        /// <summary>
        /// A read may claim the bank only with a nonempty access id and while the host's own bank
        /// isn't open. Either nobody holds it, or the same peer renews it for the same banker and
        /// access id.
        /// </summary>
        private static bool CanClaimBank(ZNetPeer peer, ZDOID banker, Guid id) =>
            id != Guid.Empty &&
            !QuartermasterPlugin.HostBankOpen &&
            (!HasRemoteBankUser() ||
             ReferenceEquals(access.Peer, peer) && access.Banker == banker && access.Access == id);

        /// <summary>
        /// Records the claimant and starts a fresh 12-second window. ZoneSystem.instance is stored
        /// so that HasRemoteBankUser voids the claim after a world change.
        /// </summary>
        private static void ClaimBank(ZNet net, ZNetPeer peer, ZDOID banker, Guid id) =>
            access = (net, ZoneSystem.instance, peer, peer.m_characterID, banker, id,
                Time.unscaledTime + AccessTimeout);

        /// <summary>
        /// Deposits need the live claim to match the peer, the banker and the access id exactly.
        /// </summary>
        private static bool OwnsBank(ZNetPeer peer, ZDOID banker, Guid id) =>
            HasRemoteBankUser() && ReferenceEquals(access.Peer, peer) &&
            access.Banker == banker && access.Access == id;

        private static void ReleaseBankUser(ZNetPeer? peer)
        {
            // Only the holder can release the claim. Its view goes with it, so the token can't be
            // spent afterwards.
            if (peer == null || !ReferenceEquals(access.Peer, peer)) return;
            Views.Remove(peer);
            access = default;
        }

        private static void OnPresence(ZNet net, ZNetPeer peer, ZPackage message)
        {
            // Heartbeats count only from the current holder with its exact access id and a 17-byte
            // body. Anything else is ignored without a reply.
            if (!ReferenceEquals(net, ZNet.instance) || !net.IsServer() || message == null ||
                message.Size() != 16 + sizeof(bool) ||
                !ReferenceEquals(access.Peer, peer) || ReadId(message) != access.Access)
                return;
            // A closing heartbeat releases the bank at once instead of waiting for the timeout.
            if (message.ReadBool())
            {
                ReleaseBankUser(peer);
                return;
            }
            // Checked before extending, so an expired or distant claimant is released, not
            // renewed.
            if (!HasRemoteBankUser())
                return;
            // Renewal gives another 12 seconds, and the reply lets the client extend its own
            // deadline.
            access.Expires = Time.unscaledTime + AccessTimeout;
            ZPackage reply = new();
            WriteId(reply, access.Access);
            peer.m_rpc.Invoke(PresenceReply, reply);
        }

        private static void OnPresenceReply(ZNetPeer peer, ZPackage message)
        {
            // Accepted only from the server peer, as exactly 16 bytes equal to the current access
            // id. A reply meant for an earlier visit is ignored.
            if (clientAccess != Guid.Empty && ZNet.instance &&
                ReferenceEquals(peer, ZNet.instance.GetServerPeer()) &&
                message != null && message.Size() == 16 &&
                ReadId(message) == clientAccess)
                clientAccessUntil = Time.unscaledTime + AccessTimeout;
        }

        /// <summary>
        /// Ends the client visit and tells the server. Safe to call repeatedly, since it returns at
        /// once without an access id.
        /// </summary>
        internal static void CloseRemoteBank()
        {
            if (clientAccess == Guid.Empty) return;
            // Sent before clientAccess is cleared, because SendPresence writes the current access
            // id.
            SendPresence(ZNet.instance ? ZNet.instance.GetServerPeer() : null, true);
            clientAccess = Guid.Empty;
            snapshotToken = Guid.Empty;
            waitingPeer = null;
            waitingQuartermaster = null;
        }

        internal static void UpdateRemoteBank()
        {
            if (clientAccess == Guid.Empty) return;
            ZNetPeer? peer = ZNet.instance ? ZNet.instance.GetServerPeer() : null;
            Player? player = Player.m_localPlayer;
            float now = Time.unscaledTime;
            bool wasOpen = QuartermasterPlugin.RemoteVaultOpen;
            // The visit ends when the banker object is gone, the server peer isn't ready, or the
            // player is dead or teleporting. It also ends when the deadline passes:
            // clientAccessUntil while the vault is shown, waitingUntil while the first read is
            // pending.
            if (!waitingQuartermaster || peer == null || !peer.IsReady() ||
                !player || player.IsDead() || player.IsTeleporting() ||
                now > (wasOpen ? clientAccessUntil : waitingUntil))
            {
                if (wasOpen && InventoryGui.instance)
                    InventoryGui.instance.Hide();
                CloseRemoteBank();
                return;
            }
            // Heartbeats go out only while the vault is shown, at most every 2 seconds.
            if (!wasOpen || now < nextHeartbeat) return;
            nextHeartbeat = now + HeartbeatInterval;
            SendPresence(peer, false);
        }

        private static void SendPresence(ZNetPeer? peer, bool closing)
        {
            // No heartbeat is sent to a missing or unready peer; the server then lets the claim
            // expire.
            if (peer == null || !peer.IsReady()) return;
            ZPackage package = new();
            WriteId(package, clientAccess);
            package.Write(closing);
            peer.m_rpc.Invoke(Presence, package);
        }

        /// <summary>
        /// Builds a Take all request from the shown page. It asks only for what fits in the
        /// player's inventory, up to the payload limit.
        /// </summary>
        private static void RequestTakeAll(Player player)
        {
            ZNetPeer peer = ZNet.instance.GetServerPeer();
            ZNetView? view = waitingQuartermaster ? waitingQuartermaster.GetComponent<ZNetView>() : null;
            if (peer == null || !peer.IsReady() || view == null || !view.IsValid())
                return;

            // Planned against the player's inventory, so each later stack sees the room left by
            // earlier ones. Stacks are visited row by row, left to right.
            VaultInventoryPlan inventory = new(player.GetInventory());
            List<ItemDrop.ItemData> stacks = InSlotOrder(Snapshot!).ToList();
            List<(Vector2i Slot, int Amount)> requests = [];
            int requestBytes = sizeof(int);
            foreach (ItemDrop.ItemData item in stacks)
            {
                // Size of the whole stack once serialized. Stacks over the per-item limit, or that
                // would push the request past the payload limit, are skipped.
                int itemSize = VaultBatch.SerializeStack(item, item.m_stack).Length;
                if (itemSize > SharedVaultReceipt.MaxItemBytes ||
                    requestBytes + sizeof(int) + itemSize > VaultBatch.MaxPayloadBytes)
                    continue;
                // Stage returns how much of the stack fits after the stacks staged before it. For
                // example, a 50-stack with room for 30 gives an entry asking for 30.
                int amount = inventory.Stage(item, item.m_stack);
                if (amount == 0) continue;
                requests.Add((item.m_gridPos, amount));
                requestBytes += sizeof(int) + itemSize;
            }
            if (requests.Count == 0)
            {
                TellDeposit(player, "No vault stacks fit in your inventory.");
                return;
            }

            ZPackage package = new();
            package.Write(view.GetZDO().m_uid);
            WriteId(package, snapshotToken);
            package.Write(requests.Count);
            foreach ((Vector2i slot, int amount) in requests)
            {
                package.Write(slot);
                package.Write(amount);
            }
            // The token moves to pendingWithdrawalToken so a rejection can be matched, and
            // snapshotToken is cleared so the same view backs no second transfer. A null
            // destination makes the delivery use normal placement.
            pendingWithdrawalToken = snapshotToken;
            withdrawalDestination = default;
            snapshotToken = Guid.Empty;
            peer.m_rpc.Invoke(WithdrawBulk, package);
        }

        private static void OnBulkWithdraw(ZNet net, ZNetPeer peer, ZPackage request)
        {
            // The size bounds allow 1 to MaxEntries entries. The banker ZDOID is read inside this
            // check, so the package position is at the view token afterwards.
            if (!ReferenceEquals(net, ZNet.instance) || !net.IsServer() ||
                !peer.IsReady() || request == null ||
                request.Size() < BulkHeaderBytes + BulkSlotBytes ||
                request.Size() > BulkHeaderBytes +
                    VaultBatch.MaxEntries * BulkSlotBytes ||
                !TryGetOwner(peer, out string? owner, out ZDO? character) ||
                !NearQuartermaster(request.ReadZDOID(), character!))
                return;

            Guid view = ReadId(request);
            int requestCount = request.ReadInt();
            // The count must match the remaining bytes exactly, 12 bytes per entry.
            if (requestCount < 1 || requestCount > VaultBatch.MaxEntries ||
                request.Size() - request.GetPos() !=
                    requestCount * BulkSlotBytes)
                return;

            SharedVaultReceipt? receipt = null;
            try
            {
                // The view is spent even if it has expired. Only a valid, unexpired view supplies
                // the snapshot digest and page.
                if (TryUseView(peer, view, out byte[]? digest, out int page))
                {
                    (Vector2i Slot, int Amount)[] requests =
                        new (Vector2i, int)[requestCount];
                    for (int index = 0; index < requestCount; ++index)
                        requests[index] = (request.ReadVector2i(), request.ReadInt());
                    // An unacknowledged earlier withdrawal is sent again instead of reserving a
                    // new one.
                    receipt = QuartermasterPlugin.GetPendingWithdrawal(owner!) ??
                        QuartermasterPlugin.ReserveBulkWithdrawal(
                            owner!, digest!, requests, page);
                }
            }
            catch (Exception error)
            {
                Debug.LogError("[Dvergr Banker] Could not reserve Take all: " + error);
            }
            // Any other outcome, including an exception or a spent token, answers with a rejection
            // that carries the client's token, which makes the client refresh.
            if (receipt != null)
                SendDelivery(peer, receipt);
            else
                SendWithdrawalRejection(peer, view);
        }

        private static void SendWithdrawalRejection(ZNetPeer peer, Guid token)
        {
            ZPackage response = new();
            WriteId(response, token);
            peer.m_rpc.Invoke(WithdrawalRejected, response);
        }

        /// <summary>
        /// Sends the player's matching stacks to the vault as one batch deposit, using the same
        /// pending-marker flow as single deposits.
        /// </summary>
        private static void RequestPlaceStacks(Player player)
        {
            // The next deposit uses lastDepositSequence + 1, so a negative or maximum value stops
            // here.
            if (lastDepositSequence < 0 ||
                lastDepositSequence == long.MaxValue)
                return;

            Inventory inventory = player.GetInventory();
            // Only kinds of item already on the shown page are placed, and only from the first
            // TransferRows rows of the inventory.
            HashSet<GameObject> pagePrefabs = Snapshot!.GetAllItems()
                .Select(item => item.m_dropPrefab).ToHashSet();
            // Staged against the snapshot, so each amount reflects the room left after earlier
            // entries; the loop stops at MaxEntries.
            VaultInventoryPlan vault = new(Snapshot!);
            List<(ItemDrop.ItemData Item, int Amount, byte[] Bytes)> requests = [];
            int batchBytes = sizeof(int);
            int transferRows = QuartermasterPlugin.TransferRows(inventory);
            foreach (ItemDrop.ItemData item in InSlotOrder(inventory))
            {
                if (requests.Count == VaultBatch.MaxEntries) break;
                if (item.m_gridPos.y >= transferRows ||
                    !pagePrefabs.Contains(item.m_dropPrefab)) continue;
                int itemSize = VaultBatch.SerializeStack(item, item.m_stack).Length;
                if (itemSize > SharedVaultReceipt.MaxItemBytes ||
                    batchBytes + sizeof(int) + itemSize >
                        VaultBatch.MaxPayloadBytes) continue;
                int amount = vault.Stage(item, item.m_stack);
                if (amount == 0) continue;
                // Serialized again with the staged amount; that is what the server receives.
                byte[] payload = VaultBatch.SerializeStack(item, amount);
                requests.Add((item, amount, payload));
                batchBytes += sizeof(int) + payload.Length;
            }
            if (requests.Count == 0)
            {
                TellDeposit(player, "No matching stacks fit in the vault.");
                return;
            }

            ZPackage batch = VaultBatch.BeginItems(requests.Count);
            foreach ((ItemDrop.ItemData Item, int Amount, byte[] Bytes) request in
                     requests)
                batch.Write(request.Bytes);
            // The batch goes into the pending marker before the inventory changes. ResendDeposit
            // then saves both in one character save before sending.
            RecordPendingDeposit(player, batch.GetArray(), true);

            // The shown page stops matching once items leave, so its token must not back another
            // transfer.
            snapshotToken = Guid.Empty;
            var items = inventory.GetAllItems();
            foreach ((ItemDrop.ItemData item, int amount, _) in requests)
            {
                // Whole stacks leave the list and partial ones keep the rest; for example, an
                // 80-stack with 50 staged keeps 30.
                if (amount == item.m_stack)
                    items.Remove(item);
                else
                    item.m_stack -= amount;
            }
            QuartermasterPlugin.NotifyInventoryChanged(inventory);
            ResendDeposit(player);
        }

        /// <summary>
        /// Transferable items sorted by row, then column. Both bulk paths and their delivery
        /// planning use this order.
        /// </summary>
        private static IEnumerable<ItemDrop.ItemData> InSlotOrder(Inventory inventory) =>
            inventory.GetAllItems().Where(VaultBatch.IsTransferable)
                .OrderBy(item => item.m_gridPos.y).ThenBy(item => item.m_gridPos.x);

        /// <summary>
        /// Stages every decoded item before applying any. If one item doesn't fit in full it
        /// returns false and Apply never runs. With preservePositions each item aims for its
        /// recorded slot.
        /// </summary>
        private static bool TryPlaceBulkDelivery(
            Inventory inventory, byte[] payload,
            bool preservePositions)
        {
            List<ItemDrop.ItemData>? items = VaultBatch.ReadItems(payload);
            if (items == null) return false;
            VaultInventoryPlan plan = new(inventory);
            foreach (ItemDrop.ItemData item in items)
            {
                if (plan.Stage(item, item.m_stack,
                        preservePositions ? item.m_gridPos : null) !=
                    item.m_stack) return false;
            }
            plan.Apply();
            return true;
        }

        internal static void RunRemoteBulk(
            InventoryGui gui, Container container, bool takeAll)
        {
            Player? player = Player.m_localPlayer;
            // Bulk buttons do nothing while a search filter is active, while teleporting, or
            // without a local character.
            if (!gui || !player || player.IsTeleporting() ||
                QuartermasterSearch.HasFilter(container) ||
                !RequireLocalCharacter(player))
                return;
            // An unsettled deposit is sent again instead; no new transfer starts until it settles.
            if (player.m_customData.ContainsKey(DepositMarker))
            {
                ResendDeposit(player);
                return;
            }
            // A missing token means a transfer is in flight or a read hasn't answered yet.
            if (Snapshot == null || snapshotToken == Guid.Empty)
            {
                TellDeposit(player,
                    "Wait for the vault to update or talk to the Banker again.");
                return;
            }
            // Native drag state is cleared first, so no dragged item outlives the request.
            CancelNativeDrag(gui);
            if (takeAll) RequestTakeAll(player);
            else RequestPlaceStacks(player);
        }

        /// <summary>
        /// Custom-data key that holds the one pending deposit for this world. Its presence blocks
        /// new deposits, bulk actions, page turns and upgrades until a result settles it.
        /// </summary>
        private static string DepositMarker =>
            $"solrenia.dvergrquartermaster.vault/{sharedWorld}/deposit";

        /// <summary>
        /// Deposits a stack, or part of it, from the player's inventory. With a target slot it aims
        /// for that slot of the shown page. Returns true only once the marker is recorded and the
        /// items are taken.
        /// </summary>
        private static bool RequestDeposit(Player player, ItemDrop.ItemData item,
            int amount, Vector2i? target = null)
        {
            if (!RequireLocalCharacter(player))
                return false;
            // Deposits need a world, a shown page and an unspent token.
            if (!sharedWorld.HasValue || Snapshot == null ||
                snapshotToken == Guid.Empty)
            {
                TellDeposit(player, "Wait for the bank page to finish loading.");
                return false;
            }
            if (player.m_customData.ContainsKey(DepositMarker))
            {
                ResendDeposit(player);
                return false;
            }
            var inventory = player.GetInventory().GetAllItems();
            // Only a stack still in the inventory is sent, unequipped, not a quest item and within
            // its max stack size, with an amount from 1 to the stack.
            if (!inventory.Contains(item) || item.m_dropPrefab == null ||
                item.m_equipped || item.m_shared.m_questItem ||
                amount < 1 || amount > item.m_stack ||
                item.m_stack > item.m_shared.m_maxStackSize ||
                lastDepositSequence < 0 || lastDepositSequence == long.MaxValue)
                return false;

            // With a target slot, the room there caps the amount; otherwise the whole page is
            // planned. For example, dragging 40 onto a stack with room for 25 accepts 25.
            int accepted = target.HasValue
                ? Math.Min(amount,
                    VaultStackTransfer.CapacityAt(Snapshot!, target.Value, item))
                : new VaultInventoryPlan(Snapshot!).Stage(item, amount);
            if (accepted == 0)
            {
                // With no room, an upgrade is offered when the server said the bank is full. A
                // page-full hint shows when no slot is empty, and a slot hint otherwise.
                if (!target.HasValue && SnapshotBankFull)
                    OfferRemoteUpgrade(waitingQuartermaster!, player,
                        SnapshotTier, true);
                else if (!target.HasValue && !Snapshot!.HaveEmptySlot())
                    TellDeposit(player, "This bank page is full. Switch pages or use Coins to expand.");
                else
                    TellDeposit(player, "Choose an empty slot or a matching stack with room.");
                return false;
            }

            bool removeWhole = accepted == item.m_stack;
            // A partial deposit sends a clone, so the original stays in the inventory holding the
            // remainder.
            ItemDrop.ItemData offered = removeWhole ? item : item.Clone();
            offered.m_stack = accepted;
            ZPackage itemPackage = new();
            offered.Save(itemPackage);
            // The target slot follows the item data in the same bytes.
            if (target.HasValue)
            {
                itemPackage.Write(target.Value);
            }
            byte[] itemBytes = itemPackage.GetArray();
            // Oversized items are refused before anything is recorded, so the inventory stays
            // unchanged.
            if (itemBytes.Length > SharedVaultReceipt.MaxItemBytes)
                return false;
            // The marker is recorded before the stack is taken, and ResendDeposit saves both
            // together.
            RecordPendingDeposit(player, itemBytes);
            if (removeWhole)
                inventory.Remove(item);
            else
                item.m_stack -= accepted;
            QuartermasterPlugin.NotifyInventoryChanged(player.GetInventory());
            // Reports a partial fit; for example, 40 asked and 25 accepted leaves 15 in the
            // inventory.
            if (accepted < amount)
                TellDeposit(player, $"Only {accepted} fit. The rest stayed in your inventory.");
            ResendDeposit(player);
            return true;
        }

        /// <summary>
        /// Marker layout: sequence (last + 1), a new deposit id, PagedDeposit and the page when not
        /// on page 0, UpgradeDeposit for coin payments, then the payload. Stored as base64 under
        /// DepositMarker. Dictionary.Add throws if a marker already exists, so callers check for
        /// one first.
        /// </summary>
        private static void RecordPendingDeposit(Player player, byte[] payload,
            bool batch = false, bool upgrade = false)
        {
            ZPackage pending = new();
            pending.Write(lastDepositSequence + 1);
            WriteId(pending, Guid.NewGuid());
            if (SnapshotPage > 0)
            {
                pending.Write(PagedDeposit);
                pending.Write(SnapshotPage);
            }
            if (upgrade)
                pending.Write(UpgradeDeposit);
            VaultBatch.WritePayload(pending, payload, batch);
            player.m_customData.Add(DepositMarker, pending.GetBase64());
        }

        private static void ResendDeposit(Player player)
        {
            if (!sharedWorld.HasValue ||
                !player.m_customData.TryGetValue(DepositMarker,
                    out string? encoded))
                return;
            ZNetPeer? peer = ZNet.instance ? ZNet.instance.GetServerPeer() : null;
            ZNetView? view = waitingQuartermaster
                ? waitingQuartermaster.GetComponent<ZNetView>() : null;
            // Sent only with a live access id and a valid banker. Otherwise the marker stays for a
            // later visit.
            if (peer == null || !peer.IsReady() || view == null ||
                !view.IsValid() || clientAccess == Guid.Empty)
                return;
            try
            {
                // The character file must save and verify with the marker in it before the server
                // is asked to commit. If it doesn't, the deposit stays pending and nothing is
                // sent.
                if (!CharacterSaveCheckpoint.SaveLocalAndVerify(player))
                {
                    TellDeposit(player,
                        "Deposit pending. Talk to the Banker again to retry saving it.");
                    return;
                }
                ZPackage wrapped = new();
                wrapped.Write(view.GetZDO().m_uid);
                WriteId(wrapped, clientAccess);
                // The stored base64 is decoded back to the marker bytes and sent with a length
                // prefix, which OnDeposit checks against the remaining size.
                wrapped.Write(new ZPackage(encoded).GetArray());
                peer.m_rpc.Invoke(Deposit, wrapped);
            }
            catch (Exception error)
            {
                Debug.LogError(
                    "[Dvergr Banker] Deposit remains pending: " + error);
                TellDeposit(player, "Deposit pending. Talk to the Banker again to retry.");
            }
        }

        /// <summary>
        /// Server side of a deposit. It commits the marker's payload for the owner and always
        /// answers, unless the request itself is refused.
        /// </summary>
        private static void OnDeposit(ZNet net, ZNetPeer peer, ZPackage request)
        {
            // 61 bytes is the ZDOID, access id and length prefix (32) plus the 29-byte minimum
            // marker.
            if (!ReferenceEquals(net, ZNet.instance) || !net.IsServer() ||
                !peer.IsReady() || request == null ||
                request.Size() < 61 ||
                request.Size() > 491589 ||
                !TryGetOwner(peer, out string? owner, out ZDO? character))
                return;
            ZDOID quartermaster = request.ReadZDOID();
            // Deposits need the live claim for this banker and access id, not only nearness.
            if (!NearQuartermaster(quartermaster, character!) ||
                !OwnsBank(peer, quartermaster, ReadId(request)))
                return;
            int payloadSize = request.ReadInt();
            // The length prefix must equal the remaining bytes, and anything under 29 bytes is
            // refused.
            if (payloadSize != request.Size() - request.GetPos() ||
                payloadSize < 29)
                return;
            // The sequence and id are echoed in the response so the client can match it to its
            // marker.
            long expected = request.ReadLong();
            Guid id = ReadId(request);
            if (!ReadDepositPayload(request, out byte[]? itemPayload,
                    out bool batch, out int page, out bool upgrade))
                return;

            // Stays Retry if the commit throws, and the client treats Retry as still pending.
            VaultTransferOutcome outcome = VaultTransferOutcome.Retry;
            try
            {
                outcome = QuartermasterPlugin.CommitSharedDeposit(
                    owner!, expected, id, itemPayload!, batch, page, upgrade);
            }
            catch (Exception error)
            {
                Debug.LogError(
                    "[Dvergr Banker] Server vault write failed: " + error);
            }

            ZPackage response = new();
            response.Write(net.GetWorldUID());
            response.Write(expected);
            WriteId(response, id);
            response.Write((byte)outcome);
            // A save checkpoint is attached only for a settled outcome; a Retry carries the
            // default revision.
            RemoteSaveGuard.Write(
                response,
                outcome != VaultTransferOutcome.Retry
                    ? WorldSaveCheckpoint.Current("vault")
                    : default);
            peer.m_rpc.Invoke(DepositResult, response);
        }

        private static void OnDepositResult(ZNetPeer peer, ZPackage result)
        {
            Player? player = Player.m_localPlayer;
            // Accepted only by a client that isn't the server, from the server peer, for the world
            // of the last snapshot, and only while a marker exists.
            if (!player || !ZNet.instance || ZNet.instance.IsServer() ||
                !ReferenceEquals(peer, ZNet.instance.GetServerPeer()) ||
                !sharedWorld.HasValue || result == null ||
                result.Size() < 34 || result.Size() > 184 ||
                result.ReadLong() != sharedWorld.Value ||
                !player.m_customData.TryGetValue(DepositMarker,
                    out string? encoded))
                return;
            long sequence = result.ReadLong();
            Guid id = ReadId(result);
            ZPackage pending = new(encoded);
            // The result must match the marker's sequence and id. A reply to an older deposit is
            // ignored.
            if (sequence != pending.ReadLong() || id != ReadId(pending))
                return;
            var outcome = (VaultTransferOutcome)result.ReadByte();
            if (!RemoteSaveGuard.TryRead(result, out SaveRevision revision,
                    false) ||
                result.GetPos() != result.Size())
                return;
            // Any outcome other than Accepted or Returned leaves the marker pending.
            if (outcome != VaultTransferOutcome.Accepted &&
                outcome != VaultTransferOutcome.Returned)
            {
                TellDeposit(player, "The transfer is pending. Talk to the Banker to retry.");
                return;
            }
            // A zero revision settles nothing, and the marker stays.
            if (revision.Number == 0)
                return;
            try
            {
                if (!ReadDepositPayload(pending, out byte[]? itemPayload,
                        out bool batch, out _, out bool upgrade))
                    return;
                // Settling observes the world save checkpoint, stores the id under the
                // deposit-settled key and removes the marker.
                void Accept()
                {
                    CharacterSaveCheckpoint.Observe(
                        player, sharedWorld.Value, "vault", revision);
                    player.m_customData[VaultOwnerSave.Key(
                        sharedWorld.Value, "deposit-settled")] = id.ToString("N");
                    player.m_customData.Remove(DepositMarker);
                }
                if (outcome == VaultTransferOutcome.Returned)
                {
                    // Returned items come back with Accept as the record step. The marker is
                    // cleared only if the items fit and the character save verifies; otherwise
                    // both are rolled back and the return stays pending.
                    ReceiptSave restore = SaveReceivedItems(
                        player,
                        () => ReturnVaultPayment(player, itemPayload!, upgrade, batch),
                        Accept, localOnly: true);
                    if (restore != ReceiptSave.Saved)
                    {
                        TellDeposit(player,
                            restore == ReceiptSave.NoRoom
                                ? "Make room and talk to the Banker to collect your return."
                                : "Return pending. Talk to the Banker to retry the character save.");
                        return;
                    }
                    QuartermasterPlugin.NotifyInventoryChanged(player.GetInventory());
                    TellDeposit(player,
                        batch ? "Vault space changed. Your stacks were returned."
                        : upgrade ? "The upgrade price changed. Your Coins were returned."
                        : "Vault space changed. Your stack was returned.");
                }
                else
                {
                    // Accepted needs no inventory change, since the items left when the marker was
                    // recorded.
                    Accept();
                    if (upgrade)
                        TellDeposit(player, "Storage upgraded.");
                    else if (batch)
                        TellDeposit(player, "Placed matching stacks in the vault.");
                }
                // Updated only after settling, so the next deposit numbers itself from this one.
                lastDepositSequence = sequence;
                // Reads the page again after half a second if the vault is still shown.
                if (waitingQuartermaster && QuartermasterPlugin.RemoteVaultOpen)
                    waitingQuartermaster.StartCoroutine(
                        Refresh(waitingQuartermaster));
            }
            catch (Exception error)
            {
                Debug.LogError(
                    "[Dvergr Banker] Could not settle the vault transfer: " + error);
                TellDeposit(player,
                    "The transfer is pending. Talk to the Banker to retry.");
            }
        }

        private static bool ReadDepositPayload(
            ZPackage package, out byte[]? bytes, out bool batch, out int page,
            out bool upgrade)
        {
            // Reads what follows a marker's sequence and id, or the same part of a deposit
            // request. Returns false on any malformed layout.
            bytes = null;  batch = false;  page = 0;  upgrade = false;
            int start = package.GetPos();
            if (package.Size() - start < sizeof(int))
                return false;
            // Looks at an int: PagedDeposit consumes it and a positive page follows. Any other
            // value rewinds, because that int belongs to what comes next.
            bool paged = package.ReadInt() == PagedDeposit;
            if (paged)
            {
                if (package.Size() - package.GetPos() < sizeof(int))
                    return false;
                page = package.ReadInt();
                if (page <= 0)
                    return false;
            }
            else
                package.SetPos(start);
            // The same look-ahead for UpgradeDeposit.
            int upgradeStart = package.GetPos();
            if (package.Size() - upgradeStart < sizeof(int))
                return false;
            upgrade = package.ReadInt() == UpgradeDeposit;
            if (!upgrade) package.SetPos(upgradeStart);
            if (!VaultBatch.TryReadPayload(package, out bytes, out batch))
                return false;
            // A batch can't be an upgrade payment.
            if (batch) return !upgrade;
            // A single payload of exactly the legacy payment size also counts as an upgrade.
            upgrade |= bytes!.Length == BankUpgradePayment.LegacySize;
            return true;
        }

        /// <summary>
        /// Returns without mutating unless every item fits in the current
        /// inventory.
        /// </summary>
        private static bool ReturnVaultPayment(
            Player player, byte[] payload, bool isUpgrade, bool batch)
        {
            Inventory inventory = player.GetInventory();
            // Upgrade payments give back the recorded coins. Batches go back to their recorded
            // slots.
            if (isUpgrade)
            {
                return BankUpgradePayment.TryRead(
                           payload, out _, out var currency) &&
                    TradeCoins.Return(inventory, currency);
            }
            if (batch) return TryPlaceBulkDelivery(inventory, payload, true);

            ItemDrop.ItemData? item = QuartermasterPlugin.ReadVaultDeposit(
                payload, out _);
            if (item == null)
                return false;
            VaultInventoryPlan plan = new(inventory);
            // The recorded grid position is the preferred slot. The whole stack must fit, or
            // nothing changes.
            if (plan.Stage(item, item.m_stack, item.m_gridPos) != item.m_stack)
                return false;
            plan.Apply();
            return true;
        }

        /// <summary>
        /// Center-screen message used for all bank hints.
        /// </summary>
        private static void TellDeposit(Player player, string message) =>
            player.Message(MessageHud.MessageType.Center, message);

        internal static void TurnBankPage(
            int page, BankPageSearch? search = null)
        {
            Player? player = Player.m_localPlayer;
            if (!player || !waitingQuartermaster) return;
            // Pages can't change while a read is in flight or while any withdrawal, rearrangement
            // or deposit is unsettled; each of those is tied to the current page's view.
            if ((waitingPeer != null && Time.unscaledTime <= waitingUntil) ||
                pendingWithdrawalToken != Guid.Empty ||
                pendingRearrangementToken != Guid.Empty ||
                player.m_customData.ContainsKey(DepositMarker))
            {
                TellDeposit(player, "Wait for the pending bank transfer before changing pages.");
                return;
            }
            CancelNativeDrag(InventoryGui.instance);
            // A view-only read refreshes the grid without sending pending deliveries or deposits
            // again.
            Request(waitingQuartermaster, requestedPage: page, search: search,
                viewOnly: true);
        }

        internal static void FindBankPage(
            int page, int direction, Func<ItemDrop.ItemData, bool> matches)
        {
            // Builds the set of stable prefab-name hashes that match the filter, across every item
            // prefab in the ObjectDB.
            HashSet<int> matchingItems = [];
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                if (prefab && prefab.TryGetComponent(out ItemDrop drop) &&
                    matches(drop.m_itemData))
                    matchingItems.Add(prefab.name.GetStableHashCode());
                // More than BankPageSearch.MaxPrefabs matches stops the search with a hint.
                if (matchingItems.Count > BankPageSearch.MaxPrefabs)
                {
                    TellDeposit(Player.m_localPlayer,
                        "Narrow the filter to search other bank pages.");
                    return;
                }
            }
            // No prefab matches, so no page can; the miss is shown without asking the server.
            if (matchingItems.Count == 0)
            {
                QuartermasterSearch.ShowPageSearchMiss(direction);
                return;
            }
            TurnBankPage(page, new BankPageSearch(direction, matchingItems));
        }

        /// <summary>
        /// Starts a read of a bank page, sending it now or after the client spacing. Returns false
        /// only when the server peer or banker view isn't usable.
        /// </summary>
        internal static bool Request(QuartermasterPiece quartermaster,
            bool quoteUpgrade = false, int? requestedPage = null,
            BankPageSearch? search = null, bool viewOnly = false)
        {
            ZNet? net = ZNet.instance;
            ZNetPeer? peer = net ? net.GetServerPeer() : null;
            ZNetView? view = quartermaster ? quartermaster.GetComponent<ZNetView>() : null;
            if (peer == null || !peer.IsReady() || view == null || !view.IsValid())
                return false;
            // Switching to another banker ends the old visit and hides its GUI.
            if (waitingQuartermaster != quartermaster)
            {
                if (QuartermasterPlugin.RemoteVaultOpen && InventoryGui.instance)
                    InventoryGui.instance.Hide();
                CloseRemoteBank();
            }
            // Keeps the access id across reads of one visit, so the server treats them as renewals
            // of the same claim.
            clientAccess = clientAccess == Guid.Empty ? Guid.NewGuid() : clientAccess;
            // Without an explicit page, a re-read of the shown banker stays on the current page; a
            // new visit starts at page 0.
            int page = requestedPage ?? (QuartermasterPlugin.RemoteVaultOpen &&
                    waitingQuartermaster == quartermaster
                ? SnapshotPage : 0);
            // An upgrade quote survives a repeat read to the same peer and banker while one is
            // already waiting. A view-only read never carries it.
            waitingUpgradeQuote = !viewOnly &&
                (quoteUpgrade || (ReferenceEquals(waitingPeer, peer) &&
                    waitingQuartermaster == quartermaster && waitingUpgradeQuote));
            waitingViewOnly = viewOnly;
            waitingPeer = peer;
            waitingQuartermaster = quartermaster;
            waitingSearchFrom = page;
            waitingSearchDirection = search?.Direction ?? 0;
            waitingFilterRevision = search != null
                ? QuartermasterSearch.FilterRevision : 0;
            waitingUntil = Time.unscaledTime + 15f;
            // During a refresh the old page stays shown; the snapshot is dropped only while the
            // vault is closed.
            if (!QuartermasterPlugin.RemoteVaultOpen)
                Snapshot = null;
            // Any transfer must wait for the new snapshot's token.
            snapshotToken = Guid.Empty;
            int id = ++requestId;
            // Client reads are spaced 0.6 seconds apart, above the server's 0.35-second throttle,
            // so a quick second read is delayed instead of dropped silently.
            float wait = nextClientRead - Time.unscaledTime;
            if (wait > 0f)
                quartermaster.StartCoroutine(DeferredRead(peer, view, id, page, wait, search));
            else
                SendRead(peer, view, id, page, search);
            return true;
        }

        internal static bool RequireLocalCharacter(Player player)
        {
            // Bank transfers and upgrades need a character the client can save locally; otherwise
            // a hint is shown.
            if (CharacterSaveCheckpoint.CanSaveLocalCharacter())
                return true;
            if (player)
                TellDeposit(player,
                    "Use a local Valheim character for bank transfers and upgrades on this server.");
            return false;
        }

        private static IEnumerator DeferredRead(ZNetPeer peer, ZNetView view, int id,
            int page, float delay, BankPageSearch? search)
        {
            yield return new WaitForSecondsRealtime(delay);
            // Sent only if it is still the latest read and the banker view is still valid.
            if (ReferenceEquals(peer, waitingPeer) && id == requestId &&
                peer.IsReady() && view && view.IsValid())
                SendRead(peer, view, id, page, search);
        }

        private static void SendRead(ZNetPeer peer, ZNetView view, int id,
            int page, BankPageSearch? search)
        {
            // Starts the spacing window that Request checks.
            nextClientRead = Time.unscaledTime + 0.6f;
            ZPackage request = new();
            request.Write(id);
            request.Write(view.GetZDO().m_uid);
            request.Write(page);
            WriteId(request, clientAccess);
            // The server reads three 16-byte save ids at this point, so WriteClient must fill
            // exactly that part of the request.
            VaultOwnerSave.WriteClient(request, Player.m_localPlayer,
                ZNet.instance.GetWorldUID());
            request.Write(waitingViewOnly);
            search?.Write(request);
            peer.m_rpc.Invoke(Fetch, request);
        }

        /// <summary>
        /// Asks for a stack from the shown page, or part of it, into the inventory. With a
        /// destination it aims for that slot. Returns true once the request is sent.
        /// </summary>
        private static bool RequestWithdrawal(Vector2i slot, int? amount = null,
            Vector2i? destination = null)
        {
            ZNetView? view = waitingQuartermaster ? waitingQuartermaster.GetComponent<ZNetView>() : null;
            ZNetPeer? peer = ZNet.instance ? ZNet.instance.GetServerPeer() : null;
            // Needs an unspent token and a character that can be saved locally, because the
            // delivery is kept only after a verified save.
            if (peer == null || !peer.IsReady() || view == null || !view.IsValid() ||
                snapshotToken == Guid.Empty || !CharacterSaveCheckpoint.CanSaveLocalCharacter())
                return false;
            Player? player = Player.m_localPlayer;
            ItemDrop.ItemData? item = Snapshot?.GetItemAt(slot.x, slot.y);
            if (!player || item == null) return false;
            Inventory target = player.GetInventory();
            // Room at the chosen slot, or in the inventory as a whole. Without an amount,
            // everything that fits is asked for; for example, a 50-stack with room for 30 requests
            // 30.
            int capacity = destination.HasValue
                ? VaultStackTransfer.CapacityAt(target, destination.Value, item)
                : new VaultInventoryPlan(target).Stage(
                    item, amount ?? item.m_stack);
            int requested = amount ?? capacity;
            if (requested <= 0 || requested > item.m_stack ||
                requested > capacity) return false;
            ZPackage package = new();
            package.Write(view.GetZDO().m_uid);
            WriteId(package, snapshotToken);
            package.Write(slot.x);
            package.Write(slot.y);
            // The amount is written only for a partial take, giving the 36- or 40-byte request
            // that OnWithdraw expects.
            if (requested != item.m_stack)
                package.Write(requested);
            pendingWithdrawalToken = snapshotToken;
            withdrawalDestination = destination;
            snapshotToken = Guid.Empty;
            peer.m_rpc.Invoke(Withdraw, package);
            return true;
        }

        /// <summary>
        /// Server side of a read. It checks the caller, claims the bank, builds the page snapshot
        /// and issues a new view token.
        /// </summary>
        private static void OnRead(ZNet net, ZNetPeer peer, ZPackage request)
        {
            // The size must be at least PageRequestBytes, under a fixed upper limit for the
            // optional search block.
            if (!ReferenceEquals(net, ZNet.instance) || !net.IsServer() ||
                !peer.IsReady() || request == null ||
                request.Size() < PageRequestBytes ||
                request.Size() > 65625)
                return;

            float now = Time.unscaledTime;
            // Reads within 0.35 seconds of the last accepted one are dropped without a reply.
            if (NextRead.TryGetValue(peer, out float blockedUntil) && now < blockedUntil) return;
            NextRead[peer] = now + 0.35f;
            ZPackage response = new();
            int id = request.ReadInt();
            ZDOID quartermaster = request.ReadZDOID();
            int page = request.ReadInt();
            Guid clientAccess = ReadId(request);
            // Every reply starts with the request id, so the client can discard stale answers.
            response.Write(id);

            if (!TryGetOwner(peer, out string? owner, out ZDO? character) ||
                !NearQuartermaster(quartermaster, character!))
            {
                SendFailure(peer, response);
                return;
            }
            // Another holder, or the host's own bank being open, gives Busy.
            if (!CanClaimBank(peer, quartermaster, clientAccess))
            {
                SendFailure(peer, response, SnapshotFailure.Busy);
                return;
            }

            try
            {
                Guid itemAccess = ReadId(request);
                Guid session = ReadId(request);
                Guid lineage = ReadId(request);
                // Save ids that don't match the server's record for this owner release the claim
                // and report StaleCharacter.
                if (!QuartermasterPlugin.MatchesCharacterSave(
                        owner!, itemAccess, session, lineage))
                {
                    ReleaseBankUser(peer);
                    SendFailure(peer, response,
                        SnapshotFailure.StaleCharacter);
                    return;
                }
                bool viewOnly = request.ReadBool();
                if (!BankPageSearch.TryRead(request, out BankPageSearch? search))
                {
                    SendFailure(peer, response);
                    return;
                }
                // With a search, the server picks the page. The client compares it with the start
                // page to tell a miss.
                if (search != null)
                    page = QuartermasterPlugin.FindSharedBankPage(page, search);
                byte[] snapshot = QuartermasterPlugin.CreateBankPageSnapshot(
                    page, out bool bankFull);
                if (snapshot.Length > MaxSnapshotBytes)
                    throw new InvalidOperationException(
                        "Vault snapshot exceeds the transfer limit.");

                // The claim is taken only after the snapshot is built, so a failed build never
                // starts a new claim.
                ClaimBank(net, peer, quartermaster, clientAccess);
                // A new token replaces any earlier view for this peer, voiding older tokens. It
                // expires after 90 seconds.
                Guid token = Guid.NewGuid();
                Views[peer] = (token, SharedVaultReceipt.Digest(snapshot),
                    now + 90f, page);
                response.Write(true);
                WriteId(response, token);
                response.Write(ZNet.instance.GetWorldUID());
                // The owner's last committed deposit sequence, which the client uses to number its
                // next deposit.
                response.Write(QuartermasterPlugin.LastDepositSequence(owner!));
                response.Write(bankFull);
                response.Write(snapshot);
                peer.m_rpc.Invoke(Reply, response);

                // Full reads also send any unacknowledged withdrawal again; view-only refreshes
                // don't.
                if (!viewOnly)
                    SendDelivery(peer, QuartermasterPlugin.GetPendingWithdrawal(owner!));
            }
            catch (Exception error)
            {
                Debug.LogError("[Dvergr Banker] Server vault read failed: " + error);
                // A new package is used because the failed response may already hold part of a
                // success reply.
                ZPackage failed = new();
                failed.Write(id);
                SendFailure(peer, failed);
            }
        }

        private static void SendFailure(ZNetPeer peer, ZPackage response,
            SnapshotFailure failure = SnapshotFailure.Unavailable)
        {
            // Failure layout: request id, false, and a reason byte unless the reason is
            // Unavailable.
            response.Write(false);
            if (failure != SnapshotFailure.Unavailable)
                response.Write((byte)failure);
            peer.m_rpc.Invoke(Reply, response);
        }

        private static void OnSnapshot(ZNetPeer peer, ZPackage response)
        {
            // Accepted only by a client, from the server peer it is waiting on, before
            // waitingUntil, and only for the latest request id.
            if (!ZNet.instance || ZNet.instance.IsServer() ||
                !ReferenceEquals(peer, waitingPeer) ||
                !ReferenceEquals(peer, ZNet.instance.GetServerPeer()) ||
                !waitingQuartermaster || Time.unscaledTime > waitingUntil ||
                response == null || response.Size() < 5 ||
                response.Size() > 2097200 ||
                response.ReadInt() != requestId)
                return;
            // Clearing waitingPeer ends the in-flight state even if the reply is dropped below.
            waitingPeer = null;

            Player? player = Player.m_localPlayer;
            // The player must still be alive, not teleporting or in a cutscene, and within 5 units
            // of the banker.
            if (!player || player.IsDead() || player.IsTeleporting() ||
                player.InCutscene() || Vector3.Distance(
                    player.transform.position,
                    waitingQuartermaster.transform.position) > 5f)
            {
                CloseRemoteBank();
                return;
            }
            // A view-only refresh is dropped if the bank GUI closed meanwhile.
            if (waitingViewOnly && !IsViewingBank(waitingQuartermaster))
                return;
            // For a page search, the vault must still be open. A filter changed mid-flight reads
            // the start page again without a search.
            if (waitingSearchDirection != 0)
            {
                if (!QuartermasterPlugin.RemoteVaultOpen) return;
                if (waitingFilterRevision !=
                    QuartermasterSearch.FilterRevision)
                {
                    Request(waitingQuartermaster,
                        requestedPage: waitingSearchFrom, viewOnly: true);
                    return;
                }
            }

            try
            {
                if (!response.ReadBool())
                {
                    // A single trailing byte carries the reason. Without it the cast gives
                    // Unavailable.
                    var failure = (SnapshotFailure)(
                        response.Size() - response.GetPos() == 1
                            ? response.ReadByte() : 0);
                    if (QuartermasterPlugin.RemoteVaultOpen)
                        InventoryGui.instance.Hide();
                    CloseRemoteBank();
                    string message = failure switch
                    {
                        SnapshotFailure.StaleCharacter =>
                            "Bank character save is older than this world's transactions. Restore the matching character save.",
                        SnapshotFailure.Busy => BankBusy,
                        _ => "The server couldn't open this Banker's vault."
                    };
                    player.Message(
                        MessageHud.MessageType.Center, message);
                    return;
                }

                Guid token = ReadId(response);
                long world = response.ReadLong();
                long expected = response.ReadLong();
                bool bankFull = response.ReadBool();
                int size = response.ReadInt();
                // The length prefix must be positive, within MaxSnapshotBytes and equal to the
                // remaining bytes.
                if (size <= 0 || size > MaxSnapshotBytes ||
                    size != response.Size() - response.GetPos())
                    return;
                int tier, responsePage;
                Snapshot = QuartermasterPlugin.DecodeBankPage(
                    response.ReadByteArray(size), out tier, out responsePage);
                SnapshotTier = tier;
                SnapshotPage = responsePage;
                SnapshotBankFull = bankFull;
                // Token, deadline, world and sequence are set together, enabling transfers from
                // this page.
                snapshotToken = token;
                clientAccessUntil = Time.unscaledTime + AccessTimeout;
                sharedWorld = world;
                lastDepositSequence = expected;
                // An upgrade offer follows when one was asked for, or on first opening when
                // bankFull is set (the same flag kept as SnapshotBankFull).
                bool quote = waitingUpgradeQuote ||
                    (!QuartermasterPlugin.RemoteVaultOpen && bankFull);
                waitingUpgradeQuote = false;
                QuartermasterPlugin.OpenSharedVault(
                    waitingQuartermaster);
                // The server returned the start page, so the search found no other page.
                if (waitingSearchDirection != 0 &&
                    responsePage == waitingSearchFrom)
                    QuartermasterSearch.ShowPageSearchMiss(
                        waitingSearchDirection);
                // The quote is skipped while a deposit marker exists; that deposit is sent again
                // first.
                if (quote && !player.m_customData.ContainsKey(DepositMarker))
                    OfferRemoteUpgrade(waitingQuartermaster, player, tier,
                        bankFull);
                // Only full reads send a pending deposit again.
                if (!waitingViewOnly)
                    ResendDeposit(player);
            }
            catch (Exception error)
            {
                Debug.LogError(
                    "[Dvergr Banker] Vault snapshot could not be read: " + error);
            }
        }

        private static bool TryGetOwner(
            ZNetPeer peer, out string? owner, out ZDO? character)
        {
            owner = null;
            if (!TryGetPlayer(peer, out long player, out character))
                return false;
            // The owner key is the peer's host name and player id, as host/playerId. Empty or
            // longer than 120 characters is refused.
            string host = peer.m_socket.GetHostName();
            if (string.IsNullOrWhiteSpace(host) || host.Length > 120)
                return false;
            owner = $"{host}/{player}";
            return true;
        }

        internal static bool TryGetPlayer(
            ZNetPeer peer, out long player, out ZDO? character)
        {
            player = 0;
            character = ZDOMan.instance.GetZDO(peer.m_characterID);
            // The character ZDO must be owned by the peer itself and carry a nonzero player id.
            if (character == null || character.GetOwner() != peer.m_uid)
                return false;
            player = character.GetLong(ZDOVars.s_playerID, 0);
            return player != 0;
        }

        internal static bool NearQuartermaster(ZDOID id, ZDO character)
        {
            ZDO? banker = ZDOMan.instance.GetZDO(id);
            // The ZDO must exist, be the banker prefab, and lie within 5 units of the character.
            return banker != null &&
                banker.GetPrefab() ==
                    SharedVaultLink.Piece.GetStableHashCode() &&
                Vector3.Distance(banker.GetPosition(), character.GetPosition()) <= 5f;
        }

        private static void OnWithdraw(ZNet net, ZNetPeer peer, ZPackage request)
        {
            // 36 bytes is ZDOID 12, token 16 and slot 8; 40 bytes adds an amount.
            if (!ReferenceEquals(net, ZNet.instance) || !net.IsServer() ||
                !peer.IsReady() || request == null ||
                (request.Size() != 36 &&
                 request.Size() != 40) ||
                !TryGetOwner(peer, out string? owner, out ZDO? character) ||
                !NearQuartermaster(request.ReadZDOID(), character!))
                return;
            Guid viewToken = ReadId(request);
            SharedVaultReceipt? receipt = null;
            try
            {
                if (TryUseView(peer, viewToken, out byte[]? digest, out int page))
                {
                    Vector2i slot = request.ReadVector2i();
                    // A missing amount is passed on as null.
                    int? amount = request.GetPos() == request.Size()
                        ? null : request.ReadInt();
                    // A pending unacknowledged withdrawal takes priority over a new reservation.
                    receipt = QuartermasterPlugin.GetPendingWithdrawal(owner!) ??
                        QuartermasterPlugin.ReserveWithdrawal(
                            owner!, digest!, slot, amount, page);
                }
            }
            catch (Exception error)
            {
                Debug.LogError(
                    "[Dvergr Banker] Could not reserve vault withdrawal: " + error);
            }
            if (receipt != null)
                SendDelivery(peer, receipt);
            else
                SendWithdrawalRejection(peer, viewToken);
        }

        private static bool TryUseView(ZNetPeer peer, Guid token,
            out byte[]? digest, out int page)
        {
            digest = null;
            page = 0;
            // Only the live claim holder can spend a view, and only with the exact token.
            if (!HasRemoteBankUser() || !ReferenceEquals(access.Peer, peer) ||
                !Views.TryGetValue(peer, out var view) || token != view.Id)
                return false;
            // Removed before the expiry check, so even an expired token can't be tried again.
            Views.Remove(peer);
            digest = view.Digest;
            page = view.Page;
            return Time.unscaledTime <= view.Expires;
        }

        private static void OnWithdrawalRejected(ZNetPeer peer, ZPackage response)
        {
            // Matched against the pending withdrawal token; an old rejection is ignored.
            if (pendingWithdrawalToken == Guid.Empty ||
                !ZNet.instance || !ReferenceEquals(peer, ZNet.instance.GetServerPeer()) ||
                !Player.m_localPlayer ||
                response == null || response.Size() != 16 ||
                ReadId(response) != pendingWithdrawalToken)
                return;
            // Clears the pending state, then reads the page again if it is still shown.
            pendingWithdrawalToken = Guid.Empty;
            withdrawalDestination = default;
            if (!QuartermasterPlugin.RemoteVaultOpen ||
                !waitingQuartermaster) return;
            Player.m_localPlayer.Message(
                MessageHud.MessageType.Center,
                "The vault changed. Try the transfer again.");
            Request(waitingQuartermaster, viewOnly: true);
        }

        private static void SendDelivery(
            ZNetPeer peer, SharedVaultReceipt? receipt)
        {
            // A null receipt sends nothing, which covers an owner with no pending withdrawal.
            if (receipt == null) return;
            ZPackage package = new();
            package.Write(ZNet.instance.GetWorldUID());
            WriteId(package, receipt.Id);
            // The current world save checkpoint travels with the delivery, and the client observes
            // it once it has saved.
            RemoteSaveGuard.Write(package, WorldSaveCheckpoint.Current("vault"));
            VaultBatch.WritePayload(package, receipt.Item, receipt.Batch);
            peer.m_rpc.Invoke(Delivery, package);
        }

        private static void OnAck(ZNet net, ZNetPeer peer, ZPackage request)
        {
            // Only the owner is checked here; the id goes to AcknowledgeWithdrawal for that owner.
            if (!ReferenceEquals(net, ZNet.instance) || !net.IsServer() ||
                !peer.IsReady() || request == null ||
                request.Size() != 16 ||
                !TryGetOwner(peer, out string? owner, out ZDO? character))
                return;
            try
            {
                QuartermasterPlugin.AcknowledgeWithdrawal(owner!, ReadId(request));
            }
            catch (Exception error)
            {
                Debug.LogError(
                    "[Dvergr Banker] Withdrawal acknowledgement remains pending: " +
                    error);
            }
        }

        private static void OnDelivery(ZNetPeer peer, ZPackage response)
        {
            Player? player = Player.m_localPlayer;
            // Needs a client that can save its character locally, with the delivery from the
            // server peer.
            if (!player || !ZNet.instance || ZNet.instance.IsServer() ||
                !ReferenceEquals(peer, ZNet.instance.GetServerPeer()) ||
                !CharacterSaveCheckpoint.CanSaveLocalCharacter() ||
                response == null || response.Size() < 30 ||
                response.Size() > 491700)
                return;
            // Captured before the token is cleared, to decide on a refresh at the end. Deliveries
            // sent again by a read don't start one.
            bool clientRequested = pendingWithdrawalToken != Guid.Empty;
            try
            {
                long world = response.ReadLong();
                // A delivery for another world is ignored and not acknowledged.
                if (world != ZNet.instance.GetWorldUID()) return;
                Guid id = ReadId(response);
                if (!RemoteSaveGuard.TryRead(response, out SaveRevision revision,
                        false) || revision.Number == 0 ||
                    !VaultBatch.TryReadPayload(response, out byte[]? itemPayload,
                    out bool batch))
                    return;
                string key = VaultOwnerSave.Key(world, "withdrawal");
                string receipt = id.ToString("N");
                Inventory inventory = player.GetInventory();
                // A receipt already saved under this id is a redelivery. Placement is skipped, but
                // the character is still saved and the id acknowledged again.
                bool alreadySaved = player.m_customData.TryGetValue(
                        key, out string existing) && existing == receipt;
                // Receive, record and save run as one step. If the save doesn't verify, the
                // inventory and custom data roll back and nothing is acknowledged.
                var result = SaveReceivedItems(player, () => alreadySaved ||
                    (batch
                        ? TryPlaceBulkDelivery(inventory, itemPayload!, false)
                        : TryPlaceSingleDelivery(inventory, itemPayload!, world)),
                    () =>
                    {
                        player.m_customData[key] = receipt;
                        CharacterSaveCheckpoint.Observe(
                            player, world, "vault", revision);
                    }, true);
                // Cleared whatever the result. A later full read sends any unacknowledged
                // withdrawal again.
                pendingWithdrawalToken = Guid.Empty;
                withdrawalDestination = default;
                if (result != ReceiptSave.Saved)
                {
                    TellDeposit(player,
                        result == ReceiptSave.NoRoom
                            ? "Make room and talk to the Banker to collect your stack."
                            : "Withdrawal pending. Talk to the Banker to retry the character save.");
                    return;
                }
                if (!alreadySaved)
                {
                    QuartermasterPlugin.NotifyInventoryChanged(inventory);
                    if (batch)
                        TellDeposit(player, "Collected stacks from the vault.");
                }
                // Acknowledged only after the verified save.
                ZPackage ack = new();
                WriteId(ack, id);
                peer.m_rpc.Invoke(Acknowledge, ack);
            }
            catch (Exception error)
            {
                // After an exception nothing is acknowledged, so the withdrawal stays unsettled.
                pendingWithdrawalToken = Guid.Empty;
                withdrawalDestination = default;
                Debug.LogError("[Dvergr Banker] Withdrawal receipt is pending: " + error);
                TellDeposit(player, "Withdrawal pending. Talk to the Banker to retry the character save.");
            }
            finally
            {
                // Refreshes only for withdrawals this client started, and only while the bank is
                // shown.
                if (clientRequested && IsViewingBank(waitingQuartermaster))
                    waitingQuartermaster!.StartCoroutine(Refresh(waitingQuartermaster));
            }
        }

        private static bool TryPlaceSingleDelivery(
            Inventory inventory, byte[] payload, long world)
        {
            var decoded = ItemDrop.ItemData.Load(
                new ZPackage(payload), Version.m_itemDataVersion);
            int hash = decoded.Item1;
            ItemDrop.ItemData item = decoded.Item2;
            // The item is rebuilt from its prefab hash. An unknown prefab, or a stack outside 1 to
            // the max stack size, is refused.
            GameObject? prefab = ObjectDB.instance.GetItemPrefab(hash);
            ItemDrop? drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop || item.m_stack < 1 ||
                item.m_stack > drop!.m_itemData.m_shared.m_maxStackSize)
                return false;
            // Prefab and shared data come from the local ObjectDB, and equip state is cleared.
            item.m_dropPrefab = prefab;
            item.m_shared = drop.m_itemData.m_shared;
            item.m_equipped = false;
            // The drag target is tried first, only in the world the withdrawal was asked in;
            // otherwise normal placement takes the whole stack or nothing.
            if (sharedWorld == world && withdrawalDestination is { } destination &&
                VaultStackTransfer.TryPlace(inventory, destination, item,
                    out _, out _))
                return true;
            VaultInventoryPlan plan = new(inventory);
            if (plan.Stage(item, item.m_stack) != item.m_stack) return false;
            plan.Apply();
            return true;
        }

        internal static Guid ReadId(ZPackage package)
        {
            // Reads 16 raw bytes, matching WriteId's byte-by-byte write with no length prefix.
            return new Guid(package.ReadByteArray(16));
        }

        internal static void WriteId(ZPackage package, Guid id)
        {
            foreach (byte value in id.ToByteArray())
                package.Write(value);
        }

        private static IEnumerator Refresh(QuartermasterPiece piece)
        {
            // Gives up if another read started during the half-second wait, or if the bank isn't
            // shown.
            int previousRequest = requestId;
            yield return new WaitForSecondsRealtime(0.5f);
            if (requestId != previousRequest || !IsViewingBank(piece)) yield break;
            // Also gives up while a read is in flight, since its reply refreshes the page anyway.
            if (!ReferenceEquals(waitingPeer, null) &&
                Time.unscaledTime <= waitingUntil) yield break;
            Request(piece, viewOnly: true);
        }

        private static bool IsViewingBank(QuartermasterPiece? piece) =>
            piece && InventoryGui.instance && InventoryGui.instance.IsContainerOpen() &&
            QuartermasterPlugin.IsRemoteContainer(piece.GetComponent<Container>());

        private static bool RequestRearrangement(
            Vector2i from, Vector2i target, int amount)
        {
            ZNetPeer? peer = ZNet.instance ? ZNet.instance.GetServerPeer() : null;
            ZNetView? view = waitingQuartermaster
                ? waitingQuartermaster.GetComponent<ZNetView>() : null;
            // Needs an unspent token and a usable banker view.
            if (snapshotToken == Guid.Empty || peer == null ||
                !peer.IsReady() || view == null || !view.IsValid())
                return false;
            // 48 bytes in all: ZDOID, token, source slot, target slot, amount.
            ZPackage request = new();
            request.Write(view.GetZDO().m_uid);
            WriteId(request, snapshotToken);
            request.Write(from);
            request.Write(target);
            request.Write(amount);
            pendingRearrangementToken = snapshotToken;
            // The browsed snapshot is stale once any move is queued.
            snapshotToken = Guid.Empty;
            peer.m_rpc.Invoke(Rearrange, request);
            return true;
        }

        private static void OnRearrange(ZNet net, ZNetPeer peer,
            ZPackage request)
        {
            // The size must be exactly 48, and the character must be near the banker.
            if (!ReferenceEquals(net, ZNet.instance) || !net.IsServer() ||
                !peer.IsReady() || request == null ||
                request.Size() !=
                    12 + 16 + 2 * 8 + sizeof(int) ||
                !TryGetPlayer(peer, out long player, out ZDO? character) ||
                !NearQuartermaster(request.ReadZDOID(), character!))
                return;
            Guid view = ReadId(request);
            bool success = false;
            try
            {
                // A spent, expired or foreign token leaves success false.
                if (TryUseView(peer, view, out byte[]? digest, out int page))
                    success = QuartermasterPlugin.RearrangeVault(
                        digest!, request.ReadVector2i(), request.ReadVector2i(),
                        request.ReadInt(), page);
            }
            catch (Exception error)
            {
                Debug.LogError(
                    "[Dvergr Banker] Could not save vault arrangement: " + error);
            }
            // The answer echoes the client's token with the success flag.
            ZPackage response = new();
            WriteId(response, view);
            response.Write(success);
            peer.m_rpc.Invoke(Rearranged, response);
        }

        private static void OnRearranged(ZNetPeer peer, ZPackage response)
        {
            // Matched against the pending rearrangement token; an old answer is ignored.
            if (pendingRearrangementToken == Guid.Empty || !ZNet.instance ||
                !ReferenceEquals(peer, ZNet.instance.GetServerPeer()) ||
                response == null || response.Size() != 16 + sizeof(bool) ||
                ReadId(response) != pendingRearrangementToken)
                return;
            pendingRearrangementToken = Guid.Empty;
            bool success = response.ReadBool();
            if (!QuartermasterPlugin.RemoteVaultOpen || !waitingQuartermaster ||
                !Player.m_localPlayer) return;
            if (!success)
                TellDeposit(Player.m_localPlayer,
                    "The vault changed or couldn't save. Try the move again.");
            // Either way the page is read again, so the grid matches the server.
            Request(waitingQuartermaster, viewOnly: true);
        }

        /// <summary>
        /// Saved: items received and the character save verified. NoRoom: receive returned false.
        /// Pending: the save couldn't run or didn't verify.
        /// </summary>
        internal enum ReceiptSave { Saved, NoRoom, Pending }
        /// <summary>
        /// Runs receive, then record, then a verified character save as one step. Any exit that
        /// isn't durable, including an exception, restores the inventory and custom data.
        /// </summary>
        internal static ReceiptSave SaveReceivedItems(Player player,
            Func<bool> receive, Action record, bool localOnly = true)
        {
            if (!CharacterSaveCheckpoint.CanSaveCharacter(localOnly))
                return ReceiptSave.Pending;
            // Copies the item list with each stack count, and every custom-data entry, before
            // anything changes.
            List<ItemDrop.ItemData> stacks = player.GetInventory().GetAllItems();
            (ItemDrop.ItemData Item, int Amount)[] originals = stacks.Select(
                item => (item, item.m_stack)).ToArray();
            var markers = new Dictionary<string, string>(
                player.m_customData, player.m_customData.Comparer);
            bool durable = false;
            try
            {
                if (!receive()) return ReceiptSave.NoRoom;
                record();
                durable = localOnly
                    ? CharacterSaveCheckpoint.SaveLocalAndVerify(player)
                    : CharacterSaveCheckpoint.SaveAndVerify(player, false);
                return durable ? ReceiptSave.Saved : ReceiptSave.Pending;
            }
            finally
            {
                // The rollback rebuilds the list from the original items with their original
                // counts, which drops anything added, and restores custom data. For example, a
                // 20-stack topped up to 50 goes back to 20, and a newly placed stack disappears.
                if (!durable)
                {
                    stacks.Clear();
                    foreach ((ItemDrop.ItemData item, int amount) in originals)
                    {
                        item.m_stack = amount;
                        stacks.Add(item);
                    }
                    player.m_customData.Clear();
                    foreach (KeyValuePair<string, string> marker in markers)
                        player.m_customData.Add(marker.Key, marker.Value);
                }
            }
        }

        internal static void CancelNativeDrag(InventoryGui gui)
        {
            // Clears the split-drop flag and the dragged item, with amount 1 as the reset value.
            SetNativeSplitDropping(gui, false);
            SetNativeDrag(gui, null, null, 1);
        }

        private static void OfferRemoteUpgrade(QuartermasterPiece piece,
            Player player, int tier, bool vaultFull)
        {
            // Needs a world, a positive tier and a local character.
            if (!piece || !sharedWorld.HasValue || tier < 1 ||
                !RequireLocalCharacter(player))
                return;
            // int.MaxValue as the tier means no further upgrade.
            if (tier == int.MaxValue)
            {
                TellDeposit(player, vaultFull
                    ? "The vault is full and fully upgraded."
                    : "Storage is fully upgraded.");
                return;
            }
            // World and tier are captured, so RequestUpgrade can refuse a quote accepted after
            // either changed.
            long world = sharedWorld.Value;
            QuartermasterPlugin.ShowUpgradeQuote(piece, player, BankCapacity.UpgradeCost,
                () => RequestUpgrade(piece, player, world, tier), vaultFull);
        }

        private static void RequestUpgrade(QuartermasterPiece piece,
            Player player, long world, int tier)
        {
            // The quote counts only in the same world, on a client, for the shown banker, within
            // the live visit.
            if (sharedWorld != world || !ZNet.instance || ZNet.instance.IsServer() ||
                piece != waitingQuartermaster || clientAccess == Guid.Empty ||
                !IsViewingBank(piece) || Time.unscaledTime > clientAccessUntil)
                return;
            if (!RequireLocalCharacter(player))
                return;
            if (player.m_customData.ContainsKey(DepositMarker))
            {
                ResendDeposit(player);
                return;
            }
            if (lastDepositSequence < 0 || lastDepositSequence == long.MaxValue)
                return;
            // A tier change since the quote asks the server again, with a fresh quote.
            if (SnapshotTier != tier)
            {
                Request(piece, quoteUpgrade: true);
                return;
            }
            Inventory inventory = player.GetInventory();
            // Coins are taken locally, then recorded as an upgrade deposit. A Returned result
            // gives them back through ReturnVaultPayment.
            if (!TradeCoins.Debit(inventory, BankCapacity.UpgradeCost, Game.m_worldLevel,
                    out var payment))
            {
                TellDeposit(player, "You need 250 Coins to upgrade.");
                return;
            }
            RecordPendingDeposit(player, BankUpgradePayment.Write(tier, payment),
                upgrade: true);
            QuartermasterPlugin.NotifyInventoryChanged(inventory);
            ResendDeposit(player);
        }

        /// <summary>
        /// Routes the Take all and Place stacks buttons into the server flow when the open
        /// container is the remote vault. The native methods are skipped.
        /// </summary>
        [HarmonyPatch]
        private static class RemoteBulkActions
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(
                    typeof(InventoryGui), "OnTakeAll");
                yield return AccessTools.Method(
                    typeof(InventoryGui), "OnStackAll");
            }

            private static bool Prefix(
                InventoryGui __instance,
                Container ___m_currentContainer,
                MethodBase __originalMethod)
            {
                // Other containers keep native behavior.
                if (!QuartermasterPlugin.IsRemoteContainer(___m_currentContainer))
                    return true;
                RunRemoteBulk(__instance, ___m_currentContainer,
                    __originalMethod.Name == "OnTakeAll");
                return false;
            }
        }

        /// <summary>
        /// Registers the vault RPCs on each new connection.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        private static class RegisterVaultChannel
        {
            private static void Postfix(ZNet __instance, ZNetPeer peer)
            {
                // A new ZNet instance means a new session. All server and client state is reset
                // once, on its first connection.
                if (!ReferenceEquals(session, __instance))
                {
                    session = __instance;
                    NextRead.Clear();
                    Views.Clear();
                    access = default;
                    clientAccess = Guid.Empty;
                    nextHeartbeat = 0f;
                    snapshotToken = Guid.Empty;
                    pendingWithdrawalToken = Guid.Empty;
                    pendingRearrangementToken = Guid.Empty;
                    withdrawalDestination = default;
                    nextClientRead = 0f;
                    waitingUpgradeQuote = false;
                    waitingViewOnly = false;
                    sharedWorld = null;
                    lastDepositSequence = 0;
                    Snapshot = null;
                    SnapshotTier = 0;
                    SnapshotPage = 0;
                    SnapshotBankFull = false;
                    waitingPeer = null;
                    waitingQuartermaster = null;
                }
                // The server registers request handlers and clients register reply handlers. Each
                // closure binds the peer it was registered on.
                if (__instance.IsServer())
                {
                    peer.m_rpc.Register<ZPackage>(Fetch, (_, message) => OnRead(__instance, peer, message));
                    peer.m_rpc.Register<ZPackage>(Deposit, (_, message) => OnDeposit(__instance, peer, message));
                    peer.m_rpc.Register<ZPackage>(Withdraw, (_, message) => OnWithdraw(__instance, peer, message));
                    peer.m_rpc.Register<ZPackage>(WithdrawBulk,
                        (_, message) => OnBulkWithdraw(__instance, peer, message));
                    peer.m_rpc.Register<ZPackage>(Acknowledge, (_, message) => OnAck(__instance, peer, message));
                    peer.m_rpc.Register<ZPackage>(Rearrange, (_, message) => OnRearrange(__instance, peer, message));
                    peer.m_rpc.Register<ZPackage>(Presence, (_, message) => OnPresence(__instance, peer, message));
                }
                else
                {
                    peer.m_rpc.Register<ZPackage>(DepositResult, (_, message) => OnDepositResult(peer, message));
                    peer.m_rpc.Register<ZPackage>(Reply, (_, message) => OnSnapshot(peer, message));
                    peer.m_rpc.Register<ZPackage>(Delivery, (_, message) => OnDelivery(peer, message));
                    peer.m_rpc.Register<ZPackage>(WithdrawalRejected, (_, message) => OnWithdrawalRejected(peer, message));
                    peer.m_rpc.Register<ZPackage>(Rearranged, (_, message) => OnRearranged(peer, message));
                    peer.m_rpc.Register<ZPackage>(PresenceReply, (_, message) => OnPresenceReply(peer, message));
                }
            }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
        private static class ForgetPeer
        {
            /// <summary>
            /// Drops a leaving peer's throttle, its view and any claim it held.
            /// </summary>
            private static void Prefix(ZNetPeer peer)
            {
                NextRead.Remove(peer);
                Views.Remove(peer);
                ReleaseBankUser(peer);
            }
        }

        /// <summary>
        /// Takes over clicks while the remote vault is shown, turning them into deposit, withdrawal
        /// and rearrangement requests.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
        private static class RemoteSlotSelection
        {
            private static bool Prefix(
                InventoryGui __instance,
                InventoryGrid grid,
                ItemDrop.ItemData? item,
                Vector2i pos,
                InventoryGrid.Modifier mod,
                Inventory? ___m_dragInventory,
                ItemDrop.ItemData? ___m_dragItem,
                int ___m_dragAmount)
            {
                if (!QuartermasterPlugin.RemoteVaultOpen) return true;
                Player? player = Player.m_localPlayer;
                if (!player || player.IsTeleporting()) return false;
                Inventory inventory = player.GetInventory();
                InventoryGrid vault = __instance.ContainerGrid;
                bool vaultTarget = ReferenceEquals(grid, vault);
                // Slots hidden by the search filter ignore clicks.
                if (vaultTarget && !QuartermasterSearch.AllowsSlot(grid, pos))
                    return false;

                // A click while dragging finishes the drag; SelectWhileDragging decides what it
                // becomes.
                if (___m_dragItem != null && ___m_dragInventory != null)
                    return SelectWhileDragging(
                        __instance, player, grid, pos, vaultTarget,
                        ___m_dragInventory, ___m_dragItem, ___m_dragAmount);

                if (!vaultTarget)
                {
                    // On the player's own grid only Move (quick transfer) is taken over, and it
                    // deposits the whole stack.
                    if (mod != InventoryGrid.Modifier.Move) return true;
                    if (ReferenceEquals(grid.GetInventory(), inventory) &&
                        item is not null)
                        RequestDeposit(player, item, item.m_stack);
                    return false;
                }
                // Vault clicks act only on a real item in the current snapshot.
                if (item == null || item.m_shared.m_questItem ||
                    !ReferenceEquals(grid.GetInventory(), Snapshot)) return false;
                // Split and Select go to the native handler, which starts a drag from the
                // snapshot; the next click ends up in SelectWhileDragging.
                if (mod is InventoryGrid.Modifier.Split or InventoryGrid.Modifier.Select)
                    return true;
                if (mod == InventoryGrid.Modifier.Move &&
                    RequireLocalCharacter(player) &&
                    !RequestWithdrawal(pos))
                    TellDeposit(player, "Make room or reopen the shared vault.");
                // Drop from the vault is refused with a hint.
                if (mod == InventoryGrid.Modifier.Drop)
                    TellDeposit(player, "Move the item to your inventory first.");
                return false;
            }

            private static bool SelectWhileDragging(
                InventoryGui gui,
                Player player,
                InventoryGrid grid,
                Vector2i pos,
                bool vaultTarget,
                Inventory dragInventory,
                ItemDrop.ItemData dragItem,
                int amount)
            {
                Inventory inventory = player.GetInventory();
                // A drag from the player's inventory dropped on the vault becomes a targeted
                // deposit. Elsewhere the native handler runs.
                if (ReferenceEquals(dragInventory, inventory))
                {
                    if (!vaultTarget) return true;
                    if (RequestDeposit(player, dragItem, amount, pos))
                        CancelNativeDrag(gui);
                    return false;
                }

                // Only the current snapshot and a browsable item may begin a
                // vault drag. Anything else is a stale native reference.
                if (!ReferenceEquals(dragInventory, Snapshot) ||
                    !dragInventory.ContainsItem(dragItem) ||
                    !QuartermasterSearch.AllowsSlot(
                        gui.ContainerGrid, dragItem.m_gridPos))
                {
                    CancelNativeDrag(gui);
                    TellDeposit(player, "The vault changed. Pick up the stack again.");
                    return false;
                }
                // Dropped on the vault grid, the drag becomes a move inside the vault.
                if (vaultTarget)
                {
                    RearrangeNativeStack(
                        gui, player, dragItem, pos, amount);
                    return false;
                }
                if (!ReferenceEquals(grid.GetInventory(), inventory) ||
                    !RequireLocalCharacter(player))
                    return false;
                // The amount is capped by the room at the chosen slot; for example, dragging 40
                // onto a stack with room for 15 withdraws 15.
                int amountAccepted = Math.Min(amount,
                    VaultStackTransfer.CapacityAt(inventory, pos, dragItem));
                if (amountAccepted <= 0)
                {
                    TellDeposit(player, "Choose an empty slot or a matching stack with room.");
                    return false;
                }
                if (RequestWithdrawal(dragItem.m_gridPos, amountAccepted, pos))
                {
                    CancelNativeDrag(gui);
                    if (amountAccepted < amount)
                        TellDeposit(player, $"Only {amountAccepted} fit. The rest stayed in the vault.");
                }
                else
                {
                    TellDeposit(player, "Make room or reopen the shared vault.");
                }
                return false;
            }

            private static void RearrangeNativeStack(
                InventoryGui gui, Player player, ItemDrop.ItemData item,
                Vector2i target, int amount)
            {
                // Dropping back on the same slot just ends the drag.
                if (target == item.m_gridPos)
                {
                    CancelNativeDrag(gui);
                    return;
                }
                // Planned against the snapshot first, to reject a blocked move and to learn how
                // much fits.
                if (VaultStackTransfer.PlanRearrangement(
                        Snapshot!, item, target, amount,
                        out int amountAccepted) ==
                    VaultStackTransfer.Rearrangement.Blocked)
                {
                    TellDeposit(player, "Choose a slot with room, or pick up the whole stack to swap.");
                    return;
                }
                // Fails when no token is available, for example while a refresh is pending.
                if (!RequestRearrangement(item.m_gridPos, target, amount))
                {
                    TellDeposit(player,
                        "Wait for the vault to update or talk to the Banker again.");
                    return;
                }

                // The full amount is still sent; the hint reports how much the local plan expected
                // to fit.
                CancelNativeDrag(gui);
                if (amountAccepted < amount)
                    TellDeposit(player,
                        $"Only {amountAccepted} fit. The rest stayed in its slot.");
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem))]
        private static class GuardGroundDrop
        {
            /// <summary>
            /// Guards the local player's drops to the ground.
            /// </summary>
            private static bool Prefix(Humanoid __instance, Inventory inventory,
                ItemDrop.ItemData item, int amount, ref bool __result)
            {
                Player? player = Player.m_localPlayer;
                if (!player || !ReferenceEquals(__instance, player) ||
                    item == null || amount <= 0)
                    return true;
                // Items in an open hosted vault can't be dropped. Drops from other non-player
                // inventories pass. Drops from the player's own inventory, or with no inventory
                // given, pass only when SettleHostedVaultBeforeExport returns true.
                if (QuartermasterPlugin.IsOpenHostedVaultInventory(inventory))
                    player.Message(MessageHud.MessageType.Center,
                        "Move the item to your inventory first.");
                else if ((inventory != null &&
                             !ReferenceEquals(inventory, player.GetInventory())) ||
                         QuartermasterPlugin.SettleHostedVaultBeforeExport())
                    return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "OnDropOutside")]
        private static class CancelVaultDragOutside
        {
            private static bool Prefix(
                InventoryGui __instance, Inventory? ___m_dragInventory)
            {
                if (___m_dragInventory == null) return true;
                // A drag from any inventory other than the player's while the remote vault is
                // shown, or from a hosted vault inventory, is cancelled instead of dropped
                // outside.
                if (!((QuartermasterPlugin.RemoteVaultOpen &&
                          !ReferenceEquals(___m_dragInventory,
                              Player.m_localPlayer?.GetInventory())) ||
                      QuartermasterPlugin.IsOpenHostedVaultInventory(
                          ___m_dragInventory)))
                    return true;
                CancelNativeDrag(__instance);
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    "Move the item to your inventory first.");
                return false;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
        private static class KeepVaultItemsInStorage
        {
            private static bool Prefix(
                InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item,
                Vector2i pos)
            {
                // Right-clicks on the remote vault grid or on a hosted vault grid never reach the
                // native handler; a hint shows for a visible item.
                if (!((QuartermasterPlugin.RemoteVaultOpen &&
                          ReferenceEquals(grid, __instance.ContainerGrid)) ||
                      QuartermasterPlugin.IsOpenHostedVaultInventory(
                          grid.GetInventory())))
                    return true;
                if (item != null && QuartermasterSearch.AllowsSlot(grid, pos))
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                        "Move the item to your inventory first.");
                return false;
            }
        }

        [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
        private static class GuardNativeVaultMutation
        {
            private static bool Prefix(
                InventoryGrid __instance, Inventory fromInventory)
            {
                if (!QuartermasterPlugin.RemoteVaultOpen)
                    return true;
                // While the remote vault is shown, native grid drops run only on a grid other than
                // the vault grid and only from the player's inventory. The vault changes only
                // through server requests.
                return !ReferenceEquals(__instance, InventoryGui.instance.ContainerGrid) &&
                    ReferenceEquals(
                        fromInventory, Player.m_localPlayer?.GetInventory());
            }
        }
    }
}
