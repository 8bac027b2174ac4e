/*
 * Applies homeland bonuses and weather rules for each race as Valheim status effects and Harmony
 * patches on SEMan. Register must run before Tick, because it fills the shared homes dictionary
 * and the starlit and frostStride effects that Tick reads; it hands each effect to Jotunn. Tick
 * then adds or removes each effect for one player from biome, interior, night and config, and
 * finishes by sizing a single demister object that clears mist around a Runeblood. The patches
 * intercept Freezing, Wet and Cold on the way in or out, and the Ashkin ones share the freezeStart
 * and lastFreezeTry timestamps.
 */
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using System.Collections.Generic;
using UnityEngine;

namespace OriginalRaces
{
    // Each race has a homeland where it gets a bonus: Frostborn in the Mountains, Ashkin in the Ashlands,
    // Mirewalkers in the Swamps, Wildwood in the Black Forest, Runeblood in the Mistlands, Hearthfolk in the
    // Meadows, Dwegir underground, Berserkir on the Plains.
    // A homeland effect uses the icon of its race.
    internal static class Homeland
    {
        /// <summary>
        /// When Underground is true, Biome is left at its default value and AtHome ignores it.
        /// </summary>
        internal struct Home { public Heightmap.Biome Biome; public bool Underground; public string Name; public string Text; }

        /// <summary>
        /// Text is built from config values at each call, so tooltips made in Register show the
        /// values of that moment, while Tick uses current ones.
        /// </summary>
        internal static Home Of(RaceDef r)
        {
            switch (r.Id)
            {
                case "frostborn": return new Home { Biome = Heightmap.Biome.Mountain, Name = "Mountain", Text =
                    "No Freezing. At night: never Cold, +" + Plugin.StarlitDamagePercent.Value + "% damage, +10% stamina regen (anywhere)." };
                case "ashkin": return new Home { Biome = Heightmap.Biome.AshLands, Name = "Ashlands", Text =
                    "+15% damage, +10% stamina regen." };
                case "mirewalkers": return new Home { Biome = Heightmap.Biome.Swamp, Name = "Swamp", Text =
                    "+10% movement speed." };
                case "wildwood": return new Home { Biome = Heightmap.Biome.BlackForest, Name = "Black Forest", Text =
                    "Harder to spot, +10% stamina regen." };
                case "runeblood": return new Home { Biome = Heightmap.Biome.Mistlands, Name = "Mistlands", Text =
                    "The mist clears " + Plugin.MistClearRadius.Value + " m around you, +25% eitr regen." };
                case "hearthfolk": return new Home { Biome = Heightmap.Biome.Meadows, Name = "Meadows", Text =
                    "+25% health regen, +10% stamina regen." };
                case "dwegir": return new Home { Underground = true, Name = "Underground", Text =
                    "In caves, crypts and mines: +15% damage, +10% stamina regen." };
                case "berserkir": return new Home { Biome = Heightmap.Biome.Plains, Name = "Plains", Text =
                    "-" + Plugin.PlainsRunStaminaPercent.Value + "% stamina used while running." };
                // An unknown race id gets a default Home: default Biome, Underground false, null
                // Name and Text.
                default: return default;
            }
        }

        /// <summary>
        /// Keyed by race id and filled by Register. Tick walks every entry on each call, so the
        /// effects of other races are also taken off.
        /// </summary>
        static readonly Dictionary<string, SE_Stats> homes = new Dictionary<string, SE_Stats>();
        static SE_Stats starlit;
        static SE_Stats frostStride;

