// Stand-in for the game's Container, a chest (only the members the plugins use).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    private ZNetView m_nview;
    private Inventory m_inventory;
    private bool m_inUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        Load();
    }

    // Takes the saved size and contents from the network object; the stand-in keeps the contents in memory,
    // so only the size is read again.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Load()
    {
        if (m_inventory.GetWidth() != m_width || m_inventory.GetHeight() != m_height)
        {
            Inventory sized = new Inventory(m_name, null, m_width, m_height);
            foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            {
                sized.AddItem(item);
            }
            m_inventory = sized;
        }
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public bool IsInUse()
    {
        return m_inUse;
    }

    // The stand-in has no private chests: everybody may open every chest.
    private bool CheckAccess(long playerID)
    {
        return true;
    }
}
