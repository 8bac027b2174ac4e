// Stand-in for the game's EffectArea, a sphere of heat, fire or other effect around a fire or such (only the members the plugins use).
using UnityEngine;

public partial class EffectArea : MonoBehaviour
{
    [System.Flags]
    public enum Type
    {
        None = 0,
        Heat = 1,
        Fire = 2
    }

    public Type m_type = Type.None;
    public float m_radius = 3f;

    // The first live area of that type whose sphere reaches within radius of the point.
    public static EffectArea IsPointInsideArea(Vector3 point, Type type, float radius = 0f)
    {
        foreach (EffectArea area in Object.FindObjectsByType<EffectArea>(FindObjectsSortMode.None))
        {
            if ((area.m_type & type) != 0 && Vector3.Distance(area.transform.position, point) <= area.m_radius + radius)
            {
                return area;
            }
        }
        return null;
    }
}
