// Stand-in for the game's Minimap (only the members the plugins use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// The map: explored land kept as 16 m cells, explored each frame around the local player within
// m_exploreRadius; M opens or closes the large map.
public partial class Minimap : MonoBehaviour
{
    public static Minimap instance;
    private const float CellSize = 16f;
    private float m_exploreRadius = 100f;
    private bool m_largeOpen;
    private readonly HashSet<Vector2i> m_explored = new HashSet<Vector2i>();

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        if (ZInput.GetButtonDown("Map"))
        {
            m_largeOpen = !m_largeOpen;
        }
        if (Player.m_localPlayer != null)
        {
            Explore(Player.m_localPlayer.transform.position, m_exploreRadius);
        }
    }

    public static bool IsOpen()
    {
        return instance != null && instance.m_largeOpen;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Explore(Vector3 p, float radius)
    {
        int n = Mathf.CeilToInt(radius / CellSize);
        int cx = Mathf.FloorToInt(p.x / CellSize), cz = Mathf.FloorToInt(p.z / CellSize);
        for (int x = cx - n; x <= cx + n; x++)
        {
            for (int z = cz - n; z <= cz + n; z++)
            {
                float dx = (x + 0.5f) * CellSize - p.x, dz = (z + 0.5f) * CellSize - p.z;
                if (dx * dx + dz * dz <= radius * radius)
                {
                    m_explored.Add(new Vector2i(x, z));
                }
            }
        }
    }

    public bool IsExplored(Vector3 worldPoint)
    {
        return m_explored.Contains(new Vector2i(Mathf.FloorToInt(worldPoint.x / CellSize), Mathf.FloorToInt(worldPoint.z / CellSize)));
    }
}
