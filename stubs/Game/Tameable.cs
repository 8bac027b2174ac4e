// Stand-in for the game's Tameable, a creature that grows tame while fed near people (only the members the plugins use).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Tameable : MonoBehaviour
{
    public float m_tamingTime = 1800f;
    private Character m_character;
    private float m_remainingTime = -1f;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_remainingTime = m_tamingTime;
    }

    // Taming runs while a player is near.
    private void Update()
    {
        if (m_character == null || m_character.IsTamed())
        {
            return;
        }
        var near = new System.Collections.Generic.List<Player>();
        Player.GetPlayersInRange(transform.position, 10f, near);
        if (near.Count > 0)
        {
            DecreaseRemainingTime(Time.deltaTime);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DecreaseRemainingTime(float time)
    {
        m_remainingTime -= time;
        if (m_remainingTime <= 0f)
        {
            m_remainingTime = 0f;
            m_character.SetTamed(true);
        }
    }
}
