// Stand-in for the game's SE_Stats, a status effect that changes a character's stats (only the members the plugins use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public float m_addMaxCarryWeight;
    public float m_speedModifier;
    public Vector3 m_jumpModifier;
    public float m_fallDamageModifier;
    public float m_runStaminaDrainModifier;
    public float m_jumpStaminaUseModifier;
    public float m_dodgeStaminaUseModifier;
    public float m_blockStaminaUseModifier;
    public float m_swimStaminaUseModifier;
    public float m_sneakStaminaUseModifier;
    public float m_homeItemStaminaUseModifier;
    public float m_stealthModifier;
    public float m_noiseModifier;
    public float m_addArmor;
    public float m_healthOverTime;
    public float m_healthOverTimeDuration;
    public float m_healthOverTimeInterval = 5f;
    public float m_staminaOverTime;
    public float m_staminaOverTimeDuration;
    public float m_eitrOverTime;
    public float m_eitrOverTimeDuration;
    private float m_healthTimer;
    private int m_healthTicks;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public Skills.SkillType m_modifyAttackSkill;
    public float m_damageModifier = 1f;
    public Skills.SkillType m_skillLevel;
    public float m_skillLevelModifier;
    public Skills.SkillType m_skillLevel2;
    public float m_skillLevelModifier2;

    /// <summary>
    /// Setup here only calls the base; in the game it also works out the health-over-time ticks and
    /// fills unset over-time durations from the effect's life, which this stub instead does on each
    /// UpdateStatusEffect call.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Setup(Character character)
    {
        base.Setup(character);
    }

    // Restores over time: health in ticks, stamina and eitr smoothly, each across its duration (or the effect's life).
    public override void UpdateStatusEffect(float dt)
    {
        float before = m_time;
        base.UpdateStatusEffect(dt);
        if (m_character == null || m_character.IsDead())
        {
            return;
        }
        if (m_healthOverTime > 0f && m_healthOverTimeInterval > 0f)
        {
            float duration = m_healthOverTimeDuration > 0f ? m_healthOverTimeDuration : m_ttl;
            int ticks = Mathf.Max(1, Mathf.RoundToInt(duration / m_healthOverTimeInterval));
            m_healthTimer += dt;
            while (m_healthTimer >= m_healthOverTimeInterval && m_healthTicks < ticks)
            {
                m_healthTimer -= m_healthOverTimeInterval;
                m_healthTicks++;
                m_character.Heal(m_healthOverTime / ticks, true);
            }
        }
        m_character.AddStamina(OverTime(m_staminaOverTime, m_staminaOverTimeDuration, before));
        m_character.AddEitr(OverTime(m_eitrOverTime, m_eitrOverTimeDuration, before));
    }

    // The share of the amount that falls between the last time and now.
    private float OverTime(float amount, float duration, float before)
    {
        float d = duration > 0f ? duration : m_ttl;
        if (amount <= 0f || d <= 0f)
        {
            return 0f;
        }
        return amount * (Mathf.Min(m_time, d) - Mathf.Min(before, d)) / d;
    }

    public override void ModifyArmor(float baseArmor, ref float armor)
    {
        armor += m_addArmor;
    }

    public override void ModifyHealthRegen(ref float regenMultiplier)
    {
        regenMultiplier *= m_healthRegenMultiplier;
    }

    public override void ModifyStaminaRegen(ref float staminaRegen)
    {
        staminaRegen *= m_staminaRegenMultiplier;
    }

    public override void ModifyEitrRegen(ref float eitrRegen)
    {
        eitrRegen *= m_eitrRegenMultiplier;
    }

    public override void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        limit += m_addMaxCarryWeight;
    }

    public override void ModifyHomeItemStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        staminaUse += baseStaminaUse * m_homeItemStaminaUseModifier;
    }

    public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
    {
        modifiers.Apply(m_mods);
    }

    // The damage of attacks with the named skill (or with every skill) is scaled.
    public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        if (m_modifyAttackSkill != Skills.SkillType.None && (m_modifyAttackSkill == Skills.SkillType.All || m_modifyAttackSkill == skill))
        {
            hitData.m_damage.Modify(m_damageModifier);
        }
    }

    public override void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        if (m_skillLevel != Skills.SkillType.None && (m_skillLevel == Skills.SkillType.All || m_skillLevel == skill))
        {
            level += m_skillLevelModifier;
        }
        if (m_skillLevel2 != Skills.SkillType.None && (m_skillLevel2 == Skills.SkillType.All || m_skillLevel2 == skill))
        {
            level += m_skillLevelModifier2;
        }
    }
}
