/*
 * Adds a crossbow talent branch to the tree with id frostborn.def and keeps a loaded crossbow
 * loaded across weapon swaps. Init builds the nodes through Add, which chains each node to the one
 * before it, registers it in Talents.ById and records a Spot with its art position and link for
 * drawing. Remember, a prefix on unequipping, puts the local player's loaded crossbow into a set.
 * Restore, a postfix on equipping, takes it back out and marks it loaded again. Both patches act
 * only when Keeps holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RentaZa
{
    // The crossbow branch: every talent hangs off the one before it.
    internal static class FrostString
    {
        internal const string TreeId = "frostborn.def";
        internal static void Init()
        {
            TreeDef tree = Talents.Trees.FirstOrDefault(t => t.Id == TreeId);
            // A non-empty Spots means Init has already run, so nodes are never added twice;
            // without the tree, nothing is added.
            if (tree == null || Spots.Count > 0) return;
            Node reload = Add(tree, new Node { Name = "Quick Reload", MaxRank = 3, Cost = 1,
                Tier = Tier.Basic, Icon = "DrawSpeed", Fmt = Fmt.Pct,
                Text = "Crossbows reload 8% faster per rank" }
                .And("xbow.reload", 0.08f), new Vector2(622f, 155f), null);
            Add(tree, new Node { Name = "Kept Loaded", MaxRank = 1, Cost = 2, Tier = Tier.Basic, Icon = "Steady", Fmt = Fmt.Flag,
                Text = "A loaded crossbow stays loaded when you switch to another weapon or put it away. Carry two or three loaded crossbows and swap between them" }
                .And("xbow.keep", 1f), new Vector2(524f, 229f), reload);
        }

        private static readonly Vector2 TopTip = new Vector2(775f, 40f);
        internal static readonly List<HearthBranches.Spot> Spots = new List<HearthBranches.Spot>();

        private static Node Add(TreeDef tree, Node n, Vector2 art, Node from)
        {
            // The id is the tree id plus the name's letters and digits, so "Quick Reload" gives
            // "frostborn.def.QuickReload".
            n.Id = tree.Id + "." + new string(n.Name.Where(char.IsLetterOrDigit).ToArray());
            n.Tree = tree; n.Index = tree.Nodes.Count;
            n.Predecessors = from == null ? Array.Empty<Node>() : new[] { from };
            tree.Nodes.Add(n); Talents.ById[n.Id] = n;
            // A node with no predecessor draws its link from TopTip instead of from another node.
            Spots.Add(new HearthBranches.Spot { Node = n, Art = art, From = from,
                StartArt = from != null ? (Vector2?)null : TopTip, PaintedLink = true });
            return n;
        }

        internal static bool Has(Node n)
        {
            return Spots.Any(sp => sp.Node == n);
        }

        // Only the local player, once progress is loaded and the talent is learned.
        private static bool Keeps(Humanoid h)
        {
            return h != null && h == Player.m_localPlayer
                && Progress.Loaded && Talents.V("xbow.keep") > 0f;
        }

        // Swapping away a loaded crossbow: remember it.
        private static readonly HashSet<ItemDrop.ItemData> loaded = new HashSet<ItemDrop.ItemData>();

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
        private static class Remember
        {
            private static void Prefix(Humanoid __instance, ItemDrop.ItemData item)
            {
                if (item == null || !Keeps(__instance))
                {
                    // If the local player does not have the talent, any remembered crossbows are
                    // forgotten.
                    if (__instance == Player.m_localPlayer && Talents.V("xbow.keep") <= 0f) loaded.Clear();
                    return;
                }
                Player p = (Player)__instance;
                // An item is remembered only if it is the one in m_weaponLoaded and its attack
                // needs a reload.
                if (WeaponLoaded(p) == item && item.m_shared.m_attack != null && item.m_shared.m_attack.m_requiresReload) loaded.Add(item);
            }
        }

        /// <summary>
        /// Reads the private m_weaponLoaded field of Player.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, ItemDrop.ItemData> WeaponLoaded =
            AccessTools.FieldRefAccess<Player, ItemDrop.ItemData>("m_weaponLoaded");

        private static readonly MethodInfo SetWeaponLoaded =
            AccessTools.Method(typeof(Player), "SetWeaponLoaded");

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        private static class Restore
        {
            private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
            {
                // Remove takes the item out of the set on any successful equip of it, so one swap
                // restores it at most once.
                if (!__result || item == null || !loaded.Remove(item) || !Keeps(__instance)) return;
                Player p = (Player)__instance;
                // SetWeaponLoaded is private and is called by reflection, and only when the
                // equipped item is the current weapon.
                if (p.GetCurrentWeapon() == item) SetWeaponLoaded.Invoke(p, new object[] { item });
            }
        }
    }
}
