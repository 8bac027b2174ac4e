// Stand-in for the game's CharacterAnimEvent, which drives a character's animator each physics step (only the members the plugins use).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class CharacterAnimEvent : MonoBehaviour
{
    private Animator m_animator;
    private Character m_character;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponent<Animator>() ?? gameObject.AddComponent<Animator>();
    }

    private void FixedUpdate()
    {
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    // A staggered character's animation pauses; otherwise it plays at normal speed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CustomFixedUpdate(float fixedDeltaTime)
    {
        m_animator.speed = m_character != null && m_character.IsStaggering() ? 0f : 1f;
    }
}
