/*
 * Runs end-to-end checks of the talent effects for the wildwood, hearthfolk and frostborn races.
 * Each xUnit fact hands scenario methods to Fresh.Run by name. Every scenario starts with Enter,
 * which boots the plugins, sets the race and raises the talent level, and then buys nodes by id
 * through World.Learn. The scenarios spawn prefabs, run frames or console commands, and check
 * yields, damage, weights and timers. They read plugin internals through the reflection helpers
 * Progress and Node, and check talents with a random part against ranges rather than exact counts.
 */
using System.Collections;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static Tests.World;

namespace Tests
{
    public class J_HearthTalentsTests
    {
        [Fact]
        public void T5_hunting_lodge_and_homestead_yields()
        {
            Fresh.Run(typeof(J_HearthTalentsTests), nameof(Lodge));
            Fresh.Run(typeof(J_HearthTalentsTests), nameof(Homestead));
        }

        [Fact]
        public void T6_wood_forage_field_road_and_frost_string()
        {
            Fresh.Run(typeof(J_HearthTalentsTests), nameof(Wood));
            Fresh.Run(typeof(J_HearthTalentsTests), nameof(Forage));
            Fresh.Run(typeof(J_HearthTalentsTests), nameof(Field));
            Fresh.Run(typeof(J_HearthTalentsTests), nameof(FrostString));
        }

        /// <summary>Boots both plugins and enters the world as <paramref name="race"/> at level 40.</summary>
        private static Player Enter(string race)
        {
            Example.Program.Boot();
            GameHost.Play("Viking");
            // The world's ZNetScene wakes with it, before the first frame: the Hunting Lodge is built then.
            Assert.NotEmpty(Traverse.Create(AccessTools.TypeByName("RentaZa.Professions")).Field("Lodge").Field("Nodes").GetValue<IList>());
            // One frame after the check gives Player.m_localPlayer a value before it is read.
            Example.Program.Frames(1);
            Player p = Player.m_localPlayer;
            // The race is stored in the player's custom data under RotR.Race, and two frames pass
            // before the level is raised.
            p.m_customData["RotR.Race"] = race;
            Example.Program.Frames(2);
            Example.Program.Run("console talentlevel 40");
            return p;
        }

        /// <summary>
        /// Calls a static method of RentaZa.Progress by name and returns the boxed result, which
        /// callers cast, for example to bool for Learn.
        /// </summary>
        private static object Progress(string method, params object[] args)
        {
            return AccessTools.Method(AccessTools.TypeByName("RentaZa.Progress"), method).Invoke(null, args);
        }

        /// <summary>
        /// Returns the node object itself from Talents.ById, which is the form the Progress methods
        /// take as their argument.
        /// </summary>
        private static object Node(string id)
        {
            return ((IDictionary)AccessTools.Field(AccessTools.TypeByName("RentaZa.Talents"), "ById").GetValue(null))[id];
        }

        /// <summary>
        /// Spawns the prefab at a world position with no rotation and returns its component of type
        /// T, which is null if the prefab lacks one.
        /// </summary>
        private static T Place<T>(string prefab, Vector3 at) where T : Component
        {
            return Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<T>();
        }

        /// <summary>How many of the item lie loose in the world.</summary>
        private static int Loose(string prefab)
        {
            // Matching on the name prefix lets Unity's "(Clone)" suffix on spawned drops through,
            // and stacks are summed, so one drop of 3 counts as 3.
            return Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Where(d => d.name.StartsWith(prefab)).Sum(d => d.m_itemData.m_stack);
        }

        /// <summary>
        /// All other damage types stay zero, and the attacker is set so that talents that depend on
        /// who hits whom see both sides.
        /// </summary>
        private static HitData Hit(Character attacker, float chop = 0f, float pierce = 0f)
        {
            HitData hit = new HitData();
            hit.m_damage.m_chop = chop;
            hit.m_damage.m_pierce = pierce;
            hit.SetAttacker(attacker);
            return hit;
        }

