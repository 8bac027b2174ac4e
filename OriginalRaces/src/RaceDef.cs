/*
 * Defines each playable race as a plain data record and keeps the whole roster in one static list.
 * A RaceDef carries the race's texts, its power and cooldown, its bonus flags and skills, and its
 * look. Races.All is built once, with eight entries in the order shown. Races.Get finds an entry
 * by its Id, and Races.SkillName turns a skill enum value into display text. The list and its
 * records are public and mutable, so a change made to any field is seen by every reader.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace OriginalRaces
{
    // One race for the team mod. Each race sets bonuses, a power and the look:
    // skin, hair and beard tint and preset styles.
    public class RaceDef
    {
        /// <summary>
        /// This key ties the record to Races.Get and to the RaceTexts dictionaries. Every shown Id
        /// is lowercase, and lookups compare it exactly, so case matters.
        /// </summary>
        public string Id;
        public string Name, Tagline, Lore;

        public string PowerName;
        /// <summary>
        /// Each shown race uses a different PowerKind member, so no two races share a power.
        /// </summary>
        public PowerKind Power;
        /// <summary>
        /// Shown values run from 300 (Ashkin) to 1200 (Wildwood), and Berserkir is the only race
        /// set to 0.
        /// </summary>
        public float Cooldown;          // seconds; 0 = no cooldown (e.g. Rage)

        /// <summary>
        /// This is nullable. Wildwood kin, Runeblood, Hearthfolk, Dwegir and Berserkir leave it
        /// null for no resistance, while the other three each name one damage type.
        /// </summary>
        public HitData.DamageType? Resist;     // race resistance
        /// <summary>
        /// Races that set only Skill1 leave Skill2 at the default value of Skills.SkillType.
        /// </summary>
        public Skills.SkillType Skill1, Skill2;
        public bool EitrFromFood;       // Runeblood: bonus edible eitr
        public bool TradeGold;          // Hearthfolk: more coins from trading
        public bool RawFoodBonus;       // Wildwood: raw food lasts much longer
        public bool ArmorStyle;         // Mirewalkers: armor bonuses in light and medium armor
        public bool CraftDurability;    // Dwegir: crafted gear lasts longer
        public bool Pouch;              // Dwegir: smith's pouch
        public bool Berserk;            // Berserkir: Rage system, no trinkets, penalties
        /// <summary>
        /// Only Wildwood sets BonusVsAnimals, and only Mirewalkers set BonusVsUndead.
        /// </summary>
        public bool BonusVsAnimals, BonusVsUndead;
        /// <summary>
        /// Only Runeblood sets this, and it also leaves PresetBeard null.
        /// </summary>
        public bool NoBeard;
        /// <summary>
        /// Both default to 1, so races that don't set them keep that value. Only Frostborn (stamina
        /// 1.1) and Wildwood (health 1.25) change them.
        /// </summary>
        public float HealthRegen = 1f, StaminaRegen = 1f;
        public bool UpgradeLuck;        // Dwegir: better upgrades
        public bool Agile;              // Frostborn: jumping and surviving falls
        public bool BaseHealth;         // Runeblood: small maximum-health bonus
        public bool BaseStamina;        // Dwegir: small maximum-stamina bonus
        /// <summary>
        /// Only Mirewalkers set this (Swim), and Skill4 below (Fishing) is likewise set for them
        /// alone.
        /// </summary>
        public Skills.SkillType Skill3;
        /// <summary>
        /// Ashkin use the top of the range at 1, which goes with their RequireDarkSkin flag.
        /// </summary>
        public float SkinDarkness;      // 0 very light .. 1 dark
        /// <summary>
        /// Every race sets HairTone and HairLevel, and the shown values for both lie between 0.05
        /// and 1.
        /// </summary>
        public float HairTone;
        public float HairLevel;
        /// <summary>
        /// These hold customization tokens with the $customization_ prefix. PresetBeard is null for
        /// Runeblood.
        /// </summary>
        public string PresetHair, PresetBeard;
        /// <summary>
        /// Only Frostborn fill these arrays; for every other race they stay null, so a reader has
        /// to check for null before iterating. Frostborn's PresetHair and PresetBeard are the first
        /// entry of each array.
        /// </summary>
        public string[] RequiredHair, RequiredBeard;
        public bool RequireDarkSkin;    // Ashkin
        /// <summary>
        /// The three-argument Color constructor sets alpha to 1, so every race's accent is fully
        /// opaque.
        /// </summary>
        public Color Accent;

        /// <summary>
        /// Every shown race sets Role, RoleText, Shines, Strengths and WeakSpots.
        /// </summary>
        public string Role, RoleText, Shines;
        /// <summary>
        /// Every race has three strengths, and each has two weak spots except Berserkir, which has
        /// three.
        /// </summary>
        public string[] Strengths, WeakSpots;
        public Skills.SkillType Skill4;
        public bool ToolStamina;        // Hearthfolk: tools cost less stamina
    }
    /// <summary>
    /// This static class holds the roster list and the helpers that read it.
    /// </summary>
    public static class Races
    {
        /// <summary>
        /// The field is readonly, but the list and its RaceDefs are not, so entries added, removed
        /// or edited at runtime are seen by Get and every other reader. Ids must stay unique,
        /// because Get returns the first match.
        /// </summary>
        public static readonly List<RaceDef> All = new List<RaceDef> {
            new RaceDef {
                // Frostborn are the only entry with RequiredHair and RequiredBeard: twelve hair
                // keys and eleven beard keys.
                Id = "frostborn", Role = "Scout & night hunter",
                RoleText = "Leads the way through the mountains and the night. Strong bows, high jumps and no fear of the cold make the Frostborn the team's eyes and ranged cover.",
                Strengths = new[]{"Mountain and night expeditions", "Ranged support with bows",
                    "Climbing, jumping and surviving falls"},
                WeakSpots = new[]{"Little help with building, farming or trade",
                    "No fire or poison protection"},
                Name = "Frostborn", Tagline = "The Mountain clans",
                Shines = "Mid game in the Mountains, and every night",
                Lore = "When the world-tree shook, some souls fell not on the Meadows but on the high ice. They hunt drakes by starlight, sleep in the snow, and wear beard and hair long against the wind.",
                Resist = HitData.DamageType.Frost, StaminaRegen = 1.1f, Skill1 = Skills.SkillType.Bows, Agile = true,
                PowerName = "Glacier Skin", Power = PowerKind.GlacierSkin, Cooldown = 600f,
                SkinDarkness = 0.05f, HairTone = 0.85f, HairLevel = 0.95f,
                PresetHair = "$customization_hair06", PresetBeard = "$customization_beard01",
                RequiredHair = new[]{"$customization_hair06", "$customization_hair11", "$customization_hair01",
                    "$customization_hair30", "$customization_hair13", "$customization_hair04",
                    "$customization_hair02", "$customization_hair16", "$customization_hair18",
                    "$customization_hair27", "$customization_hair35", "$customization_hair37"},
                RequiredBeard = new[]{"$customization_beard01", "$customization_beard02", "$customization_beard04",
                    "$customization_beard05", "$customization_beard06", "$customization_beard08",
                    "$customization_beard11", "$customization_beard12", "$customization_beard16",
                    "$customization_beard18", "$customization_beard19"},
                Accent = new Color(0.62f, 0.82f, 1f)
            },
            new RaceDef {
                Id = "ashkin", Role = "Vanguard & ore breaker",
                RoleText = "Stands in front with club and hammer, breaks enemy groups with Cinder Burst and mines the hard ores of the burning south.",
                Strengths = new[]{"Holding the front against groups", "Mining (Pickaxes)",
                    "The fire-heavy south"},
                WeakSpots = new[]{"No ranged or stealth bonuses", "No healing or support for others"},
                Name = "Ashkin", Tagline = "Children of the Surtling forge",
                Shines = "Late game in the Ashlands",
                Lore = "Their forefathers tended the fire-pits of the burning south until the ash darkened their skin for good. Ashkin trust the hammer over the blade, and embers still sleep in their blood.",
                Resist = HitData.DamageType.Fire, Skill1 = Skills.SkillType.Clubs, Skill2 = Skills.SkillType.Pickaxes,
                PowerName = "Cinder Burst", Power = PowerKind.CinderBurst, Cooldown = 300f,
                SkinDarkness = 1f, HairTone = 0.15f, HairLevel = 0.05f, RequireDarkSkin = true,
                PresetHair = "$customization_hair05", PresetBeard = "$customization_beard17",
                Accent = new Color(1f, 0.55f, 0.25f)
            },
            new RaceDef {
                Id = "mirewalkers", Role = "Crypt delver & fisher",
                RoleText = "Clears the sunken crypts for iron, slips past what the team cannot fight yet, and keeps the larder full of fish.",
                Strengths = new[]{"Undead and swamp crypts", "Stealth and knives", "Fishing and swimming"},
                WeakSpots = new[]{"Fragile in open, stand-up fights", "Armor bonuses only in light and medium armor"},
                Name = "Mirewalkers", Tagline = "Keepers of the sunken crypts",
                Shines = "Early to mid game in the Swamp",
                Lore = "Born where the old dead lie half-drowned, Mirewalkers learn early that silence keeps you alive. They move through fog as if it were made for them, in hide light enough to run in.",
                Resist = HitData.DamageType.Poison, Skill1 = Skills.SkillType.Knives, Skill2 = Skills.SkillType.Sneak,
                ArmorStyle = true, BonusVsUndead = true,
                Skill3 = Skills.SkillType.Swim, Skill4 = Skills.SkillType.Fishing,
                PowerName = "Bogveil", Power = PowerKind.Bogveil, Cooldown = 480f,
                SkinDarkness = 0.3f, HairTone = 0.3f, HairLevel = 0.2f,
                PresetHair = "$customization_hair11", PresetBeard = "$customization_beard03",
                Accent = new Color(0.55f, 0.8f, 0.45f)
            },
            new RaceDef {
                Id = "wildwood", Role = "Hunter & provider",
                RoleText = "Brings home meat, hides and trophies for the whole team: more damage to animals, beasts that fight at their side, and raw food that lasts longer.",
                Strengths = new[]{"Meat, hides and trophies from animals",
                    "Holding the line with spear and shield", "Long trips living off the land"},
                WeakSpots = new[]{"No resistances", "No magic or building bonuses"},
                Name = "Wildwood kin", Tagline = "Grove-folk of the Black Forest",
                Shines = "Early game in the Black Forest; hunting all game long",
                Lore = "Raised under the oldest pines, the Wildwood kin live off what the forest gives and mend like it after fire. They hold the line with spear and shield, and an old pact lets them call beasts to their side.",
                HealthRegen = 1.25f, Skill1 = Skills.SkillType.Spears, Skill2 = Skills.SkillType.Blocking,
                RawFoodBonus = true, BonusVsAnimals = true,
                PowerName = "Beastcall", Power = PowerKind.Beastcall, Cooldown = 1200f,
                SkinDarkness = 0.45f, HairTone = 0.7f, HairLevel = 0.5f,
                PresetHair = "$customization_hair01", PresetBeard = "$customization_beard02",
                Accent = new Color(0.45f, 0.75f, 0.35f)
            },
            new RaceDef {
                Id = "runeblood", Role = "Mage & pathfinder",
                RoleText = "Strikes with elemental and blood magic from range, reveals the land ahead and walks the Mistlands where others lose their way.",
                Strengths = new[]{"Elemental and blood magic", "Mapping new land (Rune-sight)",
                    "Exploring the Mistlands"},
                WeakSpots = new[]{"Needs eitr food to shine", "Fragile up close"},
                Name = "Runeblood", Tagline = "Seers of the Mist",
                Shines = "Late game in the Mistlands, once you have eitr food",
                Lore = "They drank the dark sap that seeps from the bones of fallen giants and woke with runes under their skin. Runeblood draw more eitr from every meal and read the land as others read a carved stone.",
                BaseHealth = true, Skill1 = Skills.SkillType.ElementalMagic, Skill2 = Skills.SkillType.BloodMagic,
                EitrFromFood = true,
                PowerName = "Rune-sight", Power = PowerKind.RuneSight, Cooldown = 900f,
                SkinDarkness = 0.1f, HairTone = 0.9f, HairLevel = 1f,
                PresetHair = "$customization_hair06", NoBeard = true,
                Accent = new Color(0.75f, 0.6f, 1f)
            },
            new RaceDef {
                Id = "hearthfolk", Role = "Base keeper & organiser",
                RoleText = "Builds, farms, cooks and trades for the clan, and heals everyone with Hearthsong when they come home. The one who keeps the base running.",
                Strengths = new[]{"Building, farming and cooking (tools cost less stamina)",
                    "Trading (more coins)", "Healing the whole group"},
                WeakSpots = new[]{"Weakest in combat", "No resistances"},
                Name = "Hearthfolk", Tagline = "Farmers and traders of the Meadows",
                Shines = "From day one at the base; farming and trade all game long",
                Lore = "The first to sow barley in Valheim's soil and the first to haggle with the wandering merchant. Hearthfolk feed the clan, strike the better bargain, and their songs mend tired bodies.",
                Skill1 = Skills.SkillType.Cooking, Skill2 = Skills.SkillType.Farming,
                TradeGold = true, ToolStamina = true,
                PowerName = "Hearthsong", Power = PowerKind.Hearthsong, Cooldown = 600f,
                SkinDarkness = 0.35f, HairTone = 0.65f, HairLevel = 0.6f,
                PresetHair = "$customization_hair13", PresetBeard = "$customization_beard17",
                Accent = new Color(1f, 0.82f, 0.4f)
            },
            new RaceDef {
                Id = "dwegir", Role = "Miner & smith",
                RoleText = "Digs the ore, carries more of it home and turns it into gear that lasts longer and upgrades better at the Forge of Potential.",
                Strengths = new[]{"Mining and hauling ore", "Durable crafted gear and better upgrades",
                    "Caves, crypts and mines"},
                WeakSpots = new[]{"Few combat bonuses", "Only two light slots"},
                Name = "Dwegir", Tagline = "Delvers and smiths of the deep stone",
                Shines = "All game long wherever there is ore; strongest underground",
                Lore = "The Dwegir dug their halls where the roots of the world meet rock, and they still listen to the stone before they strike it. What a Dwegir forges outlasts its maker, and they carry their best finds close in a smith's pouch.",
                BaseStamina = true, Skill1 = Skills.SkillType.Pickaxes,
                CraftDurability = true, Pouch = true, UpgradeLuck = true,
                PowerName = "Deep Delve", Power = PowerKind.DeepDelve, Cooldown = 900f,
                SkinDarkness = 0.4f, HairTone = 0.25f, HairLevel = 0.35f,
                PresetHair = "$customization_hair05", PresetBeard = "$customization_beard18",
                Accent = new Color(0.85f, 0.68f, 0.45f)
            },
            new RaceDef {
                Id = "berserkir", Role = "Shock trooper",
                RoleText = "Charges in with axes, gets faster with every hit and cannot die while the rage lasts, paid for with their own blood.",
                Strengths = new[]{"Fast axe damage", "Heavy armor without slowdown",
                    "Surviving the worst fights (Rage)"},
                WeakSpots = new[]{"Burns their own health", "Cannot wear trinkets",
                    "Needs a healer or good food"},
                Name = "Berserkir", Tagline = "Storm-blooded raiders",
                Shines = "Mid game on the Plains",
                Lore = "Berserkir go into battle with two axes and little else; trinkets and charms only slow the rage that carries them. Each blow feeds the storm in their blood until no wound can stop them.",
                Skill1 = Skills.SkillType.Axes,
                Berserk = true,
                PowerName = "Berserkir Rage", Power = PowerKind.BerserkirRage, Cooldown = 0f,
                SkinDarkness = 0.25f, HairTone = 0.6f, HairLevel = 0.5f,
                PresetHair = "$customization_hair24", PresetBeard = "$customization_beard05",
                Accent = new Color(0.9f, 0.3f, 0.25f)
            }
        };

        /// <summary>
        /// Get scans All in order and compares Id with ordinal, case-sensitive equality. Null or
        /// empty input returns null at once, and an unmatched Id also returns null. For example,
        /// Get("ashkin") returns the second entry, while Get("Ashkin") returns null.
        /// </summary>
        public static RaceDef Get(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (RaceDef r in All) if (r.Id == id) return r;
            return null;
        }

        /// <summary>
        /// Three members get spaced or renamed labels, and every other member falls back to
        /// ToString. So Pickaxes stays "Pickaxes", and a value with no named member comes out as
        /// its number.
        /// </summary>
        public static string SkillName(Skills.SkillType s)
        {
            switch (s)
            {
                case Skills.SkillType.ElementalMagic: return "Elemental Magic";
                case Skills.SkillType.BloodMagic: return "Blood Magic";
                // Unarmed is shown as a different word rather than its enum name.
                case Skills.SkillType.Unarmed: return "Fists";
                default: return s.ToString();
            }
        }
    }
}
