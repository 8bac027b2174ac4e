// Stand-in for the game's PlayerController, the local player's movement keys (only the members the plugins use).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class PlayerController : MonoBehaviour
{
    private Player m_character;

    private void Awake()
    {
        m_character = GetComponent<Player>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput()
    {
        return m_character != null && m_character == Player.m_localPlayer && !m_character.IsDead();
    }

    // While input is taken, the right mouse button raises the block.
    private void FixedUpdate()
    {
        if (m_character != null)
        {
            m_character.SetBlocking(TakeInput() && Input.GetKey(KeyCode.Mouse1));
        }
    }
}
