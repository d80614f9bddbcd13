/*
 * Runs a coal-burning seated craft that flies as a gyrocopter, or floats and drives as a boat when
 * marine is set, and simulates it only on the network owner. Clients ask for seats, send
 * heartbeats and pilot input over RPCs, and the owner checks each one against the rider ZDOIDs
 * stored in the shared ZDO. Each FixedUpdate, the owner times out silent seats, burns coal from
 * the hopper and sets the rigidbody's rotation and velocity. It then writes fuel, lit, landed,
 * rudder and engine-load values to the ZDO, so other peers read them through the properties.
 * Update runs on every peer and drives the flame, motor sound and rotor spin from those values. A
 * seat is granted only while the craft is landed, unlit and the hopper is closed, and the engine
 * does not run while the hopper is open.
 */
using UnityEngine;

namespace Solrenia.AlriRio
{
    /// <summary>
    /// What a furnace mounted on a vehicle reads from the vehicle's engine.
    /// </summary>
    internal interface IFurnacePower
    {
        bool IsBurning { get; }
        bool Occupied { get; }
        bool HasFuel { get; }
        bool Marine { get; }
        /// <summary>
        /// The implementation reports 0 when not burning, and otherwise a value from 0 to 1 in
        /// steps of 0.05.
        /// </summary>
        float EngineLoad { get; }
    }

    // A seated operator can drive or refuel a small craft; never both at once.
    public sealed class Gyrocopter : MonoBehaviour, IFurnacePower
    {
        [SerializeField] private GyrocopterStation pilot, passenger;
        [SerializeField] private Container hopper;
        [SerializeField] private Transform rotor;
        [SerializeField] private GameObject flame;
        [SerializeField] private AudioSource motorAudio;
        [SerializeField] private bool marine;

        private ZNetView view;
        private Rigidbody body;
        private SpeedboatDrive boatDrive;
        /// <summary>
        /// Time of the last heartbeat or pilot input for each seat, indexed like Seats. Only the
        /// owner uses it, to free seats that have gone silent.
        /// </summary>
        private readonly float[] lastPulse = new float[2];
        /// <summary>
        /// Reused hit buffer for RaycastNonAlloc, so any hits past the twelfth are ignored.
        /// </summary>
        private readonly RaycastHit[] groundHits = new RaycastHit[12];
        private int groundMask;
        /// <summary>
        /// lastMotion is set to -100 to mean no recent pilot input. nextFuelWrite limits how often
        /// fuel is written to the ZDO.
        /// </summary>
        private float lastMotion, nextFuelWrite;
        private float fuel, spin, rotorSpeed, nextFuelHint, nextRudderWrite, engineLoad;
        private Vector3 input;
        /// <summary>
        /// wasOwner is cleared whenever this peer stops simulating, so the next owned FixedUpdate
        /// reloads fuel, lit and landed from the ZDO.
        /// </summary>
        private bool wasOwner, burning, landed = true;

        /// <summary>
        /// One Coal lasts 60 seconds of burning. Pilot input older than 0.8 s counts as no input,
        /// and a seat with no pulse for 8 s is freed.
        /// </summary>
        private const float SecondsPerCoal = 60f, PilotTimeout = 0.8f, SeatTimeout = 8f;

        private const string JoinRpc = "gunnr_gyro_join", JoinReply = "gunnr_gyro_seat_reply";
        private const string LeaveRpc = "gunnr_gyro_leave", PulseRpc = "gunnr_gyro_seat_pulse";
        private const string MotionRpc = "gunnr_gyro_input", DryEngineRpc = "gunnr_vehicle_no_coal";
        private const string FuelKey = "gunnr.gyro.fuel", LitKey = "gunnr.gyro.burning", LandedKey = "gunnr.gyro.landed";
        private const string RudderKey = "gunnr.boat.rudder", EngineLoadKey = "gunnr.vehicle.engine.load";
        /// <summary>
        /// Index 0 is the pilot seat and index 1 the passenger seat. IsSeat guards every lookup
        /// into this array.
        /// </summary>
        private static readonly string[] Seats = { "gunnr.gyro.pilot", "gunnr.gyro.passenger" };
        /// <summary>
        /// Writes the player's private detach offset, which SetExit uses to place a dismounting
        /// rider.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<Player, Vector3> DetachOffset =
            HarmonyLib.AccessTools.FieldRefAccess<Player, Vector3>("m_detachOffset");

