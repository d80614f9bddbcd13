/*
 * Lets the local player hold Shift while interacting with a smelter, cooking station, fireplace,
 * shield generator or turret to feed it matching inventory items one at a time. Harmony patches
 * hook Player.Interact to start the Fill coroutine, ZNetView.Awake to register a request and a
 * reply RPC on each station, and Player.Update to resend a deposit that has not been answered.
 * Fill first sends a probe that the station owner must accept. It then removes one item per
 * request, saves it in the player's custom data as a pending deposit, and waits for the owner's
 * reply. The owner checks the sender, range, wards and capacity, applies the item through the
 * station's own RPC handler, and stores a per-player receipt on the station ZDO so repeated
 * requests are answered without being applied twice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ValreFen;

internal static class StationFill
{
    /// <summary>
    /// A custom delegate is needed because Func cannot declare an out parameter; it wraps the hover
    /// menu's TryGetItems call.
    /// </summary>
    private delegate bool MaterialNames(out List<string> names);
    /// <summary>
    /// One feedable slot of a station: the channel sent over the wire, a check that the station
    /// still has room, and the item names it accepts.
    /// </summary>
    private readonly struct Input(Channel channel, Func<bool> hasRoom, MaterialNames materials)
    {
        internal readonly Channel Channel = channel;
        internal readonly Func<bool> HasRoom = hasRoom;
        internal readonly MaterialNames Materials = materials;
    }

    /// <summary>
    /// Sent as an int and cast back by the receiver. Probe carries no item and only checks that the
    /// owner answers; Fuel and Ingredient each carry one item.
    /// </summary>
    private enum Channel { Probe, Fuel, Ingredient }
    /// <summary>
    /// Per-player state, held in a ConditionalWeakTable keyed by the Player object. LoadedKey marks
    /// the world whose saved deposit was already restored, Filling prevents a second coroutine,
    /// Deposit is the single unconfirmed item, and Probe is the current handshake.
    /// </summary>
    private sealed class Session
    {
        internal string LoadedKey;
        internal bool Filling;
        internal Transfer Deposit, Probe;
    }

    /// <summary>
    /// Id together with Station pairs a reply with its request. Result stays null until a matching
    /// reply arrives. Send sets RetryAt to one second after each send.
    /// </summary>
    private sealed class Transfer(long id, ZDOID station, Channel channel, ItemDrop.ItemData item)
    {
        internal readonly long Id = id;
        internal readonly ZDOID Station = station;
        internal readonly Channel Channel = channel;
        internal readonly ItemDrop.ItemData Item = item;
        internal float RetryAt;
        internal bool? Result;
    }

    private const string RequestRpc = "seldaro_station_fill_request_v1";
    private const string ReplyRpc = "seldaro_station_fill_reply_v1";
    private const float Range = 6f;
    private static readonly int PlayerPrefab = "Player".GetStableHashCode();
    private static readonly ConditionalWeakTable<Player, Session> Sessions = new();
    /// <summary>
    /// Seeded from UTC ticks so ids grow across sessions. The owner rejects any id whose absolute
    /// value is below the stored receipt, so ids must keep increasing.
    /// </summary>
    private static long nextRequest = DateTime.UtcNow.Ticks;
    /// <summary>
    /// Gives direct access to PrivateArea's private static list of every ward.
    /// </summary>
    private static readonly AccessTools.FieldRef<List<PrivateArea>> Wards
        = AccessTools.StaticFieldRefAccess<List<PrivateArea>>(AccessTools.DeclaredField(typeof(PrivateArea), "m_allAreas"));
    private static readonly Func<PrivateArea, bool> WardEnabled = Native<Func<PrivateArea, bool>, PrivateArea>("IsEnabled");
    private static readonly Func<PrivateArea, Vector3, float, bool> WardContains = Native<Func<PrivateArea, Vector3, float, bool>, PrivateArea>("IsInside");
    private static readonly Func<PrivateArea, long, bool> WardPermits = Native<Func<PrivateArea, long, bool>, PrivateArea>("IsPermitted");
    private static readonly Func<Smelter, int> QueueSize = Native<Func<Smelter, int>, Smelter>("GetQueueSize");
    private static readonly Func<Smelter, float> SmelterFuel = Native<Func<Smelter, float>, Smelter>("GetFuel");
    private static readonly Func<CookingStation, float> CookingFuel = Native<Func<CookingStation, float>, CookingStation>("GetFuel");
    private static readonly Func<CookingStation, bool> CookingFire = Native<Func<CookingStation, bool>, CookingStation>("IsFireLit");
    private static readonly Func<CookingStation, int> CookingSlot = Native<Func<CookingStation, int>, CookingStation>("GetFreeSlot");
    private static readonly Action<Smelter, long, string, bool> AddOre = Native<Action<Smelter, long, string, bool>, Smelter>("RPC_AddOre");
    private static readonly Action<Smelter, long> AddSmelterFuel = Native<Action<Smelter, long>, Smelter>("RPC_AddFuel");
    private static readonly Action<CookingStation, long, string, bool> AddFood = Native<Action<CookingStation, long, string, bool>, CookingStation>("RPC_AddItem");
    private static readonly Action<CookingStation, long> AddCookingFuel = Native<Action<CookingStation, long>, CookingStation>("RPC_AddFuel");
    private static readonly Action<Fireplace, long> AddFireFuel = Native<Action<Fireplace, long>, Fireplace>("RPC_AddFuel");
    private static readonly Action<ShieldGenerator, long> AddShieldFuel = Native<Action<ShieldGenerator, long>, ShieldGenerator>("RPC_AddFuel");
    private static readonly Action<Turret, long, string> AddAmmo = Native<Action<Turret, long, string>, Turret>("RPC_AddAmmo");
    /// <summary>
    /// Builds an open-instance delegate over a method declared on TStation itself. The delegate's
    /// first parameter is the station instance.
    /// </summary>
    private static TDelegate Native<TDelegate, TStation>(string method) where TDelegate : Delegate =>
        AccessTools.MethodDelegate<TDelegate>(AccessTools.DeclaredMethod(typeof(TStation), method));

    [HarmonyPatch(typeof(Player), "Interact")]
    internal static class UsePatch
    {
        /// <summary>
        /// Returns true, letting the normal Interact run, unless the local player holds Shift over
        /// a recognized station input. In that case it always returns false, even when no fill
        /// starts. Held repeats, a running fill, attacking, dodging or a failed ward access check
        /// all skip the fill.
        /// </summary>
        private static bool Prefix(Player __instance, GameObject go, bool hold)
        {
            if (!Plugin.Local(__instance) || !Plugin.GameplayAllowed || !go
                || (!ZInput.GetKey(KeyCode.LeftShift, true) && !ZInput.GetKey(KeyCode.RightShift, true))) return true;
            if (!TryInputs(__instance, go, out Component station, out List<Input> inputs)) return true;
            if (!hold && !Sessions.GetOrCreateValue(__instance).Filling && !__instance.InAttack() && !__instance.InDodge()
                && PrivateArea.CheckAccess(station.transform.position, 0f, true, false))
                __instance.StartCoroutine(Fill(__instance, station, inputs));
            return false;
        }
    }

    [HarmonyPatch(typeof(ZNetView), "Awake")]
    internal static class StationPatch
    {
        /// <summary>
        /// Checks Smelter first, then CookingStation, Fireplace, ShieldGenerator and Turret, and
        /// registers both RPCs on any valid view that has one of them. The request handler receives
        /// the channel as an int.
        /// </summary>
        private static void Postfix(ZNetView __instance)
        {
            if (!__instance.IsValid()) return;
            Component station = __instance.GetComponent<Smelter>() ?? (Component)__instance.GetComponent<CookingStation>()
                ?? __instance.GetComponent<Fireplace>() ?? __instance.GetComponent<ShieldGenerator>() ?? __instance.GetComponent<Turret>();
            if (!station) return;
            __instance.Register<ZDOID, long, int, string, bool>(RequestRpc,
                (sender, actor, id, channel, material, cheated) => ReceiveRequest(
                    __instance, station, sender, actor, id, (Channel)channel, material, cheated));
            __instance.Register<long, bool>(ReplyRpc, (sender, id, accepted) => ReceiveReply(__instance, sender, id, accepted));
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    internal static class RetryPatch
    {
        /// <summary>
        /// Restore loads any deposit saved earlier in this world, once per world. While a deposit
        /// is unanswered and its station is loaded, it is resent each time RetryAt passes, even
        /// after Fill has stopped waiting. Only a reply clears it.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (!Plugin.Local(__instance) || !ZNetScene.instance || !ZNet.instance) return;
            Session session = Sessions.GetOrCreateValue(__instance);
            Restore(__instance, session);
            if (session.Deposit is { } transfer && Time.unscaledTime >= transfer.RetryAt
                && ZNetScene.instance.FindInstance(transfer.Station) is { } host && host)
                Send(__instance, host.GetComponent<ZNetView>(), transfer);
        }
    }

    /// <summary>
    /// Maps the hovered object to a station and its ordered inputs, which Fill serves in that
    /// order. Smelter switches yield wood then ore. A cooking station hit directly or through
    /// either switch yields fuel, when it has a fuel switch, then food. The shield's fuel switch,
    /// or a direct Fireplace, ShieldGenerator or Turret hit, uses that component's menu, with
    /// turrets fed as Ingredient (ammo). Anything else returns false with a null station.
    /// </summary>
    private static bool TryInputs(Player player, GameObject hovered, out Component station, out List<Input> inputs)
    {
        List<Input> channels = new(2);
        inputs = channels;
        Component triggered = hovered.GetComponentInParent<Interactable>() as Component;
        if (triggered is Switch { } triggeredSwitch && triggeredSwitch.GetComponentInParent<Smelter>() is { } smelter
            && (triggeredSwitch == smelter.m_addWoodSwitch || triggeredSwitch == smelter.m_addOreSwitch))
        {
            station = smelter;
            if (smelter.m_addWoodSwitch) AddSwitch(smelter, smelter.m_addWoodSwitch, Channel.Fuel);
            if (smelter.m_addOreSwitch) AddSwitch(smelter, smelter.m_addOreSwitch, Channel.Ingredient);
        }
        else if (hovered.GetComponentInParent<CookingStation>() is { } cooking
            && (triggered == cooking || triggered is Switch { } cookingSwitch
                && (cookingSwitch == cooking.m_addFuelSwitch || cookingSwitch == cooking.m_addFoodSwitch)))
        {
            station = cooking;
            if (cooking.m_addFuelSwitch) AddSwitch(cooking, cooking.m_addFuelSwitch, Channel.Fuel);
            AddSwitch(cooking, cooking.m_addFoodSwitch, Channel.Ingredient);
        }
        else if (triggered is Switch { } shieldSwitch
            && shieldSwitch.GetComponentInParent<ShieldGenerator>() is { } shield
            && shieldSwitch == shield.m_addFuelSwitch)
        {
            station = shield;
            AddMenu(shield, Channel.Fuel);
        }
        else if (triggered is Fireplace or ShieldGenerator or Turret)
        {
            station = triggered;
            AddMenu((IHasHoverMenu)triggered, triggered is Turret ? Channel.Ingredient : Channel.Fuel);
        }
        else
        {
            station = null; return false;
        }
        return true;

        // Each Input captures the player and the specific switch, so room and item checks use the
        // same hover-menu logic as that switch.
        void AddSwitch(IHasHoverMenuExtended menu, Switch button, Channel channel) => channels.Add(new(
            channel, () => menu.CanUseItems(player, button, false),
            (out List<string> names) => menu.TryGetItems(player, button, out names)));
        void AddMenu(IHasHoverMenu menu, Channel channel) => channels.Add(new(
            channel, () => menu.CanUseItems(player, false),
            (out List<string> names) => menu.TryGetItems(player, out names)));
    }

    /// <summary>
    /// Restore runs first so a deposit saved from an earlier session blocks a new fill. An unowned
    /// station is claimed so requests have a receiver.
    /// </summary>
    private static IEnumerator Fill(Player player, Component station, List<Input> channels)
    {
        Session session = Sessions.GetOrCreateValue(player);
        Restore(player, session);
        if (session.Deposit is not null) { Tell(player, "Waiting for your last station deposit to be confirmed."); yield break; }
        session.Filling = true;
        try
        {
            ZNetView view = station.GetComponent<ZNetView>();
            if (!view || !view.IsValid()) yield break;
            if (!view.HasOwner()) view.ClaimOwnership();
            Transfer probe = new(++nextRequest, view.GetZDO().m_uid, Channel.Probe, null);
            session.Probe = probe;
            Send(player, view, probe);
            // With RetryAt one second after each send, the probe goes out about three times in
            // three seconds. Leaving range or losing the station stops it.
            float deadline = Time.unscaledTime + 3f;
            while (!probe.Result.HasValue && Time.unscaledTime < deadline)
            {
                if (!CanContinue(player, station, view)) yield break;
                if (Time.unscaledTime >= probe.RetryAt) Send(player, view, probe);
                yield return null;
            }
            // Continues only on an explicit true; a timeout or an owner replying false both stop
            // here.
            if (probe.Result != true) { Tell(player, "Station fill requires the same ZALDAREX Tweaks update on the station owner."); yield break; }
            Inventory bag = player.GetInventory();
            foreach (Input channel in channels)
            {
                while (CanContinue(player, station, view) && channel.HasRoom())
                {
                    // A failed or null name list ends this channel and moves on to the next one.
                    if (!channel.Materials(out List<string> names) || names is null) break;
                    ItemDrop.ItemData source = null;
                    foreach (string name in names)
                    {
                        source = bag.GetItem(name);
                        if (source is not null) break;
                    }
                    // Send transmits the drop prefab's name, so an item without one cannot be
                    // deposited.
                    if (!source?.m_dropPrefab) break;
                    Transfer next = Reserve(player, session, probe.Station, channel.Channel, source);
                    if (next is null) break;
                    Send(player, view, next);
                    deadline = Time.unscaledTime + 5f;
                    while (!next.Result.HasValue && Time.unscaledTime < deadline) yield return null;
                    // After five seconds without a reply, the deposit stays saved for RetryPatch
                    // and the whole fill stops. A rejection only ends the current channel.
                    if (!next.Result.HasValue) { Tell(player, "Waiting for the station to confirm your last deposit."); yield break; }
                    if (!next.Result.Value) break;
                    yield return null;
                }
            }
        }
        finally { session.Probe = null; session.Filling = false; }
    }

    /// <summary>
    /// Compares squared distances. 5 m gives 25 &lt; 36 and passes; 7 m gives 49 and fails. The
    /// owner's check uses &lt;=.
    /// </summary>
    private static bool CanContinue(Player player, Component station, ZNetView view) => player && !player.IsDead()
        && !player.IsTeleporting() && station && view && view.IsValid()
        && (player.transform.position - station.transform.position).sqrMagnitude < Range * Range;

    /// <summary>
    /// Keyed by world UID, so a deposit saved in one world is only restored in that world.
    /// </summary>
    private static string SaveKey() => $"seldaro.stationfill.deposit.{ZNet.instance.GetWorldUID()}";

    /// <summary>
    /// Clones one unequipped unit and serializes the id, station, channel and a 1x1 inventory
    /// holding it. The item is removed from the bag only after the clone fits, and saved only after
    /// removal succeeds. Returns null without saving when either step fails.
    /// </summary>
    private static Transfer Reserve(Player player, Session session, ZDOID station, Channel channel, ItemDrop.ItemData source)
    {
        ItemDrop.ItemData item = source.Clone();
        item.m_stack = 1;
        item.m_equipped = false;
        Transfer transfer = new(++nextRequest, station, channel, item);
        Inventory pending = new("Station deposit", null, 1, 1);
        if (!pending.AddItem(item)) return null;
        ZPackage package = new();
        package.Write(transfer.Id); package.Write(station); package.Write((int)channel);
        pending.Save(package);
        if (!player.GetInventory().RemoveItem(source, 1)) return null;
        player.m_customData[SaveKey()] = package.GetBase64();
        session.Deposit = transfer; return transfer;
    }

    /// <summary>
    /// Reads the fields in the order Reserve wrote them. A record with no item, no drop prefab, a
    /// non-positive id or a Probe channel is not restored. nextRequest is raised to the restored id
    /// so new ids go past it.
    /// </summary>
    private static void Restore(Player player, Session session)
    {
        string key = SaveKey();
        if (session.LoadedKey == key) return;
        session.LoadedKey = key;
        if (!player.m_customData.TryGetValue(key, out string encoded)) return;
        ZPackage package = new(encoded);
        long id = package.ReadLong(); ZDOID station = package.ReadZDOID(); Channel channel = (Channel)package.ReadInt();
        Inventory pending = new("Station deposit", null, 1, 1);
        pending.Load(package);
        if (pending.GetItemAt(0, 0) is not { } loaded || !loaded.m_dropPrefab || id <= 0) return;
        if (channel is Channel.Fuel or Channel.Ingredient)
        { nextRequest = Math.Max(nextRequest, id); session.Deposit = new(id, station, channel, loaded); }
    }

    /// <summary>
    /// When the view has no owner or the player has no ZDOID, nothing is sent and RetryAt is left
    /// unchanged, so RetryPatch tries again on the next frame.
    /// </summary>
    private static void Send(Player player, ZNetView view, Transfer transfer)
    {
        if (!view || !view.IsValid() || !view.HasOwner() || player.GetZDOID().Equals(ZDOID.None)) return;
        transfer.RetryAt = Time.unscaledTime + 1f;
        view.InvokeRPC(RequestRpc, player.GetZDOID(), transfer.Id, (int)transfer.Channel,
            transfer.Item?.m_dropPrefab.name ?? "", transfer.Item?.m_cheated == true);
    }

    /// <summary>
    /// Only the owner handles requests. The actor ZDO must be a Player prefab owned by the sending
    /// peer and carry a nonzero player ID, so a peer can only deposit as its own character. Probes
    /// get the owner's gameplay flag and write no receipt.
    /// </summary>
    private static void ReceiveRequest(ZNetView view, Component station, long sender, ZDOID actor,
        long id, Channel channel, string name, bool cheated)
    {
        if (!view.IsValid() || !view.IsOwner() || id <= 0) return;
        ZDO avatar = ZDOMan.instance.GetZDO(actor);
        if (avatar is null || avatar.GetOwner() != sender || avatar.GetPrefab() != PlayerPrefab) return;
        long player = avatar.GetLong(ZDOVars.s_playerID);
        if (player == 0) return;
        if (channel == Channel.Probe) { view.InvokeRPC(sender, ReplyRpc, id, Plugin.GameplayAllowed); return; }
        if (channel is not Channel.Fuel and not Channel.Ingredient) return;
        ZDO target = view.GetZDO(); string key = $"seldaro.stationfill.receipt.{player}";
        long old = target.GetLong(key);
        // A completed deposit can survive a lost ACK.
        if (old == id || old == -id) { view.InvokeRPC(sender, ReplyRpc, id, old == id); return; }
        if (Math.Abs(old) > id) { view.InvokeRPC(sender, ReplyRpc, id, false); return; }
        // When the actor is the owner's own player, its transform is used; otherwise the position
        // comes from the ZDO.
        Vector3 position = Player.m_localPlayer && Player.m_localPlayer.GetZDOID().Equals(actor)
            ? Player.m_localPlayer.transform.position : avatar.GetPosition();
        bool accepted = Plugin.GameplayAllowed && (position - station.transform.position).sqrMagnitude <= Range * Range
            && HasWardAccess(station.transform.position, player) && ApplyDeposit(view, station, sender, channel, name, cheated);
        // The receipt is written before the reply, so a lost reply is answered from the receipt on
        // retry.
        target.Set(key, accepted ? id : -id);
        view.InvokeRPC(sender, ReplyRpc, id, accepted);
    }

    /// <summary>
    /// True when no enabled ward covers the position. Returns true at the first covering ward the
    /// player created or is permitted on, and false if only other wards cover it.
    /// </summary>
    private static bool HasWardAccess(Vector3 position, long player)
    {
        bool covered = true;
        foreach (PrivateArea area in Wards())
        {
            if (!area || !WardEnabled(area) || !WardContains(area, position, 0f)) continue;
            Piece piece = area.GetComponent<Piece>();
            if ((piece && piece.GetCreator() == player) || WardPermits(area, player)) return true;
            covered = false;
        }
        return covered;
    }

    /// <summary>
    /// Each case checks the channel, room and item match, then calls the station's own RPC handler
    /// with the sender as caller. Success means the ZDO revision changed, so a handler that writes
    /// nothing counts as a rejection. The fuel cases need a full unit of room: with max 10, a fuel
    /// level of 9 passes and 9.5 fails. The fireplace rounds up, so 9.2 becomes 10 and fails.
    /// </summary>
    private static bool ApplyDeposit(ZNetView view, Component station, long sender, Channel channel,
        string name, bool cheated)
    {
        ZDO target = view.GetZDO(); uint before = target.DataRevision;
        switch (station)
        {
            case Smelter smelter when channel == Channel.Ingredient && smelter.m_addOreSwitch
                && QueueSize(smelter) < smelter.m_maxOre:
                AddOre(smelter, sender, name, cheated); break;
            case Smelter smelter when channel == Channel.Fuel && smelter.m_addWoodSwitch && Matches(smelter.m_fuelItem, name)
                && SmelterFuel(smelter) <= smelter.m_maxFuel - 1f:
                AddSmelterFuel(smelter, sender); break;
            case CookingStation cooking when channel == Channel.Ingredient && CookingSlot(cooking) >= 0
                && (!cooking.m_requireFire || CookingFire(cooking)):
                AddFood(cooking, sender, name, cheated); break;
            case CookingStation cooking when channel == Channel.Fuel && cooking.m_addFuelSwitch && Matches(cooking.m_fuelItem, name)
                && CookingFuel(cooking) <= cooking.m_maxFuel - 1f:
                AddCookingFuel(cooking, sender); break;
            case Fireplace fire when channel == Channel.Fuel && fire.m_canRefill && !fire.m_infiniteFuel
                && Matches(fire.m_fuelItem, name) && Mathf.CeilToInt(target.GetFloat(ZDOVars.s_fuel)) < fire.m_maxFuel:
                AddFireFuel(fire, sender); break;
            case ShieldGenerator shield when channel == Channel.Fuel
                && target.GetFloat(ZDOVars.s_fuel) <= shield.m_maxFuel - 1f && shield.m_fuelItems.Exists(item => Matches(item, name)):
                AddShieldFuel(shield, sender); break;
            // Ammo is accepted only when the turret is empty or already holds the same ammo type.
            case Turret turret when channel == Channel.Ingredient && turret.GetAmmo() < turret.m_maxAmmo
                && (turret.GetAmmo() == 0 || turret.GetAmmoType() == name):
                AddAmmo(turret, sender, name); break;
        }
        return target.DataRevision != before;
    }

    /// <summary>
    /// Compares the prefab's GameObject name with the drop-prefab name sent in the request.
    /// </summary>
    private static bool Matches(ItemDrop item, string name) => item && item.gameObject.name == name;

    /// <summary>
    /// Ignored unless the peer that replied owns the station ZDO. A matching deposit reply clears
    /// the saved record. A rejected item goes back into the inventory, or is dropped one metre
    /// above the player when it does not fit. An accepted item was already removed in Reserve.
    /// </summary>
    private static void ReceiveReply(ZNetView view, long sender, long id, bool accepted)
    {
        if (!Player.m_localPlayer || !view.IsValid() || view.GetZDO().GetOwner() != sender
            || !Sessions.TryGetValue(Player.m_localPlayer, out Session session)) return;
        ZDOID station = view.GetZDO().m_uid;
        if (session.Probe is { } probe && probe.Id == id && probe.Station.Equals(station)) probe.Result = accepted;
        if (session.Deposit is { } deposit && deposit.Id == id && deposit.Station.Equals(station))
        {
            session.Deposit = null; Player.m_localPlayer.m_customData.Remove(SaveKey());
            if (!accepted && !Player.m_localPlayer.GetInventory().AddItem(deposit.Item))
                ItemDrop.DropItem(deposit.Item, 1, Player.m_localPlayer.transform.position + Vector3.up, Quaternion.identity);
            deposit.Result = accepted;
        }
    }

    /// <summary>
    /// Shows the text centred on the player's screen.
    /// </summary>
    private static void Tell(Player player, string text) => player.Message(MessageHud.MessageType.Center, text);
}