        public static void Lodge()
        {
            Player p = Enter("wildwood");
            // Four troll trophies are handed over and a frame is run while output is captured, so
            // the discovery message is caught.
            string said = Fresh.Output(() => { Give(p, "TrophyTroll", 4); Example.Program.Frames(1); });
            Assert.Contains("Hunting Lodge: Troll discovered", said);
            Example.Program.Run("key K");
            Example.Program.Run("click Hunting Lodge");
            Assert.Contains(Engine.Drawn, d => d.Text == "Black Forest   <color=#9e958a>1 / 3 found</color>");
            // Each of the four ranks of the troll node uses up one trophy, which is why none are
            // left afterwards.
            Learn("wildwood.hunt.TrophyTroll", "wildwood.hunt.TrophyTroll", "wildwood.hunt.TrophyTroll", "wildwood.hunt.TrophyTroll");
            Assert.Equal(0, p.GetInventory().CountItems("$item_trophytroll"));
            // Without a wolf trophy the wolf node cannot be learned, and WhyNot returns the reason
            // text for it.
            Assert.False((bool)Progress("Learn", Node("wildwood.hunt.TrophyWolf")));
            Assert.Equal("Bring a Wolf trophy to sacrifice", Progress("WhyNot", Node("wildwood.hunt.TrophyWolf")));
            ((BepInEx.Configuration.ConfigEntry<float>)AccessTools.Field(typeof(RentaZa.Plugin), "CritChance").GetValue(null)).Value = 0f;
            Humanoid troll = Place<Humanoid>("Troll", new Vector3(20f, 0f, 0f));
            Humanoid shaman = Place<Humanoid>("Greydwarf_Shaman", new Vector3(25f, 0f, 0f));
            // Each creature hits a fully healed player with the same 20 pierce, so both losses
            // pass through the same defences and only the attacker differs.
            float[] taken = new[] { troll, shaman }.Select(c =>
            {
                p.SetHealth(p.GetMaxHealth());
                p.Damage(Hit(c, pierce: 20f));
                return p.GetMaxHealth() - p.GetHealth();
            }).ToArray();
            // The troll's hit must cost 95% of the shaman's. For example, if the shaman's hit took
            // 20, the troll's took 19.
            Assert.Equal(0.95f, taken[0] / taken[1], 3);
            troll.Damage(Hit(p, pierce: 10f));
            shaman.Damage(Hit(p, pierce: 10f));
            // The player hits both with 10 pierce, and the troll must lose exactly 5 more health
            // than the shaman.
            Assert.Equal(5f, (troll.GetMaxHealth() - troll.GetHealth()) - (shaman.GetMaxHealth() - shaman.GetHealth()), 3);
            // Three more trolls die outright to a 10000-pierce hit, so their drops lie loose to be
            // counted.
            for (int i = 0; i < 3; i++)
            {
                Place<Humanoid>("Troll", new Vector3(30f + 5f * i, 0f, 0f)).Damage(Hit(p, pierce: 10000f));
            }
            // Rank 3: each hide drop of 1 or 2 gains one; rank 4: the trophy's 50% becomes certain.
            Assert.InRange(Loose("TrollHide"), 6, 9);
            // Three trolls at 2 or 3 hides each give the 6 to 9 above, and a certain trophy gives
            // exactly one per troll.
            Assert.Equal(3, Loose("TrophyTroll"));
        }

