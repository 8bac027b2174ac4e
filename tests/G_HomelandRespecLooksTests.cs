/*
 * Checks homeland effects, race change at the vegvisir and through Respec.TryChange, and the
 * visual cues. Enter boots both plugins and sets the race, then creates a Heightmap object whose
 * biome serves as the player's land. Later steps change that biome field to send the player "home"
 * or away without moving them. Set writes a plugin config entry through reflection by field name.
 * SetRace comes from World through the static using.
 */
using System.Linq;
using HarmonyLib;
using OriginalRaces;
using UnityEngine;
using Xunit;
using static Tests.World;

namespace Tests
{
    public class G_HomelandRespecLooksTests
    {
        /// <summary>Boots the game with both plugins and enters the world as the given race, standing in the given biome.</summary>
        private static Player Enter(string race, Heightmap.Biome biome)
        {
            Example.Program.Boot();
            Example.Program.Run("play");
            Player p = Player.m_localPlayer;
            SetRace(p, race);
            new GameObject("Land").AddComponent<Heightmap>().m_biome = biome;
            Example.Program.Run("wait 1.1");
            return p;
        }

        private static void Set<T>(string name, T value)
        {
            ((BepInEx.Configuration.ConfigEntry<T>)AccessTools.Field("OriginalRaces.Plugin:" + name).GetValue(null)).Value = value;
        }

        private static bool Has(Player p, string effect)
        {
            return p.GetSEMan().HaveStatusEffect(effect.GetStableHashCode());
        }

        [Fact]
        public void R11_homeland_effect_on_at_home_off_elsewhere_and_glacier_skin_calms_the_storm()
        {
            Fresh.Run(typeof(G_HomelandRespecLooksTests), nameof(Homeland));
        }

        public static void Homeland()
        {
            Player p = Enter("frostborn", Heightmap.Biome.Mountain);
            Assert.True(Has(p, "RotR_Home_frostborn"));
            Assert.True(Has(p, "RotR_FrostStride"));
            // Cold is refused at home: AddStatusEffect returns null instead of an effect.
            Assert.Null(p.GetSEMan().AddStatusEffect(SEMan.s_statusEffectCold));
            EnvMan.instance.m_startDayFraction = 0.9f;
            EnvMan.instance.m_currentEnv = "SnowStorm";
            // Glacier Skin is used during the snowstorm; a second later the Starlit effect is on
            // and the weather has eased to plain snow.
            Example.Program.Run("key R");
            Example.Program.Run("wait 1");
            Assert.True(Has(p, "RotR_Starlit"));
            Assert.Equal("Snow", EnvMan.instance.GetCurrentEnvironment().m_name);
            // Moving the land to meadows takes both home effects off within a second.
            Object.FindObjectOfType<Heightmap>().m_biome = Heightmap.Biome.Meadows;
            Example.Program.Run("wait 1");
            Assert.False(Has(p, "RotR_Home_frostborn"));
            Assert.False(Has(p, "RotR_FrostStride"));
        }

        [Fact]
        public void R11_each_race_home_rule()
        {
            Fresh.Run(typeof(G_HomelandRespecLooksTests), nameof(HomeRules));
        }

