/*
 * Builds every tree and node once, in the static constructor. B, K and C make Node objects of a
 * tier and cost with their first key, and P makes keyless planned ones; Tree numbers, ids and
 * registers them and picks starters, and Race gives a race's three trees its weapon skills and
 * home biome and its race tree its color. Path links for slots 0 to 2 come next, the profession
 * tree last. Active and ActiveTrees choose the trees for Progress.RaceId, and V sums ranked node
 * values into a cache that Invalidate or a race change drops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace RentaZa
{
    // All talent trees: the common default trees and each race's offensive, defensive and race trees.
    // All numbers are per rank on the node.
    internal static class Talents
    {
        internal const int TreeVersion = 8;
        internal const int RaceTreeBudget = 100;

        /// <summary>
        /// Filled once by the static constructor, in build order.
        /// </summary>
        internal static readonly List<TreeDef> Trees = new List<TreeDef>();
        /// <summary>
        /// Every node of every tree, keyed by the id set in Tree, across all races.
        /// </summary>
        internal static readonly Dictionary<string, Node> ById = new Dictionary<string, Node>();

        /// <summary>
        /// Color for offensive trees. Race trees built with it are recolored by Race.
        /// </summary>
        private static readonly Color Off = new Color(0.93f, 0.56f, 0.27f);
        /// <summary>
        /// Color for defensive trees.
        /// </summary>
        private static readonly Color Def = new Color(0.45f, 0.65f, 0.92f);

        // Boss gates by race: {keystone, capstone}. Races not listed use the default gates.
        private static readonly Dictionary<string, string[]> RaceGates = new Dictionary<string, string[]>
        {
            {"hearthfolk", new[] {"", "defeated_eikthyr"}},
            {"wildwood", new[] {"", "defeated_eikthyr"}},
            {"mirewalkers", new[] {"defeated_eikthyr", "defeated_gdking"}},
            {"frostborn", new[] {"defeated_gdking", "defeated_bonemass"}},
            {"dwegir", new[] {"defeated_gdking", "defeated_bonemass"}},
            {"berserkir", new[] {"defeated_gdking", "defeated_dragon"}},
            {"runeblood", new[] {"defeated_bonemass", "defeated_dragon"}},
            {"ashkin", new[] {"defeated_bonemass", "defeated_dragon"}},
        };

        /// <summary>
        /// Basic node: one point per rank, several ranks. The value given is per rank and shows as
        /// a percent unless another Fmt is passed.
        /// </summary>
        private static Node B(string name, int max, string icon, string text, string key, float per, Fmt fmt = Fmt.Pct)
        {
            // Cost is fixed at 1, so each rank of a basic costs one point and filling it costs
            // MaxRank points: Melee damage takes 5, Keen Edge 1. The per value goes in through And
            // as the node's first key, and V turns that key into a total with ValueAt instead of
            // multiplying it by the rank itself, so ValueAt decides how per grows with rank.
            // Tier.Basic is what makes a node eligible as a starter in Tree. Steps, AtMax, Gates
            // or SavedAs calls chained on the result are part of Tree's arguments, so they run
            // before Tree registers the node.
            return new Node {Name = name, MaxRank = max, Cost = 1, Tier = Tier.Basic, Icon = icon, Text = text, Fmt = fmt}.And(key, per);
        }

        /// <summary>
        /// Keystone: a single rank whose cost is the talent price. val defaults to 1 so that Has()
        /// turns true once it is bought.
        /// </summary>
        private static Node K(string name, int cost, string icon, string text, string key, float val = 1f, Fmt fmt = Fmt.Flag)
        {
            // MaxRank is 1, so the cost is paid once: Momentum takes 3 points and Second Wind 3. A
            // keystone is never a starter, because Tree marks only Basic nodes, and its boss gate
            // comes from GateBoss with Tier.Keystone, the first entry of a race's pair or The
            // Elder by default. Fmt defaults to Flag, which FormatValue renders as an empty
            // string, so a number such as Momentum's 0.15 shows only through its Text. Heavy Arrow
            // and Tool Master pass Fmt.Pct explicitly, which lets their value be shown as a
            // percent instead.
            return new Node {Name = name, MaxRank = 1, Cost = cost, Tier = Tier.Keystone, Icon = icon, Text = text, Fmt = fmt}.And(key, val);
        }

        /// <summary>
        /// Capstone: the same shape as a keystone, but of Tier.Capstone, which GateBoss gates with
        /// the later boss of the pair.
        /// </summary>
        private static Node C(string name, int cost, string icon, string text, string key, float val = 1f, Fmt fmt = Fmt.Flag)
        {
            // Apart from Tier.Capstone this builds the same node as K: one rank, paid once, Flag
            // by default, never a starter. GateBoss reads index 1 of the race pair for any tier
            // that is not Keystone, so a capstone needs the later boss of the pair; for frostborn
            // that is "defeated_bonemass" against the keystone's "defeated_gdking". Capstones such
            // as Unstoppable, Patient Draw and Master of the Forge chain And for extra keys, and V
            // scales those straight by rank, which at rank 1 gives exactly the value passed to
            // And.
            return new Node {Name = name, MaxRank = 1, Cost = cost, Tier = Tier.Capstone, Icon = icon, Text = text, Fmt = fmt}.And(key, val);
        }

        /// <summary>
        /// Planned node: it carries no key, is never a starter and is skipped by V, so buying it
        /// has no effect on values.
        /// </summary>
        private static Node P(string name, int max, Tier tier, int cost, string icon, string text)
        {
            // Unlike B, K and C, tier and cost are arguments here, so a planned node can sit in
            // any tier at any price and still take its place in the tree's Index order. No And
            // call is made and Fmt is Flag, so FormatValue shows no number for it. Planned is the
            // one flag that both Tree's starter check and V's loop test, which keeps such a node
            // out of the free starting picks even when it is a Basic node with several ranks, and
            // keeps any rank stored for it out of every total.
            return new Node {Name = name, MaxRank = max, Cost = cost, Tier = tier, Icon = icon, Text = text, Fmt = Fmt.Flag, Planned = true};
        }

        /// <summary>
        /// Builds a tree and registers it and its nodes. Slot 0 is offensive, 1 defensive, 2 the
        /// race tree, and 3 or higher a support or profession tree.
        /// </summary>
        private static TreeDef Tree(string id, string name, string sub, string race, int slot, Color color, params Node[] nodes)
        {
            // The tree id is the prefix of every node id that Tree derives, so changing an id such
            // as "berserkir.off" changes all of those node ids with it. Weapon, Home and
            // HomeUnderground stay at their defaults here and are filled only if the tree is later
            // passed to Race, which the Hearthsong and Hunting Lodge trees never are. The color
            // passed in stays for slots 0 and 1: hearthfolk's slot 0 tree is built with Def and
            // its slot 1 tree with Off, and Race leaves both of those as they are.
            var t = new TreeDef {Id = id, Name = name, Sub = sub, Race = race, Slot = slot, Color = color};
            // starters counts only the nodes marked here, so the limit applies per tree.
            int i = 0, starters = 0;
            // Argument order decides both Index and which basics become starters. The first one or
            // two unplanned Basic nodes are picked, so in the "off" tree Melee damage and Ranged
            // damage are starters and Spell damage is not; in berserkir.off they are Dual Axe
            // Mastery and Frenzy Threshold, and in hearthfolk.race only Base Defense. Moving a
            // node up or down its list therefore changes which nodes are free, even though nothing
            // else about the node changes. Trees in slot 3 or higher get no starters at all,
            // whatever their nodes are.
            foreach (var n in nodes)
            {
                // Each node points back to the tree that owns it. A node object must be passed to
                // one tree only, or the later tree takes it over.
                n.Tree = t;
                // Index is the position in the argument list, planned nodes included.
                n.Index = i++;
                // hearthfolk.race gets one free basic, every other tree two
                if (slot < 3 && n.Tier == Tier.Basic && !n.Planned && starters < (id == "hearthfolk.race" ? 1 : 2))
                {
                    // Tree only ever sets Starter to true and never clears it, so a node object
                    // that arrives already marked stays marked whatever its position. Keystones
                    // and capstones are never considered, even when they come first in the list,
                    // because the tier test runs before the count. The limit itself is looked at
                    // only for Basic, unplanned nodes in trees of slots 0 to 2, so a tree that
                    // opens with a keystone still gives its first two basics as starters.
                    n.Starter = true;
                    // The limit is checked before this increment, so with a limit of 2 the third
                    // eligible basic sees starters equal to 2 and is left unmarked; with
                    // hearthfolk.race's limit of 1, Sword Training, the second eligible basic, is
                    // the first to be refused. Cinder Ward in ashkin.def, a Basic listed after its
                    // capstone, is therefore never a starter, because Fire Resistance and Ember
                    // Mending have already used both picks earlier in that list.
                    starters++;
                }

                // A preset Id is kept. Otherwise the id is the tree id plus the name's letters and
                // digits, with spaces and punctuation dropped: "Forager's Eye" in wildwood.off
                // becomes "wildwood.off.ForagersEye", and "Rage HP Cost" becomes "RageHPCost".
                // Renaming a node therefore changes its id.
                n.Id = n.Id ?? id + "." + new string(n.Name.Where(char.IsLetterOrDigit).ToArray());
                // Nodes receives each node in the same pass that sets Index, so as long as the
                // list starts empty, each node's Index equals its position in t.Nodes. V walks
                // t.Nodes of the active trees when it sums values, so a node counts only through
                // this list; an entry in ById alone adds nothing to any total. The Hunting Lodge
                // tree is built with no nodes, so its list stays empty, Tree's loop body never
                // runs for it, and V adds nothing for that tree.
                t.Nodes.Add(n);
                // The indexer assignment replaces an earlier node with the same id instead of
                // throwing. The tree's Nodes list still keeps both.
                ById[n.Id] = n;
            }

            // Trees keeps construction order. ActiveTrees sorts by Slot with a stable sort, so
            // trees sharing a slot stay in this order.
            Trees.Add(t);
            // Returning the tree lets the static constructor pass Tree calls straight into Race as
            // arguments, so each tree is fully registered in Trees and ById before Race touches
            // it, and lets BuildProfessions keep the Hunting Lodge in Professions.Lodge. The
            // Hearthsong tree's return value is discarded, yet it is already in Trees with its
            // race set to hearthfolk, so Active still includes it for that race and V sums its
            // nodes.
            return t;
        }

        // One race's three trees: offensive, defensive and race tree. They share the race's weapon
        // skills and home biome; the race tree takes the race's color.
        private static void Race(string race, Color color, Heightmap.Biome home, Skills.SkillType[] weapon, TreeDef off, TreeDef def, TreeDef raceTree)
        {
            // Every tree of the race gets the same weapon skills and home biome. Tree has already
            // run for all three, so these fields stay unset until this call.
            foreach (var t in new[] {off, def, raceTree})
            {
                // All three trees share one array instance, not copies, so changing an element
                // through one tree changes what the others see. Within this class only the slot 0
                // tree's array is read, by RaceWeapon through Array.IndexOf: berserkir gets Axes
                // and Unarmed, ashkin Clubs, mirewalkers Knives, wildwood Spears, frostborn Bows,
                // dwegir Pickaxes, and runeblood and hearthfolk an empty array. Hearthsong and the
                // Hunting Lodge are built outside Race and never get Weapon set; as slot 3 trees,
                // ActiveTree(0) never returns them.
                t.Weapon = weapon;
                // As with Weapon, AtHome reads Home only from the active slot 0 tree, so the
                // values on the defensive and race trees are not read in this class. The homes
                // passed in are Plains for berserkir, Mountain for frostborn, AshLands for ashkin,
                // Swamp for mirewalkers, BlackForest for wildwood, Mistlands for runeblood,
                // Meadows for hearthfolk and Biome.None for dwegir, which makes dwegir the one
                // race marked HomeUnderground by the line below.
                t.Home = home;
                // Biome.None marks a race whose home is underground. AtHome then checks for an
                // interior instead of a biome.
                t.HomeUnderground = home == Heightmap.Biome.None;
                // Only the race tree takes the race color. The offensive and defensive trees keep
                // the color they were built with.
                if (t.Slot == 2) t.Color = color;
            }
        }

        // ------------------------------ default tree ------------------------------

        static Talents()
        {
            // Default trees have a null Race and are active only when the current race has no
            // trees of its own.
            Tree("off", "Offensive", "Melee, ranged and spells", null, 0, Off,
                 B("Melee damage", 5, "MeleeDamage", "+2% melee damage per rank", "dmg.melee", 0.02f),
                 B("Ranged damage", 5, "RangedDamage", "+2% bow, crossbow and thrown damage per rank", "dmg.ranged", 0.02f),
                 B("Spell damage", 5, "SpellDamage", "+2% Elemental and Blood Magic damage per rank", "dmg.spell", 0.02f),
                 B("Melee attack speed", 3, "MeleeAttackSpeed", "+2% melee attack speed per rank", "speed.melee", 0.02f),
                 B("Stamina efficiency", 4, "MeleeStamina", "-3% stamina per attack per rank", "stam.attack", 0.03f, Fmt.NegPct),
                 B("Draw and reload speed", 4, "DrawSpeed", "+3% bow draw and crossbow reload speed per rank", "speed.draw", 0.03f),
                 B("Stagger", 3, "Stagger", "+5% stagger on your hits per rank", "stagger", 0.05f),
                 B("Backstab", 3, "Backstab", "+5% backstab damage per rank", "backstab", 0.05f),
                 K("Momentum", 3, "Momentum", "Every 3rd hit in a row (within 4 s) deals +15% damage", "cap.momentum", 0.15f),
                 C("Executioner", 4, "Execute", "+35% damage to enemies below 30% health", "dmg.execute", 0.35f));

            // The defensive default tree, slot 1.
            Tree("def", "Defensive", "Guard and vigor", null, 1, Def,
                 B("Vitality", 5, "MaxHealth", "+2% max health per rank", "hp.pct", 0.02f),
                 B("Recovery", 4, "HealthRegen", "+4% health regen per rank", "regen.hp", 0.04f),
                 B("Second breath", 4, "StaminaRegen", "+3% stamina regen per rank", "regen.stam", 0.03f),
                 B("Toughness", 5, "Armor", "+2% armor per rank", "armor.pct", 0.02f),
                 B("Shield wall", 4, "BlockStamina", "-4% stamina used when blocking per rank", "stam.block", 0.04f, Fmt.NegPct),
                 B("Block power", 3, "BlockPower", "+4% block power per rank", "block.power", 0.04f),
                 B("Elemental ward", 4, "ElementResist", "-3% fire, frost, poison, lightning and spirit damage taken per rank", "resist.element", 0.03f, Fmt.NegPct),
                 B("Fleet", 3, "MoveSpeed", "+1% movement speed per rank", "speed.move", 0.01f),
                 K("Bulwark", 3, "Bulwark", "A hit that takes over 20% of your max health gives 15% less damage taken for 5 s (30 s cooldown)", "cap.bulwark", 0.15f),
                 C("Last Stand", 4, "LastStand", "A killing blow leaves you at 40% health instead, once every 10 minutes", "cap.laststand", 0.4f));

            // ------------------------------ Berserkir ------------------------------

            Race("berserkir", new Color(0.9f, 0.3f, 0.25f), Heightmap.Biome.Plains,
                new[] {Skills.SkillType.Axes, Skills.SkillType.Unarmed},
                Tree("berserkir.off", "Axe & Fist Frenzy", "Offensive", "berserkir", 0, Off,
                    B("Dual Axe Mastery", 4, "WAxe", "+2.5% axe and fist damage per rank", "dmg.weapon", 0.025f),
                    B("Frenzy Threshold", 2, "AdrenalineSpeed", "Frenzy (axes and fists) starts 1 hit earlier per rank", "frenzy.earlier", 1f, Fmt.Flat),
                    B("Frenzy Stacks", 3, "AdrenalineSpeed", "+1 max frenzy stack per rank", "frenzy.stacks", 1f, Fmt.Flat),
                    B("Frenzy Speed", 3, "MeleeAttackSpeed", "+1% attack speed per frenzy stack per rank", "frenzy.speed", 0.01f),
                    B("Blood Price", 2, "LowHealthDamage", "-15% health cost of frenzy stacks per rank", "frenzy.hpCost", 0.15f, Fmt.NegPct),
                    B("On-Kill Heal", 3, "KillHeal", "Kills heal 0.5 HP + 0.5 HP per star more per rank (rank 1: 1 HP + 1 per star)", "killheal", 0.5f, Fmt.Hp),
                    B("Axe Stamina", 3, "MeleeStamina", "-5% stamina for axe and fist attacks per rank", "stam.weapon", 0.05f, Fmt.NegPct),
                    B("Keen Edge", 1, "WAxe", "+2% axe and fist damage", "dmg.weapon", 0.02f),
                    B("Heavy Swing", 1, "Stagger", "+5% stagger with axes and fists", "stagger.weapon", 0.05f),
                    B("Light Haft", 1, "MeleeStamina", "-4% stamina for axe and fist attacks", "stam.weapon", 0.04f, Fmt.NegPct),
                    B("Tempered Frenzy", 1, "AdrenalineHold", "-5% health cost of frenzy stacks", "frenzy.hpCost", 0.05f, Fmt.NegPct),
                    K("Bloodletting", 3, "Lifesteal", "Critical hits give +3 adrenaline and heal 2 HP", "cap.bloodletting", 1f),
                    C("Slaughterhouse", 4, "QuickBlades", "With axes or fists, every 6th hit deals 50% more damage and gives 8 adrenaline", "cap.slaughter", 0.5f)),
                Tree("berserkir.def", "Adrenaline Armor", "Defensive", "berserkir", 1, Def,
                    B("Adrenaline Gain Dealt", 5, "AdrenalineGain", "+0.15 adrenaline per hit dealt per rank", "adr.dealt", 0.15f, Fmt.Flat),
                    B("Adrenaline Gain Taken", 2, "AdrenalineGain", "+0.4 adrenaline per hit taken per rank", "adr.taken", 0.4f, Fmt.Flat),
                    B("Decay Slow", 3, "AdrenalineHold", "Adrenaline fades 20% slower out of combat per rank", "adr.decaySlow", 0.2f),
                    B("Max Adrenaline", 3, "AdrenalineRush", "+5 max adrenaline per rank", "adr.max", 5f, Fmt.Flat),
                    B("Armor Conversion", 5, "Armor", "+0.2 armor per point of adrenaline per rank (rank 5: 1 armor per point)", "armor.perAdr", 0.2f, Fmt.Flat),
                    B("Bloodguard", 1, "PhysicalResist", "Take 3% less damage during Rage", "dr.rage", 0.03f, Fmt.NegPct).SavedAs("berserkir.race.Bloodguard"),
                    B("Brace", 1, "BlockStamina", "-4% stamina used when blocking", "stam.block", 0.04f, Fmt.NegPct),
                    B("Storm Hide", 1, "Armor", "+0.05 armor per point of adrenaline", "armor.perAdr", 0.05f, Fmt.Flat),
                    B("Armored Steps", 1, "RunStamina", "-4% run, jump and dodge stamina while wearing heavy armor", "stam.heavy", 0.04f, Fmt.NegPct),
                    K("Iron Blood", 3, "PhysicalResist", "Above 40 adrenaline you take 8% less damage", "cap.ironblood", 0.08f),
                    C("Living Armor", 4, "AdrenalineRush", "In combat adrenaline never drops below 25. Outside combat, armor conversion counts at least 12.5 adrenaline", "adr.floor", 25f)),
                Tree("berserkir.race", "Berserkir Rage", "Race", "berserkir", 2, Off,
                    B("Rage Duration", 3, "AdrenalineHold", "+4 s Rage per rank", "power.duration", 4f, Fmt.Sec),
                    B("Rage Speed", 3, "MoveSpeed", "+3% movement speed during Rage per rank", "rage.speed", 0.03f),
                    B("Rage Damage", 3, "AdrenalineDamage", "+5% damage during Rage per rank", "dmg.rage", 0.05f),
                    B("Rage Recovery", 3, "HealingReceived", "Heal 5% of max health when Rage ends per rank", "rage.healEnd", 0.05f),
                    B("Rage HP Cost", 2, "LowHealthDamage", "-15% health cost per hit during Rage per rank", "rage.hpCost", 0.15f, Fmt.NegPct).SavedAs("berserkir.def.RageHPCost"),
                    B("Adrenaline Retention", 2, "AdrenalineHold", "Keep 15% of your adrenaline after Rage per rank", "rage.keep", 0.15f),
                    B("Furious Grip", 1, "MeleeStamina", "-5% stamina for axe and fist attacks during Rage", "stam.rageWeapon", 0.05f, Fmt.NegPct),
                    B("Storm Step", 1, "AdrenalineSpeed", "+2% movement speed during Rage", "rage.speed", 0.02f),
                    B("Aftershock", 1, "HealingReceived", "Heal 2% of max health when Rage ends", "rage.healEnd", 0.02f),
                    K("Undying Rage", 3, "LastStand", "During Rage you take 20% less damage (Rage already keeps you alive)", "dr.rage", 0.2f),
                    K("Second Wind", 3, "SecondWind", "Kills during Rage extend it by 2 s (up to +8 s per Rage)", "cap.rageKill", 2f),
                    C("Unstoppable", 5, "Retaliation", "During Rage you resist staggers, knockback and frost slows, and axe and fist attacks use 15% less stamina", "cap.unstoppable", 1f).And("stam.rageWeapon", 0.15f)));

            // ------------------------------ Frostborn ------------------------------

            Race("frostborn", new Color(0.42f, 0.95f, 0.93f), Heightmap.Biome.Mountain,
                new[] {Skills.SkillType.Bows},
                Tree("frostborn.off", "Arrow", "Projectile upgrades", "frostborn", 0, Off,
                    B("Bow Damage", 5, "WBow", "+2% bow damage per rank", "dmg.weapon", 0.02f),
                    B("Night Damage", 3, "NightDamage", "+3% bow damage at night per rank", "bow.night", 0.03f),
                    B("Mountain Predator", 3, "HomeDamage", "+3% bow damage in the Mountains per rank", "bow.home", 0.03f),
                    B("Critical Night", 2, "StillAim", "+1.5% bow critical chance at night per rank", "bow.critNight", 0.015f),
                    K("Starlit Arrow", 3, "FrostAdd", "Critical bow hits at night deal frost damage and chill the target", "cap.starlit"),
                    K("Heavy Arrow", 3, "Stagger", "Bow hits deal 10% more stagger", "bow.stagger", 0.1f, Fmt.Pct),
                    C("Eternal Hunt", 4, "StillAim", "At night your first shot after leaving stealth or after a kill deals 55% more damage", "cap.eternalHunt", 0.55f)),
                Tree("frostborn.def", "Bowcraft & Survival", "Draw and stamina", "frostborn", 1, Def,
                    B("Draw Speed", 3, "DrawSpeed", "+3% bow draw speed per rank", "speed.bow", 0.03f),
                    B("Steady Aim", 4, "StillAim", "-8% stamina drain per rank while drawing or holding a bow", "stam.draw", 0.08f, Fmt.NegPct),
                    B("Stamina Regen", 3, "StaminaRegen", "+3% stamina regen per rank", "regen.stam", 0.03f),
                    B("Jump Force", 3, "JumpStamina", "+4% jump force per rank", "jump", 0.04f),
                    B("Fall Damage", 3, "FallDamage", "-5% fall damage per rank", "fall", 0.05f, Fmt.NegPct),
                    B("Sure Grip", 1, "JumpStamina", "You never slip on ice, as if you wore ice shoes", "ice.grip", 1f, Fmt.Flag).SavedAs("frostborn.off.SureGrip"),
                    B("Ice Cuisine", 1, "FrostAdd", "Eyescream and foods made with Deep North ice or freeze glands give you 30% more health, stamina and eitr. Hearthfolk cooking damage bonuses still apply", "food.ice", 0.3f).SavedAs("frostborn.off.IceCuisine"),
                    B("Wolf Tamer", 3, "PackInstinct", "Fed, calm wolves within 10 m tame 15% / 30% / 45% faster. Only the strongest nearby Wolf Tamer bonus applies", "wolf.tame", 0.15f).SavedAs("frostborn.off.WolfTamer"),
                    K("Draw Economy", 3, "AmmoSave", "Bow attacks use 10% less stamina", "stam.weapon", 0.1f, Fmt.NegPct),
                    C("Patient Draw", 4, "StillAim", "Drawing or holding a bow uses 20% less stamina. Bow attacks cost 10% less stamina", "stam.draw", 0.2f, Fmt.NegPct).And("stam.weapon", 0.1f)),
                Tree("frostborn.race", "Glacier Skin", "Race", "frostborn", 2, Off,
                    B("Cooldown Reduction", 3, "FrostSkin", "-8% Glacier Skin cooldown per rank", "power.cooldown", 0.08f, Fmt.NegPct),
                    B("Frost Aura", 3, "FrostAdd", "Enemies that hit you during Glacier Skin take 5 frost damage per rank", "glacier.frostAura", 5f, Fmt.Flat),
                    B("Glacier Skin Armor", 4, "Armor", "+4 armor during Glacier Skin per rank", "glacier.armor", 4f, Fmt.Flat),
                    B("Glacier Duration", 3, "FrostSkin", "+2 s Glacier Skin per rank", "power.duration", 2f, Fmt.Sec),
                    B("Physical Resist", 3, "PhysicalResist", "-3% slash, pierce and blunt damage taken during Glacier Skin per rank", "resist.physGlacier", 0.03f, Fmt.NegPct),
                    K("Avalanche", 3, "Steady", "Glacier Skin staggers and chills enemies within 6 m", "cap.avalanche"),
                    C("Night Eternal", 5, "NightDamage", "Glacier Skin lasts 5 seconds longer. At night its duration doubles and its cooldown halves", "glacier.nightEternal").And("power.duration", 5f)));

            // ------------------------------ Ashkin ------------------------------

            Race("ashkin", new Color(1f, 0.32f, 0.32f), Heightmap.Biome.AshLands,
                new[] {Skills.SkillType.Clubs},
                Tree("ashkin.off", "Mace & Melee", "Clubs and fire", "ashkin", 0, Off,
                    B("Club Damage", 5, "WClub", "+2.5% club and mace damage per rank", "dmg.weapon", 0.025f),
                    B("Pickaxe Damage", 2, "WPickaxe", "+3% pickaxe damage (creatures, rock and ore) per rank", "dmg.skill.Pickaxes", 0.03f).And("mine.pickaxe", 0.03f),
                    B("Fire Infusion", 4, "FireAdd", "Melee hits deal +2 fire damage per rank", "fire.add", 2f, Fmt.Flat),
                    B("Blunt Mastery", 3, "Stagger", "+2% blunt damage per rank", "dmg.blunt", 0.02f),
                    B("Ashlands Fury", 3, "HomeDamage", "+3% damage in the Ashlands per rank. Opens after Moder", "dmg.home", 0.03f).Gates("defeated_dragon", "defeated_dragon", "defeated_dragon"),
                    B("Block Force", 3, "BlockPower", "+5% block power with clubs and maces per rank", "block.weapon", 0.05f).SavedAs("ashkin.def.BlockForce"),
                    B("Cinder Slam", 3, "FireAdd", "During Cinder Burst, sledge secondary attacks blast enemies within 4 m for 10 / 20 / 30 fire damage. Rank 3 scorches the ground for 3 seconds, dealing 5 fire damage per second. Ranks open after Bonemass, Yagluth and Fader.", "cinder.slam", 10f, Fmt.Flat).GatesExisting("defeated_bonemass", "defeated_goblinking", "defeated_fader").AtMax("cinder.scorch", 1f),
                    K("Searing Strikes", 3, "EmberHeart", "Critical club hits set the target on fire", "cap.searing"),
                    K("Spreading Flames", 3, "ElementalDamage", "Club and mace hits on a burning enemy splash 20% of the hit as fire onto other enemies within 3 m, setting them alight", "cap.spreadFlames", 0.2f),
                    K("Guard Breaker", 3, "Stagger", "+30% stagger with clubs and maces. Staggered enemies take 20% more damage from your clubs and maces", "cap.guardBreaker", 0.2f).SavedAs("ashkin.def.GuardBreaker"),
                    C("Forgefire Wrath", 4, "EmberHeart", "Mace and club hits against burning creatures deal an additional 25% of their blunt damage as fire", "cap.forgefire", 0.25f, Fmt.Pct)),
                Tree("ashkin.def", "Ember Armor", "Fire and heavy armor", "ashkin", 1, Def,
                    B("Fire Resistance", 5, "ElementResist", "-4% fire damage taken per rank", "resist.fire", 0.04f, Fmt.NegPct),
                    B("Ember Mending", 3, "HealingReceived", "While you burn you regenerate 1 / 2 / 3 health per second (ranks 1-3). Ember-fed: an Ashlands ash storm counts as burning, without fire damage", "burn.heal", 1f, Fmt.Flat),
                    B("Heavy Armor Stamina", 3, "RunStamina", "-4% run, jump and dodge stamina while wearing heavy armor per rank", "stam.heavy", 0.04f, Fmt.NegPct),
                    B("Ashlands Endurance", 3, "MaxHealth", "+3% max health and stamina in the Ashlands per rank. Opens after Moder", "hpstam.home", 0.03f).Gates("defeated_dragon", "defeated_dragon", "defeated_dragon"),
                    B("Kindled", 1, "EmberHeart", "Cinder Burst also sets you aflame for a few seconds (5 fire damage, less with your fire resistance), so Emberborn, Ember Mending and Slow Burn kick in", "cinder.ignite", 5f, Fmt.Flag).SavedAs("ashkin.off.Kindled"),
                    B("Slow Burn", 3, "FireAdd", "When your burning ends you keep counting as burning for 3 / 5 / 10 s more (ranks 1-3): Emberborn and Ember Mending keep working, without extra fire damage. Opens after Yagluth", "burn.linger", 3f, Fmt.Sec).Steps(3f, 5f, 10f).Gates("defeated_goblinking", "defeated_goblinking", "defeated_goblinking"),
                    K("Cinder Skin", 3, "FireAdd", "Taking fire damage gives 10% less damage taken for 5 s", "cap.cinderSkin", 0.1f),
                    C("Emberborn", 4, "EmberHeart", "While burning: +20% movement speed and +20% damage. Ember-fed: an Ashlands ash storm counts as burning, without fire damage", "cap.emberborn", 0.2f),
                    B("Cinder Ward", 3, "BlockPower", "Blocking damage with a shield heals you for 5 / 10 / 15 HP. Ranks open after The Elder, Moder and The Queen.", "shield.blockHeal", 5f, Fmt.Hp).Gates("defeated_gdking", "defeated_dragon", "defeated_queen").PlaceAbovePortrait(),
                    B("Ember Aftershock", 3, "ElementalDamage", "Ember Charges you throw blast 10% / 20% / 30% wider (ranks 1-3) and go off a second time 0.5 s later", "bomb.radius", 0.1f)),
                Tree("ashkin.race", "Cinder Burst", "Race", "ashkin", 2, Off,
                    B("Radius", 3, "FireAdd", "+1 m Cinder Burst radius per rank", "power.radius", 1f, Fmt.Meters),
                    B("Fire Damage", 4, "FireAdd", "+6 Cinder Burst fire damage per rank", "power.damage", 6f, Fmt.Flat),
                    B("Clubs Scaling", 3, "WClub", "+0.3 damage per Clubs level per rank", "cinder.clubScale", 0.3f, Fmt.Flat),
                    B("Cooldown", 3, "EmberHeart", "-6% Cinder Burst cooldown per rank", "power.cooldown", 0.06f, Fmt.NegPct),
                    B("Burning Chance", 3, "FireAdd", "+10% chance per rank of a long burn (double fire)", "cinder.burnChance", 0.1f),
                    K("Chain Burst", 3, "ElementalDamage", "Enemies killed by Cinder Burst explode for 30% of its damage", "cinder.chain", 1f),
                    C("Inferno", 5, "EmberHeart", "Cinder Burst deals 12 extra fire damage and leaves a 6 m fire zone for 6 s", "cinder.inferno", 1f).And("power.damage", 12f)));

            // ------------------------------ Mirewalkers ------------------------------

            Race("mirewalkers", new Color(0.55f, 0.8f, 0.45f), Heightmap.Biome.Swamp,
                new[] {Skills.SkillType.Knives},
                Tree("mirewalkers.off", "Knife Ambush", "Knives and ambush", "mirewalkers", 0, Off,
                    B("Sneak Attack", 4, "Backstab", "+4% sneak attack (backstab) multiplier with knives per rank", "backstab.weapon", 0.04f),
                    B("Shadow Step", 3, "MoveSpeed", "+5% / +10% / +15% movement speed while sneaking (ranks 1-3)", "speed.sneak", 0.05f).Steps(0.05f, 0.1f, 0.15f).SavedAs("mirewalkers.def.ShadowStep"),
                    B("Ambush", 3, "Backstab", "+5% damage per rank while sneaking and for 2 s after you stop sneaking", "dmg.ambush", 0.05f),
                    B("Knife Damage", 5, "WKnife", "+2.5% knife damage per rank", "dmg.weapon", 0.025f),
                    B("Shadow Feast", 2, "Lifesteal", "Killing an enemy from stealth (sneaking, or within 2 s after) heals 5 HP per rank, with any weapon - bows and spears too", "stealthkill.heal", 5f, Fmt.Hp),
                    B("Undead Slayer", 3, "UndeadDamage", "+4 spirit damage to undead per rank (stacks with the racial +5)", "undead.flat", 4f, Fmt.Flat),
                    B("Poison Edge", 3, "PoisonAdd", "Knife hits have 10% chance per rank to poison", "poison.chance", 0.1f),
                    B("Obsidian Fang", 1, "WKnife", "Forge the Obsidian Fang (forge level 2): an Abyssal Razor, 12 obsidian and 4 silver. A silver-tier knife that carries you into the mid game. Its hits make creatures bleed (1 / 2 / 3 damage a second for 3 / 4 / 5 s by upgrade level), and a bleeding creature takes 15% more elemental damage", "craft.obsidianfang", 1f, Fmt.Flag),
                    K("Silent Death", 3, "QuickBlades", "Sneak attacks with knives restore 8 stamina, and a knife kill from stealth refills all your stamina", "cap.silentDeath", 8f),
                    C("Crypt Reaper", 4, "UndeadDamage", "Against undead, knives deal 30% more damage and have +15% critical chance. Knife kills against undead heal you for 12 HP", "cap.cryptReaper", 0.3f)),
                Tree("mirewalkers.def", "Swamp Survival", "Swamp and stealth", "mirewalkers", 1, Def,
                    B("Quiet Feet", 3, "SneakStamina", "Sneaking costs 10% / 20% / 30% less stamina (ranks 1-3)", "stam.sneak", 0.1f, Fmt.NegPct).Steps(0.1f, 0.2f, 0.3f),
                    B("Poison Resistance", 4, "ElementResist", "-5% poison damage taken per rank", "resist.poison", 0.05f, Fmt.NegPct),
                    B("Light Armor Speed", 2, "MoveSpeed", "+0.5% movement speed per light armor piece per rank", "speed.lightPiece", 0.005f),
                    B("Medium Armor Boost", 3, "Armor", "Your medium armor pieces give 3% / 6% / 10% more armor (ranks 1-3), e.g. a full root harness 40 -> 44", "armor.medium", 0.03f).Steps(0.03f, 0.06f, 0.1f),
                    B("Sneak Effectiveness", 3, "SneakStamina", "4% harder to detect per rank", "sneak.stealth", 0.04f),
                    B("Swim Mastery", 3, "SwimStamina", "-5% swim stamina per rank", "stam.swim", 0.05f, Fmt.NegPct),
                    B("Bog Bubble", 4, "ElementResist", "A green bubble soaks up the first 10 / 15 / 20 / 30 poison damage you take (ranks 1-4). It refills after 30 s without poison", "poison.bubble", 10f, Fmt.Flat).Steps(10f, 15f, 20f, 30f),
                    B("Slow Absorption", 3, "HealingReceived", "Meads and potions you drink last 25% / 50% / 100% longer (ranks 1-3): Tasty, Ratatoskr, resistance and endurance meads stay longer, and healing, stamina and eitr meads keep restoring for longer at the same rate", "potion.duration", 0.25f, Fmt.Pct).Steps(0.25f, 0.5f, 1f),
                    B("Quick Spool", 3, "QuickBlades", "The Grappling Hook reloads 10% faster per rank", "grapple.reload", 0.1f).SavedAs("mirewalkers.off.QuickSpool"),
                    B("Swamp Rain", 3, "HealingReceived", "While it rains and you are outdoors: +1 health per second and +5% stamina regen per rank. Rain never makes you Wet, it only feeds you", "rain.hp", 1f, Fmt.Flat).And("rain.stam", 0.05f),
                    K("Bogwalker", 3, "SwimStamina", "Shallow water and swamp no longer slow you down", "cap.bogwalker"),
                    C("Living Shadow", 4, "SneakStamina", "While Bogveil is active anywhere, or while sneaking in the Swamp, regain 1.5 HP/s and take 25% less damage", "cap.livingShadow", 0.25f)),
                Tree("mirewalkers.race", "Bogveil", "Race", "mirewalkers", 2, Off,
                    B("Duration", 4, "SneakStamina", "+5 s Bogveil per rank", "power.duration", 5f, Fmt.Sec),
                    B("Stealth Strength", 4, "Noise", "Bogveil makes you 8% harder to detect per rank", "bogveil.stealth", 0.08f),
                    B("Cooldown", 3, "Noise", "-7% Bogveil cooldown per rank", "power.cooldown", 0.07f, Fmt.NegPct),
                    B("Poison Aura", 3, "PoisonAdd", "During Bogveil, enemies within 4 m have 10% chance per second per rank to be poisoned", "bogveil.poisonAura", 0.1f),
                    B("Movement", 3, "MoveSpeed", "+5% movement speed during Bogveil per rank", "bogveil.speed", 0.05f),
                    B("Quiet Grip", 1, "MeleeStamina", "Knife attacks during Bogveil cost 25% less stamina. Unlocks after The Elder", "stam.veiledKnife", 0.25f, Fmt.NegPct).Gates("defeated_gdking"),
                    K("Veil Strike", 3, "Backstab", "Your first attack during Bogveil is a 2.5x backstab and gives back 20% of the duration", "cap.veilStrike"),
                    C("Eternal Mist", 5, "PoisonAdd", "Bogveil lasts while you pay 12 stamina per second. Kills while veiled release a poison cloud", "cap.eternalMist", 12f)));

            // ------------------------------ Wildwood ------------------------------

            Race("wildwood", new Color(0.45f, 0.75f, 0.35f), Heightmap.Biome.BlackForest,
                new[] {Skills.SkillType.Spears},
                Tree("wildwood.off", "Spear Hunting", "Spear, bushcraft and the hunt", "wildwood", 0, Off,
                    B("Health Regen", 3, "HealthRegen", "+4% health regen per rank (stacks with the racial +25%)", "regen.hp", 0.04f).SavedAs("wildwood.def.HealthRegen"),
                    B("Spear Damage", 5, "WSpear", "+2.5% spear damage per rank", "dmg.weapon", 0.025f),
                    B("Bone Fletching", 1, "RangedDamage", "Craft bone arrows anywhere from your inventory, no station needed: 8 wood, 4 bone fragments and 2 feathers make 20. They hit harder than flint and less than bronze", "craft.bonearrow", 1f, Fmt.Flag),
                    B("Campcraft", 2, "HomeRegen", "Rested lasts 10% longer per rank", "rested.duration", 0.1f),
                    B("Raw Food Duration", 3, "HomeRegen", "Raw food lasts +15 s more per rank", "rawfood.seconds", 15f, Fmt.Sec).SavedAs("wildwood.def.RawFoodDuration"),
                    B("Forager's Eye", 3, "HealingReceived", "15% chance per rank of one more berry when you pick berries", "farm.berries", 0.15f),
                    B("Field Rations", 3, "HearthStrength", "Food lasts 5% longer per rank", "food.duration", 0.05f),
                    B("Gatherer", 3, "HealingReceived", "15% chance per rank of one more mushroom, thistle or dandelion when you pick one", "farm.wild", 0.15f),
                    B("Forest Camouflage", 3, "SneakStamina", "5% harder to detect per rank", "sneak.stealth", 0.05f).SavedAs("wildwood.def.ForestCamouflage"),
                    B("Known Lands", 2, "SkillGain", "+5% map reveal range per rank, doubled in the Black Forest", "map.explore", 0.05f).SavedAs("wildwood.race.KnownLands"),
                    B("Forest Stalker", 3, "SneakStamina", "+5 / +10 / +15 Sneak skill (ranks 1-3)", "skill.sneak", 5f, Fmt.Flat).Steps(5f, 10f, 15f).SavedAs("wildwood.def.ForestStalker"),
                    B("Trailblazer", 3, "MoveSpeed", "Running and jumping cost 5% less stamina per rank", "stam.runjump", 0.05f, Fmt.NegPct),
                    B("Sure Footing", 3, "MoveSpeed", "10% less fall damage per rank", "fall", 0.1f, Fmt.NegPct),
                    B("Soft Step", 3, "SneakStamina", "Sneaking costs 10% less stamina per rank", "stam.sneak", 0.1f, Fmt.NegPct),
                    B("Animal Slayer", 3, "AnimalDamage", "+2 damage to animals per rank (stacks with the racial +5)", "animal.flat", 2f, Fmt.Flat),
                    B("Throw Power", 4, "RangedDamage", "+4% thrown weapon damage per rank", "dmg.throw", 0.04f),
                    B("Open Wounds", 3, "BowOpening", "Your hits on hostile creatures also apply Predator's Mark for 10 seconds. Marked enemies take 5% more damage per rank from you and your following animals", "hunt.wounds", 0.05f).SavedAs("wildwood.def.OpenWounds"),
                    B("Hunter's Stride", 3, "MoveSpeed", "+2% movement speed per rank while you hold a spear", "speed.spear", 0.02f),
                    B("Butcher", 3, "AnimalDamage", "15% chance per rank of one more piece of meat from creatures you kill", "drop.meat", 0.15f),
                    B("Spearhead", 3, "Stagger", "+5% stagger with spears per rank", "stagger.weapon", 0.05f),
                    B("Long Throw", 3, "RangedDamage", "Thrown spears fly 10% faster and farther per rank", "throw.speed", 0.1f),
                    B("Light Shaft", 3, "MeleeStamina", "Throwing a spear costs 10% less stamina per rank", "stam.throw", 0.1f, Fmt.NegPct),
                    B("Lunge", 3, "MeleeStamina", "Spear stabs cost 6% less stamina per rank", "stam.stab", 0.06f, Fmt.NegPct),
                    B("Clean Kill", 3, "Execute", "+5% damage per rank to creatures below 30% health", "dmg.execute", 0.05f),
                    B("Trophy Seeker", 3, "SkillGain", "Trophies drop 10% more often per rank (of their normal chance)", "drop.trophyMore", 0.1f),
                    B("Skinner", 3, "Armor", "15% chance per rank of one more hide, pelt or scale from creatures you kill", "drop.hide", 0.15f),
                    K("Wild Resilience", 3, "PhysicalResist", "While a raw food is active you take 5% less damage", "cap.wildResilience", 0.05f).SavedAs("wildwood.def.WildResilience"),
                    K("Silent Strike", 3, "Backstab", "A spear hit while you sneak staggers the target, and your next 2 hits within 4 s deal 20% more damage", "cap.silentStrike", 0.2f),
                    K("Forest's Embrace", 4, "HomeRegen", "Regenerate 2 HP/s and stamina 20% faster in the Black Forest. An active raw food carries both bonuses into other biomes", "cap.forestEmbrace", 0.2f).SavedAs("wildwood.def.ForestsEmbrace"),
                    K("Pinning Throw", 3, "RangedDamage", "A thrown spear that hits slows the target by 40% for 3 s (once per target every 10 s)", "cap.pinning"),
                    K("Predator's Mark", 3, "BowOpening", "Hitting an animal marks it: it takes 15% more damage from you for 10 s", "cap.mark", 0.15f),
                    K("Trophy Hunter", 3, "SkillGain", "Double trophy chance against creatures whose Hunting Lodge mastery is below rank 4", "cap.trophyHunter"),
                    C("Pack Leader", 4, "PackInstinct", "Animal kills and spear kills against hostile creatures give +8% damage for 18 s, stacking up to three times", "cap.packLeader", 0.08f)),
                Tree("wildwood.def", "Shield & Buckler", "Blocking and parrying under the moon", "wildwood", 1, Def,
                    B("Natural Armor", 3, "Armor", "+2 armor in the Black Forest per rank", "armor.home", 2f, Fmt.Flat),
                    B("Buckler Timing", 3, "Riposte", "With a buckler, the parry window is 0.1 / 0.2 / 0.3 s longer (ranks 1-3)", "parry.window", 0.1f, Fmt.Sec).Steps(0.1f, 0.2f, 0.3f),
                    B("Parry Mastery", 3, "BlockPower", "Your shield's parry bonus is 0.5 / 1.0 / 1.5 higher (ranks 1-3), e.g. a 2.5x buckler parries at 4x. Parry power still grows with your Blocking skill", "parry.add", 0.5f, Fmt.Flat).Steps(0.5f, 1f, 1.5f),
                    B("Blocking", 4, "BlockPower", "+4% tower shield block power per rank while wielding a spear", "block.tower", 0.04f).SavedAs("wildwood.off.Blocking"),
                    B("Tower Brace", 3, "BlockStamina", "Blocking with a tower shield costs 8% less stamina per rank", "stam.towerBlock", 0.08f, Fmt.NegPct),
                    B("Spear Parry", 3, "Riposte", "+6% block power with spears per rank", "block.weapon", 0.06f),
                    B("Deflect", 3, "BlockStamina", "Blocking with your spear alone (no shield) costs 8% less stamina per rank", "stam.spearBlock", 0.08f, Fmt.NegPct),
                    K("Hold the Line", 3, "BlockPower", "Tower-shield blocks never stagger you, and while you block, your animals within 10 m take 15% less damage", "cap.holdLine", 0.15f),
                    K("Counter Thrust", 3, "Riposte", "After a perfect parry, your next spear attack within 3 s deals 30% more damage and 50% more stagger", "cap.counterThrust", 0.3f),
                    K("Thorn Guard", 3, "Riposte", "Enemies that hit your spear block take 10 pierce damage back (once per second)", "cap.thornGuard", 10f),
                    C("Moonward", 4, "PhysicalResist", "At night you take 10% less damage while blocking, and every perfect parry heals 5% of your max health", "cap.moonward", 0.1f)),
                Tree("wildwood.race", "Beasts", "Beastcall and your animals", "wildwood", 2, Off,
                    B("Duration", 4, "PackInstinct", "+6 s Beastcall per rank", "power.duration", 6f, Fmt.Sec),
                    B("Friend of the Forest", 3, "PackInstinct", "Animals within 10 m of you tame 10% faster per rank (30% at rank 3). Only the strongest nearby bonus applies", "tame.speed", 0.1f),
                    B("Gentle Hand", 3, "Armor", "Your tames, called animals too, take 8% less damage per rank, always", "tame.protect", 0.08f),
                    B("Radius", 3, "PackInstinct", "+2 m Beastcall radius per rank", "power.radius", 2f, Fmt.Meters),
                    B("Cooldown", 3, "PackInstinct", "-6% Beastcall cooldown per rank", "power.cooldown", 0.06f, Fmt.NegPct),
                    B("Wild Kinship", 5, "PackInstinct", "Beastcall also answers bigger beasts, one more kind per rank: wolves (1), bears (2), lox (3), seeker soldiers (4), moose (5). Without it, boars, deer and other small game answer. Undead (like the Vile) never answer. Your own tames nearby always answer: they get the Beastcall bonuses and stay tamed", "beast.tier", 1f, Fmt.Flat),
                    B("Strength", 3, "AnimalDamage", "Called animals deal +8% damage per rank", "beast.strength", 0.08f),
                    B("Pack Bond", 2, "Armor", "Your called animals take 15% less damage per rank", "beast.protect", 0.15f),
                    B("Taste for Blood", 3, "PackInstinct", "Following tamed and called animals prioritize the enemy you last hit and attack 10% faster per rank", "hunt.packSpeed", 0.1f).SavedAs("wildwood.def.TasteforBlood"),
                    B("Wild Vigor", 3, "MaxHealth", "While Beastcall lasts, your called animals and the tames it strengthens have 20% / 40% / 60% more health (ranks 1-3). The extra health goes when Beastcall ends", "beast.hp", 0.2f),
                    B("Wild Mending", 3, "HealthRegen", "While Beastcall lasts, your called animals and the tames it strengthens regenerate 0.5 / 1 / 2 health per second (ranks 1-3)", "beast.regen", 0.5f, Fmt.Flat).Steps(0.5f, 1f, 2f),
                    K("Bonded Beast", 3, "MaxHealth", "Your tames take 20% less damage (as much as +25% health) and heal 1% of their health per second when nothing has hit them for 5 s, always", "cap.bondedBeast", 0.2f),
                    K("Great Call", 3, "HealingReceived", "When you use Beastcall, the animals that answer heal to full and take 30% less damage for 10 s", "cap.greatCall", 0.3f),
                    K("Loyal Pack", 3, "HealingReceived", "Damage your called animals take heals you for 20% of it", "cap.loyalPack", 0.2f),
                    K("Lord of the Wild", 5, "PackInstinct", "Beastcall calms nearby animals. Called animals deal 15% more damage and drop double resources", "cap.lordWild", 1f).And("beast.strength", 0.15f),
                    C("Tough Hide", 4, "Armor", "Boars: your boars take 30% less damage and heal 2% of their health per second when nothing has hit them for 5 s. Unlocks after Eikthyr", "cap.toughHide", 0.3f).Gates("defeated_eikthyr"),
                    C("Pack Endurance", 4, "MaxHealth", "Wolves: your wolves take 25% less damage, and a wolf that drops below 30% health takes half damage for 6 s (once a minute each). Unlocks after Moder", "cap.packEndurance", 0.25f).Gates("defeated_dragon"),
                    C("Thick Hide", 4, "PhysicalResist", "Lox: your lox take 25% less damage and heal 1% of their health per second when nothing has hit them for 5 s. You take 15% less damage while riding one. Unlocks after Yagluth", "cap.thickHide", 0.25f).Gates("defeated_goblinking"),
                    C("Ash Scales", 4, "HealthRegen", "Asksvin: your asksvin take no fire damage, 25% less of other damage, and heal 1% of their health per second when nothing has hit them for 5 s. Unlocks after the Queen", "cap.ashScales", 0.25f).Gates("defeated_queen")));

            // ------------------------------ Runeblood ------------------------------

            Race("runeblood", new Color(0.75f, 0.6f, 1f), Heightmap.Biome.Mistlands,
                new Skills.SkillType[0],
                Tree("runeblood.off", "Spellcasting", "Spells", "runeblood", 0, Off,
                    B("Elemental Magic", 5, "WStaff", "+2.5% Elemental Magic damage per rank", "dmg.skill.ElementalMagic", 0.025f),
                    B("Spell Crit", 3, "Overflow", "+1.5% critical chance for spells per rank", "crit.spell", 0.015f),
                    B("Eitr Cost", 4, "EitrCost", "-3% eitr cost of spells per rank", "eitr.cost", 0.03f, Fmt.NegPct),
                    B("Rune Echo", 1, "Overflow", "Every 5th spell hit releases a rune burst: 30% of that hit as lightning damage to other enemies within 3 m", "rune.echo", 0.3f, Fmt.Flag),
                    B("Elemental Follow-through", 1, "ElementalDamage", "Follow-up hits against chilled enemies always crit. Hits against burning enemies add two ticks' worth of fire damage and extend the burn by 2 seconds", "element.followup", 1f, Fmt.Flag),
                    B("Blood Magic", 5, "LowHealthDamage", "+2.5% Blood Magic damage per rank", "dmg.skill.BloodMagic", 0.025f),
                    B("Blood Siphon", 3, "Lifesteal", "Blood Magic hits heal you for 2% of their damage per rank", "siphon", 0.02f),
                    B("Blood Price", 3, "LowHealthDamage", "Shield bubbles on you last 10 / 20 / 30 seconds longer. Elemental and Blood Magic spells cost an extra 5% / 10% / 15% of your current health", "blood.price", 0.05f).And("shield.duration", 10f),
                    K("Runic Overload", 3, "EitrLeech", "Critical spells give back 15% of their eitr cost", "cap.runicOverload", 0.15f),
                    C("Arcane Mastery", 4, "Overflow", "Spells have a 25% chance to cost no eitr", "cap.arcane", 0.25f)),
                Tree("runeblood.def", "Eitr & Wards", "Eitr and wards", "runeblood", 1, Def,
                    B("Max Eitr", 3, "MaxEitr", "+4 max eitr per rank", "eitr.flat", 4f, Fmt.Flat),
                    B("Eitr Regen", 4, "EitrRegen", "+4% eitr regen per rank", "regen.eitr", 0.04f),
                    B("Magic Resistance", 3, "ElementResist", "-3% elemental and spirit damage taken per rank", "resist.magic", 0.03f, Fmt.NegPct),
                    B("Mistlands Endurance", 3, "MaxHealth", "+3% max health and stamina in the Mistlands per rank", "hpstam.home", 0.03f),
                    B("Casting Guard", 2, "PhysicalResist", "-5% damage taken while casting per rank", "dr.casting", 0.05f, Fmt.NegPct),
                    B("Eitr Well", 2, "EitrRegen", "Standing still for 2 s: +5% / 10% eitr regen (ranks 1-2)", "eitr.still", 0.05f),
                    B("Ward Pulse", 1, "FrostSkin", "When your Rune Ward breaks it throws back enemies within 4 m", "rune.pulse", 1f, Fmt.Flag),
                    B("Blood Ward", 3, "FrostSkin", "Shield bubbles on you absorb 5% / 10% / 15% more damage and last 10 / 20 / 30 seconds longer", "shield.potency", 0.05f).And("shield.duration", 10f),
                    K("Rune Ward", 3, "FrostSkin", "Taking damage with more than 50% eitr raises a shield worth 8% of your max eitr (once per 10 s)", "cap.runeWard", 0.08f),
                    C("Mistborn", 4, "EitrRegen", "In the Mistlands: +35% eitr regeneration and 20% less fire, frost, lightning and spirit damage taken", "cap.mistborn", 0.2f).And("mist.eitr", 0.35f)),
                Tree("runeblood.race", "Rune-sight", "Race", "runeblood", 2, Off,
                    B("Radius", 4, "SkillGain", "+30 m Rune-sight radius per rank", "power.radius", 30f, Fmt.Meters),
                    B("Mist Walk", 3, "SkillGain", "Rune-sight keeps the mist cleared 10 / 20 / 30 s longer (ranks 1-3)", "runesight.mist", 10f, Fmt.Sec),
                    B("Cooldown", 3, "EitrCost", "-7% Rune-sight cooldown per rank", "power.cooldown", 0.07f, Fmt.NegPct),
                    B("True Sight", 3, "Overflow", "Rune-sight marks every enemy within 40 m for 15 s: they glow and take 5% / 10% / 15% more damage from you (ranks 1-3)", "runesight.mark", 0.05f),
                    B("Eitr Burst", 3, "MaxEitr", "Rune-sight restores 8 eitr per rank", "runesight.eitr", 8f, Fmt.Flat),
                    K("Runebound Staves", 3, "EitrCost", "Staffs lose 50% less durability, and casting Rune-sight restores 25% of the durability of the staffs you have equipped", "dur.staff", 0.5f, Fmt.Pct).And("runesight.repair", 0.25f),
                    C("All-Seeing", 5, "Overflow", "Rune-sight marks the ground for 60 s. Within 20 m of the mark your spells deal 20% more damage", "cap.allSeeing", 0.2f)));

            // ------------------------------ Hearthfolk ------------------------------

            Race("hearthfolk", new Color(1f, 0.82f, 0.4f), Heightmap.Biome.Meadows,
                new Skills.SkillType[0],
                Tree("hearthfolk.off", "Crafting", "Tools, crops and shelter", "hearthfolk", 0, Def,
                    B("Tool Stamina", 3, "HomeStamina", "-3% tool stamina per rank", "stam.tool", 0.03f, Fmt.NegPct),
                    B("Animal Friend", 3, "PackInstinct", "Your tamed animals within 50 m of your own bed take 10% less damage per rank", "tame.homeProtect", 0.1f, Fmt.NegPct),
                    B("Pantry Reach", 1, "CarryWeight", "Crafting uses materials from your chests within 50 m (not chests someone has open, private chests or chests behind a ward you cannot open), and you pick up items from 2 m further away", "craft.storage", 1f, Fmt.Flag).And("pickup.range", 2f),
                    B("Roomy Chests", 3, "CarryWeight", "Chests you build after learning this are bigger, for everyone who opens them. Rank 1: wood chests hold 12 items instead of 10. Rank 2: iron chests hold 30 instead of 24. Rank 3: wardrobes get one more column on each side. Chests you built before stay as they are", "chest.size", 1f, Fmt.Flag),
                    B("Workshop Reach", 3, "HomeRegen", "Crafting station build radius increases by 5 m at rank 1 and 10 m at rank 2. Rank 3 also reduces fall damage by 20%", "station.buildRange", 5f, Fmt.Meters).Steps(5f, 10f, 10f).AtMax("fall", 0.2f),
                    B("Breeder", 3, "PackInstinct", "Your tamed animals breed 10% faster per rank", "tame.breed", 0.1f),
                    B("Egg Basket", 2, "HomeRegen", "Hens lay eggs 15% faster per rank", "farm.eggs", 0.15f),
                    K("Home Advantage", 3, "Bulwark", "Within 50 m of your own bed you take 10% less damage", "cap.homeAdvantage", 0.1f),
                    C("Unbreakable Hearth", 4, "Bulwark", "Rested and near a fire: take 15% less damage, regenerate 0.5 HP/s and spend 20% less stamina on blocks", "cap.unbreakable", 0.15f).And("hearth.regen", 0.5f).And("hearth.block", 0.2f)),
                Tree("hearthfolk.def", "Cooking", "Food, honey and mead", "hearthfolk", 1, Off,
                    B("Food Duration", 3, "HearthStrength", "Food lasts 8% longer per rank", "food.duration", 0.08f),
                    B("Cooking Combat", 3, "HearthStrength", "Food you cook or craft gives whoever eats it +1% damage per rank. It stacks with the same food as usual: the whole stack counts as yours", "cook.dmg", 0.01f),
                    B("Beehive Mastery", 2, "HearthStrength", "Each honey you collect has a 15% chance per rank to be doubled", "farm.honey", 0.15f),
                    B("Mead Potency", 3, "HealingReceived", "Meads you drink last 10% longer per rank. Restorative meads also restore 10% more health, stamina or eitr per rank", "mead.duration", 0.1f).And("mead.potency", 0.1f),
                    B("Watchful Cook", 1, "HearthStrength", "Food on your cooking stations never burns", "cook.noBurn", 1f, Fmt.Flag),
                    B("Bulk Cooking", 3, "HearthStrength", "When one craft makes 5 or more pieces (food, arrows, anything), 15% chance per rank of one extra piece", "craft.bulk", 0.15f),
                    B("Feast Master", 2, "HearthStrength", "Crafting a feast has a 25% chance per rank to make a second one", "craft.feast", 0.25f),
                    K("Mead Mastery", 3, "HearthStrength", "+1 mead when you tap a finished fermenter", "farm.mead", 1f, Fmt.Flat),
                    C("Base Regen", 4, "HomeRegen", "+8% health and stamina regeneration near a fire or bed. Food lasts 15% longer everywhere", "regen.nearBase", 0.08f, Fmt.Pct).And("food.duration", 0.15f)),
                Tree("hearthfolk.race", "Combat", "Protect the homestead", "hearthfolk", 2, new Color(1f, 0.82f, 0.4f),
                    B("Base Defense", 3, "HomeDamage", "+1.5% damage within 40 m of your own bed per rank", "dmg.nearBed", 0.015f),
                    B("Sword Training", 2, "MeleeDamage", "+3% sword damage per rank", "dmg.skill.Swords", 0.03f),
                    B("Three Square Meals", 1, "HearthStrength", "While you have three active foods, swords deal 10% more damage", "sword.threeMeals", 0.1f),
                    B("Trade Guard", 2, "Armor", "+2 armor in the Meadows or near a trader per rank", "armor.trade", 2f, Fmt.Flat),
                    B("Shield Training", 3, "BlockPower", "+5% block power with shields per rank", "block.shield", 0.05f),
                    B("Steady Guard", 2, "BlockPower", "Blocking costs 8% less stamina per rank", "stam.block", 0.08f, Fmt.NegPct),
                    B("Timed Parry", 2, "Riposte", "A perfectly timed shield block (parry) is 15% stronger per rank", "parry.shield", 0.15f),
                    K("Hearthfire Strike", 3, "EmberHeart", "Every shield block that absorbs damage heals you and allies within 10 m for 3 HP, or 6 HP near a lit campfire.", "cap.hearthfire", 3f, Fmt.Flag),
                    K("Shield Wall", 3, "Bulwark", "While you block with a shield, other players within 5 m take 10% less damage. Several Shield Walls do not stack. Other players need RentaZa installed", "cap.shieldWall", 0.1f),
                    C("Provider's Wrath", 4, "HearthStrength", "A kill while Rested restores 5 stamina and gives +8% damage for 20 s", "cap.providerWrath", 0.08f)));

            // Support tree (slot 3): Hearthsong upgrades.
            Tree("hearthfolk.support", "Hearthsong", "Team healing", "hearthfolk", 3, new Color(0.49f, 0.86f, 0.59f),
                 B("Radius", 2, "HearthStrength", "+2 m Hearthsong radius per rank", "power.radius", 2f, Fmt.Meters),
                 B("Cooldown", 2, "HearthStrength", "-6% Hearthsong cooldown per rank", "power.cooldown", 0.06f, Fmt.NegPct),
                 new Node {Name = "Fireside Song", MaxRank = 1, Cost = 2, Tier = Tier.Basic, Icon = "EmberHeart", Fmt = Fmt.Flag,
                     Text = "Sing Hearthsong within 3 m of a fire and its healing over time is doubled"}.And("hearth.fireDouble", 1f));

            // ------------------------------ Dwegir ------------------------------

            Race("dwegir", new Color(0.85f, 0.68f, 0.45f), Heightmap.Biome.None,
                new[] {Skills.SkillType.Pickaxes},
                Tree("dwegir.off", "Pickaxe", "Pickaxe combat and mining", "dwegir", 0, Off,
                    B("Pickaxe Damage", 5, "WPickaxe", "+3% pickaxe damage per rank, in combat and on rock and ore", "dmg.weapon", 0.03f).And("mine.pickaxe", 0.03f),
                    B("Deep Delve Duration", 3, "DeepFury", "+25 s Deep Delve per rank", "power.duration", 25f, Fmt.Sec).SavedAs("dwegir.race.Duration"),
                    B("Mining Yield", 3, "MiningPower", "+5% chance of extra ore per rank", "drop.ore", 0.05f),
                    B("Pick Swing", 3, "MeleeAttackSpeed", "+4% attack speed with pickaxes per rank", "speed.weapon", 0.04f),
                    B("Armor Breaker", 2, "Knockback", "Enemies you hit take 3% more damage from you for 8 s per rank", "sunder", 0.03f),
                    B("Twin Picks", 3, "WPickaxe", "Works with Artisan Mastery's dual pickaxes: +5% attack speed and -5% stamina use with them per rank. Your other pickaxe talents count them as pickaxes too (Masterwork Strike every 6th and Earthshaker every 8th hit, as they strike twice as fast)", "twin.picks", 0.05f).ForMod("Artisan Mastery", ArtisanCompat.Installed),
                    B("Miner's Breath", 3, "StaminaRegen", "+10% stamina regen while a pickaxe is in your hands per rank", "regen.stam.pick", 0.1f).SavedAs("dwegir.race.MinersBreath"),
                    B("Deep Delve Pickaxe Damage", 3, "WPickaxe", "+8% pickaxe damage during Deep Delve per rank", "delve.damage", 0.08f).SavedAs("dwegir.race.PickaxeDamage"),
                    B("Stamina Efficiency", 2, "MeleeStamina", "-12% pickaxe stamina during Deep Delve per rank", "delve.stamina", 0.12f, Fmt.NegPct).SavedAs("dwegir.race.StaminaEfficiency"),
                    B("Deep Delve Carry", 3, "CarryWeight", "+25 carry weight during Deep Delve per rank", "delve.carry", 25f, Fmt.Flat).SavedAs("dwegir.race.CarryWeight"),
                    B("Deep Delve Cooldown", 3, "DeepFury", "-8% Deep Delve cooldown per rank", "power.cooldown", 0.08f, Fmt.NegPct).SavedAs("dwegir.race.Cooldown"),
                    K("Earthshaker", 3, "Knockback", "Every 4th pickaxe hit on a creature sends out a shockwave: other enemies within 4 m take 30% of the hit as blunt damage with heavy stagger", "cap.earthshaker", 0.3f).SavedAs("dwegir.def.Earthshaker"),
                    K("Masterwork Strike", 3, "DeepFury", "Every 3rd pickaxe swing on ore deals double damage and restores 10 stamina", "cap.masterwork", 1f),
                    K("Stone Shoulders", 3, "PhysicalResist", "During Deep Delve you take 15% less damage", "dr.delve", 0.15f).SavedAs("dwegir.race.StoneShoulders"),
                    K("Depths Master", 3, "DeepFury", "During Deep Delve: +30% chance of extra ore and +5% Forge of Potential success (on top of Deep Delve's own +5%; up to 100%)", "delve.yield", 0.3f).And("delve.forge", 0.05f).SavedAs("dwegir.race.DepthsMaster"),
                    C("Deep Breaker", 4, "MiningPower", "+25% pickaxe damage against rock and ore, and +25% stagger on pickaxe hits against creatures", "mine.pickaxe", 0.25f, Fmt.Pct).And("stagger.weapon", 0.25f)),
                Tree("dwegir.def", "Forge & Armor", "Smithing, equipment and protection", "dwegir", 1, Def,
                    B("Crafted Power", 3, "WPickaxe", "Weapons you crafted yourself deal +3% damage per rank", "dmg.crafted", 0.03f).SavedAs("dwegir.off.CraftedPower"),
                    B("Weapon Durability", 3, "Steady", "Weapons, tools and shields lose 10% less durability per rank", "dur.weapon", 0.1f).SavedAs("dwegir.off.WeaponDurability"),
                    B("Smelter's Luck", 3, "MiningPower", "Each bar from a smelter or blast furnace has a 10% chance per rank to come out doubled, while you are within 30 m of it", "smelt.extra", 0.1f).SavedAs("dwegir.off.SmeltersLuck"),
                    B("Forge Reach", 1, "CarryWeight", "Crafting uses materials from your chests within 50 m (not chests someone has open, private chests or chests behind a ward you cannot open)", "craft.storage", 1f, Fmt.Flag).SavedAs("dwegir.off.ForgeReach"),
                    B("Base Health", 4, "MaxHealth", "+2 max health per rank; at rank 4 also +1 health regen (every 10 s, like food). Ranks open after The Elder, Bonemass, Moder and Yagluth", "hp.flat", 2f, Fmt.Flat).AtMax("regen.flat", 0.1f).GatesExisting("defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking"),
                    B("Carry Weight", 3, "CarryWeight", "+10 carry weight per rank", "carry", 10f, Fmt.Flat),
                    B("Pouch Mastery", 4, "CarryWeight", "Items in the light slots weigh 10% / 15% / 20% less at ranks 1-3 (on top of the half weight); rank 4 adds a third light slot under the first two", "pouch.factor", 0.05f, Fmt.NegPct).Steps(0.1f, 0.15f, 0.2f, 0.2f).AtMax("pouch.slots", 1f),
                    B("Underground Armor", 3, "Armor", "+4 armor in caves, crypts and mines per rank", "armor.underground", 4f, Fmt.Flat),
                    B("Crafted Armor", 2, "Armor", "Armor you crafted yourself gives 3% more armor per rank", "armor.crafted", 0.03f),
                    B("Armor Durability", 3, "Armor", "Worn armor loses 10% less durability per rank", "dur.armor", 0.1f),
                    B("Shield Smith", 3, "BlockPower", "Shields you crafted yourself get +5% block power per rank", "block.crafted", 0.05f),
                    B("Thrifty Smith", 3, "CarryWeight", "Crafting or upgrading at a workbench or forge: 10% chance per rank to keep 1 of the materials", "craft.thrifty", 0.1f),
                    B("Forge-Born", 3, "ElementResist", "-5% fire damage taken per rank", "resist.fire", 0.05f, Fmt.NegPct),
                    B("Toolsmith", 3, "Steady", "Axes and pickaxes lose 10% less durability and use 5% less stamina per rank", "dur.tool", 0.1f).And("stam.swingTool", 0.05f),
                    B("Keen Tools", 3, "MiningPower", "Axes chop and pickaxes mine 8% harder per rank (trees, rock and ore)", "chop.pct", 0.08f).And("mine.pickaxe", 0.08f),
                    K("Stone Skin", 3, "PhysicalResist", "Underground you take 10% less slash, pierce and blunt damage", "cap.stoneSkin", 0.1f),
                    K("Stone Ward", 3, "BlockPower", "You and other players within 8 m take 8% less damage. Several Stone Wards do not stack. Other players need RentaZa installed", "cap.stoneWard", 0.08f),
                    K("Tool Master", 3, "Steady", "Axes, pickaxes, the hoe, the cultivator, the butcher knife and the Abyssal Harpoon have 50% more max durability", "dur.toolMax", 0.5f, Fmt.Pct),
                    C("Living Vein", 4, "DeepFury", "Near an ore vein or with Deep Delve active: regenerate 2 HP/s and take 20% less damage", "cap.livingVein", 0.2f)),
                Tree("dwegir.race", "Anvil", "Upgrades, weapons and the Forge of Potential", "dwegir", 2, Off,
                    B("Weapon Upgrades", 3, "WPickaxe", "Weapon and shield upgrades at a workbench or forge cost 10% fewer materials per rank (at least 1 of each)", "upgrade.weapon", 0.1f),
                    B("Armor Upgrades", 3, "Armor", "Armor upgrades at a workbench or forge cost 10% fewer materials per rank (at least 1 of each)", "upgrade.armor", 0.1f),
                    B("Edge Smith", 3, "Steady", "Weapons and shields you crafted yourself have 10% more max durability per rank", "dur.craftedWeapon", 0.1f),
                    B("Plate Smith", 2, "Armor", "Armor you crafted yourself gives +0.5 armor per quality level per rank", "armor.plate", 0.5f, Fmt.Flat),
                    B("Idol Smith", 1, "DeepFury", "Craft Forge of Potential idols at the forge: Wooden 5 copper, Bronze 5 bronze, Iron 5 iron, Silver 5 silver, Black Metal 5 black metal, Black Marble 5 black marble + 5 silver + 5 soft tissue, Flametal 5 flametal Opens after Bonemass.", "idol.smith", 1f, Fmt.Flag).Gates("defeated_bonemass").SavedAs("dwegir.off.IdolSmith"),
                    B("Forgemaster", 3, "DeepFury", "Forge of Potential: +5% upgrade success per rank, on top of the racial bonus. Success stops at 95%, or 100% while Deep Delve lasts. Rank 1 opens after Moder, rank 2 after Yagluth, rank 3 after The Queen", "forge.bonus", 0.05f).Gates("defeated_dragon", "defeated_goblinking", "defeated_queen").SavedAs("dwegir.off.ForgeMastery"),
                    B("Salvager", 3, "MiningPower", "Dismantle weapons, shields, armor, capes, belts and trinkets, modded ones too: at the crafting station its recipe needs, hover the item in your inventory or an open chest and press the Dismantle key (End) and confirm in the popup. You get back 50% / 60% / 70% of its level 1 materials (upgrades, idols and Epic Loot enchantments do not come back)", "salvage", 0.5f, Fmt.Pct).Steps(0.5f, 0.6f, 0.7f),
                    B("Smith's Fortune", 3, "HearthStrength", "Crafting anything but food, meads and potions: 3% / 5% / 7% chance to make a second one (a whole second batch of nails or arrows, a second sword). The copy is a plain new item: no properties from other mods. Upgrades do not count", "craft.fortune", 0.03f, Fmt.Pct).Steps(0.03f, 0.05f, 0.07f),
                    K("Master Weaponsmith", 3, "WPickaxe", "1 in 4 first upgrades (level 1 to 2) of weapons and shields at a workbench or forge cost no materials", "cap.masterWeapon", 1f),
                    K("Master Armorer", 3, "Armor", "1 in 4 first upgrades (level 1 to 2) of armor at a workbench or forge cost no materials", "cap.masterArmor", 1f),
                    K("Steady Hands", 3, "Steady", "A failed Forge of Potential upgrade never breaks the item: at worst it loses a level", "cap.steadyHands", 1f),
                    C("Master of the Forge", 4, "DeepFury", "+5% Forge of Potential success (up to 95%, or 100% while Deep Delve lasts), and weapon and armor upgrades cost 10% fewer materials", "forge.bonus", 0.05f, Fmt.Pct).And("upgrade.weapon", 0.1f).And("upgrade.armor", 0.1f)));

            // Paths are connected only after every race tree exists, and only for slots 0 to 2.
            // Hearthsong and the profession trees built after this line are never passed to
            // Connect.
            foreach (var t in Trees.Where(t => t.Slot < 3)) TalentPaths.Connect(t);
            // BuildProfessions runs after the Connect loop, so the Hunting Lodge is appended to
            // Trees last and is never linked. Because every tree is built in the static
            // constructor, the first access to any Talents member builds them all at once. An
            // exception anywhere in this constructor, for example from a node whose Name is null
            // reaching the Where call in Tree, leaves the type unusable: every later access to
            // Talents then throws a TypeInitializationException.
            BuildProfessions();
        }

        // ------------------------------------------------------------------
        // Profession trees.
        // ------------------------------------------------------------------

        private static void BuildProfessions()
        {
            // A profession tree with no nodes here. It belongs to wildwood, so Active counts it
            // for that race. As a slot 3 tree it gets no starters and no path connection.
            Professions.Lodge = Tree("wildwood.hunt", "Hunting Lodge", "Trophy masteries", "wildwood", 3,
                new Color(0.78f, 0.62f, 0.40f));
        }

        // The tree set for the current race: that race's trees. Without a race, or with a race that
        // has no trees, only the common default trees count.
        internal static bool Active(TreeDef t)
        {
            // Read on every call, so a race change is seen at once by Active and ActiveTrees.
            string race = Progress.RaceId;
            // The race's own trees replace the default trees entirely: with a race that has trees,
            // the "off" and "def" trees with a null Race are inactive. A null race, or one with no
            // trees, falls back to the default trees only.
            if (race == null || !Trees.Any(x => x.Race == race)) return t.Race == null;
            // The fallback test scans all of Trees on every call, and ActiveTrees calls Active
            // once per tree, so each enumeration of ActiveTrees costs a number of checks that
            // grows with the square of the tree count. Race ids compare with ordinal,
            // case-sensitive string equality. With "wildwood" the active set is wildwood.off,
            // .def, .race and the Hunting Lodge; with "hearthfolk" it is the three race trees plus
            // Hearthsong; an id no tree uses, or "Wildwood" with a capital letter, falls back to
            // "off" and "def".
            return t.Race == race;
        }

        // Boss gate for keystones and capstones: per race where listed, else the default.
        internal static string GateBoss(TreeDef t, Tier tier, int slot)
        {
            // g is filled only when TryGetValue succeeds. The slot argument is read by the default
            // branch alone and is passed in rather than taken from t, so a caller can ask for any
            // slot's gate; with a null t or a tree without a race, the default gates apply.
            // Examples: frostborn gives "defeated_gdking" for a keystone and "defeated_bonemass"
            // for a capstone; the default "off" tree's Executioner in slot 0 gives
            // "defeated_bonemass"; a slot 2 capstone of a race not in RaceGates gives
            // "defeated_dragon". Race names match the dictionary keys exactly, case included.
            string[] g;
            // A race listed in RaceGates uses its pair whatever the slot. Any tier other than
            // Keystone reads the capstone entry, index 1.
            if (t != null && t.Race != null && RaceGates.TryGetValue(t.Race, out g))
                return tier == Tier.Keystone ? g[0] : g[1];
            // Default gates apply to the common trees and to unlisted races. Keystones need The
            // Elder. Capstones need Moder in slot 2 and Bonemass in any other slot.
            return tier == Tier.Keystone ? "defeated_gdking" : slot == 2 ? "defeated_dragon" : "defeated_bonemass";
        }

        /// <summary>
        /// Evaluated lazily each time it is enumerated, so it always follows the current race.
        /// </summary>
        internal static IEnumerable<TreeDef> ActiveTrees { get { return Trees.Where(Active).OrderBy(t => t.Slot); } }
        /// <summary>
        /// Null when the active set has no tree in that slot.
        /// </summary>
        internal static TreeDef ActiveTree(int slot) { return ActiveTrees.FirstOrDefault(t => t.Slot == slot); }

        // ------------------------------------------------------------------
        // Value cache. Built lazily, dropped by Invalidate and whenever the
        // race changes.
        // ------------------------------------------------------------------
        private static Dictionary<string, float> values;
        /// <summary>
        /// Starts null, which matches a null race, so the first build with no race is kept.
        /// </summary>
        private static string valuesRace;
        /// <summary>
        /// Only clears the cache; the next V call rebuilds it from Progress.
        /// </summary>
        internal static void Invalidate() { values = null; }

        /// <summary>
        /// Here node ranks become numbers: V returns the sum, over the active trees, of every
        /// bought node's contribution to key. The first call after the cache is dropped walks every
        /// node of the active set; later calls are a single dictionary lookup. Keys added with And
        /// scale directly: Unbreakable Hearth at rank 1 gives "hearth.regen" 0.5 * 1 = 0.5 and
        /// "hearth.block" 0.2 * 1 = 0.2, while its first key, "cap.unbreakable", goes through
        /// ValueAt instead.
        /// </summary>
        internal static float V(string key)
        {
            // Before progress has loaded, every key reads as 0 and no cache is built, so nothing
            // computed from unloaded ranks is kept.
            if (!Progress.Loaded) return 0f;
            // The cache remembers which race it was built for, so a race change drops it here even
            // if Invalidate was never called. Ranks bought or refunded are not detected this way:
            // whatever changes ranks must call Invalidate, or V keeps returning the old sums.
            if (Progress.RaceId != valuesRace) { values = null; valuesRace = Progress.RaceId; }
            // Invalidate and a race change both land here. The rebuild covers every key at once,
            // so the first V call after either one pays for a full pass whichever key it asks for,
            // and the calls after it pay only for a lookup. The new dictionary is stored in values
            // before it is filled and is only filled inside this block, so between rebuilds its
            // contents never change.
            if (values == null)
            {
                // The totals cover only the active trees, so the same key can sum differently for
                // each race. That includes any slot 3 tree of the race, such as Hearthsong or the
                // Hunting Lodge.
                values = new Dictionary<string, float>();
                // ActiveTrees reads Progress.RaceId again through Active, so the trees summed are
                // those of the race the cache was just tagged with above. For hearthfolk the pass
                // covers four trees, the three race trees and Hearthsong; for wildwood, its three
                // race trees and the empty Hunting Lodge; for a player without a race, only "off"
                // and "def". Slot order does not change the totals, because every contribution is
                // simply added.
                foreach (var t in ActiveTrees)
                    foreach (var n in t.Nodes)
                    {
                        // Planned nodes never count, whatever rank the save holds for them. P
                        // gives them no keys anyway.
                        if (n.Planned) continue;
                        // The rank is read from Progress at rebuild time, not from the node, so a
                        // rank change shows in V only once the cache has been dropped. Any rank of
                        // 0 or below contributes nothing to any key, the max bonus included. A
                        // rank above MaxRank is not clamped in this loop: it feeds ValueAt and the
                        // And multipliers as it is, and it still passes the max-bonus test further
                        // down.
                        int rank = Progress.EffectiveRank(n);
                        // Unbought nodes add no entry at all. A key no node has reached is simply
                        // missing and reads as 0 below.
                        if (rank <= 0) continue;
                        // Keys holds the pairs in the order And added them, so the key given to B,
                        // K or C is index 0 and every chained And follows it. Dwegir's Pickaxe
                        // Damage puts "dmg.weapon" first and "mine.pickaxe" second; at rank 2 the
                        // second adds 0.03 * 2 = 0.06, while the first takes whatever ValueAt(2)
                        // returns. A node with an empty Keys list adds nothing here, though it can
                        // still reach the max-bonus step below.
                        for (int i = 0; i < n.Keys.Count; i++)
                        {
                            // kv.Value is the per-rank number passed to And. For index 0 it is not
                            // read in this loop at all, because ValueAt supplies the amount for
                            // the whole rank; the first key's total is therefore whatever ValueAt
                            // returns for that rank, not necessarily kv.Value times the rank.
                            var kv = n.Keys[i];
                            // Shared keys stack across nodes and trees. For dwegir, "mine.pickaxe"
                            // gathers Pickaxe Damage's And value of 0.03 per rank, Keen Tools'
                            // 0.08 per rank and Deep Breaker's first key: at ranks 5 and 3 the two
                            // And parts give 0.15 + 0.24 = 0.39, and Deep Breaker's ValueAt is
                            // added on top. Inside one tree it works the same way, as with
                            // hearthfolk "food.duration" from Food Duration's first key and Base
                            // Regen's extra 0.15.
                            float cur;
                            // Every key on a node adds into one shared total, so nodes in
                            // different active trees with the same key stack. Only the first key
                            // goes through the node's ValueAt. Keys added later with And scale
                            // straight with rank: Blood Price and Blood Ward at rank 3 each give
                            // "shield.duration" 10 * 3 = 30, summed to 60.
                            values[kv.Key] = (values.TryGetValue(kv.Key, out cur) ? cur : 0f)
                                + (i == 0 ? n.ValueAt(rank) : kv.Value * rank);
                        }

                        // The max-rank bonus is added once, as a flat value, and only when the
                        // rank has reached MaxRank; it does not scale with rank. Workshop Reach
                        // adds its 0.2 "fall" at rank 3 and nothing at ranks 1 or 2.
                        if (n.MaxBonusKey != null && rank >= n.MaxRank)
                        {
                            // Examples of the flat bonus: Base Health at rank 4 adds 0.1 to
                            // "regen.flat", Pouch Mastery at rank 4 adds 1 to "pouch.slots", and
                            // Cinder Slam at rank 3 adds 1 to "cinder.scorch". Ranks 1 to 3 of
                            // Base Health add nothing to that key. The test is rank >= MaxRank
                            // rather than equality, so a rank read above MaxRank still earns the
                            // bonus, and still only once.
                            float cur;
                            // The bonus adds into the same totals as regular keys, so if another
                            // active node also uses the MaxBonusKey, V returns the two summed, and
                            // Has reports the key present once the sum is positive. A node carries
                            // at most one max bonus, since it has a single MaxBonusKey and a
                            // single MaxBonusValue.
                            values[n.MaxBonusKey] = (values.TryGetValue(n.MaxBonusKey, out cur) ? cur : 0f) + n.MaxBonusValue;
                        }
                    }
            }

            // The lookup uses the dictionary's default string comparison, which is ordinal and
            // case-sensitive, so "Dmg.melee" does not find "dmg.melee". After a rebuild the cache
            // holds only keys reached by some bought node, so its size follows the player's
            // purchases, not the number of keys defined. The value returned is the sum from the
            // last rebuild; nothing on this path rereads Progress.
            float v;
            // A key that is unknown, misspelt or not yet bought returns 0, never throws.
            return values.TryGetValue(key, out v) ? v : 0f;
        }

        /// <summary>
        /// True only for a positive total. Reductions (NegPct) are stored as positive amounts, so
        /// Has works for them too. A flag bought at rank 1 with its default value of 1 reads as
        /// present.
        /// </summary>
        internal static bool Has(string key) { return V(key) > 0f; }

        // ------------------------------------------------------------------
        // Race weapon checks: the skill must be one of the active race's
        // weapon skills; two-handed axes other than dual or berserkr axes
        // do not count.
        // ------------------------------------------------------------------
        internal static bool RaceWeapon(ItemDrop.ItemData w, Skills.SkillType s)
        {
            // The skill must be a race weapon, and a two-handed axe never counts, even though its
            // skill is Axes.
            return RaceWeapon(s) && !IsTwoHandedAxe(w);
        }

        /// <summary>
        /// The tests run cheapest first: skill type, then item type, then the prefab name. A
        /// one-handed Axes weapon stops at the item type test with false; a two-handed one goes on
        /// to the name test, where a prefab name containing "dual" or "berzerkr" anywhere, in any
        /// case, gives false and every other name gives true. RaceWeapon(w, s) uses the result to
        /// refuse such axes even though Axes is in the berserkir weapon array, and this check reads
        /// the item's own skill, not the s argument.
        /// </summary>
        internal static bool IsTwoHandedAxe(ItemDrop.ItemData w)
        {
            // A null item, or one that is not an Axes weapon, is never a two-handed axe.
            if (w == null || w.m_shared.m_skillType != Skills.SkillType.Axes) return false;
            // Only ItemType.TwoHandedWeapon goes on to the name test; any other item type on an
            // Axes weapon counts as not two-handed, so such a weapon always passes RaceWeapon's
            // axe test.
            if (w.m_shared.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeapon) return false;
            // A missing drop prefab gives an empty name, so a two-handed axe without a prefab
            // counts as two-handed.
            string prefab = w.m_dropPrefab ? w.m_dropPrefab.name.ToLowerInvariant() : "";
            // The prefab name is lowercased first, so the "berzerkr" and "dual" checks ignore
            // case. Any two-handed Axes weapon without either word counts.
            return !prefab.Contains("berzerkr") && !prefab.Contains("dual");
        }

        /// <summary>
        /// ActiveTree(0) enumerates ActiveTrees, so every call re-runs Active over all trees and
        /// sorts them; a caller checking many skills in one frame pays that each time. Examples:
        /// with berserkir active, Axes and Unarmed give true and Swords false; frostborn counts
        /// only Bows, ashkin Clubs, mirewalkers Knives, wildwood Spears and dwegir Pickaxes. This
        /// overload never sees an item, so a two-handed axe still passes here; only RaceWeapon(w,
        /// s) adds the axe test.
        /// </summary>
        internal static bool RaceWeapon(Skills.SkillType s)
        {
            // Weapon skills are read from the slot 0 tree. The default tree has a null Race, so
            // without a race no skill counts.
            var t = ActiveTree(0);
            // SkillType.None never matches. Races with an empty weapon array, runeblood and
            // hearthfolk, never match any skill.
            return t != null && t.Race != null && s != Skills.SkillType.None && Array.IndexOf(t.Weapon, s) >= 0;
        }

        // The race's home biome. For a race without one, being inside an interior counts as home.
        internal static bool AtHome(Player p)
        {
            // Home is read from the slot 0 race tree. A null player, or no race trees, means never
            // at home.
            var t = ActiveTree(0);
            // A null player returns false before any biome or interior test. The result is
            // recomputed on each call from the player and the race's slot 0 tree, with nothing
            // cached, so a player who crosses a biome border sees the change on the very next
            // call. A dwegir is at home inside any interior, a frostborn only in the Mountains, a
            // wildwood only in the Black Forest, and a player on the default trees nowhere.
            if (t == null || t.Race == null || p == null) return false;
            // Underground races are at home inside any interior, whatever the biome. Every other
            // race needs the biome to equal its home exactly.
            return t.HomeUnderground
                ? p.InInterior()
                : p.GetCurrentBiome() == t.Home;
        }

        /// <summary>
        /// Stored values are always magnitudes, and the format adds the sign and unit. NegPct shows
        /// a stored 0.03 as "-3%". Flag, and any other format without a case, shows nothing.
        /// </summary>
        internal static string FormatValue(Fmt f, float v)
        {
            // Each case rounds through a custom numeric format string when the text is built, so
            // the stored value itself keeps full precision. f alone chooses the sign and unit,
            // which means a caller passes the stored magnitude together with the node's Fmt. Rage
            // Damage's per-rank 0.05 shows as "+5%" under Pct, and Heavy Arrow's 0.1 as "+10%".
            switch (f)
            {
                // Fractions become percents with at most one decimal: 0.025 becomes "+2.5%" and
                // 0.015 becomes "+1.5%". ToString uses the current culture, so the decimal
                // separator follows the player's locale.
                case Fmt.Pct: return "+" + (v * 100f).ToString("0.#") + "%";
                // The same one-decimal rounding as Pct, with a minus sign in front: Steady Aim's
                // 0.08 shows as "-8%", Patient Draw's 0.2 as "-20%" and berserkir Blood Price's
                // 0.15 as "-15%". Animal Friend is built with NegPct too, so its 0.1 shows as
                // "-10%" like the stamina and damage-taken reductions.
                case Fmt.NegPct: return "-" + (v * 100f).ToString("0.#") + "%";
                // Flat values keep up to two decimals: 0.15 becomes "+0.15", 5 becomes "+5" and
                // 0.005 becomes "+0.01".
                case Fmt.Flat: return "+" + v.ToString("0.##");
                // Like Flat, but with a minus sign and up to two decimals: 1.5 shows as "-1.5" and
                // 2 as "-2".
                case Fmt.NegFlat: return "-" + v.ToString("0.##");
                // Seconds, meters and HP keep one decimal with the unit added: 4 becomes "+4 s"
                // and 0.1 becomes "+0.1 s".
                case Fmt.Sec: return "+" + v.ToString("0.#") + " s";
                // The Sec layout with " m" instead: Cinder Burst's Radius 1 shows "+1 m",
                // Beastcall's Radius 2 "+2 m", Workshop Reach's 5 "+5 m" and Rune-sight's Radius
                // 30 "+30 m".
                case Fmt.Meters: return "+" + v.ToString("0.#") + " m";
                // One decimal as well: Shadow Feast's 5 shows "+5 HP", Cinder Ward's 5 "+5 HP" and
                // On-Kill Heal's 0.5 "+0.5 HP".
                case Fmt.Hp: return "+" + v.ToString("0.#") + " HP";
                // Flag nodes show no number even when their stored value is not 1: Kindled stores
                // 5, Hearthfire Strike 3 and Rune Echo 0.3, all with Fmt.Flag, so for them the
                // amount appears only in their Text.
                default: return "";
            }
        }
    }
}
