// Stand-in for the game's ObjectDB: the item prefabs, recipes and status effects (only the members the plugins use).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        return m_items.Find(g => g != null && g.name == name);
    }

    public GameObject GetItemPrefab(int hash)
    {
        return m_items.Find(g => g != null && g.name.GetStableHashCode() == hash);
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        return m_StatusEffects.Find(se => se != null && se.name.GetStableHashCode() == nameHash);
    }

    // The recipe that crafts the item, by its name.
    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        return m_recipes.Find(r => r != null && r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
    }
}
