/*
 * Boots the races plugin twice: once alone with a config file edited beforehand, and once next to
 * a rival plugin. RacesPatched reports whether any Harmony patch is owned by the races plugin's
 * id, which tells a plugin that loaded apart from one that stood down.
 */
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Declares a BepInEx plugin id and nothing else; simply being loaded beside the races plugin
    /// is what makes that plugin stay off.
    /// </summary>
    [BepInPlugin("com.someauthor.racesofvalheim", "Rival races", "1.0.0")]
    public class RivalRacesPlugin : BaseUnityPlugin
    {
    }

    public class RacesPluginTests
    {
        [Fact]
        public void R1_starts_and_is_switched_off_by_the_rival()
        {
            Fresh.Run(typeof(RacesPluginTests), nameof(Starts));
            Fresh.Run(typeof(RacesPluginTests), nameof(SwitchedOff));
        }

        public static void Starts()
        {
            // Settings edited in the .cfg before the start are kept.
            string cfg = Path.Combine(Paths.ConfigPath, "telverel.races.cfg");
            Directory.CreateDirectory(Paths.ConfigPath);
            // The file is written before Boot, and the two checks after it show the plugin kept
            // these values instead of overwriting them.
            File.WriteAllText(cfg, "[General]\nAllow race change = true\n[Keys]\nRace screen key = LeftShift + F9\n");
            string log = Fresh.Output(() => { Example.Program.Boot(); Example.Program.Frames(2); });
            Assert.Contains("BraroTro 1.4.35 loaded with 8 races", log);
            Assert.False(log.Contains("Could not patch"), log);
            Assert.Contains("Allow race change = true", File.ReadAllText(cfg));
            Assert.Contains("Race screen key = LeftShift + F9", File.ReadAllText(cfg));
            // Status effects named RotR_ only appear in ObjectDB once the plugin has registered
            // its races.
            Assert.Contains(ObjectDB.instance.m_StatusEffects, se => se.name.StartsWith("RotR_"));
            Assert.True(RacesPatched());
            Assert.DoesNotContain(Engine.Drawn, d => d.Text != null && d.Text.Contains("switched off"));
        }

        private static bool RacesPatched()
        {
            return Harmony.GetAllPatchedMethods().Any(m => Harmony.GetPatchInfo(m).Owners.Contains("telverel.races"));
        }

        public static void SwitchedOff()
        {
            string log = Fresh.Output(() =>
            {
                GameHost.Boot(typeof(OriginalRaces.Plugin).Assembly, typeof(RivalRacesPlugin).Assembly);
                Example.Program.Frames(2);
            });
            Assert.Contains("BraroTro stays switched off", log);
            Assert.DoesNotContain("BraroTro 1.4.35 loaded", log);
            Assert.False(RacesPatched());
            // Besides the log line, a Box is drawn on screen to tell the player the plugin is off.
            Assert.Contains(Engine.Drawn, d => d.Kind == "Box" && d.Text.Contains("BraroTro is switched off"));
        }
    }
}
