// Stand-in for the Path of Valheiman mod (treextr.pathofvalheiman), which cannot be had here: only the members that
// the talents plugin reaches by reflection. Its level rises with the XP it is given up to its MaxLevel setting, its
// API opens a tree by id, and its stacking rule says which item data keys are only bookkeeping.
using BepInEx;
using BepInEx.Configuration;

namespace PassiveTree
{
    [BepInPlugin("treextr.pathofvalheiman", "Path of Valheiman", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static ConfigEntry<int> MaxLevel;

        private void Awake()
        {
            MaxLevel = Config.Bind("General", "MaxLevel", 500, "The highest level.");
        }
    }

    public static class StackRules
    {
        /// <summary>
        /// Whether an item data key only keeps the mod's books, so that two foods that differ by it still stack:
        /// only the mod's own keys are.
        /// </summary>
        public static bool Bookkeeping(string key)
        {
            return key != null && key.StartsWith("PoV.", System.StringComparison.Ordinal);
        }
    }
}

namespace Valheiman.Api
{
    public static class Pov
    {
        public static readonly int ApiVersion = 1;
    }

    public static class Progression
    {
        public static int Level { get; private set; } = 1;

        public static double Xp { get; private set; }

        public static double XpToNextLevel
        {
            get { return 100.0 * Level; }
        }

        /// <summary>Adds XP: each full bar raises the level, up to MaxLevel.</summary>
        public static void AddXp(double amount)
        {
            Xp += amount;
            while (Level < PassiveTree.Plugin.MaxLevel.Value && Xp >= XpToNextLevel)
            {
                Xp -= XpToNextLevel;
                Level++;
            }
        }
    }

    public static class Trees
    {
        /// <summary>The id of the tree on screen, null while none is.</summary>
        public static string Opened { get; private set; }

        public static void Open(string id)
        {
            Opened = id;
        }
    }
}
