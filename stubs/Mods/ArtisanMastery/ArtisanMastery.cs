// Stand-in for the Artisan Mastery mod (Dreanegade.Artisan_Mastery), which cannot be had here: only what the plugins
// look at, its dual pickaxe items (prefabs named PickaxeDualMiner*), made from the game's pickaxe through Jotunn.
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace ArtisanMastery
{
    [BepInPlugin("Dreanegade.Artisan_Mastery", "Artisan Mastery", "1.0.0")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class ArtisanMastery : BaseUnityPlugin
    {
        private void Awake()
        {
            PrefabManager.OnVanillaPrefabsAvailable += AddDualPicks;
        }

        private static void AddDualPicks()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= AddDualPicks;
            ItemManager.Instance.AddItem(new CustomItem("PickaxeDualMinerAntler", "PickaxeAntler", new ItemConfig { Name = "Dual antler pickaxes" }));
        }
    }
}