        internal bool Valid => view != null && view.IsValid();
        /// <summary>
        /// The owner reads its own fields, while other peers read the ZDO, which defaults to landed
        /// and not lit.
        /// </summary>
        internal bool IsLanded => Valid && (view.IsOwner() ? landed : view.GetZDO().GetBool(LandedKey, true));
        internal bool IsBurning => Valid && (view.IsOwner() ? burning : view.GetZDO().GetBool(LitKey, false));
        /// <summary>
        /// The owner trusts its local fuel only after its first owned tick has loaded it
        /// (wasOwner). Before that, the local field is still 0, so the ZDO value is used.
        /// </summary>
        internal bool HasFuel => Valid && (view.IsOwner() && wasOwner ? fuel : view.GetZDO().GetFloat(FuelKey, 0f)) > 0f;
        internal float EngineLoad => IsBurning ? (view.IsOwner() ? engineLoad : view.GetZDO().GetFloat(EngineLoadKey, 0f)) : 0f;
        internal bool CanFuel => Valid && IsLanded && !IsBurning;
        internal bool Occupied => !Rider(0).IsNone() || !Rider(1).IsNone();
        internal bool Marine => marine;
        internal float Rudder => marine && Valid
            ? (view.IsOwner() ? boatDrive.Rudder : view.GetZDO().GetFloat(RudderKey, 0f))
            : 0f;

        bool IFurnacePower.IsBurning => IsBurning;
        bool IFurnacePower.Occupied => Occupied;
        bool IFurnacePower.HasFuel => HasFuel;
        bool IFurnacePower.Marine => Marine;
        float IFurnacePower.EngineLoad => EngineLoad;

        /// <summary>
        /// Awake creates the boat drive only if marine is already true when it runs.
        /// </summary>
        internal void Configure(GyrocopterStation first, GyrocopterStation second, Container store, Transform blades, GameObject fire, bool onWater = false)
        {
            pilot = first; passenger = second; hopper = store; rotor = blades; flame = fire; marine = onWater;
        }

        private void Awake()
        {
            view = GetComponent<ZNetView>();
            body = GetComponent<Rigidbody>();
            if (marine) boatDrive = new SpeedboatDrive();
            // Layers hit by the hull ground probes and by the exit-space capsule check.
            groundMask = LayerMask.GetMask("terrain", "piece", "Default", "static_solid", "Default_small", "vehicle");
            // RPCs are registered only on a valid view, so nothing is received before the ZDO
            // exists.
            if (!Valid) return;
            view.Register<int, ZDOID>(JoinRpc, Board);
            view.Register<int, ZDOID, bool>(JoinReply, SeatReply);
            view.Register<int>(LeaveRpc, Release);
            view.Register<int>(PulseRpc, Heartbeat);
            view.Register<Vector3>(MotionRpc, Motion);
            view.Register(DryEngineRpc, DryEngine);
        }

        /// <summary>
        /// Returns None for an invalid view or for any seat index other than 0 or 1.
        /// </summary>
        internal ZDOID Rider(int seat) => Valid && IsSeat(seat) ? view.GetZDO().GetZDOID(Seats[seat]) : ZDOID.None;
        internal void SetMotorAudio(AudioSource audio) { motorAudio = audio; }

        internal void RequestSeat(int seat, Player player)
        {
            view.InvokeRPC(JoinRpc, seat, player.GetZDOID());
        }

        internal void ReleaseSeat(int seat) => view.InvokeRPC(LeaveRpc, seat);
        internal void SendHeartbeat(int seat) => view.InvokeRPC(PulseRpc, seat);
        internal void SendMotion(Vector3 command) => view.InvokeRPC(MotionRpc, command);

        private static bool IsSeat(int seat) { return seat == 0 || seat == 1; }
        private GyrocopterStation Station(int seat) { return seat == 0 ? pilot : passenger; }

