// Stand-in for BepInEx's Paths (only the members the plugins use).
using System.IO;

namespace BepInEx
{
    public static partial class Paths
    {
        private static string configPath;

        /// <summary>
        /// The config folder: &lt;current directory&gt;/BepInEx/config unless set.
        /// </summary>
        public static string ConfigPath
        {
            get { return configPath ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"); }
            set { configPath = value; }
        }
    }
}
