using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using HarmonyLib;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RentaZa
{
    // Per-character XP, level and ranks (one row per talent, so a tree can grow without compatibility work).
    internal static class Progress
    {
        // All of this lives in the character's customData, so it follows the character to any server.
        private const string KXp = "EST.XP", KRanks = "EST.Ranks", KAttr = "EST.Attr", KBosses = "EST.Bosses", KResets = "EST.Resets", KFirsts = "EST.Firsts",
            KTreeVer = "EST.TreeVersion", KXpCurve = "EST.XPCurveVersion", XpCurveVersion = "1",
            RaceKey = "RotR.Race", KSlot = "EST.SlotRace", KSkillMax = "EST.SkillMax", KUndo = "EST.Undo";
        internal const int MaxLevel = 50;
        internal const double FirstLevelXp = 10; // kills of normal creatures needed for level 2.
        private const double XpGrowth = 1.15;     // level n+1 costs 15% more than level n.
        internal static bool Loaded;

        private static Player owner;               // whose customData we're editing
        private static readonly Dictionary<string, int> ranks = new Dictionary<string, int>();
        // Ranks that are learned but not applied yet: they don't count until Show Talents
        // applies them, and a logout before that drops them.
        private static readonly List<string> pending = new List<string>();
        // Applied ranks you can still take back for free (at most FreeUndos), one entry per rank.
        private static readonly List<string> undoable = new List<string>();
        private static readonly HashSet<string> bosses = new HashSet<string>();
        internal static double Xp;
        internal const int FreeUndos = 3; // mis-clicks you can take back without it counting as a respec
        // The race the loaded data belongs to.
        private static string lastRace;
        private static readonly HashSet<string> firsts = new HashSet<string>(); // first kills by prefab id

        internal static int PendingCount { get { return pending.Sum(id => Talents.ById[id].Cost); } }
        internal static int UndoCount { get { return undoable.Count; } }
        internal static int PendingRank(Node n) { return pending.Count(id => id == n.Id); }
        internal static Node LastPending { get { return pending.Count > 0 && Talents.ById.TryGetValue(pending[pending.Count - 1], out var n) ? n : null; } }
        internal static Node LastApplied { get { return undoable.Count > 0 && Talents.ById.TryGetValue(undoable[undoable.Count - 1], out var n) ? n : null; } }

        // Respec price by the number already done (0-based): the trophy asked for rises with each respec.
        private static readonly (string, string)[] RespecTrophies =
        {
            ("TrophyEikthyr", "Eikthyr"), ("TrophyTheElder", "The Elder"), ("TrophyBonemass", "Bonemass"),
            ("TrophyDragonQueen", "Moder"), ("TrophyGoblinKing", "Yagluth"), ("TrophySeekerQueen", "The Queen")
        };
        internal static int Resets;
        internal static float PopupXp;
        internal static float PopupTime;
        /// <summary>
        /// A count of 0 (or negative) costs 500 and the first trophy. A count of 1 costs 1000 and
        /// the second trophy. Counts past the table's end keep asking for the last trophy.
        /// </summary>
        internal static (int cost, string item, string label) RespecPrice(int completed) =>
            (completed <= 0 ? 500 : 1000, RespecTrophies[Mathf.Clamp(completed, 0, RespecTrophies.Length - 1)].Item1, RespecTrophies[Mathf.Clamp(completed, 0, RespecTrophies.Length - 1)].Item2);

        internal static void EnsureLoaded(Player p)
        {
            // With no player, all state is released, so the next player triggers a full load.
            if (p == null) { Loaded = false; owner = null; Talents.Invalidate(); return; }
            if (Loaded && owner == p)
            {
                // A race change must also switch where the data lives: trees, points and
                // bonuses are per race. Everything is saved under the old race first.
                var race = RaceId;
                if (race != lastRace)
                {
                    // Save writes the in-memory progress to the live keys before SwapRace moves
                    // those keys under the old race. Swapping first would write the old race's
                    // progress over the new race's restored keys.
                    Save();
                    SwapRace(p, Slot(lastRace), Slot(race));
                    Loaded = false;
                    owner = null; // force the reload below
                    EnsureLoaded(p);
                    Effects.Refresh(p); // also sweeps the old race's bonuses off
                    p.Message(MessageHud.MessageType.Center, "Talents of this race: level " + Level + " (" + FreePoints + " free points)");
                }
                return;
            }
            owner = p;
            var slot = Slot(RaceId);
            // Per-race keys follow whichever race the slot says is current.
            if (!p.m_customData.TryGetValue(KSlot, out var slotRace) || string.IsNullOrEmpty(slotRace)) p.m_customData[KSlot] = slot;
            else if (slotRace != slot) SwapRace(p, slotRace, slot);
            try { Professions.BuildLodge(); } catch (Exception) { } // must not stop the talents themselves
            // Every collection is emptied before reading, so nothing from another character or
            // race survives the reload.
            ranks.Clear(); bosses.Clear(); firsts.Clear(); pending.Clear(); undoable.Clear();
            Talents.Invalidate();
            Xp = Get(p, KXp, 0);
            // A missing or different curve marker means the XP was saved on the old curve and is
            // converted before anything reads it.
            bool needXpMigration = !p.m_customData.TryGetValue(KXpCurve, out var xpCurveVersion) || xpCurveVersion != XpCurveVersion;
            if (needXpMigration) Xp = MigrateXp(Xp);
            Resets = (int)Get(p, KResets, 0);
            // TreeVersion is a policy marker: when it is not 8, ranks outside the allow-list are
            // dropped. Profession ranks always stay; from version 7, ranks outside the rebuilt
            // frostborn and hearthfolk trees stay too.
            int treeVersion = (int)Get(p, KTreeVer, 0);
            bool markerOk = treeVersion == Talents.TreeVersion;
            if (p.m_customData.TryGetValue(KRanks, out string encoded) && !string.IsNullOrEmpty(encoded))
                foreach (string part in encoded.Split(','))
                {
                    var kv = part.Split(':');
                    if (kv.Length == 2 && Talents.ById.TryGetValue(kv[0], out Node n) && int.TryParse(kv[1], out int r))
                        if (markerOk || n.Prefabs != null || (treeVersion == 7 && n.Tree.Race != "frostborn" && n.Tree.Race != "hearthfolk"))
                            ranks[n.Id] = Mathf.Clamp(r, 0, n.MaxRank);
                }
            // The undo list is restored only for data at version 8. Each id is kept at most as
            // many times as its saved rank, and profession nodes are excluded.
            if (markerOk && p.m_customData.TryGetValue(KUndo, out string undo) && !string.IsNullOrEmpty(undo))
                foreach (string id in undo.Split(','))
                    if (Talents.ById.TryGetValue(id, out Node n) && n.Prefabs == null && undoable.Count(x => x == id) < (ranks.TryGetValue(id, out int r) ? r : 0)) undoable.Add(id);
            while (undoable.Count > FreeUndos) undoable.RemoveAt(0); // at most FreeUndos long
            p.m_customData.Remove(KAttr); // attributes are no longer used
            if (p.m_customData.TryGetValue(KBosses, out string done))
                foreach (string b in done.Split(','))
                    if (b.Length > 0) bosses.Add(b);
            if (p.m_customData.TryGetValue(KFirsts, out string firstsDone))
                foreach (string f in firstsDone.Split(','))
                    if (f.Length > 0) firsts.Add(f);
            Loaded = true;
            lastRace = RaceId;
            if (!markerOk)
            {
                p.m_customData[KTreeVer] = "8";
                Save();
                if (Level > 1 && (treeVersion != 7 || lastRace == "hearthfolk" || lastRace == "frostborn"))
                    p.Message(MessageHud.MessageType.Center, "The talent trees changed: points in rebuilt trees were refunded (" + Plugin.MenuKey.Value + ")");
            }
            else if (needXpMigration) Save(); // persist the curve migration once
            // If points shrink, for example after PointsPerLevel is lowered, the ranks are reset
            // without counting against Resets.
            if (!ExternalLevel && SpentPoints > TotalPoints) ResetAll(false); // you cannot spend what your level does not buy
            Plugin.Log.LogInfo("Talents loaded for " + p.GetPlayerName() + ": level " + Level + ", " + FreePoints + " free talent points.");
        }

        // No race gets its own slot too.
        private static string Slot(string race) => string.IsNullOrEmpty(race) ? "none" : race;

        // The player's per-race keys follow their current race: the progress is stored under the
        // race it was earned as and restored when that race comes back.
        private static readonly string[] RaceKeys = { KXp, KRanks, KResets, KFirsts, KTreeVer, KSkillMax, KUndo };
        private static void SwapRace(Player p, string from, string to)
        {
            if (from == to) return;
            var d = p.m_customData;
            // True when at least one per-race key is already stored under the target slot, meaning
            // that race has progress to restore.
            bool toStored = RaceKeys.Any(k => d.ContainsKey(k + "@" + to));
            // Leaving "no race" for a race with nothing stored only relabels the slot, so progress
            // earned without a race carries over to the new race.
            if (from == "none" && !toStored) { d[KSlot] = to; return; } // adopting a race: its own progress may already be running
            foreach (string k in RaceKeys)
            {
                // The live value is stashed as key@from. A key that is absent live also removes
                // any stale stashed copy, so a restore never brings back older data.
                if (d.TryGetValue(k, out string v)) d[k + "@" + from] = v; else d.Remove(k + "@" + from);
                // The stored copy is deleted once restored, so each key exists either live or
                // stashed, never both.
                if (d.TryGetValue(k + "@" + to, out string w)) { d[k] = w; d.Remove(k + "@" + to); }
                else d.Remove(k);
            }
            // Marking a fresh race as version 8 keeps the loader's allow-list from filtering it.
            // The skill baseline is stored as "skillId:floorLevel" pairs.
            if (!toStored)
            {
                // A race starting fresh records the skill levels it enters with as its baseline,
                // so a later reload doesn't read them as earned.
                d[KTreeVer] = Talents.TreeVersion.ToString(CultureInfo.InvariantCulture);
                try { d[KSkillMax] = string.Join(",", p.GetSkills().GetSkillList().Select(sk => ((int)sk.m_info.m_skill).ToString(CultureInfo.InvariantCulture) + ":" + Mathf.FloorToInt(sk.m_level))); }
                catch (Exception) { }
            }
            d[KSlot] = to;
            Plugin.Log.LogInfo("Talents: progress of " + from + " stored, " + (toStored ? "progress of " + to + " restored" : to + " starts fresh") + ".");
        }

        private static double Get(Player p, string key, double def)
            => p.m_customData.TryGetValue(key, out string s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : def;

        private static void Save()
        {
            Player p = owner;
            // Only the local player's data is written. A stale owner is ignored.
            if (p == null || p != Player.m_localPlayer) return;
            // The "R" format with the invariant culture makes the value parse back exactly through
            // Get, even on machines that use a decimal comma.
            p.m_customData[KXp] = Xp.ToString("R", CultureInfo.InvariantCulture);
            p.m_customData[KXpCurve] = XpCurveVersion;
            // Pending ranks are stored as applied: a logout before Apply() must not keep them.
            p.m_customData[KRanks] = string.Join(",", ranks.Select(kv => new KeyValuePair<string, int>(kv.Key, kv.Value - pending.Count(id => id == kv.Key)))
                .Where(kv => kv.Value > 0).Select(kv => kv.Key + ":" + kv.Value));
            p.m_customData[KUndo] = string.Join(",", undoable);
            p.m_customData[KBosses] = string.Join(",", bosses);
            p.m_customData[KResets] = Resets.ToString(CultureInfo.InvariantCulture);
            p.m_customData[KFirsts] = string.Join(",", firsts);
        }

        // Level n costs FirstLevelXp * (XpGrowth^(n-1) - 1) / (XpGrowth - 1), so the first
        // levels come quickly.
        internal static double XpFor(int level) => level <= 1 ? 0 : FirstLevelXp * (Math.Pow(XpGrowth, level - 1) - 1) / (XpGrowth - 1) * CurveMultiplier;
        /// <summary>
        /// The floor of 0.01 keeps the thresholds positive. Changing this setting moves every
        /// threshold, so the same saved XP can show a different level.
        /// </summary>
        private static double CurveMultiplier => Mathf.Max(0.01f, Plugin.XpCurve.Value);
        // Level thresholds from the old curve. Saved XP is converted level by level, keeping
        // the progress within the current level.
        private static double OldXpFor(int level) => level <= 1 ? 0 : 4.55 * Math.Pow(0.6 * (level - 1), 2.79) * CurveMultiplier;
        private static double MigrateXp(double xp)
        {
            int level = 1;
            while (level < MaxLevel && xp >= OldXpFor(level + 1)) level++;
            // At MaxLevel there is no next threshold, so the surplus beyond the old threshold is
            // kept as is.
            if (level == MaxLevel) return XpFor(level) + Math.Max(0, xp - OldXpFor(level));
            // Keeps the fraction of the way through the current level. For example, XP halfway
            // between old levels 2 and 3 becomes 10 + 0.5 * (21.5 - 10) = 15.75 at a multiplier of
            // 1.
            double ratio = Math.Max(0, (xp - OldXpFor(level)) / (OldXpFor(level + 1) - OldXpFor(level)));
            return XpFor(level) + ratio * (XpFor(level + 1) - XpFor(level));
        }
        internal static int LevelOf(double xp)
        {
            int level = 1;
            while (level < MaxLevel && xp >= XpFor(level + 1)) level++;
            return level;
        }
        internal static int Level => LevelOf(Xp);
        // Point of View, or else EpicMMO, owns the level and the points while installed.
        internal static int ActiveLevel => PovCompat.Active ? PovCompat.Level : (EpicMMOCompat.Active ? EpicMMOCompat.Level : Level);
        internal static bool ExternalLevel => PovCompat.Active || EpicMMOCompat.Active;
        /// <summary>
        /// A level 10 character at 1 point per level has 9 points. A negative setting counts as 0.
        /// </summary>
        internal static int TotalPoints => PovCompat.Active ? PovCompat.Points : (EpicMMOCompat.Active ? EpicMMOCompat.Points : (Level - 1) * Mathf.Max(0, Plugin.PointsPerLevel.Value));
        /// <summary>
        /// Ranks in inactive trees cost nothing here. Pending ranks count as spent because ranks
        /// already includes them.
        /// </summary>
        internal static int SpentPoints => ranks.Where(kv => Talents.ById.TryGetValue(kv.Key, out var n) && Talents.Active(n.Tree))
            .Sum(kv => kv.Value * Talents.ById[kv.Key].Cost);
        // Ranks in a tree, cumulative cost: the number a tree's opening requirement counts.
        internal static int PointsIn(TreeDef t) => t.Nodes.Sum(n => Rank(n) * n.Cost);

        // The race id of whoever is logged in (null when there is none).
        internal static string RaceId => Plugin.RacesInstalled && owner != null && owner.m_customData.TryGetValue(RaceKey, out var r) && !string.IsNullOrEmpty(r) ? r : null;
        internal static int FreePoints => Mathf.Max(0, TotalPoints - SpentPoints);

        internal static int Rank(Node n) => ranks.TryGetValue(n.Id, out int r) ? r : 0;

        // Every kill is worth something: big reward for bosses, a stream for regular
        // creatures. All of it goes through here so the HUD can float it up.
        internal static void AddXp(double amount, string why, bool fixedReward = false)
        {
            Player p = Player.m_localPlayer;
            if (p == null || amount <= 0) return;
            if (ExternalLevel) return;
            EnsureLoaded(p);
            // The rate multiplier scales every reward except fixed ones; a rate of 0 stops all XP.
            float rate = Mathf.Max(0, Plugin.XpMultiplier.Value);
            // A rate of 0 stops even fixed rewards.
            if (rate == 0) return;
            if (!fixedReward) amount *= rate;
            if (amount <= 0) return;
            int before = Level;
            Xp += amount;
            int after = Level;
            Save();
            // Rewards within 2.5 s of the last one add to the same popup. For example, 5 XP and
            // then 3 XP a second later show 8.
            PopupXp = (Time.time - PopupTime < 2.5f ? PopupXp : 0) + (float)amount;
            PopupTime = Time.time;
            Plugin.Log.LogDebug("+" + amount.ToString("0.#") + " XP (" + why + ")");
            if (after > before)
            {
                int earned = (after - before) * Plugin.PointsPerLevel.Value;
                p.Message(MessageHud.MessageType.Center, "<color=#ffd166>Level " + after + "</color>\n+" + earned + " talent point" + (earned == 1 ? "" : "s") + "  (" + Plugin.MenuKey.Value + ")");
                Fx(p);
            }
        }

        private static void Fx(Player p)
        {
            try
            {
                ZNetScene z = ZNetScene.instance;
                // Falls back to a second effect. If neither prefab exists nothing is spawned, and
                // errors are swallowed so a level-up is never interrupted.
                GameObject prefab = z != null ? z.GetPrefab("vfx_HealthUpgrade") ?? z.GetPrefab("fx_guardstone_activate") : null;
                if (prefab != null) UnityEngine.Object.Instantiate(prefab, p.transform.position, Quaternion.identity);
            }
            catch { }
        }

        // Kills within KillShareRange meters count for every living player nearby.
        // Bosses pay once per character.
        internal static void OnKill(Vector3 pos, float xp, string boss, string prefab, string displayName)
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead() || Vector3.Distance(p.transform.position, pos) > Plugin.KillShareRange.Value) return;
            if (string.Equals(prefab, "piece_TrainingDummy", StringComparison.OrdinalIgnoreCase))
            {
                AddXp(1, "T.W.I.G.", true); // the training dummy pays a fixed point
                return;
            }
            EnsureLoaded(p);
            if (!string.IsNullOrEmpty(boss))
            {
                // A boss already on record, or one missing from BossXp, earns nothing at all, not
                // even normal kill XP.
                if (bosses.Contains(boss) || !BossXp.TryGetValue(boss, out int reward)) return;
                // Recorded before AddXp so that AddXp's Save persists it.
                bosses.Add(boss);
                AddXp(reward * Plugin.BossXpMultiplier.Value, "first kill of " + boss);
            }
            else if (!string.IsNullOrEmpty(prefab) && !firsts.Contains(prefab) && Plugin.FirstKillMultiplier.Value > 1f)
            {
                firsts.Add(prefab);
                // For example, xp 20 at multiplier 3 with a minimum of 50 pays max(50, 60) = 60.
                double first = Math.Max(Plugin.FirstKillMinXp.Value, xp * Plugin.FirstKillMultiplier.Value);
                string enemy = Localization.instance != null ? Localization.instance.Localize(displayName ?? prefab) : prefab;
                p.Message(MessageHud.MessageType.TopLeft, "First kill: " + enemy);
                AddXp(first, "first kill of " + prefab);
            }
            else
                AddXp(xp, "kill");
        }

        // Scales with the creature's max health and its star level.
        internal static float KillXp(Character c) => c.GetMaxHealth() / Mathf.Max(1f, Plugin.KillXpDivisor.Value) * (1f + 0.5f * Mathf.Max(0, c.GetLevel() - 1));

        // Flat rewards for the first kill of each boss.
        private static readonly Dictionary<string, int> BossXp = new Dictionary<string, int>
        {
            { "$enemy_eikthyr", 300 }, { "$enemy_gdking", 600 }, { "$enemy_bonemass", 1000 },
            { "$enemy_dragon", 1500 }, { "$enemy_goblinking", 2000 }, { "$enemy_seekerqueen", 3000 }, { "$enemy_fader", 4000 }
        };
        // Boss global keys and the per-character done flags they correspond to.
        private static readonly Dictionary<string, string> BossKeys = new Dictionary<string, string>
        {
            { "defeated_eikthyr", "$enemy_eikthyr" }, { "defeated_gdking", "$enemy_gdking" }, { "defeated_bonemass", "$enemy_bonemass" },
            { "defeated_dragon", "$enemy_dragon" }, { "defeated_goblinking", "$enemy_goblinking" }, { "defeated_queen", "$enemy_seekerqueen" },
            { "defeated_fader", "$enemy_fader" }
        };
        private static readonly Dictionary<string, string> BossNames = new Dictionary<string, string>
        {
            { "defeated_eikthyr", "Eikthyr" }, { "defeated_gdking", "The Elder" }, { "defeated_bonemass", "Bonemass" },
            { "defeated_dragon", "Moder" }, { "defeated_goblinking", "Yagluth" }, { "defeated_queen", "The Queen" },
            { "defeated_fader", "Fader" }
        };
        internal static bool IsKnownBoss(string name) => name != null && BossXp.ContainsKey(name);
        /// <summary>
        /// Unknown keys are returned as given.
        /// </summary>
        internal static string BossName(string key) => key != null && BossNames.TryGetValue(key.Trim(), out var n) ? n : key;
        // A boss gate opens when the world's global key is set, or when this character
        // has its own first kill of that boss on record.
        internal static bool BossDone(string key)
        {
            // An empty or whitespace key counts as passed.
            if (string.IsNullOrWhiteSpace(key)) return true; // no gate opens anyway
            key = key.Trim();
            try { if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key)) return true; }
            catch { }
            // Keys not listed in BossKeys stay closed unless the world has the global key.
            return BossKeys.TryGetValue(key, out var name) && bosses.Contains(name);
        }

        // What stands between the character and a certain option. Null means nothing.
        internal static string WhyNot(Node n)
        {
            if (!Loaded) return "Not in the world";
            if (n.Planned) return n.NeedsMod == null ? "Planned: not in the game yet" : "Needs the " + n.NeedsMod + " mod";
            if (Rank(n) >= n.MaxRank) return "Maxed";
            if (!Talents.Active(n.Tree)) return "Not one of your trees";
            if (n.Prefabs != null) { string lodge = Professions.HuntWhyNot(n); if (lodge != null) return lodge; }
            // Only the first rank needs a predecessor, and any one learned predecessor is enough.
            if (Rank(n) == 0 && n.Predecessors.Length > 0 && !n.Predecessors.Any(previous => Rank(previous) > 0))
                return "Learn " + string.Join(" or ", n.Predecessors.Select(previous => previous.Name)) + " first";
            // Gate i guards rank i + 1, so the current rank is used as the index.
            if (n.RankGates != null && Rank(n) < n.RankGates.Length && !BossDone(n.RankGates[Rank(n)]))
                return "Rank " + (Rank(n) + 1) + " opens after " + BossName(n.RankGates[Rank(n)]) + " is defeated";
            string gate = n.BossGate;
            if (!BossDone(gate)) return "Opens after " + BossName(gate) + " is defeated";
            if (PointsIn(n.Tree) < n.PointsNeeded) return "Spend " + n.PointsNeeded + " points in " + n.Tree.Name + " first (" + PointsIn(n.Tree) + " so far)";
            if (FreePoints < n.Cost) return n.Cost == 1 ? "No talent points left" : "Needs " + n.Cost + " talent points";
            // The cap counts every active tree, pending ranks included, and applies only to race
            // trees and nodes that cost points.
            if (n.Cost > 0 && n.Tree.Race != null && Talents.ActiveTrees.Sum(PointsIn) + n.Cost > Talents.RaceTreeBudget) return "Race trees are capped at 100 points"; // all active trees together
            return null;
        }
        internal static int PassedGates(Node n)
        {
            if (n.RankGates == null) return n.MaxRank;
            int passed = 0;
            while (passed < n.RankGates.Length && BossDone(n.RankGates[passed])) passed++;
            // Counts the consecutive open gates from the first. For example, gates [a, b] with
            // only a open give 1. All gates open lifts the cap to MaxRank.
            return passed < n.RankGates.Length ? passed : n.MaxRank;
        }

        // What actually counts: learned but unapplied ranks do nothing, and a node that gates
        // its existing ranks only counts the ranks whose boss gates are open.
        internal static int EffectiveRank(Node n)
        {
            int raw = Rank(n) - PendingRank(n);
            return n.GateExisting ? Mathf.Min(raw, PassedGates(n)) : raw;
        }

        // Re-rank the trees when a gate opens (a boss falls or a shared key becomes true),
        // so their existing ranks reappear without learning anything again.
        internal static void CheckGates()
        {
            int sig = 0;
            foreach (TreeDef t in Talents.ActiveTrees)
                foreach (Node n in t.Nodes)
                    if (n.GateExisting && Rank(n) > 0) sig = sig * 7 + PassedGates(n) + 1;
            if (sig != gateSignature) { gateSignature = sig; Talents.Invalidate(); }
        }
        /// <summary>
        /// Starts at -1, which differs from the 0 that an empty loop yields, so the first check
        /// always invalidates.
        /// </summary>
        private static int gateSignature = -1;

        internal static bool Learn(Node n)
        {
            if (WhyNot(n) != null) return false;
            if (n.Prefabs != null && !Professions.PayTrophies(n)) return false; // no materials, no rank
            // The rank rises at once, so the checks on points and prerequisites already see
            // pending ranks.
            ranks[n.Id] = Rank(n) + 1;
            // Talent ranks are not saved here. Save would strip them anyway until Apply.
            if (n.Prefabs == null) { pending.Add(n.Id); Talents.Invalidate(); return true; } // applies with the rest on Show Talents
            Save(); Talents.Invalidate();
            Effects.Refresh(Player.m_localPlayer);
            return true;
        }

        // Makes every pending rank count. Returns the points they cost.
        internal static int Apply()
        {
            int n = PendingCount;
            if (n == 0) return 0;
            undoable.AddRange(pending);
            while (undoable.Count > FreeUndos) undoable.RemoveAt(0);
            pending.Clear(); Save(); Talents.Invalidate();
            Effects.Refresh(Player.m_localPlayer);
            return n;
        }
        // Null when a rank can come off without breaking another talent's requirement.
        private static string WhyNotRemove(Node n)
        {
            if (Rank(n) <= 0) return n.Name + " is not learned";
            foreach (Node other in n.Tree.Nodes)
            {
                if (other == n || Rank(other) <= 0) continue;
                // Blocks only the removal of the last rank, and only when no other learned
                // predecessor still supports that node.
                if (Rank(n) == 1 && other.Predecessors.Contains(n) && !other.Predecessors.Any(previous => previous != n && Rank(previous) > 0))
                    return other.Name + " needs " + n.Name;
                // For example, with 10 points in the tree, n costing 1, and the other node at rank
                // 2 cost 1 needing 8: 10 - 1 - 2 = 7 < 8, so removal is blocked.
                if (other.PointsNeeded > 0 && PointsIn(n.Tree) - n.Cost - Rank(other) * other.Cost < other.PointsNeeded)
                    return other.Name + " needs " + other.PointsNeeded + " points in " + n.Tree.Name;
            }
            return null;
        }

        // Removes the newest learn. Pending ranks come off first and cost nothing; applied
        // ranks come off for free only from the last FreeUndos.
        internal static bool Undo(out string message)
        {
            bool pendingFirst = pending.Count > 0;
            List<string> list = pendingFirst ? pending : undoable;
            if (!Loaded || list.Count == 0) { message = "Nothing to undo"; return false; }
            string id = list[list.Count - 1];
            // A stale entry is dropped without undoing anything.
            if (!Talents.ById.TryGetValue(id, out Node n) || Rank(n) <= 0) { list.RemoveAt(list.Count - 1); message = "Nothing to undo"; return false; }
            string blocked = WhyNotRemove(n);
            if (blocked != null) { message = "Can't undo " + n.Name + ": " + blocked; return false; }
            list.RemoveAt(list.Count - 1);
            int left = Rank(n) - 1;
            if (left > 0) ranks[n.Id] = left; else ranks.Remove(n.Id);
            Talents.Invalidate();
            // Pending ranks were never saved, so taking one back needs no save or effect refresh.
            if (!pendingFirst) { Save(); Effects.Refresh(Player.m_localPlayer); }
            message = pendingFirst ? "Took back " + n.Name + " (not applied yet)" : "Took back " + n.Name + " for free (" + undoable.Count + " free undo" + (undoable.Count == 1 ? "" : "s") + " left)";
            return true;
        }

        internal static bool TryRespec(out string message)
        {
            if (!Loaded || owner == null || owner != Player.m_localPlayer || SpentPoints == 0)
            {
                message = "Learn a talent before resetting.";
                return false;
            }
            int spent = SpentPoints;
            ResetAll(true);
            message = "Talents reset: " + spent + " point" + (spent == 1 ? "" : "s") + " back to spend.";
            return true;
        }

        // Resets the talent ranks while keeping the level: the player gets every point back.
        // A counted reset raises Resets.
        private static void ResetAll(bool counted)
        {
            // Profession ranks are copied out and put back, so a reset never touches them.
            var lodge = ranks.Where(kv => Talents.ById.TryGetValue(kv.Key, out Node n) && n.Prefabs != null).ToList(); // profession progress is not a talent
            ranks.Clear(); pending.Clear(); undoable.Clear();
            foreach (var kv in lodge) ranks[kv.Key] = kv.Value;
            if (counted) Resets++;
            Save(); Talents.Invalidate();
            Effects.Refresh(Player.m_localPlayer);
        }

        internal static void SetLevel(int level)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            EnsureLoaded(p);
            // The added 0.01 puts the XP just above the threshold, so rounding in the comparison
            // can't land one level lower.
            Xp = XpFor(Mathf.Clamp(level, 1, MaxLevel)) + 0.01;
            Save();
        }
    }
}
