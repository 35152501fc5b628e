// Stand-in for the BepInEx plugin loader (not BepInEx): the attributes that mark a plugin class
// and its dependencies on other plugins.
using System;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [Flags]
    public enum DependencyFlags
    {
        /// <summary>The plugin is not loaded without the dependency.</summary>
        HardDependency = 1,
        /// <summary>Only the load order: the dependency, when present, loads first.</summary>
        SoftDependency = 2,
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }
}
