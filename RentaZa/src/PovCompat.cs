/*
 * Reads Path of Valheiman's level, XP and tree opener through reflection on types looked up by
 * name, so Talents runs whether or not that mod is present. Look runs once on first use and caches
 * the members it finds. It marks the API broken if an int Level property is missing or the lookup
 * throws. Members reach it through LevelReadable or CanOpenTree. Talent points are the PoV level
 * divided by the configured levels per point, and Tick compares them with the previous reading to
 * announce newly earned points.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

namespace RentaZa;

// Optional Path of Valheiman support. Its level is read through reflection on the
// Valheiman.Api types, so a build with a different API only turns this off instead of
// breaking the mod.
internal static class PovCompat
{
    internal const string Guid = "treextr.pathofvalheiman";
    private const string Asm = "PathOfValheiman";
    /// <summary>
    /// looked makes Look run once per session; once broken is set, Level reads 0 and CanOpenTree is
    /// false from then on.
    /// </summary>
    private static bool looked, broken;
    private static PropertyInfo levelProp, xpProp, xpTargetProp;
    private static FieldInfo maxLevelField;   // PoV's MaxLevel config entry
    private static MethodInfo openTree;       // Valheiman.Api.Trees.Open(string), when present

    // XP toward the next PoV level; capped once the level has reached PoV's MaxLevel.
    internal static bool TryLevelXp(out double earned, out double target, out bool capped)
    {
        earned = target = 0; capped = false;
        // Reading Level runs Look first, so the XP properties are filled in before they are
        // checked; no player or a broken API returns false.
        if (Level <= 0 || xpProp == null || xpTargetProp == null) return false;
        try
        {
            earned = Convert.ToDouble(xpProp.GetValue(null, null));
            target = Convert.ToDouble(xpTargetProp.GetValue(null, null));
            // Capped when PoV's MaxLevel entry is positive and the level has reached it; e.g.
            // MaxLevel 500 at level 500 returns true even with a target of 0.
            if (maxLevelField?.GetValue(null) is BepInEx.Configuration.ConfigEntry<int> m && m.Value > 0 && Level >= m.Value) capped = true;
            return capped || target > 0;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Type.GetType with an assembly-qualified name gives null when the assembly or type is absent,
    /// and the ?. chains in Look then leave that member null.
    /// </summary>
    private static Type ApiType(string name) => Type.GetType("Valheiman.Api." + name + ", " + Asm);
    internal static bool Installed => Chainloader.PluginInfos.ContainsKey(Guid);
    /// <summary>
    /// Needs the mod, the config switch and a readable Level property.
    /// </summary>
    internal static bool Active => Installed && Plugin.UsePovLevel.Value && LevelReadable;

    private static void Look()
    {
        if (looked) return;
        looked = true;
        if (!Installed) return;
        try
        {
            levelProp = ApiType("Progression")?.GetProperty("Level", BindingFlags.Public | BindingFlags.Static);
            xpProp = ApiType("Progression")?.GetProperty("Xp");
            xpTargetProp = ApiType("Progression")?.GetProperty("XpToNextLevel");
            maxLevelField = Type.GetType("PassiveTree.Plugin, " + Asm)?.GetField("MaxLevel", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
            openTree = ApiType("Trees")?.GetMethod("Open", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(string) }, null);
            object api = ApiType("Pov")?.GetField("ApiVersion", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
            string ver = Chainloader.PluginInfos[Guid].Metadata.Version.ToString();
            // Level casts the value to int, so any other property type marks the API broken.
            if (levelProp == null || levelProp.PropertyType != typeof(int))
            {
                broken = true;
                Plugin.Log.LogWarning("Path of Valheiman " + ver + " found, but not its Progression.Level API: talent points keep coming from Talents' own levels.");
            }
            else Plugin.Log.LogInfo("Path of Valheiman " + ver + " found (API " + (api ?? "?") + "): " + (Plugin.UsePovLevel.Value ? "talent points come from the PoV level (1 per " + LevelsPerPoint + " levels)." : "both level systems run side by side (config)." ) + (openTree == null ? " Its tree cannot be opened from the talent screen (no Trees.Open)." : ""));
        }
        catch (Exception e) { broken = true; Plugin.Log.LogWarning("Path of Valheiman API could not be read: " + e.Message + ". Talent points keep coming from Talents' own levels."); }
    }
    private static bool LevelReadable { get { Look(); return !broken && levelProp != null; } }
    internal static int Level
    {
        get
        {
            // Returns 0 without a local player or on any reflection error, which makes Points 0.
            if (!LevelReadable || Player.m_localPlayer == null) return 0;
            try { return (int)levelProp.GetValue(null, null); } catch (Exception) { return 0; }
        }
    }
    /// <summary>
    /// The floor of 1 keeps the division in Points from dividing by zero.
    /// </summary>
    internal static int LevelsPerPoint => Mathf.Max(1, Plugin.PovLevelsPerPoint.Value);
    /// <summary>
    /// Integer division: level 7 at 2 levels per point gives 3 points, and NextPointAt is (3 + 1) x
    /// 2 = 8.
    /// </summary>
    internal static int Points => Mathf.Max(0, Level / LevelsPerPoint);
    internal static int NextPointAt => (Points + 1) * LevelsPerPoint;

    // Opens PoV's main tree when its API offers Trees.Open.
    internal static bool CanOpenTree { get { Look(); return Installed && !broken && openTree != null; } }
    internal static bool OpenTree()
    {
        if (!CanOpenTree) return false;
        // Invoke wraps the target's exception, so the inner exception's message is logged.
        try { openTree.Invoke(null, new object[] { "main" }); return true; }
        catch (Exception e) { Plugin.Log.LogWarning("Could not open the Path of Valheiman tree: " + (e.InnerException ?? e).Message); return false; }
    }

    /// <summary>
    /// -1 means no reading yet: the first Tick only records the count, so points already earned are
    /// not announced.
    /// </summary>
    private static int lastPoints = -1;
    internal static void Tick(Player p)
    {
        // Going inactive resets the reading, so reactivating does not announce points gained in
        // the meantime.
        if (!Active || p == null) { lastPoints = -1; return; }
        if (Level <= 0) return;   // asking before the save loaded would announce every level again
        int now = Points;
        // Only increases are announced; e.g. 3 then 4 shows +1 point, while a drop just updates
        // the reading.
        if (lastPoints >= 0 && now > lastPoints)
            p.Message(MessageHud.MessageType.Center, "<color=#ffd166>Path of Valheiman level " + Level + "</color>\n+" + (now - lastPoints) + " Telverel talent point" + (now - lastPoints == 1 ? "" : "s") + "  (" + Plugin.MenuKey.Value + ")");
        lastPoints = now;
    }
}
