/*
 * Drives the race-selection plugin end to end through scripted input and checks what gets drawn
 * and what ends up on the player. Each Fact passes one or more scenario methods by name to
 * Fresh.Run. A scenario calls Boot, then feeds Run commands such as play, wait, click, key and
 * frames. It then asserts on Engine.Drawn text, the pause menu, PlayerPrefs and the local player's
 * custom data, status effects, skills and looks. Drawn and Passive are the lookups the scenarios
 * share.
 */
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static Example.Program;

namespace Tests
{
    public class C_RaceScreenTests
    {
        [Fact]
        public void R2_race_screen_opens_by_itself_and_on_its_key_and_Escape_keeps_the_pause_menu_shut()
        {
            // Both scenarios go to one call, in this order. The second expects no Got it button,
            // which rests on the guide flag that the first stores by clicking Got it.
            Fresh.Run(typeof(C_RaceScreenTests), nameof(RaceScreen), nameof(GuideSeenAtTheNextStart));
        }

        [Fact]
        public void R3_first_race_is_free_and_a_change_needs_the_setting()
        {
            Fresh.Run(typeof(C_RaceScreenTests), nameof(ChoosingARace));
        }

        [Fact]
        public void R4_the_creator_chooses_the_race_of_the_new_character()
        {
            // These are separate calls, and CancelledCreator clicks Got it again, so it expects
            // the guide to be shown anew rather than remembered from Creator.
            Fresh.Run(typeof(C_RaceScreenTests), nameof(Creator));
            Fresh.Run(typeof(C_RaceScreenTests), nameof(CancelledCreator));
        }

        private static bool Drawn(string text)
        {
            // This is a substring match, so a call holds for any drawn text that contains the
            // given words; drawn entries without text are skipped.
            return Engine.Drawn.Any(d => d.Text != null && d.Text.Contains(text));
        }

        private static SE_Stats Passive(string race)
        {
            // The race passive is looked up by the stable hash of "RotR_" plus the race id, e.g.
            // RotR_frostborn. ChoosingARace expects null here once that race has been given up.
            return (SE_Stats)Player.m_localPlayer.GetSEMan().GetStatusEffect(("RotR_" + race).GetStableHashCode());
        }

        public static void RaceScreen()
        {
            Boot();
            Run("play");
            // The screen must not open within 3 seconds of entering play but must be up by 4.2;
            // the other scenarios wait 4.2 or 4.5 for it.
            Run("wait 3");
            Assert.False(Drawn("Choose your people"));
            Run("wait 1.2");
            Assert.True(Drawn("Choose your people") && Drawn("Got it"));
            Run("click Got it");
            Assert.Equal(1, PlayerPrefs.GetInt("BraroTro.GuideSeen", 0));
            Run("click Details");
            Assert.True(Drawn("armor for you now") && Drawn("Frost resistance") && Drawn("Glacier Skin slows you"));
            // With details open, the first Escape goes back to the cards and the second closes the
            // screen. Neither of them lets the pause menu open.
            Run("key Escape");
            Assert.True(Drawn("Choose your people"));
            Assert.False(Menu.IsVisible());
            Run("key Escape");
            Assert.False(Drawn("Choose your people"));
            Assert.False(Menu.IsVisible());
            // F9 reopens the screen by hand, this time without the guide, because the guide was
            // already acknowledged above.
            Run("key F9");
            Assert.True(Drawn("Choose your people"));
            Assert.False(Drawn("Got it"));
            Run("key F9");
            Assert.False(Drawn("Choose your people"));
            // After one F5, F9 no longer opens the screen. After a second F5 and two frames,
            // Escape with the screen shut does open the game's pause menu, so Escape is held back
            // from the menu while the race screen is up and not otherwise.
            Run("key F5");
            Run("key F9");
            Assert.False(Drawn("Choose your people"));
            Run("key F5");
            Run("frames 2");
            Run("key Escape");
            Assert.True(Menu.IsVisible());
        }

        public static void GuideSeenAtTheNextStart()
        {
            Boot();
            Run("play");
            Run("wait 4.2");
            Assert.True(Drawn("Choose your people"));
            Assert.False(Drawn("Got it"));
        }

