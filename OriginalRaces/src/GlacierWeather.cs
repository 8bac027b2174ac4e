using System;
using HarmonyLib;

namespace OriginalRaces
{
    // While Glacier Skin is active, a wintry storm around the local player is
    // forced to give way to the calmer weather its name points to. Once the
    // power ends, the forced weather is released again.
    internal static class GlacierWeather
    {
        private static readonly HarmonyLib.AccessTools.FieldRef<EnvMan, string> ForceEnv
            = HarmonyLib.AccessTools.FieldRefAccess<EnvMan, string>("m_forceEnv");
        private static readonly HarmonyLib.AccessTools.FieldRef<EnvMan, System.Collections.Generic.List<EnvSetup>> Envs
            = HarmonyLib.AccessTools.FieldRefAccess<EnvMan, System.Collections.Generic.List<EnvSetup>>("m_environments");

        // env name this power is holding forced, or null
        private static string calmedTo;

        internal static string CurrentName()
        {
            return EnvMan.instance != null && EnvMan.instance.GetCurrentEnvironment() is EnvSetup env ? env.m_name : "(none)";
        }

        // a storm by name that is also wintry
        private static bool IsStorm(EnvSetup env)
        {
            if (env == null || string.IsNullOrEmpty(env.m_name)) return false;
            string name = env.m_name.ToLowerInvariant();
            // "blizzard" alone passes both the storm test and the wintry test.
            bool stormy = name.Contains("storm") || name.Contains("blizzard");
            bool wintry = name.Contains("snow") || name.Contains("blizzard") || env.m_isFreezing
                || env.m_isFreezingAtNight || env.m_isCold;
            return stormy && wintry;
        }

        // the weather that calms a storm: its own dying phase when the world
        // has one ("SnowStorm" → "Snow"), else the non-storm env named Snow
        private static EnvSetup CalmFor(EnvSetup storm)
        {
            var envs = Envs(EnvMan.instance);
            if (envs == null) return null;
            // Strips the storm part of the name to find its dying phase. For example, "Storm_Snow"
            // loses "Storm" to become "_Snow", and Trim then drops the left-over separator to give
            // "Snow".
            string dying = storm.m_name.Replace("SnowStorm", "Snow").Replace("Snowstorm", "Snow")
                .Replace("Blizzard", "Snow").Replace("Storm", "").Replace("blizzard", "snow")
                .Replace("storm", "").Trim('_', ' ');
            EnvSetup fallback = null;
            foreach (EnvSetup env in envs)
            {
                // Storms are skipped, so the result is never another storm; when several envs are
                // named "Snow", the last one is the fallback.
                if (env == null || IsStorm(env)) continue;
                if (env.m_name == dying) return env;
                if (env.m_name == "Snow") fallback = env;
            }
            return fallback;
        }

        // forces the calm weather while the power is active and drops it again
        // once inactive; weather that something else forced is left alone
        internal static void Tick(bool glacierActive)
        {
            EnvMan env = EnvMan.instance;
            if (env == null) return;
            if (!glacierActive)
            {
                if (calmedTo != null)
                {
                    // Released only if the forced env is still the one set here; a force that
                    // something else put in place since is kept.
                    if (ForceEnv(env) == calmedTo) env.SetForceEnvironment("");
                    calmedTo = null;
                }
                return;
            }
            // Nothing to do while a calm env is already held or another force is in place, so an
            // outside force is never overridden.
            if (calmedTo != null || !string.IsNullOrEmpty(ForceEnv(env))) return;

            EnvSetup current = env.GetCurrentEnvironment();
            if (!IsStorm(current)) return;
            EnvSetup calmer = CalmFor(current);
            if (calmer == null)
            {
                Plugin.Log.LogInfo("Glacier Skin: no calm weather found for " + current.m_name);
                return;
            }
            env.SetForceEnvironment(calmer.m_name);
            calmedTo = calmer.m_name;
            Plugin.Log.LogInfo("Glacier Skin calms " + current.m_name + " to " + calmer.m_name);
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "The storm falls quiet around you");
        }
    }
}
