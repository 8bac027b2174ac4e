/*
 * Gives back a talent-set share of the durability that the local player's equipped items lose.
 * Each patch's prefix calls Take to snapshot the durability of qualifying items, Harmony hands
 * that Snap to the postfix through __state, and Refund adds back lost times Keep. Attack methods
 * and blocking use the non-armor path for weapons, tools and staffs. DamageArmorDurability uses
 * the armor path. Keep uses "dur.armor" for armor, or "dur.weapon" plus the staff and tool
 * bonuses, clamped to 0..1.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RentaZa
{
    /// <summary>Gear wears slower, by track.</summary>
    internal static class Durability
    {
        // Staffs train a magic skill.
        internal static bool IsStaff(ItemDrop.ItemData it) =>
               it.m_shared.m_skillType == Skills.SkillType.ElementalMagic
            || it.m_shared.m_skillType == Skills.SkillType.BloodMagic;

        #region Refunds
        /// <summary>
        /// Reads Attack's private m_character, the attacker handed to Take.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackOwner =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");

        /// <summary>
        /// These four worn slots make up armor, and every other equipped item takes the weapon
        /// path.
        /// </summary>
        private static bool IsArmor(ItemDrop.ItemData it)
        {
            ItemDrop.ItemData.ItemType t = it.m_shared.m_itemType;
            return t == ItemDrop.ItemData.ItemType.Helmet
                || t == ItemDrop.ItemData.ItemType.Chest
                || t == ItemDrop.ItemData.ItemType.Legs
                || t == ItemDrop.ItemData.ItemType.Shoulder;
        }

        /// <summary>
        /// Example: a staff with dur.weapon 0.2 and dur.staff 0.3 keeps 0.5 of its loss. A sum
        /// above 1 is clamped, so a refund never exceeds the loss.
        /// </summary>
        private static float Keep(ItemDrop.ItemData it, bool armor)
        {
            if (armor)
                return Mathf.Clamp01(Talents.V("dur.armor"));

            bool tool = Effects.IsSwingTool(it);
            return Mathf.Clamp01(Talents.V("dur.weapon")
                + (IsStaff(it) ? Talents.V("dur.staff") : 0f)
                + (tool ? Talents.V("dur.tool") : 0f));
        }

        /// <summary>Records each equipped item's durability, before the game spends it.</summary>
        private static Snap Take(Character c, bool armor)
        {
            // Returning null makes Refund do nothing, so other characters, remote players and the
            // time before Progress has loaded are left alone.
            Player me = c as Player;
            if (me == null || me != Player.m_localPlayer || !Progress.Loaded)
                return null;

            // Exits early when no talent could give any share, before the inventory is scanned.
            if (armor ? Talents.V("dur.armor") <= 0f
                      : (Talents.V("dur.weapon") + Talents.V("dur.staff") + Talents.V("dur.tool")) <= 0f)
                return null;

            Snap snap = new Snap();
            foreach (ItemDrop.ItemData it in me.GetInventory().GetAllItems())
            {
                // IsArmor must match the path, so an armor drain never refunds a weapon and a
                // weapon drain never refunds armor.
                if (!it.m_equipped || !it.m_shared.m_useDurability
                    || IsArmor(it) != armor || Keep(it, armor) <= 0f)
                    continue;

                snap.Items.Add(new KeyValuePair<ItemDrop.ItemData, float>(it, it.m_durability));
            }

            // An empty snapshot becomes null, so Refund has nothing to do.
            return snap.Items.Count > 0 ? snap : null;
        }

        /// <summary>Gives back the kept share of the durability each item lost.</summary>
        private static void Refund(Snap snap, bool armor)
        {
            if (snap == null)
                return;

            foreach (KeyValuePair<ItemDrop.ItemData, float> e in snap.Items)
            {
                // Only a drop is refunded. Example: 100 before and 90 after with a keep of 0.25
                // gives 92.5.
                float lost = e.Value - e.Key.m_durability;
                if (lost > 0f)
                    e.Key.m_durability += lost * Keep(e.Key, armor);
            }
        }

        internal sealed class Snap
        {
            public readonly List<KeyValuePair<ItemDrop.ItemData, float>> Items
                = new List<KeyValuePair<ItemDrop.ItemData, float>>();
        }

        /// <summary>Melee and ranged both come through Attack; magic too.</summary>
        [HarmonyPatch]
        private static class WeaponDrain
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                // A name that AccessTools cannot find is skipped, so only the methods that are
                // found get patched.
                foreach (string name in new[]
                    { "DoMeleeAttack", "DoAreaAttack", "DoNonAttack", "ProjectileAttackTriggered" })
                {
                    MethodInfo m = AccessTools.Method(typeof(Attack), name);
                    if (m != null)
                        yield return m;
                }
            }

            private static void Prefix(Attack __instance, out Snap __state)
            {
                __state = null;
                // Any exception leaves the state null, so the attack still runs and no refund
                // follows.
                try { __state = Take(AttackOwner(__instance), false); }
                catch (Exception) { }
            }

            private static void Postfix(Snap __state) { Refund(__state, false); }
        }

        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        private static class BlockDrain
        {
            private static void Prefix(Humanoid __instance, out Snap __state)
            {
                // Wear from blocking is refunded on the non-armor path.
                __state = Take(__instance, false);
            }

            private static void Postfix(Snap __state) { Refund(__state, false); }
        }

        [HarmonyPatch(typeof(Player), "DamageArmorDurability")]
        private static class ArmorDrain
        {
            private static void Prefix(Player __instance, out Snap __state)
            {
                // Armor wear uses the armor share alone.
                __state = Take(__instance, true);
            }

            private static void Postfix(Snap __state) { Refund(__state, true); }
        }
        #endregion
    }
}
