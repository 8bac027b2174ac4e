// Stand-in for Jotunn's ItemManager: keeps the registered status effects and items and puts them into the game's ObjectDB and ZNetScene.
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public partial class ItemManager
    {
        internal readonly List<CustomStatusEffect> StatusEffects = new List<CustomStatusEffect>();
        internal readonly List<CustomItem> Items = new List<CustomItem>();

        public static ItemManager Instance { get; private set; } = new ItemManager();

        public void AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            StatusEffects.Add(customStatusEffect);
            Register();
        }

        public void AddItem(CustomItem customItem)
        {
            Items.Add(customItem);
            Register();
        }

        /// <summary>
        /// Puts everything registered so far into the current ObjectDB (status effects, item prefabs, recipes)
        /// and ZNetScene (item prefabs), when they exist. Runs after their Awake and on each new registration.
        /// </summary>
        internal void Register()
        {
            ObjectDB db = ObjectDB.instance;
            if (db != null)
            {
                foreach (CustomStatusEffect se in StatusEffects)
                {
                    if (!db.m_StatusEffects.Contains(se.StatusEffect))
                    {
                        db.m_StatusEffects.Add(se.StatusEffect);
                    }
                }
                foreach (CustomItem item in Items)
                {
                    if (!db.m_items.Contains(item.ItemPrefab))
                    {
                        db.m_items.Add(item.ItemPrefab);
                    }
                    if (item.Recipe != null && !db.m_recipes.Contains(item.Recipe))
                    {
                        db.m_recipes.Add(item.Recipe);
                    }
                }
            }
            ZNetScene scene = ZNetScene.instance;
            if (scene != null)
            {
                foreach (CustomItem item in Items)
                {
                    if (!scene.m_prefabs.Contains(item.ItemPrefab))
                    {
                        scene.m_prefabs.Add(item.ItemPrefab);
                    }
                }
            }
        }

        internal static void Reset()
        {
            Instance = new ItemManager();
        }
    }
}
