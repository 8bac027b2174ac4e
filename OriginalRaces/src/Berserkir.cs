using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using UnityEngine.UI;

namespace OriginalRaces
{
    // Berserkr's own adrenaline meter and Rage.
    //
    //  * The native AddAdrenaline is blocked for Berserkir outright
    //    (Valheim's Player routes damage hits and blocks through it
    //    too); the meter here is filled by hits dealt and taken.
    //  * With the adrenaline HUD on, the native bar mirrors the meter,
    //    and during Rage it counts the rage down instead. Its visible
    //    maximum is raised to the configured maximum, and its position
    //    is shifted by the configured offsets.
    internal static class Berserkir
    {
        // ---- meter ----
        internal static float Adrenaline;   // 0..AdrenalineMax
        /// <summary>
        /// Grows by frame time only while the meter bleeds; it is reset to zero whenever bleeding
        /// stops, so a new dry spell never starts with banked time.
        /// </summary>
        static float decayTimer;            // seconds of dry spell banked

        /// <summary>
        /// Starting far in the past makes combat and Frenzy read as long over before the first hit.
        /// </summary>
        static float lastCombat = -999f;
        static float lastHit = -999f;
        static bool raging;
        static float rageEnds;
        static int streak;
        static int stacks;          // current Frenzy stacks
        static SE_Stats rage;   // see BuildRage
        static Vector2? hudOrigin;   // unshifted native HUD offset
        static float rageLongest;    // longest Rage seen, for the remaining-time bar
        static FrenzyEffect frenzySe;

        // One-line Frenzy indicator for the effects list: "3/10" right-
        // aligned by the game, so the number of rising stacks is there at
        // a glance, not only in a tooltip.
        internal class FrenzyEffect : SE_Stats
        {
            /// <summary>
            /// Empty text when there are no stacks, so no number is shown.
            /// </summary>
            public override string GetIconText() =>
                Berserkir.stacks > 0 ? Berserkir.stacks + "/" + Berserkir.FrenzyMax : "";
        }

        // ---------- Rage timing ----------

        // How the rage is doing, for the bars and effect-screen mods: the longest
        // duration the current (or latest) rage has had - stepped up if
        // bonus time is added - and the seconds left in it.
        internal static float RageTotal =>
            Mathf.Max(rageLongest, RageSecondsLeft, 1f);

        internal static float RageSecondsLeft =>
            raging ? Mathf.Max(0f, rageEnds - Time.time) : 0f;

        // ---------- Public state for the custom HUD & icon ----------
        internal static bool InRage => raging;
        internal static int FrenzyStacks => stacks;
        internal static int FrenzyMaxStacks => FrenzyMax;
        internal static float MaxAdrenaline =>
            Mathf.Max(1f, Plugin.AdrenalineMax.Value + TalentHooks.V("adr.max"));
        static int FrenzyStart =>
            Mathf.Max(1, Plugin.FrenzyStartHit.Value - Mathf.RoundToInt(TalentHooks.V("frenzy.earlier")));
        static int FrenzyMax =>
            Plugin.FrenzyMaxStacks.Value + Mathf.RoundToInt(TalentHooks.V("frenzy.stacks"));
        // What one Frenzy stack adds to attack speed.
        internal static float FrenzySpeedPerStack =>
            Plugin.FrenzySpeedPerStack.Value + TalentHooks.V("frenzy.speed");
        internal static float RageSeconds =>
            Plugin.RageSeconds.Value + TalentHooks.V("power.duration");

        // Taking hits or charging keeps combat warm; the pool and the
        // decay only start once it runs dry (this fight is over).
        static bool InCombat => Time.time - lastCombat < 8f;

