// Stand-in for the game's Destructible, a breakable object such as a stump (only the members the plugins use).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Destructible : MonoBehaviour
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 10f;
    public GameObject m_spawnWhenDestroyed;

    // A hit lowers the health by its total damage; at zero the object is replaced by m_spawnWhenDestroyed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_health <= 0f)
        {
            return;
        }
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f)
        {
            if (m_spawnWhenDestroyed != null)
            {
                Object.Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
            }
            Object.Destroy(gameObject);
        }
    }
}
