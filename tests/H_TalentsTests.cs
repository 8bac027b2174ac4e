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
    }
}
