using System;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using OriginalRaces;
using UnityEngine;
using Xunit;
using static Tests.World;
using Program = Example.Program;

namespace Tests
{
    public class F_BerserkirDwegirArmorTests
    {
        [Fact]
        public void R8_berserkir_adrenaline_frenzy_and_gear()
        {
            Fresh.Run(typeof(F_BerserkirDwegirArmorTests), nameof(Adrenaline));
        }

        [Fact]
        public void R8_berserkir_rage()
        {
            Fresh.Run(typeof(F_BerserkirDwegirArmorTests), nameof(Rage));
        }

        [Fact]
        public void R9_dwegir()
        {
            Fresh.Run(typeof(F_BerserkirDwegirArmorTests), nameof(LightSlots));
            Fresh.Run(typeof(F_BerserkirDwegirArmorTests), nameof(Forge));
        }

        [Fact]
        public void R10_armor_classes()
        {
            Fresh.Run(typeof(F_BerserkirDwegirArmorTests), nameof(Armor));
        }

        private static Player Play(params System.Reflection.Assembly[] mods)
        {
            Program.Boot(mods);
            Program.Run("play");
            return Player.m_localPlayer;
        }

        private static BepInEx.Configuration.ConfigEntry<T> Setting<T>(string section, string key)
        {
            return Chainloader.PluginInfos[OriginalRaces.Plugin.GUID].Instance.Config.Bind(section, key, default(T));
        }

        private static Character Troll(Player p)
        {
            return UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Troll"), p.transform.position + Vector3.forward, Quaternion.identity).GetComponent<Character>();
        }

        private static HitData Hit(Character attacker, float damage)
        {
            HitData hit = new HitData();
            hit.m_damage.m_blunt = damage;
            hit.SetAttacker(attacker);
            return hit;
        }

        // An axe-skill weapon that the stand-in game's table lacks (a mod's, or a two-handed one).
        private static ItemDrop.ItemData Weapon(string prefab, ItemDrop.ItemData.ItemType type)
        {
            GameObject go = new GameObject(prefab);
            go.SetActive(false);
            ItemDrop.ItemData item = go.AddComponent<ItemDrop>().m_itemData;
            item.m_dropPrefab = go;
            item.m_shared.m_itemType = type;
            item.m_shared.m_skillType = Skills.SkillType.Axes;
            return item;
        }

        // A swing at the troll, then the frames for the swing to end.
        private static void Swing(Player p, Character target)
        {
            Assert.True(p.StartAttack(target, false));
            Program.Frames(16);
        }

        public static void Adrenaline()
        {
            Player p = Play();
            ItemDrop.ItemData trinket = Give(p, "TrinketBronzeStamina");
            Assert.True(p.EquipItem(trinket));
            SetRace(p, "berserkir");
            Program.Frames(1);
            // a worn trinket is taken off and cannot be put on again
            Assert.False(trinket.m_equipped);
            Assert.False(p.EquipItem(trinket));
            // heavy armour does not slow, medium does
            p.EquipItem(Give(p, "ArmorIronChest"));
            p.EquipItem(Give(p, "ArmorBronzeLegs"));
            Assert.Equal(-0.05f, p.GetEquipmentMovementModifier(), 3);

            Character troll = Troll(p);
            Assert.True(p.EquipItem(Give(p, "AxeBronze")));
            Animator animator = p.GetComponentInChildren<Animator>();
            Assert.True(p.StartAttack(troll, false));
            // axes cost 20% less stamina: 10 × 0.8
            Assert.Equal(42f, p.GetStamina(), 2);
            Program.Frames(15);
            Swing(p, troll);
            Assert.Equal(1f, animator.speed);
            float health = p.GetHealth();
            Assert.True(p.StartAttack(troll, false));
            // the third hit in a row: a Frenzy stack for 1% of max health, and faster swings
            Assert.Equal(health - 0.25f, p.GetHealth(), 3);
            Program.Frames(1);
            Assert.Equal(1.05f, animator.speed, 3);
            Program.Frames(15);
            // at the most stacks, a hit costs nothing more
            Setting<int>("Berserkir", "Axe frenzy max stacks").Value = 1;
            health = p.GetHealth();
            Assert.True(p.StartAttack(troll, false));
            Assert.Equal(health, p.GetHealth());
            Program.Frames(1);
            Assert.Equal(1.05f, animator.speed, 3);
            Program.Frames(15);
            Assert.NotNull(p.GetSEMan().GetStatusEffect("RotR_BerserkirFrenzy".GetStableHashCode()));
            p.Damage(Hit(troll, 1f));
            Assert.Equal(5f, TalentHooks.Adrenaline);

            // the game's own gain is blocked; its bar shows the meter with the raised maximum and the offsets
            p.AddAdrenaline(10f);
            Setting<float>("UI", "AdrenalineHudOffsetX").Value = 10f;
            Program.Frames(1);
            Assert.Equal(5f, Traverse.Create(p).Field<float>("m_adrenaline").Value);
            Assert.Equal(60f, p.GetMaxAdrenaline());
            Assert.Equal(10f, Hud.instance.m_adrenalineBarRoot.anchoredPosition.x);

            // Frenzy is lost after 4 s without a hit; 5 s out of combat, a point goes every 3 s
            Program.Run("wait 11.5");
            Assert.Null(p.GetSEMan().GetStatusEffect("RotR_BerserkirFrenzy".GetStableHashCode()));
            Assert.Equal(3f, TalentHooks.Adrenaline);
            // the race's skill bonus of 15 goes to its axes, on top of what the swings taught
            Assert.InRange(p.GetSkills().GetSkillLevel(Skills.SkillType.Axes), 15f, 20f);

            // a two-handed axe neither builds Frenzy nor saves stamina
            Assert.True(p.EquipItem(Weapon("Battleaxe", ItemDrop.ItemData.ItemType.TwoHandedWeapon)));
            float stamina = p.GetStamina() - 10f * (1f - 0.33f * p.GetSkillFactor(Skills.SkillType.Axes));
            Swing(p, troll);
            Assert.Equal(stamina, p.GetStamina(), 3);
            Swing(p, troll);
            Swing(p, troll);
            Assert.Null(p.GetSEMan().GetStatusEffect("RotR_BerserkirFrenzy".GetStableHashCode()));
        }

