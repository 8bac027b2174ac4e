/*
 * Checks, race by race, that learned talents change combat numbers by the stated factors. Each
 * scenario enters a race, spawns targets and measures baselines with helpers imported from
 * I_TalentEffectsTests and World: swings, stamina, damage taken and power cooldown. It then learns
 * a batch of ranks, measures again and compares against the baseline times a factor. Every
 * baseline must be taken before Learn, because any reading after it already includes the talents.
 * Float checks use three decimal places, and cooldowns are compared after Mathf.Round.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static Tests.I_TalentEffectsTests;
using static Tests.World;

namespace Tests
{
    public class M_RaceTalentEffectsTests
    {
        [Fact]
        public void T4_wildwood_trees()
        {
            Fresh.Run(typeof(M_RaceTalentEffectsTests), nameof(Wildwood));
        }

        [Fact]
        public void T4_runeblood_trees()
        {
            Fresh.Run(typeof(M_RaceTalentEffectsTests), nameof(Runeblood));
        }

        [Fact]
        public void T4_hearthfolk_trees()
        {
            Fresh.Run(typeof(M_RaceTalentEffectsTests), nameof(Hearthfolk));
        }

        [Fact]
        public void T4_dwegir_trees()
        {
            Fresh.Run(typeof(M_RaceTalentEffectsTests), nameof(Dwegir));
        }

        private static ItemDrop.ItemData Item(string prefab)
        {
            // The item is cloned, so eating or equipping it leaves the prefab's own item data
            // untouched.
            return ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
        }

        private static float Blocked(Player p, Character from)
        {
            // Holding the right mouse button for 0.5 s raises the block before the 30-point hit
            // lands.
            Engine.Hold(KeyCode.Mouse1, true);
            Example.Program.Run("wait 0.5");
            float taken = Taken(p, from, 30f);
            // The block is released and one frame played, so it is down again before the next
            // measurement.
            Engine.Hold(KeyCode.Mouse1, false);
            Example.Program.Frames(1);
            return taken;
        }

        public static void Wildwood()
        {
            Player p = Enter("wildwood");
            Character troll = Spawn("Troll");
            Equip(p, "SpearFlint");
            // Baselines for the stab, its stamina, a blocked hit and an open hit are all taken
            // before Learn; the throw and its stamina follow on the next line.
            float plain = Swing(p, troll), stamina = SwingStamina(p), blocked = Blocked(p, troll), hit = Taken(p, troll, 10f);
            float thrown = Swing(p, troll, true), throwStamina = SwingStamina(p, true);
            float cooldown = Cooldown("wildwood"), sneak = p.GetSkills().GetSkillLevel(Skills.SkillType.Sneak);
            Learn(Ranks("wildwood.off.SpearDamage", 5).Concat(new[] { "wildwood.off.ThrowPower", "wildwood.off.LightShaft", "wildwood.off.PinningThrow" })
                .Concat(Ranks("wildwood.off.Lunge", 3)).Concat(Ranks("wildwood.def.SpearParry", 3))
                .Concat(Ranks("wildwood.def.ForestStalker", 3)).Concat(new[] { "wildwood.def.WildResilience" })
                .Concat(Ranks("wildwood.race.Duration", 4)).Concat(Ranks("wildwood.race.Radius", 3)).Concat(Ranks("wildwood.race.Cooldown", 3)).ToArray());
            // Lunge cuts the stab's stamina, Light Shaft the throw's.
            Assert.Equal(0.82f * stamina, SwingStamina(p), 3);
            Assert.Equal(0.9f * throwStamina, SwingStamina(p, true), 3);
            // Five SpearDamage ranks raise the stab to 1.125 times the baseline.
            Assert.Equal(1.125f * plain, Swing(p, troll), 3);
            // The spear's throw is a ranged hit: Throw Power adds 4% (with the spear's 12.5% and the 5% mark of Open Wounds,
            // on the way to Pinning Throw), and Pinning Throw slows.
            Assert.Equal(1.215f * thrown, Swing(p, troll, true), 3);
            Assert.True(troll.GetSEMan().HaveStatusEffect("EmbT_Pinned".GetStableHashCode()));
            // The spear's block power stops 18% more of the 30 slash.
            Assert.Equal(30f - 1.18f * (30f - blocked), Blocked(p, troll), 3);
            // Three Forest Stalker ranks add exactly 15 Sneak levels.
            Assert.Equal(sneak + 15f, p.GetSkills().GetSkillLevel(Skills.SkillType.Sneak));
            // After a food is eaten, the 10-point hit comes in at 95% of the baseline.
            p.EatFood(Item("Raspberry"));
            Assert.Equal(0.95f * hit, Taken(p, troll, 10f), 3);
            // The rounding matches the cooldown shown: a 300 s cooldown becomes 246.
            Assert.Equal(Mathf.Round(0.82f * cooldown), Cooldown("wildwood"));
            // The boar stands 24 m away and must still be tamed by the race power once the Radius
            // ranks are learned.
            Character boar = Spawn("Boar", 24f);
            Example.Program.Key("R");
            Assert.True(boar.IsTamed());
            // A 60 s glow plus 24 s from four Duration ranks.
            Assert.Equal(60f + 24f, Effect(p, "RotR_BeastGlow").m_ttl, 1);
        }

        public static void Runeblood()
        {
            Player p = Enter("runeblood");
            Character troll = Spawn("Troll", 3f);
            p.EatFood(Item("MushroomYellow"));
            Equip(p, "StaffFireball");
            p.AddEitr(100f);
            // The spell, its eitr cost and a 10-point fire hit are measured before Learn.
            float spell = Swing(p, troll), eitr = EitrUse(p), fire = Taken(p, troll, 0f, 10f);
            float cooldown = Cooldown("runeblood"), maxEitr = p.GetMaxEitr();
            Learn(Ranks("runeblood.off.ElementalMagic", 5).Concat(Ranks("runeblood.off.EitrCost", 4)).Concat(Ranks("runeblood.def.MaxEitr", 3))
                .Concat(Ranks("runeblood.def.MagicResistance", 3)).Concat(new[] { "runeblood.def.RuneWard" })
                .Concat(Ranks("runeblood.race.MistWalk", 3)).Concat(Ranks("runeblood.race.Cooldown", 3)).Concat(Ranks("runeblood.race.EitrBurst", 3)).ToArray());
            Example.Program.Frames(1);
            p.AddEitr(100f);
            Assert.Equal(1.125f * spell, Swing(p, troll), 3);
            // Four EitrCost ranks bring the cast down to 88% of its baseline cost.
            Assert.Equal(0.88f * eitr, EitrUse(p), 3);
            Assert.Equal(maxEitr + 12f, p.GetMaxEitr(), 3);
            // Eitr is used up first so that Rune Ward, which needs more than half the eitr, does
            // not soak the fire hit being measured.
            p.UseEitr(100f);
            Assert.Equal(0.91f * fire, Taken(p, troll, 0f, 10f), 3);
            // Rune Ward: with more than half the eitr, a hit raises a shield of 8% of max eitr that soaks it.
            p.AddEitr(100f);
            // For example, with 50 max eitr the shield is 4, so the 10-point hit does 6.
            Assert.Equal(10f - 0.08f * p.GetMaxEitr(), Taken(p, troll, 10f), 3);
            Assert.Equal(Mathf.Round(0.79f * cooldown), Cooldown("runeblood"));
            // After 100 eitr is used, pressing R must leave exactly 24 eitr, and the glow lasts 10
            // s plus 30 s once the race ranks are learned.
            p.UseEitr(100f);
            Example.Program.Key("R");
            Assert.Equal(10f + 30f, Effect(p, "RotR_RuneGlow").m_ttl);
            Assert.Equal(24f, p.GetEitr(), 0);
        }

        /// <summary>The eitr a cast at nothing costs.</summary>
        private static float EitrUse(Player p)
        {
            // Topped up first, so the readings before and after differ only by this cast.
            p.AddEitr(100f);
            float before = p.GetEitr();
            Away(p, () => Assert.True(p.StartAttack(null, false)));
            float used = before - p.GetEitr();
            // The cost is read before the wait; the 0.3 s wait only lets the next measurement
            // start after this cast.
            Example.Program.Run("wait 0.3");
            return used;
        }

        public static void Hearthfolk()
        {
            Player p = Enter("hearthfolk");
            Character troll = Spawn("Troll");
            ItemDrop.ItemData sword = Equip(p, "SwordBronze");
            // The sword's hit, the armor and the cooldown are taken before Learn. The sword is
            // kept so it can be equipped again after the hoe.
            float plain = Swing(p, troll), armor = p.GetBodyArmor(), cooldown = Cooldown("hearthfolk");
            Equip(p, "Hoe");
            // The hoe gives the tool stamina baseline, which already includes the race's own 10%
            // off.
            float stamina = SwingStamina(p);
            Learn(Ranks("hearthfolk.race.BaseDefense", 3).Concat(Ranks("hearthfolk.race.SwordTraining", 2)).Concat(Ranks("hearthfolk.race.TradeGuard", 2))
                .Concat(Ranks("hearthfolk.race.ShieldTraining", 3)).Concat(new[] { "hearthfolk.race.ProvidersWrath" })
                .Concat(Ranks("hearthfolk.off.ToolStamina", 3)).Concat(Ranks("hearthfolk.support.Cooldown", 2)).ToArray());
            Example.Program.Frames(1);
            // The race's own 10% off tool stamina and the talent's 9% add up.
            Assert.Equal(0.81f / 0.9f * stamina, SwingStamina(p), 3);
            // Three BaseDefense ranks add a flat 4 armor.
            Assert.Equal(armor + 4f, p.GetBodyArmor(), 3);
            Assert.Equal(Mathf.Round(0.88f * cooldown), Cooldown("hearthfolk"));
            p.EquipItem(sword);
            Assert.Equal(1.06f * plain, Swing(p, troll), 3);
            // Rested is added and a boar is placed 1.5 m away; the swing at the troll must kill
            // it.
            p.GetSEMan().AddStatusEffect("Rested".GetStableHashCode());
            Character boar = Spawn("Boar", 1.5f);
            Swing(p, troll);
            Assert.True(boar.IsDead());
            // After that kill, the sword hits at 1.14, which is 0.08 above the trained 1.06.
            Assert.Equal(1.14f * plain, Swing(p, troll), 3);
        }

        public static void Dwegir()
        {
            Player p = Enter("dwegir");
            // The first troll is the target, and the other two are bystanders for the Earthshaker
            // splash.
            Character troll = Spawn("Troll", 1.5f), left = Spawn("Troll", 4.5f), right = Spawn("Troll", 1.5f, 3.5f);
            Equip(p, "PickaxeAntler");
            float plain = Swing(p, troll), stamina = SwingStamina(p), fire = Taken(p, troll, 0f, 10f);
            float cooldown = Cooldown("dwegir"), carry = p.GetMaxCarryWeight();
            Learn(Ranks("dwegir.off.PickaxeDamage", 5).Concat(Ranks("dwegir.def.Toolsmith", 3)).Concat(Ranks("dwegir.def.ForgeBorn", 3))
                .Concat(Ranks("dwegir.def.CarryWeight", 3)).Concat(new[] { "dwegir.def.Earthshaker" })
                .Concat(Ranks("dwegir.race.Duration", 3)).Concat(Ranks("dwegir.race.CarryWeight", 3)).Concat(Ranks("dwegir.race.Cooldown", 3)).ToArray());
            // Pickaxe stamina and fire damage taken both drop to 85%, carry rises by 30, and the
            // cooldown falls to 76% before rounding.
            Assert.Equal(0.85f * stamina, SwingStamina(p), 3);
            Assert.Equal(0.85f * fire, Taken(p, troll, 0f, 10f), 3);
            Assert.Equal(carry + 30f, p.GetMaxCarryWeight(), 3);
            Assert.Equal(Mathf.Round(0.76f * cooldown), Cooldown("dwegir"));
            // Earthshaker: the fourth pickaxe hit on a creature sends 30% of it as blunt damage to the others within 4 m.
            Assert.Equal(1.15f * plain, Swing(p, troll), 3);
            // The swing above starts the count. The untouched bystander after the third hit shows
            // that the swing before Learn was not counted.
            Swing(p, troll);
            Swing(p, troll);
            Assert.Equal(left.GetMaxHealth(), left.GetHealth());
            float hit = Swing(p, troll);
            // For example, a 50-point fourth hit sends 15 to each bystander.
            Assert.Equal(0.3f * hit, left.GetMaxHealth() - left.GetHealth(), 3);
            Assert.Equal(0.3f * hit, right.GetMaxHealth() - right.GetHealth(), 3);
            Example.Program.Key("R");
            SE_Stats delve = (SE_Stats)Effect(p, "RotR_DeepDelve");
            // 180 s plus 75 s from three Duration ranks.
            Assert.Equal(180f + 75f, delve.m_ttl);
            // While Deep Delve lasts, carry is the baseline plus 30 from the talent plus 175 more.
            Assert.Equal(carry + 30f + 100f + 75f, p.GetMaxCarryWeight(), 3);
        }
    }
}
