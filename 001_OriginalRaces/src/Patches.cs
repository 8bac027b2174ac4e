using System.Collections.Generic;
using UnityEngine;

namespace OriginalRaces
{
    internal static class Patches
    {
        private static HashSet<string> madeFood;

        /// <summary>
        /// Item names of the prepared meals: food that a recipe crafts or a cooking station cooks.
        /// Built once the game's prefabs exist; empty before that.
        /// </summary>
        internal static HashSet<string> MadeFood()
        {
            if (madeFood != null)
            {
                return madeFood;
            }
            HashSet<string> names = new HashSet<string>();
            if (ObjectDB.instance == null || ZNetScene.instance == null)
            {
                return names;
            }
            foreach (Recipe r in ObjectDB.instance.m_recipes)
            {
                if (r != null && r.m_item != null && r.m_item.m_itemData.m_shared.m_food > 0f)
                {
                    names.Add(r.m_item.m_itemData.m_shared.m_name);
                }
            }
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                CookingStation station = prefab != null ? prefab.GetComponent<CookingStation>() : null;
                if (station == null)
                {
                    continue;
                }
                foreach (CookingStation.ItemConversion c in station.m_conversion)
                {
                    if (c.m_to != null)
                    {
                        names.Add(c.m_to.m_itemData.m_shared.m_name);
                    }
                }
            }
            madeFood = names;
            return madeFood;
        }

        /// <summary>The character shown on the new-character panel, or null outside the creator.</summary>
        internal static Player PreviewPlayer()
        {
            FejdStartup fs = FejdStartup.instance;
            GameObject preview = fs != null ? fs.m_playerInstance : null;
            return preview != null ? preview.GetComponent<Player>() : null;
        }

        /// <summary>The creator's look sliders on the new-character panel, or null outside the creator.</summary>
        internal static PlayerCustomizaton CreatorCustomizer()
        {
            FejdStartup fs = FejdStartup.instance;
            return fs != null && fs.m_newCharacterPanel != null
                ? fs.m_newCharacterPanel.GetComponentInChildren<PlayerCustomizaton>(true)
                : null;
        }
    }
}
