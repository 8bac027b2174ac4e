// Stand-in for the game's Inventory, a grid of item stacks (only the members the plugins use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Inventory
{
    private string m_name;
    private Sprite m_bkg;
    private int m_width;
    private int m_height;
    private float m_totalWeight;
    private List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public int GetWidth()
    {
        return m_width;
    }

    public int GetHeight()
    {
        return m_height;
    }

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        return m_inventory.FindAll(i => i.m_equipped);
    }

    public int GetEmptySlots()
    {
        return m_width * m_height - m_inventory.Count;
    }

    public bool ContainsItem(ItemDrop.ItemData item)
    {
        return m_inventory.Contains(item);
    }

    public bool HaveItem(string name, bool matchWorldLevel = true)
    {
        // The matchWorldLevel argument is ignored here, so any item with that name matches. In the
        // game, that flag also leaves out items below the current world level.
        return m_inventory.Exists(i => i.m_shared.m_name == name);
    }

    // Counts the items of that name; quality -1 counts every quality.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        // The matchWorldLevel argument is ignored here as well, so every stack with the name and
        // quality counts. The game's count can skip items below the current world level.
        int n = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality))
            {
                n += item.m_stack;
            }
        }
        return n;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    // Room for the stack: the free space of stacks of the same item plus the empty slots.
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        int amount = stack < 0 ? item.m_stack : stack;
        int max = item.m_shared.m_maxStackSize;
        int room = GetEmptySlots() * max;
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (other.m_shared.m_name == item.m_shared.m_name && other.m_quality == item.m_quality)
            {
                room += max - other.m_stack;
            }
        }
        return room >= amount;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_durability = item.GetMaxDurability();
        return AddItem(item);
    }

    // Fills stacks of the same item first, then empty slots in reading order; false when it does not fit.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item))
        {
            return false;
        }
        int left = item.m_stack;
        int max = item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (left > 0 && other != item && other.m_shared.m_name == item.m_shared.m_name && other.m_quality == item.m_quality)
            {
                int add = Mathf.Min(left, max - other.m_stack);
                other.m_stack += add;
                left -= add;
            }
        }
        while (left > 0)
        {
            ItemDrop.ItemData part = left == item.m_stack ? item : item.Clone();
            part.m_stack = Mathf.Min(left, max);
            part.m_gridPos = FindEmptySlot();
            m_inventory.Add(part);
            left -= part.m_stack;
        }
        Changed();
        return true;
    }

    private Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (!m_inventory.Exists(i => i.m_gridPos.x == x && i.m_gridPos.y == y))
                {
                    return new Vector2i(x, y);
                }
            }
        }
        return new Vector2i(-1, -1);
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        bool removed = m_inventory.Remove(item);
        Changed();
        return removed;
    }

    // Takes the amount from the stacks of that name, smallest stacks first.
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        List<ItemDrop.ItemData> stacks = m_inventory.FindAll(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality));
        stacks.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
        foreach (ItemDrop.ItemData item in stacks)
        {
            if (amount <= 0)
            {
                break;
            }
            int take = Mathf.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0)
            {
                m_inventory.Remove(item);
            }
        }
        Changed();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetTotalWeight()
    {
        return m_totalWeight;
    }

    private void Changed()
    {
        // Only the total weight is refreshed here. The game's inventory also raises its change
        // callback at this point.
        UpdateTotalWeight();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTotalWeight()
    {
        m_totalWeight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            m_totalWeight += item.GetWeight();
        }
    }

    // The saved form: a count, then per item its prefab name, stack, durability, slot, equipped flag,
    // quality, variant, crafter and custom data.
    public void Save(ZPackage pkg)
    {
        // This format differs from the game's Save. No version number is written first, the
        // crafter ID is written as text and the world level is left out, so data written by one
        // does not load in the other.
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped ? 1 : 0);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID.ToString());
            pkg.Write(item.m_crafterName ?? "");
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in item.m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
        }
    }

    // Reads what Save wrote; items whose prefab is unknown are left out.
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string prefabName = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            Vector2i pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            bool equipped = pkg.ReadInt() != 0;
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            long crafterID = long.Parse(pkg.ReadString());
            string crafterName = pkg.ReadString();
            Dictionary<string, string> customData = new Dictionary<string, string>();
            int pairs = pkg.ReadInt();
            for (int j = 0; j < pairs; j++)
            {
                string key = pkg.ReadString();
                customData[key] = pkg.ReadString();
            }
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            if (prefab == null)
            {
                continue;
            }
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_durability = durability;
            item.m_gridPos = pos;
            item.m_equipped = equipped;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            item.m_customData = customData;
            m_inventory.Add(item);
        }
        Changed();
    }
}
