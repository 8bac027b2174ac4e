/*
 * Checks each race's power key from the keypress to its effects. Each xUnit fact hands a static
 * scenario, named with nameof, to Fresh.Run. Each scenario boots the example game through Play,
 * gives the local player a race, presses R through Key and then checks status effects, creatures,
 * map state and the player's custom data. Time moves only through "wait" commands, so durations,
 * ticks and cooldowns are checked after explicit waits. Talents are switched on by giving
 * TalentHooks.Value a function that maps a talent key to its value.
 */
using System.Linq;
using HarmonyLib;
using OriginalRaces;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class D_RacePowerTests
    {
        [Fact]
        public void R5_power_key_cooldown_talent_cut_and_effects_rpc()
        {
            Fresh.Run(typeof(D_RacePowerTests), nameof(GlacierSkinOnTheKey));
        }

        [Fact]
        public void R5_cinder_burst_staggers_and_burns_the_enemies_in_range()
        {
            Fresh.Run(typeof(D_RacePowerTests), nameof(CinderBurst));
        }

        [Fact]
        public void R5_beastcall_tames_animals_for_a_time_and_an_empty_call_is_free()
        {
            Fresh.Run(typeof(D_RacePowerTests), nameof(Beastcall));
        }

        [Fact]
        public void R5_rune_sight_hearthsong_bogveil_deep_delve_and_the_berserkir_key()
        {
            Fresh.Run(typeof(D_RacePowerTests), nameof(RuneSight));
            Fresh.Run(typeof(D_RacePowerTests), nameof(Hearthsong));
            Fresh.Run(typeof(D_RacePowerTests), nameof(BogveilDeepDelveAndBerserkir));
        }

        [Fact]
        public void R7_the_power_key_does_not_holster()
        {
            Fresh.Run(typeof(D_RacePowerTests), nameof(NoHolster));
        }

        /// <summary>Boots the game as the example does and enters the world with the race <paramref name="id"/>.</summary>
        private static Player Play(string id)
        {
            // The order matters: boot first, then "play" to enter the world and create
            // Player.m_localPlayer, then set the race on that player, then wait 1.1 s so the
            // race's effects are in place before any scenario checks them.
            Example.Program.Boot();
            Example.Program.Run("play");
            World.SetRace(Player.m_localPlayer, id);
            Example.Program.Run("wait 1.1");
            return Player.m_localPlayer;
        }

        /// <summary>What pressing the power key prints.</summary>
        private static string Key()
        {
            // R is the power key; Fresh.Output captures everything printed while the key is
            // handled, so scenarios can match the power's messages.
            return Fresh.Output(() => Example.Program.Run("key R"));
        }

        private static T Spawn<T>(string name, float x) where T : Component
        {
            // The prefab is placed x metres along the world x axis from the player, so x is the
            // distance that the range checks in the scenarios depend on.
            return Object.Instantiate(ZNetScene.instance.GetPrefab(name), Player.m_localPlayer.transform.position + new Vector3(x, 0f, 0f), Quaternion.identity).GetComponent<T>();
        }

        private static SE_Stats Effect(Player p, string name)
        {
            // The plugin's effects are named "RotR_" plus the given name and found by the stable
            // hash of that name. A missing effect comes back as null, which the asserts use for
            // "effect is gone".
            return (SE_Stats)p.GetSEMan().GetStatusEffect(("RotR_" + name).GetStableHashCode());
        }

        public static void GlacierSkinOnTheKey()
        {
            Player p = Play("frostborn");
            // Before the first use, the PowerReady marker effect shows that the power is
            // available.
            Assert.NotNull(Effect(p, "PowerReady"));
            string used = null;
            // The handler records the name of the power that the key actually fired, so the next
            // assert checks which power ran and not just that something ran.
            TalentHooks.PowerUsed += (power, at) => used = power;
            float armor = p.GetBodyArmor();
            Key();
            Assert.Equal("GlacierSkin", used);
            Assert.Equal(armor + 30f, p.GetBodyArmor());
            Assert.Equal(HitData.DamageModifier.Resistant, p.GetDamageModifiers().GetModifier(HitData.DamageType.Pierce));
            Assert.Equal(-0.05f, Effect(p, "GlacierSkin").m_speedModifier);
            Assert.Contains(Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None), ps => ps.gameObject.name == "RotR PowerFx");
            // The ready time is stored as text in custom data, in network-time seconds: now + 600
            // for the 600 s cooldown, compared to one decimal place.
            Assert.Equal(ZNet.instance.GetTimeSeconds() + 600d, double.Parse(p.m_customData["RotR.PowerReadyAt"]), 1);
            Assert.Null(Effect(p, "PowerReady"));
            Assert.Equal(600f, Effect(p, "Recharge").m_ttl);
            // Pressing again during the cooldown prints the time left as minutes and seconds, so
            // 600 s reads 10:00.
            Assert.Contains("Glacier Skin is ready in 10:00", Key());

            // Near a fire it melts three times as fast.
            new GameObject("Fire").AddComponent<EffectArea>().m_type = EffectArea.Type.Fire;
            // The check is a range, not an exact value, because three seconds next to the fire
            // take three times as much off Glacier Skin's remaining time.
            Example.Program.Run("wait 3");
            Assert.InRange(Effect(p, "GlacierSkin").GetRemaningTime(), 14f, 18f);

            // A talent that cuts the cooldown by 99% leaves 6 s; the ready mark comes back after them.
            TalentHooks.Value = key => key == "power.cooldown" ? 0.99f : 0f;
            // With the talent at 0.99 the Recharge becomes 600 × (1 − 0.99) = 6 s, checked to two
            // decimals.
            Key();
            Assert.Equal(6f, Effect(p, "Recharge").m_ttl, 2);
            // Seven seconds cover the 6 s recharge, so by then Recharge must be gone and the
            // PowerReady marker back.
            Example.Program.Run("wait 7");
            Assert.Null(Effect(p, "Recharge"));
            Assert.NotNull(Effect(p, "PowerReady"));

            // The boss credit RPC is registered with the power effects one.
            Assert.Contains("Boss defeated", Fresh.Output(() => ZRoutedRpc.instance.InvokeRoutedRPC(0L, "RotR_BossDown", "Eikthyr", p.transform.position)));
        }

        public static void CinderBurst()
        {
            Player p = Play("ashkin");
            // near at 3 m must be inside the burst and far at 20 m outside it.
            Character near = Spawn<Character>("Wolf", 3f), far = Spawn<Character>("Wolf", 20f);
            // With Chain Burst, a wolf that the burn kills sets off a fire that reaches one out of the burst's range.
            Character dying = Spawn<Character>("Wolf", 7f), beside = Spawn<Character>("Wolf", 9.5f);
            // With 2 health left, the wolf at 7 m dies to the burn, which is what sets off the
            // chain fire.
            dying.SetHealth(2f);
            TalentHooks.Value = key => key == "cinder.chain" ? 1f : 0f;
            // "2 hit" counts near (3 m) and dying (7 m). beside at 9.5 m and far at 20 m are
            // outside the burst, so the burst reaches more than 7 m but less than 9.5 m.
            Assert.Contains("Cinder Burst (2 hit)", Key());
            Assert.True(near.IsStaggering());
            Assert.False(far.IsStaggering());
            Assert.NotNull(Effect(p, "CinderGlow"));
            Example.Program.Run("wait 10.5");
            // far keeps 80, the full health the check assumes, so near must have lost at least 26
            // over the 10.5 s of burning.
            Assert.True(near.GetHealth() <= 80f - 1f - 25f, "burnt to " + near.GetHealth());
            Assert.Equal(80f, far.GetHealth());
            Assert.True(beside.GetHealth() < 80f, "the chain fire left it at " + beside.GetHealth());
        }

        public static void Beastcall()
        {
            Player p = Play("wildwood");
            // With no beast in range the call only prints a message and writes no ready time, so
            // an empty call starts no cooldown.
            Assert.Contains("No beast answers your call.", Key());
            Assert.False(p.m_customData.ContainsKey("RotR.PowerReadyAt"));

            // The boar at 3 m is the only creature that can answer. The boar at 30 m is out of
            // range and joins the list of creatures that must stay wild.
            Character boar = Spawn<Character>("Boar", 3f), farBoar = Spawn<Character>("Boar", 30f);
            // The undead never answer, nor the excluded trolls, nor a wolf without the talents' beast tier.
            Character[] others = { Spawn<Character>("Skeleton", 3f), Spawn<Character>("Troll", 3f), Spawn<Character>("Wolf", 3f), farBoar };
            // Exactly one beast is counted, so the skeleton, troll, wolf and far boar were all
            // passed over.
            Assert.Contains("Beastcall: 1 beast at your side", Key());
            Assert.True(boar.IsTamed());
            Assert.Equal(p.gameObject, boar.GetComponent<MonsterAI>().GetFollowTarget());
            Assert.All(others, c => Assert.False(c.IsTamed()));
            Assert.True(p.m_customData.ContainsKey("RotR.PowerReadyAt"));

            // After 61 s the taming has run out: the boar is wild again and no longer follows the
            // player.
            Example.Program.Run("wait 61");
            Assert.False(boar.IsTamed());
            Assert.Null(boar.GetComponent<MonsterAI>().GetFollowTarget());
        }

        public static void RuneSight()
        {
            Player p = Play("runeblood");
            // The two points sit 280 m and 340 m from the player, so the revealed radius must lie
            // between them.
            Vector3 inside = p.transform.position + new Vector3(280f, 0f, 0f), outside = p.transform.position + new Vector3(340f, 0f, 0f);
            Assert.False(Minimap.instance.IsExplored(inside));
            Key();
            Assert.True(Minimap.instance.IsExplored(inside));
            Assert.False(Minimap.instance.IsExplored(outside));
            // The force field appears within a second of the cast and is gone about ten seconds
            // later.
            Example.Program.Run("wait 1");
            Assert.Single(Object.FindObjectsByType<ParticleSystemForceField>(FindObjectsSortMode.None));
            Example.Program.Run("wait 10");
            Assert.Empty(Object.FindObjectsByType<ParticleSystemForceField>(FindObjectsSortMode.None));
        }

        public static void Hearthsong()
        {
            Player p = Play("hearthfolk");
            // near is created at the world origin; far is moved 30 m out along x so it stays
            // outside the song's range.
            Player near = new GameObject("Near").AddComponent<Player>(), far = new GameObject("Far").AddComponent<Player>();
            far.transform.position = new Vector3(30f, 0f, 0f);
            foreach (Player pl in new[] { p, near, far })
            {
                // All three start at 1 health, so every heal shows up in full and far measures
                // natural regeneration alone.
                pl.SetHealth(1f);
            }
            // The registered effect, which the others get on their own clients, heals before any cast sets it.
            Assert.Equal(25f, ((SE_Stats)ObjectDB.instance.GetStatusEffect("RotR_Hearthsong".GetStableHashCode())).m_healthOverTime);
            // "2 healed" means the caster and near, not far. Each goes from 1 to 13.5 health at
            // once.
            Assert.Contains("Hearthsong (2 healed)", Key());
            Assert.Equal(13.5f, p.GetHealth(), 1);
            Assert.Equal(13.5f, near.GetHealth(), 1);
            // Then 5 HP a second (12.5 + 10 after two) on top of the natural regen that the one out of range gets too.
            Example.Program.Run("wait 2.05");
            Assert.InRange(p.GetHealth() - far.GetHealth(), 22f, 23f);
            Assert.InRange(near.GetHealth() - far.GetHealth(), 22f, 23f);
        }

        public static void BogveilDeepDelveAndBerserkir()
        {
            Player p = Play("mirewalkers");
            Key();
            SE_Stats veil = Effect(p, "Bogveil");
            // The three Bogveil stats are compared as one tuple: noise −0.8, stealth −0.7, 60 s
            // duration.
            Assert.Equal((-0.8f, -0.7f, 60f), (veil.m_noiseModifier, veil.m_stealthModifier, veil.m_ttl));

            World.SetRace(p, "dwegir");
            // ResetPower is reached by reflection through its name and clears the cooldown left by
            // Bogveil, so the next R press casts Deep Delve instead of printing the wait.
            AccessTools.Method("OriginalRaces.Effects:ResetPower").Invoke(null, new object[] { p });
            float carry = p.GetMaxCarryWeight();
            Key();
            HitData hit = new HitData();
            hit.m_damage.m_pickaxe = 20f;
            // ModifyAttack applies the player's status effects to a pickaxe hit: 20 becomes 30, a
            // 50% bonus.
            p.GetSEMan().ModifyAttack(Skills.SkillType.Pickaxes, ref hit);
            Assert.Equal(30f, hit.m_damage.m_pickaxe);
            Assert.Equal(carry + 100f, p.GetMaxCarryWeight());
            Assert.Equal(180f, Effect(p, "DeepDelve").m_ttl);

            World.SetRace(p, "berserkir");
            // Berserkir Rage has no key trigger, so R only explains that the rage comes by itself.
            Assert.Contains("Berserkir Rage comes by itself", Key());
        }

        public static void NoHolster()
        {
            Player p = Play("frostborn");
            // The sword is equipped before R is pressed, so any holstering by the key would show
            // up on m_equipped.
            ItemDrop.ItemData sword = ObjectDB.instance.GetItemPrefab("SwordBronze").GetComponent<ItemDrop>().m_itemData.Clone();
            p.GetInventory().AddItem(sword);
            p.EquipItem(sword);
            Key();
            // With a race, R fires the power and leaves the weapon in hand.
            Assert.True(sword.m_equipped);

            // With the race cleared, R falls back to its usual action, which unequips the sword.
            World.SetRace(p, null);
            Key();
            Assert.False(sword.m_equipped);
        }
    }
}