        private void Board(long sender, int seat, ZDOID actor)
        {
            // Only the owner decides seating, so two peers can't each grant the same seat.
            if (!view.IsOwner() || !IsSeat(seat) || Station(seat) == null || actor.IsNone()) return;
            ZDO actorZdo = ZDOMan.instance.GetZDO(actor);
            // The sender must own the actor's ZDO and that ZDO must be a Player prefab, so a peer
            // can seat only its own character.
            if (actorZdo == null || actorZdo.GetOwner() != sender || actorZdo.GetPrefab() != "Player".GetStableHashCode()) return;
            ZDOID current = Rider(seat);
            // A seat is granted if it is free or already held by this actor, and the actor is not
            // in the other seat. The craft must be landed and unlit, the hopper closed, and the
            // actor within 3.15 m of the station (squared limit about 9.92).
            bool allowed = (current.IsNone() || current == actor) && Rider(1 - seat) != actor &&
                           landed && !burning && !hopper.IsInUse() &&
                           (actorZdo.GetPosition() - Station(seat).transform.position).sqrMagnitude <= 3.15f * 3.15f;
            if (allowed) { view.GetZDO().Set(Seats[seat], actor); lastPulse[seat] = Time.time; }
            // A reply is always sent back to the sender only, carrying the verdict.
            view.InvokeRPC(sender, JoinReply, seat, actor, allowed);
        }

        private void SeatReply(long sender, int seat, ZDOID player, bool allowed)
        {
            // Replies not sent by the current owner, or meant for a different local player, are
            // ignored.
            if (!IsSeat(seat) || sender != view.GetZDO().GetOwner() || Player.m_localPlayer?.GetZDOID() != player) return;
            Station(seat)?.Boarded(allowed);
        }

        /// <summary>
        /// Owner-side check that the sender owns the character in that seat. It gates the leave,
        /// heartbeat and motion RPCs.
        /// </summary>
        private bool OwnsRider(long sender, int seat)
        {
            if (!view.IsOwner() || !IsSeat(seat)) return false;
            var actor = Rider(seat);
            return !actor.IsNone() && ZDOMan.instance.GetZDO(actor)?.GetOwner() == sender;
        }

        private void Release(long sender, int seat) { if (OwnsRider(sender, seat)) ClearSeat(seat); }
        private void ClearSeat(int seat)
        {
            view.GetZDO().Set(Seats[seat], ZDOID.None);
            // Clearing the pilot zeroes input and backdates lastMotion, so the craft stops being
            // driven on the next tick.
            if (seat == 0) { input = Vector3.zero; lastMotion = -100f; }
        }
        private void Heartbeat(long sender, int seat) { if (OwnsRider(sender, seat)) lastPulse[seat] = Time.time; }
        private void Motion(long sender, Vector3 control)
        {
            // Only the pilot's peer may steer. Input containing NaN or infinite values is dropped.
            if (!OwnsRider(sender, 0) || !IsFinite(control.x) || !IsFinite(control.y) || !IsFinite(control.z)) return;
            input = new Vector3(Mathf.Clamp(control.x, -1f, 1f), Mathf.Clamp(control.y, -1f, 1f),
                Mathf.Clamp(control.z, -1f, 1f));
            // Pilot input also counts as the pilot seat's heartbeat.
            lastPulse[0] = lastMotion = Time.time;
        }
        private static bool IsFinite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }

