// Stand-in for the game's InventoryGrid (only the members the plugins use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// Shows an inventory as one element per slot (children of the grid). The stand-in has no pointer:
// m_hoveredElement is the element under it, null unless set.
public partial class InventoryGrid : MonoBehaviour
{
    private Inventory m_inventory;
    private List<InventoryElement> m_elements = new List<InventoryElement>();
    private InventoryElement m_hoveredElement;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    // Rebuilds the elements when the inventory's size changed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        int width = m_inventory.GetWidth(), height = m_inventory.GetHeight();
        if (m_elements.Count == width * height)
        {
            return;
        }
        foreach (InventoryElement old in m_elements)
        {
            Object.Destroy(old.m_go);
        }
        m_elements.Clear();
        m_hoveredElement = null;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                InventoryElement element = new InventoryElement { m_go = new GameObject("Element"), m_pos = new Vector2i(x, y) };
                element.m_go.transform.SetParent(transform, false);
                m_elements.Add(element);
            }
        }
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public ItemDrop.ItemData GetItem(Vector2i cursorPosition)
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            if (item.m_gridPos.x == cursorPosition.x && item.m_gridPos.y == cursorPosition.y)
            {
                return item;
            }
        }
        return null;
    }

    private InventoryElement GetHoveredElement()
    {
        return m_hoveredElement;
    }

    private Vector2i GetElementPos(InventoryElement element)
    {
        return element.m_pos;
    }
}
