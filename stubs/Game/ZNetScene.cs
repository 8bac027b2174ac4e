// Stand-in for the game's ZNetScene: the prefabs that can be spawned, by name (only the members the plugins use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public GameObject GetPrefab(string name)
    {
        return m_prefabs.Find(g => g != null && g.name == name);
    }

    public GameObject GetPrefab(int hash)
    {
        return m_prefabs.Find(g => g != null && g.name.GetStableHashCode() == hash);
    }
}
