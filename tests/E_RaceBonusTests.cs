/*
 * Checks the passive race bonuses: base stats, trade prices, food duration, hit bonuses against
 * creature kinds, extra skills and torch handling. Play boots only the races plugin's assembly, so
 * no talent effect changes the numbers being measured. Race sets a race through the plugin and
 * waits 1.1 s. Most scenarios measure the same thing under two races in turn, so the base game's
 * own numbers cancel out and only the difference between the races is asserted.
 */
using UnityEngine;
using Xunit;

namespace Tests
{
    public class E_RaceBonusTests
    {
        [Fact]
        public void R6_base_health_stamina_and_eitr_from_food()
        {
            Fresh.Run(typeof(E_RaceBonusTests), nameof(BaseStats));
        }

        [Fact]
        public void R6_hearthfolk_trade_gold()
        {
            Fresh.Run(typeof(E_RaceBonusTests), nameof(TradeGold));
        }

        [Fact]
        public void R6_wildwood_raw_food_lasts_longer()
        {
            Fresh.Run(typeof(E_RaceBonusTests), nameof(RawFood));
        }

        [Fact]
        public void R6_damage_to_animals_undead_and_fire_fists()
        {
            Fresh.Run(typeof(E_RaceBonusTests), nameof(HitBonuses));
        }

        [Fact]
        public void R6_mirewalker_swim_and_fishing_levels()
        {
            Fresh.Run(typeof(E_RaceBonusTests), nameof(ExtraSkills));
        }

        [Fact]
        public void R7_ashkin_torch_damage_burn_and_durability()
        {
            Fresh.Run(typeof(E_RaceBonusTests), nameof(Torch));
        }

        /// <summary>Boots the game with the races plugin alone (the talents' random critical hits left out) and enters the world.</summary>
        private static Player Play()
        {
            GameHost.Boot(typeof(OriginalRaces.Plugin).Assembly);
            Example.Program.Run("play");
            return Player.m_localPlayer;
        }

        /// <summary>Gives the local player a race through the plugin's own code, then lets a second pass.</summary>
        private static void Race(string id)
        {
            World.SetRace(Player.m_localPlayer, id);
            Example.Program.Run("wait 1.1");
        }

        private static ItemDrop.ItemData Item(string name)
        {
            // Gives a copy of the prefab's item data, so eating or equipping it leaves the prefab
            // itself unchanged.
            return ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.Clone();
        }

        private static Character Spawn(string name)
        {
            // Creatures spawn right on the player's position; a scenario moves them afterwards
            // when distance matters.
            return Object.Instantiate(ZNetScene.instance.GetPrefab(name), Player.m_localPlayer.transform.position, Quaternion.identity).GetComponent<Character>();
        }

        /// <summary>The health a 1-slash hit by the local player takes from the creature.</summary>
        private static float Hit(Character c, Skills.SkillType skill)
        {
            // A bare 1-slash hit credited to the player and tagged with a skill, so a result of 1
            // means no bonus applied and anything above 1 is the race's bonus against that
            // creature.
            HitData hit = new HitData { m_skill = skill };
            hit.m_damage.m_slash = 1f;
            hit.SetAttacker(Player.m_localPlayer);
            float before = c.GetHealth();
            c.Damage(hit);
            return before - c.GetHealth();
        }

        public static void BaseStats()
        {
            Player p = Play();
            Race("runeblood");
            // Without food a runeblood has no eitr, so the eitr compared below comes from the
            // eaten mushroom.
            Assert.Equal(0f, p.GetMaxEitr());
            p.EatFood(Item("MushroomYellow"));
            // One frame lets the eaten food count toward the maximums before they are read.
            Example.Program.Frames(1);
            float health = p.GetMaxHealth(), stamina = p.GetMaxStamina(), eitr = p.GetMaxEitr();
            Race("dwegir");
            // Moving from runeblood to dwegir with the same food gives 10 less health, 5 more
            // stamina and 10 less eitr.
            Assert.Equal(10f, health - p.GetMaxHealth());
            Assert.Equal(5f, p.GetMaxStamina() - stamina);
            Assert.Equal(10f, eitr - p.GetMaxEitr());
        }

        public static void TradeGold()
        {
            Player p = Play();
            Inventory inv = p.GetInventory();
            foreach (string race in new[] { "hearthfolk", "dwegir" })
            {
                Race(race);
                // Ten rubies are added and sold once per race; only the total is asserted, written
                // as 210 for hearthfolk plus 200 for dwegir.
                inv.AddItem(ObjectDB.instance.GetItemPrefab("Ruby"), 10);
                StoreGui.instance.SellItem();
            }
            Assert.Equal(210 + 200, inv.CountItems("$item_coins"));
        }

