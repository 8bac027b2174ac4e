// Stand-in for the game's Fermenter (only the members the plugins use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Fermenter : MonoBehaviour
{
    public partial class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 6;
    }

    private enum Status
    {
        Empty,
        Fermenting,
        Ready
    }

    public float m_fermentationDuration = 2400f;
    public Transform m_outputPoint;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    // The prefab name of the base that is fermenting, and when it went in.
    private string m_content = "";
    private float m_startTime;

    private Status GetStatus()
    {
        if (string.IsNullOrEmpty(m_content))
        {
            return Status.Empty;
        }
        return Time.time - m_startTime >= m_fermentationDuration ? Status.Ready : Status.Fermenting;
    }

    private string GetContent()
    {
        return m_content;
    }

    private ItemConversion GetItemConversion(string itemName)
    {
        return m_conversion.Find(c => c.m_from != null && c.m_from.gameObject.name == itemName);
    }

    // An empty fermenter takes one mead base from the user's inventory and starts fermenting it.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (GetStatus() != Status.Empty || item == null || GetItemConversion(item.m_dropPrefab.name) == null)
        {
            return false;
        }
        user.GetInventory().RemoveItem(item.m_shared.m_name, 1);
        m_content = item.m_dropPrefab.name;
        m_startTime = Time.time;
        return true;
    }

    // Tapping a ready fermenter drops the finished drinks at the output point and empties it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || GetStatus() != Status.Ready)
        {
            return false;
        }
        ItemConversion conversion = GetItemConversion(m_content);
        m_content = "";
        if (conversion != null && conversion.m_to != null)
        {
            Vector3 at = m_outputPoint != null ? m_outputPoint.position : transform.position + Vector3.up;
            ItemDrop.SpawnItems(conversion.m_to.gameObject, conversion.m_producedItems, at);
        }
        return true;
    }
}
