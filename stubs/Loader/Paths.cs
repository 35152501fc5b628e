// Stand-in for the BepInEx plugin loader (not BepInEx): the loader's folders, all under one root
// folder that the host picks.
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        static Paths() { SetRoot(Environment.CurrentDirectory); }

        /// <summary>root/BepInEx</summary>
        public static string BepInExRootPath { get; private set; }
        /// <summary>root/BepInEx/config: the plugins' .cfg files and data folders.</summary>
        public static string ConfigPath { get; private set; }
        /// <summary>root/BepInEx/plugins</summary>
        public static string PluginPath { get; private set; }

        /// <summary>Puts every loader folder under <paramref name="root"/> (default: the working
        /// directory). Config files made after this call use the new folders.</summary>
        public static void SetRoot(string root)
        {
            BepInExRootPath = Path.Combine(Path.GetFullPath(root), "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
        }
    }
}
