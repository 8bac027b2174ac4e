/*
 * Connects to another mod at runtime by reflection, so this code needs no compile-time reference
 * to it. Connect looks up OriginalRaces.TalentHooks, gives it Talents.V, binds delegates to its
 * members and forwards its PowerUsed event. Every accessor checks Connected and returns a neutral
 * value (false, 0, 60 or null) when not linked. Connect must run before the accessors return live
 * data.
 */
using System;
using UnityEngine;

namespace RentaZa
{
    /// <summary>
    /// A soft dependency on Telverel Races: race trees, portraits and talents reaching into
    /// race powers are used when it is present and simply inert without it.
    /// </summary>
    internal static class RacesBridge
    {
        /// <summary>
        /// Set only as the last step of Connect, so any earlier failure leaves the bridge reporting
        /// as unlinked.
        /// </summary>
        internal static bool Connected;
        /// <summary>
        /// Raised with the power name and position each time the other mod raises its own PowerUsed
        /// event.
        /// </summary>
        internal static event Action<string, Vector3> PowerUsed;

        /// <summary>
        /// Bound in Connect. They may be partly assigned after a failed Connect, which is why every
        /// accessor checks Connected first.
        /// </summary>
        private static Func<bool> raging;
        private static Func<float> adrGet;
        private static Func<float> adrMax;
        private static Action<float> adrSet;
        private static Action<float> extendRage;
        private static Func<Player, string, bool> powerActive;
        private static Func<Player, string, int> pieces;
        private static Func<Player, float> mediumArmor;
        private static Func<ItemDrop.ItemData, bool> isRaw;
        /// <summary>
        /// The last three delegates are optional and stay null if the other mod lacks those
        /// methods.
        /// </summary>
        private static Func<string, Texture2D> portrait;
        private static Func<string, string> summary;
        private static Func<string, string> powerInfo;

        internal static void Connect()
        {
            try
            {
                var t = HarmonyLib.AccessTools.TypeByName("OriginalRaces.TalentHooks");
                // Returning here leaves Connected false, so every accessor stays inert.
                if (t == null) { Plugin.Log.LogWarning("Telverel Races is older than 1.4.0: race-power talents are inactive. Update Telverel Races."); return; }
                // Gives Telverel Races a way to read talent values from this mod.
                HarmonyLib.AccessTools.Field(t, "Value").SetValue(null, new Func<string, float>(Talents.V));
                raging = Getter<bool>(t, "Raging");
                adrGet = Getter<float>(t, "Adrenaline");
                adrMax = Getter<float>(t, "AdrenalineMax");
                var adrProp = HarmonyLib.AccessTools.Property(t, "Adrenaline");
                // The setter goes through reflection on every call, unlike the getters, which are
                // bound delegates.
                adrSet = v => adrProp.SetValue(null, v);
                // CreateDelegate throws if a required method is missing or its signature differs,
                // and the catch below then leaves Connected false.
                extendRage = (Action<float>)Delegate.CreateDelegate(typeof(Action<float>), HarmonyLib.AccessTools.Method(t, "ExtendRage"));
                powerActive = (Func<Player, string, bool>)Delegate.CreateDelegate(typeof(Func<Player, string, bool>), HarmonyLib.AccessTools.Method(t, "PowerActive"));
                pieces = (Func<Player, string, int>)Delegate.CreateDelegate(typeof(Func<Player, string, int>), HarmonyLib.AccessTools.Method(t, "Pieces"));
                mediumArmor = (Func<Player, float>)Delegate.CreateDelegate(typeof(Func<Player, float>), HarmonyLib.AccessTools.Method(t, "MediumArmor"));
                isRaw = (Func<ItemDrop.ItemData, bool>)Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData, bool>), HarmonyLib.AccessTools.Method(t, "IsRawFood"));
                var portraitM = HarmonyLib.AccessTools.Method(t, "Portrait");
                if (portraitM != null) portrait = (Func<string, Texture2D>)Delegate.CreateDelegate(typeof(Func<string, Texture2D>), portraitM);
                var summaryM = HarmonyLib.AccessTools.Method(t, "Summary");
                if (summaryM != null) summary = (Func<string, string>)Delegate.CreateDelegate(typeof(Func<string, string>), summaryM);
                var powerInfoM = HarmonyLib.AccessTools.Method(t, "PowerInfo");
                if (powerInfoM != null) powerInfo = (Func<string, string>)Delegate.CreateDelegate(typeof(Func<string, string>), powerInfoM);
                // The forwarding lambda reads PowerUsed when the event fires, so handlers added
                // later still receive it.
                t.GetEvent("PowerUsed", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public).AddEventHandler(null, new Action<string, Vector3>((p, at) => PowerUsed?.Invoke(p, at)));
                Connected = true;
                Plugin.Log.LogInfo("Linked with Telverel Races: race trees and race-power talents are active.");
            }
            catch (Exception e) { Plugin.Log.LogError($"Could not link with Telverel Races: {e.Message}"); }
        }

        /// <summary>
        /// Binds a static property getter to a typed delegate so later reads avoid reflection.
        /// </summary>
        private static Func<T> Getter<T>(Type t, string prop)
        {
            return (Func<T>)Delegate.CreateDelegate(typeof(Func<T>), HarmonyLib.AccessTools.PropertyGetter(t, prop));
        }

        internal static bool Raging => Connected && raging();
        /// <summary>
        /// Writes are ignored while unlinked.
        /// </summary>
        internal static float Adrenaline { get => Connected ? adrGet() : 0f; set { if (Connected) adrSet(value); } }
        /// <summary>
        /// Falls back to 60 when unlinked, even though Adrenaline reads 0 in that case.
        /// </summary>
        internal static float AdrenalineMax => Connected ? adrMax() : 60f;
        internal static void ExtendRage(float s) { if (Connected) extendRage(s); }
        internal static bool PowerActive(Player p, string power) => Connected && powerActive(p, power);
        internal static int Pieces(Player p, string armorClass) => Connected ? pieces(p, armorClass) : 0;
        internal static float MediumArmor(Player p) => Connected ? mediumArmor(p) : 0f;
        internal static bool IsRawFood(ItemDrop.ItemData item) => Connected && isRaw(item);
        /// <summary>
        /// A null race, or a method the other mod lacks, returns null without calling into it.
        /// </summary>
        internal static Texture2D Portrait(string race) => Connected && portrait != null && race != null ? portrait(race) : null;
        internal static string PowerInfo(string race) => Connected && powerInfo != null && race != null ? powerInfo(race) : null;
        internal static string Summary(string race) => Connected && summary != null && race != null ? summary(race) : null;
    }
}
