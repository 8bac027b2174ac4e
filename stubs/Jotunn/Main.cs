// Stand-in for Jotunn's Main plugin: a plugin itself (so hard dependencies on it hold) that hooks the game's prefab registries.
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public partial class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        internal const string ModName = "Jotunn";
        internal const string Version = "1.0.0";

        private static bool patched;

        /// <summary>
        /// Starts the managers afresh and, once per process, postfixes ObjectDB.Awake and ZNetScene.Awake so the
        /// registered status effects, items and recipes are put into each new ObjectDB and ZNetScene.
        /// </summary>
        private void Awake()
        {
            ItemManager.Reset();
            PrefabManager.Reset();
            if (!patched)
            {
                Harmony harmony = new Harmony(ModGuid);
                harmony.Patch(AccessTools.Method(typeof(ObjectDB), "Awake"), postfix: new HarmonyMethod(typeof(Main), nameof(PrefabsAwake)));
                harmony.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"), postfix: new HarmonyMethod(typeof(Main), nameof(PrefabsAwake)));
                patched = true;
            }
        }

        private static void PrefabsAwake()
        {
            ItemManager.Instance.Register();
            PrefabManager.Instance.CheckVanillaPrefabs();
        }
    }
}
