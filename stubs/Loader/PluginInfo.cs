// Stand-in for the BepInEx plugin loader (not BepInEx): what the loader knows about one loaded
// plugin.
namespace BepInEx
{
    public class PluginInfo
    {
        /// <summary>The plugin class's BepInPlugin attribute.</summary>
        public BepInPlugin Metadata { get; internal set; }
        /// <summary>Path of the plugin's assembly file.</summary>
        public string Location { get; internal set; }
        /// <summary>The plugin component; set before its Awake runs.</summary>
        public BaseUnityPlugin Instance { get; internal set; }

        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }
}