        private void FixedUpdate()
        {
            // Non-owners and kinematic bodies skip simulation and clear wasOwner, so state is
            // reloaded if ownership returns.
            if (!Valid || !view.IsOwner() || body.isKinematic || ZoneSystem.instance == null) { wasOwner = false; return; }
            float now = Time.time;
            // First owned tick: load the shared state, stay lit only if fuel remains, and reset
            // pulses to now so riders aren't timed out right after an ownership change.
            if (!wasOwner)
            {
                ZDO zdo = view.GetZDO();
                fuel = zdo.GetFloat(FuelKey, 0f);
                burning = zdo.GetBool(LitKey, false) && fuel > 0f;
                landed = zdo.GetBool(LandedKey, true);
                lastPulse[0] = lastPulse[1] = now;
                lastMotion = -100f;
                input = Vector3.zero;
                wasOwner = true;
            }
            for (int i = 0; i < Seats.Length; ++i) if (!Rider(i).IsNone() && now - lastPulse[i] > SeatTimeout) ClearSeat(i);
            // Driven requires a pilot whose input arrived within the last 0.8 s.
            bool driven = !Rider(0).IsNone() && now - lastMotion <= PilotTimeout;
            Vector3 command = driven ? input : Vector3.zero;

            if (marine) { MoveOnWater(driven, command, now); return; }

            Vector3 velocity = body.linearVelocity;
            float water = ZoneSystem.instance.m_waterLevel;
            bool ground = GroundNearHull();
            // Floating means no ground under the hull and the body is no more than 0.18 above
            // water level.
            bool floating = !ground && body.position.y <= water + 0.18f;
            bool resting = (ground || floating) && Mathf.Abs(velocity.y) < 1.55f;
            // Landed means resting (vertical speed under 1.55) with horizontal speed under 1.2.
            // For example, velocity (1, 0, 0.5) gives 1.25 < 1.44, so the craft counts as landed.
            landed = resting && velocity.x * velocity.x + velocity.z * velocity.z < 1.2f * 1.2f;
            // A lit engine stays on while input is fresh. Starting it needs climb input above 0.2.
            bool requested = driven && !hopper.IsInUse() && (burning || command.y > 0.2f);
            // A resting craft shuts off unless climb input is at least 0.15, so a parked craft
            // with idle controls doesn't burn coal.
            if (resting && command.y < 0.15f) requested = false;
            BurnCoal(requested, now);
            // Load is 0.27 plus the largest of 0.56·|forward|, 0.38·|turn|, and 0.73·climb or
            // 0.31·descent. Full climb gives 1.0; full forward gives 0.83, which SetEngineLoad
            // rounds to 0.85.
            SetEngineLoad(0.27f + Mathf.Max(Mathf.Abs(command.z) * 0.56f,
                Mathf.Max(Mathf.Abs(command.x) * 0.38f, command.y >= 0f ? command.y * 0.73f : -command.y * 0.31f)));
            if (requested && !burning) WarnNoFuel(now);

            // Turns at up to 76 degrees per second, and only while lit.
            float yaw = body.rotation.eulerAngles.y + (burning ? command.x * 76f * Time.fixedDeltaTime : 0f);
            Quaternion rotation = Quaternion.Euler(0f, yaw, 0f);
            body.MoveRotation(rotation);
            // Target ground speed is 14 forward or 5.4 in reverse at full input.
            Vector3 flight = burning
                ? rotation * Vector3.forward * (command.z >= 0f ? command.z * 14f : command.z * 5.4f)
                : Vector3.zero;
            // Water counts as the floor for the altitude ceiling.
            float groundHeight = Mathf.Max(water, ZoneSystem.instance.GetGroundHeight(body.position));
            // Lit: climb at up to 4.8 or descend at 3.7. Unlit and floating: spring toward 0.13
            // above water, clamped to -0.35..1.8. On ground: press down gently. Otherwise: fall at
            // 3.4.
            float vertical = burning
                ? command.y * (command.y >= 0f ? 4.8f : 3.7f)
                : floating ? Mathf.Clamp((water + 0.13f - body.position.y) * 3.7f, -0.35f, 1.8f)
                : ground ? -0.32f : -3.4f;
            // Climbing stops 58 m above the ground or water below.
            if (burning && vertical > 0f && body.position.y > groundHeight + 58f) vertical = 0f;
            Vector3 target = flight + Vector3.up * vertical;
            // Velocity moves toward the target by at most 15 per second² when lit or 9 when unlit,
            // which smooths every change.
            body.linearVelocity = Vector3.MoveTowards(velocity, target,
                (burning ? 15f : 9f) * Time.fixedDeltaTime);
        }

        private void MoveOnWater(bool driven, Vector3 command, float now)
        {
            float delta = Time.fixedDeltaTime;
            bool floating = boatDrive.Float(body, delta);
            // On water, landed just means horizontal speed under 1.5. This is what allows boarding
            // and refuelling.
            landed = Vector3.ProjectOnPlane(body.linearVelocity, Vector3.up).sqrMagnitude < 1.5f * 1.5f;
            bool requested = driven && floating && !hopper.IsInUse() && SpeedboatDrive.WantsPower(command);
            BurnCoal(requested, now);
            // Load is 1 for forward plus climb input, 0.58 for forward alone, 0.43 for reverse,
            // and 0.25 otherwise.
            SetEngineLoad(command.z > 0.5f ? (command.y > 0.5f ? 1f : 0.58f) : command.z < -0.5f ? 0.43f : 0.25f);
            if (requested && !burning) WarnNoFuel(now);
            boatDrive.Move(body, !Rider(0).IsNone(), floating, burning, command, delta);
            // The rudder is written at most every 0.1 s, and only when it moved by more than
            // 0.014.
            if (now >= nextRudderWrite)
            {
                nextRudderWrite = now + 0.1f;
                ZDO zdo = view.GetZDO();
                if (Mathf.Abs(boatDrive.Rudder - zdo.GetFloat(RudderKey, 0f)) > 0.014f)
                    zdo.Set(RudderKey, boatDrive.Rudder);
            }
        }

