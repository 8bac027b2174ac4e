// Stand-in for the game's CookingStation, a cooking spit or iron grill (only the members the plugins use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class CookingStation : MonoBehaviour
{
    public partial class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    private enum Status
    {
        NotDone,
        Done,
        Burnt
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_overCookedItem;
    // Per slot: the prefab name of what lies there, how long it has cooked, and how far it is.
    private string[] m_slotItem = new string[4];
    private float[] m_slotTime = new float[4];
    private Status[] m_slotStatus = new Status[4];

    // A raw item turns into the cooked one after the cooking time, and a cooked one burns after twice that.
    private void Update()
    {
        for (int slot = 0; slot < m_slotItem.Length; slot++)
        {
            GetSlot(slot, out string item, out float time, out Status status, out bool used);
            if (!used || status == Status.Burnt)
            {
                continue;
            }
            time += Time.deltaTime;
            ItemConversion conversion = GetItemConversion(item);
            if (conversion == null)
            {
                SetSlot(slot, item, time, status);
            }
            else if (status == Status.NotDone && time > conversion.m_cookTime)
            {
                SetSlot(slot, conversion.m_to.gameObject.name, time, Status.Done);
            }
            else if (status == Status.Done && time > conversion.m_cookTime * 2f && m_overCookedItem != null)
            {
                SetSlot(slot, m_overCookedItem.gameObject.name, time, Status.Burnt);
            }
            else
            {
                SetSlot(slot, item, time, status);
            }
        }
    }

    private void GetSlot(int slot, out string itemName, out float cookedTime, out Status status, out bool used)
    {
        itemName = m_slotItem[slot];
        cookedTime = m_slotTime[slot];
        status = m_slotStatus[slot];
        used = !string.IsNullOrEmpty(itemName);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetSlot(int slot, string itemName, float cookedTime, Status status)
    {
        m_slotItem[slot] = itemName;
        m_slotTime[slot] = cookedTime;
        m_slotStatus[slot] = status;
    }

    // The conversion an item takes part in, raw or cooked.
    private ItemConversion GetItemConversion(string itemName)
    {
        return m_conversion.Find(c => (c.m_from != null && c.m_from.gameObject.name == itemName)
            || (c.m_to != null && c.m_to.gameObject.name == itemName));
    }
}
