// Stand-in for the game's Pickable, a plant or object picked by hand (only the members the plugins use).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    // 0: picked once and gone; otherwise it grows back after that many minutes.
    public float m_respawnTimeMinutes;
    private bool m_picked;
    private float m_pickedTime;

    public bool CanBePicked()
    {
        if (m_picked && m_respawnTimeMinutes > 0f && Time.time - m_pickedTime >= m_respawnTimeMinutes * 60f)
        {
            m_picked = false;
        }
        return !m_picked;
    }

    // Picking drops m_amount of the item where the plant stands.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !CanBePicked())
        {
            return false;
        }
        m_picked = true;
        m_pickedTime = Time.time;
        ItemDrop.SpawnItems(m_itemPrefab, m_amount, transform.position + Vector3.up * 0.2f);
        return true;
    }
}
