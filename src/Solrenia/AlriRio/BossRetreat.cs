/*
 * Runs only on the server. A ZNet.Awake postfix adds the component, and postfixes on ZDO.SetPrefab
 * and ZDO.Deserialize record the IDs of ZDOs whose prefab hash BossWaves lists as a boss. Once per
 * second Update collects the positions of living players. For each tracked boss with no living
 * player inside the configured radius, HealOnRetreat restores its health and clears the fight keys
 * that BossWaves keeps on the boss ZDO. Raising RetreatGeneration there is what makes
 * BossWaveEnemy destroy the reinforcements spawned before the reset.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.AlriRio;

/// <summary>
/// Server-side sweep that restores a boss to full health and resets its reinforcement waves once no living player is within the configured distance.
/// </summary>
internal sealed class BossRetreat : MonoBehaviour
{
    /// <summary>
    /// Gives access to ZDOMan's private dictionary of ZDOs, so the first sweep can visit every ZDO
    /// that already exists.
    /// </summary>
    private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> Objects = AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");
    /// <summary>
    /// Holds the server's component. It stays null on clients and before ZNet.Awake, which turns
    /// TrackBoss into a no-op there.
    /// </summary>
    private static BossRetreat active;
    private static ConfigEntry<int> distance;
    private readonly HashSet<ZDOID> bosses = [];
    /// <summary>
    /// Collects IDs whose ZDO has vanished so they can be removed after the loop, because the set
    /// cannot change while it is being enumerated.
    /// </summary>
    private readonly List<ZDOID> removed = [];
    private readonly List<Vector3> livingPlayers = [];
    private float nextCheck;
    private bool loaded;

    internal static void Apply(Harmony harmony, ConfigFile config)
    {
        distance = config.Bind("Bosses", "RetreatResetDistance", LegacyGunnrConfig.Default("Bosses", "RetreatResetDistance", 500),
            new ConfigDescription("Distance in metres at which a living boss recovers to full health once all living players have left. Zero disables the reset.",
                new AcceptableValueRange<int>(0, 2000)));
        harmony.Patch(AccessTools.Method(typeof(ZNet), "Awake"), postfix: new HarmonyMethod(typeof(BossRetreat), nameof(Attach)));
        HarmonyMethod track = new(typeof(BossRetreat), nameof(TrackBoss));
        harmony.Patch(AccessTools.Method(typeof(ZDO), nameof(ZDO.SetPrefab)), postfix: track);
        // SetPrefab catches ZDOs given a prefab locally and Deserialize catches ZDO data read from
        // a package. The one-time scan in Update covers ZDOs that existed before either hook could
        // record them.
        harmony.Patch(AccessTools.Method(typeof(ZDO), nameof(ZDO.Deserialize)), postfix: track);
    }

    private static void Attach(ZNet __instance)
    {
        if (__instance.IsServer())
            active = __instance.gameObject.AddComponent<BossRetreat>();
    }

    private static void TrackBoss(ZDO __instance)
    {
        // Adding an ID twice does nothing, because bosses is a set.
        if (active != null && BossWaves.IsBossPrefab(__instance.GetPrefab()))
            active.bosses.Add(__instance.m_uid);
    }

    private void OnDestroy()
    {
        if (active == this)
            active = null;
    }

    private void Update()
    {
        // A distance of zero skips everything, including the initial scan.
        if (Time.time < nextCheck || distance.Value == 0 || ZDOMan.instance is null || ZNetScene.instance == null || ZoneSystem.instance == null)
            return;

        nextCheck = Time.time + 1f;
        if (!loaded)
        {
            // Bosses that were loaded before this component existed are picked up by one full scan.
            foreach (ZDO zdo in Objects(ZDOMan.instance).Values)
                TrackBoss(zdo);
            loaded = true;
        }

        if (bosses.Count == 0 || !CollectLivingPlayers())
            return;
        // Squared once so the per-player test needs no square root. For example, 500 m gives
        // 250000.
        float radiusSquared = distance.Value * (float)distance.Value;
        foreach (ZDOID id in bosses)
        {
            ZDO state = ZDOMan.instance.GetZDO(id);
            if (state is null)
            {
                removed.Add(id);
                continue;
            }
            Vector3 bossPosition = state.GetPosition();
            // Dead players and players beyond the radius do not protect a boss, so it resets only
            // when none of the collected positions is close enough.
            if (!livingPlayers.Exists(player => (player - bossPosition).sqrMagnitude <= radiusSquared))
                HealOnRetreat(state);
        }
        foreach (ZDOID id in removed)
            bosses.Remove(id);
        removed.Clear();
    }

    private bool CollectLivingPlayers()
    {
        livingPlayers.Clear();
        Player localPlayer = Player.m_localPlayer;
        if (localPlayer != null && !localPlayer.IsDead())
            livingPlayers.Add(localPlayer.transform.position);
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            // A missing player ZDO skips the whole sweep, so an unknown position never triggers a reset.
            if (!peer.IsReady() || peer.m_characterID.IsNone())
                continue;
            ZDO playerState = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (playerState is null) return false;
            // Health defaults to 1, so a player ZDO with no stored health still counts as alive
            // unless it is flagged dead.
            if (!playerState.GetBool(ZDOVars.s_dead) && playerState.GetFloat(ZDOVars.s_health, 1f) > 0f)
                livingPlayers.Add(playerState.GetPosition());
        }
        return true;
    }

    private static void HealOnRetreat(ZDO state)
    {
        // A missing health value becomes infinity. It passes the alive check and then counts as
        // full health below.
        float health = state.GetFloat(ZDOVars.s_health, float.PositiveInfinity);
        if (health <= 0f)
            return;
        long lastFight = state.GetLong(BossWaves.LastFight);
        GameObject prefab = ZNetScene.instance.GetPrefab(state.GetPrefab());
        if (prefab == null || !prefab.TryGetComponent(out Character character))
            return;
        float maxHealth = state.GetFloat(ZDOVars.s_maxHealth, character.m_health);
        // A boss already at full health with no recorded fight needs nothing, so an idle boss is
        // not rewritten every second.
        if (health >= maxHealth && lastFight == 0L)
            return;
        state.SetOwner(ZNet.GetUID());
        if (health < maxHealth)
        {
            // Heals the loaded character as well as its ZDO, so the live instance and the stored
            // value agree.
            GameObject instance = ZNetScene.instance.FindInstance(state.m_uid);
            if (instance != null && instance.TryGetComponent(out Character living))
                living.SetHealth(maxHealth);
            state.Set(ZDOVars.s_health, maxHealth);
            state.Set(ZDOVars.s_modifiers, 0, false);
        }
        // A LastFight and NextWave of zero make BossWaves start a fresh fight with its opening
        // delay. Incrementing RetreatGeneration marks every reinforcement spawned under the old
        // value for removal.
        state.Set(BossWaves.LastFight, 0L);
        state.Set(BossWaves.NextWave, 0L);
        BossWaves.ClearWarning(state);
        state.Set(BossWaves.WaveNumber, 0);
        state.Set(BossWaves.RetreatGeneration, state.GetInt(BossWaves.RetreatGeneration, 0) + 1);
    }
}
