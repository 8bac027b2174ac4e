// Stand-in for the game's DropTable, the items a tree, rock or chest gives (only the members the plugins use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class DropTable
{
    public partial class DropData
    {
        public GameObject m_item;
        public int m_stackMin = 1;
        public int m_stackMax = 1;
        public float m_weight = 1f;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;

    // With the table's chance, a number of entries picked by weight; each adds its stack of items.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<GameObject> GetDropList()
    {
        List<GameObject> list = new List<GameObject>();
        if (m_drops.Count == 0 || Random.value > m_dropChance)
        {
            return list;
        }
        float total = 0f;
        foreach (DropData d in m_drops)
        {
            total += d.m_weight;
        }
        int count = Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < count; i++)
        {
            float pick = Random.value * total;
            foreach (DropData d in m_drops)
            {
                pick -= d.m_weight;
                if (pick <= 0f)
                {
                    int stack = Random.Range(d.m_stackMin, d.m_stackMax + 1);
                    for (int s = 0; s < stack; s++)
                    {
                        list.Add(d.m_item);
                    }
                    break;
                }
            }
        }
        return list;
    }
}
