// Stand-in for the game's MonsterAI, a creature that hunts targets or follows its tamer (only the members the plugins use).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class MonsterAI : BaseAI
{
    public float m_minAttackInterval = 1f;
    public float m_viewRange = 30f;
    private Character m_targetCreature;
    private GameObject m_follow;
    private float m_timeSinceAttacking;

    public Character GetTargetCreature()
    {
        return m_targetCreature;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetTarget(Character attacker)
    {
        m_targetCreature = attacker;
        SetAlerted(attacker != null);
    }

    public void SetFollowTarget(GameObject go)
    {
        m_follow = go;
    }

    public GameObject GetFollowTarget()
    {
        return m_follow;
    }

    // Finds the nearest enemy in view and attacks it once the weapon's interval (and the creature's minimum) has passed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt))
        {
            return false;
        }
        m_timeSinceAttacking += dt;
        if (m_targetCreature != null && (m_targetCreature.IsDead() || !IsEnemy(m_character, m_targetCreature)))
        {
            SetTarget(null);
        }
        // Only distance and enmity pick the target here, with no line-of-sight check. The follow
        // target is never walked to. The game's creature must perceive its target, and it moves
        // toward it or follows its tamer.
        if (m_targetCreature == null)
        {
            float best = m_viewRange;
            foreach (Character c in Character.GetAllCharacters())
            {
                float d = Vector3.Distance(c.transform.position, transform.position);
                if (!c.IsDead() && d < best && IsEnemy(m_character, c))
                {
                    best = d;
                    SetTarget(c);
                }
            }
        }
        Humanoid humanoid = m_character as Humanoid;
        ItemDrop.ItemData weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
        if (m_targetCreature == null || weapon == null)
        {
            return true;
        }
        float interval = Mathf.Max(weapon.m_shared.m_aiAttackInterval, m_minAttackInterval);
        if (m_timeSinceAttacking >= interval && humanoid.StartAttack(m_targetCreature, false))
        {
            m_timeSinceAttacking = 0f;
        }
        return true;
    }
}
