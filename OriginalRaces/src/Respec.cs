/*
 * Keeps each player's race-change allowance as strings in Player.m_customData: whether the free
 * change is used, a comma list of credited bosses, a count of paid changes, the time of the last
 * change, and the races already played. When a boss dies, its owning machine broadcasts a routed
 * RPC, and each peer whose local player stood within CreditRange banks that boss once. Hovering
 * Eikthyr's Vegvisir shows the current eligibility, and Shift+E there opens RaceMenu. TryChange
 * checks EligibilityFor, sets the race, then charges coins and updates the counters only if the
 * race actually changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace OriginalRaces
{
    /// <summary>
    /// Race changes at Eikthyr's Vegvisir (Shift+E opens the race menu).
    /// 
    /// The first change is free; every further one uses a credit earned from a boss
    /// (you must be within CreditRange metres when it falls) and costs Plugin.RaceChangeCost
    /// coins. Going back to a race you have played costs Plugin.ReturnCost coins instead.
    /// Changes share a cooldown of Plugin.RaceChangeCooldownDays in-game days.
    /// </summary>
    internal static class Respec
    {
        /// <summary>
        /// Every value under these keys is a string, so counts and times are parsed again on each
        /// read.
        /// </summary>
        private const string LastKey = "RotR.LastRaceChange";
        private const string FreeKey = "RotR.FreeChangeUsed";
        /// <summary>
        /// Boss prefab names, comma-separated; a name is stored once, so the same boss killed again
        /// earns nothing more.
        /// </summary>
        private const string CreditsKey = "RotR.BossCredits";
        /// <summary>
        /// Paid changes so far; Available subtracts it from the free change plus the credit count.
        /// </summary>
        private const string SpentKey = "RotR.CreditsSpent";
        private const string MigratedKey = "RotR.ChangeMigrated";
        private const string PlayedKey = "RotR.PlayedRaces";
        /// <summary>
        /// Both BossDown (sender) and RegisterRpc (handler) use this name, so they must match.
        /// </summary>
        private const string BossRpc = "RotR_BossDown";
        private const float CreditRange = 50f;
        private const string Coins = "$item_coins";

        /// <summary>
        /// Runs once per player because of MigratedKey. A player who has a change time but no
        /// migration mark is treated as having used the free change, with no paid changes counted.
        /// </summary>
        private static void Migrate(Player p)
        {
            if (p.m_customData.ContainsKey(MigratedKey)) return;
            if (p.m_customData.ContainsKey(LastKey))
            {
                p.m_customData[FreeKey] = "1";   // cooldown meant you had changed before
                p.m_customData[SpentKey] = "0";
            }
            p.m_customData[MigratedKey] = "1";
        }

        /// <summary>
        /// Only the exact string "1" counts as used.
        /// </summary>
        private static bool FreeUsed(Player p)
        { string s; return p.m_customData.TryGetValue(FreeKey, out s) && s == "1"; }

        private static int Spent(Player p)
        {
            string s;
            int n;
            // A missing or unparsable value reads as 0, and a negative value is clamped to 0.
            return p.m_customData.TryGetValue(SpentKey, out s) && int.TryParse(s, out n) ? Mathf.Max(0, n) : 0;
        }

        private static HashSet<string> Credits(Player p)
        {
            HashSet<string> set = new HashSet<string>();
            string s;
            // Empty entries are skipped, so an empty string or a trailing comma gives no credit.
            if (p.m_customData.TryGetValue(CreditsKey, out s))
                foreach (string x in s.Split(','))
                    if (x.Length > 0) set.Add(x);
            return set;
        }

        // ---------------------------------------------------------------
        // Races played: going back to one of them is paid in coins
        // instead of a boss credit
        // ---------------------------------------------------------------

        internal static HashSet<string> Played(Player p)
        {
            // Rebuilds the set from the saved list, adds the current race and any race with saved
            // EST.XP@ progress, and writes the list back only when something was added.
            var s = new HashSet<string>();
            string saved;
            if (p.m_customData.TryGetValue(PlayedKey, out saved))
                foreach (string id in saved.Split(',')) if (id.Length > 0) s.Add(id);
            bool changed = false;
            RaceDef cur = Effects.GetRace(p);
            if (cur != null && s.Add(cur.Id)) changed = true;
            // fold races that already have saved progress (EST.XP@ keys) into the set
            foreach (string k in p.m_customData.Keys)
                if (k.StartsWith("EST.XP@", StringComparison.Ordinal) && Races.Get(k.Substring(7)) != null
                    && s.Add(k.Substring(7))) changed = true;
            if (changed) p.m_customData[PlayedKey] = string.Join(",", s);
            return s;
        }

        /// <summary>
        /// Played counts the current race; TryChange rejects a change to the current race before
        /// this is used.
        /// </summary>
        internal static bool IsReturn(Player p, RaceDef to)
        { return to != null && Played(p).Contains(to.Id); }

        /// <summary>
        /// A negative config value becomes 0, which makes returns free.
        /// </summary>
        internal static int ReturnCost { get { return Mathf.Max(0, Plugin.ReturnCost.Value); } }

        /// <summary>
        /// A return uses no credit, so only the cooldown and the coin check apply; any other target
        /// goes through Eligibility.
        /// </summary>
        internal static string EligibilityFor(Player p, RaceDef to, out bool ok)
        {
            if (IsReturn(p, to))
            {
                ok = false;
                double left = CooldownLeft(p);
                if (left > 0) return "You can change race again in " + Effects.FormatTime(left);
                int have = CoinsOf(p);
                if (have < ReturnCost)
                    return "Going back to " + to.Name + " costs " + ReturnCost + " coins (you have " + have + ")";
                ok = true;
                return "Going back to " + to.Name + " costs " + ReturnCost + " coins";
            }
            return Eligibility(p, out ok);
        }

        internal static void RegisterRpc()
        {
            // The handler runs on every peer that receives the broadcast, but only that peer's
            // local player can be credited.
            ZRoutedRpc.instance.Register<string, Vector3>(BossRpc, (sender, boss, at) =>
            {
                Player p = Player.m_localPlayer;
                // A name containing a comma would split into several entries in the stored list,
                // so it is rejected.
                if (p == null || string.IsNullOrEmpty(boss) || boss.IndexOf(',') >= 0) return;
                if (Vector3.Distance(p.transform.position, at) > CreditRange) return;
                HashSet<string> set = Credits(p);
                // A boss already credited returns here with no message and no change to the saved
                // data.
                if (!set.Add(boss)) return;
                p.m_customData[CreditsKey] = string.Join(",", new List<string>(set));
                p.Message(MessageHud.MessageType.Center, "Boss defeated: you earned a race change (Shift+E at Eikthyr's Vegvisir)");
                Plugin.Log.LogInfo(p.GetPlayerName() + " earned a race change from " + boss + ".");
            });
        }

        internal static int Available(Player p)
        {
            Migrate(p);
            // Example: free change used, 2 bosses credited, 1 paid change gives 0 + 2 - 1 = 1; the
            // result never goes below 0.
            return Mathf.Max(0, (FreeUsed(p) ? 0 : 1) + Credits(p).Count - Spent(p));
        }

        internal static bool NextIsFree(Player p)
        { Migrate(p); return !FreeUsed(p); }

        internal static int CostNow(Player p) { return NextIsFree(p) ? 0 : Cost; }

        /// <summary>
        /// Checks run in order: credits left, then cooldown, then coins. The first failing check
        /// gives the message and leaves ok false.
        /// </summary>
        internal static string Eligibility(Player p, out bool ok)
        {
            ok = false;
            double left = CooldownLeft(p);
            int available = Available(p);
            if (available <= 0)
                return "No race change left: defeat a boss (be within " + CreditRange + " m) to earn another";
            if (left > 0) return "You can change race again in " + Effects.FormatTime(left);
            int cost = CostNow(p);
            int have = CoinsOf(p);
            if (have < cost) return "A race change costs " + cost + " coins (you have " + have + ")";
            ok = true;
            return NextIsFree(p)
                ? "Your first race change is free"
                : available + " race change" + (available == 1 ? "" : "s") + " earned from bosses"
                  + (cost > 0 ? " (" + cost + " coins each)" : "");
        }

        /// <summary>
        /// Matches "eikthyr", ignoring case, in the object name or in any location name the stone
        /// lists.
        /// </summary>
        private static bool IsEikthyrStone(Vegvisir v)
        {
            if (v == null) return false;
            if (v.gameObject.name.IndexOf("eikthyr", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (v.m_locations != null)
                foreach (Vegvisir.VegvisrLocation l in v.m_locations)
                    if (l != null && l.m_locationName != null
                        && l.m_locationName.IndexOf("eikthyr", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
            return false;
        }

        internal static int Cost { get { return Mathf.Max(0, Plugin.RaceChangeCost.Value); } }

        internal static int CoinsOf(Player p)
        { return p.GetInventory().CountItems(Coins, -1, true); }

        /// <summary>0 when ready, otherwise the seconds left</summary>
        internal static double CooldownLeft(Player p)
        {
            // A cooldown of zero or fewer days, a missing stamp or an unparsable stamp all mean
            // ready.
            float days = Plugin.RaceChangeCooldownDays.Value;
            string saved;
            double since;
            if (days <= 0 || !p.m_customData.TryGetValue(LastKey, out saved) || !double.TryParse(saved,
                NumberStyles.Float, CultureInfo.InvariantCulture, out since)) return 0;
            // a change recorded further ahead than a whole cooldown (another clock) is ignored
            double dayLen = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800;
            double left = (since + days * dayLen) - Effects.Now();
            // Example: 2 days at 1800 s gives a 3600 s window; a stamp at 1000 with Now at 2000
            // leaves 2600. If the stamp is more than 5 s ahead of Now, left exceeds 3605 and is
            // treated as 0.
            return left > days * dayLen + 5 ? 0 : Math.Max(0, left);
        }

        /// <summary>
        /// Reads the return state, free flag and price before SetRace, because Played afterwards
        /// includes the new race and would make every change look like a return.
        /// </summary>
        internal static bool TryChange(Player p, RaceDef to)
        {
            RaceDef cur = Effects.GetRace(p);
            if (to == null || to == cur) return false;
            string why;
            bool ok;
            why = EligibilityFor(p, to, out ok);
            if (!ok)
            {
                p.Message(MessageHud.MessageType.Center, why);
                return false;
            }
            bool returning = IsReturn(p, to);
            bool free = !returning && NextIsFree(p);
            int price = returning ? ReturnCost : CostNow(p);
            Effects.SetRace(p, to);
            // Reads the race back to confirm the change took; nothing has been charged or recorded
            // yet.
            if (Effects.GetRace(p) != to) return false; // refused; keep the credits and the coins
            if (price > 0) p.GetInventory().RemoveItem(Coins, price);

            // A return consumes neither the free change nor a credit, only coins.
            if (!returning)
            {
                if (free) p.m_customData[FreeKey] = "1";
                else p.m_customData[SpentKey] = (Spent(p) + 1).ToString(CultureInfo.InvariantCulture);
            }
            Played(p);                                  // remember this race
            Effects.ResetPower(p);                      // powers are per race: a new race starts fresh
            // Stored in invariant culture so CooldownLeft can parse it back, which starts the
            // cooldown.
            p.m_customData[LastKey] = Effects.Now().ToString(CultureInfo.InvariantCulture);
            Looks.ApplyInWorld(p, to);
            Effects.Tick(p);
            PowerVfx.Play(p, PowerVfx.Kind.Reborn, 1.5f);
            string course = returning ? "You return to the " + to.Name : "You are reborn as " + to.Name;
            p.Message(MessageHud.MessageType.Center, course
                + (price > 0 ? " (-" + price + " coins)" : free ? " (free change)" : ""));
            Plugin.Log.LogInfo(p.GetPlayerName() + " changed race at Eikthyr's Vegvisir: "
                + (cur != null ? cur.Name : "none") + " -> " + to.Name
                + (free ? ", free change." : ", boss credit, " + price + " coins."));
            return true;
        }

        /// <summary>Every boss death is announced to the world; whoever stands close to it banks the credit</summary>
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class BossDown
        {
            /// <summary>
            /// Errors are logged as a warning instead of being thrown out of OnDeath.
            /// </summary>
            private static void Postfix(Character __instance)
            {
                try
                {
                    if (__instance == null || !__instance.IsBoss()) return;
                    ZNetView zn = __instance.GetComponent<ZNetView>();
                    // only the machine that simulates the boss announces it (the dedicated
                    // server when there is one, on a listen server the host)
                    if (zn == null || !zn.IsValid() || !zn.IsOwner() || ZRoutedRpc.instance == null) return;
                    // Sends the prefab name rather than the display name, along with the death
                    // position used for the range check.
                    ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, BossRpc,
                        Utils.GetPrefabName(__instance.gameObject), __instance.transform.position);
                }
                catch (Exception e) { Plugin.Log.LogWarning("Boss credit: " + e.Message); }
            }
        }

        [HarmonyPatch(typeof(Vegvisir), nameof(Vegvisir.GetHoverText))]
        private static class Hover
        {
            /// <summary>
            /// Low priority runs this after default-priority postfixes, so the race line goes after
            /// their text.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(Vegvisir __instance, ref string __result)
            {
                if (!IsEikthyrStone(__instance) || Player.m_localPlayer == null) return;
                string why;
                bool ok;
                why = Eligibility(Player.m_localPlayer, out ok);
                string line = "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Change race"
                    + "\n<color=" + (ok ? "#8fd07a" : "#c0b8a8") + ">"
                    + why + "</color>"
                    + (Played(Player.m_localPlayer).Count > 1
                        ? "\n<color=#c0b8a8>Going back to a race you played: " + ReturnCost + " coins</color>"
                        : "");
                // Localize turns the $KEY tokens into the bound key names.
                __result += Localization.instance != null ? Localization.instance.Localize(line) : line;
            }
        }

        /// <summary>Shift+E opens the menu; a plain E keeps the stone's own use</summary>
        [HarmonyPatch(typeof(Vegvisir), nameof(Vegvisir.Interact))]
        private static class Use
        {
            /// <summary>
            /// Returning true lets the stone's own Interact run. Only a non-held alternate use by
            /// the local player on Eikthyr's stone opens the menu and skips the original.
            /// </summary>
            private static bool Prefix(Vegvisir __instance, Humanoid character, bool hold, bool alt, ref bool __result)
            {
                if (!alt || hold || character != Player.m_localPlayer || !IsEikthyrStone(__instance)) return true;
                RaceMenu.OpenRespec();
                __result = true;
                return false;
            }
        }
    }
}