        // Called by Effects when Winter Rage learns of a rage that is
        // already running: time added here is time the rage lasts.
        internal static void ExtendRage(float seconds)
        {
            // Does nothing outside Rage or for zero or negative time.
            if (!raging || seconds <= 0f) return;
            rageEnds += seconds;
            // Raises the longest duration so RageTotal covers the added time.
            if (rageEnds - Time.time > rageLongest) rageLongest = rageEnds - Time.time;
            var seman = Player.m_localPlayer != null
                ? Player.m_localPlayer.GetSEMan() : null;
            // Relies on BuildRage having run. The status effect's own timer is lengthened too, so
            // it does not drop before rageEnds.
            var active = seman != null ? seman.GetStatusEffect(rage.NameHash()) : null;
            if (active != null) active.m_ttl += seconds;
        }

        static bool IsBerserk(Player p) =>
            p != null && Effects.Is(p, r => r.Berserk);

        // ---------- Rage SE ----------

        internal static StatusEffect BuildRage()
        {
            // Kept in a field because Update and ExtendRage use this same instance to add, remove
            // and look up the rage.
            rage = ScriptableObject.CreateInstance<SE_Stats>();
            rage.name = "RotR_BerserkirRage";
            rage.m_name = "Berserkir Rage";
            rage.m_tooltip = "Nothing can kill you while the rage lasts. Every blow costs blood.";
            rage.m_icon = Portraits.PowerIcon(PowerKind.BerserkirRage) ?? Portraits.Icon("berserkir");
            return rage;
        }

        // ---------- Frenzy weapon set ----------

        // Weapons that build Frenzy: fists (if enabled) and axes other
        // than plain two-handed ones.
        //
        // The axe type is not in SharedData: one axe-skill enum drives
        // both. Skill and item type are logged once per weapon, so
        // misclassification shows up in the log.
        static readonly HashSet<string> loggedWeapons = new HashSet<string>();

        static bool IsFrenzyWeapon(ItemDrop.ItemData w)
        {
            if (w == null) return false;
            // Dual picks never build Frenzy, whatever their skill.
            if (Dwegir.IsDualPick(w)) return false;
            var skill = w.m_shared.m_skillType;
            if (skill == Skills.SkillType.Unarmed) return Plugin.FrenzyFists.Value;
            if (skill != Skills.SkillType.Axes) return false;
            if (IsTwoHandedAxe(w)) return false;
            // Without FrenzyAllAxes, only axes whose item type is two-handed (left or right)
            // count, and IsTwoHandedAxe has already turned away the plain ones.
            if (Plugin.FrenzyAllAxes.Value) return true;
            return w.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                || w.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon;
        }

        // As of now this is specific for current implementation of axes, which are one "tool/weapon" with 2 attack animations.
        internal static bool IsTwoHandedAxe(ItemDrop.ItemData w)
        {
            if (w == null || w.m_shared.m_skillType != Skills.SkillType.Axes) return false;
            if (w.m_shared.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeapon) return false;
            // A missing attack reads as an empty animation name, which never matches "dual".
            var anim = ((w.m_shared.m_attack == null ? null : w.m_shared.m_attack.m_attackAnimation) ?? "");
            if (anim.IndexOf("dual", System.StringComparison.OrdinalIgnoreCase) >= 0) return false;
            var prefab = w.m_dropPrefab != null ? w.m_dropPrefab.name.ToLowerInvariant() : "";
            // A two-handed axe whose prefab name carries "berzerkr" or "dual" is not treated as
            // plain.
            return !prefab.Contains("berzerkr") && !prefab.Contains("dual");
        }

        // Logs the skill/item type of a weapon the first time it is seen.
        static void LogWeaponOnce(ItemDrop.ItemData w, bool counts)
        {
            if (w == null) return;
            var key = w.m_dropPrefab != null ? w.m_dropPrefab.name : w.m_shared.m_name;
            // HashSet.Add returns false for a key already seen, so each prefab (or item name) is
            // logged once per session.
            if (!loggedWeapons.Add(key)) return;
            Plugin.Log.LogInfo("Berserkir frenzy: " + key + " (skill " + w.m_shared.m_skillType
                + ", " + w.m_shared.m_itemType + ") "
                + (counts ? "builds frenzy stacks" : "does not build frenzy (only one-handed axes, dual axes and fists do)"));
        }

