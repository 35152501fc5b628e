// Stand-in for the BepInEx plugin loader (not BepInEx): a plugin's settings file. Text format:
// "[Section]" lines, "Key = Value" lines, comment lines starting with '#'.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        // One setting in the file: bound to an entry, or only a text value read from the file
        // (kept and written back, so settings nobody bound yet are not lost).
        sealed class Slot
        {
            public string Section, Key, Raw;
            public ConfigEntryBase Entry;
        }

        readonly List<Slot> slots = new List<Slot>();   // file order, then bind order
        readonly Dictionary<(string, string), Slot> byKey = new Dictionary<(string, string), Slot>();
        readonly object gate = new object();

        /// <summary>The file is read on every Bind of a new setting; nothing is read or written
        /// here.</summary>
        public ConfigFile(string configFilePath) { ConfigFilePath = Path.GetFullPath(configFilePath); }

        public string ConfigFilePath { get; }

        /// <summary>The setting [section] key. A value in the file wins over the default; a
        /// value that does not parse keeps the default; a setting missing from the file gets the
        /// default and the file is written. Binding the same setting again returns the same
        /// entry.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (section == null) throw new ArgumentNullException(nameof(section));
            if (key == null) throw new ArgumentNullException(nameof(key));
            lock (gate)
            {
                Read();
                if (!byKey.TryGetValue((section, key), out var slot))
                {
                    slot = new Slot { Section = section, Key = key };
                    slots.Add(slot);
                    byKey.Add((section, key), slot);
                }
                if (slot.Entry != null)
                {
                    return slot.Entry as ConfigEntry<T> ?? throw new ArgumentException(
                        "[" + section + "] " + key + " is already bound as " + slot.Entry.SettingType.Name);
                }
                var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
                slot.Entry = entry;
                if (slot.Raw != null) entry.SetFromText(slot.Raw);
                else Save();
                slot.Raw = null;
                return entry;
            }
        }

        // Takes the file's values for the settings that are not bound yet.
        void Read()
        {
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(ConfigFilePath))
            {
                string t = line.Trim();
                if (t.Length == 0 || t[0] == '#') continue;
                if (t[0] == '[' && t[t.Length - 1] == ']')
                {
                    section = t.Substring(1, t.Length - 2);
                    continue;
                }
                int eq = t.IndexOf('=');
                if (eq <= 0) continue;
                string key = t.Substring(0, eq).Trim(), raw = t.Substring(eq + 1).Trim();
                if (!byKey.TryGetValue((section, key), out var slot))
                {
                    slot = new Slot { Section = section, Key = key };
                    slots.Add(slot);
                    byKey.Add((section, key), slot);
                }
                if (slot.Entry == null) slot.Raw = raw;
            }
        }

        /// <summary>Writes the whole file: every bound setting with its current value, and the
        /// unbound values read from the file.</summary>
        internal void Save()
        {
            lock (gate)
            {
                var sb = new StringBuilder();
                foreach (var group in slots.GroupBy(s => s.Section))
                {
                    sb.Append('[').Append(group.Key).Append("]\n\n");
                    foreach (var s in group)
                    {
                        if (s.Entry == null) { sb.Append(s.Key).Append(" = ").Append(s.Raw).Append("\n\n"); continue; }
                        if (!string.IsNullOrEmpty(s.Entry.Description))
                            foreach (string d in s.Entry.Description.Split('\n')) sb.Append("## ").Append(d.TrimEnd('\r')).Append('\n');
                        sb.Append("# Setting type: ").Append(s.Entry.SettingType.Name).Append('\n');
                        sb.Append("# Default value: ").Append(s.Entry.DefaultText).Append('\n');
                        if (s.Entry.SettingType.IsEnum)
                            sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(s.Entry.SettingType))).Append('\n');
                        sb.Append(s.Key).Append(" = ").Append(s.Entry.Text).Append("\n\n");
                    }
                }
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }
    }
}
