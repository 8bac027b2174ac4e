// Stand-in for the game's EffectList, visual effects spawned together (only the members the plugins use).
using System.Collections.Generic;
using UnityEngine;

public partial class EffectList
{
    public partial class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    // Spawns each enabled prefab at the point, attached to the parent when asked.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID parentID = default(ZDOID))
    {
        List<GameObject> made = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || e.m_prefab == null)
            {
                continue;
            }
            GameObject go = Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_attach && baseParent != null)
            {
                go.transform.SetParent(baseParent, true);
            }
            made.Add(go);
        }
        return made.ToArray();
    }
}
