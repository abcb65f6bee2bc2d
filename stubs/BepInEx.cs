// Stand-in for the BepInEx mod loader: only the members the plug-in calls. The config file is real:
// BepInEx/config/<plugin GUID>.cfg under the current folder, one "Key = value" a line under
// [Section] headers. Bind keeps a value already in the file, setting Value saves the file, and a
// range keeps values inside it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public readonly string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes to the console.</summary>
    public sealed class ManualLogSource
    {
        private readonly string _name;
        public ManualLogSource(string name) { _name = name; }
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{_name}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string _path;
        /// <summary>What the file held when it was read, by "Section.Key".</summary>
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0)
                    _read[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Binding the same section and key twice here adds a second entry, which Save then writes
        /// out a second time; BepInEx instead returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (_read.TryGetValue(section + "." + key, out string text)) entry.Read(text);
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Only bound entries are written, so a key that was read from the file but never bound is
        /// dropped at the next save; BepInEx keeps such orphaned entries in the file.
        /// </summary>
        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            IEnumerable<string> lines = _entries.GroupBy(e => e.Section).SelectMany(section =>
                new[] { "[" + section.Key + "]", "" }.Concat(section.SelectMany(e => e.Lines())));
            File.WriteAllLines(_path, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal abstract void Read(string text);
        internal abstract IEnumerable<string> Lines();

        internal static string Text(object value) =>
            value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private readonly T _default;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            _file = file;
            Section = section;
            Key = key;
            Description = description;
            _default = _value = Kept(defaultValue);
        }

        /// <summary>Setting it saves the config file.</summary>
        public T Value
        {
            get => _value;
            set { _value = Kept(value); _file.Save(); }
        }

        private T Kept(T value) =>
            Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);

        /// <summary>A value that can't be read as a T leaves the default.</summary>
        internal override void Read(string text)
        {
            try { _value = Kept((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
            catch (FormatException) { }
        }

        /// <summary>
        /// No "# Setting type" line is written, and a range is labelled "Acceptable values", where
        /// BepInEx writes an "Acceptable value range" line.
        /// </summary>
        internal override IEnumerable<string> Lines()
        {
            yield return "## " + Description.Description;
            yield return "# Default value: " + Text(_default);
            if (Description.AcceptableValues != null) yield return "# Acceptable values: " + Description.AcceptableValues;
            yield return Key + " = " + Text(_value);
            yield return "";
        }
    }

    public sealed class ConfigDescription
    {
        public readonly string Description;
        public readonly AcceptableValueBase AcceptableValues;
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min, _max;
        /// <summary>
        /// There is no check that the minimum lies below the maximum; BepInEx throws an
        /// ArgumentException for such a range.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { _min = minValue; _max = maxValue; }
        public override object Clamp(object value) =>
            _min.CompareTo(value) > 0 ? _min : _max.CompareTo(value) < 0 ? _max : value;
        public override string ToString() => $"from {_min} to {_max}";
    }
}
