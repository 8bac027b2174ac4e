// Stand-in for the game's TreeLog, the log a felled tree leaves (only the members the plugins use).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class TreeLog : MonoBehaviour
{
    public float m_health = 60f;
    public DropTable m_dropWhenDestroyed = new DropTable();

    // Chopping lowers the health by the hit's chop damage; at zero the log breaks into its drops.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_health <= 0f)
        {
            return;
        }
        m_health -= hit.m_damage.m_chop;
        if (m_health <= 0f)
        {
            Destroy(hit);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Destroy(HitData hit)
    {
        ItemDrop.SpawnItems(m_dropWhenDestroyed.GetDropList(), transform.position + Vector3.up * 0.5f);
        Object.Destroy(gameObject);
    }
}
