// Stand-in for the game's CraftingStation (only the members the plugins use).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public float m_rangeBuild = 10f;
    // True for a station that only upgrades items.
    public bool m_upgrader;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetStationBuildRange()
    {
        return m_rangeBuild;
    }
}