        public static void Rage()
        {
            Player p = Play();
            SetRace(p, "berserkir");
            Program.Frames(1);
            Setting<float>("Berserkir", "Rage seconds").Value = 3f;
            int ended = 0;
            TalentHooks.RageEnded += () => ended++;
            Character troll = Troll(p);
            p.EquipItem(Give(p, "FistGold_FrostFire"));
            TalentHooks.Adrenaline = 59f;
            Swing(p, troll);
            // full: Rage starts by itself
            SE_Stats rage = (SE_Stats)p.GetSEMan().GetStatusEffect("RotR_BerserkirRage".GetStableHashCode());
            Assert.Equal(0.15f, rage.m_speedModifier, 3);
            // each hit dealt costs 2% of max health, and no hit kills
            float health = p.GetHealth();
            Assert.True(p.StartAttack(troll, false));
            Assert.Equal(health - 0.5f, p.GetHealth(), 3);
            p.Damage(Hit(troll, 1000f));
            Assert.Equal(1f, p.GetHealth());
            Assert.False(p.IsDead());
            // the stagger of that hit pauses the swing for a second
            Program.Run("wait 1.3");
            Assert.True(p.StartAttack(troll, false));
            Assert.Equal(1f, p.GetHealth(), 2);
            TalentHooks.ExtendRage(2f);
            Program.Run("wait 2.4");
            Assert.True(TalentHooks.Raging);
            Assert.Equal(0, ended);
            Program.Run("wait 1.2");
            Assert.False(TalentHooks.Raging);
            Assert.Equal(1, ended);
            Assert.Null(p.GetSEMan().GetStatusEffect("RotR_BerserkirRage".GetStableHashCode()));
        }

