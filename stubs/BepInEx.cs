// Stand-in for BepInEx, the plug-in loader: the plug-in attribute and base class, its log source, and
// its config file (read when present, written with every bound entry, saved when a value is set).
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
        /// <summary>
        /// Version is ignored in this stub. BepInEx parses it and keeps it in the attribute's
        /// Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; }
        public string Name { get; }
    }

    public static class Paths
    {
        /// <summary>Set by the host: the BepInEx folder of the game.</summary>
        public static string BepInExRootPath { get; set; } = "BepInEx";
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public sealed class PluginInfo
    {
        /// <summary>The plug-in assembly's path.</summary>
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _source;
        public ManualLogSource(string sourceName) { _source = sourceName; }
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        /// <summary>
        /// Prints straight to standard output in this stub. BepInEx passes each entry to its log
        /// listeners, such as the console and the log file.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{_source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly Dictionary<string, string> _stored = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly string _path;

        /// <summary>Reads the entries already in the file at <paramref name="path"/>.</summary>
        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) _stored[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>The entry takes the file's value when there is one, else the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // A second Bind of the same section and key makes a second entry in this stub. BepInEx
            // returns the entry already bound.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_stored.TryGetValue(section + "." + key, out string text))
                try { entry.BoxedValue = typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception) { } // an unreadable value keeps the default
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            var sb = new StringBuilder();
            foreach (var section in _entries.GroupBy(e => e.Section).OrderBy(g => g.Key))
            {
                sb.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase e in section.OrderBy(e => e.Key))
                {
                    sb.AppendLine("## " + e.Description.Description);
                    sb.AppendLine("# Setting type: " + e.DefaultValue.GetType().Name);
                    sb.AppendLine("# Default value: " + Text(e.DefaultValue));
                    if (e.Description.AcceptableValues != null) sb.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                    sb.AppendLine(e.Key + " = " + Text(e.BoxedValue)).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, sb.ToString());
        }

        private static string Text(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        public ConfigDescription Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            _file = file; Section = section; Key = key; DefaultValue = defaultValue; Description = description;
            _value = Clamp(defaultValue);
        }

        /// <summary>Clamped to the acceptable values; setting it saves the file.</summary>
        public T Value
        {
            get => _value;
            // This stub saves on every set, even when the value is unchanged, and raises no
            // SettingChanged event. BepInEx skips equal values and raises that event on a change.
            set { _value = Clamp(value); _file.Save(); }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
        private T Clamp(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min, _max;
        /// <summary>
        /// This stub does not check that the minimum is below the maximum. BepInEx throws
        /// ArgumentException in that case.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { _min = minValue; _max = maxValue; }
        public override object Clamp(object value) => _min.CompareTo(value) > 0 ? _min : _max.CompareTo(value) < 0 ? _max : value;
        public override string ToDescriptionString() => FormattableString.Invariant($"# Acceptable value range: From {_min} to {_max}");
    }
}
