// Stand-in for the game's ZoneSystem (only the members the plugins use).
using System.Collections.Generic;
using UnityEngine;

public partial class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    // The world's global keys, such as "defeated_eikthyr".
    public HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake()
    {
        instance = this;
    }

    public bool GetGlobalKey(string name)
    {
        return m_globalKeys.Contains(name.ToLowerInvariant());
    }
}
