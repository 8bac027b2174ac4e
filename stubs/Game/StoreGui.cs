// Stand-in for the game's StoreGui (only the members the plugins use).
using System.Runtime.CompilerServices;
using UnityEngine;

// The trader's store window; m_visible is true while it is shown.
public partial class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public ItemDrop m_coinPrefab;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
        m_coinPrefab = ObjectDB.instance.GetItemPrefab("Coins").GetComponent<ItemDrop>();
    }

    // Sells the first valuable the local player carries: its value times its stack, paid in coins.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SellItem()
    {
        Inventory inventory = Player.m_localPlayer.GetInventory();
        ItemDrop.ItemData item = inventory.GetAllItems().Find(i => i.m_shared.m_value > 0 && !i.m_equipped);
        if (item == null)
        {
            return;
        }
        inventory.RemoveItem(item);
        inventory.AddItem(m_coinPrefab.gameObject, item.m_shared.m_value * item.m_stack);
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }
}
