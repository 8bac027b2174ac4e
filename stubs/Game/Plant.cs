// Stand-in for the game's Plant, a sapling that grows into something (only the members the plugins use).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Plant : MonoBehaviour
{
    public float m_growTime = 4000f;
    public float m_growTimeMax = 5000f;
    public float m_growRadius = 0.5f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public Heightmap.Biome m_biome;
    public bool m_needCultivatedGround;
    public bool m_tolerateHeat;
    public bool m_tolerateCold;

    // Seconds to grow: between m_growTime and m_growTimeMax, the same for the same spot.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetGrowTime()
    {
        Vector3 p = transform.position;
        float roll = Mathf.Abs(Mathf.Sin(p.x * 12.9898f + p.z * 78.233f));
        return Mathf.Lerp(m_growTime, m_growTimeMax, roll);
    }
}
