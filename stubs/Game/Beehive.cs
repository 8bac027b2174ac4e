// Stand-in for the game's Beehive (only the members the plugins use).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Beehive : MonoBehaviour
{
    public ItemDrop m_honeyItem;
    public Transform m_spawnPoint;
    public int m_maxHoney = 4;
    public float m_secPerUnit = 1200f;
    private float m_honeyTime;

    // The hive makes one honey every m_secPerUnit seconds, up to m_maxHoney.
    private void Update()
    {
        m_honeyTime = Mathf.Min(m_honeyTime + Time.deltaTime, m_maxHoney * m_secPerUnit);
    }

    private int GetHoneyLevel()
    {
        return Mathf.Min(m_maxHoney, Mathf.FloorToInt(m_honeyTime / m_secPerUnit));
    }

    // Taking the honey drops every finished jar at the spawn point.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        int level = GetHoneyLevel();
        if (repeat || level <= 0)
        {
            return false;
        }
        m_honeyTime -= level * m_secPerUnit;
        Vector3 at = m_spawnPoint != null ? m_spawnPoint.position : transform.position + Vector3.up;
        ItemDrop.SpawnItems(m_honeyItem.gameObject, level, at);
        return true;
    }
}
