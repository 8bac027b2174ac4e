/*
 * Builds a talent tree of hunted creatures from the game's loaded prefabs, applies its ranks in
 * combat and loot, and adds extra harvest, honey and mead through patches. BuildLodge runs from a
 * postfix on ZNetScene.Awake. It walks every Character prefab, picks its trophy drop, and fills
 * static dictionaries that link creature prefab names, trophy items and nodes, along with each
 * node's health, biome and whether its creatures can fight back. Every later query, from damage
 * factors to drop changes, finds a creature by prefab name in those maps and reads the node's rank
 * from Progress, so before BuildLodge has run they answer zero or null. The Homestead patches
 * record state in a Prefix before the game's Interact changes it, then spawn extra items in the
 * Postfix from Talents values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace RentaZa
{
    /// <summary>
    /// The other professions. The Hunting Lodge tree is built from the game's
    /// ZNetScene.m_prefabs at load; BuildLodge orders it by each creature's health,
    /// and the first creature found to drop a trophy names it.
    /// </summary>
    internal static class Professions
    {
        /// <summary>
        /// The tree that creature nodes are added to; BuildLodge returns at once while this is
        /// null.
        /// </summary>
        internal static TreeDef Lodge;
        /// <summary>
        /// Node description template: string.Format in BuildLodge fills {0} with the creature's
        /// shown name, and a passive's text may be appended to it or replace it.
        /// </summary>
        internal const string HuntText = "Master the {0}: sacrifice one of its trophies per rank (4 in total, no talent points). Rank 1: take 5% less damage from it. Rank 2: +5 damage to it. Rank 3: +1 meat, hide, pelt, scale, feather or bone from each of those drops (skeletons drop more bones). Rank 4: twice the trophy chance.";
        /// <summary>
        /// Maps every creature prefab name to its node, including each further creature that shares
        /// a trophy, so combat and loot lookups by prefab name reach the same node.
        /// </summary>
        private static readonly Dictionary<string, Node> byPrefab = new Dictionary<string, Node>();
        /// <summary>
        /// Maps a trophy item token, the shared m_name, to its node; read when a trophy first
        /// becomes known, to announce its creature.
        /// </summary>
        private static readonly Dictionary<string, Node> byTrophyItem = new Dictionary<string, Node>();
        /// <summary>
        /// The inverse of byTrophyItem: the trophy item token each node is paid with and counted
        /// by.
        /// </summary>
        private static readonly Dictionary<Node, string> trophyItem = new Dictionary<Node, string>();
        /// <summary>
        /// The trophy drop prefab of each node; its name keys the node ids and the lookup that
        /// BuildLodge rebuilds, and several checks read it to classify the node.
        /// </summary>
        private static readonly Dictionary<Node, UnityEngine.GameObject> trophyPrefab = new Dictionary<Node, UnityEngine.GameObject>();
        // The creature's health: the tree is sorted by it.
        private static readonly Dictionary<Node, float> toughness = new Dictionary<Node, float>();
        // The biome a creature is listed under.
        private static readonly Dictionary<Node, Heightmap.Biome> biomeOf = new Dictionary<Node, Heightmap.Biome>();
        /// <summary>
        /// Route order used to rank biomes: a spawner allowed in several biomes counts under the
        /// earliest one here, and BiomeRank returns the index into this array.
        /// </summary>
        private static readonly Heightmap.Biome[] BiomeOrder =
        {
            Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp,
            Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.AshLands,
            Heightmap.Biome.DeepNorth, Heightmap.Biome.Ocean, Heightmap.Biome.Mistlands,
        };
        /// <summary>
        /// Matches BiomeOrder index for index, so BiomeName(BiomeRank(n)) turns a rank back into a
        /// heading.
        /// </summary>
        private static readonly string[] BiomeNames =
        {
            "Meadows", "Black Forest", "Swamp", "Mountain", "Plains",
            "Ashlands", "Deep North", "Ocean", "Mistlands",
        };
        // Trophies placed in a biome by hand, wherever their prefab spawns.
        private static readonly Dictionary<string, Heightmap.Biome> TrophyBiome = new Dictionary<string, Heightmap.Biome>
        {
            { "TrophyTheElder", Heightmap.Biome.Mountain },
        };
        // Trophies whose creature has no spawner entry: used when no biome was found.
        private static readonly Dictionary<string, Heightmap.Biome> MonstrumBiomes = new Dictionary<string, Heightmap.Biome>
        {
            { "TrophyBerserkir", Heightmap.Biome.AshLands },
        };
        /// <summary>
        /// Every rank costs one trophy, so the four ranks of a regular node take four trophies.
        /// </summary>
        internal static int TrophyCost(int rank) { return 1; }

        /// <summary>
        /// Extra creature labels shown after a node's own name; filled for prefabs ending in "_TW"
        /// and read by LodgeCardName and IsMonstrumMastery.
        /// </summary>
        private static readonly Dictionary<Node, List<string>> sharedCreatureNames = new Dictionary<Node, List<string>>();
        /// <summary>
        /// Passives keyed by trophy prefab name; a trophy found here wins over other trophies in
        /// TrophyDrop and changes its node's rank count and text in BuildLodge.
        /// </summary>
        private static readonly Dictionary<string, Passive> Passives = new Dictionary<string, Passive>();
        /// <summary>
        /// Returned by PassiveOf, and used in BuildLodge, when a trophy has no entry in Passives.
        /// </summary>
        private static readonly Passive Fallback;
        /// <summary>
        /// Rank perks in order: index 0 is rank 1. PerkText swaps the first entry for skeleton and
        /// harmless nodes.
        /// </summary>
        internal static readonly string[] Perks =
        {
            "Take 5% less damage from it",
            "+5 damage to it",
            "+1 meat, hide, pelt, scale, feather or bone from each of those drops (skeletons drop more bones)",
            "Twice the trophy chance",
        };
        /// <summary>
        /// Nodes with at least one creature that cannot fight back; a node can also sit in fighters
        /// when its creatures differ, which makes it mixed.
        /// </summary>
        private static readonly HashSet<Node> harmless = new HashSet<Node>();
        /// <summary>
        /// Nodes with at least one creature that can fight back.
        /// </summary>
        private static readonly HashSet<Node> fighters = new HashSet<Node>();
        private const string HarmlessPerk = "+10% critical hit chance against it (it cannot fight back)";
        private const string MixedPerk = "+10% critical hit chance against the ones that cannot fight back; take 5% less damage from the ones that do";
        /// <summary>
        /// Prefab names FlatDamage has already logged, so each creature's +5 message is logged once
        /// while the game runs.
        /// </summary>
        private static readonly HashSet<string> flatLogged = new HashSet<string>();

        private static bool TherzieTrophy(string prefab)
        {
            // Both ends are tested without regard to case, so a lower-case "trophy…_tw" name
            // counts as well.
            return prefab.StartsWith("Trophy", StringComparison.OrdinalIgnoreCase)
                && prefab.EndsWith("_TW", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>Names shown in the Hunting Lodge: creature name, then the names of creatures sharing it.</summary>
        internal static string LodgeCardName(Node node)
        {
            // A node without extra labels shows only its own name.
            if (!sharedCreatureNames.TryGetValue(node, out var names))
                return node.Name;
            // The node's name comes first and any label equal to it is dropped: labels ["Wolf"] on
            // a node named "Wolf" give "Wolf", and ["Wolf", "Frost Wolf"] give "Wolf / Frost
            // Wolf".
            return string.Join(" / ", new[] { node.Name }.Concat(names.Where(name => name != node.Name)));
        }
        internal static bool IsMonstrumMastery(Node node)
        {
            // && binds tighter than ||, so a node counts when its trophy prefab passes
            // TherzieTrophy, or when it carries extra labels whatever its trophy.
            return trophyPrefab.TryGetValue(node, out var prefab)
                   && prefab != null
                   && TherzieTrophy(prefab.name)
                   || sharedCreatureNames.ContainsKey(node);
        }
        internal static int BiomeRank(Node n)
        {
            // A node with no recorded biome looks up None, which is not in BiomeOrder, so IndexOf
            // gives -1.
            int index = Array.IndexOf(BiomeOrder, biomeOf.TryGetValue(n, out var b) ? b : Heightmap.Biome.None);
            // Unknown biomes sort after all listed ones. BiomeOrder has nine entries, so a node
            // with no biome gets rank 9, which BiomeName turns into "Other creatures", while Swamp
            // gives 2.
            return index >= 0 ? index : BiomeOrder.Length;
        }
        internal static string BiomeName(int rank)
        {
            // Any rank outside BiomeNames, including the 9 that BiomeRank uses for no biome, reads
            // "Other creatures".
            return rank >= 0 && rank < BiomeNames.Length ? BiomeNames[rank] : "Other creatures";
        }
        internal static bool Listed(Node n)
        {
            // True only for nodes whose trophy was placed in a biome by hand through TrophyBiome.
            return trophyPrefab.TryGetValue(n, out var prefab)
                   && prefab != null
                   && TrophyBiome.ContainsKey(prefab.name);
        }

        /// <summary>
        /// The first biome each creature spawns in, earliest in route order.
        /// </summary>
        private static Dictionary<string, Heightmap.Biome> SpawnBiomes()
        {
            // Maps each creature prefab name to the earliest biome in BiomeOrder that any of its
            // spawn entries allows.
            var result = new Dictionary<string, Heightmap.Biome>();
            try
            {
                // FindObjectsOfTypeAll also returns inactive objects and loaded assets, not only
                // scene instances, so every loaded spawn list is read.
                foreach (var list in Resources.FindObjectsOfTypeAll<SpawnSystemList>())
                    if (list?.m_spawners != null)
                        foreach (var sd in list.m_spawners)
                        {
                            // Entries without a prefab cannot be named and are skipped.
                            if (sd?.m_prefab == null)
                                continue;
                            // The least dangerous biome the spawn is allowed in.
                            var b = BiomeOrder.FirstOrDefault(c => (sd.m_biome & c) != 0);
                            // The entry's mask holds no biome of BiomeOrder: FirstOrDefault gave
                            // the enum's default, and the entry adds nothing.
                            if (b == Heightmap.Biome.None)
                                continue;
                            // Several entries for one prefab keep the earliest biome: entries for
                            // Swamp and then Meadows leave Meadows, since its index 0 is below 2.
                            if (!result.TryGetValue(sd.m_prefab.name, out var had)
                                || Array.IndexOf(BiomeOrder, b) < Array.IndexOf(BiomeOrder, had))
                                result[sd.m_prefab.name] = b;
                        }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Hunting Lodge biomes: " + e.Message); }
            // After an exception the biomes gathered so far are still returned; creatures not
            // reached fall back to a hand placement or to None.
            return result;
        }

        /// <summary>The trophy among a creature's drops: one with a named passive wins,
        /// otherwise the first trophy found.</summary>
        private static CharacterDrop.Drop TrophyDrop(UnityEngine.GameObject creature)
        {
            // A missing creature, or one without CharacterDrop, has no trophy.
            CharacterDrop cd = creature != null ? creature.GetComponent<CharacterDrop>() : null;
            if (cd == null || cd.m_drops == null)
                return null;
            CharacterDrop.Drop fallback = null;
            foreach (CharacterDrop.Drop drop in cd.m_drops)
            {
                // Drops with no prefab, or with an item that is not a trophy, are passed over
                // whatever their chance.
                if (drop?.m_prefab == null || !IsTrophy(drop.m_prefab))
                    continue;
                // A trophy with a passive returns at once, even if an earlier trophy was seen.
                if (Passives.ContainsKey(drop.m_prefab.name))
                    return drop;
                // Otherwise only the first trophy is kept, so of two plain trophies the earlier
                // one in m_drops wins.
                if (fallback == null)
                    fallback = drop;
            }
            return fallback;
        }

        internal static void BuildLodge()
        {
            // Needs both the tree and the scene's prefab list; a call before either exists changes
            // nothing.
            if (Lodge == null || ZNetScene.instance == null)
                return;
            // Nodes already listed are kept; the list is only re-sorted when it has grown.
            int listed = Lodge.Nodes.Count;
            // Rebuilds the trophy-name lookup from the nodes already in the tree, reading
            // trophyPrefab, which BuildLodge records for each node it adds. A repeat call
            // therefore finds those trophies and adds creatures to the existing nodes instead of
            // making new ones.
            Dictionary<string, Node> byTrophyPrefab = Lodge.Nodes.ToDictionary(n => trophyPrefab[n].name, n => n);
            // Spawn biomes are gathered once per build and shared by every creature below.
            Dictionary<string, Heightmap.Biome> spawns = SpawnBiomes();
            foreach (UnityEngine.GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null)
                    continue;
                Character creature = prefab.GetComponent<Character>();
                // Players carry Character too and are left out.
                if (creature == null || creature is Player)
                    continue;
                // The chosen trophy decides which node a creature joins, so creatures that drop
                // the same trophy share one node.
                CharacterDrop.Drop drop = TrophyDrop(prefab);
                ItemDrop item = drop != null ? drop.m_prefab.GetComponent<ItemDrop>() : null;
                // A trophy without ItemDrop has no item token to pay with or count, so its
                // creature is skipped.
                if (item == null)
                    continue;
                // passive stays null when the trophy has no entry.
                Passives.TryGetValue(drop.m_prefab.name, out var passive);
                // Bosses are left out unless their trophy has a passive or is a Therzie one.
                if (creature.m_boss && passive == null && !TherzieTrophy(drop.m_prefab.name))
                    continue;
                if (passive == null)
                    passive = Fallback;
                // The first creature with this trophy makes the node; later ones take the else
                // branch.
                if (!byTrophyPrefab.TryGetValue(drop.m_prefab.name, out Node node))
                {
                    // The creature's localized name, or its prefab name spaced out.
                    string shown = Regex.Replace(
                        prefab.name.Replace('_', ' '),
                        "(?<=[a-z0-9])(?=[A-Z])", " ");
                    // The spaced-out name turns prefab "Greydwarf_Elite" into "Greydwarf Elite"
                    // and "BlobElite" into "Blob Elite". It is used only when the localized m_name
                    // is missing or untranslated.
                    string creatureName = LodgeLabel(creature.m_name, shown);
                    // A regular node has four ranks, cost 0, the Basic tier and the Flag format,
                    // and Prefabs starts with this creature.
                    node = new Node
                    {
                        Name = creatureName,
                        MaxRank = 4,
                        Cost = 0,
                        Tier = Tier.Basic,
                        Icon = "AnimalDamage",
                        Fmt = Fmt.Flag,
                        Text = string.Format(HuntText, creatureName),
                        Prefabs = new[] { prefab.name },
                    };
                    if (passive != null)
                    {
                        node.MaxBonusKey = passive.Key;
                        node.MaxBonusValue = passive.Value;
                        // Champions and bosses are cut to a single rank, and their text is
                        // replaced rather than extended.
                        if (passive.Champion || creature.m_boss)
                        {
                            // A champion or a boss is mastered with one trophy.
                            node.MaxRank = 1;
                            // Only the first "Mastered: " prefix matters here. A passive text
                            // "Mastered: X" becomes "X. Champion: one trophy masters it; no talent
                            // points."
                            node.Text = passive.Text.Replace("Mastered: ", "")
                                        + ". Champion: one trophy masters it; no talent points.";
                        }
                        else
                        {
                            // Other nodes keep the HuntText and gain the passive text as a last
                            // sentence.
                            node.Text += " " + passive.Text + ".";
                        }
                    }
                    node.Tree = Lodge;
                    // The id is the tree id, a dot and the trophy prefab name, so it stays the
                    // same however the creature is named or sorted.
                    node.Id = Lodge.Id + "." + drop.m_prefab.name;
                    Lodge.Nodes.Add(node);
                    // Registered in Talents.ById so that lookups by id in Talents find it.
                    Talents.ById[node.Id] = node;
                    byTrophyPrefab[drop.m_prefab.name] = node;
                    // Stores the trophy's shared item name, the token that inventory counts and
                    // known-material checks use.
                    trophyItem[node] = item.m_itemData.m_shared.m_name;
                    byTrophyItem[trophyItem[node]] = node;
                    trophyPrefab[node] = drop.m_prefab;
                    // Health of the first creature; later creatures sharing the trophy may lower
                    // it.
                    toughness[node] = creature.m_health;
                    // The first creature puts the node in harmless or in fighters; a later
                    // creature of the other kind puts it in both.
                    if (CannotFight(prefab))
                        harmless.Add(node);
                    else
                        fighters.Add(node);
                    // A hand placement in TrophyBiome wins, then the creature's spawn biome, else
                    // None.
                    biomeOf[node] = TrophyBiome.TryGetValue(drop.m_prefab.name, out var placed) ? placed
                        : spawns.TryGetValue(prefab.name, out var biome) ? biome : Heightmap.Biome.None;
                    // MonstrumBiomes only fills in nodes still left without a biome.
                    if (biomeOf[node] == Heightmap.Biome.None && MonstrumBiomes.TryGetValue(drop.m_prefab.name, out var known))
                        biomeOf[node] = known;
                    // Log where each trophy not placed by hand is listed.
                    if (!TrophyBiome.ContainsKey(drop.m_prefab.name))
                        Plugin.Log.LogInfo("Hunting Lodge: " + drop.m_prefab.name + " (" + prefab.name
                            + ") listed under " + BiomeName(BiomeRank(node)));
                }
                else if (!node.Prefabs.Contains(prefab.name))
                {
                    // A second creature sharing the trophy counts too. Toughness ranks by the weakest.
                    node.Prefabs = node.Prefabs.Concat(new[] { prefab.name }).ToArray();
                    // A node's toughness is its weakest creature's health: creatures with 100 and
                    // 60 sort the node at 60.
                    toughness[node] = Mathf.Min(toughness[node], creature.m_health);
                    // A creature of a different kind from the earlier ones leaves the node in both
                    // sets, which Harmless rejects and PerkText reports as mixed.
                    if (CannotFight(prefab))
                        harmless.Add(node);
                    else
                        fighters.Add(node);
                    // A later creature only supplies a biome when neither a hand placement nor an
                    // earlier creature gave one; MonstrumBiomes is not checked again here.
                    if (biomeOf[node] == Heightmap.Biome.None && spawns.TryGetValue(prefab.name, out var biome))
                        biomeOf[node] = biome;
                }
                // An "_TW" creature whose trophy is not a Therzie one is named beside the node.
                if (prefab.name.EndsWith("_TW", StringComparison.Ordinal)
                    && !TherzieTrophy(drop.m_prefab.name))
                {
                    // This step runs for new and existing nodes alike and creates the label list
                    // on first use.
                    if (!sharedCreatureNames.TryGetValue(node, out List<string> creatures))
                        sharedCreatureNames[node] = creatures = new List<string>();

                    // The fallback label is the prefab name with its three-character "_TW" suffix
                    // cut off.
                    string creatureName = LodgeLabel(creature.m_name, prefab.name.Substring(0, prefab.name.Length - 3));
                    // Each label is kept only once.
                    if (!creatures.Contains(creatureName))
                        creatures.Add(creatureName);
                }
                // Every accepted creature maps to its node, whether the node is new or not; a
                // prefab met again overwrites its own entry.
                byPrefab[prefab.name] = node;
            }
            // When nothing new was added, the order and indices from the last build stand.
            if (Lodge.Nodes.Count != listed)
            {
                // Weakest creature first.
                Lodge.Nodes.Sort((a, b) => toughness[a].CompareTo(toughness[b]));
                // Index is rewritten after sorting, so each node's Index matches its position in
                // the list.
                for (int i = 0; i < Lodge.Nodes.Count; i++)
                    Lodge.Nodes[i].Index = i;
                // Logs the count, then the harmless nodes; each mixed node lists all its creature
                // prefabs.
                Plugin.Log.LogInfo("Hunting Lodge: " + Lodge.Nodes.Count + " creatures with trophies");
                Plugin.Log.LogInfo("Hunting Lodge: cannot fight back: "
                    + string.Join(", ", harmless.Select(x => trophyPrefab[x].name
                    + (fighters.Contains(x) ? " (mixed: " + string.Join("/", x.Prefabs) + ")" : ""))));
            }
        }

        internal static bool Present(Node n)
        {
            return true;
        }

        // ----- Passives for named encounters -----
        internal sealed class Passive
        {
            /// <summary>
            /// Key and Value are copied into the node's MaxBonusKey and MaxBonusValue when its node
            /// is made.
            /// </summary>
            public string Key;
            public float Value;
            /// <summary>
            /// Appended to the node text, or for champions put in its place after the "Mastered: "
            /// prefix is removed.
            /// </summary>
            public string Text;
            /// <summary>
            /// Marks a node mastered with one trophy; a boss gets the same single rank without it.
            /// </summary>
            public bool Champion;
        }

        internal static Passive PassiveOf(Node n)
        {
            // Goes through the trophy prefab name; a node with no recorded trophy, or whose trophy
            // has no entry, gets Fallback.
            return trophyPrefab.TryGetValue(n, out var prefab)
                   && prefab != null
                   && Passives.TryGetValue(prefab.name, out var p)
                   ? p : Fallback;
        }

        /// <summary>The creature's own trophy icon, beside its row.</summary>
        internal static Sprite TrophySprite(Node n)
        {
            // A destroyed prefab compares equal to null under Unity's rules, so it also returns
            // null.
            if (!trophyPrefab.TryGetValue(n, out var prefab) || prefab == null)
                return null;
            var item = prefab.GetComponent<ItemDrop>();
            // A failed icon lookup is swallowed, and the row shows no icon.
            try { return item != null ? item.m_itemData.GetIcon() : null; }
            catch (Exception) { return null; }
        }

        /// <summary>The item token of the node's trophy.</summary>
        internal static string Trophy(Node n)
        {
            // Null for nodes that BuildLodge did not make.
            return trophyItem.TryGetValue(n, out var item) ? item : null;
        }

        internal static string TrophyLabel(Node n)
        {
            // Localizes the trophy token, else falls back to the node name plus " trophy", such as
            // "Boar trophy".
            return LodgeLabel(Trophy(n), n.Name + " trophy");
        }

        /// <summary>The localized token, or the fallback when Localization leaves it
        /// untranslated or answers with its "[Key]" form.</summary>
        private static string LodgeLabel(string token, string fallback)
        {
            // Blank tokens go straight to the fallback without asking Localization.
            if (string.IsNullOrWhiteSpace(token))
                return fallback;

            // Without a Localization instance the raw token is kept, and a "$" token then falls
            // through to the fallback below.
            string localized = Localization.instance?.Localize(token) ?? token;
            // An untranslated "$" token, a bracketed key or a blank result all count as no usable
            // text.
            return string.IsNullOrWhiteSpace(localized) || localized.StartsWith("$", StringComparison.Ordinal)
                   || (localized.StartsWith("[", StringComparison.Ordinal) && localized.EndsWith("]", StringComparison.Ordinal))
                ? fallback
                : localized;
        }

        internal static int TrophiesHeld(Node n)
        {
            // Counts the local player's copies by item token; no token or no local player gives 0.
            string item = Trophy(n);
            Player player = Player.m_localPlayer;
            return item != null && player != null
                   ? player.GetInventory().CountItems(item, -1, true)
                   : 0;
        }

        /// <summary>Discovered once a rank is bought, or once the trophy is known to the
        /// player or held.</summary>
        internal static bool Discovered(Node n)
        {
            string item = Trophy(n);
            Player player = Player.m_localPlayer;
            // A bought rank counts even without any trophy; otherwise both a token and a local
            // player are needed.
            return Progress.Rank(n) > 0
                   || item != null
                      && player != null
                      && (player.IsKnownMaterial(item) || TrophiesHeld(n) > 0);
        }

        internal static bool PayTrophies(Node n)
        {
            string item = Trophy(n);
            Player player = Player.m_localPlayer;
            // The cost of the next rank, the one being bought.
            int cost = TrophyCost(Progress.Rank(n) + 1);
            // Fails without removing anything when the token or the player is missing, or too few
            // trophies are held.
            if (item == null || player == null || TrophiesHeld(n) < cost)
                return false;
            // Removes exactly cost trophies by token; the count check above ensures that many are
            // held.
            player.GetInventory().RemoveItem(item, cost, -1, true);
            // This method does not change Progress, so the message shows the current rank plus
            // one, the rank being bought.
            player.Message(MessageHud.MessageType.Center,
                "Sacrificed " + TrophyLabel(n) + ": " + n.Name + " mastery rank "
                + (Progress.Rank(n) + 1), 0, null);
            // True tells the caller the trophies were paid.
            return true;
        }

        internal static string HuntWhyNot(Node n)
        {
            // A null result means the next rank can be paid; any other result is the reason to
            // show.
            if (Trophy(n) == null)
                return "No trophy";
            int cost = TrophyCost(Progress.Rank(n) + 1);
            // With one trophy per rank, holding one is enough.
            return TrophiesHeld(n) < cost
                ? "Bring a " + TrophyLabel(n) + " to sacrifice"
                : null;
        }

        // ----- The passives themselves -----

        private static int Rank(Character c)
        {
            // A creature counts as rank 0 before progress loads, or when no node has its prefab.
            if (c == null || !Progress.Loaded)
                return 0;
            // The live object's name is reduced to its prefab name so that it matches the keys
            // taken from ZNetScene.m_prefabs.
            string name = Utils.GetPrefabName(c.gameObject);
            // Ranks count only while Talents reports the node's tree as active.
            return byPrefab.TryGetValue(name, out Node n) && Talents.Active(n.Tree)
                ? Progress.Rank(n) : 0;
        }

        /// <summary>Skeleton trophies: their first rank gives critical hits against
        /// skeletons instead of less damage taken.</summary>
        private static bool SkeletonTrophy(Node n)
        {
            // The prefix match is case-sensitive; any trophy name starting with "TrophySkeleton"
            // counts.
            return trophyPrefab.TryGetValue(n, out var prefab)
                   && prefab != null
                   && prefab.name.StartsWith("TrophySkeleton", StringComparison.Ordinal);
        }

        private static int RankAgainst(Character attacker)
        {
            // A null attacker, or one that cannot fight back, never lowers damage.
            if (attacker == null || CannotFight(attacker.gameObject))
                return 0;
            // Skeleton nodes give 0 here, because their first rank grants critical hits instead of
            // less damage taken.
            return byPrefab.TryGetValue(Utils.GetPrefabName(attacker.gameObject), out Node n)
                   && SkeletonTrophy(n) ? 0 : Rank(attacker);
        }

        internal static float DamageTakenFactor(Character attacker)
        {
            // At rank 1 or more, damage from that attacker is multiplied by 0.95: a 40-point hit
            // becomes 38.
            return RankAgainst(attacker) >= 1 ? 0.95f : 1f;
        }

        /// <summary>Only creatures none of which can fight back.</summary>
        internal static bool Harmless(Node n)
        {
            // A mixed node fails this test.
            return harmless.Contains(n) && !fighters.Contains(n);
        }

        internal static string PerkText(Node n, int i)
        {
            // The text for rank 1 depends on the node: skeleton, fully harmless, mixed, or the
            // plain Perks entry.
            if (i == 0 && SkeletonTrophy(n))
                return "+10% critical hit chance against skeletons";
            // Ranks 2 to 4, and rank 1 of nodes whose creatures all fight, read Perks by index.
            return i == 0 && harmless.Contains(n)
                ? (fighters.Contains(n) ? MixedPerk : HarmlessPerk)
                : Perks[i];
        }

        internal static float CritVs(Character target)
        {
            // No target, or no progress loaded, gives no bonus.
            if (target == null || !Progress.Loaded)
                return 0f;
            // Skeletons get the 10% from rank 1 whether or not they can fight back.
            if (byPrefab.TryGetValue(Utils.GetPrefabName(target.gameObject), out Node n) && SkeletonTrophy(n))
                return Rank(target) >= 1 ? 0.1f : 0f;
            // Other creatures get it only when the target itself cannot fight, so in a mixed node
            // the bonus reaches just the harmless creatures.
            return CannotFight(target.gameObject) && Rank(target) >= 1 ? 0.1f : 0f;
        }

        /// <summary>An animal without a MonsterAI cannot fight back, nor can a creature
        /// that is no Humanoid, nor a Humanoid that spawns without any weapon.</summary>
        private static bool CannotFight(UnityEngine.GameObject go)
        {
            // A null object counts as able to fight.
            if (go == null)
                return false;
            // An AnimalAI that has a MonsterAI beside it is judged by the checks below.
            if (go.GetComponent<AnimalAI>() != null && go.GetComponent<MonsterAI>() == null)
                return true;
            // Humanoids fight with their inventory, so ask it what they carry.
            Humanoid h = go.GetComponent<Humanoid>();
            // A Character that is not a Humanoid counts as unable to fight; an object with no
            // Character at all does not.
            if (h == null)
                return go.GetComponent<Character>() != null;
            // Any non-null default item, any non-null random weapon, or any random set means it
            // can fight. A null array counts as empty, so a Humanoid with none of them cannot
            // fight.
            return !(h.m_defaultItems?.Any(i => i != null) == true
                     || h.m_randomWeapon?.Any(i => i != null) == true
                     || h.m_randomSets?.Length > 0);
        }

        /// <summary>+5 damage against the creature from rank 2.</summary>
        internal static float FlatDamage(Character target)
        {
            // Below rank 2, or when Rank finds no node, there is no extra damage.
            if (Rank(target) < 2)
                return 0f;
            string prefab = Utils.GetPrefabName(target.gameObject);
            // HashSet.Add is true only the first time, which limits the log to one line per
            // creature prefab.
            if (flatLogged.Add(prefab))
                Plugin.Log.LogInfo("Hunting Lodge: +5 damage against " + prefab + " (rank " + Rank(target) + ") added to your hit.");
            // A flat 5 points, whatever the size of the hit.
            return 5f;
        }

        internal static bool IsTrophy(UnityEngine.GameObject item)
        {
            if (item == null)
                return false;
            var d = item.GetComponent<ItemDrop>();
            // Either test is enough: an item typed Trophy, or any prefab whose name starts with
            // "Trophy", even one without ItemDrop.
            return (d != null && d.m_itemData?.m_shared != null && d.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                   || item.name.StartsWith("Trophy");
        }

        /// <summary>Parts of the names of the drops that rank 3 adds to.</summary>
        private static readonly string[] HuntGoods =
        {
            "raw", "_fillet", "meat", "aurmeat",
            "hide", "pelt", "fur", "leather", "wool",
            "bone", "feathers", "thein", "scylix", "volturnal", "asksvin",
            "ame", "flametal", "scale",
        };

        private static bool IsHuntGood(UnityEngine.GameObject item)
        {
            // Trophies are excluded first. Then any case-insensitive substring from HuntGoods
            // matches: "RawMeat" matches "raw", and one match is enough.
            return item != null && !IsTrophy(item)
                   && HuntGoods.Any(g => item.name.IndexOf(g, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        // ----- Loot: what a creature yields at death -----

        /// <summary>Raises the trophy chance by <paramref name="more"/>, doubled for a hunter
        /// below rank 4, on top of the game's own roll.</summary>
        internal static void HunterTrophy(Character c, List<KeyValuePair<UnityEngine.GameObject, int>> drops, float more, bool hunter)
        {
            // A negative more counts as 0, so bonus is 1 plus the extra: more 0.5 gives 1.5.
            float bonus = 1f + Mathf.Max(0f, more);
            // A hunter below rank 4 doubles it; from rank 4 Drops already doubles the trophy
            // chance.
            if (hunter && Rank(c) < 4)
                bonus *= 2f;
            // With no extra and no doubling, the loot stays as rolled.
            if (bonus <= 1f)
                return;

            ZNetScene scene = ZNetScene.instance;
            // Drops are read from the prefab in ZNetScene, not from the live instance.
            UnityEngine.GameObject prefab = scene != null ? scene.GetPrefab(Utils.GetPrefabName(c.gameObject)) : null;
            CharacterDrop.Drop trophy = TrophyDrop(prefab);
            // Skips these cases: no trophy; a chance of 0, which cannot scale; a chance of 1,
            // which always drops and would divide by zero below; or a trophy already in drops,
            // meaning the game's roll succeeded.
            if (trophy == null || trophy.m_prefab == null || trophy.m_chance <= 0f || trophy.m_chance >= 1f || drops.Exists(kv => kv.Key != null && kv.Key.name == trophy.m_prefab.name))
                return;

            // The game already rolled m_chance; a second roll of
            // (chance - m_chance) / (1 - m_chance) lifts the total to chance.
            float chance = Mathf.Min(1f, trophy.m_chance * bonus);
            // With m_chance 0.1 and bonus 2, chance is 0.2. This roll succeeds at 0.1/0.9 ≈ 0.111,
            // and 0.1 + 0.9 × 0.111 = 0.2.
            if (UnityEngine.Random.value < (chance - trophy.m_chance) / (1f - trophy.m_chance))
                drops.Add(new KeyValuePair<UnityEngine.GameObject, int>(trophy.m_prefab, 1));
        }

        /// <summary>From rank 3 each meat, hide, pelt, scale, feather or bone drop gains one;
        /// at rank 4 the creature's own trophy drops twice as often.</summary>
        internal static void Drops(Character c, List<KeyValuePair<UnityEngine.GameObject, int>> drops)
        {
            // Uses the rank of the creature's node; ranks 1 and 2 act only in combat, so nothing
            // changes below rank 3.
            int rank = Rank(c);
            if (rank < 3)
                return;

            // Each matching stack gains exactly one, whatever its size: RawMeat ×2 becomes ×3 and
            // LeatherScraps ×1 becomes ×2, while the trophy entry is left alone.
            for (int i = 0; i < drops.Count; i++)
                if (IsHuntGood(drops[i].Key))
                    drops[i] = new KeyValuePair<UnityEngine.GameObject, int>(drops[i].Key, drops[i].Value + 1);

            // The trophy bonus needs rank 4.
            if (rank < 4)
                return;
            ZNetScene scene = ZNetScene.instance;
            UnityEngine.GameObject prefab = scene != null ? scene.GetPrefab(Utils.GetPrefabName(c.gameObject)) : null;
            CharacterDrop.Drop trophy = TrophyDrop(prefab);
            // Same skips as HunterTrophy. For p = 0.1 the later roll succeeds at 0.111 and the
            // total reaches 0.2. For p = 0.6 the ratio 1.5 is clamped to 1, so the total stops at
            // 1.
            if (trophy == null || trophy.m_chance <= 0f || trophy.m_chance >= 1f || drops.Exists(kv => kv.Key != null && kv.Key.name == trophy.m_prefab.name))
                return;

            // After the game's own roll of p, a second roll of p / (1 - p) brings the total to 2p.
            if (UnityEngine.Random.value < Mathf.Min(1f, trophy.m_chance / (1f - trophy.m_chance)))
                drops.Add(new KeyValuePair<UnityEngine.GameObject, int>(trophy.m_prefab, 1));
        }

        private static bool WildPick(string name)
        {
            // A case-insensitive substring test, so any pickable name containing Mushroom, Thistle
            // or Dandelion counts as a wild pick.
            return name.IndexOf("Mushroom", StringComparison.OrdinalIgnoreCase) >= 0
                   || name.IndexOf("Thistle", StringComparison.OrdinalIgnoreCase) >= 0
                   || name.IndexOf("Dandelion", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void Spawn(UnityEngine.GameObject prefab, int amount, Vector3 pos)
        {
            // Zero or negative amounts spawn nothing, so rolls that all fail add no object.
            if (prefab == null || amount <= 0)
                return;
            // Placed 0.4 above the point, plus a random offset of up to 0.25 units.
            UnityEngine.GameObject go = UnityEngine.Object.Instantiate(prefab,
                pos + Vector3.up * 0.4f + UnityEngine.Random.insideUnitSphere * 0.25f,
                UnityEngine.Quaternion.identity);
            var d = go.GetComponent<ItemDrop>();
            if (d != null)
            {
                // The extra spawns as one item carrying the whole stack.
                ItemDrop.OnCreateNew(d, false);
                // One object carrying a stack of amount, rather than amount separate objects.
                d.SetStack(amount);
            }
        }

        /// <summary>Each of a stack carries its own chance to grow: <paramref name="count"/>
        /// rolls of <paramref name="chance"/>.</summary>
        private static int Rolls(int count, float chance)
        {
            // Rolls are independent: three rolls at 0.25 give 0 to 3 extra items, 0.75 on average.
            int extra = 0;
            for (int i = 0; i < count; i++)
                if (UnityEngine.Random.value < chance)
                    extra++;
            return extra;
        }

        // ----- Homestead -----

        private static readonly HashSet<string> Crops = new HashSet<string>
        {
            "Pickable_Carrot", "Pickable_Turnip", "Pickable_Onion", "Pickable_Barley", "Pickable_Flax",
        };
        /// <summary>
        /// Pickable prefab names whose harvest uses the farm.berries chance.
        /// </summary>
        private static readonly HashSet<string> Berries = new HashSet<string>
        {
            "RaspberryBush", "BlueberryBush", "CloudberryBush",
        };
        /// <summary>
        /// Reflection handles to Beehive and Fermenter methods, which the Honey and Mead patches
        /// call through Invoke.
        /// </summary>
        private static readonly MethodInfo HoneyLevel = AccessTools.Method(typeof(Beehive), "GetHoneyLevel");
        private static readonly MethodInfo FermStatus = AccessTools.Method(typeof(Fermenter), "GetStatus");
        private static readonly MethodInfo FermContent = AccessTools.Method(typeof(Fermenter), "GetContent");
        private static readonly MethodInfo FermConversion = AccessTools.Method(typeof(Fermenter), "GetItemConversion");

        /// <summary>Builds the Hunting Lodge once the game's prefabs are loaded.</summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class BuildOnLoad
        {
            /// <summary>
            /// Priority.Last runs this postfix after higher-priority postfixes on ZNetScene.Awake,
            /// so prefabs they register are already in m_prefabs when the tree is built.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix()
            {
                // An exception aborts only the build: the scene still wakes, and nodes added
                // before the failure remain.
                try
                {
                    BuildLodge();
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Hunting Lodge: " + e.Message);
                }
            }
        }

        /// <summary>Announces a Hunting Lodge creature the first time its trophy becomes known.</summary>
        [HarmonyPatch(typeof(Player), "AddKnownItem", new[] { typeof(ItemDrop.ItemData) })]
        private static class DiscoverTrophy
        {
            // __0 is the item about to be learned, and __state carries the node to the postfix.
            private static void Prefix(Player __instance, ItemDrop.ItemData __0, out Node __state)
            {
                __state = null;
                // Only for the local player, and only when Progress.RaceId is "wildwood".
                if (__instance != Player.m_localPlayer || Progress.RaceId != "wildwood")
                    return;
                string item = __0?.m_shared?.m_name;
                // Remembers the node only when the trophy is not yet known and no rank of it is
                // owned, so trophies already known stay silent.
                if (item != null && !__instance.IsKnownMaterial(item)
                    && byTrophyItem.TryGetValue(item, out Node node) && Progress.Rank(node) == 0)
                    __state = node;
            }

            private static void Postfix(Player __instance, ItemDrop.ItemData __0, Node __state)
            {
                // Announces only if the game actually recorded the item as known during the call.
                if (__state == null || !__instance.IsKnownMaterial(__0.m_shared.m_name))
                    return;
                __instance.Message(MessageHud.MessageType.TopLeft,
                    "Hunting Lodge: " + __state.Name + " discovered. Open talents (" + Plugin.MenuKey.Value + ").", 0, null);
            }
        }

        /// <summary>Extra seeds, crops, berries and wild picks when the local player harvests.</summary>
        [HarmonyPatch(typeof(Pickable), "Interact")]
        private static class Harvest
        {
            /// <summary>
            /// The prefix runs before Interact picks, so CanBePicked still shows whether the pick
            /// was possible.
            /// </summary>
            private static void Prefix(Pickable __instance, Humanoid character, out bool __state)
            {
                __state = false;
                try
                {
                    // Any exception leaves __state false, and the bonus is skipped.
                    __state = character == Player.m_localPlayer && __instance.CanBePicked();
                }
                catch (Exception)
                {
                }
            }

            private static void Postfix(Pickable __instance, bool __result, bool __state)
            {
                // Needs a pick by the local player that was possible beforehand and succeeded.
                if (!__state || !__result || !Progress.Loaded)
                    return;
                try
                {
                    UnityEngine.GameObject item = __instance.m_itemPrefab;
                    if (item == null)
                        return;
                    // The crop, berry and wild lists are matched against the pickable's prefab
                    // name; the seed test reads the item's name.
                    string name = Utils.GetPrefabName(__instance.gameObject);
                    int extra = 0;
                    // The checks run in order and the first match wins. Seeds give a flat count
                    // from farm.seeds rounded to whole items, so 1.6 gives 2. The other kinds roll
                    // once per item in m_amount, with at least one roll, at the talent's chance.
                    if (item.name.EndsWith("Seeds"))
                        extra = Mathf.RoundToInt(Talents.V("farm.seeds"));
                    else if (Crops.Contains(name))
                        extra = Rolls(Mathf.Max(1, __instance.m_amount), Talents.V("farm.crops"));
                    else if (Berries.Contains(name))
                        extra = Rolls(Mathf.Max(1, __instance.m_amount), Talents.V("farm.berries"));
                    else if (WildPick(name))
                        extra = Rolls(Mathf.Max(1, __instance.m_amount), Talents.V("farm.wild"));
                    // An extra of 0 spawns nothing.
                    Spawn(item, extra, __instance.transform.position);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Homestead harvest: " + e.Message);
                }
            }
        }

        /// <summary>Extra honey: one roll per jar the hive held.</summary>
        [HarmonyPatch(typeof(Beehive), "Interact")]
        private static class Honey
        {
            private static void Prefix(Beehive __instance, Humanoid character, bool repeat, out int __state)
            {
                __state = 0;
                // Skips repeat interactions, other characters, unloaded progress and a zero honey
                // talent.
                if (!repeat && character == Player.m_localPlayer && Progress.Loaded && Talents.V("farm.honey") > 0f)
                {
                    try
                    {
                        // The honey level is read before Interact empties the hive; a failure
                        // leaves 0.
                        __state = (int)HoneyLevel.Invoke(__instance, null);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            private static void Postfix(Beehive __instance, bool __result, int __state)
            {
                // Nothing extra if the interaction failed or the hive held no honey.
                if (!__result || __state <= 0 || __instance.m_honeyItem == null)
                    return;
                Vector3 pos = __instance.m_spawnPoint != null ? __instance.m_spawnPoint.position : __instance.transform.position;
                // One roll per jar: four jars at farm.honey 0.5 give 0 to 4 more, two on average.
                Spawn(__instance.m_honeyItem.gameObject, Rolls(__state, Talents.V("farm.honey")), pos);
            }
        }

        /// <summary>Extra mead when the local player taps a ready fermenter.</summary>
        [HarmonyPatch(typeof(Fermenter), "Interact")]
        private static class Mead
        {
            private static void Prefix(Fermenter __instance, Humanoid user, bool hold, out UnityEngine.GameObject __state)
            {
                __state = null;
                // Held interactions, other users, unloaded progress and a zero mead talent are
                // skipped.
                if (hold || user != Player.m_localPlayer || !Progress.Loaded || Talents.V("farm.mead") <= 0f)
                    return;
                try
                {
                    // The status is compared as the text "Ready" because the enum is read through
                    // reflection.
                    if (FermStatus.Invoke(__instance, null).ToString() != "Ready")
                        return;
                    // The conversion for the current content gives the item the fermenter will
                    // hand out.
                    var conversion = FermConversion.Invoke(__instance, new[] { FermContent.Invoke(__instance, null) }) as Fermenter.ItemConversion;
                    // A missing conversion leaves __state null, and no bonus follows.
                    __state = conversion?.m_to != null ? conversion.m_to.gameObject : null;
                }
                catch (Exception e)
                {
                    // On failure, this tap gets no extra mead.
                    Plugin.Log.LogWarning("Mead Mastery: " + e.Message);
                }
            }

            private static void Postfix(Fermenter __instance, bool __result, UnityEngine.GameObject __state)
            {
                // Acts only after a successful tap with a known output item.
                if (!__result || __state == null)
                    return;
                Vector3 pos = __instance.m_outputPoint != null ? __instance.m_outputPoint.position : __instance.transform.position;
                // A flat count rounded from farm.mead: 1.4 gives 1 extra, and a value below 0.5
                // gives none.
                Spawn(__state, Mathf.RoundToInt(Talents.V("farm.mead")), pos);
            }
        }
    }
}