        internal static StatusEffect BuildFrenzy()
        {
            frenzySe = ScriptableObject.CreateInstance<FrenzyEffect>();
            frenzySe.name = "RotR_BerserkirFrenzy";
            frenzySe.m_name = "Frenzy";
            frenzySe.m_tooltip = "Hits in a row with one-handed axes, dual axes or fists make you attack faster. Each stack costs a little blood; stacks fade after a few seconds without a hit.";
            frenzySe.m_icon = Portraits.IconSprite("Fx_Overflow") ?? Portraits.Icon("berserkir");
            // Added and removed by SyncFrenzyIcon from the stack count, not by a timer.
            frenzySe.m_ttl = 0f;
            return frenzySe;
        }

        // Keeps the game's own effect entry in step with the stack
        // count, so the effects list shows "3/10" while the swings get
        // faster. The game draws the icon text itself.
        static void SyncFrenzyIcon(Player p)
        {
            // Only the local player's list is touched, and only once BuildFrenzy has run.
            if (frenzySe == null || p != Player.m_localPlayer) return;
            var seman = p.GetSEMan();
            bool has = seman.HaveStatusEffect(frenzySe.NameHash());
            // Adds or removes only when presence and stack count disagree, so calling it every
            // frame does nothing most of the time.
            if (stacks > 0 && !has) seman.AddStatusEffect(frenzySe, false, 0, 0f, -1);
            else if (stacks <= 0 && has) seman.RemoveStatusEffect(frenzySe.NameHash(), true);
        }

        // ---------- Meter ----------

        static readonly AccessTools.FieldRef<Player, float> AdrenalineField =
            AccessTools.FieldRefAccess<Player, float>("m_adrenaline");
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> TrinketField =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_trinketItem");

        static void PayHp(Player p, float percent)
        {
            // Percent of maximum health, never taking health below 1: with 200 max health and 2%,
            // a payment costs 4.
            float cost = p.GetMaxHealth() * percent / 100f;
            p.SetHealth(Mathf.Max(1f, p.GetHealth() - cost));
        }

