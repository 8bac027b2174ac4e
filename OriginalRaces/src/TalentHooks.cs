using System;
using System.Globalization;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace OriginalRaces
{
    /// <summary>
    /// What other mods can read of the races: race, power and armour state, plus events
    /// for a used race power and the end of Berserkir's Rage. Live values by key can be
    /// supplied from outside through Value.
    /// </summary>
    public static class TalentHooks
    {
        /// <summary>Live values by key, supplied by another mod (0 when none)</summary>
        public static Func<string, float> Value = _ => 0f;
        /// <summary>
        /// A null or throwing supplier reads as 0, so callers never see its exceptions.
        /// </summary>
        internal static float V(string key) { try { return Value != null ? Value(key) : 0f; } catch { return 0f; } }
        /// <summary>
        /// Only a strictly positive value counts as on.
        /// </summary>
        internal static bool On(string key) { return V(key) > 0f; }

        /// <summary>Berserkir's Rage just ended</summary>
        public static event Action RageEnded;
        internal static void RaiseRageEnded()
        {
            // A throwing subscriber is logged, but it stops any handlers after it in the
            // invocation list.
            try { if (RageEnded != null) RageEnded(); } catch (Exception e) { Plugin.Log.LogError(e); }
        }

        /// <summary>A race power was just used, and where</summary>
        public static event Action<string, Vector3> PowerUsed;
        internal static void RaisePower(string power, Vector3 at)
        {
            try { if (PowerUsed != null) PowerUsed(power, at); } catch (Exception e) { Plugin.Log.LogError(e); }
        }

        public static string RaceId(Player p) { RaceDef r = Effects.GetRace(p); return r != null ? r.Id : null; }
        public static bool Raging { get { return Berserkir.InRage; } }

        /// <summary>Reads and restocks your Adrenaline bar</summary>
        public static float Adrenaline
        {
            get { return Berserkir.Adrenaline; }
            // Values outside 0..AdrenalineMax are clamped.
            set { Berserkir.Adrenaline = Mathf.Clamp(value, 0, AdrenalineMax); }
        }
        public static float AdrenalineMax { get { return Berserkir.MaxAdrenaline; } }
        public static void ExtendRage(float seconds) { Berserkir.ExtendRage(seconds); }
        public static bool PowerActive(Player p, string power)
        { return p != null && p.GetSEMan().HaveStatusEffect(("RotR_" + power).GetStableHashCode()); }
        public static int Pieces(Player p, string armorClass)
        {
            if (p == null) return 0;
            int n = 0;
            foreach (ItemDrop.ItemData i in ArmorClasses.Worn(p))
            {
                ArmorCategory c = ArmorClasses.Of(i);
                // Only the exact lowercase strings "light", "medium" and "heavy" match; anything
                // else gives 0.
                if ((armorClass == "light" && c == ArmorCategory.Light)
                    || (armorClass == "medium" && c == ArmorCategory.Medium)
                    || (armorClass == "heavy" && c == ArmorCategory.Heavy)) n++;
            }
            return n;
        }

        public static Texture2D Portrait(string raceId) { return Portraits.Get(raceId); }
        public static string Summary(string raceId)
        { RaceDef d = Races.Get(raceId); return d == null ? null : d.Name + "\n" + d.Role + "\n" + d.RoleText + "\n" + d.Shines; }
        public static string PowerInfo(string raceId)
        {
            RaceDef d = Races.Get(raceId);
            return d == null ? null : d.PowerName + "\n" + Plugin.PowerKey.Value + "\n"
                + (d.Cooldown > 0 ? Plugin.Cooldown(d) : 0).ToString("0", CultureInfo.InvariantCulture) + "\n" + Plugin.PowerText(d);
        }
        /// <summary>Food that is not among the prepared meals</summary>
        public static bool IsRawFood(ItemDrop.ItemData item)
        { return item != null && item.m_shared.m_food > 0f && !Patches.MadeFood().Contains(item.m_shared.m_name); }

        /// <summary>Armour of the worn medium-category pieces</summary>
        public static float MediumArmor(Player p)
        {
            float a = 0;
            if (p == null) return a;
            foreach (ItemDrop.ItemData i in ArmorClasses.Worn(p))
                if (ArmorClasses.Of(i) == ArmorCategory.Medium) a += i.GetArmor();
            return a;
        }

    }
}
