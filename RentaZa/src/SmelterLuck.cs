using HarmonyLib;
using UnityEngine;

namespace RentaZa
{
    /// <summary>
    /// Smelter's Luck: a coal-fuelled smelter within 30 m of the local player has a chance,
    /// for each bar it produces, of producing an extra one.
    /// </summary>
    [HarmonyPatch(typeof(Smelter), "Spawn")]
    internal static class SmelterLuck
    {
        private static void Prefix(Smelter __instance, object[] __args)
        {
            // The count is the second argument.
            if (__instance == null || __args == null || __args.Length < 2 || !(__args[1] is int n) || n <= 0) return;
            var player = Player.m_localPlayer;
            if (player == null || !Progress.Loaded) return;
            float chance = Talents.V("smelt.extra");
            if (chance <= 0f) return;
            var fuel = __instance.m_fuelItem;
            // Only coal-fuelled smelters qualify, matched by the fuel item's object name.
            if (fuel == null || fuel.gameObject.name != "Coal") return;
            if (Vector3.Distance(player.transform.position, __instance.transform.position) > 30f) return;
            int extra = 0;
            // One independent roll per bar. With a chance of 0.25 and 4 bars, you expect 1 extra,
            // and can get up to 4.
            for (int i = 0; i < n; i++)
                if (Random.value < chance) extra++;
            if (extra <= 0) return;
            __args[1] = n + extra;
            player.Message(MessageHud.MessageType.TopLeft, $"Smelter's Luck: +{extra}{(extra == 1 ? " bar" : " bars")}");
        }
    }
}
