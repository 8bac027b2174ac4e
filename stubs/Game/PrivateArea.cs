// Stand-in for the game's PrivateArea, the ward (only the members the plugins use).
using UnityEngine;

public partial class PrivateArea : MonoBehaviour
{
    public float m_radius = 32f;
    public bool m_enabled = true;

    // Access is refused inside an enabled ward that the local player did not build.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (PrivateArea area in Object.FindObjectsByType<PrivateArea>(FindObjectsSortMode.None))
        {
            Piece piece = area.GetComponent<Piece>();
            long owner = piece != null ? piece.GetCreator() : 0L;
            if (area.m_enabled && owner != me && Vector3.Distance(area.transform.position, point) <= area.m_radius + radius)
            {
                return false;
            }
        }
        return true;
    }
}
