// Stand-in for BepInEx's BaseUnityPlugin (only the members the plugins use).
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public abstract partial class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Reads the plugin's [BepInPlugin] and sets up its info, config file (Paths.ConfigPath/GUID.cfg) and log.
        /// </summary>
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info))
            {
                info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            }
            info.Instance = this;
            Info = info;
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
            Logger = new ManualLogSource(metadata.Name);
        }

        public PluginInfo Info { get; }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}
