// Stand-in for Valheim's creature parts: BaseAI/MonsterAI/AnimalAI (targets and alertness), Tameable,
// CharacterDrop (loot on death), LevelEffects (star looks) and EnemyHud (health bars with level badges).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public partial class BaseAI
{
    public float m_viewRange = 30f;
    public float m_moveSpeed = 3f;
    public EffectList m_idleSound = new EffectList();
    protected ZNetView m_nview;
    protected Character m_character;
    protected Character m_targetCreature;
    protected bool m_alerted;
    protected bool m_huntPlayer;
    protected Vector3 m_patrolPoint;
    protected bool m_patrol;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
    }

    void FixedUpdate()
    {
        if (!m_character || m_character.IsDead() || m_nview && m_nview.IsValid() && !m_nview.IsOwner()) return;
        UpdateAI(Time.fixedDeltaTime);
    }

    /// <summary>Friendly: players among themselves unless both fight in PvP, players with their tamed and
    /// player-spawned creatures, the Dverger with everyone, wild creatures of one faction and animals with
    /// other wild creatures. Every other pair is hostile.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (!a || !b || a == b) return false;
        if (a.IsPlayer() && b.IsPlayer()) return a.IsPVPEnabled() && b.IsPVPEnabled();
        Character.Faction fa = a.GetFaction(), fb = b.GetFaction();
        bool aPlayerSide = fa == Character.Faction.Players || fa == Character.Faction.PlayerSpawned || a.IsTamed();
        bool bPlayerSide = fb == Character.Faction.Players || fb == Character.Faction.PlayerSpawned || b.IsTamed();
        if (fa == Character.Faction.Dverger || fb == Character.Faction.Dverger) return false;
        if (aPlayerSide || bPlayerSide) return aPlayerSide != bPlayerSide;
        if (fa == fb || fa == Character.Faction.AnimalsVeg || fb == Character.Faction.AnimalsVeg) return false;
        return true;
    }

    public bool IsAlerted() => m_alerted;
    public bool HaveTarget() => m_targetCreature;
    public Character GetTargetCreature() => m_targetCreature;
    public void SetAlerted(bool alert) => m_alerted = alert;
    public void SetHuntPlayer(bool hunt) => m_huntPlayer = hunt;
    public bool HuntPlayer() => m_huntPlayer;
    public void SetPatrolPoint() { m_patrolPoint = transform.position; m_patrol = true; }
    public bool GetPatrolPoint(out Vector3 point) { point = m_patrolPoint; return m_patrol; }

    /// <summary>Picks the closest enemy in view as target and walks towards it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void UpdateAI(float dt)
    {
        if (m_targetCreature && (m_targetCreature.IsDead() || Vector3.Distance(m_targetCreature.transform.position, transform.position) > m_viewRange * 1.5f))
            m_targetCreature = null;
        // Enemies are picked by distance alone here, while Valheim's BaseAI also needs an enemy to
        // be within its view angle and line of sight before it becomes a target.
        if (!m_targetCreature) m_targetCreature = FindEnemy(m_huntPlayer ? float.MaxValue : m_viewRange);
        m_alerted = m_targetCreature;
        if (m_targetCreature) MoveTowards(m_targetCreature.transform.position, dt);
    }

    protected Character FindEnemy(float range)
    {
        Character best = null;
        float bestDistance = range;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (!other || other.IsDead() || !IsEnemy(m_character, other)) continue;
            float distance = Vector3.Distance(other.transform.position, transform.position);
            if (distance < bestDistance) { bestDistance = distance; best = other; }
        }
        return best;
    }

    protected void MoveTowards(Vector3 target, float dt)
    {
        Vector3 dir = target - transform.position;
        dir.y = 0f;
        if (dir.magnitude < 1.5f) return;
        // The transform moves straight at the point, with no pathfinding and no use of the
        // Character's own movement, unlike Valheim, where the AI steers its Character along a
        // path.
        transform.position += dir.normalized * (m_moveSpeed * dt);
    }
}

/// <summary>A monster: hunts enemies, and when afraid of fire keeps away from burning fires.</summary>
public partial class MonsterAI
{
    public bool m_afraidOfFire;
    public float m_fleeRange = 8f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateAI(float dt)
    {
        if (m_afraidOfFire)
            foreach (Fireplace fire in Object.FindObjectsOfType<Fireplace>())
            {
                Vector3 away = transform.position - fire.transform.position;
                if (!fire.IsBurning() || away.magnitude > m_fleeRange) continue;
                m_alerted = true;
                MoveTowards(transform.position + away.normalized * m_fleeRange, dt);
                return;
            }
        base.UpdateAI(dt);
    }
}

