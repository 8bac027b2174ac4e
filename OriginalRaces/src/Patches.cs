using System.Collections.Generic;
using HarmonyLib;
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

        // Runeblood base health, Dwegir base stamina, and Runeblood's extra eitr while eitr food is eaten.
        [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
        private static class BaseStats
        {
            private static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
            {
                RaceDef r = Effects.GetRace(__instance);
                if (r == null) return;
                if (r.BaseHealth) hp += Plugin.BaseHealthBonus.Value;
                if (r.BaseStamina) stamina += Plugin.BaseStaminaBonus.Value;
                // Without eitr food there is no eitr to add to.
                if (r.EitrFromFood && eitr > 0f) eitr += Plugin.EitrFromFood.Value;
            }
        }

        // Hearthfolk: more coins for what they sell to a trader.
        [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.SellItem))]
        private static class TradeGold
        {
            private static int Coins(StoreGui store)
            {
                return Player.m_localPlayer.GetInventory().CountItems(store.m_coinPrefab.m_itemData.m_shared.m_name);
            }

            private static void Prefix(StoreGui __instance, out int __state)
            {
                __state = Coins(__instance);
            }

            private static void Postfix(StoreGui __instance, int __state)
            {
                if (!Effects.Is(Player.m_localPlayer, r => r.TradeGold)) return;
                // The share of the sale's coins, rounded: 5% of 200 gives 10 more.
                int extra = Mathf.RoundToInt((Coins(__instance) - __state) * Plugin.TradeGoldPercent.Value / 100f);
                if (extra > 0) Player.m_localPlayer.GetInventory().AddItem(__instance.m_coinPrefab.gameObject, extra);
            }
        }

        // Wildwood kin: raw food lasts longer at full strength, with the talent's seconds on top.
        [HarmonyPatch(typeof(Player), nameof(Player.EatFood))]
        private static class RawFood
        {
            private static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result, List<Player.Food> ___m_foods)
            {
                if (!__result || !Effects.Is(__instance, r => r.RawFoodBonus) || !TalentHooks.IsRawFood(item)) return;
                Player.Food food = ___m_foods.Find(f => f.m_name == item.m_shared.m_name);
                if (food != null) food.m_time += Plugin.RawFoodSeconds.Value + TalentHooks.V("rawfood.seconds");
            }
        }

        // Flat extra damage per hit: Wildwood kin to animals (not bosses), Mirewalkers spirit to undead, and
        // Ashkin fire on unarmed hits while Cinder Burst's fire fists last.
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class HitBonus
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                Player p = hit != null ? hit.GetAttacker() as Player : null;
                RaceDef r = Effects.GetRace(p);
                if (r == null) return;
                // Animals as Beastcall knows them: tameable creatures and the animal faction.
                if (r.BonusVsAnimals && !__instance.IsBoss()
                    && (__instance.m_faction == Character.Faction.AnimalsVeg || __instance.GetComponent<Tameable>() != null))
                    hit.m_damage.m_damage += Plugin.AnimalDamage.Value;
                if (r.BonusVsUndead && __instance.m_faction == Character.Faction.Undead)
                    hit.m_damage.m_spirit += Plugin.UndeadDamage.Value;
                if (hit.m_skill == Skills.SkillType.Unarmed && Effects.CinderFists(p))
                    hit.m_damage.m_fire += Plugin.CinderFistsFire.Value;
            }
        }

        // Skill3 and Skill4 (Mirewalkers: Swim and Fishing) come with the race's passive, whose stats hold two
        // skills only; Swim and Fishing take their own amounts.
        [HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.ModifySkillLevel))]
        private static class ExtraSkills
        {
            private static void Postfix(SE_Stats __instance, Skills.SkillType skill, ref float level)
            {
                RaceDef r = __instance.name.StartsWith("RotR_") ? Races.Get(__instance.name.Substring(5)) : null;
                if (r != null && skill != Skills.SkillType.None && (skill == r.Skill3 || skill == r.Skill4))
                    level += Plugin.ExtraSkillAmount(skill);
            }
        }

        // The new-character panel opens the race grid in creator mode.
        [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.OnNewCharacter))]
        private static class CreatorOpens
        {
            private static void Postfix()
            {
                RaceMenu.OpenCreator();
            }
        }

        // While the grid is open, or on the frame its Escape was used, Escape does not cancel
        // character creation. A cancel that goes through drops the pick and closes the creator screens.
        [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.OnNewCharacterCancel))]
        private static class CreatorNotCancelled
        {
            private static bool Prefix()
            {
                if (RaceMenu.BlocksCreatorCancel)
                    return false;
                RaceMenu.CreatorChoice = null;
                RaceMenu.CloseCreator();
                return true;
            }
        }

        // Finishing creation closes the creator screens; PendingRace gives the race in the world.
        [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.OnNewCharacterDone))]
        private static class CreatorCloses
        {
            private static void Postfix()
            {
                RaceMenu.CloseCreator();
            }
        }

        // The routed RPCs (power effects, boss credits) are registered once the network starts.
        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class RegisterRpcOnStart
        {
            private static void Postfix()
            {
                Effects.RegisterRpc();
            }
        }
    }
}
