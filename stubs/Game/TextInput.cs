// Stand-in for the game's TextInput (only the members the plugins use).
using UnityEngine;

// The text-entry dialog (signs, naming); m_visible is true while it is shown.
public partial class TextInput : MonoBehaviour
{
    public static TextInput instance;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }
}
