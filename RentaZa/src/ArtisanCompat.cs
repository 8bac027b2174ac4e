using BepInEx.Bootstrap;
using System;

namespace RentaZa
{
    // Makes the Artisan Mastery mod's dual pickaxes count as pickaxes.
    internal static class ArtisanCompat
    {
        internal const string Guid = "Dreanegade.Artisan_Mastery";
        internal const string ModName = "Artisan Mastery";
        private const string DualPrefix = "PickaxeDualMiner";

        internal static bool Installed =>
            Chainloader.PluginInfos.ContainsKey(Guid);

        internal static bool IsDualPick(ItemDrop.ItemData w)
        {
            // A null item or one without a drop prefab is never a dual pickaxe. The ordinal prefix
            // match also accepts any prefab whose name only begins with the dual miner name.
            return w?.m_dropPrefab != null
                && w.m_dropPrefab.name.StartsWith(DualPrefix, StringComparison.Ordinal);
        }

        // A pickaxe by its skill, or an Artisan dual pickaxe by its prefab name.
        internal static bool IsPickaxe(ItemDrop.ItemData w)
        {
            return w != null && (w.m_shared.m_skillType == Skills.SkillType.Pickaxes || IsDualPick(w));
        }
    }
}
