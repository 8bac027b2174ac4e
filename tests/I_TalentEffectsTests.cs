/*
 * Checks what the talent ranks do to combat and to the race powers. Enter boots both plugins, adds
 * every boss-defeated key to the world's global keys, sets talent level 50, optionally sets a
 * race, and sets crit chance to 0 so swings are repeatable. Each scenario measures a swing, its
 * stamina, damage taken or a cooldown before Learn, learns the ranks, then asserts the new value
 * as a ratio or offset of the old one. The helpers are internal so other test classes can reuse
 * them.
 */
using System.Collections;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static Tests.World;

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

        [Fact]
        public void T4_berserkir_trees()
        {
            Fresh.Run(typeof(I_TalentEffectsTests), nameof(Berserkir));
        }

        [Fact]
        public void T4_frostborn_trees()
        {
            Fresh.Run(typeof(I_TalentEffectsTests), nameof(Frostborn));
        }

        [Fact]
        public void T4_ashkin_trees()
        {
            Fresh.Run(typeof(I_TalentEffectsTests), nameof(Ashkin));
        }

        [Fact]
        public void T4_mirewalker_trees()
        {
            Fresh.Run(typeof(I_TalentEffectsTests), nameof(Mirewalker));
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
                SetRace(Player.m_localPlayer, race);
            }
            Example.Program.Run("wait 1.1");
            // Crit chance is zeroed after every boot, since each scenario starts again through
            // Fresh.Run; DefaultOffence sets it to 100 only for its crit check.
            Crit(0f);
            return Player.m_localPlayer;
        }

        internal static void Crit(float percent)
        {
            ((ConfigEntry<float>)AccessTools.Field(typeof(RentaZa.Plugin), "CritChance").GetValue(null)).Value = percent;
        }

        internal static ItemDrop.ItemData Equip(Player p, string prefab)
        {
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), 1);
            // The item added is found again as the last inventory item from that prefab, and that
            // one is equipped and returned.
            ItemDrop.ItemData item = p.GetInventory().GetAllItems().Last(i => i.m_dropPrefab.name == prefab);
            p.EquipItem(item);
            return item;
        }

        internal static Character Spawn(string prefab, float x = 1f, float z = 0f)
        {
            // The position is absolute in world space, not relative to the player, so x is the
            // distance only while the player stands at the origin.
            return Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), new Vector3(x, 0f, z), Quaternion.identity).GetComponent<Character>();
        }

        /// <summary>The health the local player's swing takes from <paramref name="c"/>.</summary>
        internal static float Swing(Player p, Character c, bool secondary = false)
        {
            float before = c.GetHealth();
            // The damage is read right after StartAttack, so the hit must land inside that call;
            // the asserted true return makes a failed attack fail the test.
            Assert.True(p.StartAttack(c, secondary));
            float taken = before - c.GetHealth();
            // The swing is stepped to its end so the next StartAttack is not refused because an
            // attack is still running.
            SwingSteps(p, 1f / 60f);
            return taken;
        }

        /// <summary>The stamina a swing (or secondary attack) at nothing costs, away from every creature.</summary>
        internal static float SwingStamina(Player p, bool secondary = false)
        {
            // Topping up by 1000 keeps stamina from running low, which would cap what the swing
            // can take.
            p.AddStamina(1000f);
            float before = p.GetStamina();
            Away(p, () => Assert.True(p.StartAttack(null, secondary)));
            float used = before - p.GetStamina();
            SwingSteps(p, 1f / 60f);
            return used;
        }

        internal static void Away(Player p, System.Action act)
        {
            // The player steps 50 m back so the swing hits nothing, then returns by exactly the
            // same vector.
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
                // With a fixed step length the count is proportional to the attack's duration, so
                // a faster attack gives fewer steps.
                Engine.Step(seconds);
            }
            return steps;
        }

        /// <summary>The health a hit of <paramref name="slash"/> slash (or fire) from <paramref name="from"/> takes from the local player.</summary>
        internal static float Taken(Player p, Character from, float slash, float fire = 0f, float poison = 0f)
        {
            // Full health first, so earlier hits don't change the result and max minus current is
            // just this hit.
            p.SetHealth(p.GetMaxHealth());
            HitData hit = new HitData();
            hit.m_damage.m_slash = slash;
            hit.m_damage.m_fire = fire;
            hit.m_damage.m_poison = poison;
            hit.SetAttacker(from);
            p.Damage(hit);
            return p.GetMaxHealth() - p.GetHealth();
        }

        /// <summary>The race power's cooldown in seconds, as the races plugin tells it.</summary>
        internal static float Cooldown(string race)
        {
            // PowerInfo's third line holds the cooldown; a reply with fewer than three lines makes
            // the split index throw.
            return float.Parse(OriginalRaces.TalentHooks.PowerInfo(race).Split('\n')[2]);
        }

        internal static StatusEffect Effect(Player p, string name)
        {
            return p.GetSEMan().GetStatusEffect(name.GetStableHashCode());
        }

        internal static SE_Stats Passive(Player p)
        {
            // EST_Talents is the single effect that carries the summed passive talent stats.
            return (SE_Stats)p.GetSEMan().GetStatusEffect("EST_Talents".GetStableHashCode());
        }

        public static void Passive()
        {
            Player p = Enter(null);
            // With no race and no talents, max health is 25; Vitality raises it to 27.5.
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
            // An attack at nothing is timed with 0.002 s steps to give a baseline step count.
            Away(p, () => p.StartAttack(null, false));
            int steps = SwingSteps(p, 0.002f);
            Learn(Ranks("off.Meleedamage", 5).Concat(Ranks("off.Meleeattackspeed", 3)).Concat(Ranks("off.Staminaefficiency", 4)).ToArray());
            Assert.Equal(0.88f * stamina, SwingStamina(p), 3);
            Assert.Equal(1.1f * plain, Swing(p, troll), 3);
            Away(p, () => p.StartAttack(null, false));
            // The speed ranks make attacks 6% faster, so the step count is the baseline / 1.06,
            // give or take one for whole steps; a 300-step baseline expects 282 to 284.
            Assert.InRange(SwingSteps(p, 0.002f), steps / 1.06f - 1f, steps / 1.06f + 1f);
            Crit(100f);
            // Forced crits multiply the 1.1 damage by 1.5.
            Assert.Equal(1.1f * 1.5f * plain, Swing(p, troll), 3);
        }

        public static void DefaultDefence()
        {
            Player p = Enter(null);
            Character troll = Spawn("Troll", 3f);
            // Fire taken is measured before any armour or talent, as the baseline for Elemental
            // Ward.
            float fire = Taken(p, troll, 0f, 10f);
            ItemDrop.ItemData chest = Equip(p, "ArmorBronzeChest");
            Equip(p, "ShieldWood");
            float armor = p.GetBodyArmor();
            Engine.Hold(KeyCode.Mouse1, true);
            // Holding the right mouse button and waiting half a second raises the shield, so 30
            // slash comes out as 12.
            Example.Program.Run("wait 0.5");
            Assert.Equal(12f, Taken(p, troll, 30f));
            Learn(Ranks("def.Toughness", 5).Concat(Ranks("def.Blockpower", 3)).Concat(Ranks("def.Elementalward", 4)).ToArray());
            Assert.Equal(1.1f * armor, p.GetBodyArmor(), 3);
            // 30 slash less 11.2 block power, then 8.8 armour.
            Assert.Equal(10f, Taken(p, troll, 30f), 3);
            // Releasing the block, removing the chest and waiting a frame leaves fire resistance
            // as the only change: 0.88 of the baseline.
            Engine.Hold(KeyCode.Mouse1, false);
            p.UnequipItem(chest);
            Example.Program.Frames(1);
            Assert.Equal(0.88f * fire, Taken(p, troll, 0f, 10f), 3);
            Learn("def.Bulwark", "def.LastStand");
            string said = Fresh.Output(() => Taken(p, troll, 1000f));
            // Last Stand catches the lethal 1000 hit, prints its name and leaves 40% of max
            // health.
            Assert.Contains("Last Stand", said);
            Assert.Equal(0.4f * p.GetMaxHealth(), p.GetHealth(), 3);
            // A second lethal hit straight after is not caught.
            Taken(p, troll, 1000f);
            Assert.True(p.IsDead());
        }

        public static void Berserkir()
        {
            Player p = Enter("berserkir");
            Character troll = Spawn("Troll");
            Equip(p, "AxeBronze");
            float plain = Swing(p, troll), stamina = SwingStamina(p), adrenaline = OriginalRaces.TalentHooks.AdrenalineMax;
            Learn(Ranks("berserkir.off.DualAxeMastery", 4).Concat(Ranks("berserkir.off.AxeStamina", 3))
                .Concat(Ranks("berserkir.def.MaxAdrenaline", 3)).Concat(Ranks("berserkir.def.ArmorConversion", 5))
                .Concat(Ranks("berserkir.race.RageDuration", 3)).Concat(Ranks("berserkir.race.RageSpeed", 3))
                .Concat(Ranks("berserkir.race.RageRecovery", 3)).Concat(Ranks("berserkir.race.AdrenalineRetention", 2))
                .Concat(new[] { "berserkir.race.Unstoppable" }).ToArray());
            Assert.Equal(0.85f * stamina, SwingStamina(p), 3);
            // AdrenalineMax and Adrenaline are static on TalentHooks, so setting them here changes
            // the state the plugin reads.
            Assert.Equal(adrenaline + 15f, OriginalRaces.TalentHooks.AdrenalineMax);
            OriginalRaces.TalentHooks.Adrenaline = 20f;
            // With no armour worn, 20 adrenaline shows up as 20 armour through Armor Conversion.
            Assert.Equal(20f, p.GetBodyArmor(), 3);
            OriginalRaces.TalentHooks.Adrenaline = OriginalRaces.TalentHooks.AdrenalineMax;
            // Filling adrenaline to the max and waiting a frame starts the rage, which is read
            // back as an effect.
            Example.Program.Frames(1);
            SE_Stats rage = (SE_Stats)Effect(p, "RotR_BerserkirRage");
            // Rage lasts 30 s plus 12 s from the duration ranks, and its speed bonus is 0.15 plus
            // 0.09.
            Assert.Equal(30f + 12f, rage.m_ttl);
            Assert.Equal(0.15f + 0.09f, rage.m_speedModifier, 3);
            // Unstoppable's 15% comes on top of the 15% of Axe Stamina, once.
            Assert.Equal(0.7f * stamina, SwingStamina(p), 3);
            // The path to Unstoppable passes Rage Damage (+5% in Rage).
            Assert.Equal(1.15f * plain, Swing(p, troll), 3);
        }

        public static void Frostborn()
        {
            Player p = Enter("frostborn");
            Character troll = Spawn("Troll", 3f);
            Equip(p, "Bow");
            float shot = Swing(p, troll), stamina = SwingStamina(p), cooldown = Cooldown("frostborn");
            // The troll 3 m away must take damage from the bow, or the ratio checks that follow
            // would compare zeros.
            Assert.True(shot > 0f, "the bow's shot reaches the troll 3 m away");
            Learn(Ranks("frostborn.off.BowDamage", 5).Concat(Ranks("frostborn.def.SteadyAim", 4)).Concat(Ranks("frostborn.def.FallDamage", 3))
                .Concat(new[] { "frostborn.def.DrawEconomy" }).Concat(Ranks("frostborn.race.CooldownReduction", 3))
                .Concat(Ranks("frostborn.race.FrostAura", 3)).Concat(Ranks("frostborn.race.GlacierSkinArmor", 4))
                .Concat(Ranks("frostborn.race.GlacierDuration", 3)).Concat(new[] { "frostborn.race.Avalanche" }).ToArray());
            Assert.Equal(1.1f * shot, Swing(p, troll), 3);
            Assert.Equal(0.9f * stamina, SwingStamina(p), 3);
            // The cooldown is compared against a rounded value, so the reported cooldown must be a
            // whole number of seconds.
            Assert.Equal(Mathf.Round(0.76f * cooldown), Cooldown("frostborn"));
            float health = troll.GetHealth();
            Example.Program.Key("R");
            // Using the power costs the nearby troll 5 health.
            Assert.Equal(5f, health - troll.GetHealth(), 3);
            Assert.Equal(25f + 6f, Effect(p, "RotR_GlacierSkin").m_ttl);
            // Glacier Skin lasts 31 s and gives 46 armour.
            Assert.Equal(30f + 16f, p.GetBodyArmor(), 3);
            health = troll.GetHealth();
            Taken(p, troll, 10f);
            // Being hit for 10 while the skin is up costs the troll 15.
            Assert.Equal(15f, health - troll.GetHealth(), 3);
        }

        public static void Ashkin()
        {
            Player p = Enter("ashkin");
            Character troll = Spawn("Troll");
            Equip(p, "Club");
            float plain = Swing(p, troll), fire = Taken(p, troll, 0f, 10f), cooldown = Cooldown("ashkin");
            Learn(Ranks("ashkin.off.ClubDamage", 5).Concat(Ranks("ashkin.off.PickaxeDamage", 2)).Concat(Ranks("ashkin.def.BlockForce", 3))
                .Concat(new[] { "ashkin.off.ForgefireWrath" }).Concat(Ranks("ashkin.def.FireResistance", 5))
                .Concat(Ranks("ashkin.def.HeavyArmorStamina", 3)).Concat(Ranks("ashkin.race.Radius", 3))
                .Concat(Ranks("ashkin.race.FireDamage", 4)).Concat(Ranks("ashkin.race.Cooldown", 3)).ToArray());
            // The path to Forgefire Wrath passes Fire Infusion (+2 fire) and Blunt Mastery (+2% blunt).
            float club = 1.125f * 1.02f * plain;
            // The club swing is 1.125 × 1.02 of the plain one plus 2 fire.
            Assert.Equal(club + 2f, Swing(p, troll), 3);
            Assert.Equal(0.8f * fire, Taken(p, troll, 0f, 10f), 3);
            Assert.Equal(Mathf.Round(0.82f * cooldown), Cooldown("ashkin"));
            Equip(p, "ArmorIronChest");
            Example.Program.Run("wait 1");
            // Wearing the iron chest for a second gives −0.12 run stamina drain on the passive
            // effect.
            Assert.Equal(-0.12f, Passive(p).m_runStaminaDrainModifier, 3);
            // The troll burns from the last swing's fire: a quarter of the blunt damage comes on top as fire.
            Assert.Equal(1.25f * club + 2f, Swing(p, troll), 3);
            // Cinder Burst reaches 3 m further, to a troll 10 m away, and burns for 24 more (Clubs Scaling on the path adds 0.3 a level).
            Spawn("Troll", 10f);
            // The printed damage is formatted as a whole number, so the expected value is rounded
            // the same way before matching.
            float burn = 25f + 24f + 0.8f * p.GetSkills().GetSkillLevel(Skills.SkillType.Clubs);
            Assert.Contains("Cinder Burst: " + burn.ToString("0") + " fire damage to 2 enemies", Fresh.Output(() => Example.Program.Key("R")));
        }

        public static void Mirewalker()
        {
            Player p = Enter("mirewalkers");
            Character troll = Spawn("Troll");
            Equip(p, "KnifeChitin");
            float plain = Swing(p, troll), stamina = SwingStamina(p), poison = Taken(p, troll, 0f, 0f, 10f), cooldown = Cooldown("mirewalkers");
            Learn(Ranks("mirewalkers.off.KnifeDamage", 5).Concat(Ranks("mirewalkers.def.PoisonResistance", 4))
                .Concat(Ranks("mirewalkers.race.Duration", 4)).Concat(Ranks("mirewalkers.race.Cooldown", 3))
                .Concat(Ranks("mirewalkers.race.Movement", 3)).Concat(new[] { "mirewalkers.race.QuietGrip", "mirewalkers.race.VeilStrike" }).ToArray());
            // Poison taken is 0.8 of the baseline, and the cooldown is rounded like the other
            // races' cooldowns.
            Assert.Equal(0.8f * poison, Taken(p, troll, 0f, 0f, 10f), 3);
            Assert.Equal(Mathf.Round(0.79f * cooldown), Cooldown("mirewalkers"));
            Example.Program.Key("R");
            StatusEffect veil = Effect(p, "RotR_Bogveil");
            // Bogveil lasts 60 s plus 20 s from the duration ranks and gives 0.15 speed.
            Assert.Equal(60f + 20f, veil.m_ttl);
            Assert.Equal(0.15f, ((SE_Stats)veil).m_speedModifier, 3);
            Assert.Equal(0.75f * stamina, SwingStamina(p), 3);
            // The first swing out of the veil deals 2.5 times the knife damage; the next one gets
            // only the 1.125 knife bonus, so Veil Strike's bonus is used up by one swing.
            Assert.Equal(2.5f * 1.125f * plain, Swing(p, troll), 3);
            Assert.Equal(1.125f * plain, Swing(p, troll), 3);
        }
    }
}
