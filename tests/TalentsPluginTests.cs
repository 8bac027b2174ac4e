/*
 * Boots the talents plugin first with the races plugin and then alone, and checks the log lines
 * each case must and must not print. The linked case also checks the item prefabs it adds, and
 * that the races plugin's TalentHooks.Value delegate is bound to Talents.V, so talent values reach
 * the races plugin through that hook.
 */
using System;
using HarmonyLib;
using Xunit;

namespace Tests
{
    public class TalentsPluginTests
    {
        [Fact]
        public void T1_starts_linked_to_the_races_plugin_and_alone()
        {
            Fresh.Run(typeof(TalentsPluginTests), nameof(Linked));
            Fresh.Run(typeof(TalentsPluginTests), nameof(Alone));
        }

        public static void Linked()
        {
            string log = Fresh.Output(() => { Example.Program.Boot(); Example.Program.Frames(2); });
            Assert.True(log.Contains("Linked with Telverel Races"), log);
            Assert.Contains("Telverel Races found.", log);
            Assert.False(log.Contains("Could not patch"), log);
            Assert.NotNull(ObjectDB.instance.GetItemPrefab("ArrowBone_EST"));
            Assert.NotNull(ObjectDB.instance.GetItemPrefab("KnifeObsidian_EST"));
            Func<string, float> value = (Func<string, float>)AccessTools.Field(AccessTools.TypeByName("OriginalRaces.TalentHooks"), "Value").GetValue(null);
            // The delegate's target method is compared, not the delegate itself.
            Assert.Equal(value.Method, AccessTools.Method(AccessTools.TypeByName("RentaZa.Talents"), "V"));
            Example.Program.Run("play");
            // The console answer is captured separately, so only its own output is searched.
            string answer = Fresh.Output(() => Example.Program.Run("console talentlevel 5"));
            Assert.Contains("Level set to 5", answer);
        }

        public static void Alone()
        {
            string log = Fresh.Output(() =>
            {
                // Only the talents assembly is booted, so none of the linking messages may appear.
                GameHost.Boot(typeof(RentaZa.Plugin).Assembly);
                Example.Program.Frames(2);
            });
            Assert.Contains("loaded. Talent screen:", log);
            Assert.DoesNotContain("Linked with Telverel Races", log);
            Assert.False(log.Contains("Could not patch"), log);
            Assert.DoesNotContain("Telverel Races found.", log);
        }
    }
}
