// Stand-in for the BepInEx plugin loader (not BepInEx): one bound setting. Setting Value to a
// different value writes the settings file and raises SettingChanged.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>What the settings file needs of an entry, whatever its value type.</summary>
    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, string section, string key, string description)
        {
            File = file;
            Section = section;
            Key = key;
            Description = description;
        }

        internal ConfigFile File { get; }
        internal string Section { get; }
        internal string Key { get; }
        internal string Description { get; }
        internal abstract Type SettingType { get; }
        /// <summary>The current value as written in the file.</summary>
        internal abstract string Text { get; }
        internal abstract string DefaultText { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly T defaultValue;
        T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, description)
        {
            if (!ValueText.Supports(typeof(T)))
                throw new NotSupportedException("Settings of type " + typeof(T).FullName + " are not supported");
            this.defaultValue = defaultValue;
            value = defaultValue;
        }

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                File.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Raised after Value changed to a different value (and the file was
        /// written).</summary>
        public event EventHandler SettingChanged;

        internal override Type SettingType => typeof(T);
        internal override string Text => ValueText.Write(value);
        internal override string DefaultText => ValueText.Write(defaultValue);

        // The value read from the file; one that does not parse leaves the default.
        internal void SetFromText(string text)
        {
            if (ValueText.TryRead(text, typeof(T), out object v)) value = (T)v;
        }
    }

    /// <summary>Values as text in the file: bool, numbers (invariant culture), enums (names,
    /// read ignoring case) and strings (with \ escapes for backslash and line breaks).</summary>
    static class ValueText
    {
        public static bool Supports(Type t) => t == typeof(string) || t.IsEnum || (t.IsPrimitive && typeof(IConvertible).IsAssignableFrom(t));

        public static string Write(object v)
        {
            switch (v)
            {
                case null: return "";
                case string s: return Escape(s);
                case bool b: return b ? "true" : "false";
                case Enum e: return e.ToString();
                default: return Convert.ToString(v, CultureInfo.InvariantCulture);
            }
        }

        public static bool TryRead(string text, Type t, out object v)
        {
            v = null;
            try
            {
                if (t == typeof(string)) v = Unescape(text);
                else if (t.IsEnum) v = Enum.Parse(t, text, true);
                else v = Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException)
            {
                return false;
            }
        }

        static string Escape(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        // Unknown escapes keep their backslash, so a hand-written "C:\games" stays as it is.
        static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 == s.Length) { sb.Append(c); continue; }
                char n = s[i + 1];
                switch (n)
                {
                    case '\\': sb.Append('\\'); i++; break;
                    case 'n': sb.Append('\n'); i++; break;
                    case 'r': sb.Append('\r'); i++; break;
                    case 't': sb.Append('\t'); i++; break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }
    }
}
