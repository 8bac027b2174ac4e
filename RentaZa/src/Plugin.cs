/*
 * Entry point of the BepInEx plugin: it declares the hard Jotunn dependency and the optional mods
 * it works with, binds per-player key and HUD settings and admin-only balance settings, and
 * registers content and console commands in Awake. Harmony patches are applied in Start, and the
 * Started flag keeps Update and OnGUI idle until that has happened. Update then drives the talent
 * menu, per-frame effects and a roughly once-per-second effect tick for the local player, logging
 * any exception instead of letting it propagate.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using CL = Jotunn.Utils.CompatibilityLevel;
using VS = Jotunn.Utils.VersionStrictness;

namespace RentaZa;

/// <summary>
/// NetworkCompatibility makes Jotunn require this mod on every peer, with versions matching down to
/// the minor number.
/// </summary>
[BepInPlugin(GUID, ModName, Version)]
[BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency(RacesGuid, BepInDependency.DependencyFlags.SoftDependency)]
// Mods Talents works together with: soft dependencies, so the load order is right when they
// are installed and Talents still starts when they are not.
[BepInDependency(EpicMMOCompat.Guid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(PovCompat.Guid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(ArtisanCompat.Guid, BepInDependency.DependencyFlags.SoftDependency)]
[NetworkCompatibility(CL.EveryoneMustHaveMod, VS.Minor)]
[SynchronizationMode(AdminOnlyStrictness.Always)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Also used as the Harmony instance id in Start.
    /// </summary>
    public const string GUID = "telverel.talents";
    public const string ModName = "RentaZa";
    public const string Version = "1.2.50";
    public const string RacesGuid = "telverel.races";
    /// <summary>
    /// Set to the running instance in Awake; Log likewise holds this plugin's Logger.
    /// </summary>
    internal static Plugin I;
    internal static ManualLogSource Log;
    internal static bool Started;          // set once the patches are applied
    internal static bool RacesInstalled;

    /// <summary>
    /// Bound without the admin-only flag, so each player keeps their own keys and HUD layout.
    /// </summary>
    internal static ConfigEntry<KeyboardShortcut> MenuKey;
    internal static ConfigEntry<KeyboardShortcut> DismantleKey;
    internal static ConfigEntry<bool> ShowHud;
    internal static ConfigEntry<float> HudX, HudY, HudWidth;

    /// <summary>
    /// Created through Synced, so they carry the admin-only flag.
    /// </summary>
    internal static ConfigEntry<float> XpMultiplier, XpCurve, SkillXpFactor, KillXpDivisor, KillShareRange, BossXpMultiplier,
        FirstKillMultiplier, FirstKillMinXp;
    internal static ConfigEntry<float> CritChance, CritMultiplier;
    internal static ConfigEntry<int> PointsPerLevel;
    internal static ConfigEntry<int> EpicLevelsPerPoint;
    internal static ConfigEntry<int> PovLevelsPerPoint;
    internal static ConfigEntry<bool> UseEpicMMOLevel;
    internal static ConfigEntry<bool> UsePovLevel;
    /// <summary>
    /// Seconds left until the next Effects.Tick; starting at 0 makes the first tick run on the
    /// first frame with a player.
    /// </summary>
    private float tick;
    private readonly TalentMenu menu = new TalentMenu();

    // Admin-only entries, kept in sync with the server.
    private ConfigEntry<T> Synced<T>(string section, string key, T value, string desc,
        AcceptableValueBase range = null)
        => Config.Bind(section, key, value, new ConfigDescription(desc, range, new ConfigurationManagerAttributes { IsAdminOnly = true }));

    private void Awake()
    {
        I = this;
        Log = Logger;
        // Config.Bind returns the existing entry when the section and key are already in the
        // config file, so a player's saved value wins over the default.
        MenuKey = Config.Bind("Keys", "Talent screen key", new KeyboardShortcut(KeyCode.K), "Opens the talent screen.");
        DismantleKey = Config.Bind("Keys", "Salvager dismantle key", new KeyboardShortcut(KeyCode.End),
            "Dwegir Salvager talent: at a crafting station, hover a weapon, shield, armor piece, cape, belt or trinket in your inventory (or an open chest/backpack) and press this, then confirm in the popup, to break it into materials. Not Delete: seneaL UI uses Delete as its Trash key.");
        ShowHud = Config.Bind("UI", "Show XP bar", true, "A thin level and XP bar on the HUD.");
        HudX = Config.Bind("UI", "XP bar X", 0.5f, "Centre of the XP bar, as a fraction of the screen width (0 = left, 1 = right).");
        HudY = Config.Bind("UI", "XP bar Y", 0.005f, "Top of the XP bar, as a fraction of the screen height (0 = top, 1 = bottom).");
        HudWidth = Config.Bind("UI", "XP bar width", 260f, "Pixels at 1080p.");

        XpMultiplier = Synced("XP", "XP multiplier", 0.5f, "All XP (skills, kills, first kills, bosses) is multiplied by this. 0.5 = half speed while there are few talent points to spend.");
        XpCurve = Synced("XP", "Level curve multiplier", 1.0f, "XP needed for each level is multiplied by this. Higher = slower levelling.");
        SkillXpFactor = Synced("XP", "Skill level-up XP factor", 0.5f, "XP for raising a skill = the new skill level x this. Only new highs count.");
        KillXpDivisor = Synced("XP", "Kill XP divisor", 20f, "XP for a kill = creature max health / this x (1 + 0.5 per star).");
        BossXpMultiplier = Synced("XP", "Boss XP multiplier", 1.0f, "First kill of each boss: Eikthyr 300, The Elder 600, Bonemass 1000, Moder 1500, Yagluth 2000, The Queen 3000, Fader 4000, times this.");
        KillShareRange = Synced("XP", "Kill XP range", 40f, "Every player within this many metres of a kill gets its XP.");
        FirstKillMultiplier = Synced("XP", "First kill XP multiplier", 5f, "The first kill of each kind of creature gives this many times the normal XP (at least the minimum below). 1 = off.");
        FirstKillMinXp = Synced("XP", "First kill minimum XP", 10f, "Smallest first-kill reward, so a first boar or neck still feels like progress.");

        // AcceptableValueRange limits this to 0-10; 0 grants no points on level up.
        PointsPerLevel = Synced("Talents", "Talent points per level v1", 1, "Talent points gained on each level up (49 at level 50).", new AcceptableValueRange<int>(0, 10));
        UseEpicMMOLevel = Synced("EpicMMO", "Use EpicMMO level", true, "With WackyEpicMMOSystem installed: talent points come from the EpicMMO level and Talents earns no XP of its own (one level system). Off: both level systems run side by side.");
        EpicLevelsPerPoint = Synced("EpicMMO", "EpicMMO levels per talent point", 2, "With EpicMMO: one talent point for every this many EpicMMO levels.", new AcceptableValueRange<int>(1, 10));
        UsePovLevel = Synced("Path of Valheiman", "Use Path of Valheiman level", false, "With Path of Valheiman installed: it is the main progression and Talents is the class specialisation on top. Talent points come from the PoV level and Talents earns no XP of its own (one level system). Off: both level systems run side by side. Wins over the EpicMMO setting if both mods are installed.");
        PovLevelsPerPoint = Synced("Path of Valheiman", "PoV levels per talent point", 2, "With Path of Valheiman: one talent point for every this many PoV levels (PoV goes up to level 500). 2 = the first point at PoV level 2.", new AcceptableValueRange<int>(1, 20));
        CritChance = Synced("Talents", "Critical chance percent", 5f, "Base chance for any hit you deal to be critical. Talents add to it.", new AcceptableValueRange<float>(0f, 100f));
        CritMultiplier = Synced("Talents", "Critical damage multiplier", 1.5f, "Damage of a critical hit.", new AcceptableValueRange<float>(1f, 5f));

        // One-time content setup, followed by registering both console commands with Jotunn's
        // CommandManager.
        Icons.Load();
        RaceCrafts.Init();
        HearthBranches.Init();
        FrostString.Init();
        ObsidianFang.Register();
        Effects.Register();
        CommandManager.Instance.AddConsoleCommand(new LevelCommand());
        CommandManager.Instance.AddConsoleCommand(new PickupCheck.Command());
    }

    private void Start()
    {
        // RacesBridge.Connect is called only when the chainloader lists the Races plugin.
        RacesInstalled = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(RacesGuid);
        if (RacesInstalled) RacesBridge.Connect();
        Harmony harmony = new Harmony(GUID);
        // GetTypes includes nested classes, so patch holders such as PickupCheck.PickupRange are
        // found. Each class with a HarmonyPatch attribute is patched separately, so a failing
        // target is logged and the rest still apply.
        foreach (Type t in typeof(Plugin).Assembly.GetTypes())
        {
            if (t.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0) continue;
            try { harmony.CreateClassProcessor(t).Patch(); }
            catch (Exception e) { Log.LogError("Could not patch " + t.FullName + ": " + e); }
        }
        // Set even if some classes failed to patch; until then Update and OnGUI return at once.
        Started = true;
        HearthBranches.AfterLoad();
        Log.LogInfo(ModName + " " + Version + " loaded. Talent screen: " + MenuKey.Value + (RacesInstalled ? ". Telverel Races found." : "."));
        // Reading CanOpenTree runs PovCompat's one-time API lookup, which logs what it found at
        // startup; the value itself is discarded.
        if (PovCompat.Installed) _ = PovCompat.CanOpenTree;
    }

    private void Update()
    {
        if (!Started) return;
        Icons.CopyPending();
        try
        {
            Player player = Player.m_localPlayer;
            // These two calls come before the player null check, so they run even without a local
            // player.
            Progress.EnsureLoaded(player);
            menu.Update();
            if (player == null) return;
            Effects.Update(player);
            HearthBranches.Tick(player);
            // Resetting to 1 instead of adding 1 allows at most one Effects.Tick per frame and
            // about one per second; e.g. at 60 fps it fires every 60 frames.
            tick -= Time.deltaTime;
            if (tick <= 0f)
            {
                tick = 1f;
                Effects.Tick(player);
            }
        }
        catch (Exception e) { Log.LogError(e); }
    }

    private void OnGUI()
    {
        if (!Started) return;
        // Same Started gate and exception logging as Update, so a drawing error is logged rather
        // than propagated.
        try { menu.OnGUI(); }
        catch (Exception e) { Log.LogError(e); }
    }

    private class LevelCommand : ConsoleCommand
    {
        public override string Name => "talentlevel";
        public override string Help => "RentaZa: set your character level (1-50) for testing";
        public override bool IsCheat => true;
        public override void Run(string[] args)
        {
            // A missing or non-numeric argument prints usage. The level printed afterwards is read
            // back from Progress, so it shows what SetLevel actually stored.
            if (args.Length < 1 || !int.TryParse(args[0], out int lvl)) { Console.instance.Print("Usage: talentlevel <1-50>"); return; }
            Progress.SetLevel(lvl);
            Console.instance.Print("Level set to " + Progress.Level);
        }
    }
}