        public static void HomeRules()
        {
            Player p = Enter("mirewalkers", Heightmap.Biome.Swamp);
            Assert.True(Has(p, "RotR_Home_mirewalkers"));
            // Wet is refused in the mirewalkers' swamp.
            Assert.Null(p.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet));
            SetRace(p, "ashkin");
            // For ashkin, freezing arrives as the milder Cold effect.
            Assert.Equal("Cold", p.GetSEMan().AddStatusEffect(SEMan.s_statusEffectFreezing).name);
            p.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet);
            Example.Program.Run("frames 1");
            // After a frame, the wet effect an ashkin gets lasts 60 s.
            Assert.Equal(60f, p.GetSEMan().GetStatusEffect(SEMan.s_statusEffectWet).m_ttl);
            SetRace(p, "runeblood");
            Heightmap land = Object.FindObjectOfType<Heightmap>();
            land.m_biome = Heightmap.Biome.Mistlands;
            Example.Program.Run("wait 1");
            // In Mistlands a runeblood gets a demister with a 25 m force field.
            Assert.Equal(25f, p.GetComponentInChildren<Demister>().m_forceField.endRange);
            SetRace(p, "berserkir");
            land.m_biome = Heightmap.Biome.Plains;
            Example.Program.Run("wait 1");
            // Changing to berserkir in the plains removes the demister.
            Assert.Null(p.GetComponentInChildren<Demister>());
            SE_Stats home = (SE_Stats)p.GetSEMan().GetStatusEffect("RotR_Home_berserkir".GetStableHashCode());
            Assert.Equal(-0.25f, home.m_runStaminaDrainModifier);
            // Turning HomelandBonuses off takes the home effect away at the next check, within a
            // second.
            Set("HomelandBonuses", false);
            Example.Program.Run("wait 1");
            Assert.False(Has(p, "RotR_Home_berserkir"));
        }

        [Fact]
        public void R12_shift_e_at_eikthyrs_vegvisir_changes_race_on_the_respec_screen()
        {
            Fresh.Run(typeof(G_HomelandRespecLooksTests), nameof(Vegvisir));
        }

        public static void Vegvisir()
        {
            Player p = Enter("frostborn", Heightmap.Biome.Meadows);
            // The hover text on the vegvisir advertises LeftShift + E; plain E must not open the
            // respec screen.
            Assert.Contains("LeftShift + E</b></color>] Change race", p.GetHoverObject().GetComponent<global::Vegvisir>().GetHoverText());
            Example.Program.Run("key E");
            Assert.DoesNotContain(Engine.Drawn, d => d.Text == "Be reborn");
            Example.Program.Run("key LeftShift+E");
            // One frame after LeftShift + E the "Be reborn" screen is drawn. The clicks and keys
            // that follow walk it to the Ashkin choice and confirm it.
            Example.Program.Run("frames 1");
            Assert.Contains(Engine.Drawn, d => d.Text == "Be reborn");
            Example.Program.Run("click Got it");
            Example.Program.Run("key RightArrow");
            Example.Program.Run("key Return");
            Example.Program.Run("click Become Ashkin");
            Assert.Equal("ashkin", p.m_customData["RotR.Race"]);
        }

        [Fact]
        public void R12_race_change_rules()
        {
            Fresh.Run(typeof(G_HomelandRespecLooksTests), nameof(ChangeRules));
        }

        private static bool Change(Player p, string race)
        {
            // TryChange is called through reflection by name; it returns whether the change
            // happened, and Races.Get turns the id into the race definition it expects.
            return (bool)AccessTools.Method("OriginalRaces.Respec:TryChange").Invoke(null, new object[] { p, Races.Get(race) });
        }

        public static void ChangeRules()
        {
            Player p = Enter("frostborn", Heightmap.Biome.Meadows);
            // The power is used first so a cooldown exists; the change to ashkin must then remove
            // the stored ready time.
            Example.Program.Run("key R");
            Assert.True(Change(p, "ashkin"));
            Assert.False(p.m_customData.ContainsKey("RotR.PowerReadyAt"));
            Example.Program.Run("wait 1");
            Assert.True(Has(p, "RotR_ashkin") && !Has(p, "RotR_frostborn"));
            // A second change straight away is refused with the message that no change is left.
            Assert.Contains("No race change left", Fresh.Output(() => Assert.False(Change(p, "dwegir"))));

            Character boss = Object.Instantiate(ZNetScene.instance.GetPrefab("Eikthyr"), p.transform.position + Vector3.forward * 10f, Quaternion.identity).GetComponent<Character>();
            // Killing the boss sets up the next change, but the one-day cooldown and the cost
            // still stand in its way.
            boss.SetHealth(0f);
            Set("RaceChangeCooldownDays", 1f);
            Set("RaceChangeCost", 10);
            Assert.Contains("change race again in", Fresh.Output(() => Assert.False(Change(p, "dwegir"))));
            // Moving on by one day length clears the cooldown, leaving only the 10-coin cost,
            // which 0 coins cannot pay.
            Engine.Step(EnvMan.instance.m_dayLengthSec);
            Assert.Contains("costs 10 coins (you have 0)", Fresh.Output(() => Assert.False(Change(p, "dwegir"))));
            p.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Coins"), 15);
            // With 15 coins the change goes through and 10 are taken, leaving 5.
            Assert.True(Change(p, "dwegir"));
            Assert.Equal(5, p.GetInventory().CountItems("$item_coins"));

            Set("RaceChangeCooldownDays", 0f);
            Set("ReturnCost", 5);
            // Going back to ashkin with no cooldown costs the 5-coin return price, leaving 0.
            // After these three changes CreditsSpent reads "1".
            Assert.True(Change(p, "ashkin"));
            Assert.Equal(0, p.GetInventory().CountItems("$item_coins"));
            Assert.Equal("1", p.m_customData["RotR.CreditsSpent"]);
        }

        [Fact]
        public void R13_hand_glow_rage_tag_and_power_effects()
        {
            Fresh.Run(typeof(G_HomelandRespecLooksTests), nameof(Looks));
        }

        public static void Looks()
        {
            Player p = Enter("frostborn", Heightmap.Biome.Meadows);
            Example.Program.Run("key R");
            Example.Program.Run("wait 0.5");
            // The hand glow value is written to the player's networked object so other clients can
            // show it; it is compared as written.
            Assert.Equal(4 * 16 + 10, p.GetComponent<ZNetView>().GetZDO().GetInt("RotR_HandGlow"));
            Transform hand = p.GetComponent<VisEquipment>().m_leftHand;
            Assert.NotNull(hand.Find("RotR_HandGlow_Glacier"));
            Assert.Contains(Object.FindObjectsOfType<GameObject>(), g => g.name == "RotR PowerRing");
            Set("HandGlowOn", false);
            // With HandGlowOn off, the glow object is taken off the left hand within two seconds.
            Example.Program.Run("wait 2");
            Assert.Equal(0, hand.childCount);

            SetRace(p, "berserkir");
            Example.Program.Run("wait 1");
            Character troll = Object.Instantiate(ZNetScene.instance.GetPrefab("Troll"), p.transform.position + Vector3.forward * 2f, Quaternion.identity).GetComponent<Character>();
            // Sixty hits of 0.1 blunt from the troll keep the player alive while building rage.
            for (int i = 0; i < 60; i++)
            {
                HitData hit = new HitData();
                hit.m_damage.m_blunt = 0.1f;
                hit.SetAttacker(troll);
                p.Damage(hit);
            }
            Example.Program.Run("wait 0.5");
            Assert.True(p.GetComponent<ZNetView>().GetZDO().GetLong("RotR_RageEnd") > 0L);
            // The rage end time is set in the networked object, and the label shows 29.5 s left
            // after the half-second wait.
            Assert.Contains(Engine.Drawn, d => d.Text == "UNDYING RAGE  29.5");
            // F9 hides the rage label; no drawn text starts with it afterwards.
            Example.Program.Run("key F9");
            Assert.DoesNotContain(Engine.Drawn, d => d.Text != null && d.Text.StartsWith("UNDYING RAGE"));
        }

        [Fact]
        public void R13_portraits_and_icons_load()
        {
            Fresh.Run(typeof(G_HomelandRespecLooksTests), nameof(Art));
        }

        public static void Art()
        {
            // Only a boot is needed, since the art is loaded without entering a world.
            Example.Program.Boot();
            System.Type portraits = AccessTools.TypeByName("OriginalRaces.Portraits");
            foreach (RaceDef r in Races.All)
            {
                Assert.NotNull(AccessTools.Method(portraits, "Get").Invoke(null, new object[] { r.Id }));
            }
            foreach (PowerKind k in System.Enum.GetValues(typeof(PowerKind)))
            {
                Assert.NotNull(AccessTools.Method(portraits, "PowerTexture").Invoke(null, new object[] { k }));
            }
            foreach (string n in new[] { "Fx_FrostSkin", "Fx_Noise", "Fx_HealingReceived", "Fx_MiningPower", "Fx_FireAdd", "Fx_Overflow", "Fx_PackInstinct", "LightSlot" })
            {
                Assert.NotNull(AccessTools.Method(portraits, "IconSprite").Invoke(null, new object[] { n }));
            }
            // Every registered effect whose name starts with "RotR_" must carry an icon.
            Assert.All(ObjectDB.instance.m_StatusEffects.Where(se => se.name.StartsWith("RotR_")), se => Assert.NotNull(se.m_icon));
        }
    }
}
