/*
 * While the crafting window updates or crafts, Prefix and Finalizer raise and lower depth. During
 * that time, the local player's item counts include matching items in nearby chests, if the talent
 * is held. Pay then removes from those chests what the bag lacks, before the game charges the bag.
 * The chest list is rebuilt at most once a second, and per-item counts are cached for one frame.
 * raw turns off the count boost during Pay's own count of the bag.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RentaZa
{
    // Crafting talent: while the crafting window updates or crafts, materials in nearby accessible chests count as
    // carried, and crafting takes what the bag lacks from those chests.
    internal static class Pantry
    {
        /// <summary>
        /// Distance in world units between a chest and the player.
        /// </summary>
        private const float Range = 50f;
        /// <summary>
        /// Nesting count of the patched window methods; chests count only while it is above zero.
        /// </summary>
        private static int depth;
        private static bool raw;
        private static readonly List<Container> near = new List<Container>();  // game-thread only, rebuilt at most once a second
        /// <summary>
        /// Starts far in the past so that the first call to Near scans.
        /// </summary>
        private static float nearAt = -99f;
        /// <summary>
        /// -1 matches no frame, so the next count clears the cache.
        /// </summary>
        private static int cacheFrame = -1;
        private static readonly Dictionary<string, int> cache = new Dictionary<string, int>();

        private static bool On(Player p)
        {
            return p != null && p == Player.m_localPlayer && Progress.Loaded && Talents.V("craft.storage") > 0f;
        }

        private static readonly AccessTools.FieldRef<Container, ZNetView> NView = AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
        /// <summary>
        /// Private method found by reflection; if it is absent, the access check is skipped.
        /// </summary>
        private static readonly System.Reflection.MethodInfo CheckAccess = AccessTools.Method(typeof(Container), "CheckAccess");

        private static List<Container> Near(Player p)
        {
            // Within a second of the last scan the same list comes back, whichever player is
            // passed.
            if (Time.time - nearAt < 1f) return near;
            nearAt = Time.time;
            near.Clear();
            long playerId = p.GetPlayerID();
            foreach (Container c in Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            {
                if (c == null) continue;
                if (c.GetComponent<TombStone>() != null) continue;              // corpse runs are their own mechanic
                if (c.GetComponent<Piece>() == null) continue;                  // only built chests
                if (c.GetComponentInParent<Vagon>() != null) continue;
                if (c.GetComponentInParent<Ship>() != null) continue;
                if (Vector3.Distance(c.transform.position, p.transform.position) > Range) continue;
                ZNetView nv = NView(c);
                if (nv == null || !nv.IsValid()) continue;
                if (c.IsInUse()) continue;
                // A false result or an exception leaves the chest out.
                try { if (CheckAccess != null && !(bool)CheckAccess.Invoke(c, new object[] { playerId })) continue; }
                catch (System.Exception) { continue; }
                if (!PrivateArea.CheckAccess(c.transform.position, 0f, false, false)) continue;
                near.Add(c);
            }
            return near;
        }

        private static int InChests(Player p, string name, int quality, bool matchWorldLevel)
        {
            // Clearing on each new frame means the same item is counted across the chests only
            // once per frame.
            if (cacheFrame != Time.frameCount) { cacheFrame = Time.frameCount; cache.Clear(); }
            string key = name + "|" + quality + "|" + matchWorldLevel;
            if (cache.TryGetValue(key, out int hit)) return hit;
            int n = 0;
            foreach (Container c in Near(p))
                if (c != null) n += c.GetInventory().CountItems(name, quality, matchWorldLevel);
            cache[key] = n;
            return n;
        }

        // Marks the crafting window's recipe updates and crafting; only there do chests count.
        [HarmonyPatch]
        private static class CraftingWindow
        {
            /// <summary>
            /// Patches only the names that exist on InventoryGui.
            /// </summary>
            static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                foreach (string nm in new[] { "UpdateRecipe", "UpdateRecipeList", "DoCrafting" })
                {
                    System.Reflection.MethodInfo m = AccessTools.Method(typeof(InventoryGui), nm);
                    if (m != null) yield return m;
                }
            }
            private static void Prefix() { depth++; }
            /// <summary>
            /// Finalizer runs even when the method throws, so depth can't stay raised. The clamp
            /// keeps it from going below zero, and returning the exception lets it carry on.
            /// </summary>
            private static System.Exception Finalizer(System.Exception __exception) { depth = Mathf.Max(0, depth - 1); return __exception; }
        }

        // Inside the crafting window the player's own count includes what the nearby chests hold.
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.CountItems))]
        private static class Count
        {
            private static void Postfix(Inventory __instance, string name, int quality, bool matchWorldLevel, ref int __result)
            {
                if (depth == 0 || raw) return;
                Player p = Player.m_localPlayer;
                // Only the player's own inventory gets the boost. The chest counts made inside
                // InChests are not boosted, so the count does not recurse.
                if (!On(p) || __instance != p.GetInventory()) return;
                __result += InChests(p, name, quality, matchWorldLevel);
            }
        }

        // Takes from the chests whatever the bag is short of before the game pays from the bag.
        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
        private static class Pay
        {
            private static void Prefix(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
            {
                if (depth == 0 || requirements == null || !On(__instance)) return;
                Inventory inv = __instance.GetInventory();
                int took = 0;
                foreach (Piece.Requirement r in requirements)
                {
                    if (r?.m_resItem == null) continue;
                    string name = r.m_resItem.m_itemData.m_shared.m_name;
                    // The amount at this quality times the multiplier, with the multiplier at
                    // least 1. Example: need 10 with 4 in the bag leaves 6 missing. Chests holding
                    // 3 and 5 then give 3 and 3.
                    int need = r.GetAmount(qualityLevel) * Mathf.Max(1, multiplier);
                    if (need <= 0) continue;
                    raw = true;                                     // our own code below must not see the talent
                    int inBag;
                    try { inBag = inv.CountItems(name, itemQuality, true); }
                    finally { raw = false; }
                    int missing = need - inBag;                     // the game pays the bag first and charges only the short amount
                    foreach (Container c in Near(__instance))
                    {
                        if (missing <= 0) break;
                        if (c == null) continue;
                        Inventory ci = c.GetInventory();
                        int here = Mathf.Min(missing, ci.CountItems(name, itemQuality, true));
                        if (here <= 0) continue;
                        ZNetView nv = NView(c);
                        // Chests that went invalid or came into use since the scan are skipped.
                        if (nv == null || !nv.IsValid() || c.IsInUse()) continue;
                        // Takes ownership of the chest's network object so that the removal is
                        // made by its owner.
                        if (!nv.IsOwner()) nv.ClaimOwnership();
                        ci.RemoveItem(name, here, itemQuality, true);
                        missing -= here;
                        took += here;
                    }
                }
                // the chest counts changed; the next read rebuilds them
                cacheFrame = -1;
                // took adds up every requirement, so the message gives the total taken from all
                // chests.
                if (took > 0) __instance.Message(MessageHud.MessageType.TopLeft, "Took " + took + (took == 1 ? " item" : " items") + " from your chests");
            }
        }

    }
}
