// Stand-in for the game's Menu (only the members the plugins use).
using System.Runtime.CompilerServices;
using UnityEngine;

// The pause menu: Escape in the world opens it when no other window takes the key, and closes it.
public partial class Menu : MonoBehaviour
{
    public static Menu instance;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!ZInput.GetKeyDown(KeyCode.Escape))
        {
            return;
        }
        if (m_visible)
        {
            m_visible = false;
        }
        else if (Player.m_localPlayer != null && !InventoryGui.IsVisible() && !Minimap.IsOpen() && !Console.IsVisible()
            && (Chat.instance == null || !Chat.instance.HasFocus()))
        {
            m_visible = true;
        }
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }
}
