// Stand-in for the game's TextViewer (only the members the plugins use).
using UnityEngine;

// The window that shows a rune text; m_visible is true while it is shown.
public partial class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    public bool IsVisible()
    {
        return m_visible;
    }
}