        private void SetEngineLoad(float load)
        {
            // Load is quantised to 0.05 steps and is 0 when unlit. The ZDO is written only when it
            // changes by more than 0.01.
            engineLoad = burning ? Mathf.Round(Mathf.Clamp01(load) * 20f) * 0.05f : 0f;
            ZDO zdo = view.GetZDO();
            if (Mathf.Abs(zdo.GetFloat(EngineLoadKey, 0f) - engineLoad) > 0.01f)
                zdo.Set(EngineLoadKey, engineLoad);
        }
        private void WarnNoFuel(float now)
        {
            // Warns at most once every 3 s, and only the pilot's own peer is told.
            if (now < nextFuelHint) return;
            ZDO pilotZdo = ZDOMan.instance.GetZDO(Rider(0));
            if (pilotZdo == null) return;
            nextFuelHint = now + 3f;
            view.InvokeRPC(pilotZdo.GetOwner(), DryEngineRpc);
        }

        private void DryEngine(long sender)
        {
            Player player = Player.m_localPlayer;
            // The message shows only on the pilot's client, and only when the current owner sent
            // it.
            if (sender != view.GetZDO().GetOwner() || player == null || Rider(0) != player.GetZDOID()) return;
            player.Message(MessageHud.MessageType.Center,
                marine ? "Put Coal in the stern hopper." : "Put Coal in the gyrocopter hopper.");
            NativeAudio.Cue("sfx_grapplinghook_reload", transform.position, 0.24f);
        }

        private void BurnCoal(bool requested, float now)
        {
            // Takes one Coal from the hopper only when power is wanted and the tank is empty,
            // giving 60 s of burn. Resetting nextFuelWrite pushes the new fuel value out at once.
            if (requested && fuel <= 0f)
            {
                Inventory inventory = hopper.GetInventory();
                ItemDrop.ItemData coal = inventory.GetItem("Coal", -1, true);
                if (coal != null && inventory.RemoveItem(coal, 1))
                {
                    fuel = SecondsPerCoal;
                    nextFuelWrite = 0f;
                }
            }
            burning = requested && fuel > 0f;
            // Fuel drains by one physics step per tick while lit, so one Coal covers 60 s of
            // burning time.
            if (burning) fuel = Mathf.Max(0f, fuel - Time.fixedDeltaTime);
            SaveFlightStatus(now);
        }

        private void SaveFlightStatus(float now)
        {
            ZDO zdo = view.GetZDO();
            // A change in lit state forces a fuel write the same tick. Otherwise fuel is written
            // at most every 0.25 s.
            if (zdo.GetBool(LitKey, false) != burning) { zdo.Set(LitKey, burning); nextFuelWrite = 0f; }
            if (now >= nextFuelWrite) { nextFuelWrite = now + 0.25f; zdo.Set(FuelKey, fuel); }
            if (zdo.GetBool(LandedKey, true) != landed) zdo.Set(LandedKey, landed);
        }

        private bool GroundNearHull()
        {
            // Probes 0.78 m down from 0.4 above the body, first at the centre and then at four
            // corners 0.51 m to the side and 0.89 m fore and aft.
            Vector3 origin = body.position + Vector3.up * 0.4f;
            if (TrySurface(origin, 0.78f, out _)) return true;
            Vector3 sideways = transform.right * 0.51f, ahead = transform.forward * 0.89f;
            return TrySurface(origin - sideways + ahead, 0.78f, out _) ||
                   TrySurface(origin + sideways + ahead, 0.78f, out _) ||
                   TrySurface(origin - sideways - ahead, 0.78f, out _) ||
                   TrySurface(origin + sideways - ahead, 0.78f, out _);
        }

