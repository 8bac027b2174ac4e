/*
 * Adds three ten-talent branches to the talent tree whose Id is TreeId, and makes their effects
 * work in play. Init builds the branches through Branch and Add. Each placed node is recorded as a
 * Spot with its art position and parent, and a node with the same Id in another tree is moved out
 * and a placeholder left behind. The effects read talent values through V and Has, and Harmony
 * patches apply them to inventory weight, tree, log and stump damage, player damage, picking,
 * plant growth and build stamina, with Tick running a per-frame Bush Sense scan. The seed row
 * spans three patches in order: UpdatePlacementGhost shows the row ghosts, TryPlacePiece records
 * the clicked spot, and the next UpdatePlacement plants the rest, while a loaded PlantEasily
 * plugin switches the cultivator features off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace RentaZa;

internal static class HearthBranches
{
    /// <summary>
    /// Init finds the tree by this Id, and Add builds each node's Id from the tree's Id, so the
    /// talents' Ids depend on this string.
    /// </summary>
    internal const string TreeId = "hearthfolk.support";
    internal static readonly Vector2 ArtCentre = new(838f, 352f);
    /// <summary>
    /// Filled by Branch during Init; a non-empty list tells Init it has already run, and AfterLoad
    /// walks it to edit node texts.
    /// </summary>
    internal static readonly List<Spot> Spots = new();

    /// <summary>
    /// One placed star: the talent, its position in the shield art, the node it hangs from (null
    /// for a branch root), and whether it is drawn yellow.
    /// </summary>
    internal sealed class Spot
    {
        public Node Node;
        public Vector2 Art;
        public Node From;
        public bool Yellow;
        public Vector2? StartArt;
        public bool PaintedLink;
    }

    /// <summary>
    /// The result is cached only once Plugin.Started is true. Before that, each read scans the
    /// plugin list again, so an early call cannot lock in a result taken before all plugins are
    /// registered.
    /// </summary>
    private static bool? plantEasily;
    internal static bool PlantEasily => plantEasily ?? (Plugin.Started ? (plantEasily = Found()).Value : Found());

    /// <summary>
    /// Matches any loaded plugin whose key contains PlantEasily in any letter case.
    /// </summary>
    private static bool Found() => Chainloader.PluginInfos.Keys
        .Any(k => k.IndexOf("PlantEasily", StringComparison.OrdinalIgnoreCase) >= 0);

    // Runs once, after every plugin has loaded, so the check below sees the last word.
    internal static void AfterLoad()
    {
        // Only the node texts change here. The cultivator patches stand down on their own, because
        // Cultivating returns false while PlantEasily holds.
        if (!PlantEasily) return;
        Plugin.Log.LogInfo("PlantEasily found: Sow the Row and Good Spacing leave the planting to it.");
        // Nodes are matched by their talent keys, farm.spacing and farm.row, not by their names.
        foreach (Spot spot in Spots)
            if (spot.Node.Keys.Any(k => k.Key == "farm.spacing" || k.Key == "farm.row"))
                spot.Node.Text += " PlantEasily is installed: it does this, so this talent waits.";
    }

    private static float V(string k) => Talents.V(k);
    /// <summary>
    /// Has counts a talent as owned when its value is above zero, so zero or a negative value means
    /// off.
    /// </summary>
    private static bool Has(string k) => Talents.V(k) > 0f;

    // One basic talent; per = added per rank.
    private static Node N(string name, int max, string icon, string text, string key, float per,
        Fmt fmt = Fmt.Pct, int cost = 1)
        => new Node
        {
            Name = name, MaxRank = max, Cost = cost, Tier = Tier.Basic, Icon = icon, Text = text, Fmt = fmt
        }.And(key, per);

    /// <summary>
    /// Looks up the support tree and, unless Spots already holds entries, adds the three branches.
    /// The Spots check stops a second call from adding every node again; if the tree is not
    /// registered, nothing is added and Spots stays empty.
    /// </summary>
    internal static void Init()
    {
        TreeDef tree = Talents.Trees.FirstOrDefault(t => t.Id == TreeId);
        if (tree == null || Spots.Count > 0) return;

        // The stars of the Telverel shield at centre (838, 352), and the threads
        // drawn between them (from the shield's painted star data).
        Vector2[] woodStars = { V2(838, 305), V2(769, 247), V2(666, 190), V2(721, 186), V2(837, 243),
            V2(797, 187), V2(874, 186), V2(906, 246), V2(951, 186), V2(1007, 190) };
        // Like woodStars, each array holds ten positions in node order, matched by index to the
        // ten nodes passed to Branch: index 0 is the root, and 1, 4 and 7 are the forks.
        Vector2[] forageStars = { V2(783, 380), V2(770, 485), V2(786, 617), V2(728, 575), V2(708, 419),
            V2(664, 500), V2(614, 407), V2(684, 332), V2(581, 315), V2(578, 247) };
        Vector2[] fieldStars = { V2(892, 380), V2(989, 332), V2(1094, 246), V2(1089, 312), V2(966, 416),
            V2(1060, 404), V2(1011, 493), V2(906, 482), V2(948, 567), V2(890, 611) };

        // Fells trees, splits logs, carries it all off. Everything here makes wood,
        // or is the axe working.
        Branch(tree, woodStars,
            N("Woodcutting", 1, "ChopPower", "+5 chop damage to trees and logs, +5 wood per harvest, and +20 carry weight", "wood.damage", 5f, Fmt.Flat, 1)
                .And("wood.yield", 5f)
                .And("carry", 20f)
                .SavedAs("hearthfolk.off.Woodcutting"),
            N("Light Logs", 3, "CarryWeight", "Wood of every kind (wood, fine wood, core wood, elder bark, yggdrasil wood, blackwood) weighs 10% less per rank", "wood.weight", 0.1f),
            N("Woodpile", 2, "CarryWeight", "+1 wood per rank each time you split a log", "wood.split", 1f, Fmt.Flat),
            N("Hauler", 2, "CarryWeight", "+15 carry weight per rank while you carry 20 or more wood", "carry.wood", 15f, Fmt.Flat),
            N("Timberfall", 1, "ChopPower", "The 3rd hit of an axe combo deals 2x damage to trees, logs and stumps", "wood.timberfall", 2f, Fmt.Flag, 3),
            N("Woodsman's Rhythm", 2, "StaminaRegen", "Each Timberfall hit gives back 4 stamina per rank", "wood.rhythm", 4f, Fmt.Flat),
            N("Deep Cut", 2, "ChopPower", "Timberfall deals 2.5x damage at rank 1 and 3x at rank 2", "wood.deepcut", 0.5f, Fmt.Flag),
            N("Good Grain", 3, "ChopPower", "10% chance per rank of one more wood each time you split a log", "wood.grain", 0.1f),
            N("Seed Saver", 1, "HomeRegen", "A tree you fell drops its seed half the time (beech and birch seeds, pine and fir cones, acorns)", "wood.seedsaver", 0.5f, Fmt.Flag),
            N("Safe Felling", 1, "Armor", "Falling trees and rolling logs never hurt you", "wood.safe", 1f, Fmt.Flag));

        // Finds and picks: wild plants, berries, herbs and mushrooms.
        Branch(tree, forageStars,
            N("Forager", 3, "HealingReceived", "10% chance per rank of one more from any wild plant you pick", "forage.extra", 0.1f),
            N("Berry Mastery", 2, "HealingReceived", "+25% chance of an extra berry per rank", "farm.berries", 0.25f)
                .SavedAs("hearthfolk.def.BerryMastery"),
            N("Cloudberry Hunter", 2, "HealingReceived", "+1 cloudberry per rank each time you pick cloudberries", "forage.cloudberry", 1f, Fmt.Flat),
            N("Bush Sense", 1, "HealingReceived", "Berry bushes ready to pick within 30 m sparkle", "forage.sense", 1f, Fmt.Flag),
            N("Bountiful Harvest", 1, "HearthStrength", "Picking a wild plant has a 25% chance to also pick every plant of the same kind within 4 m", "forage.bountiful", 0.25f, Fmt.Flag, 3),
            N("Wide Reach", 2, "HearthStrength", "Bountiful Harvest reaches 2 m further per rank", "forage.reach", 2f, Fmt.Meters),
            N("Plenty", 2, "HearthStrength", "Bountiful Harvest chance +10% per rank", "forage.plenty", 0.1f),
            N("Herbalist", 3, "HealingReceived", "20% chance per rank of one more thistle or dandelion when you pick one", "forage.herbs", 0.2f),
            N("Mushroom Lore", 2, "HealingReceived", "+1 mushroom per rank each time you pick mushrooms", "forage.mushroom", 1f, Fmt.Flat),
            N("Fresh Pick", 2, "HearthStrength", "Berries and mushrooms you eat last 10% longer per rank", "food.fresh", 0.1f));

        // The field side. The cultivator and the hoe, and the road between the farms.
        Branch(tree, fieldStars,
            N("Green Thumb", 3, "HomeRegen", "Crops you plant grow 5% faster per rank", "farm.grow", 0.05f),
            N("Crop Yield", 3, "HomeRegen", "+20% chance of an extra planted crop per rank", "farm.crops", 0.2f)
                .SavedAs("hearthfolk.off.CropYield"),
            N("Seed Yield", 3, "HomeRegen", "+1 seed per rank when you harvest a seed plant", "farm.seeds", 1f, Fmt.Flat)
                .SavedAs("hearthfolk.off.SeedYield"),
            N("Good Spacing", 1, "HomeRegen", "The cultivator will not plant where the plant would have no room to grow, no sun, or the wrong biome or weather: the ghost turns red and no seed is wasted.", "farm.spacing", 1f, Fmt.Flag),
            N("Sow the Row", 1, "HomeStamina", "One click with the cultivator plants a row of 3 seeds, evenly spaced. Each seed costs its own seed and stamina; spots where it cannot grow are skipped.", "farm.row", 3f, Fmt.Flag, 3),
            N("Long Row", 2, "HomeStamina", "Sow the Row plants 1 more seed per rank (4, then 5)", "farm.rowlen", 1f, Fmt.Flat),
            N("Double Row", 1, "HomeStamina", "Sow the Row plants a second row beside the first: up to 2 x 5 = 10 crops with one click", "farm.rows2", 1f, Fmt.Flag),
            N("Light Tools", 3, "HomeStamina", "The hoe and the cultivator cost 10% less stamina per rank", "stam.farmtools", 0.1f, Fmt.NegPct),
            N("Paved Paths", 1, "MoveSpeed", "+5% movement speed on paths and paved roads", "road.speed", 0.05f),
            N("Easy Road", 1, "RunStamina", "-10% stamina drain while running on paths and paved roads", "road.stam", 0.1f, Fmt.NegPct));
    }

    private static Vector2 V2(float x, float y) => new(x, y);

    // The first node roots the branch. Nodes 1, 4 and 7 each start a fork from it,
    // and the two nodes after each fork hang off that fork.
    private static void Branch(TreeDef tree, Vector2[] pos, params Node[] nodes)
    {
        // root holds node 0 and fork holds the most recent fork node; both start null and are
        // filled as the loop reaches them.
        Node root = null, fork = null;
        for (int i = 0; i < nodes.Length; i++)
        {
            // Add registers the node first, so its Id and Index are set before the Spot records
            // it.
            Node n = Add(tree, nodes[i]);
            // Fork nodes 1, 4 and 7 take the root as parent and then become the fork, so 2 and 3
            // hang off 1, 5 and 6 off 4, and 8 and 9 off 7. The parent is read before fork is
            // replaced, and that order is what makes the fork link to the root.
            Node from = i == 0 ? null : (i - 1) % 3 == 0 ? root : fork;
            if (i == 0) root = n; else if ((i - 1) % 3 == 0) fork = n;
            // The root gets an empty predecessor array, never null; every other node gets exactly
            // one parent.
            n.Predecessors = from == null ? Array.Empty<Node>() : new[] { from };
            // Only index 4, the second fork, is marked Yellow. pos must have at least as many
            // entries as nodes, because pos[i] is read for each node.
            Spots.Add(new Spot { Node = n, Art = pos[i], From = from, Yellow = i == 4 });
        }
    }

    /// <summary>
    /// Derives an Id if none is set, moves any same-Id node out of another tree and leaves a
    /// placeholder there, then appends the node to this tree and indexes it in Talents.ById.
    /// </summary>
    private static Node Add(TreeDef tree, Node n)
    {
        // Only letters and digits of the name are kept, so Woodsman's Rhythm in hearthfolk.support
        // becomes hearthfolk.support.WoodsmansRhythm; an Id already set is kept.
        n.Id ??= tree.Id + "." + new string(n.Name.Where(char.IsLetterOrDigit).ToArray());
        // A same-Id node in this same tree, or one with no tree, gets no placeholder and is simply
        // overwritten in ById below.
        if (Talents.ById.TryGetValue(n.Id, out Node old) && old.Tree != null && old.Tree != tree)
        {
            // Moved, not copied: the placeholder keeps the old place, points, and job.
            TreeDef was = old.Tree;
            // The placeholder's Id is old's Id with .Next appended, so it does not collide in ById
            // with the moved node, which keeps the plain Id.
            Node place = new()
            {
                Name = "New talent coming", MaxRank = 1, Cost = old.Cost, Tier = old.Tier,
                Icon = old.Icon, Fmt = Fmt.Flag, Planned = true,
                Text = old.Name + " moved to the shield's branches. A new talent comes here.",
                Id = old.Id + ".Next", Tree = was, Index = old.Index, Starter = old.Starter,
                Predecessors = old.Predecessors
            };
            // If old is not found in its tree's list, the placeholder is still indexed in ById but
            // is not put into that list.
            int at = was.Nodes.IndexOf(old);
            if (at >= 0) was.Nodes[at] = place;
            Talents.ById[place.Id] = place;
            // Any node that listed old as a predecessor now lists old's own predecessors instead,
            // deduplicated. It ends up hanging off the same parents as the placeholder, not off
            // the node that moved away.
            foreach (Node other in was.Nodes)
                if (other.Predecessors.Contains(old))
                    other.Predecessors = other.Predecessors.Where(x => x != old)
                        .Concat(old.Predecessors).Distinct().ToArray();
            Plugin.Log.LogInfo($"Hearthfolk branches: {n.Name} moved from {was.Name} to {tree.Name} (placeholder left in its star)");
        }
        // Index is the list position at the moment of appending, so it matches tree.Nodes only as
        // long as nodes are appended and not removed.
        n.Tree = tree;
        n.Index = tree.Nodes.Count;
        tree.Nodes.Add(n);
        Talents.ById[n.Id] = n;
        return n;
    }

    // Per-frame work from Plugin.Update: the Bush Sense sparkles.
    internal static void Tick(Player p) => BushSense(p);

    // ...............................................  the effects the other branches use

    private static readonly HashSet<string> Woods = new()
    {
        "Wood", "FineWood", "RoundLog", "ElderBark", "YggdrasilWood", "Blackwood"
    };
    /// <summary>
    /// Write access to the inventory's private total, used by WoodWeight to subtract the Light Logs
    /// saving.
    /// </summary>
    private static readonly AccessTools.FieldRef<Inventory, float> TotalWeight =
        AccessTools.FieldRefAccess<Inventory, float>("m_totalWeight");
    /// <summary>
    /// Set only by WoodWeight each time the local inventory's weight is recomputed. It is a count
    /// of items summed over wood stacks, not a weight.
    /// </summary>
    private static int woodCarried;                        // how much wood you carry, for Hauler
    /// <summary>
    /// Returns false when the player is airborne, swimming or not standing on a heightmap, or when
    /// the paint mask cannot be read; any exception from the heightmap also yields false.
    /// </summary>
    internal static bool OnRoad(Player p)
    {
        if (p == null || !p.IsOnGround() || p.IsSwimming()) return false;
        Collider ground = p.GetLastGroundCollider();
        if (ground == null || !ground.TryGetComponent(out Heightmap hm)) return false;
        try
        {
            Texture2D mask = hm.GetPaintMask();     // the terrain paint: paths and paved ground
            if (mask == null || !mask.isReadable) return false;
            hm.WorldToVertexMask(p.transform.position, out int x, out int y);
            Color c = hm.GetPaintMask(x, y);
            // A vertex counts as road when blue, or else red, is at least 0.4 and above both other
            // channels. For example, (r 0.2, g 0.1, b 0.6) passes on blue, but (0.5, 0.5, 0) fails
            // because red does not exceed green.
            return c.b >= 0.4f && c.b > c.r && c.b > c.g || c.r >= 0.4f && c.r > c.b && c.r > c.g;
        }
        catch (Exception) { return false; }
    }

    // Hauler: extra carry weight while you carry 20 or more wood.
    internal static float HaulerCarry() => woodCarried < 20 ? 0f : V("carry.wood");

    /// <summary>
    /// Private combo state read by ComboFinisher: the attack in progress and its current chain
    /// level.
    /// </summary>
    private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
        AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
    private static readonly AccessTools.FieldRef<Attack, int> ChainLevel =
        AccessTools.FieldRefAccess<Attack, int>("m_currentAttackCainLevel");

    // Timberfall: the third swing of an axe combo.
    private static bool ComboFinisher(HitData hit, out Player p)
    {
        // Only the local player's chopping hits can qualify. A null hit, another attacker or zero
        // chop damage returns false, with p possibly already set.
        p = hit?.GetAttacker() as Player;
        if (p == null || p != Player.m_localPlayer || hit.m_damage.m_chop <= 0f) return false;
        ItemDrop.ItemData w = p.GetCurrentWeapon();
        if (w == null || w.m_shared.m_skillType != Skills.SkillType.Axes) return false;
        Attack a = CurrentAttack.Invoke(p);
        // Matches only the last chain level, so with 3 chain levels it is level 2, the third
        // swing. A single-level attack never qualifies.
        return a != null && a.m_attackChainLevels > 1 && ChainLevel.Invoke(a) == a.m_attackChainLevels - 1;
    }

    private static void Timberfall(HitData hit)
    {
        // Has on wood.timberfall is checked before ComboFinisher, so players without the talent
        // skip the reflection reads.
        if (!Progress.Loaded || !Has("wood.timberfall") || !ComboFinisher(hit, out Player p)) return;
        // Deep Cut adds to the factor instead of multiplying it: Timberfall 2 plus Deep Cut 1
        // gives 3x chop. Only m_chop is scaled, and the other damage types stay as they are.
        hit.m_damage.m_chop *= V("wood.timberfall") + V("wood.deepcut");
        float back = V("wood.rhythm");
        // Stamina comes back on every finisher hit that reaches a tree, log or stump patch,
        // whether or not the hit breaks it.
        if (back > 0f) p.AddStamina(back);
    }

    /// <summary>
    /// Keys are prefab-name prefixes, so any tree prefab that begins with a key uses that key's
    /// seed.
    /// </summary>
    private static readonly Dictionary<string, string> TreeSeeds = new()
    {
        { "Beech", "BeechSeeds" }, { "Birch", "BirchSeeds" }, { "Oak", "Acorn" },
        { "FirTree", "FirCone" }, { "Pinetree", "PineCone" }
    };

    /// <summary>
    /// A single roll decides the drop: at chance 0.5, a Random.value below 0.5 spawns one seed, and
    /// a chance of zero or less never does.
    /// </summary>
    internal static void DropTreeSeed(TreeBase tree, float chance)
    {
        if (tree == null || chance <= 0f || UnityEngine.Random.value >= chance
            || ObjectDB.instance == null) return;   // whole-tree drop, not per-log
        string name = Utils.GetPrefabName(tree.gameObject);
        // The prefix test ignores case. The first match spawns one seed half a metre above the
        // tree's origin and ends the search, and a name that matches no key drops nothing.
        foreach (var pair in TreeSeeds)
            if (name.StartsWith(pair.Key, StringComparison.OrdinalIgnoreCase))
            {
                Spawn(ObjectDB.instance.GetItemPrefab(pair.Value), 1,
                    tree.transform.position + Vector3.up * 0.5f);
                return;
            }
    }

    private static void Spawn(GameObject prefab, int amount, Vector3 pos)
    {
        // A null prefab or an amount of zero or less does nothing, so callers may pass a bonus of
        // 0 freely.
        if (prefab == null || amount <= 0) return;
        // The items appear 0.4 m up plus a random offset of up to 0.25 m, so repeated drops do not
        // stack in one point; a prefab without an ItemDrop gets no stack set.
        ItemDrop d = UnityEngine.Object.Instantiate(prefab,
            pos + Vector3.up * 0.4f + UnityEngine.Random.insideUnitSphere * 0.25f,
            Quaternion.identity).GetComponent<ItemDrop>();
        if (d != null) { ItemDrop.OnCreateNew(d, false); d.SetStack(amount); }
    }

    /// <summary>
    /// Counts successes over count independent rolls: a chance of 0 or less gives 0, a chance of 1
    /// or more gives count, and count 3 at 0.3 gives 0 to 3, about 0.9 on average.
    /// </summary>
    private static int Rolls(int count, float chance)
    {
        int n = 0;
        for (int i = 0; i < count; i++) if (UnityEngine.Random.value < chance) n++;
        return n;
    }

    /// <summary>
    /// Exact prefab names, used only by Bush Sense to pick which pickables sparkle.
    /// </summary>
    private static readonly HashSet<string> BerryBushes = new() { "RaspberryBush", "BlueberryBush", "CloudberryBush" };

    private static bool IsMushroom(string name) => name.IndexOf("Mushroom", StringComparison.OrdinalIgnoreCase) >= 0;
    private static bool IsHerb(string name) => name.IndexOf("Thistle", StringComparison.OrdinalIgnoreCase) >= 0
        || name.IndexOf("Dandelion", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Only pickables with a positive respawn time count as wild here; Forage gives no extras for
    /// the rest.
    /// </summary>
    private static bool IsWild(Pickable pk) => pk != null && pk.m_respawnTimeMinutes > 0f;

    /// <summary>
    /// True only while PickAround is running, so Forage can tell its own follow-up picks apart from
    /// a player's pick.
    /// </summary>
    private static bool bountiful;

    /// <summary>
    /// Interacts, as the same character, with every other pickable of the same prefab name within
    /// radius that can still be picked.
    /// </summary>
    private static void PickAround(Pickable first, string name, float radius, Humanoid who)
    {
        bountiful = true;                                   // re-entrancy guard for the patch below
        try
        {
            // seen starts with the first plant and blocks repeats, because one plant can own
            // several colliders inside the sphere.
            HashSet<Pickable> seen = new() { first };
            foreach (Collider c in Physics.OverlapSphere(first.transform.position, radius))
            {
                Pickable pk = c.GetComponentInParent<Pickable>();
                if (pk == null || !seen.Add(pk) || Utils.GetPrefabName(pk.gameObject) != name || !pk.CanBePicked()) continue;
                // Each Interact runs the Forage patch again. That patch still rolls the per-plant
                // extras but skips Bountiful Harvest while bountiful is true, so the spread never
                // chains.
                pk.Interact(who, false, false);
            }
        }
        finally { bountiful = false; }
    }

    // Fresh Pick: berries and mushrooms you have eaten wear off more slowly.
    internal static void FreshPick(Player.Food f, float dt)
    {
        // chance is the Fresh Pick value itself, and zero or less leaves every food untouched.
        float chance = V("food.fresh");
        if (chance <= 0f || f?.m_item?.m_dropPrefab == null) return;
        string name = f.m_item.m_dropPrefab.name;
        // Any drop prefab whose name contains berr or Mushroom counts. Where the timer falls by dt
        // per step, adding back dt·c/(1+c) leaves a net fall of dt/(1+c); at 0.2 that is dt/1.2,
        // so the food lasts 1.2 times as long.
        if (name.IndexOf("berr", StringComparison.OrdinalIgnoreCase) >= 0 || IsMushroom(name))
            f.m_time += dt * chance / (1f + chance);
    }

    // ...............................................  Bush Sense: sparkles on your bushes

    private static readonly Dictionary<Pickable, GameObject> sparkles = new();
    /// <summary>
    /// The seconds left until the next bush scan; it starts at zero, so the first tick with the
    /// talent scans at once.
    /// </summary>
    private static float senseTimer;
    private static Material sparkleMat;

    private static void BushSense(Player p)
    {
        // With the talent off, or progress not loaded, every sparkle is removed at once.
        if (!Progress.Loaded || !Has("forage.sense")) { if (sparkles.Count > 0) ClearSparkles(); return; }
        // The timer counts down by frame time, and the scan below runs only once it reaches zero.
        if ((senseTimer -= Time.deltaTime) > 0f) return;
        senseTimer = 2f;                                    // bushes regrow slowly: a scan every 2 s is plenty
        Vector3 me = p.transform.position;
        HashSet<Pickable> live = new();
        foreach (Pickable pk in UnityEngine.Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None))
        {
            // 900 is 30 squared; comparing squared distances avoids a square root.
            if (pk == null || (pk.transform.position - me).sqrMagnitude > 900f) continue;   // 30 m
            if (!BerryBushes.Contains(Utils.GetPrefabName(pk.gameObject)) || !pk.CanBePicked()) continue;
            live.Add(pk);
            // A bush that already has a sparkle keeps it, so emitters are built only for newly
            // found bushes.
            if (!sparkles.ContainsKey(pk)) sparkles[pk] = MakeSparkle(pk.transform.position);
        }
        // Copied with ToList so entries can be removed while walking. Bushes that moved out of
        // range, can no longer be picked, or were destroyed (Unity's equality treats them as null)
        // lose their sparkle.
        foreach (Pickable pk in sparkles.Keys.Where(k => k == null || !live.Contains(k)).ToList())
        {
            if (sparkles[pk] != null) UnityEngine.Object.Destroy(sparkles[pk]);
            sparkles.Remove(pk);
        }
    }

    // Clears whatever Bush Sense has lit.
    private static void ClearSparkles()
    {
        foreach (GameObject s in sparkles.Values) if (s != null) UnityEngine.Object.Destroy(s);
        sparkles.Clear();
    }
    private static GameObject MakeSparkle(Vector3 at)
    {
        // The emitter floats 0.9 m above the bush's origin.
        var go = new GameObject("Telverel BushSense") { transform = { position = at + Vector3.up * 0.9f } };
        var ps = go.AddComponent<ParticleSystem>();
        // The system is stopped and cleared before its modules are set, then started with Play at
        // the end.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = true; main.startLifetime = 1.4f; main.startSpeed = 0.12f; main.startSize = 0.09f;
        main.startColor = new Color(1f, 0.86f, 0.45f, 0.95f);   // a faint, warm pick-sparkle
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 16; main.gravityModifier = -0.02f;  // hangs and drifts a little
        var em = ps.emission; em.rateOverTime = 6f;
        var shape = ps.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 0.55f;
        // Adding the ParticleSystem also adds this renderer, so the lookup finds it.
        var r = go.GetComponent<ParticleSystemRenderer>();
        // The material is created once and shared by every sparkle; if the shader is not found,
        // the renderer keeps its default material.
        if (sparkleMat == null)
        {
            Shader sh = Shader.Find("Sprites/Default");
            if (sh != null) sparkleMat = new Material(sh) { mainTexture = Icons.Circle };
        }
        if (sparkleMat != null) r.sharedMaterial = sparkleMat;
        ps.Play();
        return go;
    }

    // ...............................................  the cultivator: spacing checks and a seed row

    private static readonly FieldInfo StatusField =
        AccessTools.Field(typeof(Player), "m_placementStatus");
    private static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
        AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
    /// <summary>
    /// SetGhostValid, BuildStamina and PlacePiece are called through Invoke with object arrays, so
    /// each array must match the game method's parameters in count, order and type.
    /// </summary>
    private static readonly MethodInfo SetGhostValid =
        AccessTools.Method(typeof(Player), "SetPlacementGhostValid");
    private static readonly MethodInfo BuildStamina = AccessTools.Method(typeof(Player), "GetBuildStamina");
    private static readonly MethodInfo PlacePiece = AccessTools.Method(typeof(Player), "PlacePiece");
    private static readonly Func<Humanoid, ItemDrop.ItemData> RightItem =
        AccessTools.MethodDelegate<Func<Humanoid, ItemDrop.ItemData>>(AccessTools.Method(typeof(Humanoid), "GetRightItem"));
    private static readonly AccessTools.FieldRef<Player, PieceTable> BuildPieces =
        AccessTools.FieldRefAccess<Player, PieceTable>("m_buildPieces");

    /// <summary>
    /// These go through Enum.ToObject into m_placementStatus, so each must equal the matching value
    /// of the game's enum.
    /// </summary>
    private const int Valid = 0, Invalid = 1, MoreSpace = 5, WrongBiome = 8, NeedCultivated = 9;
    /// <summary>
    /// All three stay zero until SpotStatus first runs; a zero spaceMask is the signal to fill
    /// them.
    /// </summary>
    private static int spaceMask, roofMask, terrainMask;

    /// <summary>
    /// Status and SetStatus convert between the game's enum field and the int constants above.
    /// </summary>
    private static int Status(Player p) => Convert.ToInt32(StatusField.GetValue(p));
    private static void SetStatus(Player p, int s) => StatusField.SetValue(p, Enum.ToObject(StatusField.FieldType, s));

    /// <summary>
    /// True only for the local player, with progress loaded, no PlantEasily, a cultivator in the
    /// right hand and a selected piece that carries a Plant. piece and plant are set only as far as
    /// those checks get.
    /// </summary>
    private static bool Cultivating(Player p, out Piece piece, out Plant plant)
    {
        plant = null; piece = null;
        if (p == null || p != Player.m_localPlayer || !Progress.Loaded || PlantEasily) return false;
        if (RightItem.Invoke(p)?.m_shared.m_name != "$item_cultivator") return false;
        piece = p.GetSelectedPiece();
        plant = piece != null ? piece.GetComponent<Plant>() : null;
        return plant != null;
    }

    // Distance between the seeds of a row: a plant that grows into a tree gets a little more room.
    private static float Spacing(Plant plant)
    {
        // Example: an m_growRadius of 0.5 gives a 1.0 m step, or 1.1 m when any grown prefab has a
        // TreeBase.
        bool tree = plant.m_grownPrefabs != null
            && plant.m_grownPrefabs.Any(g => g != null && g.GetComponent<TreeBase>() != null);
        return plant.m_growRadius * (tree ? 2.2f : 2f);
    }

    // Your own placement ghost and the seed row's are ignored.
    private static bool IsOurs(Collider c, Player p)
    {
        GameObject g = Ghost.Invoke(p);
        // IsChildOf is also true for the object itself, so colliders on a ghost's root count as
        // ours.
        if (g != null && c.transform.IsChildOf(g.transform)) return true;
        foreach (GameObject r in rowGhosts)
            if (r != null && c.transform.IsChildOf(r.transform)) return true;
        return false;
    }

    // Whether a seed can go at pos. full adds the soil, biome, ward and reach checks.
    private static int SpotStatus(Player p, Piece piece, Plant plant, Vector3 pos, bool full)
    {
        if (spaceMask == 0)
        {
            spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
            roofMask = LayerMask.GetMask("Default", "static_solid", "piece");
            terrainMask = LayerMask.GetMask("terrain");
        }
        // No heightmap under pos means no terrain to plant in.
        Heightmap hm = Heightmap.FindHeightmap(pos);
        if (hm == null) return Invalid;
        // RowGhosts passes false for the main ghost, which the game has already set Valid, and
        // true for row spots, which get no check from the game.
        if (full)
        {
            if ((plant.m_needCultivatedGround || piece.m_cultivatedGroundOnly) && !hm.IsCultivated(pos))
                return NeedCultivated;
            // The plant's biome takes precedence over the piece's; None on both allows any biome.
            Heightmap.Biome need = plant.m_biome != Heightmap.Biome.None ? plant.m_biome : piece.m_onlyInBiome;
            // Biomes are bit flags, so a plant allowed in several biomes passes if any of them
            // matches.
            if (need != Heightmap.Biome.None && (hm.GetBiome(pos) & need) == 0) return WrongBiome;
            if (!PrivateArea.CheckAccess(pos, 0f, false, false)) return Invalid;
            // The 12 m reach is compared squared, against the player's current position.
            if ((pos - p.transform.position).sqrMagnitude > 12f * 12f) return Invalid;
        }
        // Any collider within the grow radius on the space layers, other than the ghosts, means
        // the seed lacks room.
        foreach (Collider c in Physics.OverlapSphere(pos, plant.m_growRadius, spaceMask))
            if (!IsOurs(c, p)) return MoreSpace;
        // Anything on the roof layers straight overhead, up to 100 m, counts as cover.
        foreach (RaycastHit h in Physics.RaycastAll(pos + Vector3.up * 0.3f, Vector3.up, 100f, roofMask))
            if (!IsOurs(h.collider, p)) return Invalid;     // a roof or a house: nothing would grow here

        // Ashlands heat and Deep North cold: only a plant that tolerates them, or the cover
        // of a shield generator, lets the seed go in there.
        Heightmap.Biome b = hm.GetBiome(pos);
        bool ashlands = b == Heightmap.Biome.AshLands;
        bool badHeat = ashlands && !plant.m_tolerateHeat;
        bool badCold = b == Heightmap.Biome.DeepNorth && !plant.m_tolerateCold;
        // Heat and cold are judged only after space and cover, and standing inside a shield
        // generator's cover lifts both.
        return (badHeat || badCold) && !ShieldGenerator.IsInsideShield(pos) ? Invalid : Valid;
    }

    /// <summary>
    /// Copies of the ghost, one per row spot in the order RowSpots returns them. rowOk holds, in
    /// the same order, whether each shown copy's spot is valid.
    /// </summary>
    private static readonly List<GameObject> rowGhosts = new();
    private static readonly List<bool> rowOk = new();
    /// <summary>
    /// The placement ghost the copies were cloned from; when it changes, the copies are rebuilt.
    /// </summary>
    private static GameObject rowGhostOf;
    /// <summary>
    /// Set by RowClick after a successful placement and cleared by the next UpdatePlacement,
    /// together with the clicked seed's origin and rotation.
    /// </summary>
    private static bool rowPending;
    private static Vector3 rowOrigin;
    private static Quaternion rowRotation;

    // The other spots of the row (and of the second row), ahead of the player and set on the terrain.
    private static List<Vector3> RowSpots(Player p, Plant plant, Vector3 origin)
    {
        var spots = new List<Vector3>();
        if (!Has("farm.row")) return spots;
        // The length is the row value plus Long Row, rounded and held within 1 to 5: Sow the Row 3
        // with Long Row 2 gives 5 seeds.
        int len = Mathf.Clamp(Mathf.RoundToInt(V("farm.row") + V("farm.rowlen")), 1, 5);
        int rows = Has("farm.rows2") ? 2 : 1;
        Vector3 dir = p.transform.forward;
        dir.y = 0f;
        // Looking straight up or down leaves no horizontal direction, so no row is laid.
        if (dir.sqrMagnitude < 0.01f) return spots;
        dir.Normalize();
        // In Unity's axes Cross(up, forward) points to the player's right, so the second row lies
        // to the right of the first.
        Vector3 side = Vector3.Cross(Vector3.up, dir);
        float step = Spacing(plant);
        for (int r = 0; r < rows; r++)
            for (int i = 0; i < len; i++)
            {
                // Spot 0 of row 0 is the clicked seed, which the game places itself. With len 3
                // and two rows this gives five spots: two ahead and three beside.
                if (r == 0 && i == 0) continue;
                Vector3 s = origin + dir * step * i + side * step * r;
                // Each spot drops onto terrain found within 12 m below a point 5 m above it; on a
                // miss it keeps the origin's height.
                if (Physics.Raycast(s + Vector3.up * 5f, Vector3.down, out RaycastHit h, 12f, terrainMask))
                    s.y = h.point.y;
                spots.Add(s);
            }
        return spots;
    }

    private static void ClearRowGhosts()
    {
        foreach (GameObject g in rowGhosts) if (g != null) UnityEngine.Object.Destroy(g);
        rowGhosts.Clear();
        rowOk.Clear();
        // Clearing rowGhostOf makes the next ghost update treat its ghost as new.
        rowGhostOf = null;
    }

    // A copy of the placement ghost for one more seed of the row, with its colliders off.
    private static GameObject CloneGhost(GameObject ghost)
    {
        // The flag's previous value is restored in finally, even if Instantiate throws.
        bool saved = ZNetView.m_forceDisableInit;
        ZNetView.m_forceDisableInit = true;   // the copy gets no network object
        try
        {
            GameObject g = UnityEngine.Object.Instantiate(ghost);
            // Disabled colliders are not hit by physics queries, so the copies do not block the
            // space and roof checks.
            foreach (Collider c in g.GetComponentsInChildren<Collider>()) c.enabled = false;
            return g;
        }
        finally { ZNetView.m_forceDisableInit = saved; }
    }

    [HarmonyPatch(typeof(Inventory), "UpdateTotalWeight")]
    private static class WoodWeight
    {
        /// <summary>
        /// Runs after the game recomputes the weight, so it adjusts the fresh total; only the local
        /// player's inventory is touched.
        /// </summary>
        private static void Postfix(Inventory __instance)
        {
            Player p = Player.m_localPlayer;
            if (p == null || !Progress.Loaded || __instance != p.GetInventory()) return;
            float weight = 0f;
            int amount = 0;
            foreach (ItemDrop.ItemData item in __instance.GetAllItems())
                if (item?.m_dropPrefab != null && HearthBranches.Woods.Contains(item.m_dropPrefab.name))
                { weight += item.GetWeight(-1); amount += item.m_stack; }
            // Counts items, not weight, for Hauler's 20-wood threshold, and it updates even when
            // Light Logs is zero.
            HearthBranches.woodCarried = amount;
            // m_totalWeight is private: take the lighter wood off it here.
            float pct = Mathf.Min(HearthBranches.V("wood.weight"), 0.9f);
            if (pct > 0f) HearthBranches.TotalWeight(__instance) = Mathf.Max(0f, HearthBranches.TotalWeight(__instance) - weight * pct);
        }
    }

    [HarmonyPatch]
    private static class TimberfallTrees
    {
        /// <summary>
        /// Both methods get the same prefix, and each must have a HitData parameter named hit for
        /// Harmony to bind it.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(TreeBase), "Damage");   // beech, birch, fir, oak, pine...
            yield return AccessTools.Method(typeof(TreeLog), "Damage");    // the logs a felled tree leaves
        }
        /// <summary>
        /// Low priority runs this after prefixes of normal priority, so the multiplier applies to
        /// whatever chop value they leave.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Prefix(HitData hit) => HearthBranches.Timberfall(hit);
    }

    [HarmonyPatch(typeof(Destructible), "Damage")]
    private static class TimberfallStumps
    {
        [HarmonyPriority(Priority.Low)]
        private static void Prefix(Destructible __instance, HitData hit)
        {
            // Only destructibles of the Tree type, such as stumps, go through Timberfall; rocks
            // and other destructibles do not.
            if (__instance.m_destructibleType == DestructibleType.Tree) HearthBranches.Timberfall(hit);   // beech stumps, pine stumps
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    private static class SafeFelling
    {
        /// <summary>
        /// First priority runs this before other prefixes, so they see the zeroed hit.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || __instance != Player.m_localPlayer || !Progress.Loaded || !HearthBranches.Has("wood.safe")) return;
            // Tree hits, and impacts with no attacker, lose all damage and push. && binds tighter
            // than ||, so the attacker test applies only to impacts.
            if (hit.m_hitType == HitData.HitType.Tree || hit.m_hitType == HitData.HitType.Impact && hit.GetAttacker() == null)
            { hit.m_damage.Modify(0f); hit.m_pushForce = 0f; }
        }
    }

    [HarmonyPatch(typeof(Pickable), "Interact")]
    private static class Forage
    {
        /// <summary>
        /// The test runs before the game's Interact, while the plant still reports CanBePicked; any
        /// exception leaves __state false and the extras off.
        /// </summary>
        private static void Prefix(Pickable __instance, Humanoid character, out bool __state)
        {
            __state = false;
            try { __state = character == Player.m_localPlayer && Progress.Loaded && HearthBranches.IsWild(__instance) && __instance.CanBePicked(); }
            catch (Exception) { }
        }

        private static void Postfix(Pickable __instance, Humanoid character, bool __result, bool __state)
        {
            // Extras need both the prefix's verdict and a successful pick.
            if (!__state || !__result) return;
            try
            {
                GameObject prefab = __instance.m_itemPrefab;
                if (prefab == null) return;
                string name = Utils.GetPrefabName(__instance.gameObject);
                // Per-plant rolls scale with the pick's amount, at least 1: an amount of 2 at
                // forage.extra 0.3 gives two 30% rolls.
                int n = Mathf.Max(1, __instance.m_amount);
                int bonus = HearthBranches.Rolls(n, HearthBranches.V("forage.extra"));
                // The cloudberry and mushroom bonuses are flat and rounded, while herbs roll like
                // Forager, so one thistle can gain from both.
                if (name == "CloudberryBush") bonus += Mathf.RoundToInt(HearthBranches.V("forage.cloudberry"));
                if (HearthBranches.IsHerb(name)) bonus += HearthBranches.Rolls(n, HearthBranches.V("forage.herbs"));
                if (HearthBranches.IsMushroom(name)) bonus += Mathf.RoundToInt(HearthBranches.V("forage.mushroom"));
                // The extras drop where the picked plant stands.
                HearthBranches.Spawn(prefab, bonus, __instance.transform.position);
                // The bountiful guard stops follow-up picks from spreading again. The chance adds
                // Plenty to the base, so 0.25 plus 0.2 gives 45%, and the radius is 4 m plus Wide
                // Reach, 8 m at a reach of 4.
                if (!HearthBranches.bountiful && HearthBranches.Has("forage.bountiful")
                    && UnityEngine.Random.value < HearthBranches.V("forage.bountiful") + HearthBranches.V("forage.plenty"))
                    HearthBranches.PickAround(__instance, name, 4f + HearthBranches.V("forage.reach"), character);
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"Hearthfolk foraging: {ex.Message}"); }
        }
    }

    [HarmonyPatch(typeof(Plant), "GetGrowTime")]
    private static class GreenThumb
    {
        private static void Postfix(Plant __instance, ref float __result)
        {
            Player p = Player.m_localPlayer;
            if (p == null || !Progress.Loaded) return;
            float grow = HearthBranches.V("farm.grow");
            if (grow <= 0f) return;
            Piece piece = __instance.GetComponent<Piece>();
            // Only plants whose Piece was created by the local player are sped up: a value of 0.15
            // gives 0.85 of the grow time.
            if (piece != null && piece.GetCreator() == p.GetPlayerID())
                __result *= 1f - Mathf.Min(grow, 0.5f);   // never below half time, no matter what the points say
        }
    }

    [HarmonyPatch(typeof(Player), "GetBuildStamina")]
    private static class LightTools
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            if (__instance != Player.m_localPlayer || !Progress.Loaded) return;
            string tool = HearthBranches.RightItem.Invoke(__instance)?.m_shared.m_name;
            // Tools are matched by their item name token. A value of 0.3 scales the cost to 0.7;
            // RowPlant reads GetBuildStamina through reflection, so each row seed gets the same
            // discount.
            if (tool == "$item_hoe" || tool == "$item_cultivator")
                __result *= 1f - Mathf.Min(HearthBranches.V("stam.farmtools"), 0.9f);
        }
    }

    // ...............................................  the cultivator: spacing checks, then a seed row

    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    private static class RowGhosts
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            try
            {
                GameObject ghost = HearthBranches.Ghost.Invoke(__instance);
                // Anything other than an active cultivator ghost for a plant hides the row by
                // destroying its copies.
                if (!HearthBranches.Cultivating(__instance, out Piece piece, out Plant plant)
                    || ghost == null || !ghost.activeSelf)
                {
                    if (HearthBranches.rowGhosts.Count > 0) HearthBranches.ClearRowGhosts();
                    return;
                }
                // Good Spacing only narrows a Valid verdict, so the game's own rejections stand; a
                // rejection here turns the ghost red through SetPlacementGhostValid.
                if (HearthBranches.Has("farm.spacing") && HearthBranches.Status(__instance) == HearthBranches.Valid)
                {
                    int spot = HearthBranches.SpotStatus(__instance, piece, plant, ghost.transform.position, false);
                    if (spot != HearthBranches.Valid)
                    {
                        HearthBranches.SetStatus(__instance, spot);
                        HearthBranches.SetGhostValid.Invoke(__instance, new object[] { false });
                    }
                }
                // Row spots are laid only while the clicked spot is valid; otherwise the empty
                // list hides every copy below.
                List<Vector3> spots = HearthBranches.Status(__instance) == HearthBranches.Valid
                    ? HearthBranches.RowSpots(__instance, plant, ghost.transform.position)
                    : new List<Vector3>();
                // A new ghost object, from a different seed, means the old copies no longer match,
                // so they are rebuilt. The comparison uses Unity's equality, which treats a destroyed
                // ghost as null.
                if (HearthBranches.rowGhostOf != ghost) HearthBranches.ClearRowGhosts();
                HearthBranches.rowGhostOf = ghost;
                // Copies are only ever added, never trimmed; any beyond the current spot count are
                // hidden with SetActive(false).
                while (HearthBranches.rowGhosts.Count < spots.Count)
                    HearthBranches.rowGhosts.Add(HearthBranches.CloneGhost(ghost));
                HearthBranches.rowOk.Clear();
                for (int i = 0; i < HearthBranches.rowGhosts.Count; i++)
                {
                    GameObject row = HearthBranches.rowGhosts[i];
                    if (row == null) continue;
                    bool used = i < spots.Count;
                    row.SetActive(used);
                    if (!used) continue;
                    row.transform.SetPositionAndRotation(spots[i], ghost.transform.rotation);
                    bool ok = HearthBranches.SpotStatus(__instance, piece, plant, spots[i], true) == HearthBranches.Valid;
                    HearthBranches.rowOk.Add(ok);
                    // A copy is tinted through its Piece when its spot fails the full check, and
                    // cleared again when it passes.
                    row.GetComponent<Piece>()?.SetInvalidPlacementHeightlight(!ok);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Sow the Row ghosts: {ex.Message}");
                // On any error every copy is destroyed, so a half-updated row does not stay on
                // screen.
                HearthBranches.ClearRowGhosts();
            }
        }
    }

    // The clicked seed is placed by the game itself. This remembers where it went,
    // so the rest of the row follows in UpdatePlacement.
    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    private static class RowClick
    {
        private static void Postfix(Player __instance, bool __result)
        {
            // Cleared on every call, so a failed placement leaves nothing pending.
            HearthBranches.rowPending = false;
            if (!__result || !HearthBranches.Cultivating(__instance, out _, out Plant plant)
                || !HearthBranches.Has("farm.row")) return;
            GameObject ghost = HearthBranches.Ghost.Invoke(__instance);   // m_placementGhost, live until UpdatePlacement
            if (ghost == null) return;
            // Origin and rotation are read here, from the ghost the click used, because RowPlant
            // runs later.
            HearthBranches.rowPending = true;
            HearthBranches.rowOrigin = ghost.transform.position;
            HearthBranches.rowRotation = ghost.transform.rotation;
        }
    }

    [HarmonyPatch(typeof(Player), "UpdatePlacement")]
    private static class RowPlant
    {
        private static void Postfix(Player __instance)
        {
            // The flag is cleared before the work begins, so an exception cannot make the same row
            // plant twice.
            if (!HearthBranches.rowPending || __instance != Player.m_localPlayer) return;
            HearthBranches.rowPending = false;
            try
            {
                if (!HearthBranches.Cultivating(__instance, out Piece piece, out Plant plant)) return;
                PieceTable table = HearthBranches.BuildPieces.Invoke(__instance);   // m_buildPieces
                ItemDrop.ItemData cultivator = HearthBranches.RightItem.Invoke(__instance);
                // RowSpots is recomputed from the saved origin, using the player's current facing
                // and talent values.
                foreach (Vector3 spot in HearthBranches.RowSpots(__instance, plant, HearthBranches.rowOrigin))
                {
                    // Invalid spots are skipped, while running out of seeds or stamina ends the
                    // whole row, because every later spot would fail the same way.
                    if (HearthBranches.SpotStatus(__instance, piece, plant, spot, true) != HearthBranches.Valid) continue;
                    if (!__instance.HaveRequirements(piece, Player.RequirementMode.CanBuild)) break;   // no seeds left
                    float stamina = (float)HearthBranches.BuildStamina.Invoke(__instance, null);
                    if (!__instance.HaveStamina(stamina)) break;
                    HearthBranches.PlacePiece.Invoke(__instance, new object[] { piece, spot, HearthBranches.rowRotation, false, false });
                    // One seed per spot, like placing one by hand.
                    __instance.ConsumeResources(piece.m_resources, 0, -1, 1);
                    __instance.UseStamina(stamina);
                    // Each seed raises the build table's skill by 1, and drains the cultivator's
                    // durability once when the item uses durability.
                    if (table != null && table.m_skill != Skills.SkillType.None)
                        __instance.RaiseSkill(table.m_skill, 1f);
                    if (cultivator != null && cultivator.m_shared.m_useDurability)
                        cultivator.m_durability -= cultivator.m_shared.m_useDurabilityDrain;
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"Sow the Row: {ex.Message}"); }
        }
    }
}
