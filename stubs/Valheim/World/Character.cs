// Stand-in for Valheim's Character: health and level kept in the ZDO, damage, falling, swimming and jumping.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }

    static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public float m_health = 10f;
    public float m_walkSpeed = 1.6f;
    public float m_runSpeed = 7f;
    public float m_swimSpeed = 2f;
    public float m_jumpForce = 8f;
    public float m_jumpStaminaUsage = 10f;
    public float m_swimDepth = 1.4f;
    public bool m_tolerateWater = true;
    public ZNetView m_nViewOverride;
    public Action<int> m_onLevelSet;
    public Action m_onDeath;

    protected ZNetView m_nview;
    protected BaseAI m_baseAI;
    protected SEMan m_seman;
    protected int m_level = 1;
    protected bool m_groundContact = true;
    protected internal float m_maxAirAltitude = -10000f;
    protected float m_lastGroundTouch;
    protected float m_currentSpeed;
    protected Vector3 m_moveDir;
    protected Vector3 m_jumpVelocity;
    protected bool m_running;
    protected bool m_walking;
    protected bool m_crouchToggled;
    protected bool m_swimming;
    protected bool m_dead;
    protected float m_localHealth = -1f;
    protected float m_localMaxHealth = -1f;
    protected float m_waterLevel = -10000f;

    public static List<Character> GetAllCharacters() => s_characters;

    protected virtual void Awake()
    {
        m_nview = m_nViewOverride ? m_nViewOverride : GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
        s_characters.Add(this);
        m_maxAirAltitude = transform.position.y;
        if (ViewValid()) m_level = m_nview.GetZDO().GetInt(ZDOVars.s_level, m_level);
        if (!IsPlayer() && GetMaxHealth() <= 0f) SetMaxHealth(m_health * m_level);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    protected virtual void FixedUpdate()
    {
        if (IsDead()) return;
        // Walk, run and jump speeds never move the character in this stub, only swimming does;
        // Valheim's Character moves it through its Rigidbody.
        float dt = Time.fixedDeltaTime;
        UpdateWater();
        UpdateGroundContact(dt);
        if (IsSwimming()) UpdateSwimming(dt);
        m_seman.Update(dt);
    }

    protected bool ViewValid() => m_nview && m_nview.IsValid();
    public ZNetView GetZNetView() => m_nview;
    public ZDOID GetZDOID() => ViewValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public long GetOwner() => ViewValid() ? m_nview.GetZDO().GetOwner() : 0L;
    public bool InCutscene() => false;
    public Vector3 GetEyePoint() => transform.position + Vector3.up * 1.6f;
    public bool IsOwner() => !m_nview || !m_nview.IsValid() || m_nview.IsOwner();

    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public Faction GetFaction() => m_faction;
    public string GetHoverName() => Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    public BaseAI GetBaseAI() => m_baseAI;
    public SEMan GetSEMan() => m_seman;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public virtual bool IsPVPEnabled() => false;
    public virtual bool IsTeleporting() => false;
    public virtual bool InDodge() => false;
    public virtual bool IsEncumbered() => false;
    public virtual bool InAttack() => false;
    public virtual bool IsBlocking() => false;
    public virtual bool IsDrawingBow() => false;
    public virtual bool IsStaggering() => false;
    public virtual bool IsAttached() => false;
    public virtual bool IsDebugFlying() => false;
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }

    public bool IsTamed()
    {
        Tameable tame = GetComponent<Tameable>();
        return tame && tame.IsTamed();
    }

    public static bool InInterior(Vector3 position) => position.y > 3000f;
    public bool InInterior() => InInterior(transform.position);

    public int GetLevel() => m_level;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLevel(int level)
    {
        if (level < 1) return;
        m_level = level;
        if (ViewValid()) m_nview.GetZDO().Set(ZDOVars.s_level, level);
        if (!IsPlayer()) SetMaxHealth(m_health * level);
        m_onLevelSet?.Invoke(level);
    }

    public float GetMaxHealth() => ViewValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, m_localMaxHealth) : m_localMaxHealth;
    public void SetMaxHealth(float health)
    {
        m_localMaxHealth = health;
        if (ViewValid()) m_nview.GetZDO().Set(ZDOVars.s_maxHealth, health);
        if (GetHealth() > health || GetHealth() < 0f) SetHealth(health);
    }
    public float GetHealth() => ViewValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_localHealth < 0f ? GetMaxHealth() : m_localHealth) : m_localHealth < 0f ? GetMaxHealth() : m_localHealth;
    public void SetHealth(float health)
    {
        health = Mathf.Clamp(health, 0f, Mathf.Max(GetMaxHealth(), 0f));
        m_localHealth = health;
        if (ViewValid()) m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f && !IsDead() && GetMaxHealth() > 0f) OnDeath();
    }
    public float GetHealthPercentage() => GetMaxHealth() > 0f ? GetHealth() / GetMaxHealth() : 0f;
    public void Heal(float hp, bool showText = true) { if (!IsDead()) SetHealth(GetHealth() + hp); }
    public virtual bool IsDead() => m_dead;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (IsDead() || hit == null) return;
        Character attacker = hit.GetAttacker();
        if (attacker && attacker != this && !BaseAI.IsEnemy(attacker, this)) return;
        ApplyDamage(hit, true, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead()) return;
        float total = hit.GetTotalDamage();
        // Only Immune, Ignore, Resistant and Weak change the damage here; Valheim also scales
        // damage for its other modifier levels.
        if (mod == HitData.DamageModifier.Immune || mod == HitData.DamageModifier.Ignore) total = 0f;
        else if (mod == HitData.DamageModifier.Resistant) total *= 0.5f;
        else if (mod == HitData.DamageModifier.Weak) total *= 1.5f;
        if (total <= 0f) return;
        SetHealth(GetHealth() - total);
    }

    protected virtual void OnDeath()
    {
        m_dead = true;
        m_onDeath?.Invoke();
        if (IsPlayer()) return;
        if (ZNetScene.instance && ViewValid()) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    /// <summary>Swimming: below the water surface by the swim depth with no ground underfoot.</summary>
    void UpdateWater()
    {
        // The water surface is always ZoneSystem's fixed level here, or -10000 without one, where
        // Valheim's Character takes the level of the water volume it stands in.
        m_waterLevel = ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : -10000f;
        float y = transform.position.y;
        m_swimming = m_tolerateWater && y < m_waterLevel - m_swimDepth && GroundHeight() < y - 0.05f;
    }

    float GroundHeight() => ZoneSystem.instance ? ZoneSystem.instance.GetGroundHeight(transform.position) : 0f;

    public bool IsOnGround() => m_groundContact;
    public bool IsSwimming() => m_swimming;
    public bool InWater() => transform.position.y < m_waterLevel;
    public bool IsWet() => InWater() || EnvMan.IsWet();

    /// <summary>Ground contact comes from the ground height below the character; the height fallen
    /// since the last contact hurts past 4 m.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGroundContact(float dt)
    {
        float y = transform.position.y;
        m_groundContact = y <= GroundHeight() + 0.05f || IsSwimming();
        if (!m_groundContact)
        {
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, y);
            return;
        }
        float fall = Mathf.Max(0f, m_maxAirAltitude - y);
        float damage = !(fall > 4f) ? 0f : Mathf.Clamp01((fall - 4f) / 16f) * 100f;
        m_maxAirAltitude = y;
        m_lastGroundTouch = 0f;
        if (damage <= 0f || IsSwimming() || !IsOwner()) return;
        var hit = new HitData { m_point = transform.position, m_dir = Vector3.up, m_hitType = HitData.HitType.Fall };
        hit.m_damage.m_damage = damage;
        Damage(hit);
    }

    /// <summary>Moves the swimming character along its move direction at the swim speed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSwimming(float dt)
    {
        m_currentSpeed = m_swimSpeed;
        if (m_moveDir.sqrMagnitude > 0f) transform.position += new Vector3(m_moveDir.x, 0f, m_moveDir.z).normalized * (m_currentSpeed * dt);
    }

    public float GetCurrentSpeed() => m_currentSpeed;
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public Vector3 GetMoveDir() => m_moveDir;
    public void SetRun(bool run) => m_running = run;
    public bool IsRunning() => m_running;

    /// <summary>Jumps off the ground when the character can pay the jump's stamina.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Jump(bool force = false)
    {
        if (!force && (!IsOnGround() || IsDead() || InAttack() || IsEncumbered() || InDodge())) return;
        if (!HaveStamina(m_jumpStaminaUsage)) return;
        UseStamina(m_jumpStaminaUsage);
        m_jumpVelocity = Vector3.up * m_jumpForce;
        m_groundContact = false;
        m_maxAirAltitude = transform.position.y;
    }

    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float v) { }
    public virtual float GetStamina() => 0f;
}