public partial class AnimalAI : BaseAI { }

public partial class Tameable : MonoBehaviour
{
    static readonly int s_tamed = "tamed".GetStableHashCode();
    ZNetView m_nview;
    bool m_tamedLocal;

    void Awake() => m_nview = GetComponent<ZNetView>();

    public bool IsTamed() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetBool(s_tamed) : m_tamedLocal;
    public void Tame()
    {
        m_tamedLocal = true;
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(s_tamed, true);
    }
}

/// <summary>Drops the creature's loot where it dies.</summary>
public partial class CharacterDrop
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new List<Drop>();
    Character m_character;

    void Start()
    {
        m_character = GetComponent<Character>();
        if (m_character) m_character.m_onDeath += OnDeath;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        int level = m_character ? m_character.GetLevel() : 1;
        Vector3 at = transform.position + Vector3.up * 0.5f;
        foreach (Drop drop in m_drops)
        {
            if (!drop.m_prefab || Random.value > drop.m_chance) continue;
            int amount = Random.Range(drop.m_amountMin, drop.m_amountMax + 1) * (drop.m_levelMultiplier ? level : 1);
            for (int i = 0; i < amount; i++) Object.Instantiate(drop.m_prefab, at, Quaternion.identity);
        }
    }
}

/// <summary>Scales a leveled creature by the setup for its star count.</summary>
public partial class LevelEffects
{
    [Serializable]
    public class LevelSetup
    {
        public float m_scale = 1f;
        public GameObject m_enableObject;
    }

    public List<LevelSetup> m_levelSetups = new List<LevelSetup>();
    Character m_character;

    void Start()
    {
        m_character = GetComponentInParent<Character>();
        if (!m_character) return;
        m_character.m_onLevelSet += SetupLevelVisualization;
        SetupLevelVisualization(m_character.GetLevel());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLevelVisualization(int level)
    {
        if (level <= 1 || m_levelSetups.Count == 0) return;
        LevelSetup setup = m_levelSetups[Mathf.Min(level - 2, m_levelSetups.Count - 1)];
        // Only the scale and the enable object are applied in this stub, while Valheim's
        // LevelEffects also shifts the hue, saturation and value of the creature's materials for
        // each level.
        transform.localScale = Vector3.one * setup.m_scale;
        if (setup.m_enableObject) setup.m_enableObject.SetActive(true);
    }
}

/// <summary>Keeps a hud with level badges for every living creature near the local player.</summary>
public partial class EnemyHud
{
    class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public RectTransform m_level2;
        public RectTransform m_level3;
    }

    public static EnemyHud instance;
    public float m_maxShowDistance = 30f;
    RectTransform m_hudRoot;
    readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    void Awake()
    {
        instance = this;
        m_hudRoot = new GameObject("huds", typeof(RectTransform)).GetComponent<RectTransform>();
        m_hudRoot.SetParent(transform, false);
    }

    void OnDestroy() { if (instance == this) instance = null; }

    void LateUpdate()
    {
        if (Player.m_localPlayer) UpdateHuds(Player.m_localPlayer, Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHuds(Player player, float dt)
    {
        foreach (Character character in Character.GetAllCharacters())
            if (character && !character.IsPlayer() && !character.IsDead() && !m_huds.ContainsKey(character) &&
                Vector3.Distance(character.transform.position, player.transform.position) <= m_maxShowDistance)
                m_huds[character] = CreateHud(character);
        foreach (KeyValuePair<Character, HudData> pair in new List<KeyValuePair<Character, HudData>>(m_huds))
        {
            Character character = pair.Key;
            if (!character || character.IsDead() || Vector3.Distance(character.transform.position, player.transform.position) > m_maxShowDistance)
            {
                Destroy(pair.Value.m_gui);
                m_huds.Remove(character);
                continue;
            }
            int level = character.GetLevel();
            // This stub's hud holds only the two level badges, while Valheim's EnemyHud also shows
            // each creature's name and health bar.
            pair.Value.m_level2.gameObject.SetActive(level == 2);
            pair.Value.m_level3.gameObject.SetActive(level == 3);
        }
    }

    HudData CreateHud(Character character)
    {
        var gui = new GameObject("EnemyHud", typeof(RectTransform));
        gui.transform.SetParent(m_hudRoot, false);
        return new HudData { m_character = character, m_gui = gui, m_level2 = Badge(gui, "level_2"), m_level3 = Badge(gui, "level_3") };
    }

    static RectTransform Badge(GameObject gui, string name)
    {
        var badge = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        badge.SetParent(gui.transform, false);
        badge.sizeDelta = new Vector2(16f, 16f);
        badge.gameObject.SetActive(false);
        return badge;
    }
}
