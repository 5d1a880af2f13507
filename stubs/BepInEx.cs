// Stand-in for BepInEx 5 (BepInEx, BepInEx.Configuration, BepInEx.Logging): not BepInEx, only the
// members that Lyriclib, its example host and its tests call. A plugin gets a logger that writes to
// the console and a config file that is read at start and rewritten with every bound entry.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Version stays a plain string here, whereas in BepInEx it is parsed into a
        /// System.Version.
        /// </summary>
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>The BepInEx folder; the host sets it before it loads a plugin.</summary>
        public static string BepInExRootPath { get; set; } = "BepInEx";
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))!;
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string sourceName)
        {
            _name = sourceName;
        }

        public void LogDebug(object data) => Write("Debug", data);
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// Every message goes straight to the console, prefixed with its level and source name; in
        /// BepInEx a ManualLogSource only raises its log event, and the registered listeners decide
        /// where the message goes.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine("[" + level + ":" + _name + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase? AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min;
        private readonly T _max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            _min = minValue;
            _max = maxValue;
        }

        internal override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(_min) < 0 ? _min : v.CompareTo(_max) > 0 ? _max : v;
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(string section, string key, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        internal string Section { get; }
        internal string Key { get; }
        internal ConfigDescription Description { get; }
        internal abstract string Text { get; }
        internal abstract void Load(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, description)
        {
            _file = file;
            _value = Clamp(defaultValue);
        }

        public event EventHandler? SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                T clamped = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(_value, clamped))
                {
                    return;
                }
                _value = clamped;
                _file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal override string Text => _value is bool b ? (b ? "true" : "false")
            : Convert.ToString(_value, CultureInfo.InvariantCulture) ?? string.Empty;

        internal override void Load(string text)
        {
            _value = Clamp((T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true)
                : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)));
        }

        private T Clamp(T value) => Description.AcceptableValues == null || value == null
            ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _saved = new();
        private readonly List<ConfigEntryBase> _entries = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            string section = string.Empty;
            foreach (string raw in File.Exists(configPath) ? File.ReadAllLines(configPath) : Array.Empty<string>())
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#", StringComparison.Ordinal) && equals > 0)
                {
                    _saved[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
            if (saveOnInit)
            {
                Save();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        // Binding a key again gives the entry that is bound already.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Entries are matched by type as well as by section and key, so binding a bound key
            // with another type adds a second entry, where BepInEx fails on the cast. Section and
            // key names are also not checked for invalid characters here, as BepInEx checks them.
            ConfigEntry<T>? entry = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (entry != null)
            {
                return entry;
            }
            entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (_saved.TryGetValue(section + "\n" + key, out string? text))
            {
                // A value that does not parse keeps the default, as BepInEx does.
                try { entry.Load(text); } catch (Exception) { }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            var text = new StringBuilder();
            // Only bound entries are written, each as description lines and key = value. BepInEx
            // also keeps values read from the file for keys not bound yet, and adds type and
            // default-value comment lines.
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section))
            {
                text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase entry in section)
                {
                    foreach (string line in entry.Description.Description.Split('\n'))
                    {
                        text.Append("## ").AppendLine(line);
                    }
                    text.Append(entry.Key).Append(" = ").AppendLine(entry.Text).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            File.WriteAllText(_path, text.ToString());
        }
    }
}