        public static void Homestead()
        {
            Player p = Enter("hearthfolk");
            // Beehive Mastery is listed twice to reach rank 2, and the other nodes take one rank
            // each.
            Learn("hearthfolk.off.SeedYield", "hearthfolk.def.BeehiveMastery", "hearthfolk.def.BeehiveMastery", "hearthfolk.def.CookingCombat", "hearthfolk.def.MeadMastery");
            // With Seed Yield, one carrot seed pickable must leave 2 seeds on the ground.
            Assert.True(Place<Pickable>("Pickable_SeedCarrot", new Vector3(20f, 0f, 0f)).Interact(p, false, false));
            Assert.Equal(2, Loose("CarrotSeeds"));
            Beehive[] hives = Enumerable.Range(0, 5).Select(i => Place<Beehive>("piece_beehive", new Vector3(30f + 5f * i, 0f, 0f))).ToArray();
            foreach (Beehive hive in hives)
            {
                // A tiny time per unit lets the hives fill during the 60 frames waited next.
                hive.m_secPerUnit = 0.1f;
            }
            Example.Program.Frames(60);
            // 4 jars each, and each a 30% chance of one more.
            Assert.All(hives, hive => Assert.True(hive.Interact(p, false, false)));
            // Five hives at 4 jars make 20, so the floor of 21 needs at least one bonus jar, and
            // the ceiling of 40 allows up to one extra per jar.
            Assert.InRange(Loose("Honey"), 21, 40);
            Fermenter fermenter = Place<Fermenter>("fermenter", new Vector3(60f, 0f, 0f));
            // A duration of 1 lets the batch finish within the 90 frames waited below, after which
            // Interact must succeed.
            fermenter.m_fermentationDuration = 1f;
            // Give returns the item it put in the inventory, and UseItem loads that item into the
            // fermenter.
            Assert.True(fermenter.UseItem(p, Give(p, "MeadBaseHealthMinor")));
            Example.Program.Frames(90);
            Assert.True(fermenter.Interact(p, false, false));
            // Six meads come from the batch and Mead Mastery adds the seventh.
            Assert.Equal(6 + 1, Loose("MeadHealthMinor"));
        }

        public static void Wood()
        {
            Player p = Enter("hearthfolk");
            Learn("hearthfolk.off.Woodcutting", "hearthfolk.support.LightLogs", "hearthfolk.support.Hauler", "hearthfolk.support.Timberfall",
                "hearthfolk.support.SeedSaver", "hearthfolk.support.SafeFelling");
            // The equipped bronze axe is the 2 in the inventory weight checked later.
            p.EquipItem(Give(p, "AxeBronze"));
            // The oak stands one metre ahead so every swing reaches it, and its health is raised
            // so three swings cannot fell it.
            TreeBase oak = Place<TreeBase>("Oak1", p.transform.position + p.transform.forward);
            oak.m_health = 1000f;
            for (int swing = 0; swing < 3; swing++)
            {
                // The 15 frames between swings let each attack finish, so the next one counts as
                // the following hit of the combo.
                Assert.True(p.StartAttack(null, false));
                Example.Program.Frames(15);
            }
            // 40 chop +5 (Woodcutting) twice, then twice that on the third swing of the combo (Timberfall).
            Assert.Equal(1000f - 45f - 45f - 90f, oak.m_health);
            for (int i = 0; i < 6; i++)
            {
                // One 200-chop hit from the player fells each beech, and the six are 10 m apart.
                Place<TreeBase>("Beech1", new Vector3(40f + 10f * i, 0f, 0f)).Damage(Hit(p, chop: 200f));
            }
            // Each felled beech drops its 5 wood and 5 more; about half drop a seed.
            Assert.Equal(60, Loose("Wood"));
            Assert.InRange(Loose("BeechSeeds"), 1, 5);
            // Thirty wood is over the 20-wood mark for Woodcutting's carry bonus, and 70 frames
            // pass before weight and carry are read.
            Give(p, "Wood", 30);
            Example.Program.Frames(70);
            // Light Logs: wood weighs 10% less; Hauler: +15 carry beside Woodcutting's +20 with 20 or more wood.
            Assert.Equal(2f + 30 * 2f * 0.9f, p.GetInventory().GetTotalWeight(), 3);
            // The weight above is 2 for the axe plus 30 × 2 × 0.9 = 54 for the wood, 56 in all.
            // Carry is 300 + 20 + 15 = 335.
            Assert.Equal(300f + 20f + 15f, p.GetMaxCarryWeight());
            // A hit of type Tree with 10 blunt must leave health unchanged under Safe Felling.
            HitData fall = new HitData { m_hitType = HitData.HitType.Tree };
            fall.m_damage.m_blunt = 10f;
            float health = p.GetHealth();
            p.Damage(fall);
            Assert.Equal(health, p.GetHealth());
        }

