// Stand-in for the game's Heightmap, one square of terrain (only the members the plugins use).
using System.Collections.Generic;
using UnityEngine;

public partial class Heightmap : MonoBehaviour
{
    [System.Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }

    // The square is m_width metres wide, centred on the object; each metre is one cell of the paint mask.
    public int m_width = 64;
    public Biome m_biome = Biome.Meadows;
    public Texture2D m_paintMask;
    // Cells (from WorldToVertexMask) whose soil is cultivated.
    public HashSet<Vector2i> m_cultivated = new HashSet<Vector2i>();

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap hm in Object.FindObjectsByType<Heightmap>(FindObjectsSortMode.None))
        {
            if (hm.IsPointInside(point))
            {
                return hm;
            }
        }
        return null;
    }

    private bool IsPointInside(Vector3 point)
    {
        float half = m_width * 0.5f;
        Vector3 c = transform.position;
        return point.x >= c.x - half && point.x <= c.x + half && point.z >= c.z - half && point.z <= c.z + half;
    }

    public Biome GetBiome(Vector3 point)
    {
        return m_biome;
    }

    public bool IsCultivated(Vector3 point)
    {
        WorldToVertexMask(point, out int x, out int y);
        return m_cultivated.Contains(new Vector2i(x, y));
    }

    public Texture2D GetPaintMask()
    {
        return m_paintMask;
    }

    public Color GetPaintMask(int x, int y)
    {
        return m_paintMask != null ? m_paintMask.GetPixel(x, y) : new Color(0f, 0f, 0f, 0f);
    }

    public void WorldToVertexMask(Vector3 point, out int x, out int y)
    {
        Vector3 local = point - transform.position;
        x = Mathf.Clamp(Mathf.FloorToInt(local.x + m_width * 0.5f), 0, m_width - 1);
        y = Mathf.Clamp(Mathf.FloorToInt(local.z + m_width * 0.5f), 0, m_width - 1);
    }
}
