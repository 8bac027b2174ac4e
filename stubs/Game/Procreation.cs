// Stand-in for the game's Procreation, tamed creatures breeding (only the members the plugins use).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Procreation : MonoBehaviour
{
    public float m_updateInterval = 10f;
    public float m_pregnancyChance = 0.5f;
    public float m_pregnancyDuration = 60f;
    public GameObject m_offspring;
    private Character m_character;
    private float m_timer;
    private float m_pregnantSince = -1f;

    private void Awake()
    {
        m_character = GetComponent<Character>();
    }

    private void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer >= m_updateInterval)
        {
            m_timer = 0f;
            Procreate();
        }
    }

    public bool IsPregnant()
    {
        return m_pregnantSince >= 0f;
    }

    // A tame creature may become pregnant; once the duration has passed the offspring is born beside it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Procreate()
    {
        if (m_character == null || !m_character.IsTamed())
        {
            return;
        }
        if (!IsPregnant())
        {
            if (Random.value <= m_pregnancyChance)
            {
                m_pregnantSince = Time.time;
            }
            return;
        }
        if (Time.time - m_pregnantSince >= m_pregnancyDuration)
        {
            m_pregnantSince = -1f;
            if (m_offspring != null)
            {
                Instantiate(m_offspring, transform.position + transform.forward, transform.rotation);
            }
        }
    }
}
