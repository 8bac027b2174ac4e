// Stand-in for the game's Smelter, a smelter, kiln or furnace (only the members the plugins use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Smelter : MonoBehaviour
{
    public partial class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public ItemDrop m_fuelItem;
    public Transform m_outputPoint;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    // Drops the bars made from that many ores at the output point.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Spawn(string ore, int stack)
    {
        ItemConversion conversion = m_conversion.Find(c => c.m_from != null && c.m_from.gameObject.name == ore);
        if (conversion == null || conversion.m_to == null)
        {
            return;
        }
        Vector3 at = m_outputPoint != null ? m_outputPoint.position : transform.position + Vector3.up;
        ItemDrop.SpawnItems(conversion.m_to.gameObject, stack, at);
    }
}
