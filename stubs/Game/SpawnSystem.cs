// Stand-in for the game's SpawnSystem (only the members the plugins use).
using UnityEngine;

public partial class SpawnSystem : MonoBehaviour
{
    public partial class SpawnData
    {
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
    }
}
