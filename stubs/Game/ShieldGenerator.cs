// Stand-in for the game's ShieldGenerator (only the members the plugins use).
using UnityEngine;

public partial class ShieldGenerator : MonoBehaviour
{
    public float m_radius = 30f;

    public static bool IsInsideShield(Vector3 point)
    {
        foreach (ShieldGenerator shield in Object.FindObjectsByType<ShieldGenerator>(FindObjectsSortMode.None))
        {
            if (Vector3.Distance(shield.transform.position, point) <= shield.m_radius)
            {
                return true;
            }
        }
        return false;
    }
}