        private static int Sparkles()
        {
            // Counts the live particle systems named "Telverel BushSense", the marker Bush Sense
            // shows on a bush.
            return Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None).Count(ps => ps.gameObject.name == "Telverel BushSense");
        }

        public static void Forage()
        {
            Player p = Enter("hearthfolk");
            Learn("hearthfolk.support.CloudberryHunter", "hearthfolk.support.BushSense", "hearthfolk.support.Plenty", "hearthfolk.support.FreshPick");
            // With Cloudberry Hunter, one cloudberry bush must give 2 or 3 berries.
            Assert.True(Place<Pickable>("CloudberryBush", new Vector3(20f, 0f, 0f)).Interact(p, false, false));
            Assert.InRange(Loose("Cloudberry"), 2, 3);
            // Bush Sense: only the bush within 30 m sparkles, until it is picked.
            Pickable near = Place<Pickable>("RaspberryBush", new Vector3(10f, 0f, 10f));
            // This bush is 50 m from the origin, while the near one is about 14 m away, so only
            // the near one is in range.
            Place<Pickable>("RaspberryBush", new Vector3(40f, 0f, 30f));
            Example.Program.Frames(1);
            Assert.Equal(1, Sparkles());
            near.Interact(p, false, false);
            // Waiting 2.5 s after the pick gives the marker time to go.
            Example.Program.Run("wait 2.5");
            Assert.Equal(0, Sparkles());
            // Bountiful Harvest with Plenty: a 35% chance that picking one thistle picks its neighbour too.
            Pickable[] neighbours = Enumerable.Range(0, 20).Select(i => Place<Pickable>("Pickable_Thistle", new Vector3(-21f - 10f * i, 0f, 0f))).ToArray();
            // The thistles stand 10 m apart from x = −21. Each one gets a partner 1 m to its
            // right, which is the one picked, so pairs cannot reach one another.
            foreach (Pickable next in neighbours)
            {
                Place<Pickable>("Pickable_Thistle", next.transform.position + new Vector3(1f, 0f, 0f)).Interact(p, false, false);
            }
            // At 35% per pick over 20 pairs, the range fails only if none or all neighbours go.
            // None has about a 0.65^20 ≈ 0.02% chance.
            Assert.InRange(neighbours.Count(n => !n.CanBePicked()), 1, 19);
            // Fresh Pick: a berry eaten wears off 10% more slowly.
            Assert.True(p.EatFood(Give(p, "Raspberry")));
            Example.Program.Run("wait 10");
            // m_foods is private, and its first entry is the raspberry just eaten.
            IList foods = (IList)AccessTools.Field(typeof(Player), "m_foods").GetValue(p);
            // Ten seconds at 1/1.1 per second take 9.09 off the timer, so 600 becomes about 590.9,
            // written as 600 − 10 + 10·0.1/1.1.
            Assert.Equal(600f - 10f + 10f * 0.1f / 1.1f, ((Player.Food)foods[0]).m_time, 1);
        }

