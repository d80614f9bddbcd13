/*
 * Seat on the craft that the local player hovers, boards and then controls as the player's doodad
 * controller. Boarding takes two steps. Interact calls craft.RequestSeat and opens a 3 second
 * window. Boarded later receives the answer and attaches the player only if the answer comes
 * inside that window, the player is close and not already attached; otherwise it hands the seat
 * back. While seated, Update sends a heartbeat every 0.8 s. The Harmony prefixes from Apply route
 * controls to the craft, hold the player in the seat mid-flight, block removal of an occupied or
 * airborne craft, and keep the coal hopper shut unless the craft can be fuelled.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.AlriRio;

public sealed class GyrocopterStation : MonoBehaviour, Hoverable, Interactable, IDoodadController
{
    [SerializeField] private Gyrocopter craft;
    [SerializeField] private Transform anchor;
    [SerializeField] private int role;
    /// <summary>
    /// awaiting is the deadline of a pending seat request, or 0 when none; nextSend, nextPulse and
    /// nextExitHint are Time.time thresholds that throttle input sends, heartbeats and exit
    /// messages.
    /// </summary>
    private float awaiting, nextSend, nextPulse, nextExitHint; private Player occupant; private bool quitting;
    internal void Configure(Gyrocopter vehicle, int seat, Transform attachment)
    { craft = vehicle; role = seat; anchor = attachment; }
    public string GetHoverName() => craft.Marine ? "Speedboat helm" : role == 0 ? "Gyrocopter pilot seat" : "Gyrocopter passenger seat";
    public float GetHoverOffset() => .25f;
    public string GetHoverText()
    {
        if (!IsValid()) return "";
        if (!craft.IsLanded) return GetHoverName();
        // The Board prompt appears only while landed and when Rider(role) reports nobody in this
        // seat.
        return craft.Rider(role).IsNone() ? Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] Board") : GetHoverName() + "\nOccupied";
    }
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Rejects held presses, non-local players, players already attached, encumbered, towing or
        // driving something else, positions without private-area access, and a repeat press while
        // an earlier request is still inside its window.
        if (hold || !IsValid() || user is not Player player || player != Player.m_localPlayer || player.IsAttached()
            || player.IsEncumbered() || player.GetDoodadController() is not null
            || !PrivateArea.CheckAccess(transform.position, 0f, true, false)
            || VehicleUse.IsTowing(player) || Time.time < awaiting) return false;
        awaiting = Time.time + 3f; craft.RequestSeat(role, player); return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    internal void Boarded(bool granted)
    {
        // requested is true only if Interact ran within the last 3 seconds; awaiting is cleared
        // either way, so a second answer for the same press counts as unrequested.
        Player local = Player.m_localPlayer; bool requested = awaiting > 0f && Time.time <= awaiting; awaiting = 0f;
        if (!granted) { if (requested && local != null) local.Message(MessageHud.MessageType.Center, "Stop and close the coal hopper before boarding.", icon: null); return; }
        // A grant this client did not ask for, or that arrives when the player cannot sit, is
        // given back with ReleaseSeat. The limit is a squared distance: 15 means about 3.87 m.
        if (!requested || local == null || local.IsAttached() || (transform.position - local.transform.position).sqrMagnitude > 15f) { craft.ReleaseSeat(role); return; }
        occupant = local;
        occupant.AttachStart(anchor, craft.gameObject, true, false, true, "attach_chair", new(-1.13f, .22f, 0f));
        // Zeroing the timers lets the first input and the first heartbeat go out on the next
        // frame.
        occupant.StartDoodadControl(this); NativeAudio.Cue("sfx_build_hammer_wood", transform.position, .28f); nextSend = nextPulse = 0f;
        occupant.Message(MessageHud.MessageType.Center, Localization.instance.Localize(craft.Marine ? "Move forward or back to drive and left or right to steer. Hold $KEY_Run for full power. $KEY_Jump to leave." : role == 0 ? "$KEY_Jump to climb, $KEY_Crouch to descend. Move to fly and steer. Land before using $KEY_Use to exit." : "$KEY_Use to leave after landing."), icon: null);
    }
    public Component GetControlledComponent() => craft;
    public Vector3 GetPosition() => anchor.position;
    public bool IsValid() => craft != null && craft.Valid;
    /// <summary>
    /// Intentionally empty: input reaches the craft through the CaptureControls prefix instead.
    /// </summary>
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block) { }
    public void OnUseStop(Player player)
    {
        occupant = null;
        // The exit spot is set and the seat released before the player is detached, and detaching
        // happens only if the player is still on this anchor.
        if (IsValid()) { craft.SetExit(player, anchor); craft.ReleaseSeat(role); }
        if (player.GetAttachPoint() == anchor) { player.AttachStop(); NativeAudio.Cue("sfx_build_hammer_wood", transform.position, .16f); }
    }
    private void Update()
    {
        if (occupant == null || !IsValid()) return;
        // The player left the anchor, died or is teleporting: the seat is released, and doodad
        // control stops only if this station still holds it.
        if (occupant.GetAttachPoint() != anchor || occupant.IsDead() || occupant.IsTeleporting())
        { craft.ReleaseSeat(role); if (occupant.GetDoodadController() == (IDoodadController)this) occupant.StopDoodadControl(); occupant = null; return; }
        if (Time.time >= nextPulse) { nextPulse = Time.time + .8f; craft.SendHeartbeat(role); }
    }
    private void OnDestroy()
    {
        // Skipped during application quit, when no scene exists, or when the player's network view
        // is gone.
        Player vanished = occupant; if (vanished == null || quitting || ZNetScene.instance == null || vanished.GetComponent<ZNetView>()?.IsValid() != true) return;
        occupant = null;
        if (vanished.GetAttachPoint() == anchor) vanished.AttachStop();
        if (vanished.GetDoodadController() == (IDoodadController)this) vanished.StopDoodadControl();
    }

    /// <summary>
    /// Pilot seat only, sent at most about every 0.085 s. While input is blocked a zero vector is
    /// still sent. Example: holding Forward and Jump with the stick at rest sends (0, 1, 1).
    /// </summary>
    private void CapturePilotInput(Vector3 move, bool run)
    {
        if (role != 0 || !IsValid() || Time.time < nextSend) return;
        nextSend = Time.time + .085f;
        Vector3 requested = Vector3.zero;
        if (!VehicleUse.InputBlocked())
        {
            // The speedboat version reuses y as a throttle: 1 while run is held, else 0.
            if (craft.Marine) requested = new(move.x, run ? 1f : 0f, move.z);
            else
            {
                Vector2 stick = ZInput.GetJoyLeftStick();
                requested.x = stick.x + ButtonValue("Right") - ButtonValue("Left");
                requested.z = stick.y + ButtonValue("Forward") - ButtonValue("Backward");
                requested.y = ButtonValue("Jump", "JoyJump") - ButtonValue("Crouch", "JoyCrouch");
            }
        }
        craft.SendMotion(requested);
    }
    internal static int ButtonValue(string key, string pad = null) => ZInput.GetButton(key) || pad is not null && ZInput.GetButton(pad) ? 1 : 0;
    /// <summary>
    /// Lets OnDestroy leave players alone during shutdown.
    /// </summary>
    private void OnApplicationQuit() => quitting = true;
    internal static void Apply(Harmony harmony)
    {
        void Prefix(Type type, string target, string method)
        { harmony.Patch(AccessTools.Method(type, target), prefix: new HarmonyMethod(typeof(GyrocopterStation), method) { priority = Priority.First }); }
        Prefix(typeof(Player), nameof(Player.SetControls), nameof(CaptureControls));
        Prefix(typeof(Player), nameof(Player.StopDoodadControl), nameof(ExitOnlyAtRest));
        Prefix(typeof(Player), nameof(Player.Interact), nameof(UseToExit));
        Prefix(typeof(Player), nameof(Player.CheckCanRemovePiece), nameof(ProtectOccupiedCraft));
        Prefix(typeof(Container), nameof(Container.Interact), nameof(OpenHopperOnGround));
        Prefix(typeof(Container), "RPC_RequestOpen", nameof(KeepHopperClosedWhileFlying));
    }
    /// <summary>
    /// For the local player seated at a station, the movement is forwarded to the craft first, and
    /// then every control is cleared so the character itself neither moves nor attacks. On the
    /// speedboat, jump leaves the seat instead.
    /// </summary>
    private static void CaptureControls(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold, ref bool jump, ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
    {
        if (__instance != Player.m_localPlayer || __instance.GetDoodadController() is not GyrocopterStation station) return;
        if (station.craft.Marine && jump && !VehicleUse.InputBlocked()) __instance.StopDoodadControl();
        else station.CapturePilotInput(movedir, run);
        movedir = Vector3.zero; attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = jump = crouch = run = autoRun = dodge = false;
    }
    /// <summary>
    /// Returning false skips StopDoodadControl. Leaving is allowed when the player is not properly
    /// seated, is dead or teleporting, is on the speedboat, or the craft is landed and not burning.
    /// Otherwise a message is shown at most every 1.5 s.
    /// </summary>
    private static bool ExitOnlyAtRest(Player __instance)
    {
        if (__instance.GetDoodadController() is not GyrocopterStation station || !station.IsValid()
            || __instance.GetAttachPoint() != station.anchor || __instance.IsDead() || __instance.IsTeleporting()
            || station.craft.Marine || station.craft.IsLanded && !station.craft.IsBurning) return true;
        if (Time.time >= station.nextExitHint) { station.nextExitHint = Time.time + 1.5f; __instance.Message(MessageHud.MessageType.Center, "Land the gyrocopter before getting out.", icon: null); }
        return false;
    }
    /// <summary>
    /// While seated, Player.Interact is always skipped; a single press calls StopDoodadControl,
    /// which then passes through ExitOnlyAtRest.
    /// </summary>
    private static bool UseToExit(Player __instance, bool hold)
    {
        if (__instance != Player.m_localPlayer || __instance.GetDoodadController() is not GyrocopterStation) return true;
        if (!hold && !VehicleUse.InputBlocked()) __instance.StopDoodadControl(); return false;
    }
    /// <summary>
    /// Removal goes ahead only for a Gyrocopter piece that is unoccupied and landed; otherwise the
    /// check returns false.
    /// </summary>
    private static bool ProtectOccupiedCraft(Piece piece, ref bool __result)
    {
        if (piece == null || piece.GetComponent<Gyrocopter>() is not Gyrocopter craft || !craft.Occupied && craft.IsLanded) return true;
        __result = false; return false;
    }
    /// <summary>
    /// Containers not tied to a Gyrocopter, or tied to one that CanFuel, open as usual.
    /// </summary>
    private static bool OpenHopperOnGround(Container __instance, Humanoid character, bool hold, ref bool __result)
    {
        ZNetView root = __instance.m_rootObjectOverride;
        if (root == null || root.GetComponent<Gyrocopter>() is not Gyrocopter craft || craft.CanFuel) return true;
        if (!hold) character.Message(MessageHud.MessageType.Center, craft.Marine ? "Stop before opening the coal hopper." : "Land before opening the coal hopper.", icon: null);
        __result = false; return false;
    }
    private static bool KeepHopperClosedWhileFlying(Container __instance, long uid)
    {
        ZNetView root = __instance.m_rootObjectOverride;
        if (root == null || root.GetComponent<Gyrocopter>() is not Gyrocopter craft || craft.CanFuel) return true;
        // Only the owner replies, sending a false open response so the requesting peer gets a
        // refusal.
        if (root.IsValid() && root.IsOwner()) root.InvokeRPC(uid, "RPC_OpenResponse", false);
        return false;
    }
}
