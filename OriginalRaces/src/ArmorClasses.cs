/*
 * Builds a case-insensitive map from item prefab name to armor category out of six comma-separated
 * config strings, and two Harmony postfixes use it to change a player's movement modifier and body
 * armor. Load must run before the map is read. Its first call also subscribes to each list's
 * SettingChanged, so an edit rebuilds the map and clears the validated flag, and Validate then
 * reports again once ObjectDB holds items. Worn reads the four equipment slots through field refs
 * and yields the filled ones, and Of maps each piece to its category, which the patches combine
 * with the player's race flags.
 */
namespace OriginalRaces
{
    using System.Collections.Generic;
    using BepInEx.Configuration;
    using HarmonyLib;
    using UnityEngine;

    // Armor classes (configurable): each worn piece is sorted into Light / Medium / Heavy
    // by its prefab name, taken from configured comma-separated lists (vanilla and mod
    // items); the race perks below read that category.
    internal static class ArmorClasses
    {
        /// <summary>
        /// Keys ignore case, so "Cape" and "cape" name the same entry.
        /// </summary>
        internal static readonly Dictionary<string, ArmorCategory> ByPrefab =
            new Dictionary<string, ArmorCategory>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keeps the SettingChanged handlers from being attached more than once, however often Load
        /// runs.
        /// </summary>
        private static bool hooked;
        /// <summary>
        /// Set by Validate and cleared after any list change, so each reload is reported once.
        /// </summary>
        private static bool validated;

        internal static void Load()
        {
            // Later Fill calls overwrite earlier ones, so a name in several lists takes the
            // category of the last list filled: mod lists win over vanilla lists, and within each
            // group Heavy wins over Medium over Light.
            ByPrefab.Clear();
            Fill(Plugin.LightArmor.Value, ArmorCategory.Light);
            Fill(Plugin.MediumArmor.Value, ArmorCategory.Medium);
            Fill(Plugin.HeavyArmor.Value, ArmorCategory.Heavy);
            Fill(Plugin.LightArmorMods.Value, ArmorCategory.Light);
            Fill(Plugin.MediumArmorMods.Value, ArmorCategory.Medium);
            Fill(Plugin.HeavyArmorMods.Value, ArmorCategory.Heavy);

            if (hooked) return;
            hooked = true;
            ConfigEntry<string>[] lists = new ConfigEntry<string>[]
            {
                Plugin.LightArmor, Plugin.MediumArmor, Plugin.HeavyArmor,
                Plugin.LightArmorMods, Plugin.MediumArmorMods, Plugin.HeavyArmorMods,
            };
            foreach (ConfigEntry<string> list in lists)
            {
                // The handler calls Load again, which returns at the hooked check without
                // subscribing twice, and then re-arms Validate.
                list.SettingChanged += delegate { Load(); validated = false; };
            }
        }

        private static void Fill(string list, ArmorCategory cat)
        {
            // A null list counts as empty, and " a, ,b " yields just "a" and "b".
            string[] names = (list ?? "").Split(new char[] { ',' });
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i].Trim();
                if (name.Length > 0) ByPrefab[name] = cat;
            }
        }

        internal static ArmorCategory Of(ItemDrop.ItemData item)
        {
            // Pieces without a drop prefab, or whose prefab name is unlisted, count as None.
            if (item == null || item.m_dropPrefab == null) return ArmorCategory.None;
            ArmorCategory cat;
            return ByPrefab.TryGetValue(item.m_dropPrefab.name, out cat) ? cat : ArmorCategory.None;
        }

        /// <summary>
        /// These field refs read Humanoid's private equipment slot fields directly.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Helmet = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_helmetItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Chest = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_chestItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Legs = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_legItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Shoulder = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_shoulderItem");

        internal static IEnumerable<ItemDrop.ItemData> Worn(Humanoid h)
        {
            // Yields in the order helmet, chest, legs, shoulder, and skips empty slots.
            ItemDrop.ItemData[] pieces = new ItemDrop.ItemData[] { Helmet(h), Chest(h), Legs(h), Shoulder(h) };
            for (int i = 0; i < pieces.Length; i++)
                if (pieces[i] != null) yield return pieces[i];
        }

        // once per (re)load of the lists: warns about names in the vanilla lists that match
        // no item, and logs how many listed pieces exist in this game
        internal static void Validate()
        {
            // Returns without setting the flag while ObjectDB has no items, so a later call tries
            // again.
            if (validated || ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0) return;
            validated = true;

            HashSet<string> names = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (GameObject prefab in ObjectDB.instance.m_items)
                if (prefab != null) names.Add(prefab.name);

            List<string> listed = new List<string>();
            // Only the vanilla lists are checked for unknown names, because items from mod lists
            // may be absent when that mod is not installed.
            string[] all = new string[] { Plugin.LightArmor.Value, Plugin.MediumArmor.Value, Plugin.HeavyArmor.Value };
            for (int g = 0; g < all.Length; g++)
            {
                string[] entries = (all[g] ?? "").Split(new char[] { ',' });
                for (int i = 0; i < entries.Length; i++)
                {
                    string name = entries[i].Trim();
                    if (name.Length > 0) listed.Add(name);
                }
            }
            List<string> unknown = listed.FindAll(n => !names.Contains(n));
            int matched = 0;
            // Counts distinct map keys, mod entries included. For example, 10 keys of which 8
            // exist in ObjectDB gives "8 of 10".
            foreach (string cfg in ByPrefab.Keys)
                if (names.Contains(cfg)) matched++;

            if (unknown.Count > 0)
                Plugin.Log.LogWarning("Armor classes: no item named " + string.Join(", ", unknown));
            Plugin.Log.LogInfo("Armor classes: " + matched + " of " + ByPrefab.Count
                + " listed armor pieces are in this game (mod pieces count only when that mod is installed).");
        }

        // --- movement: light gear now, heavy gear under Berserk ---------------------
        [HarmonyPatch(typeof(Player), "GetEquipmentMovementModifier")]
        private static class MoveSpeed
        {
            // Priority.Low: runs after most other postfixes on the movement modifier
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(Player __instance, ref float __result)
            {
                RaceDef race = Effects.GetRace(__instance);
                if (race == null) return;
                // For each heavy piece with a negative movement modifier, its magnitude is added
                // back. A piece at -0.05 raises the result by 0.05.
                if (race.Berserk)
                {
                    foreach (ItemDrop.ItemData item in Worn(__instance))
                    {
                        if (Of(item) != ArmorCategory.Heavy) continue;
                        float m = item.m_shared.m_movementModifier;
                        if (m < 0f) __result -= m;
                    }
                }
                else if (race.ArmorStyle)
                {
                    // Reached only when the race is not Berserk. Each light piece adds the flat
                    // configured value, so two pieces at 0.02 add 0.04.
                    foreach (ItemDrop.ItemData item in Worn(__instance))
                        if (Of(item) == ArmorCategory.Light) __result += Plugin.LightSpeedPerPiece.Value;
                }
            }
        }

        // --- medium gear body armor --------------------------------------------------
        [HarmonyPatch(typeof(Player), "GetBodyArmor")]
        private static class BodyArmor
        {
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(Player __instance, ref float __result)
            {
                // Each medium piece adds its own GetArmor value times the configured fraction.
                // Armor 20 at 0.1 adds 2.
                if (!Effects.Is(__instance, r => r.ArmorStyle)) return;
                foreach (ItemDrop.ItemData item in Worn(__instance))
                    if (Of(item) == ArmorCategory.Medium) __result += item.GetArmor() * Plugin.MediumArmorPerPiece.Value;
            }
        }
    }
}
