// Stand-in for the game's StoreGui (only the members the plugins use).
using UnityEngine;

// The trader's store window; m_visible is true while it is shown.
public partial class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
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