        public static void LightSlots()
        {
            Player p = Play(typeof(ArtisanMastery.ArtisanMastery).Assembly);
            SetRace(p, "dwegir");
            Program.Frames(1);
            Inventory inventory = p.GetInventory();
            ItemDrop.ItemData iron = Give(p, "Iron", 10);
            Assert.Equal(120f, inventory.GetTotalWeight());
            // the light slots are the last column's rows 1 and 2 (3 with the talent)
            iron.m_gridPos = new Vector2i(7, 3);
            Assert.Equal(120f, inventory.GetTotalWeight());
            TalentHooks.Value = key => key == "pouch.slots" ? 1f : 0f;
            Assert.Equal(60f, inventory.GetTotalWeight());
            iron.m_gridPos = new Vector2i(7, 1);
            TalentHooks.Value = key => 0f;
            Assert.Equal(60f, inventory.GetTotalWeight());
            Assert.Contains("Light slot: weighs 60 instead of 120 (-50%)", iron.GetTooltip());
            InventoryGui.instance.Show(null);
            Program.Frames(1);
            var slots = Traverse.Create(InventoryGui.instance.m_playerGrid).Field<System.Collections.Generic.List<InventoryElement>>("m_elements").Value;
            Assert.NotNull(slots[1 * 8 + 7].transform.Find("RotR_Feather"));
            Assert.Null(slots[1 * 8 + 6].transform.Find("RotR_Feather"));

            // an old pouch is emptied into the inventory
            Inventory pouch = new Inventory("Dwegir pouch", null, 2, 1);
            pouch.AddItem(ZNetScene.instance.GetPrefab("Coal"), 5);
            ZPackage package = new ZPackage();
            pouch.Save(package);
            p.m_customData["RotR.Pouch"] = Convert.ToBase64String(package.GetArray());
            Program.Run("wait 1");
            Assert.Equal(5, inventory.CountItems("$item_coal"));
            Assert.False(p.m_customData.ContainsKey("RotR.Pouch"));

            // Artisan Mastery's dual pickaxe, an Axes weapon, counts as Pickaxes
            Assert.True(p.EquipItem(Give(p, "PickaxeDualMinerAntler")));
            Assert.Contains("trains Axes; it counts as Pickaxes", Fresh.Output(() => Assert.True(p.StartAttack(Troll(p), false))));
            Assert.Equal(0f, p.GetSkills().GetSkillLevel(Skills.SkillType.Axes));
            Assert.True(p.GetSkills().GetSkillLevel(Skills.SkillType.Pickaxes) > 15f);
        }

        public static void Forge()
        {
            Player p = Play();
            SetRace(p, "dwegir");
            Program.Frames(1);
            Give(p, "Wood", 10);
            Give(p, "Bronze", 20);
            Recipe recipe = ObjectDB.instance.m_recipes.Find(r => r.name == "Recipe_AxeBronze");
            Traverse gui = Traverse.Create(InventoryGui.instance);
            gui.Field("m_craftRecipe").SetValue(recipe);
            gui.Method("DoCrafting", p).GetValue();
            ItemDrop.ItemData axe = p.GetInventory().GetAllItems().Find(i => i.m_shared.m_name == "$item_axebronze");
            // 15% more max durability for Dwegir work
            Assert.Equal(115f, axe.GetMaxDurability());
            Assert.Equal(115f, axe.m_durability);
            Assert.Equal("1", axe.m_customData["RotR.Dwegir"]);

            // an upgrade with the recipe's Forge of Potential idol: its 55% chance rises by 10 points, by 15 with Deep Delve
            Give(p, "Upgrader1Weapon");
            gui.Field("m_craftUpgradeItem").SetValue(axe);
            string log = Fresh.Output(() => gui.Method("DoCrafting", p).GetValue());
            Assert.Contains("Dwegir forge luck: success 55% + 10% (max 95%)", log);
            p.GetSEMan().AddStatusEffect("RotR_DeepDelve".GetStableHashCode());
            log = Fresh.Output(() => p.GetItemUpgradeChance());
            Assert.Contains("success 55% + 15% (max 100%, Deep Delve)", log);
        }

        public static void Armor()
        {
            Player p = Play();
            SetRace(p, "mirewalkers");
            Program.Frames(1);
            p.EquipItem(Give(p, "HelmetLeather"));
            p.EquipItem(Give(p, "ArmorLeatherChest"));
            p.EquipItem(Give(p, "ArmorBronzeLegs"));
            // light pieces add 3% speed each, the medium piece 10% of its armour
            Assert.Equal(0.06f - 0.05f, p.GetEquipmentMovementModifier(), 3);
            Assert.Equal(2f + 3f + 8f * 1.1f, p.GetBodyArmor(), 3);
            Assert.Equal(2, TalentHooks.Pieces(p, "light"));
            Assert.Equal(8f, TalentHooks.MediumArmor(p));

            // the lists are read again when a setting changes; unknown names are ignored
            Setting<string>("Armor classes", "Light (mods)").Value = "ArmorBronzeLegs, NoSuchArmor";
            Assert.Equal(3, TalentHooks.Pieces(p, "light"));
            Assert.Equal(0, TalentHooks.Pieces(p, "medium"));
            Assert.Equal(13f, p.GetBodyArmor(), 3);
            Setting<string>("Armor classes", "Light").Value = "HelmetLeather,NoSuchHelmet";
            string log = Fresh.Output(() => Program.Run("wait 1"));
            Assert.Contains("Armor classes: no item named NoSuchHelmet", log);
            Assert.Equal(2, TalentHooks.Pieces(p, "light"));
        }
    }
}
