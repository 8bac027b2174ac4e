/*
 * Adds the local player's pickup.range bonus to the game's auto-pickup range for the length of
 * each Player.AutoPickup call, then removes it, and provides the pickupcheck console command that
 * diagnoses nearby ground items. The Harmony prefix raises m_autoPickupRange and records the
 * amount in a shared field. The postfix subtracts exactly that amount, so between calls the stored
 * range holds the game's own value. The command reads that unmodified range, adds the bonus
 * itself, and tests up to six nearby items against range, pickup flags, inventory room and carry
 * weight.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;

namespace RentaZa;

// `pickupcheck` prints, for each item near the player, why Player.AutoPickup would or would
// not take it. The Pantry Reach talent (pickup.range) widens the game's pickup range, but only
// while Player.AutoPickup runs for the local player.
internal static class PickupCheck
{
    /// <summary>
    /// Field accessor looked up by name; Range(p) is a ref to the player's m_autoPickupRange, so +=
    /// and -= write straight into the instance.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, float> Range = AccessTools.FieldRefAccess<Player, float>("m_autoPickupRange");
    /// <summary>
    /// Read with GetValue(null) below, as a static field; when the field is not found, the command
    /// reports auto pickup as OFF.
    /// </summary>
    private static readonly System.Reflection.FieldInfo AutoOn = AccessTools.Field(typeof(Player), "m_enableAutoPickup");

    [HarmonyPatch(typeof(Player), nameof(Player.AutoPickup))]
    private static class PickupRange
    {
        /// <summary>
        /// Bonus applied by the prefix during the current AutoPickup call. It is shared by every
        /// player's calls, so each prefix resets it first and the postfix only undoes a non-zero
        /// amount.
        /// </summary>
        private static float added;
        /// <summary>
        /// Priority.Last runs this prefix after other prefixes and Priority.First runs the postfix
        /// before other postfixes, so only the original method sees the widened range. Example:
        /// range 2 with bonus 1.5 is 3.5 inside AutoPickup and 2 again after the postfix.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(Player __instance)
        {
            added = 0f;
            // Other players' calls leave added at 0, so their postfix changes nothing.
            if (__instance == null || __instance != Player.m_localPlayer) return;
            float bonus = Talents.V("pickup.range");
            if (bonus <= 0f) return;
            Range(__instance) += bonus;
            added = bonus;
        }
        [HarmonyPriority(Priority.First)]
        private static void Postfix(Player __instance)
        {
            if (added == 0f || __instance == null) return;
            Range(__instance) -= added;
            added = 0f;
        }
    }

    internal class Command : ConsoleCommand
    {
        public override string Name => "pickupcheck";
        public override string Help => "RentaZa: explain why items near you are (not) auto-picked up";
        public override bool IsCheat => false;

        public override void Run(string[] args)
        {
            Player p = Player.m_localPlayer;
            if (p == null) { Print("No player."); return; }
            Inventory inv = p.GetInventory();
            bool auto = AutoOn != null && (bool)AutoOn.GetValue(null);
            // Outside AutoPickup the stored range holds no bonus, so it is added here to show the
            // effective range.
            float game = Range(p);
            float range = game + Talents.V("pickup.range");
            float weight = inv.GetTotalWeight();
            float maxWeight = p.GetMaxCarryWeight();
            Print("Auto pickup: " + (auto ? "ON" : "OFF (press the auto-pickup key, default V, to turn it on)"));
            Print("Pickup range " + range.ToString("0.0") + " m" + (Talents.V("pickup.range") > 0f ? " (incl. +" + Talents.V("pickup.range").ToString("0.#") + " m Pantry Reach)" : "") + " | weight " + weight.ToString("0.#") + " / " + maxWeight.ToString("0.#") + " | free slots " + inv.GetEmptySlots());

            // Distance is measured from one metre above the player's position; only the six
            // nearest items within 8 m are kept, nearest first.
            List<(ItemDrop d, float dist)> near = Object.FindObjectsOfType<ItemDrop>().Where(d => d != null && d.m_itemData != null).Select(d => (d, dist: Vector3.Distance(d.transform.position, p.transform.position + Vector3.up))).Where(x => x.dist <= 8f).OrderBy(x => x.dist).Take(6).ToList();
            if (near.Count == 0) { Print("No items on the ground within 8 m. Drop one (or stand next to one) and run this again."); return; }
            foreach ((ItemDrop d, float dist) in near)
            {
                ItemDrop.ItemData item = d.m_itemData;
                List<string> reasons = new List<string>();
                if (!d.m_autoPickup) reasons.Add("this item is never auto-picked (game or mod setting)");
                if (dist > range) reasons.Add("outside the pickup range");
                bool pickable = true;
                // Each game check has its own try; an exception keeps the default, so that check
                // adds no reason and the remaining checks still run.
                try { pickable = d.CanPickup(true); } catch { }
                if (!pickable) reasons.Add("not pickable yet (just dropped, or another player owns it)");
                try { if (d.InTar()) reasons.Add("stuck in tar"); } catch { }
                bool fits = true;
                try { fits = inv.CanAddItem(item, -1); } catch { }
                if (!fits) reasons.Add("inventory says it has no room (full, or a mod reserves the free slots)");
                // Current carried weight plus this stack's weight; e.g. 290 carried, a 15-weight
                // stack and max 300 gives 305, so the reason is listed.
                if (item.GetWeight(-1) + weight > maxWeight) reasons.Add("would put you over max carry weight");
                Print("- " + Localization.instance.Localize(item.m_shared.m_name) + " x" + item.m_stack + " at " + dist.ToString("0.0") + " m: " + (reasons.Count == 0 ? "OK, should be picked up" : string.Join("; ", reasons)));
            }
        }

        /// <summary>
        /// Output goes to the console when one exists and always to the BepInEx log with a prefix.
        /// </summary>
        private static void Print(string s) { Console.instance?.Print(s); Plugin.Log.LogInfo("pickupcheck: " + s); }
    }
}