        static void Add(StatusEffect se) => ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));

        internal static void Register()
        {
            foreach (RaceDef r in Races.All)
            {
                Home h = Of(r);
                SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
                se.name = "RotR_Home_" + r.Id;
                se.m_name = "Homeland: " + h.Name;
                se.m_tooltip = r.Name + " are at home here.\n" + h.Text;
                se.m_icon = Portraits.Icon(r.Id);
                // A ttl of 0 keeps the effect on with no countdown, so only SetEffect removes it.
                se.m_ttl = 0f;
                // Only six races get stats here. Frostborn's home effect carries none, and
                // Berserkir's run-stamina value is set in Tick. With m_modifyAttackSkill set to
                // All, the 1.15 damage factor covers every skill type.
                switch (r.Id)
                {
                    case "ashkin":  se.m_modifyAttackSkill = Skills.SkillType.All; se.m_damageModifier = 1.15f; se.m_staminaRegenMultiplier = 1.1f; break;
                    case "mirewalkers": se.m_speedModifier = 0.1f; break;
                    case "wildwood": se.m_stealthModifier = -0.3f; se.m_staminaRegenMultiplier = 1.1f; break;
                    case "runeblood": se.m_eitrRegenMultiplier = 1.25f; break;
                    case "hearthfolk": se.m_healthRegenMultiplier = 1.25f; se.m_staminaRegenMultiplier = 1.1f; break;
                    case "dwegir":  se.m_modifyAttackSkill = Skills.SkillType.All; se.m_damageModifier = 1.15f; se.m_staminaRegenMultiplier = 1.1f; break;
                }
                homes[r.Id] = se;
                Add(se);
            }
            // Its damage modifier is left unset here, because Tick writes it from config on every
            // call.
            starlit = ScriptableObject.CreateInstance<SE_Stats>();
            starlit.name = "RotR_Starlit";
            starlit.m_name = "Starlit Hunt";
            starlit.m_tooltip = "The cold of night only sharpens a Frostborn.";
            starlit.m_icon = Portraits.Icon("frostborn");
            starlit.m_modifyAttackSkill = Skills.SkillType.All;
            starlit.m_staminaRegenMultiplier = 1.1f;
            Add(starlit);

            frostStride = ScriptableObject.CreateInstance<SE_Stats>();
            frostStride.name = "RotR_FrostStride";
            frostStride.m_name = "Frost Stride";
            frostStride.m_tooltip = "Snow and ice are home ground for the Frostborn: +5% movement speed in the Mountains and the Deep North.";
            frostStride.m_icon = Portraits.Icon("frostborn");
            frostStride.m_speedModifier = 0.05f;
            Add(frostStride);
        }

        // Outdoors in the race's own biome, or indoors for a race whose home is underground.
        internal static bool AtHome(Player p, RaceDef r)
        {
            Home h = Of(r);
            // A Dwegir counts as home in any interior, whatever the biome. Any other race must be
            // outdoors and in its exact biome.
            return h.Underground ? p.InInterior() : !p.InInterior() && p.GetCurrentBiome() == h.Biome;
        }

        /// <summary>
        /// Returns false while no EnvMan exists, such as before a world is loaded.
        /// </summary>
        internal static bool IsNight() => EnvMan.instance != null && EnvMan.IsNight();

        internal static void Tick(Player p, RaceDef race)
        {
            SEMan seman = p.GetSEMan();
            // When living is false (setting off, no race, or dead), every want below is false and
            // every effect is removed.
            bool living = Plugin.HomelandBonuses.Value && race != null && !p.IsDead();
            foreach (KeyValuePair<string, SE_Stats> kv in homes)
            {
                // The living check comes first, so race.Id is never read when race is null.
                bool want = living && kv.Key == race.Id && AtHome(p, race);
                if (want && kv.Key == "berserkir")
                    kv.Value.m_runStaminaDrainModifier = -Plugin.PlainsRunStaminaPercent.Value / 100f;
                // A log name is given only for the player's own race, so switching another race's
                // effect never writes a log line.
                SetEffect(seman, kv.Value, want, race != null && kv.Key == race.Id
                    ? "Homeland " + Of(race).Name : null);
            }
            // Starlit Hunt does not depend on AtHome: a living Frostborn gets it at night in any
            // biome.
            bool night = living && race.Id == "frostborn" && IsNight();
            // Recomputed every tick on the shared effect object. For example, 20 gives 1.2.
            starlit.m_damageModifier = 1f + Plugin.StarlitDamagePercent.Value / 100f;
            SetEffect(seman, starlit, night, "Starlit Hunt");
            Heightmap.Biome biome = p.GetCurrentBiome();
            // Frost Stride needs the player outdoors in the Mountain or Deep North biome, with no
            // night check.
            bool stride = living && race.Id == "frostborn" && !p.InInterior()
                && (biome == Heightmap.Biome.Mountain || biome == Heightmap.Biome.DeepNorth);
            SetEffect(seman, frostStride, stride, "Frost Stride");
            // These two removals check only the race, so they run even when homeland bonuses are
            // off or the player is dead.
            if (race != null && race.Id == "frostborn") seman.RemoveStatusEffect(SEMan.s_statusEffectCold, true);
            if (race != null && race.Id == "mirewalkers") seman.RemoveStatusEffect(SEMan.s_statusEffectWet, true);
            UpdateRunebloodMist(p, race);
        }

        /// <summary>
        /// Acts only when the wanted state differs from the current one, so repeated ticks neither
        /// re-add an effect nor repeat a log line.
        /// </summary>
        static void SetEffect(SEMan seman, StatusEffect se, bool want, string logName)
        {
            bool has = seman.HaveStatusEffect(se.NameHash());
            if (want && !has)
            {
                seman.AddStatusEffect(se);
                if (logName != null) Plugin.Log.LogInfo(logName + " bonus on.");
            }
            else if (!want && has)
            {
                seman.RemoveStatusEffect(se.NameHash(), true);
                if (logName != null) Plugin.Log.LogInfo(logName + " bonus off.");
            }
        }

        // Rune-sight doubles the radius the mist is cleared to.
        internal static float RuneSightMistRadius => Mathf.Max(0f, Plugin.MistClearRadius.Value) * 2f;

        // The mist is cleared around a living Runeblood, by rune-sight or at home, by reusing the ward's own
        // demister: a particle force field parented to the player.
        internal static void UpdateRunebloodMist(Player p, RaceDef race)
        {
            // Rune-sight is checked first and wins; it does not depend on the homeland setting.
            // For example, a MistClearRadius of 16 gives 32 with rune-sight, or 16 at home.
            bool living = race?.Id == "runeblood" && !p.IsDead();
            float radius = 0f;
            if (living)
            {
                if (Effects.RuneSightActive(p)) radius = RuneSightMistRadius;
                else if (Plugin.HomelandBonuses.Value && AtHome(p, race)) radius = Plugin.MistClearRadius.Value;
            }
            UpdateDemister(p, radius);
        }

        static GameObject demister;

        /// <summary>
        /// One static demister is shared. A radius of zero or less destroys it, a demister already
        /// parented to this player only has its range updated, and anything else is rebuilt for the
        /// given player.
        /// </summary>
        static void UpdateDemister(Player p, float radius)
        {
            if (radius <= 0f)
            {
                if (demister != null) { UnityEngine.Object.Destroy(demister); demister = null; }
                return;
            }
            if (demister != null && demister.transform.parent == p.transform)
            {
                ParticleSystemForceField pf = demister.GetComponent<ParticleSystemForceField>();
                // The range is written only when it has changed, so a steady radius leaves the
                // field untouched.
                if (pf != null && !Mathf.Approximately(pf.endRange, radius)) pf.endRange = radius;
                return;
            }
            if (demister != null) UnityEngine.Object.Destroy(demister);
            demister = new GameObject("RotR_RunebloodDemister");
            // Unity runs no Awake or OnEnable on components of an inactive object until it is
            // activated, so Demister starts with its force field and parent already set.
            demister.SetActive(false); // parented first, then activated
            demister.transform.SetParent(p.transform, false);
            demister.transform.localPosition = Vector3.up;
            ParticleSystemForceField ff = demister.AddComponent<ParticleSystemForceField>();
            ff.shape = ParticleSystemForceFieldShape.Sphere;
            ff.startRange = 0f;
            ff.endRange = radius;
            ff.gravity = 0f;
            // With zero gravity and direction the field applies no force of its own; its endRange
            // gives the size of the sphere.
            ff.directionX = ff.directionY = ff.directionZ = 0f;
            Demister d = demister.AddComponent<Demister>();
            d.m_forceField = ff;
            d.m_disableForcefieldDelay = 0f;
            demister.SetActive(true);
            Plugin.Log.LogInfo("Runeblood mist sight on (" + radius + " m).");
        }

        // Ashkin blood holds Freezing back: until the set delay has passed, Cold is given in its place.
        static readonly AccessTools.FieldRef<SEMan, Character> SemanChar =
            AccessTools.FieldRefAccess<SEMan, Character>("m_character");
        /// <summary>
        /// Times are in Time.time seconds. Starting at -999 makes the first Freezing attempt open a
        /// new grace window.
        /// </summary>
        static float freezeStart = -999f;
        static float lastFreezeTry = -999f;

        /// <summary>
        /// The overload is picked by its parameter types.
        /// </summary>
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short))]
        static class AshkinWeather
        {
            /// <summary>
            /// Low priority places this prefix after prefixes of normal priority on the same
            /// method.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            static bool Prefix(SEMan __instance, int nameHash, bool resetTime, ref StatusEffect __result)
            {
                if (nameHash != SEMan.s_statusEffectFreezing) return true;
                Player p = SemanChar(__instance) as Player;
                if (p == null || p != Player.m_localPlayer) return true;
                RaceDef race = Effects.GetRace(p);
                if (race == null || race.Id != "ashkin") return true;
                float now = Time.time;
                // A gap of more than 5 s since the last attempt starts a new window, while
                // attempts closer together keep the old one. For example, with a delay of 60 and
                // attempts every few seconds from t=100, Cold is given until t=160 and Freezing
                // after that.
                if (now - lastFreezeTry > 5f)
                {
                    freezeStart = now;
                    if (Plugin.AshkinFreezeDelay.Value > 0f)
                        p.Message(MessageHud.MessageType.TopLeft,
                            "Ashkin blood holds the frost back (" + Effects.FormatTime(Plugin.AshkinFreezeDelay.Value) + ")");
                }
                lastFreezeTry = now;
                // A delay of zero or less lets Freezing through at once, and the message above is
                // not shown either.
                if (now - freezeStart >= Plugin.AshkinFreezeDelay.Value) return true;
                // The nested call carries the Cold hash, so this prefix lets it through at its
                // first check, and the original then runs for Cold.
                __result = __instance.AddStatusEffect(SEMan.s_statusEffectCold, resetTime, 0, 0f, 0);
                return false;
            }
        }

        // Wet wears off the Ashkin sooner: its time is cut by the set percentage, and at 100% it is taken off at once.
        [HarmonyPatch(typeof(SEMan), "Update")]
        static class AshkinWetCap
        {
            /// <summary>
            /// The Wet template's ttl is read once from ObjectDB and cached.
            /// </summary>
            static float templateTtl = -1f;

            static void Prefix(SEMan __instance)
            {
                Player p = Player.m_localPlayer;
                if (p == null || SemanChar(__instance) != p) return;
                StatusEffect seWet = __instance.GetStatusEffect(SEMan.s_statusEffectWet);
                if (seWet == null || Effects.GetRace(p)?.Id != "ashkin") return;
                float pct = Mathf.Clamp(Plugin.AshkinWetPercent.Value, 0f, 100f);
                // At 0% Wet keeps its normal length.
                if (pct <= 0f) return;
                if (pct >= 100f) { __instance.RemoveStatusEffect(SEMan.s_statusEffectWet, true); return; }
                if (templateTtl <= 0f && ObjectDB.instance != null)
                {
                    StatusEffect template = ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectWet);
                    if (template != null) templateTtl = template.m_ttl;
                }
                if (templateTtl <= 0f) return;
                // For example, a template ttl of 120 at 25% gives a cap of 90. The live effect's
                // ttl is only ever lowered to this cap.
                float cap = templateTtl * (1f - pct / 100f);
                if (seWet.m_ttl > cap) seWet.m_ttl = cap;
            }
        }

        // During the Ashkin's grace the Cold is taken off now and then; keep it on until the grace is over.
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.RemoveStatusEffect), typeof(int), typeof(bool))]
        static class AshkinKeepCold
        {
            /// <summary>
            /// Blocks the removal of Cold only for the local Ashkin, and only while Freezing was
            /// tried within the last second and the grace delay has not run out.
            /// </summary>
            static bool Prefix(SEMan __instance, int nameHash)
            {
                if (nameHash != SEMan.s_statusEffectCold) return true;
                // Once Freezing attempts stop for more than a second, Cold can be removed again.
                if (Time.time - lastFreezeTry > 1f) return true;
                if (Time.time - freezeStart >= Plugin.AshkinFreezeDelay.Value) return true;
                Player p = SemanChar(__instance) as Player;
                return p == null || p != Player.m_localPlayer || Effects.GetRace(p)?.Id != "ashkin";
            }
        }

        // Frostborn never get Cold, nor Freezing at home; Mirewalkers never get wet.
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short))]
        static class BlockEnvironment
        {
            /// <summary>
            /// Setting a null result and returning false skips the original, so the blocked effect
            /// is never added.
            /// </summary>
            static bool Prefix(SEMan __instance, int nameHash, ref StatusEffect __result)
            {
                if (!Plugin.HomelandBonuses.Value) return true;
                Player p = SemanChar(__instance) as Player;
                RaceDef race = Effects.GetRace(p);
                if (race == null) return true;
                // Frostborn block Cold everywhere but Freezing only at home, and Mirewalkers block
                // Wet everywhere.
                bool blocked = (race.Id == "frostborn"
                        && (nameHash == SEMan.s_statusEffectCold
                            || (nameHash == SEMan.s_statusEffectFreezing && AtHome(p, race))))
                    || (race.Id == "mirewalkers" && nameHash == SEMan.s_statusEffectWet);
                if (!blocked) return true;
                __result = null;
                return false;
            }
        }
    }
}