        public static void RawFood()
        {
            Player p = Play();
            float[] left = new float[2];
            foreach (string race in new[] { "wildwood", "hearthfolk" })
            {
                Race(race);
                p.EatFood(Item("Raspberry"));
                p.EatFood(Item("CookedMeat"));
                // After 650 s both foods are still partly active; the maximum health at that
                // moment is what the two races are compared on.
                Engine.Step(650f);
                left[race == "wildwood" ? 0 : 1] = p.GetMaxHealth();
                // Another 600 s takes the total to 1250 s, past both foods, so max health drops
                // back to the base 25.
                Engine.Step(600f);
                // Cooked meat is a prepared meal: it ends at its own 1200 s for Wildwood kin too.
                Assert.Equal(25f, p.GetMaxHealth());
            }
            // At the 650 s mark the wildwood's raw raspberry still adds 7 more health than the
            // hearthfolk's does.
            Assert.Equal(7f, left[0] - left[1]);
        }

        public static void HitBonuses()
        {
            Player p = Play();
            Character wolf = Spawn("Wolf"), skeleton = Spawn("Skeleton"), eikthyr = Spawn("Eikthyr");
            Race("wildwood");
            // Wildwood adds 5 against an animal but nothing against undead or against the boss.
            Assert.Equal(6f, Hit(wolf, Skills.SkillType.Swords));
            Assert.Equal(1f, Hit(skeleton, Skills.SkillType.Swords));
            Assert.Equal(1f, Hit(eikthyr, Skills.SkillType.Swords));
            Race("mirewalkers");
            Assert.Equal(1f, Hit(wolf, Skills.SkillType.Swords));
            // Mirewalkers reverse this: 5 more against the skeleton and nothing extra against the
            // wolf.
            Assert.Equal(6f, Hit(skeleton, Skills.SkillType.Swords));

            Race("ashkin");
            Character troll = Spawn("Troll");
            // The troll is moved 20 m away, out of the Cinder Burst range seen in the power tests,
            // so pressing R cannot damage it directly.
            troll.transform.position += Vector3.forward * 20f;
            Assert.Equal(1f, Hit(troll, Skills.SkillType.Unarmed));
            Example.Program.Key("R");
            // After the power, an unarmed hit takes 11 instead of 1, while a sword hit stays at 1.
            Assert.Equal(11f, Hit(troll, Skills.SkillType.Unarmed));
            Assert.Equal(1f, Hit(troll, Skills.SkillType.Swords));
        }

        public static void ExtraSkills()
        {
            Player p = Play();
            Race("mirewalkers");
            Assert.Equal(10f, p.GetSkills().GetSkillLevel(Skills.SkillType.Swim));
            Assert.Equal(10f, p.GetSkills().GetSkillLevel(Skills.SkillType.Fishing));
            Race("ashkin");
            // Switching to ashkin drops swim back to 0, so the extra levels come from the race and
            // are not kept after a change.
            Assert.Equal(0f, p.GetSkills().GetSkillLevel(Skills.SkillType.Swim));
        }

        public static void Torch()
        {
            Player p = Play();
            ItemDrop.ItemData torch = Item("Torch");
            p.GetInventory().AddItem(torch);
            p.EquipItem(torch);
            float[] damage = new float[2], burn = new float[2], worn = new float[2];
            foreach (int i in new[] { 0, 1 })
            {
                Race(i == 0 ? "ashkin" : "frostborn");
                // Durability is reset to 100 each round, so the ten-second wait measures only the
                // wear under the current race.
                torch.m_durability = 100f;
                Example.Program.Run("wait 10");
                worn[i] = 100f - torch.m_durability;
                Character troll = Spawn("Troll");
                // One frame after spawning lets the troll be ready before the attack.
                Example.Program.Frames(1);
                p.StartAttack(troll, false);
                damage[i] = troll.GetMaxHealth() - troll.GetHealth();
                burn[i] = troll.GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning).m_ttl;
                // The troll is destroyed at once so the next round spawns a new one with full
                // health and no burning.
                Object.DestroyImmediate(troll.gameObject);
            }
            // Against the same troll, ashkin torch hits deal 1.25 times the damage, burn 1.25
            // times as long and wear the torch half as fast as frostborn ones.
            Assert.Equal(1.25f * damage[1], damage[0], 3);
            Assert.Equal(1.25f * burn[1], burn[0], 3);
            Assert.Equal(worn[1] / 2f, worn[0], 1);
        }
    }
}