        private bool TrySurface(Vector3 origin, float length, out RaycastHit surface)
        {
            surface = default;
            // Starting just past the ray length lets any hit within range count. The loop keeps
            // the nearest hit whose normal y is at least 0.4 (a slope up to about 66°) and which
            // isn't one of this craft's own colliders.
            float nearest = length + 0.01f;
            int hits = Physics.RaycastNonAlloc(origin, Vector3.down, groundHits, length, groundMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; ++i)
            {
                RaycastHit hit = groundHits[i];
                if (hit.distance >= nearest || hit.normal.y < 0.4f || hit.collider.transform.IsChildOf(transform)) continue;
                nearest = hit.distance;
                surface = hit;
            }
            return surface.collider != null;
        }

        // Player offset is local to this craft and therefore remains above moving ground.
        internal void SetExit(Player player, Transform anchor)
        {
            Vector3 sideways = transform.right;
            // Tries the left side and then the right, 1.25 m from the anchor, casting 3.1 m down
            // from 1 m above. The first spot whose capsule (radius 0.24, 0.32 to 1.37 up) is clear
            // is used; if neither is clear, the offset is left unchanged.
            for (int side = -1; side <= 1; side += 2)
            {
                Vector3 column = anchor.position + sideways * (1.25f * side);
                if (!TrySurface(column + Vector3.up, 3.1f, out RaycastHit surface)) continue;
                Vector3 point = surface.point + Vector3.up * 0.06f;
                if (Physics.CheckCapsule(point + Vector3.up * 0.32f, point + Vector3.up * 1.37f, 0.24f,
                        groundMask, QueryTriggerInteraction.Ignore)) continue;
                DetachOffset(player) = anchor.InverseTransformPoint(point);
                return;
            }
        }

        private void Update()
        {
            // Runs on every peer and uses the network-aware properties, so visuals follow the
            // owner's state.
            if (!Valid) return;
            bool lit = IsBurning;
            if (flame.activeSelf != lit)
            {
                flame.SetActive(lit);
                if (lit) NativeAudio.Cue("sfx_build_hammer_metal", flame.transform.position, marine ? 0.29f : 0.15f);
            }
            float load = EngineLoad;
            if (motorAudio != null)
            {
                // Volume runs from 0.13 to 0.5 with load while lit, and holds at 0.08 while
                // occupied and fuelled but unlit. Otherwise it fades to 0, and the sound is then
                // stopped.
                float target = lit ? Mathf.Lerp(0.13f, 0.5f, load) : Occupied && HasFuel ? 0.08f : 0f;
                if (target > 0f && !motorAudio.isPlaying) motorAudio.Play();
                motorAudio.volume = Mathf.MoveTowards(motorAudio.volume, target, Time.deltaTime * 1.65f);
                motorAudio.pitch = Mathf.MoveTowards(motorAudio.pitch, lit ? Mathf.Lerp(0.8f, 1.27f, load) : 0.75f,
                    Time.deltaTime * 2.4f);
                if (motorAudio.isPlaying && motorAudio.volume == 0f) motorAudio.Stop();
            }
            if (rotor == null) return;
            // Rotor speed is 680 to 1080 degrees per second while lit, 275 while unlit and
            // airborne (windmilling), and 0 when landed. It changes by at most 580 per second².
            float wanted = lit ? Mathf.Lerp(680f, 1080f, load) : IsLanded ? 0f : 275f;
            rotorSpeed = Mathf.MoveTowards(rotorSpeed, wanted, 580f * Time.deltaTime);
            spin = Mathf.Repeat(spin + rotorSpeed * Time.deltaTime, 360f);
            rotor.localRotation = Quaternion.Euler(0f, spin, 0f);
            if (flame.TryGetComponent(out AudioSource torch))
            {
                torch.pitch = Mathf.MoveTowards(torch.pitch, Mathf.Lerp(0.83f, 1.12f, load), Time.deltaTime * 1.9f);
                torch.volume = Mathf.MoveTowards(torch.volume, Mathf.Lerp(0.02f, 0.06f, load), Time.deltaTime * 0.23f);
            }
        }
    }
}
