using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RentaZa
{
    // EpicMMO: every few of its levels give a talent point, and its HUD panel gets a
    // Talents button, a clone of its own level button, that opens our menu.
    internal static class EpicMMOCompat
    {
        internal const string Guid = "WackyMole.EpicMMOSystem";
        // The module's own level, kept in the player's known texts.
        private const string LevelKey = "EpicMMOSystem_LevelSystem_Level";
        private static readonly AccessTools.FieldRef<Player, Dictionary<string, string>> KnownTexts =
            AccessTools.FieldRefAccess<Player, Dictionary<string, string>>("m_knownTexts");

        internal static bool Installed { get { return BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Guid); } }
        /// <summary>
        /// This stays off while PovCompat is active, even with EpicMMO installed and the option on.
        /// </summary>
        internal static bool Active { get { return Installed && Plugin.UseEpicMMOLevel.Value && !PovCompat.Active; } }

        // The module's level, read from this key.
        internal static int Level
        {
            get
            {
                Player p = Player.m_localPlayer;
                if (p == null) return 0;
                try
                {
                    Dictionary<string, string> known = KnownTexts(p);
                    string s;
                    int n;
                    // A missing key or an unparsable value falls through to the module's
                    // LevelSystem.
                    if (known != null && known.TryGetValue(LevelKey, out s) && int.TryParse(s, out n)) return n;
                }
                catch (Exception) { }
                // If the key is missing: ask the mod's own LevelSystem.
                try
                {
                    Type impl = FindType("LevelSystem");
                    object inst = impl != null ? AccessTools.Property(impl, "Instance")?.GetValue(null, null) : null;
                    MethodInfo get = impl != null ? AccessTools.Method(impl, "getLevel") : null;
                    if (inst != null && get != null) return Convert.ToInt32(get.Invoke(inst, null));
                }
                catch (Exception) { }
                return 0;
            }
        }

        // The module's types, found by name in its own assembly and cached.
        private static readonly Dictionary<string, Type> typeCache = new Dictionary<string, Type>();
        internal static Type FindType(string name)
        {
            Type cached;
            if (typeCache.TryGetValue(name, out cached)) return cached;
            Type found = null;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Go by the assembly's name, in any letter case.
                if (a.GetName().Name.IndexOf("EpicMMO", StringComparison.OrdinalIgnoreCase) < 0) continue;
                Type[] all;
                try { all = a.GetTypes(); } catch (ReflectionTypeLoadException e) { all = e.Types; }
                foreach (Type t in all)
                {
                    // ReflectionTypeLoadException.Types can hold nulls for types that failed to
                    // load.
                    if (t != null && t.Name == name) { found = t; break; }
                }
                if (found != null) break;
            }
            // A type that is not found is cached as null, so later calls never search again, even
            // if the assembly loads afterwards.
            typeCache[name] = found;
            return found;
        }

        // The point count last seen, -1 until there is one.
        private static int lastPoints = -1;

        // The module's level XP, read back: how much XP is in the bar, and how much the bar
        // wants. Found once, read every call; false until the level system is here.
        private static bool checkedXp;
        private static MethodInfo currentXp, requiredXp;
        private static PropertyInfo levelInstance;
        internal static bool TryLevelXp(out double earned, out double target)
        {
            earned = target = 0;
            try
            {
                if (!checkedXp)
                {
                    // This is set before the lookup, so it runs once. If LevelSystem is missing,
                    // every later call returns false.
                    checkedXp = true;
                    Type ls = FindType("LevelSystem");
                    if (ls == null) return false;
                    levelInstance = AccessTools.Property(ls, "Instance");
                    currentXp = AccessTools.Method(ls, "getCurrentExp", Type.EmptyTypes);
                    requiredXp = AccessTools.Method(ls, "getNeedExp", new Type[] { typeof(int) });
                }
                object instance = levelInstance?.GetValue(null, null);
                if (instance == null || currentXp == null || requiredXp == null) return false;
                earned = Convert.ToDouble(currentXp.Invoke(instance, null));
                target = Convert.ToDouble(requiredXp.Invoke(instance, new object[] { 0 }));
                // The method returns true only with a positive target, so callers can divide by
                // it.
                return target > 0;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// At least 1, so a zero or negative setting cannot divide by zero. At level 17 with 5
        /// levels per point, Points is 3 and NextPointAt is 20.
        /// </summary>
        internal static int LevelsPerPoint { get { return Mathf.Max(1, Plugin.EpicLevelsPerPoint.Value); } }
        internal static int Points { get { return Level / LevelsPerPoint; } }
        internal static int NextPointAt { get { return (Points + 1) * LevelsPerPoint; } }

        /// <summary>
        /// Called every frame: announce the talent points a new level brings.
        /// </summary>
        internal static void Tick(Player p)
        {
            // Resetting here means that turning the feature back on sets a new baseline rather
            // than announcing every point at once.
            if (!Active || p == null) { lastPoints = -1; return; }
            int points = Points;
            // Still waiting on the module's own count: shout nothing, remember nothing, so
            // the first real one has something to be a rise above.
            if (Level <= 0) return;
            // The first valid reading only sets the baseline. Going from 2 to 4 points shows "+2
            // talent points".
            if (lastPoints >= 0 && points > lastPoints)
                p.Message(MessageHud.MessageType.Center,
                    string.Concat("<color=#ffd166>EpicMMO level ", Level.ToString(), "</color>\n+",
                        (points - lastPoints).ToString(), " talent point", (points - lastPoints == 1 ? "" : "s"),
                        "  (", Plugin.MenuKey.Value.ToString(), ")"),
                    0, null, false);
            lastPoints = points;
        }

        /// <summary>
        /// A destroyed Unity object compares equal to null, so a button lost with its panel is
        /// added again on the next Show.
        /// </summary>
        private static GameObject ourButton;
        /// <summary>
        /// This is shared by every failure path, so at most one warning is logged.
        /// </summary>
        private static bool reported;

        // Clone the panel's level button next to it and make it open the talent menu.
        private static void TryAdd()
        {
            Type ui = FindType("MyUI");
            Type refs = FindType("LevelHudPanelRefs");
            GameObject root = ui != null ? AccessTools.Field(ui, "UI")?.GetValue(null) as GameObject : null;
            if (refs == null || ui == null)
            {
                if (!reported)
                {
                    reported = true;
                    Plugin.Log.LogWarning("EpicMMO found, but not its panel code (MyUI " + (ui != null).ToString()
                        + ", LevelHudPanelRefs " + (refs != null).ToString() + "): the Talents button was not added (use "
                        + Plugin.MenuKey.Value.ToString() + ").");
                }
                return;
            }
            Component panel = root != null ? root.GetComponentInChildren(refs, true) : null;
            // If MyUI.UI is missing or lacks the panel, the search falls back to the whole scene,
            // inactive objects included.
            if (panel == null) panel = UnityEngine.Object.FindObjectOfType(refs, true) as Component;
            // If there is no panel yet, nothing is logged. The next inventory Show tries again.
            if (panel == null) return;
            GameObject theirs = AsObject(AccessTools.Field(refs, "ButtonLevelSystem")?.GetValue(panel));
            if (theirs == null)
            {
                if (!reported)
                {
                    reported = true;
                    Plugin.Log.LogWarning("EpicMMO found, but not its panel buttons: the Talents button was not added (use "
                        + Plugin.MenuKey.Value.ToString() + ").");
                }
                return;
            }
            ourButton = UnityEngine.Object.Instantiate(theirs, theirs.transform.parent);
            ourButton.name = "RentaZaButton";
            ourButton.transform.SetAsLastSibling();
            SetLabel(ourButton, "Talents");
            Button button = ourButton.GetComponent<Button>();
            if (button != null)
            {
                // A fresh event replaces the one cloned from the level button, so its listeners no
                // longer fire with ours.
                button.onClick = new Button.ButtonClickedEvent();
                button.onClick.AddListener(() => TalentMenu.RequestOpen());
            }
            Plugin.Log.LogInfo("Added a Talents button to the EpicMMO panel (next to " + theirs.name + ").");
        }

        private static GameObject AsObject(object o)
        {
            // ButtonLevelSystem may hold either a component or a GameObject.
            Component c = o as Component;
            return c != null ? c.gameObject : o as GameObject;
        }

        // The label on the cloned button: Text or TMP, whichever exists there.
        private static void SetLabel(GameObject go, string text)
        {
            foreach (Text t in go.GetComponentsInChildren<Text>(true)) t.text = text;
            foreach (Component c in go.GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                // TMP labels are matched by type name and set through reflection, so both
                // TextMeshPro and TextMeshProUGUI are covered.
                if (c.GetType().Name.Contains("TextMeshPro") || c.GetType().Name == "TMP_Text")
                    AccessTools.Property(c.GetType(), "text")?.SetValue(c, text, null);
            }
        }

        // Added when the inventory opens, after EpicMMO has had its turn, until it is there.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
        [HarmonyAfter(Guid)]
        private static class AddButton
        {
            private static void Postfix()
            {
                // This runs on every Show until a button exists.
                if (!Installed || ourButton != null) return;
                try { TryAdd(); }
                catch (Exception e)
                {
                    if (!reported) { reported = true; Plugin.Log.LogWarning("EpicMMO Talents button: " + e.Message); }
                }
            }
        }
    }
}
