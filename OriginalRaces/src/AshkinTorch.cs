namespace OriginalRaces
{
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using HarmonyLib;
    using UnityEngine;

    // Ashkin torch perks, for hits by the local Ashkin player with a torch in hand that
    // use the torch's own skill:
    //   damage: the hit is scaled up against untamed non-player characters;
    //   burn time: Burning's ttl is lengthened from its cached base ttl while such a
    //     fire hit is being received;
    //   durability: the torch's durability drain is scaled down.
    internal static class AshkinTorch
    {
        private static bool IsAshkin(Player p)
        {
            RaceDef race = Effects.GetRace(p);
            return race != null && race.Id == "ashkin";
        }

        private static bool TorchInHand(Humanoid h)
        {
            ItemDrop.ItemData wep = h != null ? h.GetCurrentWeapon() : null;
            return wep != null && wep.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch;
        }

        // the local Ashkin player's hit with the torch in hand, made with the torch's skill
        private static bool LocalTorchHit(HitData hit)
        {
            Player pl = hit?.GetAttacker() as Player;
            // Only the local player's hits count, so another client's Ashkin gets no boost here.
            if (pl == null || pl != Player.m_localPlayer || !IsAshkin(pl) || !TorchInHand(pl)) return false;
            ItemDrop.ItemData torch = pl.GetCurrentWeapon();
            // A hit made with a different skill while holding the torch does not count.
            return hit.m_skill == torch.m_shared.m_skillType;
        }

        // --- damage to monsters ----------------------------------------------------
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class TorchDamage
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                // Players and tamed creatures take normal damage.
                if (hit == null || __instance == null || __instance.IsPlayer() || __instance.IsTamed()) return;
                float bonus = Plugin.AshkinTorchDamage.Value / 100f;
                // A setting of 50 multiplies all damage types by 1.5. Zero or a negative value
                // leaves the hit unchanged.
                if (bonus > 0f && LocalTorchHit(hit)) hit.m_damage.Modify(1f + bonus);
            }
        }

        // set while a torch hit with fire damage is being received
        [System.ThreadStatic] private static bool torchBurn;

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class TorchBurnMark
        {
            private static void Prefix(HitData hit)
            {
                // Set anew for each received hit. The Finalizer clears it even if the damage call
                // throws, so the mark can't carry over to a later unrelated burn.
                torchBurn = hit != null && hit.m_damage.m_fire > 0f && LocalTorchHit(hit);
            }
            private static void Finalizer() { torchBurn = false; }
        }

        // --- burn (SE_Burning, owned by the victim) --------------------------------
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<SE_Burning, float[]>
            burnBase = new System.Runtime.CompilerServices.ConditionalWeakTable<SE_Burning, float[]>();

        [HarmonyPatch(typeof(SE_Burning), nameof(SE_Burning.AddFireDamage))]
        private static class TorchBurnTime
        {
            private static void Prefix(SE_Burning __instance)
            {
                if (__instance == null) return;
                // The ttl seen the first time is stored as the base, so repeated hits scale from
                // it instead of compounding. With base 5 and 100, the ttl becomes 10, and a later
                // non-torch fire hit resets it to 5.
                float[] ttl = burnBase.GetValue(__instance, s => new float[] { s.m_ttl });
                // A negative setting is clamped to no extension.
                float mult = torchBurn ? Mathf.Max(0f, Plugin.AshkinTorchBurn.Value / 100f) : 0f;
                __instance.m_ttl = ttl[0] * (1f + mult);
            }
        }

        // --- torch durability ------------------------------------------------------
        // the drain amount passed to DrainEquipedItemDurability is divided by (1 + bonus)
        [HarmonyPatch]
        private static class TorchDurability
        {
            private static MethodBase TargetMethod() =>
                AccessTools.Method(typeof(Humanoid), "DrainEquipedItemDurability");
            /// <summary>
            /// The patch is skipped when the method does not exist.
            /// </summary>
            private static bool Prepare() => TargetMethod() != null;

            private static void Prefix(Humanoid __instance, object[] __args)
            {
                if (__args == null || __args.Length < 2) return;
                ItemDrop.ItemData item = __args[0] as ItemDrop.ItemData;
                // Arguments are read by position: the item first, then the drain amount as a
                // float.
                if (!(__args[1] is float damage) || item == null
                    || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch) return;
                Player pl = __instance as Player;
                float reduce = Plugin.AshkinTorchDurability.Value / 100f;
                // Applies to any Ashkin Player carrying a torch item, not only the local one.
                if (pl == null || reduce <= 0f || !IsAshkin(pl)) return;
                // A setting of 50 divides the drain by 1.5, so a drain of 1 becomes about 0.67.
                __args[1] = damage / (1f + reduce);
            }
        }
    }
}
