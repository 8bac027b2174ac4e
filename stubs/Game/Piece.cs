// Stand-in for the game's Piece, something a player builds (only the members the plugins use).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Piece : MonoBehaviour
{
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        // Quality 1 (crafting) costs m_amount; each upgrade to a higher quality costs m_amountPerLevel per level.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetAmount(int qualityLevel)
        {
            return qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
        }
    }

    public string m_name = "";
    public Requirement[] m_resources = new Requirement[0];
    public Heightmap.Biome m_onlyInBiome;
    public bool m_cultivatedGroundOnly;
    private long m_creator;
    private bool m_invalidPlacementHeightlight;

    public long GetCreator()
    {
        return m_creator;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid)
    {
        m_creator = uid;
    }

    public void SetInvalidPlacementHeightlight(bool enabled)
    {
        m_invalidPlacementHeightlight = enabled;
    }
}
