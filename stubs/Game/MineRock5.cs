// Stand-in for the game's MineRock5, a large ore deposit mined with a pickaxe (only the members the plugins use).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class MineRock5 : MonoBehaviour
{
    public float m_health = 100f;
    public DropTable m_dropItems = new DropTable();

    // Mining lowers the health by the hit's pickaxe damage; at zero the rock drops its table and is gone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_health <= 0f)
        {
            return;
        }
        m_health -= hit.m_damage.m_pickaxe;
        if (m_health <= 0f)
        {
            ItemDrop.SpawnItems(m_dropItems.GetDropList(), transform.position + Vector3.up);
            Object.Destroy(gameObject);
        }
    }
}