        public static void ChoosingARace()
        {
            Boot();
            Run("play");
            Run("wait 4.5");
            Run("click Got it");
            Run("click Details");
            Run("click Choose Frostborn");
            Run("wait 1");
            Player p = Player.m_localPlayer;
            Assert.Equal("frostborn", p.m_customData["RotR.Race"]);
            SE_Stats frost = Passive("frostborn");
            // The third argument is the number of decimal places for each float comparison.
            Assert.Equal(0.25f, frost.m_jumpModifier.y, 3);
            Assert.Equal(-0.2f, frost.m_fallDamageModifier, 3);
            Assert.Equal(1.1f, frost.m_staminaRegenMultiplier, 3);
            Assert.Contains(frost.m_mods, m => m.m_type == HitData.DamageType.Frost && m.m_modifier == HitData.DamageModifier.Resistant);
            Assert.Equal(15f, p.GetSkills().GetSkillLevel(Skills.SkillType.Bows));
            Assert.Equal("Hair6", p.GetHair());
            Assert.Equal("Beard1", p.GetBeard());

            // The second card, by keyboard: the change is refused until the setting allows it.
            Run("key F9");
            Run("click Details");
            Assert.True(Drawn("your Bows: 0 -> 15"));
            Run("key Escape");
            // RightArrow moves to the second card and Return asks to choose it. While changing is
            // off, the screen shows the Eikthyr notice instead of a Choose Ashkin button, and a
            // second Return leaves the race as frostborn.
            Run("key RightArrow");
            Run("key Return");
            Assert.True(Drawn("Change race at Eikthyr") && !Drawn("Choose Ashkin"));
            Run("key Return");
            Assert.Equal("frostborn", p.m_customData["RotR.Race"]);
            ((ConfigEntry<bool>)AccessTools.Field(AccessTools.TypeByName("OriginalRaces.Plugin"), "AllowRaceChange").GetValue(null)).Value = true;
            // The statement above turns on the plugin's static AllowRaceChange entry through
            // reflection; one frame runs before Return is tried again.
            Run("frames 1");
            Run("key Return");
            // A granted change swaps the whole set: the frostborn passive is removed, the Ashkin
            // one carries a fire modifier, Pickaxes reach 15 and the skin colour's x stays under
            // 0.5.
            Assert.Equal("ashkin", p.m_customData["RotR.Race"]);
            Assert.Null(Passive("frostborn"));
            Assert.Contains(Passive("ashkin").m_mods, m => m.m_type == HitData.DamageType.Fire);
            Assert.Equal(15f, p.GetSkills().GetSkillLevel(Skills.SkillType.Pickaxes));
            Vector3 skin = (Vector3)AccessTools.Field(typeof(Player), "m_skinColor").GetValue(p);
            Assert.True(skin.x < 0.5f, "Ashkin skin stays dark: " + skin);
        }

        public static void Creator()
        {
            Boot();
            Run("new");
            // Starting a new character opens the race screen and guide at once, with none of the
            // delay that follows play.
            Assert.True(Drawn("Choose your people"));
            Run("click Got it");
            // Escape closes the race screen but keeps the new-character panel open, where a Race:
            // none button stands until a race is picked.
            Run("key Escape");
            Assert.True(FejdStartup.instance.m_newCharacterPanel.activeSelf);
            Assert.True(Drawn("Race: none"));
            Run("click Race:");
            Run("click Details");
            // A choice made from the panel applies to the preview player: race data, Hair6 and a
            // hair tone slider at 0.85.
            Run("click Choose Frostborn");
            Player preview = FejdStartup.instance.m_playerInstance.GetComponent<Player>();
            Assert.Equal("frostborn", preview.m_customData["RotR.Race"]);
            Assert.Equal("Hair6", preview.GetHair());
            Assert.Equal(0.85f, FejdStartup.instance.GetComponentInChildren<PlayerCustomizaton>(true).m_hairTone.value, 3);
            Assert.True(Drawn("Race: Frostborn"));
            // The preview's hair colour is captured here so it can be compared with the character
            // that done creates.
            Vector3 hair = (Vector3)AccessTools.Field(typeof(Player), "m_hairColor").GetValue(preview);
            Run("done");
            Run("wait 1");
            Assert.Equal("frostborn", Player.m_localPlayer.m_customData["RotR.Race"]);
            Assert.NotNull(Passive("frostborn"));
            // The new character keeps the looks made on the panel.
            Assert.Equal(hair, (Vector3)AccessTools.Field(typeof(Player), "m_hairColor").GetValue(Player.m_localPlayer));
        }

        public static void CancelledCreator()
        {
            Boot();
            Run("new");
            Run("click Got it");
            Run("click Details");
            Run("click Choose Frostborn");
            // The race screen is already shut after a choice, so this Escape closes the creator
            // panel itself.
            Run("key Escape");
            Assert.False(FejdStartup.instance.m_newCharacterPanel.activeSelf);
            // The cancelled pick is dropped: the next character enters raceless and the race screen opens by itself.
            Run("play");
            Run("wait 4.2");
            Assert.False(Player.m_localPlayer.m_customData.ContainsKey("RotR.Race"));
            Assert.True(Drawn("Choose your people"));
        }
    }
}
