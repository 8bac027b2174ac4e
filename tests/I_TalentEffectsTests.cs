using System.Collections;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class I_TalentEffectsTests
    {
        [Fact]
        public void T4_passive_effect_follows_the_ranks()
        {
            Fresh.Run(typeof(I_TalentEffectsTests), nameof(Passive));
        }

        [Fact]
        public void T4_default_offensive_and_defensive_trees()
        {
            Fresh.Run(typeof(I_TalentEffectsTests), nameof(DefaultOffence));
            Fresh.Run(typeof(I_TalentEffectsTests), nameof(DefaultDefence));
        }

        /// <summary>Boots both plugins, enters a world whose bosses are down at level 50, with the race given (or none).</summary>
        internal static Player Enter(string race)
        {
            Example.Program.Boot();
            Example.Program.Run("play");
            ZoneSystem.instance.m_globalKeys.UnionWith(new[] { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
                "defeated_goblinking", "defeated_queen", "defeated_fader" });
            Example.Program.Run("console talentlevel 50");
            if (race != null)
            {
                AccessTools.Method("OriginalRaces.Effects:SetRace").Invoke(null, new object[] { Player.m_localPlayer, OriginalRaces.Races.Get(race) });
            }
            Example.Program.Run("wait 1.1");
            Crit(0f);
            return Player.m_localPlayer;
        }

        internal static void Crit(float percent)
        {
            ((ConfigEntry<float>)AccessTools.Field(typeof(RentaZa.Plugin), "CritChance").GetValue(null)).Value = percent;
        }

        private static object Progress(string method, params object[] args)
        {
            return AccessTools.Method("RentaZa.Progress:" + method).Invoke(null, args);
        }

        /// <summary>Learns each node id (given once a rank, a path of predecessors first) as the talent screen does, then applies.</summary>
        internal static void Learn(params string[] ids)
        {
            IDictionary byId = (IDictionary)AccessTools.Field("RentaZa.Talents:ById").GetValue(null);
            foreach (string id in ids)
            {
                Learn(byId[id]);
            }
            Progress("Apply");
        }

        private static void Learn(object node)
        {
            object[] before = (object[])AccessTools.Field(node.GetType(), "Predecessors").GetValue(node);
            if ((int)Progress("Rank", node) == 0 && before.Length > 0 && before.All(n => (int)Progress("Rank", n) == 0))
            {
                Learn(before[0]);
            }
            Assert.True((bool)Progress("Learn", node), Progress("WhyNot", node) as string);
        }

        internal static string[] Ranks(string id, int n)
        {
            return Enumerable.Repeat(id, n).ToArray();
        }

        internal static ItemDrop.ItemData Equip(Player p, string prefab)
        {
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), 1);
            ItemDrop.ItemData item = p.GetInventory().GetAllItems().Last(i => i.m_dropPrefab.name == prefab);
            p.EquipItem(item);
            return item;
        }

        internal static Character Spawn(string prefab, float x = 1f)
        {
            return Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), new Vector3(x, 0f, 0f), Quaternion.identity).GetComponent<Character>();
        }

        /// <summary>The health the local player's swing takes from <paramref name="c"/>.</summary>
        internal static float Swing(Player p, Character c, bool secondary = false)
        {
            float before = c.GetHealth();
            Assert.True(p.StartAttack(c, secondary));
            float taken = before - c.GetHealth();
            SwingSteps(p, 1f / 60f);
            return taken;
        }

        /// <summary>The stamina a swing at nothing costs, away from every creature.</summary>
        internal static float SwingStamina(Player p)
        {
            p.AddStamina(1000f);
            float before = p.GetStamina();
            Away(p, () => Assert.True(p.StartAttack(null, false)));
            float used = before - p.GetStamina();
            SwingSteps(p, 1f / 60f);
            return used;
        }

        private static void Away(Player p, System.Action act)
        {
            p.transform.position += Vector3.forward * -50f;
            act();
            p.transform.position -= Vector3.forward * -50f;
        }

        /// <summary>Runs frames of <paramref name="seconds"/> until the swing is over; how many it took.</summary>
        private static int SwingSteps(Player p, float seconds)
        {
            int steps = 0;
            for (; p.InAttack(); steps++)
            {
                Engine.Step(seconds);
            }
            return steps;
        }

        /// <summary>The health a hit of <paramref name="slash"/> slash (or fire) from <paramref name="from"/> takes from the local player.</summary>
        internal static float Taken(Player p, Character from, float slash, float fire = 0f)
        {
            p.SetHealth(p.GetMaxHealth());
            HitData hit = new HitData();
            hit.m_damage.m_slash = slash;
            hit.m_damage.m_fire = fire;
            hit.SetAttacker(from);
            p.Damage(hit);
            return p.GetMaxHealth() - p.GetHealth();
        }

        internal static SE_Stats Passive(Player p)
        {
            return (SE_Stats)p.GetSEMan().GetStatusEffect("EST_Talents".GetStableHashCode());
        }

        public static void Passive()
        {
            Player p = Enter(null);
            Assert.Equal(25f, p.GetMaxHealth());
            Learn(Ranks("def.Vitality", 5).Concat(Ranks("def.Recovery", 2)).Concat(new[] { "def.Secondbreath", "def.Fleet" }).ToArray());
            Example.Program.Frames(1);
            SE_Stats se = Passive(p);
            Assert.Equal(1.08f, se.m_healthRegenMultiplier, 3);
            Assert.Equal(1.03f, se.m_staminaRegenMultiplier, 3);
            Assert.Equal(0.01f, se.m_speedModifier, 3);
            Assert.Equal(27.5f, p.GetMaxHealth(), 3);
        }

        public static void DefaultOffence()
        {
            Player p = Enter(null);
            Character troll = Spawn("Troll");
            Equip(p, "SwordBronze");
            float plain = Swing(p, troll), stamina = SwingStamina(p);
            Away(p, () => p.StartAttack(null, false));
            int steps = SwingSteps(p, 0.002f);
            Learn(Ranks("off.Meleedamage", 5).Concat(Ranks("off.Meleeattackspeed", 3)).Concat(Ranks("off.Staminaefficiency", 4)).ToArray());
            Assert.Equal(0.88f * stamina, SwingStamina(p), 3);
            Assert.Equal(1.1f * plain, Swing(p, troll), 3);
            Away(p, () => p.StartAttack(null, false));
            Assert.InRange(SwingSteps(p, 0.002f), steps / 1.06f - 1f, steps / 1.06f + 1f);
            Crit(100f);
            Assert.Equal(1.1f * 1.5f * plain, Swing(p, troll), 3);
        }

        public static void DefaultDefence()
        {
            Player p = Enter(null);
            Character troll = Spawn("Troll", 3f);
            float fire = Taken(p, troll, 0f, 10f);
            ItemDrop.ItemData chest = Equip(p, "ArmorBronzeChest");
            Equip(p, "ShieldWood");
            float armor = p.GetBodyArmor();
            p.SetBlocking(true);
            Example.Program.Run("wait 0.5");
            Assert.Equal(12f, Taken(p, troll, 30f));
            Learn(Ranks("def.Toughness", 5).Concat(Ranks("def.Blockpower", 3)).Concat(Ranks("def.Elementalward", 4)).ToArray());
            Assert.Equal(1.1f * armor, p.GetBodyArmor(), 3);
            // 30 slash less 11.2 block power, then 8.8 armour.
            Assert.Equal(10f, Taken(p, troll, 30f), 3);
            p.SetBlocking(false);
            p.UnequipItem(chest);
            Assert.Equal(0.88f * fire, Taken(p, troll, 0f, 10f), 3);
            Learn("def.Bulwark", "def.LastStand");
            string said = Fresh.Output(() => Taken(p, troll, 1000f));
            Assert.Contains("Last Stand", said);
            Assert.Equal(0.4f * p.GetMaxHealth(), p.GetHealth(), 3);
            Taken(p, troll, 1000f);
            Assert.True(p.IsDead());
        }
    }
}
