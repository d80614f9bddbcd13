// Stand-in for Valheim's Attack, Projectile and Aoe: a swing, a shot and an area that deal their damage at once.
using System.Runtime.CompilerServices;
using UnityEngine;

[System.Serializable]
public partial class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType;
    public float m_attackStamina = 20f;
    public float m_attackRange = 1.5f;
    public bool m_harvest;
    public float m_harvestRadius;
    public float m_harvestRadiusMaxLevel;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;

    protected Humanoid m_character;
    protected ItemDrop.ItemData m_weapon;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>Pays the stamina and hits; false when the character lacks the stamina.</summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        float stamina = GetAttackStamina();
        if (stamina > 0f && !character.HaveStamina(stamina + 0.1f)) return false;
        character.UseStamina(stamina);
        // Every type but Projectile, Area included, swings as melee in this stub; Valheim's Attack
        // gives Area attacks their own area hit.
        if (m_attackType == AttackType.Projectile) FireProjectile();
        else DoMeleeAttack();
        return true;
    }

    /// <summary>The stamina one swing costs, less with skill in the weapon.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackStamina()
    {
        if (m_attackStamina <= 0f) return 0f;
        float skill = m_weapon != null ? m_character.GetSkillFactor(m_weapon.m_shared.m_skillType) : 0f;
        return m_attackStamina * (1f - 0.33f * skill);
    }

    /// <summary>Damages each other character within reach in front; a harvest swing picks what grows in its radius.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoMeleeAttack()
    {
        Vector3 origin = m_character.transform.position;
        Vector3 forward = m_character.transform.forward;
        foreach (Character target in Character.GetAllCharacters().ToArray())
        {
            if (!target || target == m_character || target.IsDead()) continue;
            Vector3 offset = target.transform.position - origin;
            if (offset.magnitude > m_attackRange + 0.5f || Vector3.Dot(offset, forward) < 0f) continue;
            var hit = new HitData { m_damage = m_weapon.GetDamage(m_weapon.m_quality, m_weapon.m_worldLevel), m_point = target.GetCenterPoint(), m_dir = forward, m_skill = m_weapon.m_shared.m_skillType };
            hit.SetAttacker(m_character);
            target.Damage(hit);
        }
        if (!m_harvest) return;
        float radius = Mathf.Lerp(m_harvestRadius, m_harvestRadiusMaxLevel, m_character.GetSkillFactor(m_weapon.m_shared.m_skillType));
        Vector3 center = origin + forward * m_attackRange;
        foreach (Pickable pickable in Object.FindObjectsOfType<Pickable>())
            if (Utils.DistanceXZ(pickable.transform.position, center) <= radius) pickable.Interact(m_character, false, false);
    }

    void FireProjectile()
    {
        if (!m_attackProjectile) return;
        Transform at = m_character.transform;
        GameObject shot = Object.Instantiate(m_attackProjectile, at.position + Vector3.up * 1.5f + at.forward, at.rotation);
        Projectile projectile = shot.GetComponent<Projectile>();
        // The shot carries the weapon's damage in its hit data, as the game's attack does.
        var hit = new HitData { m_damage = m_weapon.GetDamage(m_weapon.m_quality, m_weapon.m_worldLevel), m_skill = m_weapon.m_shared.m_skillType };
        if (projectile) projectile.Setup(m_character, at.forward * m_projectileVel, 0f, hit, m_weapon, null);
    }
}

public partial class Projectile : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_ttl = 4f;
    protected Character m_owner;
    protected Vector3 m_vel;
    protected ItemDrop.ItemData m_weapon;

    /// <summary>Takes the owner, velocity and the damage of the hit data or the weapon.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        // hitNoise and ammo are ignored here; Valheim's Projectile keeps both.
        m_owner = owner;
        m_vel = velocity;
        m_weapon = item;
        if (hitData != null) m_damage = hitData.m_damage;
        else if (item != null) m_damage = item.GetDamage(item.m_quality, item.m_worldLevel);
    }

    void Update()
    {
        // The shot flies straight with no gravity and hits only characters within 1 m of their
        // center point; Valheim's Projectile falls under gravity and collides through physics
        // raycasts, terrain included.
        transform.position += m_vel * Time.deltaTime;
        m_ttl -= Time.deltaTime;
        foreach (Character target in Character.GetAllCharacters().ToArray())
        {
            if (!target || target == m_owner || (target.GetCenterPoint() - transform.position).sqrMagnitude > 1f) continue;
            var hit = new HitData { m_damage = m_damage, m_point = transform.position, m_dir = m_vel.normalized };
            hit.SetAttacker(m_owner);
            target.Damage(hit);
            m_ttl = 0f;
            break;
        }
        if (m_ttl <= 0f) Destroy(gameObject);
    }
}

public partial class Aoe : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public HitData.DamageTypes m_damagePerLevel;
    public bool m_useAttackSettings = true;
    public float m_radius = 4f;
    protected Character m_owner;
    protected HitData m_hitData;
    protected int m_level;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_hitData = hitData;
        if (item != null) m_level = item.m_quality;
    }

    public HitData.DamageTypes GetDamage() => GetDamage(m_level);

    /// <summary>The area's damage at an item quality: the hit data's when the attack settings apply, else the base damage plus the per level damage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public HitData.DamageTypes GetDamage(int itemQuality)
    {
        if (m_useAttackSettings && m_hitData != null) return m_hitData.m_damage;
        HitData.DamageTypes damage = m_damage;
        if (itemQuality > 1) damage.Add(m_damagePerLevel, itemQuality - 1);
        return damage;
    }

    void Start()
    {
        // All characters in the radius are hit once, at Start, with no line-of-sight test;
        // Valheim's Aoe finds targets through physics overlaps and can hit again over its
        // lifetime.
        HitData.DamageTypes damage = GetDamage();
        foreach (Character target in Character.GetAllCharacters().ToArray())
        {
            if (!target || target == m_owner || (target.transform.position - transform.position).magnitude > m_radius) continue;
            var hit = new HitData { m_damage = damage, m_point = target.GetCenterPoint(), m_dir = (target.transform.position - transform.position).normalized };
            hit.SetAttacker(m_owner);
            target.Damage(hit);
        }
    }
}
