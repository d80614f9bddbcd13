/*
 * Runs a two-step, retrying exchange for paid Dvergr workshop actions (place, upgrade, remove).
 * The client first debits any coins and stores an encoded request under a per-world "pending" key
 * in the character's custom data, both inside one character save. It then sends that request to
 * the server, or runs it directly when it is the host. The server's ledger decides the outcome
 * once per request id and answers with a receipt. The client applies any coin refund, records the
 * id as "settled" and drops the pending key in a second save, and Tick keeps resending until that
 * happens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace DvergrQuartermaster;

internal static class WorkshopExchange
{
    /// <summary>
    /// The server registers the purchase name and the client registers the receipt name, so the two
    /// strings must match on every peer.
    /// </summary>
    private const string PurchaseRpc = "Solrenia_DvergrWorkshopPurchase_1";
    private const string ReceiptRpc = "Solrenia_DvergrWorkshopReceipt_1";
    /// <summary>
    /// Coins for one upgrade level. An Upgrade request must carry exactly this sum, and the paid
    /// level is the total paid divided by this value.
    /// </summary>
    private const int Price = 250;

    /// <summary>
    /// The ZoneSystem instance the cached ledger was built for. A different instance means a new
    /// world session, so the ledger is rebuilt.
    /// </summary>
    private static ZoneSystem ledgerWorld;
    private static WorkshopLedger ledger;
    /// <summary>
    /// Keyed by actor, this holds the request id and the unscaled time until which Execute keeps
    /// returning null while the site is not yet usable.
    /// </summary>
    private static readonly Dictionary<long, (Guid Id, float Until)> WaitingForSite = new();
    /// <summary>
    /// Unscaled times before which a resend, reconcile, player notice or log warning is held back.
    /// </summary>
    private static float nextAttempt;
    private static float nextProjection;
    private static float nextNotice;
    private static float nextWarning;

    /// <summary>
    /// The pending key holds the base64 request, and its presence blocks any new transaction in
    /// that world.
    /// </summary>
    private static string Pending(long world) =>
        $"solrenia.dvergrquartermaster.workshop/{world}/pending";
    /// <summary>
    /// The settled key holds the last completed request id in "N" format, which the next request
    /// carries as its prior id.
    /// </summary>
    private static string Settled(long world) =>
        $"solrenia.dvergrquartermaster.workshop/{world}/settled";

    internal static void BeginUpgrade(Player player, ZNetView view)
    {
        if (CanTouch(player, view))
            Begin(player, view.GetZDO(), WorkshopLedger.Action.Upgrade);
    }

    internal static void BeginRemove(Player player, ZNetView view)
    {
        if (CanTouch(player, view))
            Begin(player, view.GetZDO(), WorkshopLedger.Action.Remove);
    }

    /// <summary>
    /// For a placement the caller has already taken the coins and passes them in encoded; the
    /// result tells whether the pending request was saved.
    /// </summary>
    internal static bool BeginPlace(Player player, ZDO site, byte[] coins) =>
        Begin(player, site, WorkshopLedger.Action.Place, coins);

    internal static bool CanPlace(Player player)
    {
        // While a request is pending, this resends it and refuses placement, so a second payment
        // cannot start.
        if (!Usable())
            return false;
        if (player.m_customData.ContainsKey(Pending(ZNet.instance.GetWorldUID())))
        {
            Tell(player, "Your last Dvergr transaction is still pending.");
            Send(player);
            return false;
        }
        if (!CharacterSaveCheckpoint.CanSaveCharacter(false))
        {
            Tell(player, "A writable character save is required to pay for a Dvergr.");
            return false;
        }
        return true;
    }

    private static bool CanTouch(Player player, ZNetView view)
    {
        // Acts only for the local, living, non-teleporting player with access to the site's ward
        // area.
        if (!Usable() || !view || !view.IsValid() || !player ||
            player != Player.m_localPlayer || player.IsDead() || player.IsTeleporting() ||
            !PrivateArea.CheckAccess(view.transform.position, 0, true, false))
            return false;
        // A site still waiting for its placement payment cannot be upgraded or removed.
        if (!DvergrBuildInvestment.IsPlacementPending(view.GetZDO()))
            return true;
        Tell(player, "This Dvergr is waiting for its placement payment.");
        return false;
    }

    private static bool Begin(Player player, ZDO site, WorkshopLedger.Action type,
        byte[] placement = null)
    {
        long world = ZNet.instance.GetWorldUID();
        if (player.m_customData.ContainsKey(Pending(world)))
        {
            Tell(player, "Your last Dvergr transaction is still pending.");
            Send(player);
            return false;
        }
        // With no settled record, prior stays Guid.Empty. A record that is present but unreadable
        // stops the transaction.
        Guid prior = Guid.Empty;
        if (player.m_customData.TryGetValue(Settled(world), out string settled) &&
            !Guid.TryParseExact(settled, "N", out prior))
        {
            Tell(player, "The character's Dvergr payment records could not be read.");
            return false;
        }
        byte[] coins = placement ?? DvergrBuildInvestment.NoPayment;
        Guid id = Guid.NewGuid();
        SharedVaultLink.ReceiptSave save = SharedVaultLink.ReceiptSave.Pending;
        try
        {
            // In the first callback, only Upgrade debits Price coins, and it replaces coins with
            // the encoded denominations actually taken. In the second callback, the request is
            // written with the site's current paid level.
            save = SharedVaultLink.SaveReceivedItems(player, () =>
            {
                if (type != WorkshopLedger.Action.Upgrade)
                    return true;
                if (!TradeCoins.Debit(player.GetInventory(), Price,
                        Game.m_worldLevel, out Dictionary<byte, int> paid))
                    return false;
                coins = DvergrBuildInvestment.Write(paid);
                return true;
            }, () =>
            {
                var request = new WorkshopLedger.Request(site, prior, id, type,
                    DvergrBuildInvestment.UpgradeCount(site), coins);
                player.m_customData.Add(Pending(world), Convert.ToBase64String(WorkshopLedger.Encode(request)));
            }, false);
        }
        catch (Exception error)
        {
            Debug.LogWarning("[Dvergr Banker] Could not save the Dvergr purchase: " + error.Message);
        }
        if (save != SharedVaultLink.ReceiptSave.Saved)
        {
            // NoRoom is reported here as too few coins for the upgrade.
            Tell(player, save == SharedVaultLink.ReceiptSave.NoRoom
                ? $"You need {Price} Coins to upgrade."
                : "Your character could not be saved. The Dvergr transaction did not start.");
            return false;
        }
        QuartermasterPlugin.NotifyInventoryChanged(player.GetInventory());
        Send(player);
        return true;
    }

    internal static void Tick()
    {
        if (!Usable())
            return;
        float now = Time.unscaledTime;
        // On the server, the ledger is reconciled at most every 2 seconds.
        if (ZNet.instance.IsServer() && now >= nextProjection)
        {
            nextProjection = now + 2f;
            try
            {
                GetLedger().Reconcile();
            }
            catch (Exception error) { Warn(error); }
        }
        Player player = Player.m_localPlayer;
        // A pending request is resent at most every 2 seconds, and never while the player is dead,
        // teleporting or in a cutscene.
        if (player && !player.IsDead() && !player.IsTeleporting() && !player.InCutscene() &&
            now >= nextAttempt && player.m_customData.ContainsKey(Pending(ZNet.instance.GetWorldUID())))
            Send(player);
    }

    /// <summary>
    /// A world uid of 0 counts as no loaded world.
    /// </summary>
    private static bool Usable() =>
        ZNet.instance && ZNet.instance.GetWorld() is { m_uid: not 0 } &&
        ZDOMan.instance != null && ZNetScene.instance && ZoneSystem.instance;

    private static WorkshopLedger GetLedger()
    {
        if (ledger == null || ledgerWorld != ZoneSystem.instance)
        {
            ledger = new WorkshopLedger(ZNet.instance.GetWorldUID());
            ledgerWorld = ZoneSystem.instance;
            WaitingForSite.Clear();
        }
        return ledger;
    }

    /// <summary>
    /// The retry timer is set first, so a failed or unanswered attempt is still retried 2 seconds
    /// later.
    /// </summary>
    private static void Send(Player player)
    {
        nextAttempt = Time.unscaledTime + 2f;
        try
        {
            ZNet net = ZNet.instance;
            if (!TryPending(player, net.GetWorldUID(), out WorkshopLedger.Request request))
                return;
            if (net.IsServer())
            {
                WorkshopLedger.Result? result = Execute(player.GetPlayerID(),
                    player.transform.position, request);
                if (result != null)
                    Complete(player, net.GetWorldUID(), result.Value);
                else
                    PendingNotice(player, "Dvergr transaction pending. Return to the Dvergr or check your save files.");
            }
            else if (net.GetServerPeer() is { } server && server.IsReady())
                server.m_rpc.Invoke(PurchaseRpc, new ZPackage(WorkshopLedger.Encode(request)));
        }
        catch (Exception error)
        {
            Warn(error);
            PendingNotice(player, "Dvergr transaction pending. It will retry when saving is available.");
        }
    }

    private static bool TryPending(Player player, long world, out WorkshopLedger.Request request)
    {
        request = default;
        if (!player.m_customData.TryGetValue(Pending(world), out string encoded))
            return false;
        // An oversized entry throws. Send catches it, logs the warning and keeps the request
        // pending.
        if (encoded.Length > 2048)
            throw new InvalidDataException("Invalid Dvergr character payment.");
        request = WorkshopLedger.Decode(new ZPackage(encoded));
        return true;
    }

    private static WorkshopLedger.Result? Execute(long actor, Vector3 position,
        WorkshopLedger.Request request)
    {
        WorkshopLedger ledger = GetLedger();
        WorkshopLedger.Result result;
        // A request that already has a receipt gets the same result again, and its stored
        // investment is re-applied to the site. Resends therefore never charge or refund twice.
        if (ledger.TryGetReceipt(actor, request, out result))
        {
            if (ledger.TryGetInvestment(request.Site, out var completed))
                WorkshopLedger.Project(ledger.FindSite(request.Site, request.Prefab,
                    request.Position, request.NetworkId), request.Site, completed);
            return result;
        }
        Dictionary<byte, int> paid = DvergrBuildInvestment.Read(request.Coins);
        int amount = paid.Values.Sum();
        // A request that is out of sequence or carries the wrong coin amount for its type gets no
        // answer at all.
        if (!ledger.IsNext(actor, request) ||
            request.Type == WorkshopLedger.Action.Upgrade && amount != Price ||
            request.Type == WorkshopLedger.Action.Remove && paid.Count != 0 ||
            request.Type == WorkshopLedger.Action.Place && amount <= 0)
            return null;
        ZDO zdo = ledger.FindSite(request.Site, request.Prefab, request.Position, request.NetworkId);
        GameObject prefab = zdo == null ? null : ZNetScene.instance.GetPrefab(zdo.GetPrefab());
        bool existing = ledger.TryGetInvestment(request.Site, out var state);
        WorkshopLedger.Investment? investment = null;
        // Any case not settled below ends as Returned, giving back all of the request's coins.
        result = new WorkshopLedger.Result(request.Id, WorkshopLedger.Outcome.Returned, request.Coins);
        bool ready = prefab && prefab.TryGetComponent(out DvergrBuildInvestment _) &&
            !state.Removed && !DvergrBuildInvestment.IsRefunded(zdo);
        // If the site is missing, or a Place arrives before the site is marked pending, the answer
        // is delayed up to 8 seconds. For example, a first attempt at t=100 gets null until t=108,
        // after which the request is decided anyway.
        if (!state.Removed &&
            (!prefab || request.Type == WorkshopLedger.Action.Place && !existing &&
             !DvergrBuildInvestment.IsPlacementPending(zdo)))
        {
            if (!WaitingForSite.TryGetValue(actor, out var waiting) || waiting.Id != request.Id)
                WaitingForSite[actor] = waiting = (request.Id, Time.unscaledTime + 8);
            if (Time.unscaledTime < waiting.Until)
                return null;
        }
        WaitingForSite.Remove(actor);
        if (request.Type == WorkshopLedger.Action.Place)
        {
            // A placement counts only for a pending site created by this actor. Coins equal to the
            // piece's single resource amount give Placed. Any other amount leaves Returned and
            // records the placement with its first flag set.
            if (!existing && prefab && prefab.TryGetComponent(
                    out DvergrBuildInvestment _) &&
                DvergrBuildInvestment.IsPlacementPending(zdo) &&
                zdo.GetLong(ZDOVars.s_creator, 0L) == actor)
            {
                Piece piece = prefab.GetComponent<Piece>();
                if (piece.m_resources.Length == 1 && piece.m_resources[0].m_amount == amount)
                {
                    investment = new WorkshopLedger.Investment(false,
                        DvergrBuildInvestment.NoPayment, request.Coins,
                        ledger.RecordPlacement(zdo, true));
                    result = new WorkshopLedger.Result(request.Id,
                        WorkshopLedger.Outcome.Placed, DvergrBuildInvestment.NoPayment);
                }
                else
                {
                    investment = new WorkshopLedger.Investment(true,
                        DvergrBuildInvestment.NoPayment, null,
                        ledger.RecordPlacement(zdo, false));
                }
            }
        }
        else if (ready)
        {
            // Upgrade and remove need the actor within 5 metres of a site that is not waiting for
            // placement payment.
            if (DvergrBuildInvestment.IsPlacementPending(zdo) ||
                Vector3.Distance(position, zdo.GetPosition()) > 5f)
                return null;
            // Without a ledger entry, the prior payments come from the site itself and the
            // placement is recorded now.
            byte[] previous = existing ? state.Paid : DvergrBuildInvestment.GetUpgrades(zdo);
            WorkshopLedger.Placement placement = state.Build ?? ledger.RecordPlacement(zdo, false);
            if (request.Type == WorkshopLedger.Action.Remove)
            {
                byte[] refund = DvergrBuildInvestment.Refund(zdo,
                    prefab.GetComponent<Piece>(), previous, existing ? state.PlacementCoins : Array.Empty<byte>());
                result = new WorkshopLedger.Result(request.Id,
                    WorkshopLedger.Outcome.Removed, refund);
                investment = new WorkshopLedger.Investment(true,
                    DvergrBuildInvestment.NoPayment, null, placement);
            }
            else if (prefab.TryGetComponent(out DvergrCrafting crafting))
            {
                Dictionary<byte, int> levels = DvergrBuildInvestment.Read(previous);
                // With 500 paid, level is 2. The request's paid level must match, so a stale
                // second click is refunded instead of charged. The level must also stay below
                // MaximumLevel - 1, and the live station must be under its maximum.
                int level = levels.Values.Sum() / Price;
                GameObject instance = ZNetScene.instance.FindInstance(zdo.m_uid);
                bool canUpgrade = !instance || !instance.TryGetComponent(
                    out CraftingStation station) || station.GetLevel(true) < crafting.MaximumLevel;
                if (level == request.PaidLevels &&
                    level < crafting.MaximumLevel - 1 && canUpgrade)
                {
                    DvergrBuildInvestment.Merge(levels, paid);
                    investment = new WorkshopLedger.Investment(false,
                        DvergrBuildInvestment.Write(levels), state.PlacementCoins, placement);
                    result = new WorkshopLedger.Result(request.Id,
                        WorkshopLedger.Outcome.Upgraded, DvergrBuildInvestment.NoPayment);
                }
            }
        }
        // Every decided outcome is committed, including Returned, so later resends find the
        // receipt.
        ledger.Commit(actor, request.Site, result, investment);
        if (investment != null)
            WorkshopLedger.Project(zdo, request.Site, investment.Value);
        return result;
    }

    private static void Complete(Player player, long world, WorkshopLedger.Result result)
    {
        // A receipt for any request other than the current pending one is ignored.
        if (!TryPending(player, world, out WorkshopLedger.Request request) ||
            result.Id != request.Id)
            return;
        Dictionary<byte, int> refund = DvergrBuildInvestment.Read(result.Coins);
        // The refund and the settled/pending swap are saved together. If this fails, the pending
        // key stays, and the server answers the resend from its stored receipt.
        SharedVaultLink.ReceiptSave save = SharedVaultLink.SaveReceivedItems(player,
            () => refund.Count == 0 || TradeCoins.Return(player.GetInventory(), refund), () =>
            {
                player.m_customData[Settled(world)] = result.Id.ToString("N");
                player.m_customData.Remove(Pending(world));
            }, false);
        if (save != SharedVaultLink.ReceiptSave.Saved)
        {
            PendingNotice(player, save == SharedVaultLink.ReceiptSave.NoRoom
                ? "Make room to collect your Dvergr Coins."
                : "Dvergr transaction pending. It will retry when saving is available.");
            return;
        }
        QuartermasterPlugin.NotifyInventoryChanged(player.GetInventory());
        // The player message depends on the outcome. The voice plays only for an upgrade within 5
        // metres of the station.
        if (result.Status == WorkshopLedger.Outcome.Upgraded)
        {
            Tell(player, "Dvergr crafting level upgraded.");
            GameObject station = ZNetScene.instance.FindInstance(request.NetworkId);
            if (station && station.TryGetComponent(out DvergrCrafting crafting) &&
                Vector3.Distance(player.transform.position, station.transform.position) <= 5f)
                crafting.PlayVoice();
        }
        else if (refund.Count > 0)
            Tell(player, $"Returned {refund.Values.Sum()} Coins.");
        else if (result.Status == WorkshopLedger.Outcome.Returned)
            Tell(player, "This Dvergr is unavailable.");
    }

    private static void Tell(Player player, string message) =>
        player.Message(MessageHud.MessageType.Center, message);

    private static void PendingNotice(Player player, string message)
    {
        // Limits pending notices to one every 5 seconds.
        if (Time.unscaledTime < nextNotice)
            return;
        nextNotice = Time.unscaledTime + 5f;
        Tell(player, message);
    }

    private static void Warn(Exception error)
    {
        // Limits logged warnings to one every 8 seconds.
        if (Time.unscaledTime < nextWarning)
            return;
        nextWarning = Time.unscaledTime + 8f;
        Debug.LogWarning("[Dvergr Banker] Dvergr transaction pending: " + error.Message);
    }

    private static void ProcessRequest(ZNet net, ZNetPeer peer, ZPackage package)
    {
        // The actor and position come from the peer's own player, not from the package. Packages
        // outside 97–1500 bytes are dropped.
        if (net != ZNet.instance || !Usable() || !net.IsServer() || !peer.IsReady() ||
            package == null || package.Size() is < 97 or > 1500 ||
            !SharedVaultLink.TryGetPlayer(peer, out long actor, out ZDO avatar))
            return;
        try
        {
            WorkshopLedger.Result? outcome = Execute(actor, avatar.GetPosition(),
                WorkshopLedger.Decode(package));
            // A null outcome sends nothing back, and the client's own retry asks again.
            if (outcome == null)
                return;
            ZPackage response = new ZPackage();
            // The world uid goes first so the client can discard a receipt meant for another
            // world.
            response.Write(net.GetWorldUID());
            outcome.Value.Write(response);
            peer.m_rpc.Invoke(ReceiptRpc, response);
        }
        catch (Exception error)
        {
            Warn(error);
        }
    }

    private static void ProcessReceipt(ZNet net, ZNetPeer peer, ZPackage package)
    {
        // Only receipts from the server peer are read, and only while a local player exists and
        // the size is within 33–1400 bytes.
        if (net != ZNet.instance || net.IsServer() || peer != net.GetServerPeer() ||
            !Player.m_localPlayer || package == null || package.Size() is < 33 or > 1400)
            return;
        try
        {
            long world = package.ReadLong();
            WorkshopLedger.Result result = WorkshopLedger.Result.Read(package);
            // The receipt is applied only if the world matches and the package was read to its
            // exact end.
            if (world == net.GetWorldUID() && package.GetPos() == package.Size())
                Complete(Player.m_localPlayer, world, result);
        }
        catch (Exception error)
        {
            Warn(error);
        }
    }

    /// <summary>
    /// Runs after each new connection. A server registers the purchase handler for the peer, and a
    /// client registers the receipt handler for the server.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    private static class RegisterWorkshopRpc
    {
        private static void Postfix(ZNet __instance, ZNetPeer peer)
        {
            if (__instance.IsServer())
                peer.m_rpc.Register<ZPackage>(PurchaseRpc,
                    (_, package) => ProcessRequest(__instance, peer, package));
            else
                peer.m_rpc.Register<ZPackage>(ReceiptRpc,
                    (_, package) => ProcessReceipt(__instance, peer, package));
        }
    }
}
