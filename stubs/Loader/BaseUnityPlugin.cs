// Stand-in for the BepInEx plugin loader (not BepInEx): the base class of every plugin. Info,
// Logger and Config are ready in the constructor, before the plugin's Awake runs.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // Loaded by the Chainloader: it left the info for this type. Made any other way (the
            // host adds the component itself): the info comes from the class's attribute.
            PluginInfo info = Chainloader.TakePending(GetType());
            if (info == null)
            {
                var meta = GetType().GetCustomAttribute<BepInPlugin>()
                    ?? throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute");
                info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            }
            info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(info.Metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.Metadata.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        /// <summary>The plugin's settings, in Paths.ConfigPath/&lt;GUID&gt;.cfg.</summary>
        public ConfigFile Config { get; }
        /// <summary>Log source named after the plugin.</summary>
        protected ManualLogSource Logger { get; }
    }
}
