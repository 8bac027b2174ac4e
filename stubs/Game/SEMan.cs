// Stand-in for the game's SEMan, a character's list of status effects (only the members the plugins use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectCold = "Cold".GetStableHashCode();
    public static readonly int s_statusEffectFreezing = "Freezing".GetStableHashCode();
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();

    protected Character m_character;
    protected ZNetView m_nview;
    protected readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public List<StatusEffect> GetStatusEffects()
    {
        return m_statusEffects;
    }

    // Ticks every effect and drops the ones whose time ran out.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
        }
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            if (se.IsDone())
            {
                se.Stop();
                m_statusEffects.Remove(se);
            }
        }
    }

    // An effect already there gets its time reset when asked; a new one is a copy of the template.
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short worldLevel = 0)
    {
        // The worldLevel argument is ignored in this stub, and a new effect is kept only in this
        // local list: m_nview is never used here, so nothing is synced over the network, unlike
        // the game, which shares a character's status effects between clients.
        if (statusEffect == null)
        {
            return null;
        }
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime)
            {
                existing.ResetTime();
                existing.SetLevel(itemLevel, skillLevel);
            }
            return existing;
        }
        StatusEffect se = statusEffect.Clone();
        m_statusEffects.Add(se);
        se.Setup(m_character);
        se.SetLevel(itemLevel, skillLevel);
        return se;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short worldLevel = 0)
    {
        if (nameHash == 0 || ObjectDB.instance == null)
        {
            return null;
        }
        return AddStatusEffect(ObjectDB.instance.GetStatusEffect(nameHash), resetTime, itemLevel, skillLevel, worldLevel);
    }

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        return se != null && RemoveStatusEffect(se.NameHash(), quiet);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        if (se == null)
        {
            return false;
        }
        se.Stop();
        m_statusEffects.Remove(se);
        return true;
    }

    public bool HaveStatusEffect(int nameHash)
    {
        return GetStatusEffect(nameHash) != null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        return m_statusEffects.Find(se => se != null && se.NameHash() == nameHash);
    }

    // A hit taken: each effect may soak part of it (shields).
    public void OnDamaged(HitData hit, Character attacker)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.OnDamaged(hit, attacker);
        }
    }

    public void ModifyArmor(float baseArmor, ref float armor)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyArmor(baseArmor, ref armor);
        }
    }

    public void ModifyHealthRegen(ref float regenMultiplier)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyHealthRegen(ref regenMultiplier);
        }
    }

    public void ModifyStaminaRegen(ref float staminaRegen)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyStaminaRegen(ref staminaRegen);
        }
    }

    public void ModifyEitrRegen(ref float eitrRegen)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyEitrRegen(ref eitrRegen);
        }
    }

    public void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyMaxCarryWeight(baseLimit, ref limit);
        }
    }

    public void ModifyHomeItemStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyHomeItemStaminaUsage(baseStaminaUse, ref staminaUse);
        }
    }

    public void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyDamageMods(ref modifiers);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyAttack(skill, ref hitData);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifySkillLevel(skill, ref level);
        }
    }
}
