// Stand-in for the game's Chat (only the members the plugins use).
using UnityEngine;

// The chat window; m_focus is true while its input field takes the typing.
public partial class Chat : Terminal
{
    public static Chat instance;
    private bool m_focus;

    private void Awake()
    {
        instance = this;
    }

    public bool HasFocus()
    {
        return m_focus;
    }
}
