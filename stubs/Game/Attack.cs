// Stand-in for the game's Attack, one swing, shot or cast of a weapon (only the members the plugins use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Attack
{
    public enum AttackType
    {
        Horizontal,
        Vertical,
        Projectile,
        None,
        Area,
        TriggerProjectile
    }

    public AttackType m_attackType = AttackType.Horizontal;
    public string m_attackAnimation = "";
    public float m_attackStamina = 10f;
    public float m_attackEitr;
    public float m_attackHealth;
    public float m_attackRange = 2f;
    public float m_attackRayWidth = 0.5f;
    public int m_attackChainLevels = 1;
    public bool m_requiresReload;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_projectileVelMin = 2f;
    public int m_projectiles = 1;
    public float m_damageMultiplier = 1f;

    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private int m_currentAttackCainLevel;
    private bool m_done;
    private float m_time;

    public Attack Clone()
    {
        return (Attack)MemberwiseClone();
    }

    // Pays the attack's cost from the attacker; false when it cannot pay.
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        m_done = false;
        m_time = 0f;
        float stamina = GetAttackStamina();
        float eitr = GetAttackEitr();
        if (!character.HaveStamina(stamina) || !character.HaveEitr(eitr))
        {
            return false;
        }
        character.UseStamina(stamina);
        character.UseEitr(eitr);
        float health = GetAttackHealth();
        if (health > 0f)
        {
            character.SetHealth(character.GetHealth() - health);
        }
        return true;
    }

    // The hit lands at once (melee and area hit nearby creatures, projectiles are fired); the swing lasts on.
    public void Trigger()
    {
        switch (m_attackType)
        {
            case AttackType.Horizontal:
            case AttackType.Vertical:
                DoMeleeAttack();
                break;
            case AttackType.Area:
                DoAreaAttack();
                break;
            case AttackType.Projectile:
            case AttackType.TriggerProjectile:
                ProjectileAttackTriggered();
                break;
            default:
                DoNonAttack();
                break;
        }
        m_currentAttackCainLevel = m_attackChainLevels > 1 ? (m_currentAttackCainLevel + 1) % m_attackChainLevels : 0;
    }

    // The swing's animation takes a fifth of a second at normal speed; dt is animation time.
    public void Update(float dt)
    {
        m_time += dt;
        m_done = m_time >= 0.2f;
    }

    public bool IsDone()
    {
        return m_done;
    }

    // A swing after another of the same weapon takes the next step of its combo.
    public void ContinueChain(Attack previous)
    {
        if (previous != null && previous.m_weapon == m_weapon)
        {
            m_currentAttackCainLevel = previous.m_currentAttackCainLevel;
        }
    }

    public float GetDrawPercentage()
    {
        return 0f;
    }

    // Skilled users pay less: up to a third off at skill 100.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackStamina()
    {
        if (m_attackStamina <= 0f)
        {
            return 0f;
        }
        float cost = m_attackStamina * (1f - 0.33f * SkillFactor());
        if (m_character != null && m_weapon != null && m_weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool)
        {
            float used = cost;
            m_character.GetSEMan().ModifyHomeItemStaminaUsage(cost, ref used);
            cost = used;
        }
        return cost;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetAttackEitr()
    {
        return m_attackEitr <= 0f ? 0f : m_attackEitr * (1f - 0.33f * SkillFactor());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetAttackHealth()
    {
        return m_attackHealth <= 0f ? 0f : m_attackHealth * (1f - 0.33f * SkillFactor());
    }

    private float SkillFactor()
    {
        return m_character != null && m_weapon != null ? m_character.GetSkillFactor(m_weapon.m_shared.m_skillType) : 0f;
    }

    // The weapon's base damage for one hit, scaled by status effects for the weapon's skill.
    private HitData MakeHit(Character target)
    {
        HitData hit = new HitData();
        hit.m_damage = m_weapon.m_shared.m_damages;
        hit.m_damage.Modify(m_damageMultiplier);
        hit.m_skill = m_weapon.m_shared.m_skillType;
        hit.m_itemLevel = m_weapon.m_quality;
        hit.m_point = target != null ? target.GetCenterPoint() : m_character.transform.position;
        hit.m_dir = target != null ? (target.transform.position - m_character.transform.position).normalized : m_character.transform.forward;
        hit.SetAttacker(m_character);
        m_character.GetSEMan().ModifyAttack(hit.m_skill, ref hit);
        return hit;
    }

    // Every other living creature within reach takes a hit; the weapon wears and the skill rises once if anything was hit.
    private List<Character> Targets(float range)
    {
        List<Character> found = new List<Character>();
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            if (c != null && c != m_character && !c.IsDead() && Vector3.Distance(c.transform.position, m_character.transform.position) <= range)
            {
                found.Add(c);
            }
        }
        return found;
    }

    private void HitAll(List<Character> targets)
    {
        foreach (Character c in targets)
        {
            c.Damage(MakeHit(c));
        }
        if (targets.Count > 0)
        {
            m_character.RaiseSkill(m_weapon.m_shared.m_skillType, 1f);
            if (m_weapon.m_shared.m_useDurability)
            {
                m_weapon.m_durability = Mathf.Max(0f, m_weapon.m_durability - m_weapon.m_shared.m_useDurabilityDrain);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoMeleeAttack()
    {
        HitAll(Targets(m_attackRange));
        HitWood(m_attackRange);
    }

    // Trees, logs and stumps within reach take the swing too.
    private void HitWood(float range)
    {
        foreach (MonoBehaviour wood in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
        {
            if (Vector3.Distance(wood.transform.position, m_character.transform.position) > range)
            {
                continue;
            }
            if (wood is TreeBase tree)
            {
                tree.Damage(MakeHit(null));
            }
            else if (wood is TreeLog log)
            {
                log.Damage(MakeHit(null));
            }
            else if (wood is Destructible stump)
            {
                stump.Damage(MakeHit(null));
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoAreaAttack()
    {
        HitAll(Targets(m_attackRange));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoNonAttack()
    {
        if (m_weapon.m_shared.m_useDurability)
        {
            m_weapon.m_durability = Mathf.Max(0f, m_weapon.m_durability - m_weapon.m_shared.m_useDurabilityDrain);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ProjectileAttackTriggered()
    {
        FireProjectileBurst();
        if (m_weapon.m_shared.m_useDurability)
        {
            m_weapon.m_durability = Mathf.Max(0f, m_weapon.m_durability - m_weapon.m_shared.m_useDurabilityDrain);
        }
    }

    // No flight is simulated: the shot's speed is kept, and the nearest creature in its range takes a ranged hit.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FireProjectileBurst()
    {
        Character nearest = null;
        foreach (Character c in Targets(m_projectileVel))
        {
            if (nearest == null || Vector3.Distance(c.transform.position, m_character.transform.position) < Vector3.Distance(nearest.transform.position, m_character.transform.position))
            {
                nearest = c;
            }
        }
        if (nearest != null)
        {
            HitData hit = MakeHit(nearest);
            hit.m_ranged = true;
            nearest.Damage(hit);
            m_character.RaiseSkill(m_weapon.m_shared.m_skillType, 1f);
        }
    }
}
