// Stand-in for the game's Console (only the members the plugins use).
using UnityEngine;

// The game console: F5 shows or hides it.
public partial class Console : Terminal
{
    public static Console instance;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.F5))
        {
            m_visible = !m_visible;
        }
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }
}
