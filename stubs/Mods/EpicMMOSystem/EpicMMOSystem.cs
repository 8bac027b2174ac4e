// Stand-in for the EpicMMO mod (WackyMole.EpicMMOSystem), which cannot be had here: only the members that the talents
// plugin reaches by reflection. Its level rises with the XP it is given and is kept in the player's known texts; the
// inventory screen shows its panel with the level button, next to which the talents plugin adds its own.
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace EpicMMOSystem
{
    [BepInPlugin(ModGuid, "EpicMMOSystem", "1.0.0")]
    public class EpicMMOSystem : BaseUnityPlugin
    {
        public const string ModGuid = "WackyMole.EpicMMOSystem";

        private void Awake()
        {
            new Harmony(ModGuid).Patch(AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.Show)),
                postfix: new HarmonyMethod(typeof(MyUI), nameof(MyUI.Show)));
        }
    }

    public class LevelSystem
    {
        private const string LevelKey = "EpicMMOSystem_LevelSystem_Level";
        private static readonly AccessTools.FieldRef<Player, Dictionary<string, string>> KnownTexts =
            AccessTools.FieldRefAccess<Player, Dictionary<string, string>>("m_knownTexts");

        private int level = 1;
        private long exp;

        public static LevelSystem Instance { get; } = new LevelSystem();

        public int getLevel()
        {
            return level;
        }

        public long getCurrentExp()
        {
            return exp;
        }

        /// <summary>The XP that the level <paramref name="addLevel"/> above the current one takes.</summary>
        public long getNeedExp(int addLevel)
        {
            return 100L * (level + addLevel);
        }

        /// <summary>Adds XP: each full bar raises the level, which is kept in the local player's known texts.</summary>
        public void AddExp(long amount)
        {
            exp += amount;
            while (exp >= getNeedExp(0))
            {
                exp -= getNeedExp(0);
                level++;
            }
            if (Player.m_localPlayer != null)
            {
                KnownTexts(Player.m_localPlayer)[LevelKey] = level.ToString(CultureInfo.InvariantCulture);
            }
        }
    }

    public static class MyUI
    {
        public static GameObject UI;

        /// <summary>Builds the level panel, with its level button, the first time the inventory opens.</summary>
        public static void Show()
        {
            if (UI != null)
            {
                return;
            }
            UI = new GameObject("EpicMMO_UI");
            LevelHudPanelRefs panel = new GameObject("LevelHudPanel").AddComponent<LevelHudPanelRefs>();
            panel.transform.SetParent(UI.transform, false);
            panel.ButtonLevelSystem = new GameObject("ButtonLevelSystem");
            panel.ButtonLevelSystem.transform.SetParent(panel.transform, false);
            panel.ButtonLevelSystem.AddComponent<Button>();
            GameObject label = new GameObject("Text");
            label.transform.SetParent(panel.ButtonLevelSystem.transform, false);
            label.AddComponent<Text>().text = "Level " + LevelSystem.Instance.getLevel();
        }
    }

    public class LevelHudPanelRefs : MonoBehaviour
    {
        public GameObject ButtonLevelSystem;
    }
}
