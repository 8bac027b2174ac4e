/*
 * Checks, by reflection into the talents plugin, how it behaves next to other mods and how it
 * loads its images. Each [Fact] hands a public static scenario to Fresh.Run by name. The scenario
 * boots with the mod assemblies it wants, plays frames, and then reads plugin state through Get,
 * which tries a static property before a static field of the same name. Set is always called
 * before "play", so the config choice is already in place when the game starts. Icons and
 * backgrounds are fetched by invoking their static Get methods with an id or a race.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>T9: the other mods the talents plugin works with (their stand-ins in stubs/Mods); T10: icons and backgrounds.</summary>
    public class L_CompatTests
    {
        /// <summary>
        /// Resolved once by name and shared by every scenario; its level, points and XP are always
        /// read through Get.
        /// </summary>
        private static readonly Type Progress = AccessTools.TypeByName("RentaZa.Progress");

        private static T Get<T>(Type type, string member)
        {
            Traverse property = Traverse.Create(type).Property(member);
            return property.PropertyExists() ? property.GetValue<T>() : Traverse.Create(type).Field(member).GetValue<T>();
        }

        private static void Set(string config, object value)
        {
            // The static field holds a config entry, and the field itself is never replaced: only
            // the entry's Value property is assigned.
            Traverse.Create(AccessTools.TypeByName("RentaZa.Plugin")).Field(config).Property("Value").SetValue(value);
        }

        [Fact]
        public void T9_EpicMMO_level_gives_the_talent_points_and_its_panel_opens_the_talents()
        {
            Fresh.Run(typeof(L_CompatTests), nameof(EpicMMO));
        }

        public static void EpicMMO()
        {
            string log = Fresh.Output(() =>
            {
                Example.Program.Boot(typeof(EpicMMOSystem.LevelSystem).Assembly);
                Example.Program.Run("play");
                Example.Program.Frames(2);
                // Levels 1 to 4 take 100 + 200 + 300 + 400 XP: level 5, two points at 2 levels a point.
                EpicMMOSystem.LevelSystem.Instance.AddExp(1000);
                Example.Program.Frames(2);
            });
            Assert.Contains("EpicMMO level 5", log);
            Assert.Contains("+2 talent points", log);
            Assert.Equal(2, Get<int>(Progress, "TotalPoints"));
            // XP earned by the plugin itself is dropped while the outside level is in charge: 5000
            // XP from a kill still leaves Xp at 0.
            AccessTools.Method(Progress, "AddXp").Invoke(null, new object[] { 5000.0, "kill", false });
            Assert.Equal(0.0, Get<double>(Progress, "Xp"));

            InventoryGui.instance.Show(null);
            // Single fails the test if the button is missing or was added twice.
            Button talents = UnityEngine.Object.FindObjectsOfType<Button>().Single(b => b.name == "RentaZaButton");
            Assert.Equal("Talents", talents.GetComponentInChildren<Text>().text);
            // Clicking the button must open the talent menu and close the inventory in the same
            // step.
            talents.onClick.Invoke();
            Example.Program.Frames(1);
            Assert.True(Get<bool>(AccessTools.TypeByName("RentaZa.TalentMenu"), "Open"));
            Assert.False(InventoryGui.IsVisible());
            Example.Program.Frames(1);
            // Exactly 1000 XP lands on level 5 with 0 left over, and level 6 needs 500, following
            // the 100-per-level steps.
            Assert.Contains(Engine.Drawn, d => d.Text != null && d.Text.StartsWith("Level 5    0 / 500 XP"));
        }

        [Fact]
        public void T9_Path_of_Valheiman_wins_over_EpicMMO_and_its_button_opens_its_tree()
        {
            Fresh.Run(typeof(L_CompatTests), nameof(PathOfValheiman));
        }

        public static void PathOfValheiman()
        {
            // Both levelling assemblies are loaded, and UsePovLevel picks the Valheiman
            // progression over the LevelSystem one.
            Example.Program.Boot(typeof(EpicMMOSystem.LevelSystem).Assembly, typeof(Valheiman.Api.Progression).Assembly);
            Set("UsePovLevel", true);
            Example.Program.Run("play");
            Valheiman.Api.Progression.AddXp(600);
            Example.Program.Frames(2);
            // 600 XP gives level 4 here. Level 4 here and level 5 above both give 2 points, which
            // fits two levels to a point rounded down.
            Assert.Equal(4, Get<int>(Progress, "ActiveLevel"));
            Assert.Equal(2, Get<int>(Progress, "TotalPoints"));

            Example.Program.Run("key K");
            // The key press and the click hand off to the other mod's "main" tree, so the plugin's
            // own menu must stay shut.
            Example.Program.Run("click Path of Valheiman");
            Example.Program.Frames(1);
            Assert.Equal("main", Valheiman.Api.Trees.Opened);
            Assert.False(Get<bool>(AccessTools.TypeByName("RentaZa.TalentMenu"), "Open"));
            // Its stacking rule takes the Hearthfolk cooking bonus as bookkeeping, and nothing else of ours.
            Assert.True(PassiveTree.StackRules.Bookkeeping("EST.Cook"));
            Assert.False(PassiveTree.StackRules.Bookkeeping("EST.Other"));
        }

        [Fact]
        public void T9_Artisan_dual_picks_take_Twin_Picks_and_each_path_is_inert_without_its_mod()
        {
            Fresh.Run(typeof(L_CompatTests), nameof(Artisan));
            Fresh.Run(typeof(L_CompatTests), nameof(NoMods));
        }

        private static object TwinPicks()
        {
            // Single throws if no node, or more than one, is named Twin Picks, so a renamed talent
            // fails loudly here.
            return Get<System.Collections.IDictionary>(AccessTools.TypeByName("RentaZa.Talents"), "ById").Values.Cast<object>()
                .Single(n => Traverse.Create(n).Field("Name").GetValue<string>() == "Twin Picks");
        }

        private static float Stamina(Player p, string prefab)
        {
            // The item data is a clone, and its drop prefab is set so that the attack's item
            // points back at the prefab it came from.
            ItemDrop.ItemData pick = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            pick.m_dropPrefab = ObjectDB.instance.GetItemPrefab(prefab);
            // Start runs on a copy of the shared attack, so the prefab's own attack is never the
            // one started.
            Attack attack = pick.m_shared.m_attack.Clone();
            attack.Start(p, pick);
            return attack.GetAttackStamina();
        }

        public static void Artisan()
        {
            Example.Program.Boot(typeof(ArtisanMastery.ArtisanMastery).Assembly);
            Example.Program.Run("play");
            Player p = Player.m_localPlayer;
            World.SetRace(p, "dwegir");
            Example.Program.Frames(2);
            Example.Program.Run("console talentlevel 20");
            // With the mod loaded, Twin Picks is not marked Planned.
            Assert.False(Traverse.Create(TwinPicks()).Field("Planned").GetValue<bool>());
            // The single antler pickaxe keeps its own item name, so it is still told apart from
            // the dual one.
            Assert.Equal("$item_pickaxeantler", ObjectDB.instance.GetItemPrefab("PickaxeAntler").GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            float pickBefore = Stamina(p, "PickaxeAntler"), dualBefore = Stamina(p, "PickaxeDualMinerAntler");
            World.Learn(World.Ranks("dwegir.off.TwinPicks", 3));
            // Three Twin Picks ranks leave the single pick's stamina exactly as it was and lower
            // only the dual pick's stamina.
            Assert.Equal(pickBefore, Stamina(p, "PickaxeAntler"));
            Assert.True(Stamina(p, "PickaxeDualMinerAntler") < dualBefore);
        }

        public static void NoMods()
        {
            string log = Fresh.Output(() =>
            {
                // No extra assemblies are loaded. UsePovLevel is switched on anyway, and still
                // neither mod may show up in the log.
                Example.Program.Boot();
                Set("UsePovLevel", true);
                Example.Program.Run("play");
                Example.Program.Run("console talentlevel 3");
                InventoryGui.instance.Show(null);
                Example.Program.Frames(2);
            });
            Assert.DoesNotContain("EpicMMO", log);
            Assert.DoesNotContain("Valheiman", log);
            // With no outside level, the console level of 3 becomes the active level.
            Assert.Equal(3, Get<int>(Progress, "ActiveLevel"));
            // WhyNot is invoked on the Twin Picks node and must name the mod it lacks.
            Assert.Equal("Needs the Artisan Mastery mod", AccessTools.Method(Progress, "WhyNot").Invoke(null, new[] { TwinPicks() }));
            // Without an outside panel, the inventory gets no talents button at all.
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<Button>(), b => b.name == "RentaZaButton");
        }

        [Fact]
        public void T10_every_icon_and_background_is_embedded_and_a_custom_background_wins()
        {
            Fresh.Run(typeof(L_CompatTests), nameof(IconsAndBackgrounds));
        }

        public static void IconsAndBackgrounds()
        {
            Example.Program.Boot();
            Example.Program.Run("play");
            Example.Program.Frames(2);
            Type icons = AccessTools.TypeByName("RentaZa.Icons"), backgrounds = AccessTools.TypeByName("RentaZa.Backgrounds");
            Func<string, Texture2D> icon = id => (Texture2D)AccessTools.Method(icons, "Get").Invoke(null, new object[] { id });
            string[] races = { "ashkin", "berserkir", "dwegir", "frostborn", "hearthfolk", "mirewalkers", "runeblood", "wildwood" };
            // Talents with a null Icon are allowed; every other icon id must resolve to a texture.
            foreach (object n in Get<System.Collections.IDictionary>(AccessTools.TypeByName("RentaZa.Talents"), "ById").Values)
            {
                string id = Traverse.Create(n).Field("Icon").GetValue<string>();
                Assert.True(id == null || icon(id) != null, "no icon " + id);
            }
            Assert.NotNull(icon("Hub"));
            Assert.All(races, r => Assert.NotNull(icon("Portrait_" + r)));
            // Item icons are copied from the game's items once they exist.
            Assert.Null(icon("item:Wood"));
            // CopyPending is what fills item: ids from the game's item prefabs, so the same lookup
            // returns null before it and a texture after it.
            AccessTools.Method(icons, "CopyPending").Invoke(null, null);
            Assert.NotNull(icon("item:Wood"));

            // The CustomFolder is created if it is missing. The embedded Hub icon is copied in as
            // ashkin.png, so the icon's size later shows which image was used.
            string custom = Path.Combine(Directory.CreateDirectory(Get<string>(backgrounds, "CustomFolder")).FullName, "ashkin.png");
            using (Stream png = typeof(RentaZa.Plugin).Assembly.GetManifestResourceStream("RentaZa.Icons.Hub.png"))
            using (FileStream file = File.Create(custom))
            {
                png.CopyTo(file);
            }
            Func<string, (int, int, string)> background = race =>
            {
                // args[1] is the out slot, and Invoke writes the chosen source back into the
                // array.
                object[] args = { race, null };
                Texture2D t = (Texture2D)AccessTools.Method(backgrounds, "Get").Invoke(null, args);
                return (t.width, t.height, args[1].ToString());
            };
            try
            {
                // 64 by 64 is the size of the copied icon, so this proves the custom file won over
                // the built-in art.
                Assert.Equal((64, 64, "Custom"), background("ashkin"));
            }
            finally
            {
                // The file is deleted even when the assert fails, so later runs only ever see the
                // built-in backgrounds.
                File.Delete(custom);
            }
            // Dwegir has no custom file and falls back to the built-in 2400 by 1350 image,
            // reported as AlignedSky.
            Assert.Equal((2400, 1350, "AlignedSky"), background("dwegir"));
        }    }
}
