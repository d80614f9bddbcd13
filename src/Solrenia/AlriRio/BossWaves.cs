/*
 * Attaches wave logic to bosses whose prefab names appear in the plan table and tags the enemies
 * it spawns. A Character.Awake postfix adds BossWaves to such bosses, or BossWaveEnemy to any
 * character whose ZDO names a reinforcement boss. A CharacterDrop.OnDeath prefix suppresses loot
 * for those tagged enemies. Every half second the owner of the boss ZDO runs UpdateWaves, which
 * keeps the fight time, wave time, warning and counter on the boss ZDO in world milliseconds, so a
 * new owner continues the same schedule. BossRetreat resets these keys, and BossWaveEnemy compares
 * retreat generations to remove stale reinforcements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Solrenia.AlriRio;

/// <summary>
/// Recurring reinforcement waves of local enemies during boss fights, with an optional warning before each wave and a cap on living reinforcements.
/// </summary>
internal sealed class BossWaves : MonoBehaviour
{
    /// <summary>
    /// These keys live on the boss ZDO: the last active fight time, the next wave time, the wave
    /// time already warned about, the wave counter and the retreat generation. All times are world
    /// milliseconds from Now.
    /// </summary>
    internal const string LastFight = "gunnr.boss.last_fight";
    internal const string NextWave = "gunnr.boss.next_wave";
    internal const string WaveWarning = "gunnr.boss.wave_warning";
    internal const string WaveNumber = "gunnr.boss.wave_number";
    internal const string RetreatGeneration = "gunnr.boss.retreat_generation";
    /// <summary>
    /// These keys are written on each spawned enemy: the owning boss ID and the boss's retreat
    /// generation at spawn time.
    /// </summary>
    internal const string ReinforcementBoss = "gunnr.boss.reinforcement";
    internal const string ReinforcementGeneration = "gunnr.boss.reinforcement_generation";
    // Marks reinforcements of the multi-phase northern encounter, which may outlive the phase that summoned them.
    internal const string ReinforcementPhase = "gunnr.boss.reinforcement_phase";
    // A spent summon cannot borrow a new active phase miles away.
    internal const string ReinforcementAnchor = "gunnr.boss.reinforcement_anchor";
    /// <summary>
    /// Radius in metres used both for counting fighters and for accepting spawn points around the
    /// boss.
    /// </summary>
    private const float FightRadius = 105f;
    /// <summary>
    /// Milliseconds without a refresh of LastFight after which a fight counts as over.
    /// BossWaveEnemy uses the same limit.
    /// </summary>
    internal const long FightGrace = 18000L;
    // The existing fight message gives the opening group room before the next round.
    private const long OpeningDelay = 10000L;
    /// <summary>
    /// A plan holds the base wave size, the cap on living reinforcements, and enemy prefab names
    /// used in rotation. The shared instances let the three phase prefabs be recognised by
    /// reference equality with North.
    /// </summary>
    private static readonly Plan North = new(8, 22, "JotunWarrior", "JotunWarrior", "Skeleton_DeepNorth", "JotunWitch", "JotunWarriorDualWield", "Elaking");
    private static readonly Plan Mistlands = new(7, 18, "Seeker", "SeekerBrood", "Seeker", "Tick", "SeekerBrute");
    private static readonly Dictionary<string, Plan> Plans = new()
    {
        ["Eikthyr"] = new(4, 11, "Greyling", "Neck", "Greyling", "Boar"),
        ["gd_king"] = new(5, 14, "Greydwarf", "Greydwarf", "Greydwarf_Shaman", "Greydwarf_Elite", "Greydwarf"),
        ["Bonemass"] = new(6, 16, "Draugr", "Blob", "Draugr", "Draugr_Elite", "BlobElite"),
        ["Dragon"] = new(6, 16, "Wolf", "Hatchling", "Wolf", "Fenring", "Hatchling"),
        ["GoblinKing"] = new(7, 18, "Goblin", "Deathsquito", "Goblin", "GoblinShaman", "GoblinBrute"),
        ["SeekerQueen"] = Mistlands,
        ["Hive"] = Mistlands,
        ["TheHive"] = Mistlands,
        ["Fader"] = new(8, 22, "Charred_Melee", "Charred_Archer", "Charred_Twitcher", "Charred_Melee", "Asksvin"),
        ["FrozenKing"] = North,
        ["FrozenKing_p2"] = North,
        ["FrozenKing_p3"] = North,
    };
    /// <summary>
    /// Stable hashes of the table keys, matched against ZDO prefab hashes by IsBossPrefab.
    /// </summary>
    private static readonly HashSet<int> PrefabHashes = [.. Plans.Keys.Select(StringExtensionMethods.GetStableHashCode)];

    private sealed class Plan(int wave, int capacity, params string[] enemies)
    {
        internal readonly int Wave = wave;
        internal readonly int Capacity = capacity;
        internal readonly string[] Enemies = enemies;
    }

    private static ConfigEntry<bool> wavesEnabled;
    private static ConfigEntry<int> interval;
    private static ConfigEntry<int> warningSeconds;
    /// <summary>
    /// Refilled by each UpdateWaves call. SpawnWave relies on it holding at least one fighter from
    /// that same call.
    /// </summary>
    private readonly List<Player> fighters = [];
    private Character boss;
    private ZNetView view;
    private Plan plan;
    private int terrainMask;
    private float nextCheck;
    /// <summary>
    /// Wave time of the last warning shown on this client, so each warning appears only once.
    /// </summary>
    private long shownWarning;

    internal static void Apply(Harmony harmony, ConfigFile config)
    {
        wavesEnabled = config.Bind("Bosses", "Reinforcements", LegacyGunnrConfig.Default("Bosses", "Reinforcements", true), "Send recurring groups of local enemies into active boss fights.");
        interval = config.Bind("Bosses", "WaveIntervalSeconds", LegacyGunnrConfig.Default("Bosses", "WaveIntervalSeconds", 28),
            new ConfigDescription("Seconds between reinforcement waves.", new AcceptableValueRange<int>(12, 90)));
        warningSeconds = config.Bind("Bosses", "WaveWarningSeconds", 5,
            new ConfigDescription("Seconds of warning before a reinforcement wave. Zero disables the warning.", new AcceptableValueRange<int>(0, 10)));
        harmony.Patch(AccessTools.Method(typeof(Character), "Awake"), postfix: new HarmonyMethod(typeof(BossWaves), nameof(Attach)));
        harmony.Patch(AccessTools.Method(typeof(CharacterDrop), "OnDeath"), prefix: new HarmonyMethod(typeof(BossWaves), nameof(AllowDrops)));
        BossRetreat.Apply(harmony, config);
    }

    // Kept beside its private table because Harmony's retreat patch has no ownership of boss plans.
    internal static bool IsBossPrefab(int hash) => PrefabHashes.Contains(hash);

    // Fight progress belongs to the world instead of one sleep-dependent instance.
    internal static long Now => (long)(ZNet.instance.GetTimeSeconds() * 1000);

    private static void Attach(Character __instance)
    {
        // AddComponent runs Awake before plan is assigned, so Update treats a null plan as not
        // ready.
        if (__instance.IsBoss() && Plans.TryGetValue(Utils.GetPrefabName(__instance.gameObject), out Plan managed))
        {
            __instance.gameObject.AddComponent<BossWaves>().plan = managed;
            return;
        }
        // Only imported reinforcements keep loot disabled. Normal enemies retain every vanilla death-drop path.
        if (__instance.GetComponent<ZNetView>()?.GetZDO()?.GetZDOID(ReinforcementBoss) is { } boss && !boss.IsNone())
            __instance.gameObject.AddComponent<BossWaveEnemy>();
    }

    private static bool AllowDrops(CharacterDrop __instance)
    {
        var view = __instance.GetComponent<ZNetView>();
        // Returning false skips the original drop method. Drops proceed when there is no view, no
        // ZDO, or no reinforcement boss ID.
        return view is null || view.GetZDO()?.GetZDOID(ReinforcementBoss).IsNone() != false;
    }

    private void Awake()
    {
        boss = GetComponent<Character>();
        view = GetComponent<ZNetView>();
        // Spawn points are ground-tested and clearance-tested against terrain, static geometry and
        // build pieces.
        terrainMask = LayerMask.GetMask("terrain", "Default", "static_solid", "Default_small", "piece");
    }

    private void Update()
    {
        if (Time.time < nextCheck) return;
        nextCheck = Time.time + 0.5f;
        if (plan is null || view is null || !view.IsValid() || boss.IsDead() || boss.GetHealth() <= 0f || ZNet.instance == null || ZoneSystem.instance == null)
            return;
        var state = view.GetZDO();
        long now = Now;
        // Only the owner schedules and spawns waves; every client near the boss shows the warning.
        bool leadsEncounter = LeadsEncounter();
        if (view.IsOwner())
        {
            if (leadsEncounter && wavesEnabled.Value) UpdateWaves(state, now);
            else ClearWarning(state);
        }
        if (leadsEncounter) ShowWarning(state, now);
    }

    private void UpdateWaves(ZDO state, long now)
    {
        // Players far away or mid-teleport neither protect the boss nor count toward its warband.
        fighters.Clear();
        foreach (Player player in Player.GetAllPlayers())
            if (IsFighter(player))
                fighters.Add(player);
        // The && binds tighter than ||. The fight stops with no fighters, or when the boss is at
        // full health and its AI is not alerted.
        if (fighters.Count == 0 || boss.GetHealth() >= boss.GetMaxHealth() && !GetComponent<BaseAI>().IsAlerted())
        {
            // Withdrawal clears a pending warning.
            ClearWarning(state);
            return;
        }
        long last = state.GetLong(LastFight), next = state.GetLong(NextWave);
        // A 10-second opening timer avoids instant pile-on after a portal ritual. An 18-second gap starts a new fight.
        if (now - last > FightGrace || next == 0)
        {
            ClearWarning(state);
            // After a retreat, LastFight and NextWave are zero, so this branch sets the first wave
            // for now plus 10000.
            next = now + OpeningDelay;
            state.Set(NextWave, next);
        }

        // Refreshing every 4 seconds stays well inside the 18-second grace without writing the ZDO
        // on every half-second tick.
        if (now - last >= 4000L) state.Set(LastFight, now);
        long notice = warningSeconds.Value * 1000L;
        bool scheduled = state.GetLong(WaveWarning) == next;
        // Until a warning for this wave time is posted, the code wakes notice milliseconds early
        // to post one. For example, with notice 5000 and next 40000, it acts from 35000.
        if (now < (scheduled ? next : next - notice))
            return;
        // Each extra fighter, up to three, adds two enemies per wave and three to the cap on living reinforcements.
        int fightersBonus = Mathf.Min(fighters.Count - 1, 3);
        // Example: Eikthyr's plan (4, 11) with three fighters gives a bonus of 2, so the size is
        // min(8, 17 minus living reinforcements). With 12 alive that is 5, and with 17 or more it
        // is zero or less.
        int wave = Mathf.Min(plan.Wave + 2 * fightersBonus, plan.Capacity + 3 * fightersBonus - CountReinforcements(state.m_uid));
        // When there is room and warnings are on, only the warning is posted. The wave spawns on a
        // later tick once now reaches next.
        if (wave > 0 && !scheduled && notice > 0)
        {
            // Later high-speed loads cannot arrive before the advertised reaction time.
            next = Math.Max(next, now + notice);
            state.Set(NextWave, next);
            state.Set(WaveWarning, next);
            return;
        }
        if (now < next) return;
        ClearWarning(state);
        // The next wave is scheduled even when the cap leaves no room, so a full cap waits one
        // whole interval.
        state.Set(NextWave, now + interval.Value * 1000L);
        if (wave > 0) SpawnWave(state, wave);
    }

    private bool IsFighter(Player player) => player && !player.IsDead() && !player.IsTeleporting() && (player.transform.position - transform.position).sqrMagnitude < FightRadius * FightRadius;

    private void ShowWarning(ZDO state, long now)
    {
        long warning = state.GetLong(WaveWarning);
        // Shown only for a future wave time that still matches NextWave and has not been shown
        // here, and only when the local player is a fighter.
        if (warning <= now || warning == shownWarning || warning != state.GetLong(NextWave) || !MessageHud.instance || !IsFighter(Player.m_localPlayer)) return;
        shownWarning = warning;
        string name = Localization.instance.Localize(boss.m_name);
        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, $"{name}: reinforcements approaching!", 0, null);
    }

    internal static void ClearWarning(ZDO state)
    {
        // Writes only when a warning is set, which avoids needless ZDO changes.
        if (state.GetLong(WaveWarning) != 0) state.Set(WaveWarning, 0L);
    }

    private void SpawnWave(ZDO state, int count)
    {
        int number = state.GetInt(WaveNumber);
        int spawned = 0;
        for (int member = 0; member < count; member++)
        {
            // WaveNumber offsets the enemy choice so successive waves rotate through the list.
            // With five enemies and number 2, members 0 to 2 take indices 2, 3 and 4. Targets
            // cycle over the fighters in the same way.
            GameObject prefab = ZNetScene.instance.GetPrefab(plan.Enemies[(number + member) % plan.Enemies.Length]);
            Player target = fighters[member % fighters.Count];
            GameObject enemy;
            ZDO spawnedState;
            // A member whose prefab, spawn point or ZDO is missing is skipped, so a wave can come
            // up short of count.
            if (prefab == null || !TrySpawnPoint(target, out Vector3 point) || (spawnedState = (enemy = Instantiate(prefab, point, Quaternion.identity)).GetComponent<ZNetView>()?.GetZDO()) is null) continue;
            spawnedState.Set(ReinforcementBoss, state.m_uid);
            spawnedState.Set(ReinforcementGeneration, state.GetInt(RetreatGeneration, 0));
            // Phase-tagging and the anchor position let CountReinforcements, ActiveNorthPhaseNear
            // and BossWaveEnemy treat these enemies as belonging to the whole northern encounter.
            spawnedState.Set(ReinforcementPhase, plan == North);
            spawnedState.Set(ReinforcementAnchor, transform.position);
            ValreFen.WildDifficulty.ApplySpawnLevel(enemy);
            enemy.GetComponent<BaseAI>()?.SetHuntPlayer(true);
            enemy.AddComponent<BossWaveEnemy>();
            spawned++;
        }
        // The counter advances only when at least one enemy actually spawned.
        if (spawned > 0) state.Set(WaveNumber, number + 1);
    }

    private int CountReinforcements(ZDOID id)
    {
        int count = 0;
        foreach (Character enemy in Character.GetAllCharacters())
            if (enemy && !enemy.IsDead() && enemy.GetComponent<ZNetView>()?.GetZDO() is { } reinforcement && !reinforcement.GetZDOID(ReinforcementBoss).IsNone() && (reinforcement.GetZDOID(ReinforcementBoss) == id || plan == North && reinforcement.GetBool(ReinforcementPhase) && (reinforcement.GetVec3(ReinforcementAnchor, Vector3.zero) - transform.position).sqrMagnitude < 75f * 75f)) count++;
        return count;
    }

    private bool LeadsEncounter()
    {
        // Among living northern-phase bosses within 75 m, only the one with the smallest ZDOID,
        // compared by UserID and then ID, leads. This way one schedule and one warning run for the
        // encounter.
        if (plan != North) return true;
        ZDOID mine = view.GetZDO().m_uid;
        foreach (Character other in Character.GetAllCharacters())
            if (other && other != boss && !other.IsDead() && other.GetHealth() > 0f && (other.transform.position - transform.position).sqrMagnitude < 75f * 75f &&
                other.GetComponent<BossWaves>()?.plan == North && other.GetZDOID() is { } id && !id.IsNone() && (id.UserID < mine.UserID || id.UserID == mine.UserID && id.ID < mine.ID))
                return false;
        return true;
    }

    private bool TrySpawnPoint(Player target, out Vector3 point)
    {
        // Makes up to 14 random tries and reports failure if none yields a usable point.
        for (int attempt = 0; attempt < 14; attempt++)
        {
            bool inside = target.InInterior();
            // Normalising gives a pure direction, scaled to 8–19 m indoors or 17–30 m outdoors
            // around the target.
            Vector2 ring = Random.insideUnitCircle.normalized * (inside ? Random.Range(8f, 19f) : Random.Range(17f, 30f));
            // Casts 11 m down from 4 m above the ring point, and rejects slopes with normal.y
            // below 0.65 or hits on characters.
            if (!Physics.Raycast(target.transform.position + new Vector3(ring.x, 4f, ring.y), Vector3.down, out RaycastHit hit,
                    11f, terrainMask, QueryTriggerInteraction.Ignore) || hit.normal.y < 0.65f || hit.collider.GetComponentInParent<Character>() != null)
                continue;
            Vector3 position = hit.point + Vector3.up * 0.2f;
            // Also rejects points outside the fight radius, outdoor points below water level,
            // points without capsule clearance, points inside a player base, and points within 7 m
            // of any player.
            if ((position - transform.position).sqrMagnitude > FightRadius * FightRadius || !inside && position.y < ZoneSystem.instance.m_waterLevel - 0.2f ||
                Physics.CheckCapsule(position + Vector3.up * 0.25f, position + Vector3.up * 2f, 0.23f, terrainMask, QueryTriggerInteraction.Ignore) ||
                EffectArea.IsPointInsideArea(position, EffectArea.Type.PlayerBase, 0f) || Player.GetAllPlayers().Any(other => other && (other.transform.position - position).sqrMagnitude < 7f * 7f))
                continue;
            point = position;
            return true;
        }
        point = default;
        return false;
    }

    /// <summary>Whether a living northern-phase boss within 75 m of the anchor is still in an active fight.</summary>
    internal static bool ActiveNorthPhaseNear(Vector3 anchor, long now)
    {
        foreach (Character other in Character.GetAllCharacters())
            if (other && !other.IsDead() && other.GetHealth() > 0f && (other.transform.position - anchor).sqrMagnitude < 75f * 75f &&
                other.GetComponent<BossWaves>() is { } waves && waves.plan == North && waves.view.IsValid() &&
                now - waves.view.GetZDO().GetLong(LastFight) < FightGrace)
                return true;
        return false;
    }
}

/// <summary>Removes imported reinforcements once their boss has retreated or their fight is over.</summary>
internal sealed class BossWaveEnemy : MonoBehaviour
{
    private ZNetView view;
    private float nextCheck;
    private long lostAt;

    private void Awake() => view = GetComponent<ZNetView>();

    private void Update()
    {
        // Only the owner decides removal, checking every two seconds.
        if (Time.time < nextCheck || view == null || !view.IsValid() || !view.IsOwner() || ZNet.instance == null || ZDOMan.instance is null) return;
        nextCheck = Time.time + 2f;
        ZDO reinforcement = view.GetZDO();
        // If the boss ZDO is gone, the generation test is skipped and the fight test below fails,
        // so the enemy falls to the timeout.
        ZDO boss = ZDOMan.instance.GetZDO(reinforcement.GetZDOID(BossWaves.ReinforcementBoss));
        // A generation mismatch means the boss retreated after this enemy spawned, so the enemy is
        // destroyed at once.
        if (boss != null && boss.GetInt(BossWaves.RetreatGeneration, 0) != reinforcement.GetInt(BossWaves.ReinforcementGeneration, 0))
        {
            view.Destroy();
            return;
        }
        long now = BossWaves.Now;
        // The enemy stays while its boss is alive and fought within the grace period. A phase
        // enemy also stays while any northern boss near its anchor is still fighting.
        if (boss != null && boss.GetFloat(ZDOVars.s_health, 1f) > 0f && now - boss.GetLong(BossWaves.LastFight) < BossWaves.FightGrace ||
            reinforcement.GetBool(BossWaves.ReinforcementPhase) && BossWaves.ActiveNorthPhaseNear(reinforcement.GetVec3(BossWaves.ReinforcementAnchor, transform.position), now))
        {
            lostAt = 0;
            return;
        }
        // Starts a timeout at the first lost check, reset whenever the condition holds again.
        // Removal follows after 15 s for phase enemies and 4 s otherwise.
        if (lostAt == 0) lostAt = now;
        if (now - lostAt > (reinforcement.GetBool(BossWaves.ReinforcementPhase) ? 15000L : 4000L)) view.Destroy();
    }
}
