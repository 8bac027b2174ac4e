// Stand-in for the game's Aoe, an area that hurts what is inside it (only the members the plugins use).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Aoe : MonoBehaviour
{
    public float m_radius = 4f;
    public HitData.DamageTypes m_damage;
    private Character m_owner;
    private HitData m_hitData;

    // The owner and the hit it carries; every other creature within the radius is hit once.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_hitData = hitData;
        if (hitData != null)
        {
            m_damage = hitData.m_damage;
        }
    }

    private void Start()
    {
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            if (c == null || c == m_owner || c.IsDead() || Vector3.Distance(c.transform.position, transform.position) > m_radius)
            {
                continue;
            }
            HitData hit = m_hitData != null ? m_hitData.Clone() : new HitData();
            hit.m_damage = m_damage;
            hit.m_point = c.GetCenterPoint();
            hit.m_dir = (c.transform.position - transform.position).normalized;
            hit.SetAttacker(m_owner);
            c.Damage(hit);
        }
    }
}
