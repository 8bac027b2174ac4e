// Stand-in for the game's SE_Shield, a bubble that absorbs damage (only the members the plugins use).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class SE_Shield : StatusEffect
{
    public float m_absorbDamage = 100f;
    public float m_absorbDamagePerSkillLevel;
    public int m_ttlPerItemLevel;
    private float m_totalAbsorbDamage;
    private float m_damage;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Setup(Character character)
    {
        base.Setup(character);
        m_totalAbsorbDamage = m_absorbDamage;
    }

    // The bubble holds a base amount plus some per skill level; its life may grow with the item's level.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void SetLevel(int itemLevel, float skillLevel)
    {
        m_totalAbsorbDamage = m_absorbDamage + m_absorbDamagePerSkillLevel * skillLevel;
        if (m_ttlPerItemLevel > 0)
        {
            m_ttl = m_ttlPerItemLevel * itemLevel;
        }
    }

    // Takes the hit's damage until the bubble's total is used up.
    public override void OnDamaged(HitData hit, Character attacker)
    {
        float total = hit.GetTotalDamage();
        float left = m_totalAbsorbDamage - m_damage;
        if (total <= 0f || left <= 0f)
        {
            return;
        }
        float absorbed = Mathf.Min(total, left);
        m_damage += absorbed;
        hit.m_damage.Modify((total - absorbed) / total);
    }

    public override bool IsDone()
    {
        return base.IsDone() || m_damage >= m_totalAbsorbDamage;
    }
}
