/*
 * Adds forge recipes for the upgrade idols once the local player has the talent. The recipe-list
 * postfix first strips every recipe carrying the mod's name prefix. Then, if the talent is
 * learned, it builds the recipes for the current ObjectDB once and adds those the player's station
 * check allows. Build makes a weapon and an armor recipe per tier in Costs. It skips, with a log
 * line, any idol prefab that isn't found and any recipe whose material is missing.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RentaZa
{
    // Idol Smith talent: adds forge recipes for the weapon and armor upgrade idols, one pair per material tier.
    internal static class IdolSmith
    {
        /// <summary>
        /// Needs saved progress to be loaded and a positive value for the talent.
        /// </summary>
        private static bool Learned { get { return Progress.Loaded && Talents.V("idol.smith") > 0f; } }

        /// <summary>
        /// The key is the tier number that goes into the idol prefab name "Upgrader" + tier + kind.
        /// Each entry is a name and amount pair, and a name may list alternatives separated by '|',
        /// tried in order.
        /// </summary>
        private static readonly Dictionary<int, string[][]> Costs = new Dictionary<int, string[][]>
        {
            { 0, new[] { N("Copper", 5) } },
            { 1, new[] { N("Bronze", 5) } },
            { 2, new[] { N("Iron", 5) } },
            { 3, new[] { N("Silver", 5) } },
            { 4, new[] { N("BlackMetal", 5) } },
            { 5, new[] { N("BlackMarble", 5), N("Silver", 5), N("Softtissue", 5) } },
            { 6, new[] { N("FlametalNew|Flametal", 5) } },
        };
        /// <summary>
        /// The amount is kept as text and parsed back into a number when the requirement is built.
        /// </summary>
        private static string[] N(string name, int amount) { return new[] { name, amount.ToString() }; }

        private static GameObject Prefab(string names)
        {
            foreach (string n in names.Split('|'))
            {
                // Uses ObjectDB.instance without a null test; the postfix checks it before Build
                // runs.
                GameObject p = ObjectDB.instance.GetItemPrefab(n);
                if (p != null) return p;
            }
            return null;
        }

        /// <summary>
        /// The ObjectDB the recipes were built from; a different instance causes a rebuild.
        /// </summary>
        private static ObjectDB builtFor;
        private static readonly List<Recipe> recipes = new List<Recipe>();

        private static void Build()
        {
            // An empty list also rebuilds, so a build that found no forge is tried again on the
            // next call.
            if (builtFor == ObjectDB.instance && recipes.Count > 0) return;
            recipes.Clear();
            builtFor = ObjectDB.instance;
            // Without ZNetScene or a forge prefab, nothing is built and the list stays empty.
            GameObject forgePrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("forge") : null;
            CraftingStation forge = forgePrefab != null ? forgePrefab.GetComponent<CraftingStation>() : null;
            if (forge == null) { Plugin.Log.LogWarning("Idol Smith: forge not found"); return; }
            foreach (KeyValuePair<int, string[][]> pair in Costs)
            {
                foreach (string kind in new[] { "Weapon", "Armor" })
                {
                    GameObject idolPrefab = Prefab("Upgrader" + pair.Key + kind);
                    ItemDrop idol = idolPrefab != null ? idolPrefab.GetComponent<ItemDrop>() : null;
                    if (idol == null) { Plugin.Log.LogInfo("Idol Smith: no Upgrader" + pair.Key + kind); continue; }
                    List<Piece.Requirement> reqs = new List<Piece.Requirement>();
                    foreach (string[] material in pair.Value)
                    {
                        GameObject materialPrefab = Prefab(material[0]);
                        ItemDrop item = materialPrefab != null ? materialPrefab.GetComponent<ItemDrop>() : null;
                        // A null list marks this recipe as dropped: one missing material removes
                        // this kind for this tier only.
                        if (item == null) { reqs = null; Plugin.Log.LogWarning("Idol Smith: missing material " + material[0]); break; }
                        reqs.Add(new Piece.Requirement { m_resItem = item, m_amount = int.Parse(material[1]), m_recover = true });
                    }
                    if (reqs == null) continue;
                    Recipe r = ScriptableObject.CreateInstance<Recipe>();
                    // This name prefix is what the postfix matches when it strips old copies of
                    // the recipes.
                    r.name = "Recipe_EST_Upgrader" + pair.Key + kind;
                    r.m_item = idol;
                    r.m_amount = 1;
                    r.m_enabled = true;
                    r.m_craftingStation = forge;
                    r.m_minStationLevel = 1;
                    r.m_resources = reqs.ToArray();
                    recipes.Add(r);
                }
            }
            Plugin.Log.LogInfo("Idol Smith: " + recipes.Count + " idol recipes ready");
        }

        internal const string Text = "Craft Forge of Potential idols at the forge: Wooden 5 copper, Bronze 5 bronze, Iron 5 iron, Silver 5 silver, Black Metal 5 black metal, Black Marble 5 black marble + 5 silver + 5 soft tissue, Flametal 5 flametal";

        [HarmonyPatch(typeof(Player), nameof(Player.GetAvailableRecipes))]
        private static class AddRecipes
        {
            private static void Postfix(Player __instance, ref List<Recipe> available)
            {
                try
                {
                    if (__instance != Player.m_localPlayer || ObjectDB.instance == null) return;
                    // Stripping comes before the talent check, so after the talent is lost the
                    // recipes disappear, and repeated calls don't add duplicates.
                    available.RemoveAll(r => r != null && r.name != null && r.name.StartsWith("Recipe_EST_Upgrader"));
                    if (!Learned) return;
                    Build();
                    foreach (Recipe r in recipes)
                        if (__instance.RequiredCraftingStation(r, 1, false)) available.Add(r);
                }
                catch (System.Exception ex) { Plugin.Log.LogWarning("Idol Smith: " + ex.Message); }
            }
        }
    }
}
