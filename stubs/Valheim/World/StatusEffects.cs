// Stand-in for Valheim's status effects (StatusEffect, SEMan, SE_Demister, Demister) and skills (Skills).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class StatusEffect
{
    public string m_name = "";
    public Sprite m_icon;
    public bool m_isNew = true;
    public float m_ttl;
    protected float m_time;
    protected Character m_character;

    public int NameHash() => name.GetStableHashCode();
    public virtual void Setup(Character character) { m_character = character; m_time = 0f; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual void Stop() { }
    public virtual string GetIconText() => m_ttl > 0f ? Mathf.CeilToInt(m_ttl - m_time).ToString() : "";
    public float GetRemaningTime() => m_ttl - m_time;
}

/// <summary>The status effects on one character; each runs its update every physics frame.</summary>
public partial class SEMan
{
    readonly Character m_character;
    readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    /// <summary>
    /// This stub ignores the ZNetView argument and keeps effects only in its local list; Valheim's
    /// SEMan holds the view and syncs the effect list through the character's ZDO.
    /// </summary>
    public SEMan(Character character, ZNetView nview) { m_character = character; }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false)
    {
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime) existing.Setup(m_character);
            return existing;
        }
        StatusEffect copy = Object.Instantiate(statusEffect);
        copy.name = statusEffect.name;
        copy.Setup(m_character);
        m_statusEffects.Add(copy);
        return copy;
    }
    public bool RemoveStatusEffect(int nameHash)
    {
        StatusEffect effect = GetStatusEffect(nameHash);
        if (effect == null) return false;
        effect.Stop();
        m_statusEffects.Remove(effect);
        return true;
    }
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se.NameHash() == nameHash);
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public void GetHUDStatusEffects(List<StatusEffect> effects)
    {
        foreach (StatusEffect effect in m_statusEffects) if (effect.m_icon) effects.Add(effect);
    }

    public void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects.ToArray())
        {
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone()) { effect.Stop(); m_statusEffects.Remove(effect); }
        }
    }
}

/// <summary>Carries a wisp ball that follows the character while the effect lasts.</summary>
public partial class SE_Demister
{
    public GameObject m_ballPrefab;
    GameObject m_ballInstance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (!m_ballInstance && m_ballPrefab && m_character)
            m_ballInstance = Object.Instantiate(m_ballPrefab, m_character.GetCenterPoint(), Quaternion.identity);
        if (m_ballInstance) m_ballInstance.transform.position = m_character.GetCenterPoint() + Vector3.up * 0.5f;
    }

    public override void Stop()
    {
        if (m_ballInstance) Object.Destroy(m_ballInstance);
        m_ballInstance = null;
    }
}

public partial class Demister : MonoBehaviour
{
    public ParticleSystemForceField m_forceField;

    void Awake()
    {
        if (!m_forceField) m_forceField = GetComponent<ParticleSystemForceField>();
    }
}

/// <summary>A character's skill levels, 0 to 100.</summary>
public partial class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows, Jump, Sneak, Run, Swim, Fishing, Cooking, Farming, Crafting, Dodge, Ride, All }

    readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    public float GetSkillLevel(SkillType skill) => m_levels.TryGetValue(skill, out float level) ? level : 0f;
    public float GetSkillFactor(SkillType skill) => Mathf.Clamp01(GetSkillLevel(skill) / 100f);
    public void SetSkill(SkillType skill, float level) => m_levels[skill] = Mathf.Clamp(level, 0f, 100f);
    /// <summary>
    /// In this stub a raise adds a flat 0.1 times the factor at once; Valheim's Skills raises
    /// through an accumulator and a per-skill increase step, and gains a level only when the
    /// accumulator fills.
    /// </summary>
    public void RaiseSkill(SkillType skill, float factor = 1f) => SetSkill(skill, GetSkillLevel(skill) + 0.1f * factor);

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_levels.Count);
        foreach (KeyValuePair<SkillType, float> skill in m_levels) { pkg.Write((int)skill.Key); pkg.Write(skill.Value); }
    }
    public void Load(ZPackage pkg)
    {
        m_levels.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_levels[(SkillType)pkg.ReadInt()] = pkg.ReadSingle();
    }
}
