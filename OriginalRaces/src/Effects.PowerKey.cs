/*
 * Stops the game's "Hide" button from registering while the local player has a race and holds the
 * power key's main key, so pressing the power key does not also holster.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace OriginalRaces
{
    internal static partial class Effects
    {
        // Holding the power key keeps the game's holster ("Hide") from firing.
        [HarmonyPatch(typeof(ZInput), "GetButtonDown", new Type[] { typeof(string) })]
        private static class PowerKeyNotHolster
        {
            // A Harmony prefix on ZInput.GetButtonDown(string). Returning true lets the game's own
            // check run. Returning false skips that check and reports the press as not down
            // through __result.
            private static bool Prefix(string name, ref bool __result)
            {
                if (name != "Hide" || Player.m_localPlayer == null || Effects.GetRace(Player.m_localPlayer) == null)
                {
                    return true;
                }
                // Only the main key is tested, so any modifiers in the shortcut are ignored.
                // KeyCode.None never blocks the holster.
                KeyCode main = Plugin.PowerKey.Value.MainKey;
                if (main != KeyCode.None && BepInEx.UnityInput.Current.GetKey(main))
                {
                    __result = false;
                    return false;
                }
                return true;
            }
        }
    }
}
