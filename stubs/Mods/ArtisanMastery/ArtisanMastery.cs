// Stand-in for the Artisan Mastery mod (Dreanegade.Artisan_Mastery), which cannot be had here: only what the plugins
// look at, its dual pickaxe items (prefabs named PickaxeDualMiner*), made from the game's pickaxe through Jotunn and
// swung as axes: they train Axes.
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
            CustomItem dual = new CustomItem("PickaxeDualMinerAntler", "PickaxeAntler", new ItemConfig { Name = "Dual antler pickaxes" });
            dual.ItemDrop.m_itemData.m_shared.m_skillType = Skills.SkillType.Axes;
            ItemManager.Instance.AddItem(dual);
        }
    }
}
