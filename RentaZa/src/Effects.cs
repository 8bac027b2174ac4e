/*
 * Applies the talent values that Talents.V reports to the local player, mostly by rewriting one
 * persistent SE_Stats status effect and through Harmony patches on damage, blocking, crafting,
 * drops, taming and animation. Refresh and Update recompute per-player bonuses, and the damage
 * prefixes read the flags, timers and per-target dictionaries they and the power handler leave in
 * static fields. Register must run before Refresh so the status-effect hash exists, and
 * RegisterRpc runs from the ZNet.Awake postfix so the kill and reveal RPCs exist on every peer.
 * Some talent values are written to the player's ZDO so that patches running on other clients
 * (woodcutting, taming, burning follow-up, auras) can read them. The splashing flag keeps damage
 * this class deals itself from being boosted again by its own Character.Damage prefix.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RentaZa
{
    /// <summary>
    /// Every talent value unlocked through the talent tree, applied to the local player.
    /// Most go through the shared SE_Stats status effect.
    /// </summary>
    internal static class Effects
    {
        /// <summary>
        /// Stable hashes of the vanilla Burning, Rested and Frost status effects, looked up on
        /// SEMan throughout the file.
        /// </summary>
        private static readonly int Burning = "Burning".GetStableHashCode();
        private static readonly int Rested = "Rested".GetStableHashCode();
        private static readonly int FrostSe = "Frost".GetStableHashCode();
        /// <summary>
        /// Reads Attack's private m_character so the attack patches can check whether the local
        /// player started the attack.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackChar =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        /// <summary>
        /// Reads the weapon an Attack was started with, which can differ from what the player holds
        /// by the time a patch runs.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon =
            AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
        /// <summary>
        /// Animator of a CharacterAnimEvent, whose speed the AttackSpeed patches scale and then
        /// read back.
        /// </summary>
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Animator> AnimField =
            AccessTools.FieldRefAccess<CharacterAnimEvent, Animator>("m_animator");
        /// <summary>
        /// Owner of a CharacterAnimEvent; both attack-speed patches compare it with the local
        /// player so other characters' animations are left alone.
        /// </summary>
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Character> AnimChar =
            AccessTools.FieldRefAccess<CharacterAnimEvent, Character>("m_character");
        /// <summary>
        /// Reflected Minimap.Explore(Vector3, float), invoked by the Shared Vision reveal RPC.
        /// </summary>
        private static readonly MethodInfo MinimapExplore =
            AccessTools.Method(typeof(Minimap), "Explore", new[] { typeof(Vector3), typeof(float) });
        /// <summary>
        /// The player's private list of active foods; duration, cooking bonus, sword and raw-food
        /// talents all read it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, List<Player.Food>> Foods =
            AccessTools.FieldRefAccess<Player, List<Player.Food>>("m_foods");
        /// <summary>
        /// Minimap's explore radius; Refresh saves the first value it reads and always rescales
        /// from that saved base.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, float> ExploreRadius =
            AccessTools.FieldRefAccess<Minimap, float>("m_exploreRadius");
        /// <summary>
        /// Elapsed time of a status effect; the veil strike lowers it so the Bogveil runs longer.
        /// </summary>
        private static readonly AccessTools.FieldRef<StatusEffect, float> SeTime =
            AccessTools.FieldRefAccess<StatusEffect, float>("m_time");
        /// <summary>
        /// Reflected BaseAI.SetAlerted, called with false by Lord of the Wild; the null-conditional
        /// call skips it if the method is not found.
        /// </summary>
        private static readonly MethodInfo SetAlerted =
            AccessTools.Method(typeof(BaseAI), "SetAlerted");
        /// <summary>
        /// MonsterAI's current target, set to null by Lord of the Wild so calmed animals drop their
        /// target.
        /// </summary>
        private static readonly FieldInfo TargetCreature =
            AccessTools.Field(typeof(MonsterAI), "m_targetCreature");

        /// <summary>
        /// Reflected Bed.GetOwner; callers compare its boxed long with the player ID to find the
        /// player's own beds.
        /// </summary>
        private static readonly MethodInfo BedOwner =
            AccessTools.Method(typeof(Bed), "GetOwner");
        /// <summary>
        /// The last hit a character took; AnimalDrops uses its attacker to grant drop talents only
        /// for the local player's kills.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, HitData> LastHit =
            AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");

        /// <summary>
        /// Opened-instance delegate for Humanoid.GetCurrentBlocker: with a null target the humanoid
        /// is passed as the first argument, and the true flag makes the call virtual.
        /// </summary>
        private static readonly Func<Humanoid, ItemDrop.ItemData> CurrentBlocker =
            AccessTools.MethodDelegate<Func<Humanoid, ItemDrop.ItemData>>(
                AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker"), null, true);

        /// <summary>
        /// GameCamera's zoom distance, saved and put back while the talent menu is open so
        /// mouse-wheel use in the menu does not zoom.
        /// </summary>
        private static readonly AccessTools.FieldRef<GameCamera, float> CamDistance =
            AccessTools.FieldRefAccess<GameCamera, float>("m_distance");

        /// <summary>
        /// Name of the talent status effect; its stable hash becomes seHash, which Refresh and
        /// Update look up.
        /// </summary>
        private const string SeName = "EST_Talents";
        /// <summary>
        /// Routed RPC names; every peer registers them in RegisterRpc, so the strings have to match
        /// across clients.
        /// </summary>
        private const string KillRpc = "EST_Kill";
        private const string RevealRpc = "EST_Reveal";
        /// <summary>
        /// Key in the player's custom data holding the network time of the last Last Stand, as an
        /// invariant-culture number.
        /// </summary>
        private const string KLastStand = "EST.LastStandAt";
        /// <summary>
        /// Key in the player's custom data holding the highest level reached per skill, written as
        /// "skillId:level" pairs joined by commas.
        /// </summary>
        private const string KSkillMax = "EST.SkillMax";
        /// <summary>
        /// Key on a food item's custom data holding its Hearthfolk cooking bonus as an
        /// invariant-culture float.
        /// </summary>
        private const string CookKey = "EST.Cook";
        /// <summary>
        /// ZDO longs on a creature; a value above zero means a Beastcall or a Beastcall boost is
        /// running on it.
        /// </summary>
        private const string BeastKey = "RotR.BeastcallUntil";
        private const string BoostKey = "RotR.BeastBoostUntil";
        /// <summary>
        /// Radius of the Cinder Slam blast and of each Scorched Ground tick.
        /// </summary>
        private const float CinderSlamRadius = 4f;
        /// <summary>
        /// Distance in metres within which a tame counts as the player's own for protection, Loyal
        /// Pack and breeding.
        /// </summary>
        private const float TameRange = 40f;
        /// <summary>
        /// Prototype of the talent status effect, built once in Register.
        /// </summary>
        private static SE_Stats template;
        /// <summary>
        /// Hash of the template's name; zero until Register runs.
        /// </summary>
        private static int seHash;

        /// <summary>A Beastcall of any kind is running on the tamer.</summary>
        private static bool BeastcallOn(ZNetView nv) =>
            nv.GetZDO().GetLong(BeastKey, 0L) > 0L || nv.GetZDO().GetLong(BoostKey, 0L) > 0L;
        /// <summary>
        /// Momentum counts swings that follow each other within 4 s; momentumSwing groups hits
        /// under 0.15 s apart into one swing.
        /// </summary>
        private static int momentumCount;
        private static float momentumLast = -99f;
        private static float momentumSwing = -99f;
        /// <summary>
        /// Running count of race-weapon melee hits; every sixth one triggers Slaughter.
        /// </summary>
        private static int slaughterCount;
        /// <summary>
        /// Running count of pickaxe strokes on ore, driving the Masterwork cycle.
        /// </summary>
        private static int masterworkCount;
        /// <summary>
        /// Seconds of Rage already added by kills in the current Rage; capped at 8, so four kills
        /// of 2 s each.
        /// </summary>
        private static int rageKillSeconds;
        /// <summary>
        /// Whether the current swing is a Momentum swing, kept so every hit of a multi-hit swing
        /// gets the same result.
        /// </summary>
        private static bool momentumProc;
        /// <summary>
        /// Time of the last kill, which opens Eternal Hunt's 30 s window; -99 keeps every window
        /// closed at start.
        /// </summary>
        private static float eternalHuntArmed = -99f;
        /// <summary>
        /// Last time the player crouched; Eternal Hunt uses lastStealth and FromStealth uses
        /// lastSneak, and each is reset separately.
        /// </summary>
        private static float lastStealth = -99f;
        private static float lastSneak = -99f;
        /// <summary>
        /// Bulwark damage-reduction window and its 30 s cooldown, both in Time.time.
        /// </summary>
        private static float bulwarkUntil;
        private static float bulwarkReady;
        /// <summary>
        /// End of the Cinder Skin reduction window, opened for 5 s by taking fire damage.
        /// </summary>
        private static float cinderSkinUntil;
        /// <summary>
        /// End of Provider's Wrath, opened for 20 s by a kill while Rested.
        /// </summary>
        private static float providerUntil;
        /// <summary>
        /// Earliest time Rune Ward can raise a new shield (10 s cooldown).
        /// </summary>
        private static float wardReady;
        /// <summary>
        /// Eitr cost of the last spell after the cost talent, stored by EitrCost and used by Runic
        /// Overload on crits.
        /// </summary>
        private static float lastEitrCost;
        /// <summary>
        /// Pack Leader stacks (1 to 3) and when they expire; each qualifying kill within 18 s adds
        /// one.
        /// </summary>
        private static int packStacks;
        private static float packUntil;
        /// <summary>
        /// Time of the last Spread Flames splash, so one swing spreads once.
        /// </summary>
        private static float splashSwing = -99f;
        /// <summary>
        /// Set while this class deals splash or thorn damage, so the DealDamage prefix skips those
        /// hits instead of boosting them again.
        /// </summary>
        private static bool splashing;
        /// <summary>
        /// Earthshaker hit counter and last-swing time, with the same 0.15 s grouping as the other
        /// swing counters.
        /// </summary>
        private static int shakeCount;
        private static float shakeSwing = -99f;
        /// <summary>
        /// ZDO float keys carrying the Stone Ward and Shield Wall values to nearby players' Aura
        /// reads.
        /// </summary>
        private const string WardKey = "EST_StoneWard";
        private const string ShieldWallKey = "EST_ShieldWall";
        /// <summary>
        /// Masterwork's last-stroke time and whether that stroke doubles pickaxe damage.
        /// </summary>
        private static float masterworkSwing = -99f;
        private static bool masterworkProc;
        /// <summary>
        /// Poison the Bog Bubble can still soak; -1 means the talent is off or no bubble exists
        /// yet.
        /// </summary>
        private static float bubbleLeft = -1f;
        /// <summary>
        /// Last time poison was soaked or met, and last time the bubble effect was shown (at most
        /// once a second).
        /// </summary>
        private static float lastPoisonAt = -99f;
        private static float bubbleFxAt = -99f;
        /// <summary>
        /// Per-target expiry times for Hunter's Mark and Sunder, read by DealDamage and cleared on
        /// kill.
        /// </summary>
        private static readonly Dictionary<Character, float> marked = new Dictionary<Character, float>();
        private static readonly Dictionary<Character, float> sundered = new Dictionary<Character, float>();
        /// <summary>
        /// Minimap explore radius before talents; -1 until Refresh first reads it.
        /// </summary>
        private static float baseExploreRadius = -1f;
        /// <summary>
        /// Time until which a recent burn still counts as burning for Emberborn and burn healing.
        /// </summary>
        private static float burnLingerUntil = -99f;
        /// <summary>
        /// Movement speed bonus from talents without the sneak bonus, stored by Refresh so Update
        /// can add sneak speed on top.
        /// </summary>
        private static float talentSpeed;
        /// <summary>
        /// Enemies marked by Rune Sight with their expiry times; each gets extra damage and a
        /// pulsing effect until then.
        /// </summary>
        private static readonly Dictionary<Character, float> runeMarks = new Dictionary<Character, float>();
        /// <summary>
        /// Position and expiry of the All-Seeing rune marker; spells cast within 20 m of it gain
        /// damage.
        /// </summary>
        private static Vector3 runeMarker;
        private static float runeMarkerUntil;
        /// <summary>
        /// Whether the one boosted Veil Strike of the current Bogveil has been spent.
        /// </summary>
        private static bool veilStrikeUsed;
        /// <summary>
        /// Character's ice-shoe flag, forced on by the ice grip talent.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, bool> IceShoes =
            AccessTools.FieldRefAccess<Character, bool>("m_iceShoes");
        /// <summary>
        /// Player's m_underRoof flag, used to exclude roofed spots from rain bonuses.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, bool> UnderRoof =
            AccessTools.FieldRefAccess<Player, bool>("m_underRoof");
        /// <summary>
        /// Reads the same m_underRoof field as UnderRoof; only UnderRoofAsh uses this handle.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, bool> RoofAsh =
            AccessTools.FieldRefAccess<Player, bool>("m_underRoof");
        /// <summary>
        /// Whether the current attack is the secondary one; Cinder Slam needs a secondary attack.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, bool> SecondaryAttack =
            AccessTools.FieldRefAccess<Humanoid, bool>("m_currentAttackIsSecondary");
        /// <summary>
        /// Fire damage an SE_Burning still has to deal and its damage per tick; ExtendBurn raises
        /// both.
        /// </summary>
        private static readonly AccessTools.FieldRef<SE_Burning, float> RemainingFire =
            AccessTools.FieldRefAccess<SE_Burning, float>("m_fireDamageLeft");
        private static readonly AccessTools.FieldRef<SE_Burning, float> FirePerTick =
            AccessTools.FieldRefAccess<SE_Burning, float>("m_fireDamagePerHit");
        /// <summary>
        /// Rage state at the last Update, so the end of Rage can be detected and rageKillSeconds
        /// reset.
        /// </summary>
        private static bool wasRaging;
        /// <summary>
        /// Animator speed before the attack-speed bonus, and the speed left behind by the last
        /// patch run; used to spot when the game sets a new speed.
        /// </summary>
        private static float speedBase = 1f;
        private static float speedEnd = -1f;
        /// <summary>
        /// Configured crit chance as a fraction; a setting of 5 becomes 0.05.
        /// </summary>
        internal static float CritChance => Plugin.CritChance.Value / 100f;
        /// <summary>
        /// Rune Ward shield left and its size when raised; incoming damage drains it first.
        /// </summary>
        internal static float Shield;
        internal static float ShieldMax;
        /// <summary>
        /// Creature the local player's tamed hunters should attack, and until when (10 s after the
        /// last hit).
        /// </summary>
        private static Character huntTarget;
        private static float huntTargetUntil;
        private static StatusEffect lastBurning;

        /// <summary>
        /// Talent value lookup and its on-check; a talent counts as on only when its value is above
        /// zero.
        /// </summary>
        private static float V(string k) => Talents.V(k);
        private static bool Has(string k) => Talents.V(k) > 0f;

        /// <summary>
        /// True only for the local player; null is never local.
        /// </summary>
        private static bool IsLocal(Character c) => c != null && c == Player.m_localPlayer;

        /// <summary>
        /// Elemental and Blood Magic count as spells for damage, crit and eitr talents.
        /// </summary>
        private static bool IsSpell(Skills.SkillType s) =>
            s == Skills.SkillType.ElementalMagic || s == Skills.SkillType.BloodMagic;

        /// <summary>
        /// Bows, crossbows and spell skills; AttackSpeed withholds the melee speed bonus from
        /// these.
        /// </summary>
        private static bool IsRangedWeapon(ItemDrop.ItemData w) =>
            w != null && (w.m_shared.m_skillType == Skills.SkillType.Bows ||
                          w.m_shared.m_skillType == Skills.SkillType.Crossbows || IsSpell(w.m_shared.m_skillType));

        /// <summary>
        /// Pickaxes and axes, which get the Dwegir swing-tool stamina cut.
        /// </summary>
        internal static bool IsSwingTool(ItemDrop.ItemData it) =>
            it != null && (ArtisanCompat.IsPickaxe(it) || it.m_shared.m_skillType == Skills.SkillType.Axes);

        /// <summary>
        /// Swing tools plus a fixed set of item names, which get the tool durability bonus.
        /// </summary>
        internal static bool IsToolMasterItem(ItemDrop.ItemData it) =>
            it != null && (IsSwingTool(it) || ToolMasterExtra.Contains(it.m_shared.m_name));

        private static readonly HashSet<string> ToolMasterExtra = new HashSet<string>
            { "$item_hoe", "$item_cultivator", "$item_knife_butcher", "$item_spear_chitin" };

        /// <summary>
        /// False while no environment manager exists, such as on the main menu.
        /// </summary>
        private static bool Night => EnvMan.instance != null && EnvMan.IsNight();

        /// <summary>
        /// Rain counts only outdoors: not under a roof and not in an interior.
        /// </summary>
        private static bool InRain(Player p) =>
            EnvMan.instance != null && EnvMan.IsWet() && !UnderRoof(p) && !p.InInterior();

        /// <summary>
        /// Rebuilds the ice-shoe flag from equipped gear, so turning off ice grip restores what the
        /// worn boots give.
        /// </summary>
        private static bool GearIceShoes(Player p)
        {
            foreach (var it in p.GetInventory().GetEquippedItems())
                if (it.m_shared.m_iceShoes) return true;
            return false;
        }

        /// <summary>
        /// Emberborn burning: an active Burning effect, the linger window after one, or Ember-fed
        /// weather.
        /// </summary>
        private static bool AshBurning(Player p) =>
            p.GetSEMan().HaveStatusEffect(Burning) || Time.time < burnLingerUntil || EmberFed(p);

        /// <summary>
        /// Last Ember-fed result, kept only to log each change once.
        /// </summary>
        private static bool lastEmberFed;

        /// <summary>
        /// Ember-fed needs the ashkin race in tree slot 0, open sky in the Ashlands, and a weather
        /// name holding "ash" plus "rain" or "storm".
        /// </summary>
        private static bool EmberFed(Player p)
        {
            if (Talents.ActiveTree(0)?.Race != "ashkin") return false;
            if (p.InInterior() || UnderRoofAsh(p) || p.GetCurrentBiome() != Heightmap.Biome.AshLands) return false;
            var env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
            // A missing environment or name becomes an empty string, which matches nothing.
            var n = (env != null ? env.m_name : null)?.ToLowerInvariant() ?? "";
            var on = n.Contains("ash") && (n.Contains("rain") || n.Contains("storm"));
            // Logs only on a change, so the message does not repeat every frame.
            if (on != lastEmberFed)
            {
                lastEmberFed = on;
                Plugin.Log.LogInfo($"Ember-fed {(on ? "on" : "off")} (weather: {env?.m_name})");
            }
            return on;
        }

        private static bool UnderRoofAsh(Player p) => RoofAsh(p);

        /// <summary>
        /// Proximity flags recomputed by Scan and read by Refresh, Update and the damage patches.
        /// </summary>
        private static bool nearBed40, nearBed50, nearBase30, nearTrader, nearOre, nearFire;
        /// <summary>
        /// Counts Scan calls down; Scan works only when it drops to zero or below.
        /// </summary>
        private static float scanTimer;
        /// <summary>
        /// Seconds until the next Bogveil poison aura pulse.
        /// </summary>
        private static float auraTimer;
        /// <summary>
        /// True between a mining prefix and its postfix while the local player is the attacker;
        /// ExtraOre only adds ore while it is set.
        /// </summary>
        private static bool miningContext;

        /// <summary>
        /// Builds the talent SE_Stats, registers it and the Pinned effect through Jotunn, and
        /// subscribes to race power use; Refresh needs seHash from here.
        /// </summary>
        internal static void Register()
        {
            template = ScriptableObject.CreateInstance<SE_Stats>();
            template.name = SeName;
            template.m_name = "Talents";
            template.m_icon = null;
            // A ttl of 0 keeps the effect from timing out on its own, so one instance stays and
            // Refresh rewrites its fields.
            template.m_ttl = 0f;
            seHash = template.name.GetStableHashCode();
            ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(template, false));
            // Race power use drives OnPowerUsed; each power's talents are applied there.
            RacesBridge.PowerUsed += OnPowerUsed;
            RegisterWildwood();
        }

        /// <summary>
        /// Registers the routed RPCs; the ZNet.Awake postfix calls this on every peer.
        /// </summary>
        internal static void RegisterRpc()
        {
            TalentVfx.RegisterRpc();
            // Reads the fields in the order the Kill prefix writes them: position, XP, boss id,
            // prefab name, display name; a malformed package is only logged.
            ZRoutedRpc.instance.Register<ZPackage>(KillRpc, (_, pkg) =>
            {
                try
                {
                    var pos = pkg.ReadVector3();
                    var gained = pkg.ReadSingle();
                    var bossId = pkg.ReadString();
                    var prefab = pkg.ReadString();
                    var fallback = pkg.ReadString();
                    Progress.OnKill(pos, gained, bossId, prefab, fallback);
                }
                catch (Exception e) { Plugin.Log.LogError(e); }
            });
            // Reveal applies only if the local player stands within 30 m of the sender's point.
            ZRoutedRpc.instance.Register<Vector3, float>(RevealRpc, (_, pos, radius) =>
            {
                var me = Player.m_localPlayer;
                if (me == null || Minimap.instance == null || Vector3.Distance(me.transform.position, pos) > 30f) return;
                MinimapExplore.Invoke(Minimap.instance, new object[] { pos, radius });
                me.Message(MessageHud.MessageType.TopLeft, "Shared Vision: the land is revealed");
            });
        }

        /// <summary>
        /// Applies the talents tied to each race power at the moment it is used; exceptions are
        /// logged so the event handler never throws.
        /// </summary>
        private static void OnPowerUsed(string power, Vector3 at)
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            try
            {
                switch (power)
                {
                    case "CinderBurst":
                    {
                        // Ignites the caster, adding cinder.ignite worth of fire to a new or
                        // existing Burning effect.
                        var v = V("cinder.ignite");
                        if (v > 0f && p.GetSEMan().AddStatusEffect(Burning, true) is SE_Burning burn)
                            burn.AddFireDamage(v);
                        break;
                    }
                    case "GlacierSkin":
                        // frost nova at the transformation
                        if (!Has("cap.avalanche")) break;
                        // Frost nova: each enemy within 6 m takes 5 frost with a tenfold stagger
                        // multiplier, pushed away from the transformation point.
                        TalentVfx.Play(at, TalentVfx.Effect.Frost, 6f);
                        foreach (var c in Enemies(p, at, 6f))
                        {
                            var hit = new HitData();
                            hit.m_damage.m_frost = 5f;
                            hit.m_staggerMultiplier = 10f;
                            hit.m_point = c.GetCenterPoint();
                            hit.m_dir = (c.transform.position - at).normalized;
                            hit.SetAttacker(p);
                            c.Damage(hit);
                        }
                        break;
                    case "Bogveil":
                        // Each new Bogveil gives one fresh Veil Strike.
                        veilStrikeUsed = false;
                        if (Has("cap.eternalMist"))
                        {
                            var se = p.GetSEMan().GetStatusEffect("RotR_Bogveil".GetStableHashCode());
                            // Eternal Mist stretches the Bogveil to an hour; Update then drains
                            // stamina each frame and ends it when stamina drops below 1.
                            if (se != null) se.m_ttl = 3600f;
                        }
                        break;
                    case "Beastcall":
                        // Starts the Great Call heal and protection timers before Lord of the Wild
                        // calms nearby animals.
                        WildBeastcall();
                        // Lord of the Wild: untamed, non-boss AnimalsVeg creatures within 30 m
                        // lose their alert state and target.
                        if (Has("cap.lordWild"))
                            foreach (var c in Character.GetAllCharacters())
                                if (c != null && !c.IsPlayer() && !c.IsTamed() && !c.IsBoss()
                                    && c.m_faction == Character.Faction.AnimalsVeg
                                    && Vector3.Distance(c.transform.position, at) <= 30f
                                    && c.GetComponent<MonsterAI>() is MonsterAI lost)
                                { SetAlerted?.Invoke(lost, new object[] { false }); TargetCreature?.SetValue(lost, null); }
                        break;
                    case "RuneSight":
                        // The previous marks are dropped first, so only the enemies of this use
                        // are marked.
                        if (V("runesight.mark") > 0f) runeMarks.Clear();
                    if (V("runesight.mark") > 0f) foreach (var c in Enemies(p, at, 40f))
                        {
                            // Each enemy within 40 m is marked for 15 s; DealDamage adds
                            // runesight.mark damage against it.
                            runeMarks[c] = Time.time + 15f;
                            TalentVfx.Play(c.GetCenterPoint(), TalentVfx.Effect.Ward, 0.8f);
                        }
                        var restore = V("runesight.eitr");
                        if (restore > 0f) p.AddEitr(restore);
                        // All-Seeing: a 60 s marker at the cast point; spells cast within 20 m of
                        // it gain cap.allSeeing damage.
                        if (Has("cap.allSeeing")) { runeMarker = at; runeMarkerUntil = Time.time + 60f; TalentVfx.Play(at, TalentVfx.Effect.Ward, 20f); }
                        var repair = V("runesight.repair");
                        // Restores a fraction of max durability to each equipped staff, capped at
                        // max: repair 0.25 on a staff with 200 max adds 50.
                        if (repair > 0f)
                        {
                            foreach (var it in p.GetInventory().GetAllItems())
                                if (it.m_equipped && it.m_shared.m_useDurability && Durability.IsStaff(it))
                                    it.m_durability = Mathf.Min(it.GetMaxDurability(),
                                        it.m_durability + it.GetMaxDurability() * repair);
                        }
                        break;
                    case "BerserkirRage":
                        // A new Rage starts the kill-extension budget again from zero.
                        rageKillSeconds = 0;
                        break;
                }
            }
            catch (Exception e) { Plugin.Log.LogError(e); }
        }

        /// <summary>
        /// Lazily yields live, untamed, non-player enemies of p within r of a point; ToList takes a
        /// snapshot so damage dealt while iterating cannot disturb the loop.
        /// </summary>
        private static IEnumerable<Character> Enemies(Player p, Vector3 at, float r)
        {
            foreach (var c in Character.GetAllCharacters().ToList())
                if (c != null && !c.IsDead() && !c.IsPlayer() && !c.IsTamed() &&
                    Vector3.Distance(c.transform.position, at) <= r && BaseAI.IsEnemy(p, c))
                    yield return c;
        }

        /// <summary>
        /// Checks progression gates before refreshing, so newly unlocked talents take effect in the
        /// same call.
        /// </summary>
        internal static void Tick(Player p)
        {
            Progress.CheckGates();
            Refresh(p);
        }

        /// <summary>
        /// Recomputes the talent status effect for the local, loaded, living player; returns early
        /// otherwise.
        /// </summary>
        internal static void Refresh(Player p)
        {
            if (p == null || p != Player.m_localPlayer || !Progress.Loaded || p.IsDead()) return;
            // Scan runs first so the proximity flags used below are current.
            Scan(p);
            WildTick(p);

            // The Bog Bubble refills to full only after 30 s without poison and only when below
            // capacity; with the talent off it reads -1.
            var bubble = V("poison.bubble");
            if (bubble <= 0f) bubbleLeft = -1f;
            else if (bubbleLeft < bubble && Time.time - lastPoisonAt > 30f) bubbleLeft = bubble;

            // Only the owner may write the ZDO; the value is written only when it changes.
            var nv = p.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid() && nv.IsOwner())
            {
                var ward = V("cap.stoneWard");
                if (!Mathf.Approximately(nv.GetZDO().GetFloat(WardKey, 0f), ward)) nv.GetZDO().Set(WardKey, ward);
            }

            var sem = p.GetSEMan();
            // Reuses the talent effect or adds it if missing; without it nothing below can be
            // applied.
            var se = sem.GetStatusEffect(seHash) as SE_Stats ?? sem.AddStatusEffect(seHash) as SE_Stats;
            if (se == null) return;

            // read once: each backs several unrelated modifiers below
            var atHome = Talents.AtHome(p);
            var emberborn = AshBurning(p);
            var forestbound = RacesBridge.Pieces(p, "heavy") > 0;

            // Multipliers start at 1 and add each bonus: regen.hp 0.1 plus regen.nearBase 0.2 near
            // a base gives 1.3.
            se.m_healthRegenMultiplier = 1f + V("regen.hp") + (nearBase30 ? V("regen.nearBase") : 0f);
            // Holding a pickaxe enables the regen.stam.pick bonus.
            var lumberStam = ArtisanCompat.IsPickaxe(p.GetCurrentWeapon());
            // Stamina regen stacks base, rain, night, near-base, pickaxe and Forest Embrace
            // bonuses.
            se.m_staminaRegenMultiplier = 1f + V("regen.stam") + (InRain(p) ? V("rain.stam") : 0f)
                + (Night ? V("regen.stam.night") : 0f) + (nearBase30 ? V("regen.nearBase") : 0f)
                + (lumberStam ? V("regen.stam.pick") : 0f)
                + (ForestEmbraceActive(p, atHome) ? V("cap.forestEmbrace") : 0f);
            // The eitr.still bonus needs 2 s without moving or attacking, measured from
            // lastMovedAt, which Update sets.
            se.m_eitrRegenMultiplier = 1f + V("regen.eitr") + (atHome ? V("mist.eitr") : 0f)
                + (Time.time - lastMovedAt >= 2f ? V("eitr.still") : 0f);
            // Light armour speed scales per worn piece: speed.lightPiece 0.02 with three light
            // pieces adds 0.06; Bogwalker adds a fixed 0.3 when wading but not swimming.
            talentSpeed = V("speed.move") + V("speed.lightPiece") * RacesBridge.Pieces(p, "light")
                + (emberborn ? V("cap.emberborn") : 0f)
                + ((Has("cap.bogwalker") && p.InWater() && !p.IsSwimming()) ? 0.3f : 0f);
            if (HoldsSpear(p)) talentSpeed += V("speed.spear");
            // The road lookup is skipped unless a road talent is taken.
            var onRoad = (V("road.speed") > 0f || V("road.stam") > 0f) && HearthBranches.OnRoad(p);
            if (onRoad) talentSpeed += V("road.speed");
            // Update recomputes this each frame from talentSpeed so the sneak bonus follows
            // crouching.
            se.m_speedModifier = talentSpeed + (p.IsCrouching() ? V("speed.sneak") : 0f);
            // Stamina-use modifiers are negated cuts: stam.sneak 0.2 becomes -0.2.
            se.m_sneakStaminaUseModifier = -V("stam.sneak");
            // Block stamina cut includes Hearthfire's bonus by a fire while Rested and the shield
            // or spear cut from WildBlockCut.
            se.m_blockStaminaUseModifier = -(V("stam.block")
                + (nearFire && sem.HaveStatusEffect(Rested) ? V("hearth.block") : 0f)
                + WildBlockCut(p));
            se.m_addMaxCarryWeight = V("carry") + HearthBranches.HaulerCarry();
            // One run/jump cut serves run, jump and (its heavy-armour part) dodge; road stamina is
            // added only to running.
            var runjump = (atHome ? V("stam.runjump.home") : 0f) + (forestbound ? V("stam.heavy") : 0f)
                + V("stam.runjump");
            se.m_runStaminaDrainModifier = -(runjump + (onRoad ? V("road.stam") : 0f));
            se.m_jumpStaminaUseModifier = -runjump;
            se.m_dodgeStaminaUseModifier = -(forestbound ? V("stam.heavy") : 0f);
            se.m_swimStaminaUseModifier = -V("stam.swim");

            se.m_homeItemStaminaUseModifier = -V("stam.tool");
            se.m_stealthModifier = -V("sneak.stealth");
            se.m_fallDamageModifier = -V("fall");
            se.m_jumpModifier = new Vector3(0f, V("jump"), 0f);

            // Explore radius = base × (1 + map.explore), doubled in the Black Forest: base 100 and
            // 0.25 there gives 150; using the saved base keeps repeated calls from compounding.
            if (Minimap.instance != null)
            {
                if (baseExploreRadius < 0f) baseExploreRadius = ExploreRadius(Minimap.instance);
                var m = V("map.explore") * (p.GetCurrentBiome() == Heightmap.Biome.BlackForest ? 2f : 1f);
                ExploreRadius(Minimap.instance) = baseExploreRadius * (1f + m);
            }
        }

        /// <summary>
        /// Refreshes the proximity flags, throttled by counting calls rather than time.
        /// </summary>
        private static void Scan(Player p)
        {
            // Starting at 0, the first call scans and sets 2; the next drops it to 1 and returns;
            // the next reaches 0 and scans, so it scans on every second call.
            if (--scanTimer > 0f) return;
            scanTimer = 2f;
            var at = p.transform.position;
            var id = p.GetPlayerID();
            // All flags reset before the search, so a bed or trader moved out of range clears
            // them.
            nearOre = nearTrader = nearBase30 = nearBed50 = nearBed40 = false;
            // Any bed within 30 m counts as a base; only the player's own beds set the 40 m and 50
            // m flags.
            foreach (var b in UnityEngine.Object.FindObjectsByType<Bed>(FindObjectsSortMode.None))
            {
                var dist = Vector3.Distance(b.transform.position, at);
                if (dist <= 30f) nearBase30 = true;
                // The boxed long from GetOwner is compared with the player ID; a failed reflection
                // lookup skips ownership checks.
                if (BedOwner == null || !(BedOwner.Invoke(b, null) is long i) || i != id) continue;
                if (dist <= 40f) nearBed40 = true;
                if (dist <= HearthBedRange) nearBed50 = true;
            }
            // Standing within 3 m of a heat or fire area counts as being by a fire.
            nearFire = EffectArea.IsPointInsideArea(at, EffectArea.Type.Heat, 3f) != null
                    || EffectArea.IsPointInsideArea(at, EffectArea.Type.Fire, 3f) != null;
            // A heat area within 30 m also counts as a base even without a bed.
            if (EffectArea.IsPointInsideArea(at, EffectArea.Type.Heat, 30f) != null) nearBase30 = true;
            foreach (var t in UnityEngine.Object.FindObjectsByType<Trader>(FindObjectsSortMode.None))
            {
                if (Vector3.Distance(t.transform.position, at) <= 20f) { nearTrader = true; break; }
            }
            // Ore within 6 m is searched only with Living Vein, checking MineRock5 first and
            // MineRock only if none is found.
            if (Has("cap.livingVein"))
            {
                foreach (var rock in UnityEngine.Object.FindObjectsByType<MineRock5>(FindObjectsSortMode.None))
                    if (Vector3.Distance(rock.transform.position, at) <= 6f) { nearOre = true; break; }
                if (!nearOre)
                    foreach (var rock in UnityEngine.Object.FindObjectsByType<MineRock>(FindObjectsSortMode.None))
                        if (Vector3.Distance(rock.transform.position, at) <= 6f) { nearOre = true; break; }
            }
        }

        /// <summary>
        /// Per-frame work: dismantle key, healing, ZDO broadcasts, burn and rest handling, food
        /// timers and Bogveil effects.
        /// </summary>
        internal static void Update(Player p)
        {
            if (!Progress.Loaded || p.IsDead()) return;
            // Checked before anything else so the dismantle key works every frame.
            DwegirDismantle(p);
            var dt = Time.deltaTime;
            var sem = p.GetSEMan();
            var glacier = RacesBridge.PowerActive(p, "GlacierSkin");
            var raging = RacesBridge.Raging;

            // The drop from raging to not raging resets the kill-extension budget.
            if (wasRaging && !raging) rageKillSeconds = 0;
            wasRaging = raging;

            // Crouching stamps both stealth clocks; they are cleared separately later.
            if (p.IsCrouching()) lastStealth = lastSneak = Time.time;
            var vel = p.GetVelocity();
            // Movement over 0.3 m/s or attacking counts as moving for eitr.still.
            if (vel.magnitude > 0.3f || p.InAttack()) lastMovedAt = Time.time;
            // Marked enemies pulse an effect every 2.5 s until their mark runs out.
            if (runeMarks.Count > 0 && Time.time >= markPulseAt)
            {
                markPulseAt = Time.time + 2.5f;
                foreach (var kv in runeMarks)
                    if (kv.Key != null && !kv.Key.IsDead() && kv.Value > Time.time)
                        TalentVfx.Play(kv.Key.GetCenterPoint(), TalentVfx.Effect.Ward, 0.6f);
            }

            // Ice grip forces ice shoes on each frame; when the talent is gone, the flag is
            // rebuilt from gear once.
            if (Has("ice.grip")) { IceShoes(p) = true; gripForced = true; }
            else if (gripForced) { gripForced = false; IceShoes(p) = GearIceShoes(p); }

            // Keeps the crouch speed bonus in step with crouching between Refresh calls, on top of
            // the stored talentSpeed.
            var sneakSpeed = V("speed.sneak");
            if (sneakSpeed > 0f
                && sem.GetStatusEffect(seHash) is SE_Stats sneakSe)
                sneakSe.m_speedModifier = talentSpeed + (p.IsCrouching() ? sneakSpeed : 0f);

            // Shield Wall's value is broadcast only while blocking with a shield; otherwise 0 is
            // broadcast, so nearby players' aura drops.
            var shieldWall = 0f;
            if (Has("cap.shieldWall") && p.IsBlocking())
            {
                var blocker = CurrentBlocker(p);
                if (blocker != null && blocker.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                    shieldWall = V("cap.shieldWall");
            }
            var zd = p.GetComponent<ZNetView>();
            if (zd != null && zd.IsValid() && zd.IsOwner() &&
                !Mathf.Approximately(zd.GetZDO().GetFloat(ShieldWallKey, 0f), shieldWall))
                zd.GetZDO().Set(ShieldWallKey, shieldWall);

            // These ZDO values are read by other clients' woodcutting, taming and burning patches;
            // each is written only when it changes.
            var push = zd != null && zd.IsValid() && zd.IsOwner();
            if (push)
            {
                var zdo = zd.GetZDO();
                var yield = (int)V("wood.yield");
                if (zdo.GetInt(WoodYieldKey, 0) != yield) zdo.Set(WoodYieldKey, yield);
                var split = (int)V("wood.split");
                if (zdo.GetInt(WoodSplitKey, 0) != split) zdo.Set(WoodSplitKey, split);
                var grain = V("wood.grain");
                var saver = V("wood.seedsaver");
                if (!Mathf.Approximately(zdo.GetFloat(WoodGrainKey, 0f), grain)) zdo.Set(WoodGrainKey, grain);
                if (!Mathf.Approximately(zdo.GetFloat(SeedSaverKey, 0f), saver)) zdo.Set(SeedSaverKey, saver);
                var wolfTame = V("wolf.tame");
                if (!Mathf.Approximately(zdo.GetFloat(WolfTameKey, 0f), wolfTame)) zdo.Set(WolfTameKey, wolfTame);
                var tameSpeed = V("tame.speed");
                if (!Mathf.Approximately(zdo.GetFloat(TameKey, 0f), tameSpeed)) zdo.Set(TameKey, tameSpeed);
                var follow = Has("element.followup");
                if (zdo.GetBool(ElementFollowupKey, false) != follow) zdo.Set(ElementFollowupKey, follow);
            }

            // Flat regen is per second: 3 per second at 60 fps heals 0.05 each frame.
            var regen = V("regen.flat");
            if (glacier && Has("cap.livingGlacier")) regen += 2f;
            var atHome = Talents.AtHome(p);
            if (ForestEmbraceActive(p, atHome)) regen += 2f;
            if (LivingShadowActive(p, atHome)) regen += 1.5f;
            if (LivingVeinActive(p)) regen += 2f;
            if (nearFire && sem.HaveStatusEffect(Rested)) regen += V("hearth.regen");
            if (AshBurning(p)) regen += V("burn.heal");
            if (InRain(p)) regen += V("rain.hp");
            if (regen > 0f && p.GetHealth() < p.GetMaxHealth()) p.Heal(regen * dt, false);

            // Living Glacier removes Burning outright; otherwise each frame of burning pushes
            // burnLingerUntil to burn.linger seconds ahead.
            if (sem.GetStatusEffect(Burning) != null)
            {
                if (glacier && Has("cap.livingGlacier"))
                {
                    sem.RemoveStatusEffect(Burning, true);
                    burnLingerUntil = -99f;
                }
                else burnLingerUntil = Time.time + V("burn.linger");
            }
            if (raging && Has("cap.unstoppable") && sem.HaveStatusEffect(FrostSe)) sem.RemoveStatusEffect(FrostSe, true);

            // The Rested effect is lengthened once per new instance; lastRested stops repeated
            // multiplication of the same one.
            var rest = sem.GetStatusEffect(Rested);
            if (rest != null && rest != lastRested)
            {
                lastRested = rest;
                rest.m_ttl *= 1f + V("rested.duration");
            }

            // If food time falls by one per second, adding dt·v/(1+v) leaves a net fall of
            // 1/(1+v), so food lasts (1+v) times as long: v 0.5 gives 1.5×.
            var food = V("food.duration");
            if (food > 0f)
                foreach (var f in Foods(p))
                    if (f != null) f.m_time += dt * food / (1f + food);

            foreach (var f in Foods(p)) HearthBranches.FreshPick(f, dt);

            // Eternal Mist keeps the Bogveil paid for with stamina per second and ends it when
            // stamina drops below 1.
            var drain = V("cap.eternalMist");
            if (drain > 0f && RacesBridge.PowerActive(p, "Bogveil"))
            {
                p.UseStamina(drain * dt);
                if (p.GetStamina() < 1f)
                    sem.RemoveStatusEffect("RotR_Bogveil".GetStableHashCode(), true);
            }

            // Once the Bogveil ends the next one can Veil Strike again.
            if (!RacesBridge.PowerActive(p, "Bogveil")) veilStrikeUsed = false;

            // Once a second while veiled, each enemy within 4 m has an aura-value chance to take
            // 10 poison.
            var aura = V("bogveil.poisonAura");
            if (aura > 0f && RacesBridge.PowerActive(p, "Bogveil"))
            {
                auraTimer -= dt;
                if (auraTimer <= 0f)
                {
                    auraTimer = 1f;
                    foreach (var c in Enemies(p, p.transform.position, 4f))
                        if (UnityEngine.Random.value < aura) Hit(p, c, 0f, 0f, 10f);
                }
            }
        }

        /// <summary>
        /// Forest Embrace holds at home, or anywhere while a raw food is active.
        /// </summary>
        private static bool ForestEmbraceActive(Player p, bool home)
        {
            if (!Has("cap.forestEmbrace")) return false;
            return home || Foods(p).Any(f => RacesBridge.IsRawFood(f?.m_item));
        }

        /// <summary>
        /// Set while ice grip forces ice shoes, so the flag is rebuilt from gear exactly once when
        /// it ends.
        /// </summary>
        private static bool gripForced;
        /// <summary>
        /// Cached positions of the player's own beds, refreshed at most every 5 s by NearOwnBed.
        /// </summary>
        private static float hearthBedsAt = -99f;
        private static readonly List<Vector3> hearthBeds = new List<Vector3>();
        private const float HearthBedRange = 50f;
        /// <summary>
        /// Original pregnancy duration and chance per Procreation; the weak table drops an entry
        /// when its Procreation is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<Procreation, float[]> breedBase =
            new ConditionalWeakTable<Procreation, float[]>();
        /// <summary>
        /// Last time the player moved or attacked, set by Update and read by Refresh.
        /// </summary>
        private static float lastMovedAt;
        /// <summary>
        /// Rune Echo's last cast time and cast count; every fifth cast echoes.
        /// </summary>
        private static float echoSwing;
        private static float markPulseAt;
        private static int echoCount;
        private static StatusEffect lastRested;

        /// <summary>
        /// Living Shadow: crouching at home or under the Bogveil, as the inner comment says.
        /// </summary>
        private static bool LivingShadowActive(Player p, bool home) =>
            // crouching at home, or draped in the Bogveil anywhere
            Has("cap.livingShadow") && (home && p.IsCrouching() || RacesBridge.PowerActive(p, "Bogveil"));

        /// <summary>
        /// Living Vein needs ore within 6 m (from Scan) or an active Deep Delve.
        /// </summary>
        private static bool LivingVeinActive(Player p) =>
            Has("cap.livingVein") && (nearOre || RacesBridge.PowerActive(p, "DeepDelve"));

        /// <summary>
        /// Deals a plain elemental hit from p at the target's center; it goes through
        /// Character.Damage, so callers set splashing when it must not be boosted.
        /// </summary>
        private static void Hit(Player p, Character c, float fire, float frost, float poison)
        {
            var hit = new HitData();
            hit.m_damage.m_fire = fire;
            hit.m_damage.m_frost = frost;
            hit.m_damage.m_poison = poison;
            hit.m_point = c.GetCenterPoint();
            hit.SetAttacker(p);
            c.Damage(hit);
        }

        /// <summary>
        /// Hits every other hostile non-player, untamed character within radius of center and
        /// returns how many were hit; splashing stays set for the loop and is reset even if a hit
        /// throws.
        /// </summary>
        private static int Splash(
            Player me, Character center, float radius,
            float fire, float blunt, float stagger, float lightning = 0f)
        {
            // With no damage and no stagger there is nothing to deal, so no characters are
            // scanned.
            if (fire <= 0f && blunt <= 0f && lightning <= 0f && stagger <= 0f) return 0;
            var at = center.transform.position;
            var n = 0;
            splashing = true;
            try
            {
                foreach (var c in Character.GetAllCharacters().ToList())
                {
                    if (c == null || c == center || c.IsDead() || c.IsPlayer() || c.IsTamed()
                        || !BaseAI.IsEnemy(me, c) || Vector3.Distance(c.transform.position, at) > radius) continue;
                    var hit = new HitData();
                    hit.m_damage.m_fire = fire;
                    hit.m_damage.m_blunt = blunt;
                    hit.m_damage.m_lightning = lightning;
                    hit.m_point = c.GetCenterPoint();
                    hit.m_dir = (c.transform.position - at).normalized;
                    // Staggering splashes also push targets away from the center with a fixed
                    // force of 15.
                    if (stagger > 0f) { hit.m_staggerMultiplier = stagger; hit.m_pushForce = 15f; }
                    hit.SetAttacker(me);
                    c.Damage(hit);
                    n++;
                }
            }
            finally { splashing = false; }
            return n;
        }

        /// <summary>
        /// Stone Ward counts the player's own broadcast value; Shield Wall only counts allies
        /// within 5 m.
        /// </summary>
        private static float StoneWard(Player p) => Aura(p, WardKey, 8f, true);

        private static float ShieldWall(Player p) => Aura(p, ShieldWallKey, 5f, false);

        /// <summary>Strongest value broadcast on the given ZDO key by players in range.</summary>
        private static float Aura(Player p, string key, float radius, bool self)
        {
            var best = 0f;
            foreach (var ally in Player.GetAllPlayers())
            {
                if (ally == null || ally.IsDead()) continue;
                if (!self && ally == p) continue;
                if (Vector3.Distance(ally.transform.position, p.transform.position) > radius) continue;
                var nv = ally.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid()) best = Mathf.Max(best, nv.GetZDO().GetFloat(key, 0f));
            }
            return Mathf.Min(best, 0.5f);
        }

        /// <summary>
        /// Beastcall protection only applies on the creature's owner, which processes its damage
        /// RPC.
        /// </summary>
        private static void BeastProtect(Character c, HitData hit)
        {
            var cut = V("beast.protect");
            if (cut <= 0f || c == null || c.IsPlayer()) return;
            var nv = c.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid() && nv.IsOwner() && BeastcallOn(nv))
                hit.m_damage.Modify(Mathf.Clamp01(1f - cut));
        }

        /// <summary>
        /// Network time when ZNet exists, so Last Stand's cooldown uses the world clock; Time.time
        /// otherwise.
        /// </summary>
        private static double Now() =>
            ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

        /// <summary>
        /// Sum of the combat damage types, leaving out chop and pickaxe; the undead percentage
        /// bonus is based on it.
        /// </summary>
        private static float FightingDamage(HitData.DamageTypes d) =>
            d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;

        /// <summary>
        /// Bosses never count; otherwise the AnimalsVeg faction or a name containing one of the
        /// listed substrings.
        /// </summary>
        private static bool IsAnimal(Character c)
        {
            if (c == null || c.IsBoss()) return false;
            if (c.m_faction == Character.Faction.AnimalsVeg) return true;
            var n = c.m_name ?? "";
            return n.Contains("wolf") || n.Contains("lox") || n.Contains("bjorn") || n.Contains("bear")
                || n.Contains("asksvin") || n.Contains("boar") || n.Contains("deer");
        }

        /// <summary>
        /// Takes the highest cooking bonus among active foods rather than summing them; unparsable
        /// values are ignored.
        /// </summary>
        private static float CookBonus(Player p)
        {
            var best = 0f;
            foreach (var f in Foods(p))
                if (f?.m_item?.m_customData != null &&
                    f.m_item.m_customData.TryGetValue(CookKey, out var raw) &&
                    float.TryParse(raw, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var v))
                    best = Mathf.Max(best, v);
            return best;
        }

        /// <summary>
        /// Only the local player's own tamed followers get hunt speed and hunt-mark damage.
        /// </summary>
        private static bool FollowsLocalHunter(MonsterAI ai)
        {
            // tamed, following the local player, and owned by them
            var p = Player.m_localPlayer;
            if (p == null || p.IsDead() || ai == null || ai.GetFollowTarget() != p.gameObject) return false;
            var c = ai.GetComponent<Character>();
            var nv = ai.GetComponent<ZNetView>();
            return c != null && c.IsTamed() && nv != null && nv.IsValid() && nv.IsOwner();
        }

        /// <summary>
        /// Counts as from stealth while crouching or within 2 s of standing up.
        /// </summary>
        private static bool FromStealth(Player me) =>
            me.IsCrouching() || Time.time - lastSneak <= 2f;

        /// <summary>
        /// Heals each hurt, living player within 10 m plus the caster, twice as much if the caster
        /// stands within 3 m of heat.
        /// </summary>
        private static void HearthfirePulse(Player caster, float heal)
        {
            var allies = new List<Player>();
            var at = caster.transform.position;
            Player.GetPlayersInRange(at, 10f, allies);
            if (!allies.Contains(caster)) allies.Add(caster);
            var healing = heal * (EffectArea.IsPointInsideArea(at, EffectArea.Type.Heat, 3f) != null ? 2f : 1f);
            foreach (var a in allies)
                if (!a.IsDead() && a.GetHealth() < a.GetMaxHealth() &&
                    // never an unconsenting player in an unfriendly world
                    (a == caster || !caster.IsPVPEnabled() || !a.IsPVPEnabled()))
                    a.Heal(healing, true);
            TalentVfx.Play(at, TalentVfx.Effect.ShamanHeal, 10f);
        }

        /// <summary>
        /// Applies on-kill talents; DealDamage calls it when a hit's damage is at least the
        /// target's health, before the hit lands.
        /// </summary>
        private static void OnKill(Player me, Character target, bool animal, Skills.SkillType skill)
        {
            var t = Time.time;
            if (FromStealth(me))
            {
                var heal = V("stealthkill.heal");
                if (heal > 0f) me.Heal(heal, true);
                if (skill == Skills.SkillType.Knives && Has("cap.silentDeath")) me.AddStamina(me.GetMaxStamina());
            }
            var killHeal = V("killheal");
            // Kill heal is (v + 0.5) × (1 + extra levels): v 1 on a level 3 creature heals 1.5 × 3
            // = 4.5.
            if (killHeal > 0f) me.Heal((killHeal + 0.5f) * (1 + Mathf.Max(0, target.GetLevel() - 1)), true);
            if (skill == Skills.SkillType.Knives && target.m_faction == Character.Faction.Undead
                && Has("cap.cryptReaper"))
            {
                me.Heal(12f, true);
                TalentVfx.Play(me.GetCenterPoint(), TalentVfx.Effect.Stealth, 0.8f);
            }
            // Pack Leader: a kill within 18 s of the last adds a stack up to 3; a later one starts
            // again at 1.
            if (Has("cap.packLeader") && !target.IsPlayer() && !target.IsTamed() &&
                (animal || (skill == Skills.SkillType.Spears && BaseAI.IsEnemy(me, target))))
            {
                packStacks = t < packUntil ? Mathf.Min(3, packStacks + 1) : 1;
                packUntil = t + 18f;
            }
            // Provider's Wrath needs Rested and opens a 20 s damage window plus 5 stamina.
            if (Has("cap.providerWrath") && me.GetSEMan().HaveStatusEffect(Rested))
            {
                providerUntil = t + 20f;
                me.AddStamina(5f);
            }
            // Every kill opens Eternal Hunt's 30 s window.
            eternalHuntArmed = t;
            // Rage gains 2 s per kill until 8 s have been added in this Rage.
            if (RacesBridge.Raging && Has("cap.rageKill") && rageKillSeconds < 8)
            {
                RacesBridge.ExtendRage(2f);
                rageKillSeconds += 2;
            }
            // Eternal Mist makes a kill burst for 20 poison on other enemies within 3 m.
            if (skill != Skills.SkillType.None && Has("cap.eternalMist") && RacesBridge.PowerActive(me, "Bogveil"))
                foreach (var c in Enemies(me, target.transform.position, 3f))
                    if (c != target) Hit(me, c, 0f, 0f, 20f);
            // A killed target loses its marks so the dictionaries do not keep it.
            marked.Remove(target);
            sundered.Remove(target);
        }

        /// <summary>
        /// Boosts the local player's pickaxe damage and runs Masterwork on ore; the flag it sets
        /// lets ExtraOre know the drop comes from local mining.
        /// </summary>
        private static void Mining(HitData hit, bool ore)
        {
            miningContext = false;
            if (hit == null || !IsLocal(hit.GetAttacker())) return;
            var me = (Player)hit.GetAttacker();
            miningContext = true;
            var pick = V("mine.pickaxe");
            if (pick > 0f) hit.m_damage.m_pickaxe *= 1f + pick;
            if (ore && hit.m_damage.m_pickaxe > 0f && Has("cap.masterwork"))
            {
                var now = Time.time;
                // hits closer together than a swing count as one stroke
                if (now - masterworkSwing > 0.15f)
                {
                    masterworkSwing = now;
                    // Every third stroke procs, or every sixth with a dual pick: counts 1, 2 and
                    // then 3 makes the third stroke double.
                    masterworkProc = (++masterworkCount %
                        (ArtisanCompat.IsDualPick(me.GetCurrentWeapon()) ? 6 : 3)) == 0;
                    if (masterworkProc)
                    {
                        me.AddStamina(10f);
                        TalentVfx.Play(hit.m_point, TalentVfx.Effect.Forge, 1.1f);
                    }
                }
                // Every hit in a proc stroke is doubled, not only the first.
                if (masterworkProc) hit.m_damage.m_pickaxe *= 2f;
            }
        }

        /// <summary>
        /// Saves the previous splashing state so a nested call restores what it found.
        /// </summary>
        private static void CinderSlamDamage(Player player, Vector3 at, float fire)
        {
            var prev = splashing;
            splashing = true;
            try {
            foreach (var c in Enemies(player, at, CinderSlamRadius)) Hit(player, c, fire, 0f, 0f);
            } finally { splashing = prev; }
        }

        /// <summary>
        /// Three ticks of 5 fire at the slam point, one a second; stops if the player is no longer
        /// local or has died.
        /// </summary>
        private static System.Collections.IEnumerator ScorchedGround(Player player, Vector3 at)
        {
            for (var second = 0; second < 3; second++)
            {
                yield return new WaitForSeconds(1f);
                if (!IsLocal(player) || player.IsDead()) yield break;
                CinderSlamDamage(player, at, 5f);
            }
        }

        private static void ExtendBurn(SE_Burning burn)
        {
            // two more seconds at the burn's own per-second rate, added to what remains
            var rate = FirePerTick(burn);
            // A burn that has run out or has no rate is left alone; rate 3 adds 6 fire and 2 s of
            // duration.
            if (rate <= 0f || RemainingFire(burn) <= 0f) return;
            burn.m_ttl += 2f;
            RemainingFire(burn) += 2f * rate;
        }

        /// <summary>
        /// Evasion chance doubles while any shield is up and gains 0.35 under the Bogveil: 0.1 with
        /// a shield is 0.2, and 0.55 veiled too.
        /// </summary>
        private static bool RollEvasion(Player player)
        {
            var chance = V("evasion");
            if (chance > 0f && (Shield > 0f ||
                    player.GetSEMan().GetStatusEffects().OfType<SE_Shield>().Any()))
                chance *= 2f;
            if (RacesBridge.PowerActive(player, "Bogveil")) chance += 0.35f;
            return chance > 0f && UnityEngine.Random.value < chance;
        }

        /// <summary>
        /// Returns the tame's health before the hit when Loyal Pack applies, or -1 so the postfix
        /// skips it.
        /// </summary>
        private static float BeastHealth(Character c)
        {
            if (c == null || c.IsPlayer() || !Has("cap.loyalPack")) return -1f;
            var nv = c.GetComponent<ZNetView>();
            return nv != null && nv.IsValid() && nv.IsOwner() && BeastcallOn(nv) ? c.GetHealth() : -1f;
        }

        /// <summary>
        /// Heals the local player a fraction of the damage the beast just took, if within
        /// TameRange.
        /// </summary>
        private static void LoyalPack(Character beast, float before)
        {
            var me = Player.m_localPlayer;
            var dealt = before - beast.GetHealth();
            if (me != null && dealt > 0f && Vector3.Distance(me.transform.position, beast.transform.position) < TameRange)
                me.Heal(dealt * V("cap.loyalPack"), true);
        }

        /// <summary>
        /// Eyescream, or any recipe using Freeze Gland or Ice, counts as ice food.
        /// </summary>
        private static bool IsIceFood(ItemDrop.ItemData item)
        {
            if (item.m_dropPrefab != null && item.m_dropPrefab.name == "Eyescream") return true;
            var recipe = ObjectDB.instance?.GetRecipe(item);
            return recipe?.m_resources != null &&
                   recipe.m_resources.Any(r => r?.m_resItem != null &&
                       (Utils.GetPrefabName(r.m_resItem.gameObject) == "FreezeGland" ||
                        Utils.GetPrefabName(r.m_resItem.gameObject) == "Ice"));
        }

        /// <summary>
        /// A crafter ID of 0 never matches, so items without a recorded crafter never count as the
        /// player's own.
        /// </summary>
        private static bool MadeByMe(ItemDrop.ItemData it)
        {
            var p = Player.m_localPlayer;
            return it != null && p != null && it.m_crafterID != 0 && it.m_crafterID == p.GetPlayerID();
        }

        /// <summary>
        /// Weapons include bows and shields here, so crafted-weapon and upgrade talents cover
        /// shields too.
        /// </summary>
        private static bool IsWeaponItem(ItemDrop.ItemData it)
        {
            switch (it.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Shield:
                    return true;
            }
            return false;
        }

        private static bool IsArmorItem(ItemDrop.ItemData it)
        {
            switch (it.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Shoulder:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Stamina cut for attacks with swing tools, added in AttackStamina.
        /// </summary>
        internal static float DwegirStaminaCut(ItemDrop.ItemData w) =>
            IsSwingTool(w) ? V("stam.swingTool") : 0f;

        /// <summary>
        /// Extra block power only for a shield this player crafted.
        /// </summary>
        internal static float DwegirBlockAdd(ItemDrop.ItemData it) =>
            it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield && MadeByMe(it) ? V("block.crafted") : 0f;

        /// <summary>
        /// Map each requirement and each requirements array to its recipe by reference, as the
        /// patches receive those same objects.
        /// </summary>
        private static readonly Dictionary<Piece.Requirement, Recipe> reqRecipe = new Dictionary<Piece.Requirement, Recipe>();
        private static readonly Dictionary<Piece.Requirement[], Recipe> reqsRecipe = new Dictionary<Piece.Requirement[], Recipe>();
        private static ObjectDB reqDb;

        /// <summary>
        /// Rebuilds the maps only when ObjectDB is a different instance or the maps are empty.
        /// </summary>
        private static void MapRecipes()
        {
            var db = ObjectDB.instance;
            if (db == reqDb && reqRecipe.Count > 0) return;
            reqDb = db;
            reqRecipe.Clear();
            reqsRecipe.Clear();
            if (db?.m_recipes == null) return;
            foreach (var r in db.m_recipes)
            {
                if (r?.m_resources == null || r.m_item == null) continue;
                // A later recipe sharing an object overwrites an earlier one in the map.
                reqsRecipe[r.m_resources] = r;
                foreach (var req in r.m_resources)
                    if (req != null) reqRecipe[req] = r;
            }
        }

        /// <summary>
        /// Upgrade material cut for the recipe's item type, clamped to 0..0.6.
        /// </summary>
        private static float UpgradeCut(Recipe r)
        {
            var item = r?.m_item?.m_itemData;
            if (item == null) return 0f;
            var cut = IsWeaponItem(item) ? V("upgrade.weapon")
                    : IsArmorItem(item) ? V("upgrade.armor") : 0f;
            return Mathf.Clamp(cut, 0f, 0.6f);
        }
        private const string WoodYieldKey = "EST_WoodYield";
        private const string WoodSplitKey = "EST_WoodSplit";
        private const string WoodGrainKey = "EST_WoodGrain";
        private const string SeedSaverKey = "EST_SeedSaver";

        /// <summary>
        /// Tree drop table and bonuses for the chop in progress; WoodcuttingDrops sets and restores
        /// them around the game's call, and ExtraOre and SeedSaver read them.
        /// </summary>
        private static DropTable woodDropTable;
        private static int woodBonus;
        private static float seedSaver;
        private const string WolfTameKey = "EST_WolfTame";
        private const string TameKey = "EST_TameSpeed";
        private const string ElementFollowupKey = "EST_ElementFollowup";

        /// <summary>
        /// Only single items of weapon, armour, utility or trinket type can be dismantled.
        /// </summary>
        private static bool IsSalvageable(ItemDrop.ItemData it)
        {
            // stackable items are not taken apart
            if (it.m_shared.m_maxStackSize > 1) return false;
            var type = it.m_shared.m_itemType;
            return IsWeaponItem(it) || IsArmorItem(it)
                || type == ItemDrop.ItemData.ItemType.Utility || type == ItemDrop.ItemData.ItemType.Trinket;
        }

        /// <summary>
        /// Whether AttackSpeed applied a bonus this frame; AttackSpeedEnd only records a speed when
        /// it did.
        /// </summary>
        private static bool speedOn;

        /// <summary>
        /// Keeps the dismantle key from firing while typing in chat, the console or any UI text
        /// field.
        /// </summary>
        private static bool TypingInField()
        {
            // the chat's entry field takes the keystrokes while it is focused
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            if (Console.IsVisible()) return true;
            var sel = EventSystem.current?.currentSelectedGameObject;
            return sel != null && (sel.GetComponent<TMP_InputField>() != null || sel.GetComponent<InputField>() != null);
        }

        private static readonly MethodInfo GridHovered =
            AccessTools.Method(typeof(InventoryGrid), "GetHoveredElement");
        private static readonly MethodInfo GridElementPos =
            AccessTools.Method(typeof(InventoryGrid), "GetElementPos");
        private static readonly AccessTools.FieldRef<InventoryGui, InventoryGrid> ContainerGrid =
            AccessTools.FieldRefAccess<InventoryGui, InventoryGrid>("m_containerGrid");

        /// <summary>
        /// Returns the item under the cursor in the player grid or, failing that, the open
        /// container grid, with the inventory it lies in.
        /// </summary>
        private static ItemDrop.ItemData HoveredItem(out Inventory from)
        {
            from = null;
            var gui = InventoryGui.instance;
            if (gui == null || GridHovered == null || GridElementPos == null) return null;
            foreach (var grid in new[] { gui.m_playerGrid, ContainerGrid(gui) })
            {
                if (grid == null || !grid.isActiveAndEnabled) continue;
                var el = GridHovered.Invoke(grid, null);
                if (el == null) continue;
                var pos = (Vector2i)GridElementPos.Invoke(grid, new[] { el });
                var it = grid.GetItem(pos);
                if (it != null) { from = grid.GetInventory(); return it; }
            }
            return null;
        }

        /// <summary>
        /// With a station, the first enabled recipe for this item that is tied to that station or
        /// to none is used; otherwise the first recipe for the item, or null.
        /// </summary>
        private static Recipe SalvageRecipe(ItemDrop.ItemData it, CraftingStation at)
        {
            var db = ObjectDB.instance;
            if (db?.m_recipes == null) return null;
            Recipe fallback = null;
            foreach (var r in db.m_recipes)
            {
                if (r == null || !r.m_enabled || r.m_item == null) continue;
                if (r.m_resources == null || r.m_resources.Length == 0) continue;
                if (r.m_item.m_itemData.m_shared.m_name != it.m_shared.m_name) continue;
                if (at != null)
                {
                    // tied to the named bench, or valid anywhere
                    if (r.m_craftingStation == null || r.m_craftingStation.m_name == at.m_name) return r;
                }
                fallback ??= r;
            }
            return fallback;
        }

        /// <summary>
        /// An item counts as enchanted when any custom-data key contains "MagicItem", ignoring
        /// case.
        /// </summary>
        private static bool IsEpicLootMagic(ItemDrop.ItemData it)
        {
            if (it.m_customData == null) return false;
            foreach (var k in it.m_customData.Keys)
                if (k != null && k.IndexOf("MagicItem", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// On the dismantle key, checks each condition, explains the first one that fails, and asks
        /// for confirmation before anything is removed.
        /// </summary>
        private static void DwegirDismantle(Player p)
        {
            if (Plugin.DismantleKey?.Value is not { } key || !key.IsDown()) return;
            // Share of each ingredient returned, capped at 0.9.
            var loss = Mathf.Min(V("salvage"), 0.9f);
            if (loss <= 0f || !InventoryGui.IsVisible() || TypingInField() || UnifiedPopup.IsVisible()) return;
            var it = HoveredItem(out var from);
            if (it == null || from == null) return;
            var name = Localization.instance.Localize(it.m_shared.m_name);
            void why(string text) => p.Message(MessageHud.MessageType.Center, text);
            if (!IsSalvageable(it)) { why($"Salvager: only weapons, shields, armor, capes, belts and trinkets can be dismantled"); return; }
            if (it.m_equipped) { why($"Salvager: unequip {name} first"); return; }
            var at = p.GetCurrentCraftingStation();
            var recipe = SalvageRecipe(it, at);
            if (recipe == null) { why($"Salvager: {name} has no recipe to take apart"); return; }
            if (at == null) { why($"Salvager: stand at a workbench, forge or other crafting station"); return; }
            // A recipe tied to another station must be taken apart there.
            if (recipe.m_craftingStation != null && at.m_name != recipe.m_craftingStation.m_name)
            { why($"Salvager: take {name} apart at the {Localization.instance.Localize(recipe.m_craftingStation.m_name)}"); return; }
            var back = new List<KeyValuePair<ItemDrop, int>>();
            foreach (var r in recipe.m_resources)
            {
                // Upgrade-only ingredients and ones marked not recoverable are never returned.
                if (r?.m_resItem == null || r.m_upgraderResource || !r.m_recover) continue;
                // Per-item amount, rounded down: 10 iron at share 0.5 for a recipe making 1 gives
                // 5; 1 at 0.5 gives 0 and is left out.
                var n = Mathf.FloorToInt(r.m_amount * loss / Mathf.Max(1, recipe.m_amount));
                if (n > 0) back.Add(new KeyValuePair<ItemDrop, int>(r.m_resItem, n));
            }
            if (back.Count == 0) { why($"Salvager: {name} is too small to give anything back"); return; }
            var list = string.Join(", ", back.Select(kv =>
                $"{kv.Value} {Localization.instance.Localize(kv.Key.m_itemData.m_shared.m_name)}"));
            var extra = IsEpicLootMagic(it)
                ? "\n\n<color=#e0796a>Its enchantments are lost.</color> Epic Loot's Disenchant gives magic materials instead."
                : "";
            // The confirmation runs FinishDismantle with the values computed now; declining only
            // closes the popup.
            UnifiedPopup.Push(new YesNoPopup($"Dismantle {name}?",
                $"Are you sure you want to dismantle <color=#ffd166>{name}</color>" +
                (it.m_quality > 1 ? $" (level {it.m_quality})" : "") + $"?\n\nYou get back: {list}." + extra + "\n\nThis cannot be undone.",
                () => { UnifiedPopup.Pop(); FinishDismantle(p, it, from, back, name, list, loss); },
                () => UnifiedPopup.Pop(), false, false));
        }

        /// <summary>
        /// Checks again because the item may have moved or been equipped while the popup was open.
        /// </summary>
        private static void FinishDismantle(Player p, ItemDrop.ItemData it, Inventory from,
            List<KeyValuePair<ItemDrop, int>> back, string name, string list, float share)
        {
            if (p == null || p != Player.m_localPlayer || it.m_equipped || !from.ContainsItem(it))
            { p?.Message(MessageHud.MessageType.Center, $"Salvager: {name} is no longer there to dismantle"); return; }
            from.RemoveItem(it);
            var dest = p.GetInventory();
            foreach (var kv in back)
            {
                var go = kv.Key.gameObject;
                // What does not fit is dropped in front of the player.
                if (dest.CanAddItem(go, kv.Value)) dest.AddItem(go, kv.Value);
                else
                {
                    var spill = kv.Key.m_itemData.Clone();
                    spill.m_stack = kv.Value;
                    ItemDrop.DropItem(spill, kv.Value, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
                }
            }
            p.Message(MessageHud.MessageType.TopLeft, $"Dismantled {name}: {list}");
            Plugin.Log.LogInfo($"Salvager: dismantled {it.m_shared.m_name} (quality {it.m_quality}) at {share:0.00} -> {list}");
        }

        /// <summary>
        /// Caches the player's own beds for 5 s and checks whether pos is within 50 m of one.
        /// </summary>
        private static bool NearOwnBed(Vector3 pos)
        {
            var me = Player.m_localPlayer;
            if (me == null) return false;
            if (Time.time - hearthBedsAt > 5f)
            {
                hearthBedsAt = Time.time;
                hearthBeds.Clear();
                var id = me.GetPlayerID();
                if (BedOwner != null)
                    foreach (var b in UnityEngine.Object.FindObjectsByType<Bed>(FindObjectsSortMode.None))
                        if (BedOwner.Invoke(b, null) is long l && l == id) hearthBeds.Add(b.transform.position);
            }
            foreach (var bp in hearthBeds)
                if (Vector3.Distance(bp, pos) <= HearthBedRange) return true;
            return false;
        }

        private static readonly System.Reflection.MethodInfo cookConversion =
            AccessTools.Method(typeof(CookingStation), "GetItemConversion");
        private static readonly System.Reflection.MethodInfo cookGetSlot =
            AccessTools.Method(typeof(CookingStation), "GetSlot");
        private static readonly Type cookStatus =
            AccessTools.Inner(typeof(CookingStation), "Status");

        /// <summary>
        /// A living, tamed non-player whose ZNetView is owned here.
        /// </summary>
        private static bool OwnedTame(Component c)
        {
            var ch = c as Character ?? c.GetComponent<Character>();
            if (ch == null || ch.IsPlayer() || ch.IsDead() || !ch.IsTamed()) return false;
            var nv = ch.GetComponent<ZNetView>();
            return nv != null && nv.IsValid() && nv.IsOwner();
        }

        /// <summary>
        /// Cook time of an item's conversion at this station, or 0 when the conversion or
        /// reflection lookup is missing.
        /// </summary>
        private static float CookTime(CookingStation s, string item)
        {
            var conv = cookConversion?.Invoke(s, new object[] { item });
            return conv != null ? Traverse.Create(conv).Field("m_cookTime").GetValue<float>() : 0f;
        }

        /// <summary>
        /// Registers Pinned, a 3 s status effect with -40% speed, applied by Pinning hits.
        /// </summary>
        private static void RegisterWildwood()
        {
            var pinned = ScriptableObject.CreateInstance<SE_Stats>();
            pinned.name = "EmbT_Pinned";
            pinned.m_name = "Pinned";
            pinned.m_ttl = 3f;
            pinned.m_speedModifier = -0.4f;
            pinnedHash = pinned.name.GetStableHashCode();
            ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(pinned, false));
        }

        /// <summary>
        /// A shield with no timed-block bonus above 1 counts as a tower shield.
        /// </summary>
        private static bool TowerShield(ItemDrop.ItemData bl) =>
            bl != null && bl.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield && bl.m_shared.m_timedBlockBonus <= 1f;

        /// <summary>
        /// Blocking with a spear (not a shield) counts as a spear guard.
        /// </summary>
        private static bool SpearGuard(ItemDrop.ItemData bl) =>
            bl != null && bl.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield &&
            bl.m_shared.m_skillType == Skills.SkillType.Spears;

        private static bool HoldsSpear(Player p) =>
            p.GetCurrentWeapon() is ItemDrop.ItemData it && it.m_shared.m_skillType == Skills.SkillType.Spears;

        /// <summary>
        /// Block stamina cut for a tower shield or a spear guard, whichever applies.
        /// </summary>
        private static float WildBlockCut(Player p)
        {
            var bl = CurrentBlocker(p);
            return (TowerShield(bl) ? V("stam.towerBlock") : 0f) + (SpearGuard(bl) ? V("stam.spearBlock") : 0f);
        }

        /// <summary>
        /// Earliest time each target can be pinned again (10 s per target).
        /// </summary>
        private static readonly Dictionary<Character, float> pinnedReady = new Dictionary<Character, float>();
        private static int pinnedHash;
        /// <summary>
        /// Silent Strike's follow-up window and how many boosted hits remain.
        /// </summary>
        private static float silentUntil = -99f;
        private static int silentLeft;
        /// <summary>
        /// End of Counter Thrust's window, opened by a parry; Thorn Guard's 1 s cooldown.
        /// </summary>
        private static float counterUntil = -99f;
        private static float thornReady = -99f;

        /// <summary>
        /// Extra damage for race spear hits on non-players; the stealth opener staggers tenfold and
        /// arms two bonus hits within 4 s.
        /// </summary>
        private static float WildHitAdd(Player me, Character target, HitData hit, bool race, Skills.SkillType skill, float t)
        {
            if (!race || skill != Skills.SkillType.Spears || target.IsPlayer()) return 0f;
            var add = 0f;
            if (Has("cap.silentStrike"))
            {
                if (FromStealth(me) && silentLeft == 0) { hit.m_staggerMultiplier *= 10f; silentLeft = 2; silentUntil = t + 4f; TalentVfx.Play(target.GetCenterPoint(), TalentVfx.Effect.Stealth, 0.7f); }
                else if (silentLeft > 0)
                { if (t < silentUntil) { add += V("cap.silentStrike"); silentLeft--; } else silentLeft = 0; }
            }
            // Counter Thrust is spent by the first melee hit inside its window.
            if (!hit.m_ranged && t < counterUntil && Has("cap.counterThrust"))
            { add += V("cap.counterThrust"); hit.m_staggerMultiplier *= 1.5f; counterUntil = -99f; }
            // Pinning only adds its effect to ranged hits that carry none, once per target every
            // 10 s.
            if (hit.m_ranged && Has("cap.pinning") && hit.m_statusEffectHash == 0 &&
                (!pinnedReady.TryGetValue(target, out var ready) || t >= ready))
            { pinnedReady[target] = t + 10f; hit.m_statusEffectHash = pinnedHash; }
            return add;
        }

        /// <summary>
        /// Night block gives Moonward; riding near a tamed lox gives a fixed 0.15 with Thick Hide.
        /// </summary>
        private static float WildPlayerDr(Player p)
        {
            var dr = 0f;
            if (Night && p.IsBlocking() && Has("cap.moonward")) dr += V("cap.moonward");
            if (p.IsRiding() && Has("cap.thickHide") && RidingLox(p)) dr += 0.15f;
            return dr;
        }

        /// <summary>
        /// Treats any tamed lox within 4 m as the mount.
        /// </summary>
        private static bool RidingLox(Player p)
        {
            foreach (var c in Character.GetAllCharacters())
                if (c != null && c != p && c.IsTamed() && Kind(c) == "lox" &&
                    Vector3.Distance(c.transform.position, p.transform.position) < 4f) return true;
            return false;
        }

        /// <summary>
        /// Species from the prefab name prefix, ignoring case; anything else gives an empty string.
        /// </summary>
        private static string Kind(Character c)
        {
            var n = Utils.GetPrefabName(c.gameObject);
            if (n.StartsWith("Boar", StringComparison.OrdinalIgnoreCase)) return "boar";
            if (n.StartsWith("Wolf", StringComparison.OrdinalIgnoreCase)) return "wolf";
            if (n.StartsWith("Lox", StringComparison.OrdinalIgnoreCase)) return "lox";
            if (n.StartsWith("Asksvin", StringComparison.OrdinalIgnoreCase)) return "asksvin";
            return "";
        }

        /// <summary>
        /// A living tame within TameRange of p whose ZNetView is owned here; nv is null when the
        /// check fails before it is read.
        /// </summary>
        private static bool MyTame(Character c, Player p, out ZNetView nv)
        {
            nv = null;
            if (c == null || c.IsPlayer() || c.IsDead() || !c.IsTamed() || p == null) return false;
            if (Vector3.Distance(c.transform.position, p.transform.position) > TameRange) return false;
            nv = c.GetComponent<ZNetView>();
            return nv != null && nv.IsValid() && nv.IsOwner();
        }

        /// <summary>
        /// Multiplies damage cuts for the player's own tames and keeps at least 25%: tame.protect
        /// 0.2 and bondedBeast 0.1 leave 0.8 × 0.9 = 0.72.
        /// </summary>
        private static void WildProtect(Character c, HitData hit)
        {
            var me = Player.m_localPlayer;
            if (!MyTame(c, me, out var nv)) return;
            var t = Time.time;
            // A hit that deals damage pauses this tame's regen for 5 s in WildTick.
            if (hit.m_damage.GetTotalDamage() > 0f) tameHitAt[c] = t;
            var cut = (1f - Mathf.Clamp01(V("tame.protect"))) * (1f - Mathf.Clamp01(V("cap.bondedBeast")));
            // Great Call cuts damage for 10 s after a Beastcall, only on creatures it affected.
            if (t < greatCallUntil && BeastcallOn(nv)) cut *= 1f - V("cap.greatCall");
            if (Has("cap.holdLine") && me.IsBlocking() && TowerShield(CurrentBlocker(me)) &&
                Vector3.Distance(c.transform.position, me.transform.position) <= 10f)
                cut *= 1f - V("cap.holdLine");
            switch (Kind(c))
            {
                case "boar":
                    cut *= 1f - V("cap.toughHide");
                    break;
                case "lox":
                    cut *= 1f - V("cap.thickHide");
                    break;
                case "asksvin":
                    if (Has("cap.ashScales"))
                    {
                        // Ash Scales removes fire damage entirely before the general cut.
                        hit.m_damage.m_fire = 0f;
                        cut *= 1f - V("cap.ashScales");
                    }
                    break;
                case "wolf" when Has("cap.packEndurance"):
                    cut *= 1f - V("cap.packEndurance");
                    // A wolf dropping below 30% health gets a 6 s half-damage guard, at most once
                    // every 60 s.
                    if (c.GetHealthPercentage() < 0.3f && (!wolfGuardReady.TryGetValue(c, out var ready) || t >= ready))
                    {
                        wolfGuardUntil[c] = t + 6f;
                        wolfGuardReady[c] = t + 60f;
                        TalentVfx.Play(c.GetCenterPoint(), TalentVfx.Effect.Ward, 0.8f);
                    }
                    if (wolfGuardUntil.TryGetValue(c, out var until) && t < until) cut *= 0.5f;
                    break;
            }
            // Cuts multiply, so the floor stops stacked talents from making tames nearly immune.
            if (cut < 1f) hit.m_damage.Modify(Mathf.Max(0.25f, cut));
        }

        private static float greatCallUntil = -99f;
        private static float greatHealAt = -1f;

        /// <summary>
        /// Great Call lasts 10 s and heals Beastcalled tames fully 0.5 s after the call.
        /// </summary>
        private static void WildBeastcall()
        {
            if (!Has("cap.greatCall")) return;
            greatCallUntil = Time.time + 10f;
            greatHealAt = Time.time + 0.5f;
        }

        private static readonly Dictionary<Character, float> tameHitAt = new Dictionary<Character, float>();
        private static readonly Dictionary<Character, float> wolfGuardUntil = new Dictionary<Character, float>();
        private static readonly Dictionary<Character, float> wolfGuardReady = new Dictionary<Character, float>();

        /// <summary>
        /// Runs the Great Call heal once and regenerates owned tames by a fraction of max health
        /// each call, then trims the per-creature dictionaries once they grow large.
        /// </summary>
        private static void WildTick(Player p)
        {
            var t = Time.time;
            var heal = greatHealAt > 0f && t >= greatHealAt;
            if (heal) greatHealAt = -1f;
            // Nothing to do unless the heal is due or a tame regen talent is taken.
            if (!heal && !Has("cap.bondedBeast") && !Has("cap.toughHide") && !Has("cap.thickHide") && !Has("cap.ashScales")) return;
            foreach (var c in Character.GetAllCharacters())
            {
                if (!MyTame(c, p, out var nv)) continue;
                if (heal && BeastcallOn(nv))
                {
                    c.Heal(c.GetMaxHealth(), true);
                    continue;
                }
                // No regen within 5 s of the tame being hurt.
                if (tameHitAt.TryGetValue(c, out var hurt) && t - hurt < 5f) continue;
                var regen = Has("cap.bondedBeast") ? 0.01f : 0f;
                switch (Kind(c))
                {
                    case "boar": if (Has("cap.toughHide")) regen += 0.02f; break;
                    case "lox": if (Has("cap.thickHide")) regen += 0.01f; break;
                    case "asksvin": if (Has("cap.ashScales")) regen += 0.01f; break;
                }
                // Regen is per call: 0.01 plus 0.02 for a boar heals 3% of max health.
                if (regen > 0f && c.GetHealth() < c.GetMaxHealth()) c.Heal(c.GetMaxHealth() * regen, false);
            }
            // Dead or destroyed creatures are removed only past a size threshold, so the
            // dictionaries stay bounded without scanning every call.
            if (tameHitAt.Count > 64)
                foreach (var k in tameHitAt.Keys.Where(k => k == null || k.IsDead()).ToList()) tameHitAt.Remove(k);
            if (pinnedReady.Count > 128)
                foreach (var k in pinnedReady.Where(kv => kv.Key == null || t >= kv.Value).Select(kv => kv.Key).ToList()) pinnedReady.Remove(k);
            if (wolfGuardReady.Count > 32)
                foreach (var k in wolfGuardReady.Where(kv => kv.Key == null || t >= kv.Value).Select(kv => kv.Key).ToList())
                { wolfGuardReady.Remove(k); wolfGuardUntil.Remove(k); }
        }

        /// <summary>
        /// Name substrings, ignoring case, that classify a drop as meat or hide.
        /// </summary>
        private static readonly string[] MeatGoods = { "Meat", "Steak" };
        private static readonly string[] HideGoods = { "Hide", "Pelt", "Leather", "Scale", "Fur", "Skin" };

        /// <summary>
        /// Each meat or hide stack has a chance to drop one more; trophies are skipped and handled
        /// by HunterTrophy.
        /// </summary>
        private static void WildDrops(Character c, List<KeyValuePair<GameObject, int>> drops)
        {
            var meat = V("drop.meat");
            var hide = V("drop.hide");
            if (meat > 0f || hide > 0f)
                for (var i = 0; i < drops.Count; i++)
                {
                    var item = drops[i].Key;
                    if (item == null || Professions.IsTrophy(item)) continue;
                    float v;
                    if (MeatGoods.Any(g => item.name.IndexOf(g, StringComparison.OrdinalIgnoreCase) >= 0)) v = meat;
                    else if (HideGoods.Any(g => item.name.IndexOf(g, StringComparison.OrdinalIgnoreCase) >= 0)) v = hide;
                    else continue;
                    if (v > 0f && UnityEngine.Random.value < v) drops[i] = new KeyValuePair<GameObject, int>(item, drops[i].Value + 1);
                }
            Professions.HunterTrophy(c, drops, V("drop.trophyMore"), Has("cap.trophyHunter"));
        }

        /// <summary>
        /// Spear stamina cut: the throw value for projectile attacks, the stab value otherwise.
        /// </summary>
        private static float WildStaminaCut(Attack attack, ItemDrop.ItemData w, bool raceWeapon)
        {
            if (!raceWeapon || w == null || w.m_shared.m_skillType != Skills.SkillType.Spears) return 0f;
            return attack.m_attackType == Attack.AttackType.Projectile ? V("stam.throw") : V("stam.stab");
        }

        /// <summary>
        /// Hold the Line: the local player blocking with a tower shield.
        /// </summary>
        private static bool HoldingTheLine(Character c) =>
            IsLocal(c) && Progress.Loaded && Has("cap.holdLine") && c is Humanoid hm && hm.IsBlocking() && TowerShield(CurrentBlocker(hm));

        /// <summary>
        /// Boosts damage the local player deals and its side effects before the game applies the
        /// hit.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class DealDamage
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                // Splash and thorn hits from this class are skipped so they are not boosted a
                // second time.
                if (hit == null || !Progress.Loaded || splashing) return;
                var attacker = hit.GetAttacker();
                // tamed animals: the Beastcaller's strength and the hunter's marks
                if (attacker != null && !attacker.IsPlayer() && attacker.IsTamed())
                {
                    // Only the creature's owner applies Beastcall strength to its hits.
                    if (attacker.GetComponent<ZNetView>() is ZNetView pet && pet.IsValid() && pet.IsOwner()
                        && BeastcallOn(pet) && V("beast.strength") is float str && str > 0f)
                        hit.m_damage.Modify(1f + str);
                    if (FollowsLocalHunter(attacker.GetComponent<MonsterAI>())
                        && marked.TryGetValue(__instance, out var by) && Time.time < by)
                        hit.m_damage.Modify(1f + V("hunt.wounds"));
                    return;
                }
                // Self-hits and hits on dead targets are ignored.
                if (!IsLocal(attacker) || __instance == attacker || __instance.IsDead()) return;
                var me = (Player)attacker;
                var t = Time.time;
                var skill = hit.m_skill;
                // Dual picks count as pickaxe melee for every rule below, and as no race weapon
                // item.
                var dwegirDual = !hit.m_ranged && ArtisanCompat.IsDualPick(me.GetCurrentWeapon());
                if (dwegirDual) skill = Skills.SkillType.Pickaxes;
                var spell = IsSpell(skill);
                // Spells are never ranged; a ranged flag or a bow or crossbow skill makes a hit
                // ranged, and everything else is melee.
                var ranged = !spell && (hit.m_ranged || skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows);
                var melee = !spell && !ranged;
                var race = Talents.RaceWeapon(dwegirDual ? null : me.GetCurrentWeapon(), skill);
                var bow = skill == Skills.SkillType.Bows;
                var undead = __instance.m_faction == Character.Faction.Undead;
                var animal = IsAnimal(__instance);
                var lowHp = __instance.GetHealthPercentage() < 0.3f;
                var w = me.GetCurrentWeapon();

                // All bonuses add to one sum and multiply once: dmg.melee 0.1, dmg.all 0.05 and
                // dmg.night 0.1 give ×1.25.
                var dmg = spell ? V("dmg.spell") : ranged ? V("dmg.ranged") : V("dmg.melee");
                if (race) dmg += V("dmg.weapon");
                dmg += V("dmg.skill." + skill);
                dmg += V("dmg.all");
                if (runeMarks.TryGetValue(__instance, out var runeUntil) && runeUntil > t) dmg += V("runesight.mark");
                if (skill == Skills.SkillType.Knives || skill == Skills.SkillType.Clubs || skill == Skills.SkillType.Spears) dmg += V("dmg.light");
                if (hit.m_ranged && skill == Skills.SkillType.Spears) dmg += V("dmg.throw");
                if (Night) dmg += V("dmg.night");
                if (Talents.AtHome(me)) dmg += V("dmg.home");
                if (bow) { if (Night) dmg += V("bow.night"); if (Talents.AtHome(me)) dmg += V("bow.home"); }
                if (RacesBridge.Raging) dmg += V("dmg.rage");
                if (nearBed40) dmg += V("dmg.nearBed");
                if (w != null && w.m_crafterID == me.GetPlayerID() && w.m_crafterID != 0)
                    dmg += V("dmg.crafted");
                dmg += CookBonus(me);
                if (skill == Skills.SkillType.Swords && Foods(me).Count >= 3) dmg += V("sword.threeMeals");
                if (lowHp) dmg += V("dmg.execute");
                if (AshBurning(me)) dmg += V("cap.emberborn");
                if (t < providerUntil) dmg += V("cap.providerWrath");
                if (FromStealth(me)) dmg += V("dmg.ambush");
                if (t < packUntil) dmg += V("cap.packLeader") * packStacks;
                if (spell && t < runeMarkerUntil && Vector3.Distance(me.transform.position, runeMarker) <= 20f) dmg += V("cap.allSeeing");
                if (marked.TryGetValue(__instance, out var markedUntil) && t < markedUntil) dmg += V("cap.mark") + V("hunt.wounds");
                if (sundered.TryGetValue(__instance, out var sunderedUntil) && t < sunderedUntil) dmg += V("sunder");
                if (undead && race && skill == Skills.SkillType.Knives) dmg += V("cap.cryptReaper");
                var guardBreak = race && melee && skill == Skills.SkillType.Clubs;
                if (guardBreak && __instance.IsStaggering()) dmg += V("cap.guardBreaker");
                // Eternal Hunt needs a night bow hit within 3 s of crouching or 30 s of a kill,
                // and spends both windows.
                var nightHunt = bow && Night && Has("cap.eternalHunt") && (t - lastStealth < 3f || t - eternalHuntArmed < 30f);
                if (nightHunt)
                {
                    dmg += V("cap.eternalHunt");
                    eternalHuntArmed = -99f; lastStealth = -99f;
                }
                dmg += WildHitAdd(me, __instance, hit, race, skill, t);
                var mult = 1f + dmg;

                // Momentum multiplies after the additive sum, so it scales every bonus above.
                if (Has("cap.momentum"))
                {
                    if (t - momentumSwing > 0.15f)
                    {
                        // Hits within 4 s of the last swing add to the count, otherwise it
                        // restarts at 1; the third such swing procs.
                        momentumCount = t - momentumLast <= 4f ? momentumCount + 1 : 1;
                        momentumLast = t; momentumSwing = t;
                        momentumProc = momentumCount % 3 == 0;
                    }
                    if (momentumProc) mult *= 1f + V("cap.momentum");
                }
                if (race && melee && Has("cap.slaughter"))
                {
                    // Every sixth race-weapon melee hit procs Slaughter and adds 8 Adrenaline.
                    if (++slaughterCount % 6 == 0)
                    {
                        mult *= 1f + V("cap.slaughter");
                        RacesBridge.Adrenaline += 8f;
                        TalentVfx.Play(__instance.GetCenterPoint(), TalentVfx.Effect.Rage, 0.85f);
                    }
                }
                // must come before the critical roll so a veil strike is also eligible to crit
                if (Has("cap.veilStrike") && !veilStrikeUsed && RacesBridge.PowerActive(me, "Bogveil"))
                {
                    // A Veil Strike multiplies by 2.5 and rolls back the veil's elapsed time by a
                    // fifth of its duration: 6 s on a 30 s veil.
                    veilStrikeUsed = true;
                    mult *= 2.5f;
                    TalentVfx.Play(__instance.GetCenterPoint(), TalentVfx.Effect.Stealth, 0.85f);
                    var veil = me.GetSEMan().GetStatusEffect("RotR_Bogveil".GetStableHashCode());
                    if (veil != null)
                        SeTime(veil) = Mathf.Max(0f, SeTime(veil) - veil.m_ttl * 0.2f);
                }

                // Crit chance adds the configured base, night, spell, Crypt Reaper and profession
                // bonuses.
                var crit = CritChance + (Night && bow ? V("bow.critNight") : 0f) + (Night ? V("crit.night") : 0f) + (spell ? V("crit.spell") : 0f) +
                    (undead && race && skill == Skills.SkillType.Knives && Has("cap.cryptReaper") ? 0.15f : 0f) +
                    Professions.CritVs(__instance);
                // With elemental follow-up, any damaging hit on a frozen non-player is a crit
                // without a roll.
                var critical = (Has("element.followup") && !__instance.IsPlayer()
                    && hit.m_damage.GetTotalDamage() > 0f && __instance.GetSEMan().HaveStatusEffect(FrostSe))
                    || UnityEngine.Random.value < crit;
                if (critical) mult *= Plugin.CritMultiplier.Value;

                if (mult != 1f) hit.m_damage.Modify(mult);
                // The blunt bonus applies after the shared multiplier, so it stacks on top of it.
                if (V("dmg.blunt") is float b && b > 0f && hit.m_damage.m_blunt > 0f)
                    hit.m_damage.m_blunt *= 1f + b;
                if (melee && skill == Skills.SkillType.Clubs && Has("cap.forgefire")
                    && !__instance.IsPlayer() && __instance.GetSEMan().HaveStatusEffect(Burning))
                    hit.m_damage.m_fire += hit.m_damage.m_blunt * V("cap.forgefire");
                // The undead spirit bonus is a flat part plus a percentage of the combat damage
                // already boosted.
                if (undead) hit.m_damage.m_spirit += V("undead.flat") + V("undead.pct") * FightingDamage(hit.m_damage);
                // Flat elemental additions apply to melee only and are not multiplied.
                if (melee)
                {
                    hit.m_damage.m_fire += V("fire.add");
                    hit.m_damage.m_frost += V("frost.add");
                    hit.m_damage.m_lightning += V("lightning.add");
                    hit.m_damage.m_poison += V("poison.add");
                    hit.m_damage.m_spirit += V("spirit.add");
                }
                if (melee && skill == Skills.SkillType.Clubs) hit.m_damage.m_blunt += V("club.flat");
                if (animal) hit.m_damage.m_pierce += V("animal.flat");
                hit.m_damage.m_pierce += Professions.FlatDamage(__instance);

                // Stagger bonuses add, then scale the hit's stagger multiplier once.
                var stag = V("stagger") + (bow ? V("bow.stagger") : 0f) + (race ? V("stagger.weapon") : 0f)
                    + (guardBreak && Has("cap.guardBreaker") ? 0.3f : 0f);
                if (stag > 0f) hit.m_staggerMultiplier *= 1f + stag;
                var backstab = V("backstab") + (race ? V("backstab.weapon") : 0f);
                if (backstab > 0f) hit.m_backstabBonus *= 1f + backstab;

                // Total after every addition; Spread Flames, Rune Echo, Earthshaker, Searing,
                // poison and lifesteal all scale from it.
                var total = hit.m_damage.GetTotalDamage();
                // only actual burns spread
                if (guardBreak && Has("cap.spreadFlames") && !__instance.IsPlayer() && __instance.GetSEMan().HaveStatusEffect(Burning)
                    && t - splashSwing > 0.15f)
                {
                    splashSwing = t;
                    // Spread Flames hits nearby enemies for a share of this hit as fire, once per
                    // swing.
                    if (Splash(me, __instance, 3f, total * V("cap.spreadFlames"), 0f, 0f) > 0)
                        TalentVfx.Play(__instance.GetCenterPoint(), TalentVfx.Effect.Hearthfire, 0.7f);
                }
                if (spell && Has("rune.echo") && !__instance.IsPlayer() && t - echoSwing > 0.1f)
                {
                    // counted per cast rather than per frame of one continuous beam
                    echoSwing = t;
                    // Every fifth cast echoes lightning worth a share of this hit to enemies
                    // within 3 m.
                    if (++echoCount % 5 == 0)
                    {
                        Splash(me, __instance, 3f, 0f, 0f, 0f, total * V("rune.echo"));
                        TalentVfx.Play(__instance.GetCenterPoint(), TalentVfx.Effect.Ward, 1f);
                    }
                }
                if (race && melee && skill == Skills.SkillType.Pickaxes && Has("cap.earthshaker") && !__instance.IsPlayer()
                    && t - shakeSwing > 0.15f)
                {
                    shakeSwing = t;
                    // Every fourth pickaxe swing, or eighth with a dual pick, splashes blunt with
                    // stagger to enemies within 4 m.
                    if (++shakeCount % (dwegirDual ? 8 : 4)== 0)
                    {
                        Splash(me, __instance, 4f, 0f, total * V("cap.earthshaker"), 4f);
                        TalentVfx.Play(__instance.transform.position, TalentVfx.Effect.Forge, 1f);
                    }
                }
                // Shows the impact on an Eternal Hunt shot, or on a night bow crit with Starlit.
                if (nightHunt || (bow && Night) && critical && Has("cap.starlit")) TalentVfx.ArrowImpact(__instance.GetCenterPoint());
                if (critical)
                {
                    // Crits give Bloodletting 3 Adrenaline and 2 health.
                    if (Has("cap.bloodletting")) { RacesBridge.Adrenaline += 3f; me.Heal(2f, true); }
                    if (bow && Night && Has("cap.starlit")) hit.m_damage.m_frost += 1;
                    if (race && skill == Skills.SkillType.Clubs && Has("cap.searing"))
                        hit.m_damage.m_fire += total * 0.25f;
                    // Runic Overload refunds a share of the last spell's eitr cost, which EitrCost
                    // stored.
                    if (spell && Has("cap.runicOverload"))
                        me.AddEitr(lastEitrCost * V("cap.runicOverload"));
                }
                if (race && skill == Skills.SkillType.Knives)
                {
                    // Venomous Edge adds poison worth half the hit.
                    if (UnityEngine.Random.value < V("poison.chance")) hit.m_damage.m_poison += total * 0.5f; // Venomous Edge
                    var ai = __instance.GetComponent<BaseAI>();
                    // Silent Death gives stamina for knife hits on a target that has not been
                    // alerted.
                    if (Has("cap.silentDeath") && ai != null && !ai.IsAlerted()) me.AddStamina(V("cap.silentDeath"));
                }
                if (skill == Skills.SkillType.BloodMagic)
                {
                    var sip = V("siphon");
                    if (sip > 0f) me.Heal(total * sip, true);
                }
                if (melee)
                {
                    var sip = V("lifesteal.melee");
                    if (sip > 0f) me.Heal(total * sip, true);
                }
                // A damaging hit on a hostile, untamed non-player becomes the hunt target for
                // followers for 10 s.
                var hunted = total > 0f && !__instance.IsPlayer() && !__instance.IsTamed()
                    && BaseAI.IsEnemy(me, __instance);
                if (hunted && (Has("hunt.wounds") || Has("hunt.packSpeed")))
                {
                    huntTarget = __instance;
                    huntTargetUntil = t + 10f;
                }
                if ((animal && Has("cap.mark")) || (hunted && Has("hunt.wounds")))
                {
                    // The effect plays only when the mark is new or has lapsed; the expiry is
                    // pushed to 10 s either way.
                    if (!marked.TryGetValue(__instance, out var until) || t >= until)
                        TalentVfx.Play(__instance.GetCenterPoint(), TalentVfx.Effect.Hunt, 0.65f);
                    marked[__instance] = t + 10f;
                }
                // Any hit with the Sunder talent marks the target for 8 s.
                if (V("sunder") > 0f) sundered[__instance] = t + 8f;
                // OnDeath's prefix handles the actual kill tally
                if (hit.m_damage.GetTotalDamage() >= __instance.GetHealth()) OnKill(me, __instance, animal, skill);
            }
        }

        /// <summary>
        /// Makes the local player's tamed followers chase the hunt target and attack faster.
        /// </summary>
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        private static class HuntPack
        {
            private static readonly Action<MonsterAI, Character> SetHuntTarget =
                (Action<MonsterAI, Character>)Delegate.CreateDelegate(typeof(Action<MonsterAI, Character>),
                    AccessTools.Method(typeof(MonsterAI), "SetTarget", new[] { typeof(Character) }));

            private static void Prefix(MonsterAI __instance)
            {
                if (huntTarget == null || huntTarget.IsDead() || huntTarget.IsTamed()
                    || Time.time >= huntTargetUntil || !Has("hunt.packSpeed")) return;
                if (!FollowsLocalHunter(__instance)) return;
                // Followers only switch to a target within 30 m (900 is 30 squared).
                if ((huntTarget.transform.position - __instance.transform.position).sqrMagnitude > 900f) return;
                if (__instance.GetTargetCreature() != huntTarget) SetHuntTarget(__instance, huntTarget);
            }

            /// <summary>
            /// Divides an attack interval by 1 + hunt.packSpeed for qualifying followers: 2 s at
            /// 0.25 becomes 1.6 s.
            /// </summary>
            private static float AttackInterval(float seconds, MonsterAI ai)
                => Has("hunt.packSpeed") && FollowsLocalHunter(ai) ? seconds / (1f + V("hunt.packSpeed")) : seconds;

            // each read of an attack interval is passed through AttackInterval
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var weaponInterval = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), "m_aiAttackInterval");
                var minimumInterval = AccessTools.Field(typeof(MonsterAI), "m_minAttackInterval");
                var adjust = AccessTools.Method(typeof(HuntPack), nameof(AttackInterval));
                foreach (var instruction in instructions)
                {
                    // Each field load leaves the float on the stack; pushing the MonsterAI as
                    // argument 0 and calling AttackInterval replaces it with the adjusted value.
                    yield return instruction;
                    if (instruction.LoadsField(weaponInterval) || instruction.LoadsField(minimumInterval))
                    {
                        yield return new CodeInstruction(OpCodes.Ldarg_0);
                        yield return new CodeInstruction(OpCodes.Call, adjust);
                    }
                }
            }
        }

        /// <summary>
        /// Ore-rock hits run Mining with ore true; the postfix clears the mining flag so only drops
        /// generated inside this call count.
        /// </summary>
        [HarmonyPatch(typeof(MineRock), nameof(MineRock.Damage))]
        private static class MineRockMining { private static void Prefix(HitData hit) => Mining(hit, true); private static void Postfix() => miningContext = false; }
        [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.Damage))]
        private static class MineRock5Mining { private static void Prefix(HitData hit) => Mining(hit, true); private static void Postfix() => miningContext = false; }
        /// <summary>
        /// Destructibles get the pickaxe bonus but not Masterwork.
        /// </summary>
        [HarmonyPatch(typeof(Destructible), nameof(Destructible.Damage))]
        private static class DestructibleMining { private static void Prefix(HitData hit) => Mining(hit, false); private static void Postfix() => miningContext = false; }

        /// <summary>
        /// Adds wood for the current tree table, then, when local mining is under way, may
        /// duplicate a random drop.
        /// </summary>
        [HarmonyPatch(typeof(DropTable), nameof(DropTable.GetDropList), new Type[] { })]
        private static class ExtraOre
        {
            private static void Postfix(DropTable __instance, List<GameObject> __result)
            {
                if (woodBonus > 0 && woodDropTable == __instance && __result != null)
                {
                    var wood = __result.FirstOrDefault(item => item != null
                        && (item.name == "Wood" || item.name == "FineWood" || item.name == "RoundLog"
                            || item.name == "YggdrasilWood"));
                    // The first wood entry is repeated woodBonus times.
                    if (wood != null)
                        for (var i = 0; i < woodBonus; i++) __result.Add(wood);
                }
                if (!miningContext || __result == null || __result.Count == 0) return;
                var p = Player.m_localPlayer;
                var chance = V("drop.ore") + (RacesBridge.PowerActive(p, "DeepDelve") ? V("delve.yield") : 0f);
                // Chance of drop.ore plus Deep Delve's bonus while active; one random entry of the
                // list is added again.
                if (chance > 0f && UnityEngine.Random.value < chance)
                    __result.Add(__result[UnityEngine.Random.Range(0, __result.Count)]);
            }
        }

        /// <summary>
        /// Adds drop talents to creature drops killed by the local player; Beastcalled creatures
        /// with Lord of the Wild double every entry instead.
        /// </summary>
        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
        private static class AnimalDrops
        {
            private static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
            {
                if (__result == null || __result.Count == 0) return;
                var c = __instance.GetComponent<Character>();
                if (c == null) return;
                // summoned beasts drop everything twice
                if (c.GetComponent<ZNetView>() is ZNetView zn && zn.IsValid() &&
                    zn.GetZDO().GetLong(BeastKey, 0L) > 0L && Has("cap.lordWild"))
                { __result.AddRange(__result.ToList()); return; }
                // Only creatures whose last hit came from the local player get profession and
                // hunting drops.
                var last = LastHit(c);
                if (last == null || !IsLocal(last.GetAttacker())) return;
                Professions.Drops(c, __result);
                WildDrops(c, __result);
                if (!IsAnimal(c)) return;
                // An animal may drop one extra item, a trophy if one is in the list, otherwise a
                // random entry.
                if (UnityEngine.Random.value < V("drop.animal"))
                {
                    var pick = __result.FirstOrDefault(kv => Professions.IsTrophy(kv.Key));
                    if (pick.Key == null) pick = __result[UnityEngine.Random.Range(0, __result.Count)];
                    __result.Add(new KeyValuePair<GameObject, int>(pick.Key, 1));
                }
            }
        }

        /// <summary>
        /// Shows the cooking bonus on tagged food as a percentage: 0.15 reads "+15%".
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new Type[] { typeof(int) })]
        private static class CookedFoodTooltip
        {
            private static void Postfix(ItemDrop.ItemData __instance, ref string __result)
            {
                if (__result == null || __instance?.m_customData == null ||
                    !__instance.m_customData.TryGetValue(CookKey, out var raw)) return;
                if (!float.TryParse(raw, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var v) || v <= 0f) return;
                __result += $"\n<color=#e8b04a>Hearthfolk cooking: +{(v * 100f).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}% damage while this food is active (for whoever eats it)</color>";
            }
        }

        /// <summary>Lets Path of Valheim's stacking rules accept food that carries the cooking bonus.</summary>
        [HarmonyPatch]
        private static class PovStacksCookedFood
        {
            private static MethodInfo target;

            /// <summary>
            /// The patch is skipped unless Path of Valheim is installed and exposes the
            /// bool-returning method.
            /// </summary>
            private static bool Prepare()
            {
                if (!PovCompat.Installed) return false;
                var rules = AccessTools.TypeByName("PassiveTree.StackRules");
                target = rules != null ? AccessTools.Method(rules, "Bookkeeping", new[] { typeof(string) }) : null;
                if (target == null || target.ReturnType != typeof(bool))
                {
                    Plugin.Log.LogWarning("Path of Valheiman stacking rule not found: Hearthfolk food may not stack with other food.");
                    return false;
                }
                return true;
            }

            private static MethodBase TargetMethod() => target;

            /// <summary>
            /// The first argument is a custom-data key; the cooking key is accepted where the rule
            /// would refuse it.
            /// </summary>
            private static void Postfix(string __0, ref bool __result)
            {
                if (!__result && __0 == CookKey) __result = true;
            }
        }

        /// <summary>
        /// Snapshots the inventory before crafting, then tags new food with the cooking bonus and
        /// rolls bulk, feast and fortune extras.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        private static class CookedFood
        {
            private static readonly AccessTools.FieldRef<InventoryGui, Recipe> CraftRecipe =
                AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe");
            private static Dictionary<ItemDrop.ItemData, int> before;
            private static Recipe recipe;
            private static int countBefore;

            private static void Prefix(InventoryGui __instance, Player player)
            {
                // Item references and their stack sizes, so the postfix can tell which stacks are
                // new or have grown.
                before = player != null ? player.GetInventory().GetAllItems().ToDictionary(i => i, i => i.m_stack) : null;
                recipe = __instance != null ? CraftRecipe(__instance) : null;
                countBefore = recipe?.m_item != null && player != null
                    ? player.GetInventory().CountItems(recipe.m_item.m_itemData.m_shared.m_name, -1, true) : 0;
            }

            private static void Postfix(Player player)
            {
                // Crafting by anyone other than the local player only clears the snapshot.
                if (before == null || !IsLocal(player)) { before = null; return; }
                var bonus = V("cook.dmg");
                if (bonus > 0f)
                    foreach (var it in player.GetInventory().GetAllItems())
                    {
                        if (it.m_shared.m_food <= 0f) continue;
                        // Stacks that did not grow are skipped; a stack going from 3 to 5 is
                        // tagged as a whole.
                        if (before.TryGetValue(it, out var had) && it.m_stack <= had) continue;
                        if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
                        it.m_customData[CookKey] = bonus.ToString(CultureInfo.InvariantCulture);
                    }
                try { Bonus(player); }
                catch (Exception e) { Plugin.Log.LogWarning("Bulk Cooking: " + e.Message); }
                before = null;
                recipe = null;
            }

            /// <summary>
            /// Smith's Fortune copies the new item with fresh custom data and full durability; its
            /// chance is capped at 0.5 and food is excluded.
            /// </summary>
            private static void SmithsFortune(Player player, Inventory inv, string name, int gained)
            {
                var chance = V("craft.fortune");
                var shared = recipe.m_item.m_itemData.m_shared;
                if (chance <= 0f || shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable || shared.m_food > 0f) return;
                if (UnityEngine.Random.value >= Mathf.Min(chance, 0.5f)) return;
                var made = inv.GetAllItems().FirstOrDefault(i =>
                    i.m_shared.m_name == name && (!before.TryGetValue(i, out var had) || i.m_stack > had));
                if (made == null) return;
                var extra = made.Clone();
                extra.m_stack = gained;
                extra.m_customData = new Dictionary<string, string>();
                extra.m_durability = extra.GetMaxDurability();
                if (!inv.AddItem(extra))
                    ItemDrop.DropItem(extra, gained, player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
                player.Message(MessageHud.MessageType.TopLeft, $"Smith's Fortune: +{gained} {Localization.instance.Localize(name)}");
            }

            /// <summary>
            /// Works from how many of the recipe's item the craft added; nothing is added if none
            /// were made.
            /// </summary>
            private static void Bonus(Player player)
            {
                if (recipe?.m_item == null) return;
                var inv = player.GetInventory();
                var name = recipe.m_item.m_itemData.m_shared.m_name;
                var gained = inv.CountItems(name, -1, true) - countBefore;
                if (gained <= 0) return;
                SmithsFortune(player, inv, name, gained);
                var extra = 0;
                // Bulk Cooking adds one item only when at least five were made.
                if (gained >= 5 && UnityEngine.Random.value < V("craft.bulk")) extra++;
                var feast = recipe.m_item.gameObject.name.StartsWith("Feast", StringComparison.Ordinal);
                // Feast Master doubles a feast craft: 3 made adds 3 more.
                if (feast && UnityEngine.Random.value < V("craft.feast")) extra += gained;
                if (extra <= 0) return;
                var made = inv.GetAllItems().FirstOrDefault(i =>
                    i.m_shared.m_name == name && (!before.TryGetValue(i, out var had) || i.m_stack > had));
                if (made == null) return;
                var copy = made.Clone();
                copy.m_stack = extra;
                if (!inv.AddItem(copy))
                    ItemDrop.DropItem(copy, extra, player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
                player.Message(MessageHud.MessageType.TopLeft,
                    (feast ? "Feast Master: +" : "Bulk Cooking: +") + extra + " " + Localization.instance.Localize(name));
            }
        }

        /// <summary>
        /// Cinder Slam: a secondary two-handed club attack under Cinder Glow bursts fire around the
        /// player, and Scorched Ground adds burning ticks.
        /// </summary>
        [HarmonyPatch]
        private static class CinderSlam
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(Attack), "DoAreaAttack");
                yield return AccessTools.Method(typeof(Attack), "DoMeleeAttack");
            }

            private static void Postfix(Attack __instance)
            {
                if (AttackChar(__instance) is not Player player || !IsLocal(player) || !SecondaryAttack(player)
                    || !RacesBridge.PowerActive(player, "CinderGlow")) return;
                var weapon = AttackWeapon(__instance);
                if (weapon == null || weapon.m_shared.m_skillType != Skills.SkillType.Clubs
                    || weapon.m_shared.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeapon) return;
                var fire = V("cinder.slam");
                if (fire <= 0f) return;
                var at = player.transform.position;
                TalentVfx.Play(at, TalentVfx.Effect.Hearthfire, 4f);
                CinderSlamDamage(player, at, fire);
                if (Has("cinder.scorch"))
                {
                    TalentVfx.Play(at, TalentVfx.Effect.ScorchedGround, 4f);
                    Plugin.I.StartCoroutine(ScorchedGround(player, at));
                }
            }
        }

        /// <summary>
        /// Adds shield duration for shields whose duration does not scale by item level; SetLevel
        /// covers the ones that do.
        /// </summary>
        [HarmonyPatch(typeof(SE_Shield), "Setup")]
        private static class FixedShieldDuration
        {
            private static void Postfix(SE_Shield __instance, Character __0)
            {
                if (IsLocal(__0) && __instance.m_ttlPerItemLevel <= 0 && __instance.m_ttl > 0f)
                    __instance.m_ttl += V("shield.duration");
            }
        }

        /// <summary>
        /// Scales how much damage a shield bubble absorbs and lengthens level-scaled shields on the
        /// local player.
        /// </summary>
        [HarmonyPatch(typeof(SE_Shield), "SetLevel")]
        private static class ShieldBubblePotency
        {
            private static void Postfix(SE_Shield __instance, Character ___m_character, ref float ___m_totalAbsorbDamage)
            {
                if (!IsLocal(___m_character)) return;
                ___m_totalAbsorbDamage *= 1f + V("shield.potency");
                if (__instance.m_ttlPerItemLevel > 0 && __instance.m_ttl > 0f)
                    __instance.m_ttl += V("shield.duration");
            }
        }

        /// <summary>
        /// The build range bonus applies while any local player exists.
        /// </summary>
        [HarmonyPatch(typeof(CraftingStation), "GetStationBuildRange")]
        private static class WorkshopReach
        {
            private static void Postfix(ref float __result)
            {
                if (Player.m_localPlayer != null) __result += V("station.buildRange");
            }
        }

        /// <summary>
        /// Chop damage gets a flat bonus then a percentage: 20 + 5 = 25, × 1.2 = 30.
        /// </summary>
        [HarmonyPatch]
        private static class WoodcuttingDamage
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(TreeBase), "Damage");
                yield return AccessTools.Method(typeof(TreeLog), "Damage");
            }

            private static void Prefix(HitData hit)
            {
                if (hit == null || hit.m_damage.m_chop <= 0f || !IsLocal(hit.GetAttacker())) return;
                hit.m_damage.m_chop += V("wood.damage");
                var pct = V("chop.pct");
                if (hit.m_damage.m_chop > 0f && pct > 0f) hit.m_damage.m_chop *= 1f + pct;
            }
        }

        /// <summary>
        /// Sets the tree's drop table and wood bonuses for the duration of the destroying call, and
        /// restores the previous values afterwards, even on an exception.
        /// </summary>
        [HarmonyPatch]
        private static class WoodcuttingDrops
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(TreeBase), "RPC_Damage");
                yield return AccessTools.Method(typeof(TreeLog), "Destroy");
            }

            private static void Prefix(object __instance, object[] __args, out (DropTable, int, float) __state)
            {
                __state = (woodDropTable, woodBonus, seedSaver);
                // TreeBase.RPC_Damage takes the hit second, TreeLog.Destroy first.
                var hit = __instance is TreeBase ? (HitData)__args[1] : (HitData)__args[0];
                woodDropTable = __instance is TreeBase tree ? tree.m_dropWhenDestroyed : ((TreeLog)__instance).m_dropWhenDestroyed;
                woodBonus = 0;
                seedSaver = 0f;
                if (hit == null || hit.m_damage.m_chop <= 0f || !(hit.GetAttacker() is Player attacker)) return;
                var split = 0;
                var grain = 0f;
                if (IsLocal(attacker))
                {
                    woodBonus = (int)V("wood.yield");
                    split = (int)V("wood.split");
                    grain = V("wood.grain");
                    seedSaver = V("wood.seedsaver");
                }
                else
                {
                    // another player's values, as broadcast on their ZDO
                    var nv = attacker.GetComponent<ZNetView>();
                    if (nv != null && nv.IsValid())
                    {
                        var zdo = nv.GetZDO();
                        woodBonus = Mathf.Clamp(zdo.GetInt(WoodYieldKey, 0), 0, 5);
                        split = Mathf.Clamp(zdo.GetInt(WoodSplitKey, 0), 0, 2);
                        grain = Mathf.Clamp(zdo.GetFloat(WoodGrainKey, 0f), 0f, 0.3f);
                        seedSaver = Mathf.Clamp01(zdo.GetFloat(SeedSaverKey, 0f));
                    }
                }
                // Splitting and grain bonuses only apply to logs, grain as a chance of one more.
                if (__instance is TreeLog)
                    woodBonus += split + (grain > 0f && UnityEngine.Random.value < grain ? 1 : 0);
            }

            private static Exception Finalizer(Exception __exception, (DropTable, int, float) __state)
            {
                (woodDropTable, woodBonus, seedSaver) = __state;
                return __exception;
            }
        }

        /// <summary>
        /// Seed Saver may drop a tree seed whenever a log spawns during a chop.
        /// </summary>
        [HarmonyPatch(typeof(TreeBase), "SpawnLog")]
        private static class SeedSaver
        {
            private static void Postfix(TreeBase __instance)
            {
                if (seedSaver > 0f) HearthBranches.DropTreeSeed(__instance, seedSaver);
            }
        }

        /// <summary>
        /// Runs where the damage RPC is processed: tames get protection, and the local player gets
        /// evasion, resistances, reduction and the Rune Ward shield.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class TakeDamage
        {
            private static bool Prefix(Character __instance, HitData hit, ref float __state)
            {
                // __state carries health before the hit, or -1 to make the postfix do nothing.
                __state = -1f;
                if (hit == null || !Progress.Loaded) return true;
                if (!IsLocal(__instance))
                {
                    BeastProtect(__instance, hit);
                    WildProtect(__instance, hit);
                    __state = BeastHealth(__instance);
                    return true;
                }
                var attacker = hit.GetAttacker();
                if (attacker != null && BaseAI.IsEnemy(__instance, attacker) && hit.m_damage.GetTotalDamage() > 0f
                    && RollEvasion((Player)__instance)) return false;
                __state = __instance.GetHealth();
                var me = (Player)__instance;
                var factor = Professions.DamageTakenFactor(hit.GetAttacker());
                if (factor < 1f) hit.m_damage.Modify(factor);
                var t = Time.time;
                var home = Talents.AtHome(me);
                var glacier = RacesBridge.PowerActive(me, "GlacierSkin");
                var mistborn = home && Has("cap.mistborn");
                var element = V("resist.element");
                var magic = V("resist.magic") + (mistborn ? V("cap.mistborn") : 0f);
                // Each resistance keeps at least 25%: 0.2 + 0.3 + 0.4 = 0.9 clamps to 0.75,
                // leaving 0.25 of the fire.
                hit.m_damage.m_fire *= Keep(element + magic + V("resist.fire"));
                hit.m_damage.m_frost *= Keep(element + magic + V("resist.frost"));
                hit.m_damage.m_lightning *= Keep(element + magic + V("resist.lightning"));
                hit.m_damage.m_spirit *= Keep(element + magic + V("resist.spirit"));
                // Poison is not reduced by magic resistance.
                hit.m_damage.m_poison *= Keep(element + V("resist.poison"));

                var bubble = V("poison.bubble");
                if (bubble > 0f && hit.m_damage.m_poison > 0f)
                {
                    if (bubbleLeft < 0f) bubbleLeft = bubble;
                    // A 20 bubble against 15 poison soaks all and leaves 5; a following 10 soaks
                    // 5, lets 5 through and pops it.
                    var soak = Mathf.Min(bubbleLeft, hit.m_damage.m_poison);
                    if (soak > 0f)
                    {
                        hit.m_damage.m_poison -= soak;
                        bubbleLeft -= soak;
                        if (t - bubbleFxAt > 1f)
                        {
                            bubbleFxAt = t;
                            TalentVfx.Play(me.GetCenterPoint(), TalentVfx.Effect.Ward, 1.2f);
                        }
                        if (bubbleLeft <= 0f) me.Message(MessageHud.MessageType.TopLeft, "Bog Bubble popped");
                    }
                    lastPoisonAt = t;
                }

                // Physical reduction comes from Glacier Skin and Stone Skin in interiors, with the
                // same 75% cap.
                var phys = (glacier ? V("resist.physGlacier") : 0f) + (me.InInterior() ? V("cap.stoneSkin") : 0f);
                hit.m_damage.m_blunt *= Keep(phys);
                hit.m_damage.m_slash *= Keep(phys);
                hit.m_damage.m_pierce *= Keep(phys);
                if (hit.m_ranged && glacier) hit.m_damage.Modify(Keep(V("cap.frostVeil")));

                // All reductions add into one value, applied once through the 75% cap.
                var dr = 0f;
                if (RacesBridge.Adrenaline > 40f) dr += V("cap.ironblood");
                if (RacesBridge.Raging) dr += V("dr.rage");
                if (RacesBridge.PowerActive(me, "DeepDelve")) dr += V("dr.delve");
                if (me.InAttack() && IsSpell(me.GetCurrentWeapon()?.m_shared.m_skillType ?? Skills.SkillType.None))
                    dr += V("dr.casting");
                if (t < cinderSkinUntil) dr += V("cap.cinderSkin");
                if (nearBed50) dr += V("cap.homeAdvantage");
                if (nearFire && me.GetSEMan().HaveStatusEffect(Rested)) dr += V("cap.unbreakable");
                if (LivingShadowActive(me, home)) dr += V("cap.livingShadow");
                if (Has("cap.wildResilience") && Foods(me).Any(f => RacesBridge.IsRawFood(f?.m_item)))
                    dr += V("cap.wildResilience");
                if (LivingVeinActive(me)) dr += V("cap.livingVein");
                if (t < bulwarkUntil) dr += V("cap.bulwark");
                dr += StoneWard(me) + ShieldWall(me) + WildPlayerDr(me);
                if (dr > 0f) hit.m_damage.Modify(Keep(dr));

                // Unstoppable removes stagger and knockback while raging.
                if (RacesBridge.Raging && Has("cap.unstoppable"))
                {
                    hit.m_staggerMultiplier = 0f;
                    hit.m_pushForce = 0f;
                }
                if (hit.m_damage.m_fire > 0f && Has("cap.cinderSkin")) cinderSkinUntil = t + 5f;

                var source = hit.GetAttacker();
                var frostAura = V("glacier.frostAura");
                // Glacier Skin's frost aura strikes back at a living non-player attacker.
                if (glacier && frostAura > 0f && source != null && !source.IsPlayer() && !source.IsDead())
                    Hit(me, source, 0f, frostAura, 0f);

                var total = hit.m_damage.GetTotalDamage();
                // Rune Ward needs eitr above half and a 10 s cooldown; its shield is max eitr ×
                // value × (1 + shield.potency).
                if (total > 0f && Has("cap.runeWard") && me.GetEitrPercentage() > 0.5f && t >= wardReady)
                {
                    wardReady = t + 10f;
                    ShieldMax = me.GetMaxEitr() * V("cap.runeWard") * (1f + V("shield.potency"));
                    Shield = ShieldMax;
                    TalentVfx.Play(me.GetCenterPoint(), TalentVfx.Effect.Ward, 1.15f);
                }
                if (Shield > 0f && total > 0f)
                {
                    // A 30 damage hit against a 20 shield soaks 20 and scales the hit to 10/30.
                    var soaked = Mathf.Min(total, Shield);
                    Shield -= soaked;
                    hit.m_damage.Modify((total - soaked) / total);
                    // When Rune Ward breaks, Rune Pulse staggers enemies within 4 m.
                    if (Shield <= 0f && Has("rune.pulse"))
                    {
                        Splash(me, me, 4f, 0f, 1f, 60f);
                        TalentVfx.Play(me.GetCenterPoint(), TalentVfx.Effect.Ward, 2f);
                    }
                }
                return true;
            }

            private static float Keep(float reduction) => 1f - Mathf.Clamp(reduction, 0f, 0.75f);

            /// <summary>
            /// Bulwark needs one hit costing more than 20% of max health and a 30 s cooldown; tames
            /// use the saved health for Loyal Pack.
            /// </summary>
            private static void Postfix(Character __instance, float __state)
            {
                if (__state < 0f) return;
                if (!IsLocal(__instance))
                {
                    LoyalPack(__instance, __state);
                    return;
                }
                if (!Has("cap.bulwark") || __instance.IsDead()) return;
                if (__state - __instance.GetHealth() > __instance.GetMaxHealth() * 0.2f && Time.time >= bulwarkReady)
                {
                    bulwarkUntil = Time.time + 5f;
                    bulwarkReady = Time.time + 30f;
                    __instance.Message(MessageHud.MessageType.TopLeft, "Bulwark");
                }
            }
        }

        /// <summary>
        /// While raging with Unstoppable, stagger damage is not added and reports false.
        /// </summary>
        [HarmonyPatch(typeof(Character), "AddStaggerDamage")]
        private static class NoStaggerInRage
        {
            private static bool Prefix(Character __instance, ref bool __result)
            {
                if (!IsLocal(__instance) || !RacesBridge.Raging || !Has("cap.unstoppable")) return true;
                __result = false;
                return false;
            }
        }

        /// <summary>
        /// Once per 600 s of network time, a lethal hit sets health to a share of max instead of
        /// killing.
        /// </summary>
        [HarmonyPatch(typeof(Character), "CheckDeath")]
        private static class LastStand
        {
            private static bool Prefix(Character __instance)
            {
                if (!IsLocal(__instance) || __instance.IsDead() || __instance.GetHealth() > 0f
                    || !Has("cap.laststand") || RacesBridge.Raging) return true;
                var me = (Player)__instance;
                var now = Now();
                // A stored time later than now does not block, so a world clock that went back
                // cannot lock Last Stand.
                if (me.m_customData.TryGetValue(KLastStand, out var raw) &&
                    double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var at) &&
                    now >= at && now - at < 600d)
                    return true;
                me.m_customData[KLastStand] = now.ToString(CultureInfo.InvariantCulture);
                me.SetHealth(me.GetMaxHealth() * V("cap.laststand"));
                me.Message(MessageHud.MessageType.Center, "Last Stand");
                return false;
            }
        }

        /// <summary>
        /// Boosts the block power of the item the local player is blocking with now.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetBlockPower", new[] { typeof(int), typeof(float) })]
        private static class BlockPower
        {
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                var me = Player.m_localPlayer;
                if (me == null || CurrentBlocker(me) != __instance) return;
                var add = V("block.power")
                    + (Talents.RaceWeapon(__instance, __instance.m_shared.m_skillType) ? V("block.weapon") : 0f)
                    + (__instance.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ? V("block.shield") : 0f)
                    + DwegirBlockAdd(__instance);
                // A tower shield with a spear in hand gets block.tower too.
                if (TowerShield(__instance) && HoldsSpear(me)) add += V("block.tower");
                // Bonuses add, then scale once: 0.1 + 0.2 gives ×1.3.
                __result *= 1f + add;
            }
        }

        /// <summary>
        /// Adds the sneak talent to the local player's effective Sneak level.
        /// </summary>
        [HarmonyPatch(typeof(SEMan), "ModifySkillLevel")]
        private static class SkillBonus
        {
            private static readonly AccessTools.FieldRef<SEMan, Character> Owner =
                AccessTools.FieldRefAccess<SEMan, Character>("m_character");

            private static void Postfix(SEMan __instance, Skills.SkillType skill, ref float level)
            {
                if (skill != Skills.SkillType.Sneak || !Progress.Loaded) return;
                var owner = Owner(__instance);
                if (owner == null || owner != Player.m_localPlayer) return;
                level += V("skill.sneak");
            }
        }

        /// <summary>
        /// Temporarily raises the parry bonus and widens the buckler window for one block, then
        /// undoes both and runs block heals.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        private static class TimedParry
        {
            private struct State
            {
                public ItemDrop.ItemData Item;
                public float Bonus;
                public bool Timer;
                public float TimerWas;
                public float Heal;
                public float AllyHeal;
                public float IncomingDamage;
            }

            private const float ParryWindow = 0.25f;
            private static readonly AccessTools.FieldRef<Humanoid, float> BlockTimer =
                AccessTools.FieldRefAccess<Humanoid, float>("m_blockTimer");

            private static void Prefix(Humanoid __instance, HitData hit, out State __state)
            {
                __state = default;
                if (!IsLocal(__instance) || !Progress.Loaded) return;
                var blocker = CurrentBlocker(__instance);
                if (blocker == null || blocker.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) return;
                // Heals are saved even for shields without a parry bonus, since any successful
                // shield block can trigger them.
                __state.Heal = V("shield.blockHeal");
                __state.AllyHeal = V("cap.hearthfire");
                // read before the block reduces it, so the postfix can tell whether anything was blocked
                if (__state.Heal > 0f || __state.AllyHeal > 0f)
                    __state.IncomingDamage = hit.GetTotalBlockableDamage();
                // the parry talents only apply to shields with a timed-block bonus
                if (blocker.m_shared.m_timedBlockBonus <= 1f) return;
                var shield = V("parry.shield");
                var add = V("parry.add");
                var widen = V("parry.window");
                // a buckler's parry window is widened by pulling the block timer back inside it
                if (widen > 0f && (blocker.m_shared.m_name ?? "").IndexOf("buckler", StringComparison.OrdinalIgnoreCase) >= 0
                    && BlockTimer(__instance) is float w && w >= ParryWindow && w < ParryWindow + widen)
                {
                    // With a 0.1 widen, a block at 0.3 s is moved to 0.24 s so the game counts it
                    // as a parry; the real timer is put back afterwards.
                    __state.Timer = true;
                    __state.TimerWas = w;
                    BlockTimer(__instance) = ParryWindow - 0.01f;
                }
                if (shield <= 0f && add <= 0f) return;
                __state.Item = blocker;
                __state.Bonus = blocker.m_shared.m_timedBlockBonus;
                // Parry bonus 2 with add 0.5 and shield 0.2 becomes (2 + 0.5) × 1.2 = 3 for this
                // block only.
                blocker.m_shared.m_timedBlockBonus = (blocker.m_shared.m_timedBlockBonus + add) * (1f + shield);
            }

            /// <summary>Puts back the values the prefix changed, shared by both outcomes and the exception path.</summary>
            private static void Restore(Humanoid h, State s)
            {
                if (s.Item != null) s.Item.m_shared.m_timedBlockBonus = s.Bonus;
                if (s.Timer && h != null) BlockTimer(h) = s.TimerWas;
            }

            private static void Postfix(Humanoid __instance, HitData hit, bool __result, State __state)
            {
                Restore(__instance, __state);
                // Heals only when the block succeeded and the blockable damage has gone down.
                if (!__result || hit.GetTotalBlockableDamage() >= __state.IncomingDamage) return;
                if (__state.Heal > 0f) __instance.Heal(__state.Heal);
                if (__state.AllyHeal > 0f) HearthfirePulse((Player)__instance, __state.AllyHeal);
            }

            /// <summary>
            /// Restores the bonus and timer if BlockAttack throws, so the shared item data is not
            /// left changed.
            /// </summary>
            private static System.Exception Finalizer(System.Exception __exception, Humanoid __instance, State __state)
            {
                Restore(__instance, __state);
                return __exception;
            }
        }

        /// <summary>
        /// Adds talent armour to the local player's body armour total.
        /// </summary>
        [HarmonyPatch(typeof(Player), "GetBodyArmor")]
        private static class Armor
        {
            private static void Postfix(Player __instance, ref float __result)
            {
                if (!IsLocal(__instance) || !Progress.Loaded) return;
                var crafted = 0f;
                var share = V("armor.crafted");
                if (share > 0f)
                    foreach (var it in __instance.GetInventory().GetEquippedItems())
                        if (it.m_crafterID == __instance.GetPlayerID() && it.m_shared.m_armor > 0f)
                            crafted += it.GetArmor();
                // Base armour scales by armor.pct, then adds a share of crafted pieces' armour and
                // of medium pieces' armour.
                __result = __result * (1f + V("armor.pct")) + crafted * share
                    + RacesBridge.MediumArmor(__instance) * V("armor.medium");
                if (Talents.AtHome(__instance)) __result += V("armor.home");
                __result += V("armor.flat");
                if (__instance.InInterior()) __result += V("armor.underground");
                if (__instance.GetCurrentBiome() == Heightmap.Biome.Meadows || nearTrader) __result += V("armor.trade");
                var perAdr = V("armor.perAdr");
                if (perAdr > 0f)
                {
                    // Adrenaline armour uses at least half of adr.floor as Adrenaline.
                    var adr = Mathf.Max(RacesBridge.Adrenaline, V("adr.floor") * 0.5f);
                    __result += adr * perAdr;
                }
            }
        }

        /// <summary>
        /// Speeds up taming by the best bonus of living players within 10 m, read from the ZDO for
        /// other players; wolves cap at 0.45, others at 0.3.
        /// </summary>
        [HarmonyPatch(typeof(Tameable), "DecreaseRemainingTime")]
        private static class WolfTaming
        {
            private static void Prefix(Tameable __instance, ref float __0)
            {
                if (__0 <= 0f) return;
                var wolf = Utils.GetPrefabName(__instance.gameObject) == "Wolf";
                var best = 0f;
                var near = new List<Player>();
                Player.GetPlayersInRange(__instance.transform.position, 10f, near);
                foreach (var pl in near)
                {
                    if (pl.IsDead()) continue;
                    if (IsLocal(pl))
                    {
                        if (wolf) best = Mathf.Max(best, Mathf.Min(V("wolf.tame"), 0.45f));
                        best = Mathf.Max(best, Mathf.Min(V("tame.speed"), 0.3f));
                    }
                    else
                    {
                        var nv = pl.GetComponent<ZNetView>();
                        if (nv == null || !nv.IsValid()) continue;
                        if (wolf) best = Mathf.Max(best, Mathf.Min(nv.GetZDO().GetFloat(WolfTameKey, 0f), 0.45f));
                        best = Mathf.Max(best, Mathf.Min(nv.GetZDO().GetFloat(TameKey, 0f), 0.3f));
                    }
                }
                if (best > 0f) __0 *= 1f + best;
            }
        }

        [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
        private static class FoodValue
        {
            /// <summary>
            /// Low priority runs it after most other food postfixes.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
            {
                if (!IsLocal(__instance) || !Progress.Loaded) return;
                var ice = V("food.ice");
                if (ice > 0f)
                    foreach (var f in Foods(__instance))
                    {
                        var item = f?.m_item;
                        if (item == null || !IsIceFood(item)) continue;
                        hp += f.m_health * ice;
                        stamina += f.m_stamina * ice;
                        eitr += f.m_eitr * ice;
                    }
                var home = Talents.AtHome(__instance) ? V("hpstam.home") : 0f;
                // Ice food adds first, then health is (hp + flat) × (1 + pct + home): (100 + 10) ×
                // 1.2 = 132.
                hp = (hp + V("hp.flat")) * (1f + V("hp.pct") + home);
                stamina *= 1f + home;
                eitr += V("eitr.flat");
            }
        }

        /// <summary>
        /// Cuts bow draw stamina only for the bow the local player holds.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDrawStaminaDrain")]
        private static class BowDrawStamina
        {
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                if (__instance.m_shared.m_skillType != Skills.SkillType.Bows) return;
                if (Player.m_localPlayer?.GetCurrentWeapon() == __instance)
                    __result *= 1f - Mathf.Clamp01(V("stam.draw"));
            }
        }

        /// <summary>
        /// Stamina cuts add and the cost never falls below 10%: a 0.95 cut still costs 0.1 of the
        /// original.
        /// </summary>
        [HarmonyPatch(typeof(Attack), "GetAttackStamina")]
        private static class AttackStamina
        {
            private static void Postfix(Attack __instance, ref float __result)
            {
                var me = AttackChar(__instance) as Player;
                if (!IsLocal(me)) return;
                var w = AttackWeapon(__instance);
                var dual = ArtisanCompat.IsDualPick(w);
                var race = w != null && Talents.RaceWeapon(w, dual ? Skills.SkillType.Pickaxes : w.m_shared.m_skillType);
                var cut = V("stam.attack") + (race ? V("stam.weapon") : 0f) + (dual ? V("twin.picks") : 0f)
                    + (race && RacesBridge.Raging ? V("stam.rageWeapon") : 0f)
                    + (w != null && w.m_shared.m_skillType == Skills.SkillType.Knives && RacesBridge.PowerActive(me, "Bogveil")
                        ? V("stam.veiledKnife") : 0f)
                    + (ArtisanCompat.IsPickaxe(w) && RacesBridge.PowerActive(me, "DeepDelve") ? V("delve.stamina") : 0f)
                    + WildStaminaCut(__instance, w, race) + DwegirStaminaCut(w);
                __result *= Mathf.Max(0.1f, 1f - cut);
            }
        }

        /// <summary>
        /// Blood Price adds a share of current health to each spell's health cost.
        /// </summary>
        [HarmonyPatch(typeof(Attack), "GetAttackHealth")]
        private static class BloodPrice
        {
            private static void Postfix(Attack __instance, ref float __result)
            {
                var who = AttackChar(__instance);
                var w = AttackWeapon(__instance);
                if (IsLocal(who) && w != null && IsSpell(w.m_shared.m_skillType))
                    __result += who.GetHealth() * V("blood.price");
            }
        }

        /// <summary>
        /// On the target's owner, if the attacker has elemental follow-up (locally or through their
        /// ZDO), a burn that survives the hit is extended.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class BurningFollowup
        {
            private static void Prefix(Character __instance, HitData hit, out SE_Burning __state)
            {
                __state = null;
                if (__instance.IsPlayer() || __instance.IsDead() || hit == null || hit.m_damage.GetTotalDamage() <= 0f
                    || !(hit.GetAttacker() is Player attacker)) return;
                var nv = __instance.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                var theirs = attacker.GetComponent<ZNetView>();
                var followup = IsLocal(attacker)
                    ? Has("element.followup")
                    : theirs != null && theirs.IsValid() && theirs.GetZDO().GetBool(ElementFollowupKey, false);
                // The burn is captured before the hit so the postfix can check it is still the
                // same instance.
                if (followup) __state = __instance.GetSEMan().GetStatusEffect(Burning) as SE_Burning;
            }

            private static void Postfix(Character __instance, SE_Burning __state, bool __runOriginal)
            {
                if (!__runOriginal || __state == null || __instance.IsDead()
                    || __instance.GetSEMan().GetStatusEffect(Burning) != __state) return;
                ExtendBurn(__state);
            }
        }

        /// <summary>
        /// Cuts spell eitr cost, never below 10%, and stores the result for Runic Overload.
        /// </summary>
        [HarmonyPatch(typeof(Attack), "GetAttackEitr", new Type[] { })]
        private static class EitrCost
        {
            private static void Postfix(Attack __instance, ref float __result)
            {
                if (!IsLocal(AttackChar(__instance))) return;
                __result *= Mathf.Max(0.1f, 1f - V("eitr.cost"));
                lastEitrCost = __result;
            }
        }

        /// <summary>
        /// Arcane Mastery: returning false skips UseEitr, so a successful roll makes a spell free.
        /// </summary>
        [HarmonyPatch(typeof(Player), "UseEitr")]
        private static class ArcaneMastery
        {
            private static bool Prefix(Player __instance, float v)
            {
                if (!IsLocal(__instance) || v <= 0f || !Has("cap.arcane")) return true;
                var w = __instance.GetCurrentWeapon();
                if (w == null || !IsSpell(w.m_shared.m_skillType)) return true;
                return UnityEngine.Random.value >= V("cap.arcane");
            }
        }

        /// <summary>
        /// Draw speed scales the draw percentage, capped at full draw.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "GetAttackDrawPercentage")]
        private static class DrawSpeed
        {
            private static void Postfix(Humanoid __instance, ref float __result)
            {
                if (__result <= 0f || !IsLocal(__instance)) return;
                var w = __instance.GetCurrentWeapon();
                if (w != null && w.m_shared.m_skillType == Skills.SkillType.Bows)
                    __result = Mathf.Min(1f, __result * (1f + V("speed.draw") + V("speed.bow")));
            }
        }

        /// <summary>
        /// Loading time is divided: 2 s with 0.25 faster becomes 1.6 s.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetWeaponLoadingTime")]
        private static class ReloadSpeed
        {
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                var me = Player.m_localPlayer;
                if (me == null || me.GetCurrentWeapon() != __instance) return;
                var faster = V("speed.draw");
                if (__instance.m_shared.m_skillType == Skills.SkillType.Crossbows) faster += V("xbow.reload");
                if (__instance.m_dropPrefab != null && __instance.m_dropPrefab.name == "GrapplingHook") faster += V("grapple.reload");
                __result /= 1f + faster;
            }
        }

        /// <summary>
        /// Runs first to scale the animator during local attacks; AttackSpeedEnd runs last and
        /// records the speed left, so the next frame can tell a new game speed from its own.
        /// </summary>
        [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
        private static class AttackSpeed
        {
            [HarmonyPriority(Priority.First)]
            private static void Postfix(CharacterAnimEvent __instance)
            {
                var me = Player.m_localPlayer;
                if (me == null || AnimChar(__instance) != me) return;
                var anim = AnimField(__instance);
                if (anim == null) return;
                var w = me.GetCurrentWeapon();
                var dual = ArtisanCompat.IsDualPick(w);
                var melee = IsRangedWeapon(w) ? 0f : V("speed.melee");
                var weapon = w != null && Talents.RaceWeapon(w, dual ? Skills.SkillType.Pickaxes : w.m_shared.m_skillType)
                    ? V("speed.weapon") : 0f;
                var bonus = melee + weapon + (dual ? V("twin.picks") : 0f);
                if (bonus <= 0f || !me.InAttack()) { speedOn = false; return; }
                var current = anim.speed;
                if (current < 0.01f) return;
                // a speed other than the one this patch left behind is a new base from the game
                if (!speedOn || !Mathf.Approximately(current, speedEnd)) speedBase = current;
                speedOn = true;
                anim.speed = speedBase * (1f + bonus);
            }
        }

        /// <summary>
        /// Records the animator speed after every other postfix so AttackSpeed can recognise its
        /// own value next frame.
        /// </summary>
        [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
        private static class AttackSpeedEnd
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(CharacterAnimEvent __instance)
            {
                if (!speedOn || Player.m_localPlayer == null || AnimChar(__instance) != Player.m_localPlayer) return;
                var anim = AnimField(__instance);
                if (anim != null && anim.speed >= 0.01f) speedEnd = anim.speed;
            }
        }

        /// <summary>
        /// Broadcasts each non-player, untamed death worth XP or a known boss to every peer for
        /// Progress.OnKill.
        /// </summary>
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class Kill
        {
            private static void Prefix(Character __instance)
            {
                try
                {
                    if (__instance is Player || __instance.IsTamed() || ZRoutedRpc.instance == null) return;
                    var bossId = __instance.IsBoss() && Progress.IsKnownBoss(__instance.m_name) ? __instance.m_name : "";
                    var xp = bossId.Length > 0 ? 0f : Progress.KillXp(__instance);
                    if (bossId.Length == 0 && xp <= 0f) return;
                    var pkg = new ZPackage();
                    pkg.Write(__instance.transform.position);
                    pkg.Write(xp);
                    pkg.Write(bossId);
                    pkg.Write(Utils.GetPrefabName(__instance.gameObject));
                    pkg.Write(__instance.m_name ?? "");
                    ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, KillRpc, pkg);
                }
                catch (Exception e) { Plugin.Log.LogError(e); }
            }
        }

        /// <summary>
        /// Grants XP for a new highest level in a skill, stored in custom data so levels lost and
        /// regained do not pay twice.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnSkillLevelup")]
        private static class SkillUp
        {
            private static void Postfix(Player __instance, Skills.SkillType skill, float level)
            {
                if (!IsLocal(__instance)) return;
                Progress.EnsureLoaded(__instance);
                var max = ParseMax(__instance);
                var reached = Mathf.FloorToInt(level);
                var key = ((int)skill).ToString(CultureInfo.InvariantCulture);
                // only a new highest level for the skill pays out
                if (max.TryGetValue(key, out var was) && reached <= was) return;
                max[key] = reached;
                __instance.m_customData[KSkillMax] = string.Join(",", max.Select(kv => kv.Key + ":" + kv.Value));
                Progress.AddXp(reached * Plugin.SkillXpFactor.Value, skill + " " + reached, false);
            }

            /// <summary>
            /// Entries that do not split into a key and an integer are skipped.
            /// </summary>
            private static Dictionary<string, int> ParseMax(Player p)
            {
                var max = new Dictionary<string, int>();
                if (p.m_customData.TryGetValue(KSkillMax, out var raw))
                    foreach (var entry in raw.Split(','))
                    {
                        var parts = entry.Split(':');
                        if (parts.Length == 2 && int.TryParse(parts[1], out var v)) max[parts[0]] = v;
                    }
                return max;
            }
        }

        /// <summary>
        /// Registers RPCs once ZNet exists; failures are logged.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class Rpc
        {
            private static void Postfix()
            {
                try
                {
                    if (ZRoutedRpc.instance != null) RegisterRpc();
                }
                catch (Exception e) { Plugin.Log.LogError(e); }
            }
        }

        /// <summary>
        /// While the talent menu is open the cursor stays free and the camera's own capture code is
        /// skipped.
        /// </summary>
        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        private static class MouseCapture
        {
            private static bool Prefix()
            {
                if (!TalentMenu.Open) return true;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                return false;
            }
        }

        /// <summary>
        /// Puts the camera distance back after each update while the menu is open.
        /// </summary>
        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        private static class KeepCameraDistance
        {
            private static void Prefix(GameCamera __instance, out float __state) => __state = CamDistance(__instance);

            private static void Postfix(GameCamera __instance, float __state)
            {
                if (TalentMenu.Open) CamDistance(__instance) = __state;
            }
        }

        /// <summary>
        /// Both input paths report no input while the menu is open.
        /// </summary>
        [HarmonyPatch(typeof(PlayerController), "TakeInput")]
        private static class ControllerInput
        {
            private static void Postfix(ref bool __result)
            {
                if (TalentMenu.Open) __result = false;
            }
        }

        [HarmonyPatch(typeof(Player), "TakeInput")]
        private static class PlayerInput
        {
            private static void Postfix(ref bool __result)
            {
                if (TalentMenu.Open) __result = false;
            }
        }

        /// <summary>
        /// Enlarges the local player's dynamite blasts and repeats each once 0.5 s later; the
        /// second flag keeps the repeat from repeating.
        /// </summary>
        [HarmonyPatch(typeof(Aoe), "Setup")]
        private static class EmberAftershock
        {
            private const string Blast = "bombdynamite_explosion";
            private static bool second;

            private static void Postfix(Aoe __instance, Character owner, Vector3 velocity, float hitNoise, HitData hitData,
                ItemDrop.ItemData item, ItemDrop.ItemData ammo)
            {
                if (!IsLocal(owner) || Utils.GetPrefabName(__instance.gameObject) != Blast) return;
                var grow = V("bomb.radius");
                if (grow <= 0f) return;
                __instance.m_radius *= 1f + grow;
                __instance.transform.localScale *= 1f + grow;
                if (second) return;
                // The hit data is cloned so the delayed blast does not share it with the first.
                Plugin.I.StartCoroutine(Again(__instance.transform.position, __instance.transform.rotation, owner, velocity,
                    hitNoise, hitData?.Clone(), item, ammo));
            }

            // a second blast half a second later, which does not itself repeat
            private static IEnumerator Again(Vector3 at, Quaternion rot, Character owner, Vector3 velocity, float hitNoise,
                HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
            {
                yield return new WaitForSeconds(0.5f);
                if (owner == null || ZNetScene.instance == null) yield break;
                var prefab = ZNetScene.instance.GetPrefab(Blast);
                if (prefab == null) yield break;
                var aoe = UnityEngine.Object.Instantiate(prefab, at, rot).GetComponentInChildren<Aoe>();
                if (aoe == null) yield break;
                second = true;
                try { aoe.Setup(owner, velocity, hitNoise, hitData, item, ammo); }
                finally { second = false; }
            }
        }

        /// <summary>
        /// Crafted weapons and tool-master items gain max durability; both bonuses multiply.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetMaxDurability), new Type[] { typeof(int) })]
        private static class EdgeSmith
        {
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                var wep = V("dur.craftedWeapon");
                if (wep > 0f && IsWeaponItem(__instance) && MadeByMe(__instance)) __result *= 1f + wep;
                var tm = V("dur.toolMax");
                if (tm > 0f && IsToolMasterItem(__instance)) __result *= 1f + tm;
            }
        }

        /// <summary>
        /// Armour the player crafted gains flat armour per quality: 2 at quality 3 adds 6.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetArmor), new Type[] { typeof(int), typeof(float) })]
        private static class PlateSmith
        {
            private static void Postfix(ItemDrop.ItemData __instance, int quality, ref float __result)
            {
                var flat = V("armor.plate");
                if (flat > 0f && __result > 0f && IsArmorItem(__instance) && MadeByMe(__instance)) __result += flat * Mathf.Max(1, quality);
            }
        }

        /// <summary>
        /// Cuts upgrade material amounts by weapon or armour talent: 10 with a 0.3 cut needs 7,
        /// never below 1.
        /// </summary>
        [HarmonyPatch(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount))]
        private static class UpgradeMaterials
        {
            private static void Postfix(Piece.Requirement __instance, int qualityLevel, ref int __result)
            {
                if (qualityLevel <= 1 || __result <= 1 || __instance.m_upgraderResource || !Progress.Loaded) return;
                if (V("upgrade.weapon") + V("upgrade.armor") <= 0f) return;
                MapRecipes();
                if (!reqRecipe.TryGetValue(__instance, out var recipe)) return;
                var cut = UpgradeCut(recipe);
                if (cut > 0f) __result = Mathf.Max(1, Mathf.RoundToInt(__result * (1f - cut)));
            }
        }

        /// <summary>
        /// After crafting at a non-upgrader station, may refund everything for a first upgrade or
        /// one random material with Thrifty Smith.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
        private static class SmithRefund
        {
            private static void Postfix(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int multiplier)
            {
                if (__instance != Player.m_localPlayer || requirements == null || !Progress.Loaded) return;
                var at = __instance.GetCurrentCraftingStation();
                if (at != null && at.m_upgrader) return;
                var back = new List<KeyValuePair<Piece.Requirement, int>>();
                foreach (var r in requirements)
                {
                    if (r?.m_resItem == null || r.m_upgraderResource) continue;
                    var n = r.GetAmount(qualityLevel) * Mathf.Max(1, multiplier);
                    if (n > 0) back.Add(new KeyValuePair<Piece.Requirement, int>(r, n));
                }
                if (back.Count == 0) return;
                var inv = __instance.GetInventory();
                MapRecipes();
                reqsRecipe.TryGetValue(requirements, out var recipe);
                var result = recipe?.m_item?.m_itemData;

                // a chance that the first quality upgrade costs nothing
                if (qualityLevel == 2 && result != null)
                {
                    // The free first upgrade has a fixed 25% chance with the matching Master
                    // talent.
                    var branch = IsWeaponItem(result) && Has("cap.masterWeapon") ? "Master Weaponsmith"
                               : IsArmorItem(result) && Has("cap.masterArmor") ? "Master Armorer" : null;
                    if (branch != null && UnityEngine.Random.value < 0.25f)
                    {
                        foreach (var kv in back) inv.AddItem(kv.Key.m_resItem.gameObject, kv.Value);
                        __instance.Message(MessageHud.MessageType.TopLeft, $"{branch}: this first upgrade cost no materials");
                        return;
                    }
                }
                var thrifty = V("craft.thrifty");
                if (thrifty > 0f && UnityEngine.Random.value < thrifty)
                {
                    var kv = back[UnityEngine.Random.Range(0, back.Count)];
                    if (inv.AddItem(kv.Key.m_resItem.gameObject, 1))
                        __instance.Message(MessageHud.MessageType.TopLeft, $"Thrifty Smith: kept 1 {Localization.instance.Localize(kv.Key.m_resItem.m_itemData.m_shared.m_name)}");
                }
            }
        }

        /// <summary>
        /// Cuts damage to the player's own tames near one of their beds, capped at 50%.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class AnimalFriend
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                if (hit == null || !Progress.Loaded || IsLocal(__instance)) return;
                var cut = Mathf.Clamp(V("tame.homeProtect"), 0f, 0.5f);
                if (cut <= 0f || !OwnedTame(__instance) || !NearOwnBed(__instance.transform.position)) return;
                hit.m_damage.Modify(1f - cut);
            }
        }

        /// <summary>
        /// Shortens pregnancy and raises its chance for tames kept near the player or their bed,
        /// capped at a 0.6 bonus.
        /// </summary>
        [HarmonyPatch(typeof(Procreation), "Procreate")]
        private static class BreederPatch
        {
            /// <summary>
            /// One-time bases per instance: Procreate reruns, so reading back an already
            /// shortened value would compound each time.
            /// </summary>
            private static void Prefix(Procreation __instance)
            {
                if (__instance == null || !Progress.Loaded) return;
                var baseD = breedBase.GetValue(__instance,
                    pr => new[] { pr.m_pregnancyDuration, pr.m_pregnancyChance });

                var bonus = 0f;
                var me = Player.m_localPlayer;
                var ch = __instance.GetComponent<Character>();
                // a pack or pen kept at home counts, not just the one you happen to be standing at
                if (me != null && ch != null && OwnedTame(ch) &&
                    (Vector3.Distance(ch.transform.position, me.transform.position) <= TameRange || NearOwnBed(ch.transform.position)))
                {
                    bonus = V("tame.breed");
                    if (Utils.GetPrefabName(ch.gameObject.name) == "Hen") bonus += V("farm.eggs");
                }
                bonus = Mathf.Clamp(bonus, 0f, 0.6f);
                __instance.m_pregnancyDuration = baseD[0] * (1f - bonus);
                // Chance is divided by the same factor, capped at 1: 0.5 with bonus 0.2 becomes
                // 0.625.
                __instance.m_pregnancyChance = Mathf.Min(1f, baseD[1] / (1f - bonus));
            }
        }

        /// <summary>
        /// For the owner's cooking stations with Watchful Cook, burnt food is put back as cooked,
        /// and new cook times are capped at 1.9× the recipe time.
        /// </summary>
        [HarmonyPatch(typeof(CookingStation), "SetSlot")]
        private static class WatchfulCook
        {
            private static void Prefix(CookingStation __instance, object[] __args)
            {
                if (__instance == null || __args == null || __args.Length < 4 || !Progress.Loaded) return;
                if (!Has("cook.noBurn")) return;
                var me = Player.m_localPlayer;
                var piece = __instance.GetComponent<Piece>();
                if (me == null || piece == null || piece.GetCreator() != me.GetPlayerID()) return;
                var incoming = __args[1] as string;
                if (string.IsNullOrEmpty(incoming)) return;

                // burnt: put back the cooked item instead
                if (__instance.m_overCookedItem != null && incoming == __instance.m_overCookedItem.gameObject.name)
                {
                    if (cookGetSlot == null || cookStatus == null) return;
                    // GetSlot fills its out parameters into this array; index 1 is the raw item in
                    // the slot.
                    var args = new object[] { __args[0], null, 0f, null, false };
                    cookGetSlot.Invoke(__instance, args);
                    var raw = args[1] as string;
                    if (string.IsNullOrEmpty(raw) || raw == incoming) return;
                    var conv = cookConversion?.Invoke(__instance, new object[] { raw });
                    if (conv == null) return;
                    var t = Traverse.Create(conv).Field("m_cookTime").GetValue<float>();
                    var to = Traverse.Create(conv).Field("m_to").GetValue<ItemDrop>();
                    if (t <= 0f || to == null) return;
                    __args[1] = to.gameObject.name;
                    __args[2] = t * 1.9f;
                    __args[3] = Enum.ToObject(cookStatus, 1); // Status.Cooked
                    return;
                }

                var total = CookTime(__instance, incoming);
                if (total <= 0f) return;
                // A longer time given by the game is pulled down to 1.9× the cook time.
                if (__args[2] is float vanilla && vanilla > total * 1.9f) __args[2] = total * 1.9f;
            }
        }

        /// <summary>
        /// Runs parry and spear-guard talents after a successful block, using the block timer read
        /// before the block.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        private static class WildGuard
        {
            private static readonly AccessTools.FieldRef<Humanoid, float> Timer =
                AccessTools.FieldRefAccess<Humanoid, float>("m_blockTimer");

            // reads the block timer before the block resets it
            private static void Prefix(Humanoid __instance, out float __state)
            {
                __state = -1f;
                if (!IsLocal(__instance) || !Progress.Loaded) return;
                if (!Has("cap.counterThrust") && !Has("cap.moonward") && !Has("cap.thornGuard")) return;
                __state = Timer(__instance);
            }

            private static void Postfix(Humanoid __instance, HitData hit, bool __result, float __state)
            {
                if (__state < 0f || !__result || hit == null) return;
                var me = (Player)__instance;
                var bl = CurrentBlocker(me);
                if (bl == null) return;
                var t = Time.time;
                // shares the buckler's own extended window
                var bucklerParry = (bl.m_shared.m_name ?? "").IndexOf("buckler", StringComparison.OrdinalIgnoreCase) >= 0;
                // A parry is a block with a timed-block bonus inside 0.25 s, plus the buckler's
                // widening.
                if (bl.m_shared.m_timedBlockBonus > 1f && __state >= 0f && __state < 0.25f + (bucklerParry ? V("parry.window") : 0f))
                {
                    if (Has("cap.counterThrust")) counterUntil = t + 3f;
                    if (Has("cap.moonward")) me.Heal(me.GetMaxHealth() * 0.05f, true);
                }
                var attacker = hit.GetAttacker();
                // Thorn Guard strikes back once a second with splashing set, so its own hit is not
                // boosted.
                if (SpearGuard(bl) && Has("cap.thornGuard") && t >= thornReady && attacker != null
                    && !attacker.IsPlayer() && !attacker.IsDead())
                {
                    thornReady = t + 1f;
                    var thorn = new HitData();
                    thorn.m_damage.m_pierce = V("cap.thornGuard");
                    thorn.m_point = attacker.GetCenterPoint();
                    thorn.m_dir = (attacker.transform.position - me.transform.position).normalized;
                    thorn.SetAttacker(me);
                    var prev = splashing;
                    splashing = true;
                    try { attacker.Damage(thorn); } finally { splashing = prev; }
                }
            }
        }

        /// <summary>
        /// Hold the Line blocks stagger damage and the stagger itself.
        /// </summary>
        [HarmonyPatch(typeof(Character), "AddStaggerDamage")]
        private static class HoldTheLineStagger
        {
            private static bool Prefix(Character __instance, ref bool __result)
            {
                if (!HoldingTheLine(__instance)) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Character), "Stagger")]
        private static class HoldTheLineBreak
        {
            private static bool Prefix(Character __instance) => !HoldingTheLine(__instance);
        }

        /// <summary>
        /// Speeds up the local player's thrown spears for one burst and restores the attack's
        /// velocities after; (-1, -1) marks that nothing was changed.
        /// </summary>
        [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
        private static class LongThrow
        {
            /// <summary>Scales a thrown spear's launch speed for the duration of the call.</summary>
            private static void Prefix(Attack __instance, out Vector2 __state)
            {
                __state = new Vector2(-1f, -1f);
                if (!Progress.Loaded || __instance.m_attackType != Attack.AttackType.Projectile) return;
                var p = AttackChar(__instance) as Player;
                var w = AttackWeapon(__instance);
                var boost = V("throw.speed");
                if (!IsLocal(p) || boost <= 0f || w == null || w.m_shared.m_skillType != Skills.SkillType.Spears) return;
                __state = new Vector2(__instance.m_projectileVel, __instance.m_projectileVelMin);
                __instance.m_projectileVel *= 1f + boost;
                __instance.m_projectileVelMin *= 1f + boost;
            }

            private static void Restore(Attack a, Vector2 s)
            {
                if (a == null || s.x < 0f) return;
                a.m_projectileVel = s.x;
                a.m_projectileVelMin = s.y;
            }

            private static void Postfix(Attack __instance, Vector2 __state) => Restore(__instance, __state);

            /// <summary>Restores the scaled velocities even when the attack throws.</summary>
            private static System.Exception Finalizer(System.Exception __exception, Attack __instance, Vector2 __state)
            {
                Restore(__instance, __state);
                return __exception;
            }
        }
    }
}
