// Stand-in for the game's InventoryElement (only the members the plugins use).
using UnityEngine;

// One slot of an inventory grid: its object in the grid and its position in the inventory.
public partial class InventoryElement
{
    public GameObject m_go;
    public Vector2i m_pos;

    public Vector2i Position
    {
        get { return m_pos; }
    }

    public Transform transform
    {
        get { return m_go.transform; }
    }
}
