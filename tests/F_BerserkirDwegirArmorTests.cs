using System;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using OriginalRaces;
using UnityEngine;
using Xunit;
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

        private static Player Play()
        {
            Program.Boot();
            Program.Run("play");
            return Player.m_localPlayer;
        }

        // Gives the race through the plugin's own code.
        private static void SetRace(Player p, string race)
        {
            AccessTools.Method("OriginalRaces.Effects:SetRace").Invoke(null, new object[] { p, Races.Get(race) });
            Program.Frames(1);
        }

        private static BepInEx.Configuration.ConfigEntry<T> Setting<T>(string section, string key)
        {
            return Chainloader.PluginInfos[OriginalRaces.Plugin.GUID].Instance.Config.Bind(section, key, default(T));
        }

        private static ItemDrop.ItemData Give(Player p, string prefab, int amount = 1)
        {
            p.GetInventory().AddItem(ZNetScene.instance.GetPrefab(prefab), amount);
            return p.GetInventory().GetAllItems().Last();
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

        // A swing at the troll, then the frames for the swing to end.
        private static void Swing(Player p, Character target)
        {
            Assert.True(p.StartAttack(target, false));
            Program.Frames(1);
            Program.Frames(15);
        }

        public static void Adrenaline()
        {
            Player p = Play();
            ItemDrop.ItemData trinket = Give(p, "TrinketBronzeStamina");
            Assert.True(p.EquipItem(trinket));
            SetRace(p, "berserkir");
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
            Assert.NotNull(p.GetSEMan().GetStatusEffect("RotR_BerserkirFrenzy".GetStableHashCode()));
            p.Damage(Hit(troll, 1f));
            Assert.Equal(4f, TalentHooks.Adrenaline);

            // the game's own gain is blocked; its bar shows the meter with the raised maximum and the offsets
            p.AddAdrenaline(10f);
            Setting<float>("UI", "AdrenalineHudOffsetX").Value = 10f;
            Program.Frames(1);
            Assert.Equal(4f, Traverse.Create(p).Field<float>("m_adrenaline").Value);
            Assert.Equal(60f, p.GetMaxAdrenaline());
            Assert.Equal(10f, Hud.instance.m_adrenalineBarRoot.anchoredPosition.x);

            // Frenzy is lost after 4 s without a hit; 5 s out of combat, a point goes every 3 s
            Program.Run("wait 11.5");
            Assert.Null(p.GetSEMan().GetStatusEffect("RotR_BerserkirFrenzy".GetStableHashCode()));
            Assert.Equal(2f, TalentHooks.Adrenaline);
        }

        public static void Rage()
        {
            Player p = Play();
            SetRace(p, "berserkir");
            Setting<float>("Berserkir", "Rage seconds").Value = 2f;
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
            TalentHooks.ExtendRage(2f);
            Program.Run("wait 3");
            Assert.True(TalentHooks.Raging);
            Assert.Equal(0, ended);
            Program.Run("wait 1.2");
            Assert.False(TalentHooks.Raging);
            Assert.Equal(1, ended);
            Assert.Null(p.GetSEMan().GetStatusEffect("RotR_BerserkirRage".GetStableHashCode()));
        }

        public static void LightSlots()
        {
        }

        public static void Forge()
        {
        }

        public static void Armor()
        {
        }
    }
}