        public static void Field()
        {
            Player p = Enter("hearthfolk");
            Learn("hearthfolk.support.GreenThumb", "hearthfolk.support.GoodSpacing", "hearthfolk.support.SowtheRow", "hearthfolk.support.LightTools",
                "hearthfolk.support.PavedPaths");
            // Meadow ground under the player, its cell painted as a paved road.
            GameObject ground = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
            // The block is 0.2 thick and centred at y = −0.1, so its top lies at y = 0 under the
            // player.
            ground.transform.position = new Vector3(0f, -0.1f, 0f);
            ground.AddComponent<Collider>().size = new Vector3(64f, 0.2f, 64f);
            Heightmap hm = ground.AddComponent<Heightmap>();
            hm.m_paintMask = new Texture2D(64, 64);
            // Pixel (32, 32) is the centre cell of the 64×64 mask, and its blue channel marks that
            // cell as paved.
            hm.m_paintMask.SetPixel(32, 32, new Color(0f, 0f, 1f));
            Example.Program.Frames(70);
            SE_Stats talents = (SE_Stats)p.GetSEMan().GetStatusEffects().First(se => se.name == "EST_Talents");
            // The on-road speed modifier is kept before the player moves to (5, 0, 5), off the
            // painted cell. Another 70 frames then pass before the modifier is read again.
            float onRoad = talents.m_speedModifier;
            p.transform.position = new Vector3(5f, 0f, 5f);
            Example.Program.Frames(70);
            // Paved Paths must be worth exactly 0.05 speed on the road cell.
            Assert.Equal(0.05f, onRoad - talents.m_speedModifier, 3);
            // The cultivator with beech seeds: one click sows a row of 3, then the spot is taken.
            p.EquipItem(Give(p, "Cultivator"));
            Give(p, "BeechSeeds", 10);
            // The piece table and selected piece are set directly, so the mouse clicks below try
            // to place the sapling.
            AccessTools.Field(typeof(Player), "m_buildPieces").SetValue(p, new GameObject("Cultivator pieces").AddComponent<PieceTable>());
            AccessTools.Field(typeof(Player), "m_selectedPiece").SetValue(p, ZNetScene.instance.GetPrefab("Beech_Sapling").GetComponent<Piece>());
            Example.Program.Frames(1);
            float stamina = p.GetStamina();
            Example.Program.Run("key Mouse0");
            Example.Program.Run("key Mouse0");
            // Only plants whose creator is this player are counted.
            Plant[] sown = Object.FindObjectsByType<Plant>(FindObjectsSortMode.None).Where(pl => pl.GetComponent<Piece>().GetCreator() == p.GetPlayerID()).ToArray();
            Assert.Equal(3, sown.Length);
            // Ten seeds minus one for each of the three plants sown leaves 7.
            Assert.Equal(7, p.GetInventory().CountItems("$item_beechseeds"));
            // Light Tools: 10 stamina a seed, 10% less.
            Assert.Equal(3 * 9f, stamina - p.GetStamina(), 3);
            // Green Thumb: 5% less grow time than the same plant sown by nobody.
            Plant wild = Place<Plant>("Beech_Sapling", sown[0].transform.position);
            // GetGrowTime is private and is invoked by reflection on both plants. The wild sapling
            // sits on the same spot with no creator, so only ownership differs.
            var grow = AccessTools.Method(typeof(Plant), "GetGrowTime");
            Assert.Equal(0.95f, (float)grow.Invoke(sown[0], null) / (float)grow.Invoke(wild, null), 3);
        }

        public static void FrostString()
        {
            Player p = Enter("frostborn");
            Learn("frostborn.def.QuickReload", "frostborn.def.KeptLoaded");
            ItemDrop.ItemData crossbow = Give(p, "CrossbowArbalest");
            p.EquipItem(crossbow);
            // Quick Reload divides the arbalest's 3.2 s load by 1.08, which is about 2.963 s.
            Assert.Equal(3.2f / 1.08f, crossbow.GetWeaponLoadingTime(), 3);
            // The private SetWeaponLoaded marks the crossbow as loaded without a reload.
            AccessTools.Method(typeof(Player), "SetWeaponLoaded").Invoke(p, new object[] { crossbow });
            p.UnequipItem(crossbow);
            p.EquipItem(crossbow);
            // Kept Loaded: after the crossbow is unequipped and equipped again, the same item must
            // still be recorded as loaded.
            Assert.Same(crossbow, AccessTools.Field(typeof(Player), "m_weaponLoaded").GetValue(p));
        }
    }
}
