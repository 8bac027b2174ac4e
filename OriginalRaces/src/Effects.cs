/*
 * Gives each player a race, stored in the player's custom data, along with a permanent passive
 * status effect and a race power that has a cooldown. Register builds every status effect asset
 * once. Tick then runs per player to keep the passive, the recharging and ready markers, Glacier
 * Skin's melt, called beasts and the look rule in step. TryUsePower checks the race and the
 * remaining wait, runs the per-power switch in DoPower, and stores the next ready time only when
 * the power took effect. Cinder Burst's burn and area fire run as coroutines on the plugin object.
 * Beastcall state lives on creature ZDOs as millisecond expiry times, which ExpireBeasts reads on
 * the owning client.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace OriginalRaces
{
    internal static partial class Effects
    {
        /// <summary>
        /// The custom data key holding the race id. SetRace writes it and GetRace reads it back.
        /// </summary>
        internal const string RaceKey = "RotR.Race";
        /// <summary>
        /// Holds seconds on the clock of Now(). It is written with the invariant culture, so the
        /// parse in ReadyAt does not depend on the machine's locale.
        /// </summary>
        private const string ReadyKey = "RotR.PowerReadyAt";   // global timestamp
        /// <summary>
        /// A ZDO key on a called creature that holds the end of its Beastcall in milliseconds of
        /// Now(). Zero or missing means the creature is not called; Cinder Burst spares any
        /// creature where it is positive.
        /// </summary>
        private const string BeastKey = "RotR.BeastcallUntil";

        // ---- framework ----

        private static readonly Dictionary<string, SE_Stats> passives = new Dictionary<string, SE_Stats>();

        // The status effect's elapsed time, via reflection.
        private static readonly FieldInfo SeTime = AccessTools.Field(typeof(StatusEffect), "m_time");

        /// <summary>
        /// The power effects below are built once in Register and reused for every cast. DoPower
        /// rewrites their duration and strength fields before each add, so an add always uses the
        /// values written just before it.
        /// </summary>
        private static SE_Stats glacier;
        private static SE_Stats bogveil;
        private static SE_Stats recharge;
        private static SE_Stats ready;
        private static SE_Stats hearthsong;
        private static SE_Stats hearthLook;   // a second Hearthsong look, sharing its icon and effects
        /// <summary>
        /// The default length of the Rune-sight glow. CinderBurn also divides by it to split each
        /// burn into its ten one-second ticks.
        /// </summary>
        internal const float RuneSightMistSeconds = 10f;
        private static SE_Stats deepDelve;
        private static SE_Stats cinderGlow;
        private static SE_Stats runeGlow;
        private static SE_Stats beastGlow;
        /// <summary>
        /// A ZDO key on an already tamed creature strengthened by Beastcall. Like BeastKey, it
        /// holds the boost's end in milliseconds.
        /// </summary>
        private const string BoostKey = "RotR.BeastBoostUntil";
        private const string BeastRegenKey = "RotR.BeastRegen";   // heal per tick while called or boosted (talent)
        private const string BeastBaseHpKey = "RotR.BeastBaseHp"; // original max HP, restored when calling ends
        /// <summary>
        /// Counts Tick calls so the look rule runs on every fifth one. The field is static, so a
        /// single count is shared by all players passed to Tick.
        /// </summary>
        private static int lookTick;
        /// <summary>
        /// Name fragments matched against lowercase prefab names. A creature's tier is its index
        /// here plus one, so wolf is tier 1 and moose is tier 5.
        /// </summary>
        private static readonly string[] KinshipTiers =
        {
            "wolf", "bjorn", "lox", "seekerbrute", "moose"
        };
        /// <summary>
        /// Read each time it is used: the talents plugin joins the plugin list after this one loads.
        /// </summary>
        private static bool TalentsInstalled
        {
            get { return BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("telverel.talents"); }
        }
        /// <summary>
        /// Gives false until Register has built the glow. After that it is true while the player
        /// carries the Rune-sight glow.
        /// </summary>
        internal static bool RuneSightActive(Player p)
        {
            return runeGlow != null && p.GetSEMan().HaveStatusEffect(runeGlow.NameHash());
        }

        // The race stored on the player, or null.
        internal static RaceDef GetRace(Player p)
        {
            // A missing player or missing custom data counts as having no race.
            if (p == null || p.m_customData == null)
            {
                return null;
            }
            if (!p.m_customData.TryGetValue(RaceKey, out string id))
            {
                return null;
            }
            return Races.Get(id);
        }

        /// <summary>
        /// Runs the test only when the player has a race, so a player without one always gives
        /// false.
        /// </summary>
        internal static bool Is(Player p, Func<RaceDef, bool> test)
        {
            RaceDef r = GetRace(p);
            return r != null && test(r);
        }

        internal static void SetRace(Player p, RaceDef r)
        {
            // A null race clears the stored id. GetRace then returns null, and the next Tick
            // removes the passive.
            if (r == null)
            {
                p.m_customData.Remove(RaceKey);
            }
            else
            {
                p.m_customData[RaceKey] = r.Id;
            }
            // The Dwegir feather state is refreshed after every change, including when the race is
            // cleared.
            Dwegir.RefreshFeathers(p);
        }

        /// <summary>
        /// Builds a bare SE_Stats with the "RotR_" object name prefix. Its icon is the portrait for
        /// the given key; power effects usually replace it right after.
        /// </summary>
        private static SE_Stats NewSE(string id, string name, string tooltip, string icon)
        {
            SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = "RotR_" + id;
            se.m_name = name;
            se.m_tooltip = tooltip;
            se.m_icon = Portraits.Icon(icon);
            return se;
        }

        /// <summary>
        /// Hands the effect to Jotunn's ItemManager so it is registered with the game's object
        /// database, with reference fixing turned off.
        /// </summary>
        private static void Add(StatusEffect se)
        {
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
        }

        /// <summary>
        /// Must run before Tick or TryUsePower, because both read glacier, recharge, ready and the
        /// other fields set here directly.
        /// </summary>
        internal static void Register()
        {
            // One permanent passive per race, keyed by race id. Tick adds only the one matching
            // the player's current race.
            foreach (RaceDef r in Races.All)
            {
                SE_Stats se = NewSE(r.Id, r.Name, "", r.Id);
                FillPassive(se, r);
                passives[r.Id] = se;
                Add(se);
            }

            // Glacier Skin: resistant to blunt, slash and pierce, 5% slower.
            glacier = NewSE("GlacierSkin", "Glacier Skin", "Ice hardens over your skin.", "frostborn");
            // A negative speed modifier, so -0.05 means five percent slower.
            glacier.m_speedModifier = -0.05f;
            glacier.m_mods = new List<HitData.DamageModPair>
            {
                new HitData.DamageModPair { m_type = HitData.DamageType.Slash, m_modifier = HitData.DamageModifier.Resistant },
                new HitData.DamageModPair { m_type = HitData.DamageType.Pierce, m_modifier = HitData.DamageModifier.Resistant },
                new HitData.DamageModPair { m_type = HitData.DamageType.Blunt, m_modifier = HitData.DamageModifier.Resistant },
            };
            // Prefers the game's own sprite and falls back to the power icon when that sprite is
            // not found. The other power effects below follow the same pattern.
            glacier.m_icon = Portraits.IconSprite("Fx_FrostSkin") ?? Portraits.PowerIcon(PowerKind.GlacierSkin);
            Add(glacier);

            // Bogveil: -80% noise and -70% stealth visibility.
            bogveil = NewSE("Bogveil", "Bogveil", "Marsh-mist clings to you.", "mirewalkers");
            // These are defaults. Each Bogveil cast in DoPower overwrites the stealth and speed
            // values, while the noise value stays as set here.
            bogveil.m_noiseModifier = -0.8f;
            bogveil.m_stealthModifier = -0.7f;
            bogveil.m_icon = Portraits.IconSprite("Fx_Noise") ?? Portraits.PowerIcon(PowerKind.Bogveil);
            Add(bogveil);

            // Hearthsong: healing over time, one tick per second.
            hearthsong = NewSE("Hearthsong", "Hearthsong", "A warm song mends your wounds.", "hearthfolk");
            // Five one-second heal ticks by default. For example, at 3 health per second the line
            // below gives 3 × 5 = 15 health spread over those five ticks.
            hearthsong.m_ttl = 5f;
            hearthsong.m_healthOverTimeDuration = 5f;
            hearthsong.m_healthOverTimeInterval = 1f;
            // What the others in range get on their own clients, where no cast sets the amount.
            hearthsong.m_healthOverTime = Plugin.HearthsongHps.Value * hearthsong.m_healthOverTimeDuration;
            hearthsong.m_icon = Portraits.IconSprite("Fx_HealingReceived") ?? Portraits.PowerIcon(PowerKind.Hearthsong);
            Add(hearthsong);

            // A separate effect that copies Hearthsong's name, length and icon but sets no healing
            // fields. PowerGlow treats it the same as Hearthsong.
            hearthLook = NewSE("HearthsongLook", "Hearthsong", "A warm song mends your wounds.", "hearthfolk");
            hearthLook.m_ttl = hearthsong.m_ttl;
            hearthLook.m_icon = hearthsong.m_icon;
            Add(hearthLook);

            // Deep Delve: more pickaxe damage and carry weight.
            deepDelve = NewSE("DeepDelve", "Deep Delve", "The stone gives way to you.", "dwegir");
            // The pickaxe skill is the attack skill that DoPower's damage modifier applies to.
            deepDelve.m_modifyAttackSkill = Skills.SkillType.Pickaxes;
            deepDelve.m_icon = Portraits.IconSprite("Fx_MiningPower") ?? Portraits.PowerIcon(PowerKind.DeepDelve);
            Add(deepDelve);

            // Recharging marker.
            recharge = NewSE("Recharge", "Race power recharging",
                "Your race power can be used again when this runs out.", "frostborn");
            // Marked as a cooldown icon. ShowRecharge replaces the 60-second length with the
            // actual remaining wait each time it shows the marker.
            recharge.m_cooldownIcon = true;
            recharge.m_ttl = 60f;
            Add(recharge);

            // Cinder Burst's after-glow: unarmed hits deal fire.
            cinderGlow = NewSE("CinderGlow", "Fire fists", "Embers cling to you: your unarmed hits deal fire damage.", "ashkin");
            // A fixed 30-second after-glow. CinderFists reports true for as long as it lasts.
            cinderGlow.m_ttl = 30f;
            cinderGlow.m_icon = Portraits.IconSprite("Fx_FireAdd") ?? Portraits.PowerIcon(PowerKind.CinderBurst);
            Add(cinderGlow);

            // Rune-sight's mist-parting glow.
            runeGlow = NewSE("RuneGlow", "Rune-sight", "Mist parts around you as the runes burn.", "runeblood");
            // DoPower adds the Rune-sight mist talent to this length on each cast.
            runeGlow.m_ttl = RuneSightMistSeconds;
            runeGlow.m_icon = Portraits.IconSprite("Fx_Overflow") ?? Portraits.PowerIcon(PowerKind.RuneSight);
            Add(runeGlow);

            beastGlow = NewSE("BeastGlow", "Beastcall", "The wild answers you.", "wildwood");
            // DoPower sets this to the time left until the called beasts' shared expiry.
            beastGlow.m_ttl = 60f;
            beastGlow.m_icon = Portraits.IconSprite("Fx_PackInstinct") ?? Portraits.PowerIcon(PowerKind.Beastcall);
            Add(beastGlow);

            // Shown while the race power is ready; removed once it is used.
            ready = NewSE("PowerReady", "Race power ready", "Your race power is ready.", "frostborn");
            ready.m_ttl = 0f;   // permanent while present
            Add(ready);

            // Berserkir's Rage and Frenzy.
            Add(Berserkir.BuildRage());
            Add(Berserkir.BuildFrenzy());
            Homeland.Register();
        }

        /// <summary>
        /// Fills a race's passive from the current config. Tick calls this again right before each
        /// add, so config changes appear the next time the passive is applied.
        /// </summary>
        private static void FillPassive(SE_Stats se, RaceDef r)
        {
            // bonus lines not already covered by the status effect's own display
            IEnumerable<string> otherBonuses = Plugin.BonusLines(r).Where(l =>
                !l.EndsWith(" resistance") && !l.Contains(" regen") && !l.Contains("% jump") &&
                !(r.Skill1 != Skills.SkillType.None && l == "+" + Plugin.SkillBonus.Value + " " + Races.SkillName(r.Skill1)) &&
                !(r.Skill2 != Skills.SkillType.None && l == "+" + Plugin.SkillBonus.Value + " " + Races.SkillName(r.Skill2)));
            // The tooltip is the tagline, then a power line, then the bonus lines left after
            // filtering. A race without a cooldown gets the adrenaline line instead of a key. For
            // example, with a skill bonus of 10 and Swords as Skill1, "+10 Swords" is dropped from
            // the list.
            se.m_tooltip = r.Tagline + "\n" +
                           (r.Cooldown > 0f
                               ? "Power (" + Plugin.PowerKey.Value + "): " + r.PowerName
                               : r.PowerName + " comes with full adrenaline.") + "\n" +
                           string.Join("\n", otherBonuses);
            se.m_ttl = 0f;
            // Only a race with a Resist type gets a Resistant pair, and only that one pair. Every
            // other race gets an empty list.
            se.m_mods = r.Resist.HasValue
                ? new List<HitData.DamageModPair>
                {
                    new HitData.DamageModPair { m_type = r.Resist.Value, m_modifier = HitData.DamageModifier.Resistant }
                }
                : new List<HitData.DamageModPair>();

            // The race's own regen value only decides whether the bonus applies; its size comes
            // from config. For example, HealthRegen 1.1 with 20 percent configured gives 1.2,
            // while any value up to 1 gives 1.0.
            se.m_healthRegenMultiplier = r.HealthRegen > 1f ? 1f + Plugin.HealthRegenPercent.Value / 100f : 1f;
            se.m_staminaRegenMultiplier = r.StaminaRegen > 1f ? 1f + Plugin.StaminaRegenPercent.Value / 100f : 1f;
            // Agile races get the jump bonus as the y component, so 10 percent becomes (0, 0.1,
            // 0). Fall damage becomes a negative fraction, so 50 percent becomes -0.5.
            se.m_jumpModifier = r.Agile ? new Vector3(0f, Plugin.JumpPercent.Value / 100f, 0f) : Vector3.zero;
            se.m_fallDamageModifier = r.Agile ? -Plugin.FallDamagePercent.Value / 100f : 0f;
            // The tool stamina cut is stored the same way as a negative fraction, for example 25
            // percent becoming -0.25.
            se.m_homeItemStaminaUseModifier = r.ToolStamina ? -Plugin.ToolStaminaPercent.Value / 100f : 0f;

            // Both skill slots get the same configured bonus, and a slot of None gets 0. Skill3
            // and Skill4 are not modified by this effect, though SkillReport still lists them.
            se.m_skillLevel = r.Skill1;
            se.m_skillLevelModifier = r.Skill1 != Skills.SkillType.None ? Plugin.SkillBonus.Value : 0f;
            se.m_skillLevel2 = r.Skill2;
            se.m_skillLevelModifier2 = r.Skill2 != Skills.SkillType.None ? Plugin.SkillBonus.Value : 0f;
        }

        // Cinder's after-glow: unarmed hits deal fire.
        internal static bool CinderFists(Player p)
        {
            // False for a null player or before Register has built the glow.
            return p != null && cinderGlow != null && p.GetSEMan().HaveStatusEffect(cinderGlow.NameHash());
        }

        // The hand aura for whichever power effect is active, cinder first;
        // none when there is none.
        internal static HandGlow.Kind PowerGlow(SEMan s)
        { bool Has(SE_Stats se) { return se != null && s.HaveStatusEffect(se.NameHash()); }
          // The checks run in this order and the first match wins. A player under both Cinder and
          // Glacier therefore shows the Cinder hand.
          if (Has(cinderGlow)) return HandGlow.Kind.Cinder;
          if (Has(glacier)) return HandGlow.Kind.Glacier;
          if (Has(runeGlow)) return HandGlow.Kind.Rune;
          if (Has(beastGlow)) return HandGlow.Kind.Beast;
          if (Has(bogveil)) return HandGlow.Kind.Bogveil;
          if (Has(hearthsong) || Has(hearthLook)) return HandGlow.Kind.Hearth;
          if (Has(deepDelve)) return HandGlow.Kind.Delve;
          return HandGlow.Kind.None; }

        // Borrows the game's "Frost" effect for Glacier Skin, once, and tints copies of it
        // ember for Cinder, violet for Rune-sight and earth for Beastcall.
        private static bool auraLooks = false;
        /// <summary>
        /// Called from Tick and before casts. Until ObjectDB has a Frost effect with at least one
        /// prefab, it returns without setting the flag, so it tries again on the next call.
        /// </summary>
        private static void EnsureAuraLooks()
        {
            if (auraLooks || ObjectDB.instance == null) return;
            StatusEffect frost = ObjectDB.instance.GetStatusEffect("Frost".GetStableHashCode());
            if ((object)frost == null || (frost.m_startEffects?.m_effectPrefabs?.Length ?? 0) == 0)
                return;                      // no frost effect to copy yet
            // Once copying starts, the flag is set even if something threw, so a failure is logged
            // and not retried. When AuraFx.Tinted returns null, that power gets an empty
            // EffectList.
            try
            {
                // Glacier takes the frost EffectList object itself; the other three take tinted
                // results.
                glacier.m_startEffects = frost.m_startEffects;
                cinderGlow.m_startEffects = AuraFx.Tinted(frost.m_startEffects,
                    new Color(1f, 0.42f, 0.10f), "cinder") ?? new EffectList();
                runeGlow.m_startEffects = AuraFx.Tinted(frost.m_startEffects,
                    new Color(1f, 0.40f, 0.85f), "rune") ?? new EffectList();
                beastGlow.m_startEffects = AuraFx.Tinted(frost.m_startEffects,
                    new Color(0.55f, 0.36f, 0.16f), "earth") ?? new EffectList();
            }
            catch (Exception e) { Plugin.Log.LogWarning("Power looks: " + e.Message); }
            auraLooks = true;
        }

        // Periodic upkeep for the player: passives, power status, called beasts and looks.
        internal static void Tick(Player p)
        {
            // The race is read after PendingRace.Tick, so anything that call stores under RaceKey
            // is seen in this same tick.
            EnsureAuraLooks();
            PendingRace.Tick(p);
            SEMan seman = p.GetSEMan();
            RaceDef race = GetRace(p);

            foreach (KeyValuePair<string, SE_Stats> kv in passives)
            {
                // Each passive that does not match the current race is removed, so changing or
                // clearing the race swaps the effect within one tick. A dead player gets no new
                // passive until alive again.
                bool shouldHave = race != null && kv.Key == race.Id;
                bool has = seman.HaveStatusEffect(kv.Value.NameHash());
                if (shouldHave && !has && !p.IsDead())
                {
                    // Refilled just before it is added so the add uses the current config values.
                    FillPassive(kv.Value, race);
                    seman.AddStatusEffect(kv.Value);
                    Plugin.Log.LogInfo("Race effect active on " + p.GetPlayerName() + ": " + race.Name +
                                       " [" + string.Join(", ", Plugin.BonusLines(race)) + "]" + SkillReport(p, race));
                }
                else if (!shouldHave && has)
                {
                    seman.RemoveStatusEffect(kv.Value.NameHash(), true);
                }
            }

            // Hearthsong's visual effect, once the prefabs are loaded.
            EnsureHearthVfx();

            Dwegir.Tick(p);

            // Any exception is discarded so the rest of the upkeep still runs.
            try { ArmorClasses.Validate(); } catch { }

            Homeland.Tick(p, race);

            // Beast expiry and the weather update run before the race check, so they keep going
            // even for a player with no race.
            ExpireBeasts();
            GlacierWeather.Tick(seman.HaveStatusEffect(glacier.NameHash()));

            if (race == null)
            {
                return;
            }

            Respec.Played(p);

            // the power, recharging or ready
            double wait = ReadyAt(p, race) - Now();
            // When more than a second is left and no marker is showing, the marker is shown again
            // with the time that remains. For example, a ready time 90 s ahead restarts the marker
            // at 90 s.
            if (wait > 1d && !seman.HaveStatusEffect(recharge.NameHash()))
            {
                ShowRecharge(p, race, (float)wait);
            }
            // The ready status shows only for races with a cooldown, once at most one second is
            // left and the recharge marker has ended. A race with a zero cooldown never shows it.
            ShowReady(p, race, race.Cooldown > 0f && wait <= 1d && !seman.HaveStatusEffect(recharge.NameHash()));

            // Glacier Skin melts faster while burning or near heat or fire.
            StatusEffect glacierEffect = seman.GetStatusEffect(glacier.NameHash());
            if (glacierEffect != null
                && (seman.HaveStatusEffect("Burning".GetStableHashCode())
                    || EffectArea.IsPointInsideArea(p.transform.position, EffectArea.Type.Heat, 3f) != null
                    || EffectArea.IsPointInsideArea(p.transform.position, EffectArea.Type.Fire, 3f) != null))
            {
                // Each tick adds 2 s to the effect's elapsed time on top of normal time. If Tick
                // ran once per second, a 60 s skin would last about 20 s in the heat.
                SeTime.SetValue(glacierEffect, (float)SeTime.GetValue(glacierEffect) + 2f);
            }

            // the race's look rule, every fifth tick
            lookTick++;
            if (lookTick >= 5)
            {
                lookTick = 0;
                // A message is logged only when EnforceLook reports that it changed something.
                if (Looks.EnforceLook(p, race, null))
                {
                    Plugin.Log.LogInfo(race.Name + " look rule applied to " + p.GetPlayerName() + ".");
                }
            }
        }

        // The race's skill levels before and after the status effects, as a log line.
        private static string SkillReport(Player p, RaceDef r)
        {
            // Each line shows the learned level as before and passes it through the status effect
            // modifiers as after; a skill not yet learned counts as 0. For example, learned Swords
            // 20 with a +10 bonus gives " | Swords 20 -> 30".
            string report = "";
            foreach (Skills.SkillType t in new[] { r.Skill1, r.Skill2, r.Skill3, r.Skill4 })
            {
                if (t == Skills.SkillType.None) continue;
                // The learned level: GetSkillLevel already holds the status effects' changes.
                float before = p.GetSkills().GetSkillList().Find(k => k.m_info.m_skill == t)?.m_level ?? 0f;
                float after = before;
                p.GetSEMan().ModifySkillLevel(t, ref after);
                report += " | " + Races.SkillName(t) + " " + before.ToString("0") + " -> " + after.ToString("0");
            }
            return report;
        }

        // Hearthsong's start effect: the first of these prefabs that exists.
        private static bool hearthVfx = false;
        /// <summary>
        /// The flag is set before the search, so the lookup runs only once after ZNetScene exists.
        /// If none of the candidates exists, the start effects stay unchanged and the search is not
        /// repeated.
        /// </summary>
        private static void EnsureHearthVfx()
        {
            if (hearthVfx || ZNetScene.instance == null)
            {
                return;
            }
            hearthVfx = true;
            // The candidates are checked in order and the first prefab found is used, attached to
            // the character.
            foreach (string candidate in new[] { "vfx_Potion_health_medium", "vfx_Potion_health_minor", "vfx_HealthUpgrade" })
            {
                if (ZNetScene.instance.GetPrefab(candidate) == null)
                {
                    continue;
                }
                hearthsong.m_startEffects = new EffectList
                {
                    m_effectPrefabs = new[]
                    {
                        new EffectList.EffectData { m_prefab = ZNetScene.instance.GetPrefab(candidate), m_enabled = true, m_attach = true }
                    }
                };
                // The look effect shares the same list object, so both show the same start effect.
                hearthLook.m_startEffects = hearthsong.m_startEffects;
                Plugin.Log.LogInfo("Hearthsong effect: " + candidate);
                return;
            }
        }

        // No power key while dead, typing or in a menu.
        internal static bool CanTakeKey(Player p)
        {
            // Intro and teleporting also block the key, alongside death.
            if (p.IsDead() || p.InIntro() || p.IsTeleporting())
            {
                return false;
            }
            if (Chat.instance != null && Chat.instance.HasFocus())
            {
                return false;
            }
            if (Console.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible()
                || Minimap.IsOpen() || TextInput.IsVisible())
            {
                return false;
            }
            if (StoreGui.IsVisible() || (TextViewer.instance != null && TextViewer.instance.IsVisible()))
            {
                return false;
            }
            // This check applies only when the key is bound to G. GetComponentInParent also finds
            // a creature when the hovered collider belongs to one of its children.
            if (Plugin.PowerKey.Value.MainKey == KeyCode.G)
            {
                GameObject hover = p.GetHoverObject();
                if (hover != null && hover.GetComponentInParent<Character>() != null)
                {
                    return false;   // the key is meant for the creature under the cursor
                }
            }
            return true;
        }

        internal static double Now()
        {
            // Uses the network's world time when ZNet exists and Unity's time since start
            // otherwise. The ready timestamps and the Beastcall expiries all use this clock.
            return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        }

        // When the power is ready again; a timestamp further out than one cooldown is stale and ignored.
        private static double ReadyAt(Player p, RaceDef r)
        {
            // A missing or unparsable timestamp gives 0, which always lies in the past, so the
            // power counts as ready.
            if (!p.m_customData.TryGetValue(ReadyKey, out string raw) ||
                !double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double at))
            {
                return 0d;
            }
            // For example, with a 300 s cooldown and Now at 1000, a stored 1200 is kept because it
            // is 200 s ahead. A stored 1400 is 400 s ahead, which is more than 305, so it returns
            // 0.
            return at - Now() > Plugin.Cooldown(r) + 5f ? 0d : at;
        }

        internal static void ResetPower(Player p)
        {
            // Without the timestamp ReadyAt gives 0. Removing the marker as well lets the next
            // Tick show the ready status at once.
            p.m_customData.Remove(ReadyKey);
            if (recharge != null)
            {
                p.GetSEMan().RemoveStatusEffect(recharge.NameHash(), true);
            }
        }

        // Seconds until the power is ready.
        internal static double PowerSecondsLeft(Player p, RaceDef r)
        {
            // Goes negative once the power is ready.
            return ReadyAt(p, r) - Now();
        }

        internal static void TryUsePower(Player p)
        {
            RaceDef race = GetRace(p);
            if (race == null)
            {
                p.Message(MessageHud.MessageType.Center, "You have no race yet. Press " + Plugin.MenuKey.Value + " to choose one.");
                return;
            }
            // Berserkir's power is driven by adrenaline rather than the key, so this path stores
            // no cooldown.
            if (race.Power == PowerKind.BerserkirRage)
            {
                p.Message(MessageHud.MessageType.Center, "Berserkir Rage comes by itself when your adrenaline is full (" +
                    Mathf.FloorToInt(Berserkir.Adrenaline) + "/" + Berserkir.MaxAdrenaline + ")");
                return;
            }
            double wait = ReadyAt(p, race) - Now();
            // Any wait above zero refuses the cast and reports the time left through FormatTime.
            if (wait > 0d)
            {
                p.Message(MessageHud.MessageType.Center, race.PowerName + " is ready in " + FormatTime(wait));
                return;
            }

            bool worked;
            // Night is read before the power runs, and the cooldown halving below uses that value.
            bool night = EnvMan.instance != null && EnvMan.IsNight();
            try
            {
                // When DoPower returns false or throws, the method returns before storing a
                // timestamp. A failed or empty power therefore costs no cooldown.
                worked = DoPower(p, race);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(race.PowerName + " failed: " + e);
                worked = false;
            }
            if (!worked)
            {
                return;
            }

            float cd = Plugin.Cooldown(race);
            // For example, a 300 s cooldown cast at night with the talent becomes 150 s.
            if (race.Power == PowerKind.GlacierSkin && night && TalentHooks.On("glacier.nightEternal"))
            {
                cd *= 0.5f;
            }
            // Talent listeners are told which power ran and where before the timestamp is stored.
            TalentHooks.RaisePower(race.Power.ToString(), p.transform.position);
            // Stored as an absolute time that ReadyAt compares against Now.
            p.m_customData[ReadyKey] = (Now() + cd).ToString(CultureInfo.InvariantCulture);
            // A zero cooldown stores the current time, so the power is ready at once and no marker
            // is shown.
            if (cd > 0f)
            {
                ShowRecharge(p, race, cd);
            }
            Plugin.Log.LogInfo(p.GetPlayerName() + " used " + race.PowerName + " (cooldown " + FormatTime(cd) + ").");
        }

        // The "ready" status, named after the race's power and its key.
        private static void ShowReady(Player p, RaceDef race, bool show)
        {
            // A single ready asset is shared by every race; only its name, tooltip and icon
            // change.
            SEMan seman = p.GetSEMan();
            bool shown = seman.HaveStatusEffect(ready.NameHash());
            if (!show)
            {
                if (shown)
                {
                    seman.RemoveStatusEffect(ready.NameHash(), true);
                }
                return;
            }
            string label = race.PowerName + " ready (" + Plugin.PowerKey.Value + ")";
            // When the label already matches, nothing is touched, so steady ticks do not re-add
            // the effect.
            if (shown && ready.m_name == label)
            {
                return;
            }
            // When the label differs, for example after the power key is rebound or the race
            // changes, the shown effect is removed before its fields are rewritten and then added
            // again.
            if (shown)
            {
                seman.RemoveStatusEffect(ready.NameHash(), true);
            }
            ready.m_name = label;
            ready.m_tooltip = Plugin.PowerText(race) ?? "";
            ready.m_icon = Portraits.PowerIcon(race.Power) ?? Portraits.Icon(race.Id);
            seman.AddStatusEffect(ready);
        }

        private static void ShowRecharge(Player p, RaceDef race, float seconds)
        {
            ShowReady(p, race, false);   // its own hide, so the two never show together
            recharge.m_name = race.PowerName + " recharging";
            recharge.m_icon = Portraits.PowerIcon(race.Power) ?? Portraits.Icon(race.Id);
            // Added with the reset flag. The returned instance gets the remaining seconds as its
            // length and its elapsed time set to zero, so the marker counts down exactly those
            // seconds. A null return leaves the marker untouched.
            StatusEffect active = p.GetSEMan().AddStatusEffect(recharge, true);
            if (active != null)
            {
                active.m_ttl = seconds;   // restart the timer with the remaining time
                AccessTools.Field(typeof(StatusEffect), "m_time").SetValue(active, 0f);
            }
        }

        // Seconds as "n s" under a minute, otherwise as m:ss.
        internal static string FormatTime(double s)
        {
            // Always rounds up. For example, 0.2 gives "1 s", 59.4 gives "1:00" and 125 gives
            // "2:05".
            int seconds = Mathf.CeilToInt((float)s);
            return seconds < 60 ? seconds + " s" : (seconds / 60) + ":" + (seconds % 60).ToString("00");
        }

        /// <summary>
        /// Returns true only when the power took effect; false spends no cooldown. Each case
        /// rewrites its shared effect's fields and then adds it with the reset flag, so a recast
        /// restarts the effect.
        /// </summary>
        private static bool DoPower(Player p, RaceDef race)
        {
            SEMan seman = p.GetSEMan();
            switch (race.Power)
            {
                case PowerKind.GlacierSkin:
                    // For example, 60 s configured plus a 10 s talent gives 70 s, which becomes
                    // 140 s at night with the nightEternal talent.
                    glacier.m_ttl = Plugin.GlacierSkinSeconds.Value + TalentHooks.V("power.duration");
                    if (EnvMan.instance != null && EnvMan.IsNight() && TalentHooks.On("glacier.nightEternal"))
                    {
                        glacier.m_ttl *= 2f;
                    }
                    // Armor is the per-player config value plus the glacier armor talent.
                    glacier.m_addArmor = Plugin.GlacierArmor(p) + TalentHooks.V("glacier.armor");
                    EnsureAuraLooks();
                    seman.AddStatusEffect(glacier, true);
                    PowerVfx.Play(p, PowerVfx.Kind.GlacierSkin, 2f);
                    p.Message(MessageHud.MessageType.Center, "Glacier Skin");
                    Plugin.Log.LogInfo("Glacier Skin cast in weather: " + GlacierWeather.CurrentName());
                    return true;

                case PowerKind.Bogveil:
                    bogveil.m_ttl = Plugin.BogveilSeconds.Value + TalentHooks.V("power.duration");
                    // Speed is replaced on every cast by the talent value, or 0 without the
                    // talent. Stealth is clamped at -1, so a talent of 0.5 would give -1.2 and is
                    // stored as -1.
                    bogveil.m_speedModifier = TalentHooks.V("bogveil.speed");
                    bogveil.m_stealthModifier = Mathf.Max(-1f, -0.7f - TalentHooks.V("bogveil.stealth"));
                    seman.AddStatusEffect(bogveil, true);
                    PowerVfx.Play(p, PowerVfx.Kind.Bogveil, 2.5f);
                    p.Message(MessageHud.MessageType.Center, "Bogveil");
                    return true;

                case PowerKind.DeepDelve:
                    // Minutes become seconds, so 3 minutes plus a 20 s talent gives 200 s.
                    deepDelve.m_ttl = Plugin.DeepDelveMinutes.Value * 60f + TalentHooks.V("power.duration");
                    // For example, 25 percent gives 1.25, plus any talent fraction.
                    deepDelve.m_damageModifier = 1f + Plugin.DeepDelveDamage.Value / 100f
                                                    + TalentHooks.V("delve.damage");
                    deepDelve.m_addMaxCarryWeight = Plugin.DeepDelveCarry.Value + TalentHooks.V("delve.carry");
                    seman.AddStatusEffect(deepDelve, true);
                    PowerVfx.Play(p, PowerVfx.Kind.DeepDelve, 1.5f);
                    p.Message(MessageHud.MessageType.Center, "Deep Delve");
                    return true;

                case PowerKind.CinderBurst:
                {
                    float radius = Plugin.CinderBurstRadius.Value + TalentHooks.V("power.radius");
                    // For example, base 20 with no talents and Clubs at 40 gives 20 + 0.5 × 40 =
                    // 40 fire damage per target.
                    float dmg = Plugin.CinderBurstDamage.Value + TalentHooks.V("power.damage")
                                + (0.5f + TalentHooks.V("cinder.clubScale")) * p.GetSkills().GetSkillLevel(Skills.SkillType.Clubs);
                    float burnChance = TalentHooks.V("cinder.burnChance");
                    // Pairs each enemy with the total fire it will take over the burn.
                    var targets = new List<KeyValuePair<Character, float>>();   // enemy, its share
                    int hit = 0;
                    foreach (Character c in Character.GetAllCharacters().ToList())
                    {
                        // Skips the caster, players, tames and the player-side factions.
                        if (c == null || c == p || c.IsDead() || c.IsPlayer() || c.IsTamed()
                            || c.m_faction == Character.Faction.Players || c.m_faction == Character.Faction.PlayerSpawned)
                        {
                            continue;
                        }
                        var bz = c.GetComponent<ZNetView>();
                        // Creatures under Beastcall are skipped even when they count as hostile.
                        if (bz != null && bz.IsValid() && bz.GetZDO().GetLong(BeastKey, 0L) > 0L)
                        {
                            continue;   // called beasts are spared
                        }
                        if (Vector3.Distance(c.transform.position, p.transform.position) > radius)
                        {
                            continue;
                        }
                        if (!BaseAI.IsEnemy(p, c))
                        {
                            continue;
                        }
                        // The immediate hit is a 1-point blunt knock with heavy stagger and a push
                        // away from the caster. The fire damage comes later through CinderBurn.
                        HitData blast = new HitData();
                        blast.m_damage.m_blunt = 1f;
                        blast.m_staggerMultiplier = 60f;
                        blast.m_point = c.GetCenterPoint();
                        blast.m_dir = (c.transform.position - p.transform.position).normalized;
                        blast.m_pushForce = 30f;
                        blast.SetAttacker(p);
                        c.Damage(blast);
                        // A successful burn-chance roll doubles that target's total, for example
                        // from 40 to 80.
                        targets.Add(new KeyValuePair<Character, float>(c, dmg * (burnChance > 0f && UnityEngine.Random.value < burnChance ? 2f : 1f)));
                        hit++;
                    }
                    // the fire damage comes as a burn over ten seconds
                    Plugin.I.StartCoroutine(CinderBurn(p, targets, dmg));
                    if (TalentHooks.On("cinder.inferno"))
                    {
                        // The inferno talent adds 8 fire per second over 6 one-second ticks within
                        // 6 m of the caster.
                        FireArea(p, p.transform.position, 6f, 8f, 6, 1f);
                    }
                    PowerVfx.Play(p, PowerVfx.Kind.CinderBurst, radius);
                    EnsureAuraLooks();
                    // The glow is added and true is returned even when no enemy was hit, so the
                    // cooldown still starts.
                    seman.AddStatusEffect(cinderGlow, true);
                    p.Message(MessageHud.MessageType.Center, "Cinder Burst (" + hit + " hit)");
                    Plugin.Log.LogInfo("Cinder Burst: " + dmg.ToString("0") + " fire damage to " + hit + " enemies.");
                    return true;
                }

                case PowerKind.Beastcall:
                {
                    float radius = Plugin.BeastcallRadius.Value + TalentHooks.V("power.radius");
                    // Expiry is in seconds of Now(); it is stored on ZDOs as milliseconds below.
                    double expiry = Now() + Plugin.BeastcallSeconds.Value + TalentHooks.V("power.duration");
                    // For example, " Troll, wolf ,," becomes ["troll", "wolf"]. The entries are
                    // matched as substrings below.
                    string[] excluded = (Plugin.BeastcallExcluded.Value ?? "")
                        .ToLowerInvariant().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
                    int followed = 0, boosted = 0;

                    foreach (Character c in Character.GetAllCharacters().ToList())
                    {
                        if (c == null || c.IsPlayer() || c.IsDead() || c.IsBoss())
                        {
                            continue;
                        }
                        // A creature that is already tamed is strengthened rather than called.
                        if (c.IsTamed())
                        {
                            // tames in range are strengthened, not called
                            if (c.GetComponent<Tameable>() == null && c.m_faction != Character.Faction.AnimalsVeg)
                            {
                                continue;   // only tameable creatures and animals
                            }
                            if (Vector3.Distance(c.transform.position, p.transform.position) > radius)
                            {
                                continue;
                            }
                            ZNetView z = c.GetComponent<ZNetView>();
                            // A creature already under Beastcall, with a positive BeastKey, is not
                            // boosted as well.
                            if (z == null || !z.IsValid() || z.GetZDO().GetLong(BeastKey, 0L) > 0L)
                            {
                                continue;
                            }
                            // Taking ownership lets this client write the ZDO. While this client
                            // stays owner, ExpireBeasts, which handles only owned creatures, runs
                            // the boost here.
                            z.ClaimOwnership();
                            // The boost end is stored in milliseconds, for example 1234.5 s
                            // becoming 1234500.
                            z.GetZDO().Set(BoostKey, (long)(expiry * 1000d));
                            BeastExtras(c, z.GetZDO());
                            boosted++;
                            continue;
                        }
                        if (c.m_faction == Character.Faction.Boss)
                        {
                            continue;
                        }
                        // Creatures in the Players faction are never called.
                        if (c.m_faction != Character.Faction.Players)
                        {
                            if (!BeastAnswers(c))
                            {
                                continue;
                            }
                            // The prefab name and display name are joined with a space and
                            // lowercased, so an excluded entry can match either one.
                            string cname = (Utils.GetPrefabName(c.gameObject) + " " + c.m_name).ToLowerInvariant();
                            if (excluded.Any(x => cname.Contains(x)))
                            {
                                continue;
                            }
                            if (Vector3.Distance(c.transform.position, p.transform.position) > radius)
                            {
                                continue;
                            }
                            ZNetView z = c.GetComponent<ZNetView>();
                            if (z == null || !z.IsValid())
                            {
                                continue;
                            }
                            // A called creature is tamed, given the expiry and extras, and set to
                            // follow the caster. ExpireBeasts reverses all of this once the expiry
                            // has passed.
                            z.ClaimOwnership();
                            c.SetTamed(true);
                            z.GetZDO().Set(BeastKey, (long)(expiry * 1000d));
                            BeastExtras(c, z.GetZDO());
                            MonsterAI ai = c.GetComponent<MonsterAI>();
                            if (ai != null)
                            {
                                ai.SetFollowTarget(p.gameObject);
                            }
                            followed++;
                        }
                    }

                    if (followed + boosted > 0)
                    {
                        EnsureAuraLooks();
                        // The glow length is the time left until the shared expiry, so it ends
                        // together with the beasts.
                        beastGlow.m_ttl = (float)(expiry - Now());
                        seman.AddStatusEffect(beastGlow, true);
                    }
                    if (followed + boosted == 0)
                    {
                        p.Message(MessageHud.MessageType.Center, "No beast answers your call.");
                        return false;   // nothing spent on an empty call
                    }
                    PowerVfx.Play(p, PowerVfx.Kind.Beastcall, radius);
                    // For example, 2 followed and 1 boosted gives "Beastcall: 2 beasts at your
                    // side, 1 tame strengthened".
                    p.Message(MessageHud.MessageType.Center, "Beastcall: " +
                        (followed > 0 ? followed + " beast" + (followed == 1 ? "" : "s") + " at your side" : "") +
                        (followed > 0 && boosted > 0 ? ", " : "") +
                        (boosted > 0 ? boosted + " tame" + (boosted == 1 ? "" : "s") + " strengthened" : ""));
                    Plugin.Log.LogInfo("Beastcall: " + followed + " creatures follow, " + boosted + " tames boosted, for " +
                        (expiry - Now()).ToString("0") + " s.");
                    return true;
                }

                case PowerKind.RuneSight:
                    if (Minimap.instance == null)
                    {
                        return false;   // no map yet: nothing spent
                    }
                    // The Explore(Vector3, float) overload is found by reflection and invoked
                    // around the caster, using the configured radius plus the talent.
                    AccessTools.Method(typeof(Minimap), "Explore", new[] { typeof(Vector3), typeof(float) })
                        .Invoke(Minimap.instance, new object[] {
                            p.transform.position,
                            Plugin.RuneSightRadius.Value + TalentHooks.V("power.radius") });
                    PowerVfx.Play(p, PowerVfx.Kind.RuneSight, 3f);
                    EnsureAuraLooks();
                    // For example, with a 5 s mist talent the glow lasts 15 s.
                    runeGlow.m_ttl = RuneSightMistSeconds + TalentHooks.V("runesight.mist");
                    seman.AddStatusEffect(runeGlow, true);
                    if (p == Player.m_localPlayer)   // the local mist follows the glow
                    {
                        Homeland.UpdateRunebloodMist(p, race);
                    }
                    p.Message(MessageHud.MessageType.Center, "Rune-sight: the map is revealed and the mist parts");
                    return true;

                case PowerKind.Hearthsong:
                {
                    var players = new List<Player>();
                    // Collects the players within the radius; the caster is added afterwards if
                    // not already among them.
                    Player.GetPlayersInRange(p.transform.position,
                        Plugin.HearthsongRadius.Value + TalentHooks.V("power.radius"), players);
                    if (!players.Contains(p))
                    {
                        players.Add(p);
                    }

                    // For example, 3 health per second with no talents gives 15 health over 5 s.
                    // Standing within 3 m of heat with fireDouble gives 6 per second, for 30 in
                    // total.
                    float hotDur = 5f + TalentHooks.V("hearth.hotDur");
                    float perSecond = Plugin.HearthsongHps.Value + TalentHooks.V("hearth.hot");
                    if (TalentHooks.On("hearth.fireDouble")
                        && EffectArea.IsPointInsideArea(p.transform.position, EffectArea.Type.Heat, 3f) != null)
                    {
                        perSecond *= 2f;
                    }
                    hearthsong.m_ttl = hotDur;
                    hearthsong.m_healthOverTime = perSecond * hotDur;   // m_healthOverTimeInterval keeps its one second
                    hearthsong.m_healthOverTimeDuration = hotDur;
                    // The cleanse talent removes these effects from the caster only.
                    if (TalentHooks.On("hearth.cleanse"))
                    {
                        foreach (string poisonish in new[] { "Poison", "Burning", "Wet" })
                        {
                            seman.RemoveStatusEffect(poisonish.GetStableHashCode(), true);
                        }
                    }
                    foreach (Player pl in players)
                    {
                        // The instant heal is a fraction of each player's own maximum. For
                        // example, 20 percent of 200 health heals 40, plus the talent fraction.
                        pl.Heal(pl.GetMaxHealth()
                            * (Plugin.HearthsongHealPercent.Value / 100f + TalentHooks.V("hearth.heal")), true);
                        // Only the caster gets this client's effect with the amounts just set.
                        // Others get the effect by name hash, so this cast's talent changes to
                        // duration and amount do not reach them.
                        if (pl == p)
                        {
                            seman.AddStatusEffect(hearthsong, true);
                        }
                        else
                        {
                            pl.GetSEMan().AddStatusEffect(hearthsong.NameHash(), true);
                        }
                    }
                    PowerVfx.Play(p, PowerVfx.Kind.Hearthsong, Plugin.HearthsongRadius.Value + TalentHooks.V("power.radius"));
                    p.Message(MessageHud.MessageType.Center, "Hearthsong (" + players.Count + " healed)");
                    return true;
                }

            }
            // Any power kind without a case here returns false and spends nothing.
            return false;
        }

        // Cinder Burst's burn: each target takes its share as fire over ten one-second ticks;
        // with the chain talent, a target that dies under it sets off a small fire.
        private static IEnumerator CinderBurn(Player p, List<KeyValuePair<Character, float>> targets, float dmg)
        {
            // Records the targets whose death has been handled, so each one sets off its chain
            // fire at most once.
            var exploded = new HashSet<Character>();
            void Explode(Character c)
            {
                exploded.Add(c);
                if (TalentHooks.On("cinder.chain"))
                {
                    FireArea(p, c.transform.position, 3f, dmg * 0.3f, 1, 0f);
                }
            }
            // Ten ticks one second apart; the burn stops if the caster is gone.
            for (int tick = 0; tick < 10; tick++)
            {
                if (p == null)
                {
                    yield break;
                }
                foreach (KeyValuePair<Character, float> t in targets)
                {
                    Character c = t.Key;
                    if (c == null || exploded.Contains(c))
                    {
                        continue;
                    }
                    // A target already dead at its tick, for example from other damage, still sets
                    // off the chain fire.
                    if (c.IsDead() || c.GetHealth() <= 0f)
                    {
                        Explode(c);
                        continue;
                    }
                    HitData d = new HitData();
                    // For example, a share of 40 gives 4 fire per tick.
                    d.m_damage.m_fire = t.Value / RuneSightMistSeconds;   // t.Value per ten ticks
                    d.m_point = c.GetCenterPoint();
                    d.SetAttacker(p);
                    c.Damage(d);
                    // A target this tick kills is destroyed before the next, so its chain fire is
                    // set off now.
                    if (c.IsDead() || c.GetHealth() <= 0f)
                    {
                        Explode(c);
                    }
                }
                yield return new WaitForSeconds(1f);
            }
        }

        // Which creatures answer Beastcall: never the undead or bosses; without the talents
        // mod, tameable creatures and animals; with it, the kinship tiers need the matching talent.
        private static bool BeastAnswers(Character c)
        {
            // Matching is done on the lowercase prefab name.
            string name = Utils.GetPrefabName(c.gameObject).ToLowerInvariant();
            if (c.m_faction == Character.Faction.Undead || name.Contains("undead"))
            {
                return false;   // the undead are not wild
            }
            if (c.IsBoss())
            {
                return false;   // boss rank is its own standing, not a tier
            }
            // FindIndex gives -1 when nothing matches, so the tier is 0. The first fragment in
            // list order wins, so a name such as "lox_calf" is tier 3.
            int tier = Array.FindIndex(KinshipTiers, t => name.Contains(t)) + 1;   // 1..5
            // A creature counts as wild when it is tameable or belongs to the AnimalsVeg faction.
            bool wild = c.GetComponent<Tameable>() != null || c.m_faction == Character.Faction.AnimalsVeg;
            if (!TalentsInstalled)
            {
                return wild;   // without the talents mod: the animals only
            }
            if (tier == 0)
            {
                return wild;   // outside the tiers: the animals only
            }
            // Within the tiers, and with the talents mod installed, only the talent level matters,
            // not wildness. For example, beast.tier 2 answers wolves and bjorn but not lox.
            return TalentHooks.V("beast.tier") >= tier;
        }

        // Fire damage to enemies around a point, over a number of ticks.
        private static void FireArea(Player p, Vector3 at, float radius, float damage, int ticks, float interval)
        {
            // Runs as a coroutine on the plugin object.
            Plugin.I.StartCoroutine(FireAreaRoutine(p, at, radius, damage, ticks, interval));
        }

        private static IEnumerator FireAreaRoutine(Player p, Vector3 at, float radius, float damage, int ticks, float interval)
        {
            // With an interval of 0, every tick runs in the same frame. The chain fire uses 1 tick
            // and interval 0, so its damage is instant.
            for (int t = 0; t < ticks; t++)
            {
                if (p == null)
                {
                    yield break;
                }
                foreach (Character c in Character.GetAllCharacters().ToList())
                {
                    // Called beasts are tamed, so the tamed check skips them here too.
                    if (c == null || c.IsDead() || c.IsPlayer() || c.IsTamed()
                        || Vector3.Distance(c.transform.position, at) > radius
                        || !BaseAI.IsEnemy(p, c))
                    {
                        continue;
                    }
                    HitData d = new HitData();
                    d.m_damage.m_fire = damage;
                    d.m_point = c.GetCenterPoint();
                    d.SetAttacker(p);
                    c.Damage(d);
                }
                if (t == 0)
                {
                    // The visual plays only on the first tick.
                    PowerVfx.Play(at, PowerVfx.Kind.Inferno, radius);
                }
                if (interval > 0f)
                {
                    yield return new WaitForSeconds(interval);
                }
            }
        }

        // Ends Beastcall and tame boosts whose time is up, and heals the called meanwhile.
        private static void ExpireBeasts()
        {
            // Milliseconds, to compare with the ZDO expiry values.
            double now = Now() * 1000d;
            foreach (Character c in Character.GetAllCharacters().ToList())
            {
                if (c == null || c.IsPlayer())
                {
                    continue;
                }
                var z = c.GetComponent<ZNetView>();
                // Only the owning client updates a creature, so its ZDO has one writer.
                if (z == null || !z.IsValid() || !z.IsOwner())
                {
                    continue;
                }
                // boosted tames: regen until the boost ends, then their health goes back
                long boosted = z.GetZDO().GetLong(BoostKey, 0L);
                // The boost branch is checked first and ends with continue, so a boosted
                // creature's BeastKey is not read on that pass.
                if (boosted > 0L)
                {
                    // While the boost runs, each pass heals the creature. When it ends, the key is
                    // cleared and the creature's health restored.
                    if (now < boosted)
                    {
                        BeastRegen(c, z.GetZDO());
                    }
                    else
                    {
                        z.GetZDO().Set(BoostKey, 0L);
                        if (!c.IsDead())
                        {
                            BeastRestore(c, z.GetZDO());
                        }
                    }
                    continue;
                }
                long until = z.GetZDO().GetLong(BeastKey, 0L);
                if (until <= 0L)
                {
                    continue;
                }
                if (now < until)
                {
                    BeastRegen(c, z.GetZDO());
                    continue;
                }
                // The key is cleared before anything else. A dead creature only has the key
                // cleared.
                z.GetZDO().Set(BeastKey, 0L);
                if (!c.IsDead())
                {
                    BeastRestore(c, z.GetZDO());
                    // Untaming and dropping the follow target reverse what DoPower set when
                    // calling.
                    c.SetTamed(false);
                    MonsterAI ai = c.GetComponent<MonsterAI>();
                    if (ai != null)
                    {
                        ai.SetFollowTarget(null);
                    }
                    Plugin.Log.LogInfo("Beastcall ended for " + c.m_name + ".");
                }
            }
        }

        // Beastcall's talent extras: a regen rate and extra max health, with the original
        // max health stored once so it can be restored.
        private static void BeastExtras(Character c, ZDO zdo)
        {
            // The regen rate is always written, so a cast without the talent stores 0 and no regen
            // happens.
            zdo.Set(BeastRegenKey, TalentHooks.V("beast.regen"));
            float hp = TalentHooks.V("beast.hp");
            if (hp <= 0f)
            {
                return;
            }
            // The base health is recorded only the first time, so recasting does not compound. For
            // example, base 100 with beast.hp 0.5 gives a maximum of 150 and a heal of 50, and a
            // second cast again gives 150.
            float baseHp = zdo.GetFloat(BeastBaseHpKey, 0f);
            if (baseHp <= 0f)
            {
                baseHp = c.GetMaxHealth();
                zdo.Set(BeastBaseHpKey, baseHp);
            }
            c.SetMaxHealth(baseHp * (1f + hp));
            c.Heal(baseHp * hp, false);
        }

        private static void BeastRegen(Character c, ZDO zdo)
        {
            // Each ExpireBeasts pass heals by the stored rate while the creature is alive and
            // below its maximum.
            float rate = zdo.GetFloat(BeastRegenKey, 0f);
            if (rate > 0f && !c.IsDead() && c.GetHealth() < c.GetMaxHealth())
            {
                c.Heal(rate, false);
            }
        }

        private static void BeastRestore(Character c, ZDO zdo)
        {
            // Clears the regen rate. When no base health was stored, the maximum health is left
            // unchanged.
            zdo.Set(BeastRegenKey, 0f);
            float baseHp = zdo.GetFloat(BeastBaseHpKey, 0f);
            if (baseHp <= 0f)
            {
                return;
            }
            zdo.Set(BeastBaseHpKey, 0f);
            // Restores and clamps the health. For example, a maximum of 150 goes back to 100, and
            // current health of 130 drops to 100.
            c.SetMaxHealth(baseHp);
            if (c.GetHealth() > baseHp)
            {
                c.SetHealth(baseHp);
            }
        }

        // ---- networking ----

        internal static void RegisterRpc()
        {
            // Registers the power visual and respec network calls.
            PowerVfx.RegisterRpc();
            Respec.RegisterRpc();
        }
    }
}
