// Stand-in for the game's GameCamera, the camera behind the local player (only the members the plugins use).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_minDistance = 1f;
    public float m_maxDistance = 6f;
    private float m_distance = 4f;
    private bool m_mouseCapture;

    private void Awake()
    {
        instance = this;
    }

    private void LateUpdate()
    {
        UpdateMouseCapture();
        UpdateCamera(Time.deltaTime);
    }

    // The mouse is held by the game, the cursor locked and hidden, while the local player lives.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        m_mouseCapture = Player.m_localPlayer != null && !Player.m_localPlayer.IsDead();
        Cursor.lockState = m_mouseCapture ? CursorLockMode.Locked : CursorLockMode.None;
        Cursor.visible = !m_mouseCapture;
    }

    // The camera stays behind the local player at its distance.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCamera(float dt)
    {
        m_distance = Mathf.Clamp(m_distance, m_minDistance, m_maxDistance);
        Player p = Player.m_localPlayer;
        if (p != null)
        {
            transform.position = p.transform.position - p.transform.forward * m_distance + Vector3.up * 2f;
        }
    }
}
