using System;
using HarmonyLib;
using UnityEngine;

namespace RentaZa;

// The potion duration talent lengthens potions (items with a consume effect and no food
// values). Over-time restores keep their rate over the longer window, so they give more in
// total. Meads get the mead duration and potency talents on top.
internal static class PotionDuration
{
    /// <summary>
    /// Set in the ConsumeItem prefix and read in SE_Stats.Setup. The Finalizer clears both even
    /// when ConsumeItem throws, so a later Setup is not stretched.
    /// </summary>
    private static bool drinking, mead;

    private static bool IsPotion(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.SharedData s = item?.m_shared;
        // Anything that gives health, stamina or eitr as food is not a potion, even with a consume
        // effect.
        return s != null && s.m_consumeStatusEffect != null && s.m_food <= 0f && s.m_foodStamina <= 0f && s.m_foodEitr <= 0f;
    }

    // A mead is recognised by its prefab or item name. Both flags only live for one
    // ConsumeItem call.
    [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
    private static class Drink
    {
        private static void Prefix(Player __instance, ItemDrop.ItemData item)
        {
            mead = item?.m_dropPrefab?.name.StartsWith("Mead", StringComparison.OrdinalIgnoreCase) == true ||
                   item?.m_shared?.m_name?.StartsWith("$item_mead", StringComparison.OrdinalIgnoreCase) == true;
            drinking = __instance == Player.m_localPlayer && IsPotion(item) &&
                (Talents.V("potion.duration") > 0f || (mead && Talents.V("mead.duration") > 0f));
        }
        private static void Finalizer() { drinking = false; mead = false; }
    }

    // Stretches the status effect the drink is about to apply to the local player.
    [HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.Setup))]
    private static class Stretch
    {
        private static void Prefix(SE_Stats __instance, Character character)
        {
            if (!drinking || character != Player.m_localPlayer) return;
            // Cleared at once, so only the first SE_Stats set up during this drink is stretched.
            drinking = false;
            // With potion.duration 0.5 and mead.duration 0.25 on a mead, k = 1.75.
            float k = 1f + Talents.V("potion.duration") + (mead ? Talents.V("mead.duration") : 0f);
            float potency = 1f + (mead ? Talents.V("mead.potency") : 0f);
            bool overTime = false, wholeEffect = false;
            float ttl = __instance.m_ttl;
            Longer(ref __instance.m_healthOverTime, ref __instance.m_healthOverTimeDuration, ttl, k, potency, ref overTime, ref wholeEffect);
            Longer(ref __instance.m_staminaOverTime, ref __instance.m_staminaOverTimeDuration, ttl, k, potency, ref overTime, ref wholeEffect);
            Longer(ref __instance.m_eitrOverTime, ref __instance.m_eitrOverTimeDuration, ttl, k, potency, ref overTime, ref wholeEffect);
            // The effect's length is stretched only when there is no over-time restore or one
            // spans the whole effect. A shorter restore alone leaves ttl as is.
            if ((!overTime || wholeEffect) && ttl > 0f) __instance.m_ttl = ttl * k;
        }

        // An over-time restore that lasts the whole effect is stretched by k; a shorter one is
        // stretched no further than the effect's length. With mead potency the amount is
        // multiplied by the potency on top of the stretch.
        private static void Longer(ref float amount, ref float duration, float ttl, float k, float potency, ref bool overTime, ref bool wholeEffect)
        {
            if (amount <= 0f) return;
            float start = duration > 0f ? duration : ttl;
            if (start <= 0f) return;
            // The 0.01 s tolerance counts a restore that ends at the effect's end as spanning it.
            bool wholeEffectDrink = ttl <= 0f || start >= ttl - 0.01f;
            // With ttl 60 and k 1.5, a 10 s restore becomes 15 s (amount ×1.5). A 50 s restore
            // would be 75 s, so it is capped at 60 s (amount ×1.2).
            float window = wholeEffectDrink ? start * k : Mathf.Min(start * k, ttl);
            amount *= window / start * potency;
            duration = window;
            overTime = true;
            if (wholeEffectDrink) wholeEffect = true;
        }
    }
}
