// Stand-in for the game's SE_Burning, fire damage over time (only the members the plugins use).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class SE_Burning : StatusEffect
{
    public float m_damageInterval = 1f;
    private float m_fireDamageLeft;
    private float m_fireDamagePerHit;
    private float m_timer;

    // The fire is spread over the effect's lifetime in ticks; a weaker fire than the one burning is ignored.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddFireDamage(float damage)
    {
        int ticks = Mathf.Max(1, (int)(m_ttl / m_damageInterval));
        float perHit = damage / ticks;
        if (perHit < m_fireDamagePerHit)
        {
            return false;
        }
        m_fireDamageLeft = damage;
        m_fireDamagePerHit = perHit;
        ResetTime();
        return true;
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer += dt;
        while (m_timer >= m_damageInterval && m_fireDamageLeft > 0f && m_character != null && !m_character.IsDead())
        {
            m_timer -= m_damageInterval;
            float dmg = Mathf.Min(m_fireDamagePerHit, m_fireDamageLeft);
            m_fireDamageLeft -= dmg;
            HitData hit = new HitData();
            hit.m_damage.m_fire = dmg;
            hit.m_point = m_character.GetCenterPoint();
            hit.m_hitType = HitData.HitType.Burning;
            m_character.ApplyDamage(hit, true, false);
        }
    }

    public override bool IsDone()
    {
        return base.IsDone() || m_fireDamageLeft <= 0f;
    }
}