        internal static void Update(Player p, float dt)
        {
            if (!IsBerserk(p))
            {
                // The native field is zeroed only if this code wrote to it, so another race's bar
                // is left alone.
                if (mirrored) { AdrenalineField(p) = 0f; mirrored = false; }
                Adrenaline = 0f;
                stacks = 0; streak = 0; raging = false;
                SyncFrenzyIcon(p);
                return;
            }
            float now = Time.time;
            float max = MaxAdrenaline;

            // Frenzy fades when the swings stop.
            if ((stacks > 0 || streak > 0) && now - lastHit > Plugin.FrenzyDecaySeconds.Value)
            { stacks = 0; streak = 0; }
            // Runs after the fade check, so a fade just now also removes the icon.
            SyncFrenzyIcon(p);

            // Starts only on a full meter and never for a dead player.
            if (!raging && Adrenaline >= max && !p.IsDead())
            {
                raging = true;
                rageEnds = now + RageSeconds;
                rageLongest = RageSeconds;
                // The status effect gets the same length as rageEnds before it is added.
                rage.m_ttl = RageSeconds;
                // Fist-scale, like every other Berserk number.
                rage.m_speedModifier = Plugin.RageSpeed.Value + TalentHooks.V("rage.speed");
                p.GetSEMan().AddStatusEffect(rage, true, 0, 0f, -1);
                PowerVfx.Play(p, PowerVfx.Kind.Rage, 1.5f);
                p.Message(MessageHud.MessageType.Center, "BERSERKIR RAGE", 0, null, false);
                Plugin.Log.LogInfo("Berserkir Rage started (" + RageSeconds + " s).");
                TalentHooks.RaisePower("BerserkirRage", p.transform.position);
            }
            if (raging)
            {
                // Ends on time or on death; death skips the end heal below.
                if (now >= rageEnds || p.IsDead())
                {
                    raging = false;
                    // The meter left after Rage is the larger of the kept share and the combat
                    // floor: max 100 with rage.keep 0.3 leaves 30.
                    Adrenaline = Mathf.Max(max * Mathf.Clamp01(TalentHooks.V("rage.keep")),
                        InCombat ? TalentHooks.V("adr.floor") : 0f);
                    p.GetSEMan().RemoveStatusEffect(rage.NameHash(), true);
                    float heal = TalentHooks.V("rage.healEnd");
                    if (heal > 0f && !p.IsDead()) p.Heal(p.GetMaxHealth() * heal, true);
                    Plugin.Log.LogInfo("Berserkir Rage ended; adrenaline " + Adrenaline.ToString("0") + ".");
                    TalentHooks.RaiseRageEnded();
                }
            }

            // Dry spell bleeds the meter away.
            if (!raging && Adrenaline > 0f && now - lastCombat > 5f)
            {
                decayTimer += dt;
                // With a decay time of 2 s and adr.decaySlow 0.5, one point goes every 4 s; the
                // divisor never falls below 0.05.
                float step = Mathf.Max(0.1f, Plugin.AdrenalineDecaySeconds.Value)
                    / Mathf.Max(0.05f, 1f - TalentHooks.V("adr.decaySlow"));
                float floor = InCombat ? TalentHooks.V("adr.floor") : 0f;
                while (decayTimer >= step)
                {
                    decayTimer -= step;
                    // Never drops below the floor, but a meter already under the floor keeps
                    // falling by no more than to its own value, so it is never raised: floor 20
                    // and 20.5 gives 20, 10 stays 10.
                    Adrenaline = Mathf.Max(Mathf.Min(floor, Adrenaline), Adrenaline - 1f);
                }
            }
            else decayTimer = 0f;

            // With the HUD on, the native bar mirrors the meter, and
            // during Rage it counts the remaining rage down.
            if (Plugin.ShowAdrenalineHud.Value)
            {
                AdrenalineField(p) = raging
                    ? max * Mathf.Clamp01((rageEnds - now) / RageTotal) : Adrenaline;
                mirrored = true;
            }
            else if (mirrored)
            {
                AdrenalineField(p) = 0f;
                mirrored = false;
            }
            // Runs every frame so the offsets follow config changes.
            ApplyHudOffset();

            // No trinkets: remove one slipped on by drag and drop.
            var t = TrinketField(p);
            // Catches a trinket that reached the slot despite NoTrinkets.
            if (t != null)
            {
                p.UnequipItem(t, false);
                p.Message(MessageHud.MessageType.Center, "Berserkir cannot wear trinkets", 0, null, false);
            }
        }

        // ---------- Native adrenaline bar ----------

        static bool mirrored;

        // The meter is filled here, never through the game's own
        // adrenaline gain.
        [HarmonyPatch(typeof(Player), "AddAdrenaline")]
        static class BlockNativeAdrenaline
        {
            /// <summary>
            /// Returning false skips the native gain for Berserkir only.
            /// </summary>
            static bool Prefix(Player __instance) => !IsBerserk(__instance);
        }

        // The bar's maximum is raised to the configured one.
        [HarmonyPatch(typeof(Player), nameof(Player.GetMaxAdrenaline))]
        static class MaxAdrenalineBar
        {
            /// <summary>
            /// Low priority runs this postfix after others, so its value is the one that stays.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            static void Postfix(Player __instance, ref float __result)
            {
                if (IsBerserk(__instance) && Plugin.ShowAdrenalineHud.Value)
                    __result = MaxAdrenaline;
            }
        }

        // The configured offsets are added to the bar's first seen
        // position on every update; the position is forgotten when the
        // HUD goes away.
        static void ApplyHudOffset()
        {
            var hud = Hud.instance;
            // The origin is dropped with the HUD and read again when it comes back.
            if (hud == null || hud.m_adrenalineBarRoot == null) { hudOrigin = null; return; }
            var rt = hud.m_adrenalineBarRoot;
            if (hudOrigin == null) hudOrigin = rt.anchoredPosition;
            // Offsets are added to the first seen position, not to the current one, so they never
            // pile up: origin (0, -40) with X 10 and Y 5 gives (10, -35).
            var want = hudOrigin.Value + new Vector2(Plugin.AdrenalineHudX.Value, Plugin.AdrenalineHudY.Value);
            if (rt.anchoredPosition != want) rt.anchoredPosition = want;
        }

