/*
 * Adds playable races to Valheim through BepInEx, Jotunn and Harmony, each with bonuses, penalties
 * and a race power. Awake binds every setting, most of them through Synced so Jotunn shares them
 * from the server, then loads portraits, armor classes and effects. Start either switches the
 * whole mod off when a conflicting plugin is present or applies the Harmony patches nested in a
 * fixed list of classes. After that, Update drives the race menu, the power key, Berserkir state
 * and hand glow each frame and calls Effects.Tick about once a second, while OnGUI draws the menu
 * and the rage tag. The static helpers at the end turn config values and talent bonuses into
 * cooldowns, skill amounts, armor figures and the text shown on the race screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace OriginalRaces
{
    /// <summary>
    /// These attributes register the plugin with BepInEx and make Jotunn a hard dependency, so
    /// BepInEx loads Jotunn first. They also require the server and every client to run this mod
    /// with matching major and minor versions, and apply admin-only config rules only when the
    /// server has the mod.
    /// </summary>
    [BepInPlugin(GUID, ModName, Version)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.IfOnServer)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// GUID also names the Harmony instance in Start, so changing it changes the owner id of
        /// every patch this mod applies.
        /// </summary>
        public const string GUID = "telverel.races";
        public const string ModName = "BraroTro";
        public const string Version = "1.4.35";
        /// <summary>
        /// Start looks this id up in the chainloader's plugin list and keeps the whole mod switched
        /// off if it is found.
        /// </summary>
        public const string RacesOfValheimGuid = "com.someauthor.racesofvalheim";

        /// <summary>
        /// Both are set first thing in Awake, and the rest of the mod reaches the plugin and its
        /// logger through them.
        /// </summary>
        internal static Plugin I;
        internal static ManualLogSource Log;
        /// <summary>
        /// Disabled is set only in Start when the conflicting plugin is present. Started is set
        /// only after patching finishes, so a disabled mod never becomes Started. Update does
        /// nothing unless Started is true and Disabled is false.
        /// </summary>
        internal static bool Disabled;
        internal static bool Started;

        /// <summary>
        /// The plugin owns the single menu instance and forwards Update and OnGUI to it.
        /// </summary>
        private readonly RaceMenu menu = new RaceMenu();
        /// <summary>
        /// Countdown in seconds to the next Effects.Tick. It starts at 0, so the first Update that
        /// finds a local player ticks at once.
        /// </summary>
        private float tick;

        // Keys
        internal static ConfigEntry<KeyboardShortcut> PowerKey;
        internal static ConfigEntry<KeyboardShortcut> MenuKey;
        internal static ConfigEntry<bool> ShowAdrenalineHud;
        internal static ConfigEntry<bool> HandGlowOn;
        internal static ConfigEntry<bool> RageTimerOn;
        internal static ConfigEntry<float> AdrenalineHudX;
        internal static ConfigEntry<float> AdrenalineHudY;

        // General
        internal static ConfigEntry<bool> AllowRaceChange;
        internal static ConfigEntry<int> RaceChangeCost;
        internal static ConfigEntry<int> ReturnCost;
        internal static ConfigEntry<float> RaceChangeCooldownDays;

        // Bonuses
        internal static ConfigEntry<int> BaseHealthBonus;
        internal static ConfigEntry<int> BaseStaminaBonus;
        internal static ConfigEntry<int> SwimBonus;
        internal static ConfigEntry<int> FishingBonus;
        internal static ConfigEntry<int> ToolStaminaPercent;
        internal static ConfigEntry<int> SkillBonus;
        internal static ConfigEntry<int> EitrFromFood;
        internal static ConfigEntry<int> TradeGoldPercent;
        internal static ConfigEntry<int> HealthRegenPercent;
        internal static ConfigEntry<int> StaminaRegenPercent;
        internal static ConfigEntry<int> RawFoodSeconds;
        internal static ConfigEntry<float> LightSpeedPerPiece;
        internal static ConfigEntry<float> MediumArmorPerPiece;
        internal static ConfigEntry<float> AnimalDamage;
        internal static ConfigEntry<float> UndeadDamage;
        internal static ConfigEntry<float> JumpPercent;
        internal static ConfigEntry<float> FallDamagePercent;
        /// <summary>
        /// Each armor entry below is one comma-separated string of prefab names. The three Mods
        /// entries add names on top of the base lists.
        /// </summary>
        internal static ConfigEntry<string> LightArmor;
        internal static ConfigEntry<string> MediumArmor;
        internal static ConfigEntry<string> HeavyArmor;
        internal static ConfigEntry<string> LightArmorMods;
        internal static ConfigEntry<string> MediumArmorMods;
        internal static ConfigEntry<string> HeavyArmorMods;

        // Powers
        internal static readonly Dictionary<string, ConfigEntry<float>> CooldownMinutes = new Dictionary<string, ConfigEntry<float>>();
        internal static ConfigEntry<int> GlacierSkinSeconds;
        internal static ConfigEntry<int> GlacierSkinArmor;
        internal static ConfigEntry<int> BogveilSeconds;
        internal static ConfigEntry<int> BeastcallSeconds;
        internal static ConfigEntry<int> DeepDelveMinutes;
        internal static ConfigEntry<bool> HomelandBonuses;
        internal static ConfigEntry<float> StarlitDamagePercent;
        internal static ConfigEntry<float> MistClearRadius;
        internal static ConfigEntry<float> PlainsRunStaminaPercent;
        internal static ConfigEntry<float> AshkinWetPercent;
        internal static ConfigEntry<float> AshkinFreezeDelay;
        internal static ConfigEntry<float> AshkinTorchDamage;
        internal static ConfigEntry<float> AshkinTorchBurn;
        internal static ConfigEntry<float> AshkinTorchDurability;
        internal static ConfigEntry<string> BeastcallExcluded;
        internal static ConfigEntry<float> GlacierSkinArmorPercent;
        internal static ConfigEntry<float> CinderBurstRadius;
        internal static ConfigEntry<float> CinderBurstDamage;
        internal static ConfigEntry<float> BeastcallRadius;
        internal static ConfigEntry<float> RuneSightRadius;
        internal static ConfigEntry<float> HearthsongRadius;
        internal static ConfigEntry<float> HearthsongHealPercent;
        internal static ConfigEntry<float> HearthsongHps;
        internal static ConfigEntry<float> CinderFistsFire;
        internal static ConfigEntry<float> DwegirUpgradeBonus;
        internal static ConfigEntry<float> DwegirDurabilityPercent;
        internal static ConfigEntry<float> PouchWeightFactor;
        internal static ConfigEntry<float> DeepDelveDamage;
        internal static ConfigEntry<float> DeepDelveCarry;
        internal static ConfigEntry<float> DeepDelveForge;

        // Berserkir
        internal static ConfigEntry<float> AdrenalineMax;
        internal static ConfigEntry<float> AdrenalinePerHitDealt;
        internal static ConfigEntry<float> AdrenalinePerHitTaken;
        internal static ConfigEntry<float> AdrenalineDecaySeconds;
        internal static ConfigEntry<float> RageSeconds;
        internal static ConfigEntry<float> RageSpeed;
        internal static ConfigEntry<float> RageHitHpPercent;
        internal static ConfigEntry<float> AxeStaminaPercent;
        internal static ConfigEntry<float> FrenzySpeedPerStack;
        internal static ConfigEntry<float> FrenzyHpPercent;
        internal static ConfigEntry<float> FrenzyDecaySeconds;
        internal static ConfigEntry<int> FrenzyStartHit;
        internal static ConfigEntry<int> FrenzyMaxStacks;
        internal static ConfigEntry<bool> FrenzyAllAxes;
        internal static ConfigEntry<bool> FrenzyFists;

        /// <summary>
        /// Binds an entry the same way Config.Bind does, but tags it with
        /// ConfigurationManagerAttributes.IsAdminOnly. Jotunn uses that tag to send the server's
        /// value to clients and to let only admins change it. The optional range becomes the
        /// entry's acceptable values, so BepInEx clamps out-of-range values for those entries.
        /// Entries bound without a range accept any value as written.
        /// </summary>
        private ConfigEntry<T> Synced<T>(string section, string key, T value, string desc, AcceptableValueBase range = null)
        {
            return Config.Bind(section, key, value, new ConfigDescription(desc, range, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// The order matters here: the cooldown loop needs Races.All, and the three loaders run
        /// last, after every entry they might read has been bound.
        /// </summary>
        void Awake()
        {
            I = this;
            Log = Logger;

            // Keys and UI settings use plain Config.Bind, so each player keeps their own values
            // and nothing here is synced. From AllowRaceChange on, every entry goes through
            // Synced. The default shortcuts are R and F9.
            PowerKey = Config.Bind("Keys", "Race power key", new KeyboardShortcut(KeyCode.R), "Uses your race power. While this key is pressed the game does not holster your weapons (vanilla R). If you set it to G, it is ignored while you look at a creature, so milking (Valheim Cuisine) on G still works.");
            MenuKey = Config.Bind("Keys", "Race screen key", new KeyboardShortcut(KeyCode.F9), "Opens the race screen in the world.");
            HandGlowOn = Config.Bind("UI", "Glowing hands", true, "Hands glow while Berserkir frenzy or Rage, or a race power, is active (yours and other players'). Display only.");
            RageTimerOn = Config.Bind("UI", "Rage timer", true, "While Berserkir Rage lasts, UNDYING RAGE and the seconds left float above the Berserkir's head in red, with a shrinking bar (yours and other players'). Display only.");
            ShowAdrenalineHud = Config.Bind("UI", "ShowAdrenalineHud", true, "Berserkir: show the adrenaline bar. It is Valheim's own adrenaline bar next to the stamina bar, so it follows the stamina bar wherever the HUD (or SeneaL UI) puts it.");
            AdrenalineHudX = Config.Bind("UI", "AdrenalineHudOffsetX", 0f, "Extra X offset (pixels) for the vanilla adrenaline bar. UI mods that draw their own bar ignore this.");
            AdrenalineHudY = Config.Bind("UI", "AdrenalineHudOffsetY", 0f, "Extra Y offset (pixels) for the vanilla adrenaline bar.");

            AllowRaceChange = Synced("General", "Allow race change", false, "Admin tool: let anyone pick another race on the race screen for free. Normal players change race at Eikthyr's Vegvisir instead (Shift+E).");
            // The range 0 to 100000 applies to both coin costs, and a value outside it is clamped
            // into it.
            ReturnCost = Synced("General", "Return to a played race cost (coins)", 500, "Coins to go back to a race this character has already played (Shift+E at Eikthyr's Vegvisir). It does not use up a race change, and with Telverel Talents the race's level and talents come back with it.", new AcceptableValueRange<int>(0, 100000));
            RaceChangeCost = Synced("General", "Race change cost (coins)", 0, "Coins for each race change earned from a boss (Shift+E at Eikthyr's Vegvisir). The first change is always free; after that every boss you were near when it died gives one more change. 0 = no coins.", new AcceptableValueRange<int>(0, 100000));
            // This entry is bound without a range, so it has no built-in lower or upper limit.
            RaceChangeCooldownDays = Synced("General", "Race change cooldown (days)", 0f, "In-game days before a character may change race again at the Vegvisir. 0 = no wait.");

            AshkinWetPercent = Synced("Bonuses", "Ashkin wet duration reduction percent", 50f, "Wet wears off this much sooner for Ashkin (50 = half as long).");
            AshkinFreezeDelay = Synced("Bonuses", "Ashkin freezing delay seconds", 120f, "In freezing places Ashkin are only Cold for this long before Freezing starts to hurt. Leaving the cold for 5 s resets it.");
            AshkinTorchDamage = Synced("Bonuses", "Ashkin torch damage percent", 25f, "Ashkin torch hits deal this much more damage (25 = +25%).");
            AshkinTorchBurn = Synced("Bonuses", "Ashkin torch burn time percent", 25f, "Enemies an Ashkin sets on fire with a torch burn this much longer (25 = +25%). Works when the Ashkin's game runs the enemy, which is normal when you fight it.");
            AshkinTorchDurability = Synced("Bonuses", "Ashkin torch durability percent", 100f, "Torches an Ashkin holds last this much longer before they burn out (100 = twice as long).");
            // The integer bonuses here carry ranges. For example, a SkillBonus of 60 in the file
            // is clamped to 50, and a ToolStaminaPercent of 95 is clamped to 90.
            SkillBonus = Synced("Bonuses", "Skill bonus", 15, "Skill levels each race gets in its skills.", new AcceptableValueRange<int>(0, 50));
            BaseHealthBonus = Synced("Bonuses", "Runeblood base health bonus", 10, "Extra base health for Runeblood.", new AcceptableValueRange<int>(0, 50));
            BaseStaminaBonus = Synced("Bonuses", "Dwegir base stamina bonus", 5, "Extra base stamina for Dwegir (+10% of the base 50).", new AcceptableValueRange<int>(0, 50));
            SwimBonus = Synced("Bonuses", "Mirewalker swim bonus", 10, "Swim skill levels for Mirewalkers.", new AcceptableValueRange<int>(0, 50));
            FishingBonus = Synced("Bonuses", "Mirewalker fishing bonus", 10, "Fishing skill levels for Mirewalkers.", new AcceptableValueRange<int>(0, 50));
            ToolStaminaPercent = Synced("Bonuses", "Hearthfolk tool stamina reduction percent", 10, "Less stamina used by the hammer, hoe and cultivator.", new AcceptableValueRange<int>(0, 90));
            StaminaRegenPercent = Synced("Bonuses", "Frostborn stamina regen percent", 10, "Faster stamina regeneration.", new AcceptableValueRange<int>(0, 200));
            HealthRegenPercent = Synced("Bonuses", "Wildwood kin health regen percent", 25, "Faster health regeneration.", new AcceptableValueRange<int>(0, 200));
            RawFoodSeconds = Synced("Bonuses", "Wildwood kin raw food extra seconds", 120, "Uncooked food (berries, mushrooms, honey...) lasts this much longer at full strength.", new AcceptableValueRange<int>(0, 1800));
            EitrFromFood = Synced("Bonuses", "Runeblood eitr from food", 10, "Extra eitr while you have eitr food.", new AcceptableValueRange<int>(0, 100));
            TradeGoldPercent = Synced("Bonuses", "Hearthfolk trade gold percent", 5, "Extra coins when selling to a trader.", new AcceptableValueRange<int>(0, 50));
            // The float bonuses from here on are bound without a range, so any value in the file
            // is kept as written.
            JumpPercent = Synced("Bonuses", "Frostborn jump percent", 25f, "Stronger jumps (the same scale as Valheim's own jump bonus).");
            FallDamagePercent = Synced("Bonuses", "Frostborn fall damage reduction percent", 20f, "Less damage from falling.");
            AnimalDamage = Synced("Bonuses", "Wildwood kin damage vs animals", 5f, "Flat extra damage per hit to animals (boars, deer, wolves, lox... not bosses).");
            UndeadDamage = Synced("Bonuses", "Mirewalker damage vs undead", 5f, "Flat extra spirit damage per hit to undead (skeletons, draugr, ghosts).");
            LightSpeedPerPiece = Synced("Bonuses", "Mirewalker speed per light piece", 0.03f, "Movement speed per equipped light armor piece (0.03 = 3%).");
            MediumArmorPerPiece = Synced("Bonuses", "Mirewalker armor per medium piece", 0.1f, "Armor of each equipped medium piece is raised by this fraction (0.10 = 10%).");
            // BepInEx stores each value under its section and key. Changing the key text therefore
            // leaves a previously saved value unread, and the entry starts again from its default.
            DwegirUpgradeBonus = Synced("Bonuses", "Dwegir upgrade chance bonus v2", 10f, "Extra success chance (percentage points) when upgrading at the Forge of Potential: 65% becomes 75%. Lowered from 15 after the 25 Nov 2026 patch made failed upgrades refund more. Has no effect if another mod already makes upgrades always succeed.");
            DwegirDurabilityPercent = Synced("Bonuses", "Dwegir crafted durability percent", 15f, "Items a Dwegir crafts get this much more max durability.");
            PouchWeightFactor = Synced("Bonuses", "Dwegir light slots weight factor", 0.5f, "Items in the Dwegir light slots (feather, under hotbar slot 8) weigh this fraction of their weight (0.5 = half).");

            // ArmorClasses.Load runs at the end of Awake, after these six entries are bound.
            LightArmor = Synced("Armor classes", "Light", "HelmetTrollLeather,ArmorTrollLeatherChest,ArmorTrollLeatherLegs,CapeTrollHide,HelmetLeather,ArmorLeatherChest,ArmorLeatherLegs,ArmorRagsChest,ArmorRagsLegs", "Prefab names of light armor pieces.");
            MediumArmor = Synced("Armor classes", "Medium", "HelmetFenring,ArmorFenringChest,ArmorFenringLegs,HelmetRoot,ArmorRootChest,ArmorRootLegs,CapeLox,HelmetBronze,ArmorBronzeChest,ArmorBronzeLegs,HelmetDrake,ArmorWolfChest,ArmorWolfLegs,CapeWolf", "Prefab names of medium armor pieces.");
            HeavyArmor = Synced("Armor classes", "Heavy", "HelmetIron,ArmorIronChest,ArmorIronLegs,HelmetPadded,ArmorPaddedCuirass,ArmorPaddedGreaves,HelmetCarapace,ArmorCarapaceChest,ArmorCarapaceLegs,HelmetMage,ArmorMageChest,ArmorMageLegs", "Prefab names of heavy armor pieces.");

            LightArmorMods = Synced("Armor classes", "Light (mods)", "HelmetHunter_TW,ArmorHunterChest_TW,ArmorHunterLegs_TW,HelmetHunterBM_TW,ArmorHunterChestBM_TW,ArmorHunterLegsBM_TW,HelmetHunterCarapace_TW,ArmorHunterChestCarapace_TW,ArmorHunterLegsCarapace_TW,HelmetHunterIron_TW,ArmorHunterChestIron_TW,ArmorHunterLegsIron_TW,HelmetHunterSilver_TW,ArmorHunterChestSilver_TW,ArmorHunterLegsSilver_TW,HelmetRogue_TW,ArmorRogueChest_TW,ArmorRogueLegs_TW,HelmetRogueBM_TW,ArmorRogueBMChest_TW,ArmorRogueBMLegs_TW,HelmetRogueCarapace_TW,ArmorRogueCarapaceChest_TW,ArmorRogueCarapaceLegs_TW,HelmetRogueIron_TW,ArmorRogueIronChest_TW,ArmorRogueIronLegs_TW,HelmetRogueSilver_TW,ArmorRogueSilverChest_TW,ArmorRogueSilverLegs_TW,HelmetLeather_TW,ArmorLeatherChest_TW,ArmorLeatherLegs_TW,CapeTrollBlack_TW", "Light armor from other mods (default: Therzie Armory). Names that are not installed are simply ignored.");
            MediumArmorMods = Synced("Armor classes", "Medium (mods)", "HelmetFenrir_TW,ArmorFenrirChest_TW,ArmorFenrirLegs_TW,HelmetFenrirBM_TW,ArmorFenrirBMChest_TW,ArmorFenrirBMLegs_TW,HelmetFenrirCarapace_TW,ArmorFenrirCarapaceChest_TW,ArmorFenrirCarapaceLegs_TW,HelmetRazorback_TW,ArmorRazorbackChest_TW,ArmorRazorbackLegs_TW,HelmetVigorous_TW,ArmorVigorousChest_TW,ArmorVigorousLegs_TW,HelmetVigorousBM_TW,ArmorVigorousBMChest_TW,ArmorVigorousBMLegs_TW,HelmetVigorousCarapace_TW,ArmorVigorousCarapaceChest_TW,ArmorVigorousCarapaceLegs_TW,HelmetVigorousIron_TW,ArmorVigorousIronChest_TW,ArmorVigorousIronLegs_TW,HelmetVigorousSilver_TW,ArmorVigorousSilverChest_TW,ArmorVigorousSilverLegs_TW,HelmetVidar_TW,ArmorVidarChest_TW,ArmorVidarLegs_TW,HelmetVidarBM_TW,ArmorVidarBMChest_TW,ArmorVidarBMLegs_TW,HelmetVidarCarapace_TW,ArmorVidarCarapaceChest_TW,ArmorVidarCarapaceLegs_TW,HelmetVidarFlametal_TW,ArmorVidarFlametalChest_TW,ArmorVidarFlametalLegs_TW,HelmetGrizzlyBear_TW", "Medium armor from other mods (default: Therzie Armory).");
            HeavyArmorMods = Synced("Armor classes", "Heavy (mods)", "HelmetWarrior_TW,ArmorWarriorChest_TW,ArmorWarriorLegs_TW,HelmetWarriorBM_TW,ArmorWarriorBMChest_TW,ArmorWarriorBMLegs_TW,HelmetWarriorCarapace_TW,ArmorWarriorCarapaceChest_TW,ArmorWarriorCarapaceLegs_TW,HelmetWarriorFlametal_TW,ArmorWarriorFlametalChest_TW,ArmorWarriorFlametalLegs_TW,HelmetWarriorSilver_TW,ArmorWarriorSilverChest_TW,ArmorWarriorSilverLegs_TW,HelmetBold_TW,ArmorBoldChest_TW,ArmorBoldLegs_TW,HelmetBoldCarapace_TW,ArmorBoldCarapaceChest_TW,ArmorBoldCarapaceLegs_TW,HelmetBoldFlametal_TW,ArmorBoldFlametalChest_TW,ArmorBoldFlametalLegs_TW,HelmetLegion_TW,ArmorLegionChest_TW,ArmorLegionLegs_TW,HelmetLegionFlametal_TW,ArmorLegionFlametalChest_TW,ArmorLegionFlametalLegs_TW", "Heavy armor from other mods (default: Therzie Armory).");

            GlacierSkinSeconds = Synced("Powers", "Glacier Skin seconds", 25, "How long Glacier Skin lasts.");
            GlacierSkinArmor = Synced("Powers", "Glacier Skin armor", 30, "Armor added while Glacier Skin lasts (also resistant to slash, pierce and blunt).");
            GlacierSkinArmorPercent = Synced("Powers", "Glacier Skin armor percent of worn armor", 30f, "Glacier Skin also adds this percent of the armor you wear, so it keeps up with better gear.");
            CinderBurstRadius = Synced("Powers", "Cinder Burst radius", 8f, "Metres.");
            // The burn formula shown to players, including talent additions and the Clubs scaling,
            // is built in PowerText below.
            CinderBurstDamage = Synced("Powers", "Cinder Burst burn damage v2", 25f, "Total fire damage each enemy takes over 10 s (2.5 per second); 0.5 per Clubs skill level is added. The blast itself staggers.");
            CinderFistsFire = Synced("Powers", "Cinder Burst fire fists damage", 10f, "Fire damage added to your unarmed hits for 30 s after Cinder Burst.");
            BogveilSeconds = Synced("Powers", "Bogveil seconds", 60, "How long Bogveil lasts.");
            BeastcallSeconds = Synced("Powers", "Beastcall seconds", 60, "How long called animals stay at your side.");
            BeastcallExcluded = Synced("Powers", "Beastcall excluded", "troll", "Comma-separated parts of creature names that never answer Beastcall.");
            BeastcallRadius = Synced("Powers", "Beastcall radius", 20f, "Metres.");
            RuneSightRadius = Synced("Powers", "Rune-sight radius", 300f, "Metres of map revealed.");
            HearthsongRadius = Synced("Powers", "Hearthsong radius", 15f, "Metres; players inside are healed too.");
            HearthsongHealPercent = Synced("Powers", "Hearthsong heal percent", 50f, "Percent of each player's own max health healed at once.");
            HearthsongHps = Synced("Powers", "Hearthsong heal per second", 5f, "Extra healing per second for 5 seconds after the song.");
            DeepDelveMinutes = Synced("Powers", "Deep Delve minutes", 3, "How long Deep Delve lasts.");
            DeepDelveDamage = Synced("Powers", "Deep Delve pickaxe damage percent", 50f, "Extra pickaxe damage while Deep Delve lasts.");
            DeepDelveCarry = Synced("Powers", "Deep Delve carry weight", 100f, "Extra carry weight while Deep Delve lasts.");
            DeepDelveForge = Synced("Powers", "Deep Delve forge chance bonus", 5f, "Extra Forge of Potential success chance (percentage points) while Deep Delve lasts. While it lasts, success can reach 100% (otherwise it stops at 95%).");

            // PowerText reads AdrenalineMax, RageSeconds, RageSpeed and RageHitHpPercent for the
            // Rage text. Penalties reads RageHitHpPercent and FrenzyHpPercent, and BonusLines
            // reads AxeStaminaPercent and FrenzyStartHit.
            AdrenalineMax = Synced("Berserkir", "Adrenaline max", 60f, "Adrenaline needed for Berserkir Rage.");
            AdrenalinePerHitDealt = Synced("Berserkir", "Adrenaline per hit dealt", 1f, "");
            AdrenalinePerHitTaken = Synced("Berserkir", "Adrenaline per hit taken", 1f, "");
            AdrenalineDecaySeconds = Synced("Berserkir", "Adrenaline decay seconds", 3f, "Out of combat, 1 adrenaline is lost every this many seconds.");
            RageSeconds = Synced("Berserkir", "Rage seconds", 30f, "How long Berserkir Rage lasts.");
            RageSpeed = Synced("Berserkir", "Rage movement speed", 0.15f, "Movement speed during Rage (0.15 = +15%).");
            RageHitHpPercent = Synced("Berserkir", "Rage HP cost per hit percent", 2f, "Each hit dealt during Rage costs this percent of max HP (never below 1 HP).");
            AxeStaminaPercent = Synced("Berserkir", "Axe stamina reduction percent", 20f, "Less stamina per axe attack.");
            FrenzyStartHit = Synced("Berserkir", "Axe frenzy starts at hit", 3, "Attack speed stacks start on this hit in a row.");
            FrenzyMaxStacks = Synced("Berserkir", "Axe frenzy max stacks", 5, "");
            FrenzySpeedPerStack = Synced("Berserkir", "Axe frenzy speed per stack", 0.05f, "Attack speed per stack (0.05 = 5%).");
            FrenzyHpPercent = Synced("Berserkir", "Axe frenzy HP cost percent", 1f, "Each new stack costs this percent of max HP (never below 1 HP).");
            FrenzyDecaySeconds = Synced("Berserkir", "Axe frenzy decay seconds", 4f, "Stacks are lost after this long without a hit.");
            FrenzyAllAxes = Synced("Berserkir", "Axe frenzy with any axe", true, "On: one-handed axes and dual axes (such as the Berserkir axes). Off: only dual axes. Two-handed axes (battleaxes) never build frenzy.");
            FrenzyFists = Synced("Berserkir", "Frenzy with fists", true, "On: fists (bare hands and fist weapons such as claws and knuckles) build frenzy stacks like axes do.");

            // These homeland entries are bound in the same way as the others; only
            // StarlitDamagePercent, MistClearRadius and PlainsRunStaminaPercent carry numbers.
            HomelandBonuses = Synced("Homeland", "Homeland bonuses", true, "Each race gets a bonus in its home biome (Frostborn: Mountain and night, Ashkin: Ashlands, Mirewalkers: Swamp, Wildwood kin: Black Forest, Runeblood: Mistlands, Hearthfolk: Meadows, Dwegir: underground, Berserkir: Plains).");
            StarlitDamagePercent = Synced("Homeland", "Frostborn night damage percent", 10f, "Extra damage for Frostborn at night (Starlit Hunt).");
            MistClearRadius = Synced("Homeland", "Runeblood mist clear radius", 25f, "Metres of Mistlands mist cleared around a Runeblood (a Wisplight clears much less).");
            PlainsRunStaminaPercent = Synced("Homeland", "Berserkir plains run stamina percent", 25f, "Less stamina used while running in the Plains.");

            // Binds one cooldown entry per race whose built-in Cooldown is positive, keyed by race
            // Id. The built-in value is in seconds and the entry holds minutes, so a race with 600
            // s gets a default of 10 min. Races without an entry fall back to their built-in value
            // in Cooldown().
            foreach (var r in Races.All)
            {
                if (r.Cooldown > 0f)
                {
                    // The key text is built from r.Name, so renaming a race binds a new entry that
                    // starts from the default.
                    CooldownMinutes[r.Id] = Synced("Cooldowns", r.Name + " power cooldown (minutes)", r.Cooldown / 60f, r.PowerName + " cooldown.");
                }
            }

            // These run after every entry is bound, so any of them that reads a setting finds it
            // in place.
            Portraits.Load();
            ArmorClasses.Load();
            Effects.Register();
        }

        /// <summary>
        /// Start runs after the chainloader has finished adding plugins, so the plugin list also
        /// holds plugins loaded after this one.
        /// </summary>
        void Start()
        {
            // When the conflicting plugin is loaded, no patches are applied and Started stays
            // false. Update then returns at once every frame, and OnGUI only draws the disabled
            // notice on the start screen.
            if (Chainloader.PluginInfos.ContainsKey(Plugin.RacesOfValheimGuid))
            {
                Plugin.Disabled = true;
                Plugin.Log.LogWarning("Races of Valheim is enabled, so BraroTro stays switched off. Disable Races of Valheim in r2modman to use it.");
                return;
            }

            // A single Harmony instance, identified by GUID, applies every patch.
            var harmony = new Harmony(GUID);
            // Only nested types of these classes are scanned, so a patch class declared anywhere
            // else is never applied.
            Type[] groups = new Type[] { typeof(Patches), typeof(ArmorClasses), typeof(Berserkir), typeof(Dwegir), typeof(Homeland), typeof(Respec), typeof(AshkinTorch), typeof(RaceMenu), typeof(Effects) };
            foreach (Type g in groups)
            {
                foreach (Type t in g.GetNestedTypes(BindingFlags.NonPublic | BindingFlags.Public))
                {
                    // Only the nested type's own HarmonyPatch attribute counts (inherit is false).
                    // Nested helper types without it are skipped.
                    if (t.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0)
                    {
                        continue;
                    }
                    // Each patch class gets its own try, so one class that fails to patch is
                    // logged and the remaining classes are still applied. The mod still counts as
                    // started afterwards.
                    try
                    {
                        harmony.CreateClassProcessor(t).Patch();
                    }
                    catch (Exception e)
                    {
                        Log.LogError("Could not patch " + g.Name + "." + t.Name + ": " + e.Message);
                    }
                }
            }

            // Started is set only after the loop, so the per-frame work in Update begins once
            // patching is done.
            Started = true;
            Log.LogInfo("BraroTro 1.4.35 loaded with " + Races.All.Count + " races. Power key: " + PowerKey.Value + ", race screen: " + MenuKey.Value);
        }

        /// <summary>
        /// menu.Update runs even with no local player, for example on the start screen; everything
        /// after it needs Player.m_localPlayer. An exception is logged and skips the rest of that
        /// frame's work, and the next frame starts over.
        /// </summary>
        void Update()
        {
            if (Plugin.Disabled || !Plugin.Started)
            {
                return;
            }
            try
            {
                menu.Update();
                Player p = Player.m_localPlayer;
                if (p == null)
                {
                    return;
                }
                // The power key is ignored while the race screen is open, and also whenever
                // Effects.CanTakeKey refuses it for this player.
                if (!RaceMenu.Open)
                {
                    if (PowerKey.Value.IsDown() && Effects.CanTakeKey(p))
                    {
                        Effects.TryUsePower(p);
                    }
                }
                // These calls run every frame whether or not the race screen is open, each with
                // the frame's delta time.
                Berserkir.Update(p, Time.deltaTime);
                HandGlow.OwnerTick(p, Time.deltaTime);
                RageTag.OwnerTick(p, Time.deltaTime);
                HandGlow.ViewTick(Time.deltaTime);
                // The countdown is reset to 1 rather than raised by 1, so a long frame never
                // causes catch-up ticks. For example, after a 1.3 s frame the tick goes from 0.2
                // to -1.1, one Effects.Tick runs, and the tick goes back to 1.
                tick -= Time.deltaTime;
                if (tick <= 0f)
                {
                    tick = 1f;
                    Effects.Tick(p);
                }
            }
            catch (Exception e)
            {
                Log.LogError(e);
            }
        }

        /// <summary>
        /// When the mod is disabled, nothing is drawn in the world. The notice appears only while
        /// FejdStartup.instance exists, which is the start screen.
        /// </summary>
        void OnGUI()
        {
            if (Plugin.Disabled)
            {
                if (FejdStartup.instance != null)
                {
                    RaceMenu.DrawDisabledNotice();
                }
                return;
            }
            menu.OnGUI();
            // The rage tag is skipped while the race screen is open; the menu itself is drawn
            // every time.
            if (!RaceMenu.Open)
            {
                RageTag.Draw();
            }
        }

        /// <summary>
        /// Returns the power cooldown in seconds. If the race has a config entry, its minutes are
        /// used with negative values clamped to 0; otherwise the built-in seconds are used. The
        /// talent value "power.cooldown" then takes off a fraction of that, clamped to 0..1. For
        /// example, 5 min with a talent of 0.2 gives 300 × 0.8 = 240 s, and a talent of 1.5 gives 0
        /// s.
        /// </summary>
        internal static float Cooldown(RaceDef r)
        {
            ConfigEntry<float> c;
            float sec = CooldownMinutes.TryGetValue(r.Id, out c) ? Mathf.Max(0f, c.Value) * 60f : r.Cooldown;
            return sec * Mathf.Clamp01(1f - TalentHooks.V("power.cooldown"));
        }

        /// <summary>
        /// Swim and Fishing return their own config values, and every other skill gets the general
        /// SkillBonus. BonusLines uses this only for a race's third and fourth skills; the first
        /// two always show SkillBonus.
        /// </summary>
        internal static int ExtraSkillAmount(Skills.SkillType s)
        {
            if (s == Skills.SkillType.Swim)
            {
                return SwimBonus.Value;
            }
            if (s == Skills.SkillType.Fishing)
            {
                return FishingBonus.Value;
            }
            return SkillBonus.Value;
        }

        /// <summary>
        /// Builds the race screen's bonus lines in the fixed order of the checks below, so a race
        /// with none of the flags gets an empty list. Every number is read from config when the
        /// list is built, so a changed or synced value shows up the next time it is called.
        /// </summary>
        internal static List<string> BonusLines(RaceDef r)
        {
            List<string> l = new List<string>();
            if (r.BaseHealth)
            {
                l.Add("+" + BaseHealthBonus.Value + " base health");
            }
            if (r.BaseStamina)
            {
                l.Add("+" + BaseStaminaBonus.Value + " base stamina");
            }
            if (r.Resist.HasValue)
            {
                l.Add(r.Resist.Value + " resistance");
            }
            // Race-specific lines are matched on exact, case-sensitive Id strings. A race whose Id
            // differs only in case gets none of them.
            if (r.Id == "mirewalkers")
            {
                l.Add("Never Wet");
            }
            if (r.Id == "frostborn")
            {
                l.Add("Never Cold");
                l.Add("+5% movement speed in the Mountains and Deep North");
            }
            if (r.Id == "ashkin")
            {
                l.Add("Wet lasts " + Mathf.RoundToInt(AshkinWetPercent.Value) + "% shorter");
                // The delay is stored in seconds and shown in whole minutes. The default 120 shows
                // as 2. A value of 90 gives 1.5, which Mathf.RoundToInt rounds to the even 2, and
                // 30 gives 0.5, which rounds to 0.
                l.Add("Freezing only hurts after " + Mathf.RoundToInt(AshkinFreezeDelay.Value / 60f) + " min (Cold until then)");
                // The wet and freeze lines are always listed for this race, while each torch line
                // appears only when its percent is positive.
                if (AshkinTorchDamage.Value > 0f)
                {
                    l.Add("Torch hits deal +" + Mathf.RoundToInt(AshkinTorchDamage.Value) + "% damage");
                }
                if (AshkinTorchBurn.Value > 0f)
                {
                    l.Add("Enemies you set on fire with a torch burn " + Mathf.RoundToInt(AshkinTorchBurn.Value) + "% longer");
                }
                if (AshkinTorchDurability.Value > 0f)
                {
                    l.Add("Torches last " + Mathf.RoundToInt(AshkinTorchDurability.Value) + "% longer");
                }
            }
            // The line is chosen by the race's regen multiplier being above 1, but the number
            // shown is the config percent rather than that multiplier.
            if (r.HealthRegen > 1f)
            {
                l.Add("+" + HealthRegenPercent.Value + "% health regen");
            }
            if (r.StaminaRegen > 1f)
            {
                l.Add("+" + StaminaRegenPercent.Value + "% stamina regen");
            }
            // Skill slots set to None are skipped, so a race lists between zero and four skill
            // lines.
            if (r.Skill1 != Skills.SkillType.None)
            {
                l.Add("+" + SkillBonus.Value + " " + Races.SkillName(r.Skill1));
            }
            if (r.Skill2 != Skills.SkillType.None)
            {
                l.Add("+" + SkillBonus.Value + " " + Races.SkillName(r.Skill2));
            }
            if (r.Skill3 != Skills.SkillType.None)
            {
                l.Add("+" + ExtraSkillAmount(r.Skill3) + " " + Races.SkillName(r.Skill3));
            }
            if (r.Skill4 != Skills.SkillType.None)
            {
                l.Add("+" + ExtraSkillAmount(r.Skill4) + " " + Races.SkillName(r.Skill4));
            }
            if (r.ToolStamina)
            {
                l.Add("-" + ToolStaminaPercent.Value + "% stamina for tools");
            }
            if (r.Agile)
            {
                // Float values print with default formatting, so 25 shows as "25" and 12.5 shows
                // as "12.5".
                l.Add("+" + JumpPercent.Value + "% jump, -" + FallDamagePercent.Value + "% fall damage");
            }
            if (r.BonusVsAnimals)
            {
                l.Add("+" + AnimalDamage.Value + " damage to animals");
            }
            if (r.BonusVsUndead)
            {
                l.Add("+" + UndeadDamage.Value + " spirit damage to undead");
            }
            if (r.RawFoodBonus)
            {
                // Seconds are shown as rounded minutes: the default 120 shows as +2 min, and 30
                // rounds down to +0 min.
                l.Add("Raw food lasts +" + Mathf.RoundToInt(RawFoodSeconds.Value / 60f) + " min");
            }
            if (r.EitrFromFood)
            {
                l.Add("+" + EitrFromFood.Value + " eitr from food");
            }
            if (r.TradeGold)
            {
                l.Add("+" + TradeGoldPercent.Value + "% gold from trades");
            }
            if (r.ArmorStyle)
            {
                // Both fractions are shown as percents, so 0.03 becomes 3 and 0.1 becomes 10.
                l.Add("Each light armor piece +" + Mathf.RoundToInt(LightSpeedPerPiece.Value * 100f) + "% speed, each medium +" + Mathf.RoundToInt(MediumArmorPerPiece.Value * 100f) + "% armor");
            }
            if (r.UpgradeLuck)
            {
                l.Add("+" + DwegirUpgradeBonus.Value + "% Forge of Potential upgrade chance");
            }
            if (r.CraftDurability)
            {
                l.Add("+" + DwegirDurabilityPercent.Value + "% durability on crafts");
            }
            if (r.Pouch)
            {
                l.Add("2 light slots (feather, under hotbar slot 8) carry items at half weight (a 3rd with the Talents mod)");
            }
            // Berserkir gets four fixed lines, two of which embed current config values.
            if (r.Berserk)
            {
                l.Add("Heavy armor: no slowdown");
                l.Add("Axes and fists: -" + AxeStaminaPercent.Value + "% stamina (not two-handed axes)");
                l.Add("Axes and fists: frenzy, faster from hit " + FrenzyStartHit.Value + " in a row (costs HP; not two-handed axes)");
                l.Add("No trinkets");
            }
            return l;
        }

        /// <summary>
        /// Only frostborn and berserkir produce penalty lines; every other race gets an empty list.
        /// </summary>
        internal static List<string> Penalties(RaceDef r)
        {
            List<string> l = new List<string>();
            if (r.Id == "frostborn")
            {
                l.Add("Glacier Skin slows you by 5% while it lasts");
            }
            else if (r.Id == "berserkir")
            {
                l.Add("Cannot wear trinkets");
                l.Add("Each frenzy stack costs " + FrenzyHpPercent.Value + "% of max health");
                l.Add("Each hit during Rage costs " + RageHitHpPercent.Value + "% of max health");
            }
            return l;
        }

        /// <summary>
        /// Adds up GetArmor of every equipped item. A null player gives 0.
        /// </summary>
        internal static float WornArmor(Player p)
        {
            float a = 0f;
            if (p == null)
            {
                return a;
            }
            List<ItemDrop.ItemData> worn = p.GetInventory().GetEquippedItems();
            for (int i = 0; i < worn.Count; i++)
            {
                a += worn[i].GetArmor();
            }
            return a;
        }

        /// <summary>
        /// Flat armor plus a percent of the worn armor. With the defaults and 60 worn armor: 30 +
        /// 30 / 100 × 60 = 48. With nothing worn it is just 30.
        /// </summary>
        internal static float GlacierArmor(Player p)
        {
            return GlacierSkinArmor.Value + GlacierSkinArmorPercent.Value / 100f * WornArmor(p);
        }

        /// <summary>
        /// Describes a race's power using current config values. The Glacier Skin and Cinder Burst
        /// texts add a personal figure only when a local player exists, and a power kind not
        /// matched below returns an empty string.
        /// </summary>
        internal static string PowerText(RaceDef r)
        {
            if (r.Power == PowerKind.GlacierSkin)
            {
                Player p = Player.m_localPlayer;
                // The duration adds the talent "power.duration". The personal figure is
                // GlacierArmor plus the talent "glacier.armor", rounded, so 48 + 5 shows as 53.
                return (GlacierSkinSeconds.Value + TalentHooks.V("power.duration")) + " s: +" + GlacierSkinArmor.Value + " armor + " + GlacierSkinArmorPercent.Value + "% of the armor you wear" + (p != null ? " (" + Mathf.RoundToInt(GlacierArmor(p) + TalentHooks.V("glacier.armor")) + " armor for you now)" : "") + ", and resistant to slash, pierce and blunt. The frost's wrath falls quiet: a snowstorm or blizzard around you calms to light snow while it lasts, so you can see and fight. Melts three times as fast near a fire or while burning.";
            }
            if (r.Power == PowerKind.CinderBurst)
            {
                Player p = Player.m_localPlayer;
                float clubs = p != null ? p.GetSkills().GetSkillLevel(Skills.SkillType.Clubs) : 0f;
                // burn = base + talent "power.damage" + (0.5 + talent "cinder.clubScale") × Clubs
                // level. With the defaults, no talents and Clubs 20, that is 25 + 0.5 × 20 = 35.
                // The general wording shows the base value and 0.5 per level; only the "for you
                // now" figure includes talents.
                float burn = CinderBurstDamage.Value + TalentHooks.V("power.damage") + (0.5f + TalentHooks.V("cinder.clubScale")) * clubs;
                return "A blast staggers every enemy within " + CinderBurstRadius.Value + " m and sets it burning for 10 s: " + CinderBurstDamage.Value + " fire + 0.5 per Clubs level" + (p != null ? " (" + Mathf.RoundToInt(burn) + " fire for you now)" : "") + ". Then 30 s of fire fists: unarmed hits deal +" + CinderFistsFire.Value + " fire.";
            }
            if (r.Power == PowerKind.Bogveil)
            {
                // Only the duration here adds a talent, through "power.duration".
                return (BogveilSeconds.Value + TalentHooks.V("power.duration")) + " s near-silent and much harder to spot.";
            }
            if (r.Power == PowerKind.Beastcall)
            {
                return "Animals within " + BeastcallRadius.Value + " m (not trolls) fight beside you for " + BeastcallSeconds.Value + " s. Undead never answer.";
            }
            if (r.Power == PowerKind.RuneSight)
            {
                // The mist-clear time of 10 s is fixed and is not read from config.
                return "Reveals the map " + (RuneSightRadius.Value + TalentHooks.V("power.radius")) + " m around you and clears mist within " + Homeland.RuneSightMistRadius + " m for " + Effects.RuneSightMistSeconds + " s.";
            }
            if (r.Power == PowerKind.Hearthsong)
            {
                // Radius, heal percent and heal per second are shown exactly as configured; the 5
                // s of extra healing is fixed in the wording.
                return "Heals you and players within " + HearthsongRadius.Value + " m for " + HearthsongHealPercent.Value + "% health, then " + HearthsongHps.Value + " HP/s for 5 s.";
            }
            if (r.Power == PowerKind.DeepDelve)
            {
                // Minutes and bonuses are shown exactly as configured, with no talent additions.
                return DeepDelveMinutes.Value + " min: +" + DeepDelveDamage.Value + "% pickaxe damage, +" + DeepDelveCarry.Value + " carry weight, +" + DeepDelveForge.Value + "% Forge of Potential success (up to 100% while it lasts).";
            }
            if (r.Power == PowerKind.BerserkirRage)
            {
                // RageSpeed is a fraction, so the default 0.15 shows as +15%.
                return "Automatic at " + AdrenalineMax.Value + " adrenaline (hits fill it): " + RageSeconds.Value + " s unkillable, +" + Mathf.RoundToInt(RageSpeed.Value * 100f) + "% speed; hits cost " + RageHitHpPercent.Value + "% HP.";
            }
            return "";
        }
    }
}
