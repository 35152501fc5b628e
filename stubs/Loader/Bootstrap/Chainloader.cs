// Stand-in for the BepInEx plugin loader (not BepInEx): finds the plugin classes in the plugin
// assemblies, orders them by their dependencies and adds them all to one manager GameObject in
// the same frame, so every plugin's Awake runs before any plugin's Start.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Every plugin loaded so far, by GUID.</summary>
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();

        /// <summary>The GameObject (kept across scene loads) that holds every plugin
        /// component; made by the first load.</summary>
        public static GameObject ManagerObject { get; private set; }

        static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        // The info of the plugin whose component is being added right now; its constructor takes it.
        [ThreadStatic] static PluginInfo pending;
        [ThreadStatic] static Type pendingType;

        internal static PluginInfo TakePending(Type type)
        {
            if (pending == null || pendingType != type) return null;
            var info = pending;
            pending = null;
            pendingType = null;
            return info;
        }

        /// <summary>Loads the plugins in the *.dll files of <paramref name="pluginsFolder"/>
        /// and its subfolders (an assembly already loaded under the same name is reused; files
        /// that are not .NET assemblies or hold no plugin are skipped). Returns the plugins
        /// loaded by this call, in load order.</summary>
        public static List<PluginInfo> LoadPlugins(string pluginsFolder)
        {
            var found = new List<(Assembly, string)>();
            if (!Directory.Exists(pluginsFolder))
            {
                Log.LogWarning("No plugin folder " + pluginsFolder);
                return new List<PluginInfo>();
            }
            foreach (string file in Directory.GetFiles(pluginsFolder, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                string path = Path.GetFullPath(file);
                AssemblyName name;
                try { name = AssemblyName.GetAssemblyName(path); }
                catch (BadImageFormatException) { continue; }   // not a .NET assembly
                var loaded = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => string.Equals(a.GetName().Name, name.Name, StringComparison.OrdinalIgnoreCase));
                try { found.Add((loaded ?? Assembly.LoadFrom(path), path)); }
                catch (Exception e) { Log.LogError("Could not load " + path + ": " + e.Message); }
            }
            return Load(found);
        }

        /// <summary>Loads the plugins of assemblies the host already has; each plugin's Location
        /// is its assembly's file.</summary>
        public static List<PluginInfo> LoadPlugins(IEnumerable<Assembly> assemblies) =>
            Load(assemblies.Select(a => (a, a.Location)).ToList());

        sealed class Candidate
        {
            public Type Type;
            public BepInPlugin Meta;
            public BepInDependency[] Deps;
            public string Location;
            public int State;   // 0 not visited, 1 visiting, 2 ordered, 3 skipped
        }

        static List<PluginInfo> Load(List<(Assembly assembly, string location)> assemblies)
        {
            // the plugin classes, first one per GUID
            var byGuid = new Dictionary<string, Candidate>();
            var candidates = new List<Candidate>();
            foreach (var (assembly, location) in assemblies)
            {
                foreach (Type t in PluginTypes(assembly))
                {
                    var meta = t.GetCustomAttribute<BepInPlugin>();
                    if (PluginInfos.TryGetValue(meta.GUID, out var had) && had.Instance?.GetType() == t) continue;   // loaded before
                    if (had != null || byGuid.ContainsKey(meta.GUID))
                    {
                        Log.LogWarning("Skipping " + t.FullName + " (" + location + "): another plugin has the GUID " + meta.GUID);
                        continue;
                    }
                    var c = new Candidate { Type = t, Meta = meta, Location = location, Deps = t.GetCustomAttributes<BepInDependency>().ToArray() };
                    byGuid.Add(meta.GUID, c);
                    candidates.Add(c);
                }
            }

            // dependencies first
            var order = new List<Candidate>();
            bool Visit(Candidate c)
            {
                if (c.State == 2) return true;
                if (c.State == 3) return false;
                if (c.State == 1)
                {
                    Log.LogError("Plugin " + c.Meta.GUID + " is part of a dependency cycle");
                    return false;
                }
                c.State = 1;
                foreach (var d in c.Deps)
                {
                    bool hard = (d.Flags & DependencyFlags.HardDependency) != 0;
                    if (PluginInfos.ContainsKey(d.DependencyGUID)) continue;
                    bool ok = byGuid.TryGetValue(d.DependencyGUID, out var dep) && Visit(dep);
                    if (!ok && hard)
                    {
                        Log.LogError("Could not load [" + c.Meta.Name + " " + c.Meta.Version + "]: it needs plugin " + d.DependencyGUID + ", which is missing or not loaded");
                        c.State = 3;
                        return false;
                    }
                }
                c.State = 2;
                order.Add(c);
                return true;
            }
            foreach (var c in candidates) Visit(c);

            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }

            // all in this frame: AddComponent runs Awake at once, Start comes with the next frame
            var loaded = new List<PluginInfo>();
            foreach (var c in order)
            {
                var info = new PluginInfo { Metadata = c.Meta, Location = c.Location };
                Log.LogInfo("Loading [" + info + "]");
                PluginInfos[c.Meta.GUID] = info;
                pending = info;
                pendingType = c.Type;
                try
                {
                    var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(c.Type);
                    if (info.Instance == null) info.Instance = plugin;
                    loaded.Add(info);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(c.Meta.GUID);
                    Log.LogError("Could not load [" + info + "]: " + e);
                }
                finally
                {
                    pending = null;
                    pendingType = null;
                }
            }
            return loaded;
        }

        static IEnumerable<Type> PluginTypes(Assembly assembly)
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            return types.Where(t => t.IsClass && !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)
                                    && t.GetCustomAttribute<BepInPlugin>() != null);
        }
    }
}
