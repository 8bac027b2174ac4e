// Stand-in for BepInEx's PluginInfo: a loaded plugin's metadata, instance and assembly file.
namespace BepInEx
{
    public partial class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }

        public BaseUnityPlugin Instance { get; internal set; }

        public string Location { get; internal set; }
    }
}