        // ---------- Damage: charge on hit, pay in Rage ----------

        static void OnHitDealt(Player p)
        {
            float now = Time.time;
            lastCombat = now;
            if (!raging)
            {
                // Capped at the maximum; during Rage hits charge nothing and cost blood instead.
                Adrenaline = Mathf.Min(MaxAdrenaline,
                    Adrenaline + Plugin.AdrenalinePerHitDealt.Value + TalentHooks.V("adr.dealt"));
            }
            else
            {
                // rage.hpCost 0.25 pays 75% of the configured cost; at 1 or more a hit costs
                // nothing.
                PayHp(p, Plugin.RageHitHpPercent.Value * Mathf.Clamp01(1f - TalentHooks.V("rage.hpCost")));
            }
            // Frenzy: consecutive hits with a Frenzy weapon tighten the
            // swings. Only what the game exposes: the attack animation's
            // speed, restored each frame (see FrenzySpeed).
            var w = p.GetCurrentWeapon();
            bool counts = IsFrenzyWeapon(w);
            LogWeaponOnce(w, counts);
            if (counts)
            {
                // lastHit still holds the previous hit here, so this measures the gap between
                // hits; it is set only at the end.
                if (now - lastHit > Plugin.FrenzyDecaySeconds.Value) { streak = 0; stacks = 0; }
                streak++;
                if (streak >= FrenzyStart && stacks < FrenzyMax)
                {
                    stacks++;
                    // Blood is paid only when a stack is gained, so hits at full stacks cost
                    // nothing extra.
                    PayHp(p, Plugin.FrenzyHpPercent.Value * Mathf.Clamp01(1f - TalentHooks.V("frenzy.hpCost")));
                    Plugin.Log.LogDebug("Frenzy stack " + stacks + " (+" + (stacks * FrenzySpeedPerStack * 100f).ToString("0") + "% attack speed)");
                }
            }
            lastHit = now;
        }

        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        static class HitDealt
        {
            [HarmonyPriority(Priority.Low)]
            static void Postfix(Character __instance, HitData hit)
            {
                var local = Player.m_localPlayer;
                if (local == null) return;
                // Only the local player's hits on other characters count.
                if (__instance == local || hit == null || !IsBerserk(local)) return;
                if (hit.GetAttacker() != local) return;
                // A target already dead after the hit neither charges nor stacks.
                if (__instance.IsDead()) return;
                OnHitDealt(local);
            }
        }

        // ---------- Damage: charge on take ----------

        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        static class HitTaken
        {
            [HarmonyPriority(Priority.Low)]
            static void Postfix(Character __instance, HitData hit)
            {
                var local = Player.m_localPlayer;
                if (local == null || __instance != local || !IsBerserk(local)) return;
                // In Rage, health is held at 1 right after the damage lands, even for self-hits
                // and zero-damage hits.
                if (raging && local.GetHealth() < 1f) local.SetHealth(1f);
                // Self-hits and hits without damage never charge the meter or keep combat warm.
                if (hit == null || hit.GetAttacker() == local || hit.GetTotalDamage() <= 0f) return;
                lastCombat = Time.time;   // taking hits keeps the meter from bleeding
                if (raging) return;       // hits are total then
                Adrenaline = Mathf.Min(MaxAdrenaline,
                    Adrenaline + Plugin.AdrenalinePerHitTaken.Value + TalentHooks.V("adr.taken"));
            }
        }

