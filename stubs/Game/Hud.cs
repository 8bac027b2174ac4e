// Stand-in for the game's Hud (only the members the plugins use).
using UnityEngine;

// The in-world HUD; F3 hides or shows it (the user's choice).
public partial class Hud : MonoBehaviour
{
    public static Hud instance;
    public RectTransform m_adrenalineBarRoot;
    private bool m_userHidden;

    private void Awake()
    {
        instance = this;
        m_adrenalineBarRoot = new GameObject("AdrenalineBar", typeof(RectTransform)).GetComponent<RectTransform>();
        m_adrenalineBarRoot.SetParent(transform, false);
    }

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.F3))
        {
            m_userHidden = !m_userHidden;
        }
    }

    public static bool IsUserHidden()
    {
        return instance != null && instance.m_userHidden;
    }
}
