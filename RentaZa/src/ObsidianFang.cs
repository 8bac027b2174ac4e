using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RentaZa
{
    // Bleeding: a damage-over-time effect the obsidian knife puts on what it hits. Higher item quality deals more
    // per tick and lasts longer.
    public class SE_Bleed : StatusEffect
    {
        /// <summary>
        /// Per-tick damage; SetLevel overwrites it with the clamped item level.
        /// </summary>
        public float m_damagePerSecond = 1f;
        private int ticks;
        private float lastTime;
        private Character attacker;    // who to hold responsible for the damage, so kills credit it

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            // Quality below 1 acts as 1 and above 3 acts as 3, so a tick deals 1, 2 or 3 damage.
            int level = Mathf.Clamp(itemLevel, 1, 3);
            m_damagePerSecond = level;
            m_ttl = 2f + level;                // 3 / 4 / 5 seconds
        }

        public override void SetAttacker(Character a)
        {
            base.SetAttacker(a);
            attacker = a;
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            // A refreshed effect restarts m_time, so the tick count starts over with it.
            if (m_time < lastTime) ticks = 0;
            lastTime = m_time;
            if (m_character == null || m_character.IsDead()) return;
            // char effects tick on the zone owner
            ZNetView nv = m_character.GetComponent<ZNetView>();
            // Only the owning client applies the damage, so each tick lands once and not once per
            // client.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            // one tick per whole second elapsed, capped at the effect's lifetime; a long frame catches up
            int target = Mathf.Min(Mathf.FloorToInt(m_time + 0.001f), Mathf.RoundToInt(m_ttl));
            while (ticks < target && !m_character.IsDead())
            {
                ticks++;
                HitData hit = new HitData();
                hit.m_point = m_character.GetCenterPoint();
                hit.m_hitType = HitData.HitType.Undefined;
                hit.m_damage.m_damage = m_damagePerSecond;
                if (attacker != null) hit.m_attacker = attacker.GetZDOID();
                // The tick carries only plain damage, so the wound multiplier below never scales
                // it.
                m_character.ApplyDamage(hit, true, false);
            }
        }
    }

    internal static class ObsidianFang
    {
        internal const string SeName = "EmbT_Bleeding";
        internal const float ElementalTaken = 0.15f;

        internal static int BleedHash;

        internal static void Register()
        {
            SE_Bleed se = ScriptableObject.CreateInstance<SE_Bleed>();
            se.name = SeName;
            se.m_name = "Bleeding";
            se.m_ttl = 3f;
            BleedHash = se.name.GetStableHashCode();
            ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(se, false));
        }

        private static bool IsFang(ItemDrop.ItemData item)
        {
            return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == RaceCrafts.ObsidianFang;
        }

        // A local player's melee knife hit on a living creature with the obsidian knife carries the bleed,
        // unless the hit already carries another status effect.
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class FangHit
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                // BleedHash stays 0 until Register runs, so neither patch acts before then.
                if (hit == null || BleedHash == 0) return;
                if (hit.m_ranged || __instance == null || __instance.IsPlayer() || __instance.IsDead()) return;
                Player attacker = hit.GetAttacker() as Player;
                if (attacker == null || attacker != Player.m_localPlayer || hit.m_skill != Skills.SkillType.Knives) return;
                ItemDrop.ItemData item = attacker.GetCurrentWeapon();
                if (!IsFang(item)) return;
                if (hit.m_statusEffectHash != 0) return;    // another effect was bound already; never overwrite one

                // A hit without an item level takes the knife's quality, with 1 as the lowest.
                if (hit.m_itemLevel < 1) hit.m_itemLevel = (short)Mathf.Max(1, item.m_quality);
                hit.m_statusEffectHash = BleedHash;
            }
        }

        // The wound deepens damage from every element on a bleeding creature.
        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        private static class BleedingWound
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                // Players never take the extra elemental damage, even while bleeding.
                if (hit == null || BleedHash == 0 || __instance == null || __instance.IsPlayer()) return;
                SEMan se = __instance.GetSEMan();
                if (se == null || !se.HaveStatusEffect(BleedHash)) return;
                // Example: 20 fire on a bleeding creature becomes 23. Blunt, slash, pierce and
                // plain damage are left as they are.
                float m = 1f + ElementalTaken;
                hit.m_damage.m_fire *= m;
                hit.m_damage.m_frost *= m;
                hit.m_damage.m_lightning *= m;
                hit.m_damage.m_poison *= m;
                hit.m_damage.m_spirit *= m;
            }
        }
    }
}