        // Rage is total: no death while it lasts.
        [HarmonyPatch(typeof(Character), nameof(Character.CheckDeath))]
        static class NoDeathInRage
        {
            static bool Prefix(Character __instance)
            {
                // Returning false skips the death check for the local player while raging; health
                // is lifted to 1 if it reached 0.
                if (!raging || __instance != Player.m_localPlayer) return true;
                if (__instance.GetHealth() <= 0f) __instance.SetHealth(1f);
                return false;
            }
        }

        static readonly AccessTools.FieldRef<Attack, Humanoid> AttackChar =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon =
            AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");

        // Axe and fist attacks of a Berserkir cost less stamina.
        [HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackStamina))]
        static class AxeStamina
        {
            [HarmonyPriority(Priority.Low)]
            static void Postfix(Attack __instance, ref float __result)
            {
                // Non-player attackers are left untouched.
                var p = AttackChar(__instance) as Player;
                var w = AttackWeapon(__instance);
                if (p == null || w == null || !IsBerserk(p) || Dwegir.IsDualPick(w) || IsTwoHandedAxe(w)) return;
                if (w.m_shared.m_skillType != Skills.SkillType.Axes && w.m_shared.m_skillType != Skills.SkillType.Unarmed) return;
                // 25% gives ×0.75; 100% or more makes the attack free, and a negative value is
                // clamped so it never costs more.
                __result = __result * Mathf.Clamp01(1f - Plugin.AxeStaminaPercent.Value / 100f);
            }
        }

        static readonly AccessTools.FieldRef<CharacterAnimEvent, Animator> AnimField =
            AccessTools.FieldRefAccess<CharacterAnimEvent, Animator>("m_animator");
        static readonly AccessTools.FieldRef<CharacterAnimEvent, Character> AnimCharField =
            AccessTools.FieldRefAccess<CharacterAnimEvent, Character>("m_character");

        static float lastSet;
        static float lastBase = 1f;

        // Frenzy: while stacked, the attack animation runs faster, so
        // its frames - and the whole swing - come out sooner.
        // Animator.speed scales every clip.
        //
        // Runs after the native update; once the stacks or the attack
        // are over, the speed is put back to the base it had.
        [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
        static class FrenzySpeed
        {
            [HarmonyPriority(Priority.Low)]
            static void Postfix(CharacterAnimEvent __instance)
            {
                var p = Player.m_localPlayer;
                if (p == null || AnimCharField(__instance) != p) return;
                var anim = AnimField(__instance);
                if (anim == null) return;

                if (stacks > 0 && p.InAttack() && IsFrenzyWeapon(p.GetCurrentWeapon()))
                {
                    // Leaves a stopped Animator stopped.
                    if (anim.speed < 0.01f) return;   // paused by another system
                    // A fresh base whenever the speed is not our own
                    // value: the game's own Animator.speed changes are
                    // respected, only a re-set of our own value would
                    // double it up.
                    if (!Mathf.Approximately(anim.speed, lastSet)) lastBase = anim.speed;
                    // Base 1, 3 stacks and 0.05 per stack gives speed 1.15.
                    lastSet = lastBase * (1f + stacks * FrenzySpeedPerStack);
                    anim.speed = lastSet;
                }
                else if (lastSet > 0f)
                {
                    // The base is put back only if the speed is still the value set here; a speed
                    // changed since by another system is kept.
                    if (Mathf.Approximately(anim.speed, lastSet)) anim.speed = lastBase;
                    lastSet = 0f;
                }
            }
        }

        // ---------- No trinkets (refuse the slot entirely) ----------

        // Unequip alone left a brief empty-slot animation; refusing the
        // equip outright does not.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        static class NoTrinkets
        {
            static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                // Only trinkets are refused; every other item goes to the native equip.
                if (item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trinket) return true;
                var p = __instance as Player;
                // IsBerserk is false for a null, so non-player humanoids equip as usual.
                if (!IsBerserk(p)) return true;
                if (p == Player.m_localPlayer)
                    p.Message(MessageHud.MessageType.Center, "Berserkir cannot wear trinkets", 0, null, false);
                // The refusal reports failure to the caller and skips the native equip.
                __result = false;
                return false;
            }
        }
    }
}
