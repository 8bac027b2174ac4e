// Stand-in for the game's TreeBase, a standing tree (only the members the plugins use).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class TreeBase : MonoBehaviour
{
    public float m_health = 100f;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_logPrefab;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        RPC_Damage(0L, hit);
    }

    // Chopping lowers the health by the hit's chop damage; at zero the tree drops its table, leaves a log and is gone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_health <= 0f)
        {
            return;
        }
        m_health -= hit.m_damage.m_chop;
        if (m_health > 0f)
        {
            return;
        }
        ItemDrop.SpawnItems(m_dropWhenDestroyed.GetDropList(), transform.position + Vector3.up);
        SpawnLog(hit.m_dir);
        Object.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SpawnLog(Vector3 hitDir)
    {
        if (m_logPrefab != null)
        {
            Object.Instantiate(m_logPrefab, transform.position + Vector3.up, transform.rotation);
        }
    }
}
