using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class H_TalentsTests
    {
        private static double Xp(Player p) => double.Parse(p.m_customData["EST.XP"], CultureInfo.InvariantCulture);

        private static bool Shows(string text) => Engine.Drawn.Any(d => d.Text.Contains(text));

        private static void Kill(string prefab, Vector3 at, int level = 1)
        {
            Character c = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<Character>();
            c.SetLevel(level);
            HitData hit = new HitData();
            hit.m_damage.m_blunt = 100000f;
            c.Damage(hit);
        }

        [Fact]
        public void T2_xp_from_skills_and_kills_levels_stashes_and_the_hud_bar()
        {
            Fresh.Run(typeof(H_TalentsTests), nameof(XpAndLevels));
        }

        public static void XpAndLevels()
        {
            Example.Program.Boot();
            Example.Program.Run("play");
            Player p = Player.m_localPlayer;
            Vector3 near = p.transform.position + Vector3.forward;
            // A new high of Swords 1 pays 1 x 0.5 (skill factor) x 0.5 (XP multiplier); the same level again pays nothing.
            p.RaiseSkill(Skills.SkillType.Swords, 1000f);
            p.OnSkillLevelup(Skills.SkillType.Swords, 1f);
            Assert.Equal(0.25, Xp(p), 3);
            // The first boar pays the minimum of 10 (above 10 / 20 x 5), the next one 10 / 20, a two-star boar 1.5 times
            // that, one out of range nothing; all halved.
            string log = Fresh.Output(() => Kill("Boar", near));
            Assert.Contains("First kill:", log);
            Kill("Boar", near);
            Kill("Boar", near, 2);
            Kill("Boar", near + Vector3.forward * 50f);
            Assert.Equal(0.25 + 5 + 0.25 + 0.375, Xp(p), 3);
            // Eikthyr's first kill pays 300 x 0.5: up to level 9 with its message; a second Eikthyr pays nothing.
            log = Fresh.Output(() => Kill("Eikthyr", near));
            Assert.Contains("Level 9</color>\n+8 talent points", log);
            Kill("Eikthyr", near);
            Assert.Equal(155.875, Xp(p), 3);
            Example.Program.Frames(1);
            Assert.True(Shows("Lv 9"));
            // The console command clamps; a word gets the usage.
            Assert.Contains("Level set to 50", Fresh.Output(() => Example.Program.Run("console talentlevel 99")));
            Assert.Contains("Usage: talentlevel <1-50>", Fresh.Output(() => Example.Program.Run("console talentlevel ten")));
            Example.Program.Run("console talentlevel 12");
            // Taking a race keeps the progress made without one; a second race starts fresh and the first one's is kept
            // under key@race until it comes back.
            p.m_customData["RotR.Race"] = "dwegir";
            Example.Program.Frames(1);
            Example.Program.Run("key K");
            Assert.True(Shows("Available talent points: <color=#ffd166><b>11</b>"));
            Example.Program.Run("key K");
            p.m_customData["RotR.Race"] = "ashkin";
            Example.Program.Frames(1);
            Assert.True(Shows("Lv 1"));
            Assert.True(p.m_customData.ContainsKey("EST.XP@dwegir"));
            p.m_customData["RotR.Race"] = "dwegir";
            Example.Program.Frames(1);
            Assert.True(Shows("Lv 12"));
            // The progress is kept in the character's data: the same character loaded again has its level; with
            // "Show XP bar" off no bar is drawn.
            var data = p.m_customData.ToDictionary(kv => kv.Key, kv => kv.Value);
            Object.DestroyImmediate(p.gameObject);
            Example.Program.Frames(1);
            Chainloader.PluginInfos["telverel.talents"].Instance.Config.Bind("UI", "Show XP bar", true).Value = false;
            GameHost.Play("Viking");
            foreach (var kv in data)
            {
                Player.m_localPlayer.m_customData[kv.Key] = kv.Value;
            }
            log = Fresh.Output(() => Example.Program.Frames(1));
            Assert.Contains("Talents loaded for Viking: level 12", log);
            Assert.False(Shows("Lv "));
        }

        [Fact]
        public void T3_talent_screen_learns_applies_undoes_and_blocks_input()
        {
            Fresh.Run(typeof(H_TalentsTests), nameof(TalentScreen));
        }

        public static void TalentScreen()
        {
            Example.Program.Boot();
            Example.Program.Run("play");
            Player p = Player.m_localPlayer;
            Example.Program.Run("console talentlevel 10");
            // K opens it: the default trees without a race; the cursor is free and the player does not block.
            Engine.Hold(KeyCode.Mouse1, true);
            Example.Program.Run("key K");
            Example.Program.Frames(1);
            Assert.True(Shows("Offensive") && Shows("Defensive") && Shows("Available talent points: <color=#ffd166><b>9</b>"));
            Assert.True(Cursor.visible);
            Assert.False(p.IsBlocking());
            // A click learns a rank, pending until Apply; its tooltip shows; a keystone without its predecessor says why not.
            Example.Program.Run("click Melee damage");
            Assert.True(Shows("Rank 1 of 5 (1 not applied)"));
            Assert.Equal(0f, OriginalRaces.TalentHooks.Value("dmg.melee"));
            Assert.Contains("Learn Backstab or Stagger first", Fresh.Output(() => Example.Program.Run("click Momentum")));
            Example.Program.Run("click Apply");
            Assert.Equal(0.02f, OriginalRaces.TalentHooks.Value("dmg.melee"), 4);
            // Undo takes an applied rank back for free.
            Assert.Contains("Took back Melee damage for free", Fresh.Output(() => Example.Program.Run("click Undo")));
            Assert.Equal(0f, OriginalRaces.TalentHooks.Value("dmg.melee"));
            // Escape closes it without the pause menu; then the player blocks again.
            Example.Program.Run("key Escape");
            Example.Program.Frames(1);
            Assert.False(Menu.IsVisible());
            Assert.False(Shows("Offensive"));
            Assert.True(p.IsBlocking());
            Engine.Hold(KeyCode.Mouse1, false);
            // With a race, its trees; the arrows preview another race's.
            p.m_customData["RotR.Race"] = "dwegir";
            Example.Program.Frames(1);
            Example.Program.Run("key K");
            Assert.True(Shows("Dwegir</color></b>  (your race)") && Shows("Forge & Armor"));
            Example.Program.Run("click ▶");
            Assert.True(Shows("(preview)") && !Shows("Forge & Armor"));
        }

        private static string Click(string text) => Fresh.Output(() => Example.Program.Run("click " + text));

        private static Rect LabelRect(string text) => Engine.Drawn.First(d => d.Kind == "Label" && d.Text == text).Rect;

        private static void Mouse(EventType type, Vector2 at, Vector2 delta = default)
        {
            Engine.Queue(new Event { type = type, button = 0, mousePosition = at, delta = delta });
        }

        [Fact]
        public void T3_learning_rules_reset_zoom_and_pan()
        {
            Fresh.Run(typeof(H_TalentsTests), nameof(RulesResetZoom));
        }

        public static void RulesResetZoom()
        {
            Example.Program.Boot();
            Example.Program.Run("play");
            Example.Program.Run("console talentlevel 10");
            Example.Program.Run("key K");
            foreach (string basic in new[] { "Ranged damage", "Melee attack speed", "Draw and reload speed", "Backstab" })
            {
                Click(basic);
            }
            // The keystone waits for its boss, then for 5 points in its tree.
            Assert.Contains("Opens after The Elder is defeated", Click("Momentum"));
            ZoneSystem.instance.m_globalKeys.Add("defeated_gdking");
            Assert.Contains("Spend 5 points in Offensive first (4 so far)", Click("Momentum"));
            Click("Melee damage");
            Click("Momentum");
            Assert.True(Shows("Apply  (8 points)")); // the keystone costs 3
            Click("Spell damage");
            Assert.Contains("No talent points left", Click("Stamina efficiency"));
            // Undo takes back the newest pending rank.
            Assert.Contains("Took back Spell damage (not applied yet)", Click("Undo"));
            Assert.Contains("Applied 8 talent points", Click("Apply"));
            Assert.Equal(0.15f, OriginalRaces.TalentHooks.Value("cap.momentum"), 4);
            // Reset needs a second click within 4 s.
            Click("Reset talents");
            Example.Program.Run("wait 5");
            Click("Reset talents");
            Assert.Contains("Talents reset: 8 points back to spend.", Click("Confirm reset"));
            Assert.Equal(0f, OriginalRaces.TalentHooks.Value("cap.momentum"));
            // The wheel zooms around the cursor; a drag pans and learns nothing.
            Rect before = LabelRect("Melee damage");
            Mouse(EventType.ScrollWheel, new Vector2(960f, 540f), new Vector2(0f, -5f));
            Example.Program.Frames(1);
            Rect zoomed = LabelRect("Melee damage");
            Assert.Equal(before.width * 1.3f, zoomed.width, 1);
            Mouse(EventType.MouseDown, zoomed.center);
            Mouse(EventType.MouseDrag, zoomed.center + new Vector2(100f, 0f));
            Mouse(EventType.MouseUp, zoomed.center + new Vector2(100f, 0f));
            Example.Program.Frames(1);
            Assert.Equal(zoomed.x + 100f, LabelRect("Melee damage").x, 1);
            Assert.True(Shows("Available talent points: <color=#ffd166><b>9</b>"));
        }
    }
}
