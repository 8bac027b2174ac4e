/*
 * Checks crafting, smithing and smaller talent effects for several races by passing scenario
 * methods to Fresh.Run by name. Each scenario calls Play to boot, enter the world, set a race and
 * reach level 50. It then uses this class's Learn, which buys the node in an active tree that
 * grants a given effect key, so scenarios ask for effects rather than node ids. Craft drives
 * InventoryGui's private crafting path, StandAt sets the current station, and Recipes lists what
 * can be made. Results are read from inventories, durability, log text and item stats, and random
 * effects are retried or checked against ranges.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static Tests.World;
using Program = Example.Program;

namespace Tests
{
    public class K_CraftingTests
    {
        [Fact]
        public void T7_crafting()
        {
            Fresh.Run(typeof(K_CraftingTests), nameof(Pantry));
            Fresh.Run(typeof(K_CraftingTests), nameof(Smithing));
            Fresh.Run(typeof(K_CraftingTests), nameof(RaceCrafts));
        }

        [Fact]
        public void T8_smaller_features()
        {
            Fresh.Run(typeof(K_CraftingTests), nameof(Fang));
            Fresh.Run(typeof(K_CraftingTests), nameof(PotionsAndChests));
            Fresh.Run(typeof(K_CraftingTests), nameof(DurabilityRefund));
            Fresh.Run(typeof(K_CraftingTests), nameof(Pickup));
        }

        // A character of the race at level 50, so it has points to spend.
        private static Player Play(string race)
        {
            Program.Boot();
            Program.Run("play");
            Player p = Player.m_localPlayer;
            SetRace(p, race);
            // The level is raised after the race is set, giving points for the multi-rank Learn
            // calls.
            Program.Run("console talentlevel 50");
            Program.Frames(1);
            return p;
        }

        /// <summary>
        /// Resolved once when the class loads, and Learn uses it for both Rank and Apply.
        /// </summary>
        private static readonly Type Progress = AccessTools.TypeByName("RentaZa.Progress");

        // Learns the active node that gives the key up to the rank, as the talent screen does, then applies it.
        private static void Learn(string key, int ranks = 1)
        {
            // Only nodes in an active tree count, so the same key in another race's tree is
            // skipped. The first match wins, and First throws if nothing matches.
            object node = ((IDictionary)AccessTools.Field(AccessTools.TypeByName("RentaZa.Talents"), "ById").GetValue(null)).Values.Cast<object>()
                .First(n => (bool)AccessTools.Method("RentaZa.Talents:Active").Invoke(null, new[] { Traverse.Create(n).Field("Tree").GetValue() })
                    && Traverse.Create(n).Field<List<KeyValuePair<string, float>>>("Keys").Value.Any(k => k.Key == key));
            // Learning repeats until Rank reaches the target, so a node already at rank 2 that is
            // asked for 3 takes one more learn.
            while ((int)AccessTools.Method(Progress, "Rank").Invoke(null, new[] { node }) < ranks)
            {
                World.Learn(node);
            }
            // Apply runs once, after all the ranks are bought.
            AccessTools.Method(Progress, "Apply").Invoke(null, null);
        }

        private static GameObject Place(string prefab, Player p, float metres)
        {
            // The offset is along world +z, not the player's facing, so a greater distance always
            // means a greater z. Smithing relies on this to sort smelter drops.
            return UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), p.transform.position + Vector3.forward * metres, Quaternion.identity);
        }

        private static void StandAt(Player p, string station)
        {
            // Sets the private m_currentStation to the prefab's own CraftingStation, so no station
            // has to be built.
            Traverse.Create(p).Field("m_currentStation").SetValue(ZNetScene.instance.GetPrefab(station).GetComponent<CraftingStation>());
        }

        private static ItemDrop.ItemData Craft(Player p, string recipe, ItemDrop.ItemData upgrade = null)
        {
            Traverse gui = Traverse.Create(InventoryGui.instance);
            // The recipe is found by the name "Recipe_" plus the given text. Without an upgrade
            // item, the last inventory item is returned as the newly made one.
            gui.Field("m_craftRecipe").SetValue(ObjectDB.instance.m_recipes.Find(r => r.name == "Recipe_" + recipe));
            gui.Field("m_craftUpgradeItem").SetValue(upgrade);
            gui.Method("DoCrafting", p).GetValue();
            return upgrade ?? p.GetInventory().GetAllItems().Last();
        }

        private static List<string> Recipes(Player p)
        {
            List<Recipe> list = new List<Recipe>();
            // GetAvailableRecipes fills the list passed by ref, and only the names are kept.
            p.GetAvailableRecipes(ref list);
            return list.Select(r => r.name).ToList();
        }

        public static void Pantry()
        {
            Player p = Play("hearthfolk");
            Inventory chest = Place("piece_chest_wood", p, 10f).GetComponent<Container>().GetInventory();
            // The chest holds 10 wood and the player 2, so the club can be made only if the
            // chest's wood counts.
            chest.AddItem(ZNetScene.instance.GetPrefab("Wood"), 10);
            Give(p, "Wood", 2);
            InventoryGui.instance.Show(null);
            // Reads InventoryGui's private list, which pairs each recipe with whether it can be
            // made right now.
            Func<bool> craftable = () => Traverse.Create(InventoryGui.instance).Field<List<KeyValuePair<Recipe, bool>>>("m_availableRecipes").Value
                .First(r => r.Key.name == "Recipe_Club").Value;
            // without the talent the chest's wood does not count
            Program.Frames(2);
            Assert.False(craftable());
            // Crafting without enough wood must change nothing, so the player's 2 wood stay.
            Craft(p, "Club");
            Assert.Equal(2, p.GetInventory().CountItems("$item_wood"));
            Learn("craft.storage");
            Program.Frames(1);
            Assert.True(craftable());
            string log = Fresh.Output(() => Craft(p, "Club"));
            // The player's 2 wood plus 4 from the chest pay for the club, leaving 0 wood on the
            // player and 6 in the chest.
            Assert.Contains("Took 4 items from your chests", log);
            Assert.Equal("$item_club", p.GetInventory().GetAllItems().Last().m_shared.m_name);
            Assert.Equal(0, p.GetInventory().CountItems("$item_wood"));
            Assert.Equal(6, chest.CountItems("$item_wood"));
        }

        public static void Smithing()
        {
            Player p = Play("dwegir");
            StandAt(p, "forge");
            // Idol Smith opens after Bonemass
            Assert.DoesNotContain("Recipe_EST_Upgrader0Weapon", Recipes(p));
            // The global key counts Bonemass as beaten, which Idol Smith needs before its recipes
            // show.
            ZoneSystem.instance.m_globalKeys.Add("defeated_bonemass");
            Learn("idol.smith");
            Assert.Contains("Recipe_EST_Upgrader6Armor", Recipes(p));

            // Edge Smith and Plate Smith: what the character crafts; the race adds 15% durability
            Learn("dur.craftedWeapon");
            Learn("armor.plate", 2);
            Give(p, "Wood", 10);
            Give(p, "Bronze", 40);
            Give(p, "DeerHide", 2);
            Give(p, "LeatherScraps", 10);
            ItemDrop.ItemData sword = Craft(p, "SwordBronze");
            // The 100 base is multiplied by 1.15 for the race and 1.1 for Edge Smith, giving
            // 126.5.
            Assert.Equal(100f * 1.15f * 1.1f, sword.GetMaxDurability(), 3);
            // Plate Smith at rank 2 must add 1 armour to the helmet's 6.
            Assert.Equal(6f + 1f, Craft(p, "HelmetBronze").GetArmor(), 3);
            // A sword that is given rather than crafted keeps the base 100.
            Assert.Equal(100f, Give(p, "SwordBronze").GetMaxDurability());

            // upgrades cost 30% less; Thrifty Smith keeps one material now and then
            Learn("upgrade.weapon", 3);
            Learn("craft.thrifty", 3);
            int bronze = p.GetInventory().CountItems("$item_bronze");
            Give(p, "Upgrader1Weapon");
            string log = Fresh.Output(() => Craft(p, "SwordBronze", sword));
            Assert.Equal(2, sword.m_quality);
            // The upgrade must take 3 bronze, or one fewer when the Thrifty Smith line shows a
            // bronze was kept.
            Assert.Equal(bronze - 3 + (log.Contains("Thrifty Smith: kept 1 $item_bronze") ? 1 : 0), p.GetInventory().CountItems("$item_bronze"));
            // Clubs are crafted up to 20 times, until Thrifty Smith shows up at least once.
            for (int i = 0; i < 20 && !log.Contains("Thrifty Smith: kept 1"); i++)
            {
                log = Fresh.Output(() => Craft(p, "Club"));
            }
            Assert.Contains("Thrifty Smith: kept 1", log);

            // Master Weaponsmith: one first upgrade in four costs nothing (tried until one is free and the idol's roll works)
            ZoneSystem.instance.m_globalKeys.Add("defeated_gdking");
            Learn("cap.masterWeapon");
            Inventory inv = p.GetInventory();
            // Each try crafts a fresh sword and then upgrades it. Bronze is counted after the
            // sword is crafted, so a free upgrade leaves the count unchanged. Trying stops once
            // the log names Master Weaponsmith and the sword has reached quality 2.
            for (int i = 0; i < 40 && !(log.Contains("Master Weaponsmith") && sword.m_quality == 2); i++)
            {
                inv.RemoveItem(sword);
                Give(p, "Wood", 3);
                Give(p, "LeatherScraps", 3);
                Give(p, "Bronze", 12);
                sword = Craft(p, "SwordBronze");
                bronze = inv.CountItems("$item_bronze");
                Give(p, "Upgrader1Weapon");
                log = Fresh.Output(() => Craft(p, "SwordBronze", sword));
            }
            Assert.Contains("Master Weaponsmith: this first upgrade cost no materials", log);
            Assert.Equal(2, sword.m_quality);
            Assert.Equal(bronze, inv.CountItems("$item_bronze"));

            // Salvager: hover the item at the forge, press End, confirm
            Learn("salvage");
            ItemDrop.ItemData old = Give(p, "SwordBronze");
            int wood = inv.CountItems("$item_wood");
            bronze = inv.CountItems("$item_bronze");
            InventoryGui.instance.Show(null);
            Program.Frames(1);
            InventoryGrid grid = InventoryGui.instance.m_playerGrid;
            // The hovered element is set to the grid cell at the old sword's position, as if the
            // mouse rested on it.
            Traverse.Create(grid).Field("m_hoveredElement").SetValue(Traverse.Create(grid).Field<List<InventoryElement>>("m_elements").Value
                .First(e => e.m_pos.x == old.m_gridPos.x && e.m_pos.y == old.m_gridPos.y));
            log = Fresh.Output(() => Program.Run("key End"));
            Assert.Contains("Dismantle [item_swordbronze]?", log);
            // Pressing End only asks, so the sword stays until Return confirms.
            Assert.True(inv.ContainsItem(old));
            Program.Run("key Return");
            Assert.False(inv.ContainsItem(old));
            // Dismantling must give back 4 bronze and 1 wood.
            Assert.Equal(bronze + 4, inv.CountItems("$item_bronze"));
            Assert.Equal(wood + 1, inv.CountItems("$item_wood"));

            // Smelter's Luck: extra bars from a coal smelter near the player only
            Learn("smelt.extra", 3);
            foreach (float metres in new[] { 40f, 5f })
            {
                Smelter smelter = Place("smelter", p, metres).GetComponent<Smelter>();
                // The private Spawn releases 20 copper's worth of output from each smelter, the
                // far one at 40 m and the near one at 5 m.
                Traverse.Create(smelter).Method("Spawn", "CopperOre", 20).GetValue();
            }
            // Ordering by z puts the 5 m smelter's bars first, since Place offsets along +z.
            int[] bars = UnityEngine.Object.FindObjectsOfType<ItemDrop>().Where(d => d.m_itemData.m_shared.m_name == "$item_copper")
                .OrderBy(d => d.transform.position.z).Select(d => d.m_itemData.m_stack).ToArray();
            // The near smelter must give 22 to 30 bars from 20 ore, while the one out of range
            // gives exactly 20.
            Assert.InRange(bars[0], 22, 30);
            Assert.Equal(20, bars[1]);
        }

        public static void RaceCrafts()
        {
            Player p = Play("wildwood");
            Give(p, "Wood");
            Give(p, "BoneFragments");
            Give(p, "Feathers");
            Program.Frames(1);
            // Wood, bone fragments and feathers are on hand, so only the talent is lacking for the
            // arrow.
            Assert.DoesNotContain(Recipes(p), r => r.Contains("ArrowBone_EST"));
            Learn("craft.bonearrow");
            Assert.Contains(Recipes(p), r => r.Contains("ArrowBone_EST"));
            // between flint (22) and bronze (32); the fang has the silver sword's damage times the razor's share of bronze
            Assert.Equal(27f, ObjectDB.instance.GetItemPrefab("ArrowBone_EST").GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_pierce);
            // 27 is the midpoint of flint's 22 and bronze's 32, and the fang's slash is 75 × 20 /
            // 35 ≈ 42.857.
            Assert.Equal(75f * 20f / 35f, ObjectDB.instance.GetItemPrefab("KnifeObsidian_EST").GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_slash, 3);
            // the items they are made from stay as they were
            ItemDrop.ItemData flint = Give(p, "ArrowFlint");
            Assert.Equal("$item_arrowflint", flint.m_shared.m_name);
            Assert.Equal(22f, flint.m_shared.m_damages.m_pierce);
            // The chitin knife keeps its own name as well.
            Assert.Equal("$item_knifechitin", Give(p, "KnifeChitin").m_shared.m_name);
        }

        public static void Fang()
        {
            Player p = Play("mirewalkers");
            ItemDrop.ItemData fang = Give(p, "KnifeObsidian_EST");
            p.EquipItem(fang);
            Character troll = Place("Troll", p, 1f).GetComponent<Character>();
            // The attack must start with the troll 1 m ahead, and the bleed is checked right after
            // it.
            Assert.True(p.StartAttack(troll, false));
            float health = troll.GetHealth();
            Assert.True(troll.GetSEMan().HaveStatusEffect("EmbT_Bleeding".GetStableHashCode()));
            Program.Run("wait 4");
            // quality 1: 1 damage a second for 3 s
            Assert.Equal(health - 3f, troll.GetHealth(), 3);
            // Four seconds cover the whole 3 s bleed, so exactly 3 health is lost and the effect
            // is gone.
            Assert.False(troll.GetSEMan().HaveStatusEffect("EmbT_Bleeding".GetStableHashCode()));

            // a bleeding creature takes 15% more elemental damage
            p.StartAttack(troll, false);
            // A second attack starts a new bleed before the poison hit lands.
            health = troll.GetHealth();
            HitData hit = new HitData();
            hit.m_damage.m_poison = 20f;
            troll.Damage(hit);
            // 20 poison × 1.15 = 23.
            Assert.Equal(health - 23f, troll.GetHealth(), 3);

            // its upgrade to level 2 takes 6 obsidian and 2 silver, and no chitin knife
            Give(p, "Obsidian", 6);
            Give(p, "Silver", 2);
            Craft(p, "KnifeObsidian_EST", fang);
            Assert.Equal(2, fang.m_quality);
            Assert.Equal(0, p.GetInventory().CountItems("$item_obsidian") + p.GetInventory().CountItems("$item_silver"));
            // The upgrade keeps the same item object in the inventory.
            Assert.True(p.GetInventory().ContainsItem(fang));
        }

        public static void PotionsAndChests()
        {
            Player p = Play("mirewalkers");
            Learn("potion.duration", 2);
            p.ConsumeItem(p.GetInventory(), Give(p, "MeadHealthMinor"));
            SE_Stats mead = (SE_Stats)p.GetSEMan().GetStatusEffects().Last();
            // Two ranks of the duration node stretch the minor healing mead's 10 s to 15 s, read
            // from the newest status effect.
            Assert.Equal(1.5f * 10f, mead.m_ttl);
            // Mead Potency: 10% longer at the same rate, and 10% more on top
            p.GetSEMan().RemoveStatusEffect(mead);
            // Switching to hearthfolk makes Learn's active-tree search find Mead Potency.
            SetRace(p, "hearthfolk");
            Learn("mead.potency");
            p.ConsumeItem(p.GetInventory(), Give(p, "MeadHealthMinor"));
            mead = (SE_Stats)p.GetSEMan().GetStatusEffects().Last();
            // The mead must last 11 s and heal 50 × 1.1 × 1.1 = 60.5, compared as one tuple.
            Assert.Equal((1.1f * 10f, 50f * 1.1f * 1.1f), (mead.m_ttl, mead.m_healthOverTime));

            // Roomy Chests: a wood chest built with the talent has a sixth column, also when loaded again
            SetRace(p, "hearthfolk");
            Learn("chest.size");
            // The private PlacePiece builds the chest prefab one metre ahead, and the last
            // Container found is taken as that chest.
            Traverse.Create(p).Method("PlacePiece", ZNetScene.instance.GetPrefab("piece_chest_wood").GetComponent<Piece>(), Vector3.forward, Quaternion.identity, true, false).GetValue();
            Container chest = UnityEngine.Object.FindObjectsOfType<Container>().Last();
            Assert.Equal(6, chest.GetInventory().GetWidth());
            // The width field is set back to 5 before Load, so a width of 6 afterwards cannot come
            // from the field.
            chest.m_width = 5;
            Traverse.Create(chest).Method("Load").GetValue();
            Assert.Equal(6, chest.GetInventory().GetWidth());
        }

        public static void DurabilityRefund()
        {
            Player p = Play("dwegir");
            // The Elder key is set before the durability nodes are learned.
            ZoneSystem.instance.m_globalKeys.Add("defeated_gdking");
            Learn("dur.weapon", 3);
            Learn("dur.armor", 2);
            ItemDrop.ItemData axe = Give(p, "AxeBronze");
            ItemDrop.ItemData chest = Give(p, "ArmorBronzeChest");
            p.EquipItem(axe);
            p.EquipItem(chest);
            Assert.True(p.StartAttack(Place("Troll", p, 1f).GetComponent<Character>(), false));
            // One attack on a troll 1 m ahead must wear the axe by exactly 0.7.
            Assert.Equal(100f - 0.7f, axe.m_durability, 3);
            HitData hit = new HitData();
            hit.m_damage.m_blunt = 20f;
            // 20 blunt less the 8 the chest soaks leaves 12, and 12 × 0.5 × 0.8 = 4.8, so
            // durability ends at 95.2.
            p.Damage(hit);
            // the bronze chest soaks 8; a fifth of the wear on the 12 left comes back
            Assert.Equal(100f - 12f * 0.5f * 0.8f, chest.m_durability, 3);
            // a block wears the axe too
            p.SetBlocking(true);
            // A blockable hit with no damage, taken while blocking, must wear the axe another 0.7.
            p.Damage(new HitData { m_blockable = true });
            Assert.Equal(100f - 0.7f * 2f, axe.m_durability, 3);
        }

        public static void Pickup()
        {
            Player p = Play("hearthfolk");
            // Before the talent, the check must find nothing within 8 m.
            Assert.Contains("No items on the ground within 8 m.", Fresh.Output(() => Program.Run("console pickupcheck")));
            Learn("craft.storage");
            foreach (float metres in new[] { 3f, 6f })
            {
                // Stones are dropped 3 m and 6 m ahead, and the check reports them at 3.2 m and
                // 6.1 m.
                ItemDrop.DropItem(ZNetScene.instance.GetPrefab("Stone").GetComponent<ItemDrop>().m_itemData, 1, p.transform.position + Vector3.forward * metres, Quaternion.identity);
            }
            string log = Fresh.Output(() => Program.Run("console pickupcheck"));
            Assert.Contains("Pickup range 4.0 m (incl. +2 m Pantry Reach)", log);
            Assert.Contains("[item_stone] x1 at 3.2 m: OK, should be picked up", log);
            Assert.Contains("x1 at 6.1 m: outside the pickup range", log);
            Program.Frames(1);
            // After one frame, only the stone inside the 4 m range is in the inventory.
            Assert.Equal(1, p.GetInventory().CountItems("$item_stone"));
        }
    }
}
