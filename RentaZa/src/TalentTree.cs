/*
 * Builds a talent tree's prerequisite graph: basic nodes are split into paths, each path is
 * chained from the tip of the path it branches off, keystones hang off path ends and capstones off
 * keystones. Node uses chained setters that return the node itself, and TreeDef holds the node
 * list. Connect should run once all nodes exist and their Planned flags are set, because planned
 * nodes are skipped when links are made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
#nullable disable

namespace RentaZa;

internal static class TalentPaths
{

    // splits the run of basic nodes into the shape's paths, group by group
    internal static List<int>[] SplitBasics(ShapeTree shape, int count)
    {
        // At least one path is made even when the shape lists none, so the modulo and the
        // last-path index below stay valid.
        var paths = Enumerable.Range(0, Math.Max(1, shape.Paths.Length)).Select(_ => new List<int>()).ToArray();
        if (shape.Groups == null)
        { // no groups: deal the nodes out over the paths in turn
            // With 5 nodes and 2 paths, path 0 gets 0, 2, 4 and path 1 gets 1, 3.
            for (var i = 0; i < count; i++) paths[i % paths.Length].Add(i);
            return paths;
        }
        var next = 0;
        // Groups holds the size of each path in order: Groups {2,3} with 7 nodes gives {0,1} and
        // {2,3,4}, then 5 and 6 go to the last path.
        for (var g = 0; g < paths.Length && g < shape.Groups.Length; g++)
            for (var n = 0; n < shape.Groups[g] && next < count; n++) paths[g].Add(next++);
        while (next < count) paths[paths.Length - 1].Add(next++); // spares a group couldn't hold
        return paths;
    }

    // links each basic path to the end of the path it branches from, the keystones to the path ends and the capstones to their keystones
    internal static void Connect(TreeDef tree)
    {
        // Nodes placed above the portrait are left out, so path indices count only portrait-level
        // basics.
        var basic = tree.Nodes.Where(n => n.Tier == Tier.Basic && !n.AbovePortrait).ToArray();
        var roots = basic.Where(n => n.Starter).ToArray();
        // With no starter there is nothing for a first chain to hang from, so every link is left
        // as it is.
        if (roots.Length == 0) return;
        var keys = tree.Nodes.Where(n => n.Tier == Tier.Keystone).ToArray();

        var shape = tree.Race != null && WeaponShapes.ByRace.TryGetValue(tree.Race, out var weaponShape) ? weaponShape.Trees[tree.Slot] : null;
        // With 5 basics this gives [0], [1,3], [2,4].
        var paths = shape != null ? SplitBasics(shape, basic.Length) : new[] {new List<int> {0}, Enumerable.Range(1, basic.Length - 1).Where(i => i % 2 == 1).ToList(), Enumerable.Range(1, basic.Length - 1).Where(i => i % 2 == 0).ToList()}; // without a shape: the first node, then two alternating branches off it
        // The tip is the last node that is not planned, or null when the whole path is planned.
        Node Tip(List<int> path) => path.Select(i => basic[i]).LastOrDefault(n => !n.Planned);
        int From(int path) => shape != null ? (shape.From == null || path >= shape.From.Length ? -1 : shape.From[path]) : path != 0 ? 0 : -1;
        // Ends are taken before any linking, so a path can use its parent's tip whatever order the
        // paths are walked in.
        var ends = paths.Select(Tip).ToArray();
        for (var p = 0; p < paths.Length; p++)
        {
            var from = From(p);
            var prev = from >= 0 && from < ends.Length ? ends[from] : null;
            foreach (var i in paths[p])
            {
                var node = basic[i];
                if (node.Planned) continue;
                // Starters keep their links, and planned nodes are skipped, so the chain runs
                // across them. A path with no parent tip links its first node to every starter.
                if (!node.Starter) node.Predecessors = prev == null ? roots : new[] {prev};
                prev = node;
            }
        }
        // Without KeyFrom, keystones use the leaf paths, meaning those no other path branches
        // from. In the fallback these are paths 1 and 2.
        var endKeys = (shape?.KeyFrom ?? Enumerable.Range(0, paths.Length).Where(i => !Enumerable.Range(0, paths.Length).Any(j => From(j) == i)).ToArray()).Where(i => i >= 0 && i < ends.Length).Select(i => ends[i]).Where(n => n != null).ToArray();
        // When the counts match, each keystone takes one end; otherwise every keystone takes all
        // the ends.
        for (var k = 0; k < keys.Length; k++) keys[k].Predecessors = endKeys.Length == keys.Length ? new[] {endKeys[k]} : endKeys;

        var openKeys = keys.Where(n => !n.Planned).ToArray();
        var capEnd = shape?.CapFrom ?? -1;
        var caps = tree.Nodes.Where(n => n.Tier == Tier.Capstone).ToArray();
        for (var c = 0; c < caps.Length; c++)
        {
            // Capstones past the end of CapKeys reuse its last entry.
            var convergence = shape?.CapKeys != null && shape.CapKeys.Length > 0 ? shape.CapKeys[Math.Min(c, shape.CapKeys.Length - 1)].Where(k => k >= 0 && k < keys.Length).Select(k => keys[k]).Where(n => !n.Planned).ToArray() : null;
            // The first choice that yields nodes wins: CapKeys keystones, then the tip of path
            // CapFrom, then open keystones, then the path ends.
            caps[c].Predecessors = convergence != null && convergence.Length > 0 ? convergence : capEnd >= 0 && capEnd < ends.Length && ends[capEnd] != null ? new[] {ends[capEnd]} : openKeys.Length > 0 ? openKeys : endKeys;
        }
    }
}

internal sealed class Node
{
    public TreeDef Tree;
    public string Id;
    public string Name, Icon, Text;
    public Tier Tier;
    public readonly List<KeyValuePair<string, float>> Keys = new();
    public Fmt Fmt;
    public int MaxRank = 1;
    public int Cost = 1;
    public bool Planned;
    public string NeedsMod; // the mod this node needs - without it the node stays planned only
    public int Index;
    public int PointsNeeded => Tier == Tier.Basic ? 0 : Tier == Tier.Keystone ? 5 : 10;
    public string BossGate => Tier == Tier.Basic ? null : Talents.GateBoss(Tree, Tier, Tree.Slot);
    public bool Starter;
    public bool AbovePortrait;
    public Node[] Predecessors = Array.Empty<Node>();
    public string[] Prefabs;
    public string[] RankGates;
    public string MaxBonusKey;
    public float MaxBonusValue;
    public bool GateExisting;
    public float[] StepTotals; // cumulative value at each rank, in place of the per-rank value
    public Node SavedAs(string id) { Id = id; return this; }
    public Node PlaceAbovePortrait() { AbovePortrait = true; return this; } // hangs straight off the portrait instead of filling a portrait-level branch
    public Node And(string key, float perRank) { Keys.Add(new KeyValuePair<string, float>(key, perRank)); return this; }
    public Node Gates(params string[] bossKeys) { RankGates = bossKeys; return this; }
    public Node GatesExisting(params string[] bossKeys) { RankGates = bossKeys; GateExisting = true; return this; }
    public Node AtMax(string key, float value) { MaxBonusKey = key; MaxBonusValue = value; return this; }
    public Node Steps(params float[] totals) { StepTotals = totals; return this; }
    /// <summary>
    /// Without the mod the node is marked planned, which keeps it out of Connect's links.
    /// </summary>
    public Node ForMod(string modName, bool installed) { NeedsMod = modName; if (!installed) Planned = true; return this; }
    /// <summary>
    /// StepTotals caps the rank at its length, so rank 5 with three totals gives the third. Without
    /// it, a first key of 2 at rank 3 gives 6.
    /// </summary>
    public float ValueAt(int r) => r <= 0 || Keys.Count == 0 ? 0 : StepTotals != null ? StepTotals[Mathf.Min(r, StepTotals.Length) - 1] : Keys[0].Value * r;
}

internal sealed class TreeDef
{
    public string Id;
    public string Name;
    public string Sub;
    public string Race;
    public int Slot;
    public Color Color;
    public Heightmap.Biome Home;
    public bool HomeUnderground;
    public Skills.SkillType[] Weapon = Array.Empty<Skills.SkillType>();
    public readonly List<Node> Nodes = new();
}
