/*
 * Adds two talent-gated items (a bone arrow and an obsidian fang) once vanilla prefabs exist, and
 * sets their damage from vanilla weapons. Init only subscribes Add, so Init must run before the
 * vanilla-prefab event fires. Add clones existing items and copies damage values read by Damages,
 * then registers the items. The nested Harmony postfix then removes both recipes from the local
 * player's available list until their talent values are above zero.
 */
using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RentaZa
{
    /// <summary>
    /// Recipes granted by talents: bone arrows and an obsidian fang.
    /// Each is removed from the crafting menu until the local character knows the talent for it.
    /// </summary>
    internal static class RaceCrafts
    {
        /// <summary>
        /// These IDs are compared with Recipe.m_item.name in the postfix, so they must equal the
        /// registered prefab names.
        /// </summary>
        internal const string BoneArrow = "ArrowBone_EST";
        internal const string ObsidianFang = "KnifeObsidian_EST";

        internal static void Init()
        {
            // Add reads damage from vanilla prefabs, so it can only run after they are available.
            PrefabManager.OnVanillaPrefabsAvailable += Add;
        }

        /// <summary>
        /// If the prefab or its ItemDrop is missing, this returns default, so callers treat a zero
        /// damage value as "prefab not found".
        /// </summary>
        private static HitData.DamageTypes Damages(string prefab)
        {
            var go = PrefabManager.Instance.GetPrefab(prefab);
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData.m_shared.m_damages : default;
        }

        private static void Add()
        {
            // Unsubscribing first means the items are registered at most once, even if the event
            // fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= Add;
            // A failure here is only logged, so an item registered before the exception stays
            // registered.
            try
            {
                // Between flint and bronze, by the mean of the two pierce values.
                var arrow = new CustomItem(BoneArrow, "ArrowFlint", new ItemConfig
                {
                    Name = "Bone arrow",
                    Description = "Arrows tipped with sharpened bone. A Wildwood hunter's trick: harder than flint, cheaper than bronze.",
                    CraftingStation = "",
                    Amount = 20,
                    Requirements = new[]
                    {
                        new RequirementConfig("Wood", 8, 0, true),
                        new RequirementConfig("BoneFragments", 4, 0, true),
                        new RequirementConfig("Feathers", 2, 0, true)
                    }
                });
                // Example: flint pierce 22 and bronze pierce 32 give Mathf.Round(54 / 2) = 27.
                var flint = Damages("ArrowFlint").m_pierce;
                var bronze = Damages("ArrowBronze").m_pierce;
                // If either source is missing, the arrow keeps the pierce value cloned from
                // ArrowFlint.
                if (flint > 0f && bronze > 0f)
                    arrow.ItemDrop.m_itemData.m_shared.m_damages.m_pierce = Mathf.Round((flint + bronze) / 2f);
                ItemManager.Instance.AddItem(arrow);
                Plugin.Log.LogInfo($"Bone arrow: {arrow.ItemDrop.m_itemData.m_shared.m_damages.m_pierce} pierce (flint {flint}, bronze {bronze}).");

                // Silver sword damage, scaled by how the abyssal razor compares to the bronze sword.
                var fang = new CustomItem(ObsidianFang, "KnifeChitin", new ItemConfig
                {
                    Name = "Obsidian Fang",
                    Description = "A Mirewalker blade: an Abyssal Razor reforged around volcanic glass and silver. "
                        + "Silver-tier bite for a knife.\nHits make the target bleed: 1 / 2 / 3 damage a second for 3 / 4 / 5 s "
                        + "(upgrade level 1 / 2 / 3). A bleeding target takes 15% more elemental damage from every source.",
                    CraftingStation = "forge",
                    MinStationLevel = 2,
                    Requirements = new[]
                    {
                        new RequirementConfig("KnifeChitin", 1, 0, false),
                        new RequirementConfig("Obsidian", 12, 6, true),
                        new RequirementConfig("Silver", 4, 2, true)
                    }
                });
                var razor = Damages("KnifeChitin");
                var bronzeBlade = Damages("SwordBronze");
                var silver = Damages("SwordSilver");
                // Example: razor total 40 against bronze sword total 50 gives a ratio of 0.8. If
                // the bronze sword is missing, the ratio falls back to 0.6.
                float ratio = bronzeBlade.GetTotalDamage() > 0f ? razor.GetTotalDamage() / bronzeBlade.GetTotalDamage() : 0.6f;
                // With a ratio of 0.8, silver slash 75 becomes slash 60 on the fang, and every
                // other damage type is scaled the same way.
                var fangDamages = silver;
                fangDamages.Modify(ratio); // scales every damage type at once
                // If the silver sword is missing, the scaled total is zero, so the fang keeps the
                // damage cloned from KnifeChitin.
                if (fangDamages.GetTotalDamage() > 0f)
                    fang.ItemDrop.m_itemData.m_shared.m_damages = fangDamages;
                ItemManager.Instance.AddItem(fang);
                var fd = fang.ItemDrop.m_itemData.m_shared.m_damages;
                Plugin.Log.LogInfo($"Obsidian Fang: slash {fd.m_slash}, pierce {fd.m_pierce}, spirit {fd.m_spirit} (knife/sword ratio {ratio:0.00}).");
            }
            catch (Exception e)
            {
                // Only the message is logged, not the stack trace.
                Plugin.Log.LogWarning($"Race crafts: {e.Message}");
            }
        }

        /// <summary>Hides a talent recipe from the local player until its talent is known.</summary>
        [HarmonyLib.HarmonyPatch(typeof(Player), "GetAvailableRecipes")]
        private static class OnlyWithTalent
        {
            /// <summary>
            /// Runs after GetAvailableRecipes and edits the returned list in place, so the crafting
            /// menu never sees the hidden recipes.
            /// </summary>
            private static void Postfix(Player __instance, ref System.Collections.Generic.List<Recipe> available)
            {
                // Other players' recipe lists pass through unchanged.
                if (__instance != Player.m_localPlayer || available == null) return;
                // Both flags stay false until Progress.Loaded, so both recipes are hidden until
                // progress data is loaded.
                bool arrows = Progress.Loaded && Talents.V("craft.bonearrow") > 0f;
                bool fang = Progress.Loaded && Talents.V("craft.obsidianfang") > 0f;
                // Null recipes and recipes without an item are kept. Only the two talent recipes
                // whose talent is missing are removed.
                available.RemoveAll(r => r != null && r.m_item != null
                    && ((r.m_item.name == BoneArrow && !arrows) || (r.m_item.name == ObsidianFang && !fang)));
            }
        }
    }
}
