// Stand-in for Jotunn's CustomItem: a new item cloned from a game prefab, with its name, description and recipe from an ItemConfig.
using System.Linq;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public partial class CustomItem
    {
        /// <summary>
        /// Clones the prefab named basePrefabName as a new prefab called name, applies the config's name and
        /// description, and builds the recipe when the config has requirements.
        /// </summary>
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            GameObject original = PrefabManager.Instance.GetPrefab(basePrefabName);
            ItemPrefab = UnityEngine.Object.Instantiate(original, PrefabManager.Instance.PrefabContainer.transform);
            ItemPrefab.name = name;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            if (itemConfig.Name != null)
            {
                ItemDrop.m_itemData.m_shared.m_name = itemConfig.Name;
            }
            if (itemConfig.Description != null)
            {
                ItemDrop.m_itemData.m_shared.m_description = itemConfig.Description;
            }
            if (itemConfig.Requirements != null && itemConfig.Requirements.Length > 0)
            {
                Recipe = ScriptableObject.CreateInstance<Recipe>();
                Recipe.name = "Recipe_" + name;
                Recipe.m_item = ItemDrop;
                Recipe.m_amount = itemConfig.Amount;
                Recipe.m_minStationLevel = itemConfig.MinStationLevel;
                GameObject station = string.IsNullOrEmpty(itemConfig.CraftingStation) ? null : PrefabManager.Instance.GetPrefab(itemConfig.CraftingStation);
                Recipe.m_craftingStation = station != null ? station.GetComponent<CraftingStation>() : null;
                Recipe.m_resources = itemConfig.Requirements.Select(r => new Piece.Requirement
                {
                    m_resItem = PrefabManager.Instance.GetPrefab(r.Item)?.GetComponent<ItemDrop>(),
                    m_amount = r.Amount,
                    m_amountPerLevel = r.AmountPerLevel,
                    m_recover = r.Recover
                }).ToArray();
            }
        }

        internal GameObject ItemPrefab { get; }

        public ItemDrop ItemDrop { get; }

        internal Recipe Recipe { get; }
    }
}
