// Stand-in for BepInEx (BepInEx, BepInEx.Configuration, BepInEx.Logging): the plug-in attribute and
// base class, a logger that writes to the console, and the plug-in's cfg file, which lives in
// BepInEx/config/<GUID>.cfg under the working folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string sourceName) => source = sourceName;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// Writes only to the console, unlike BepInEx, where each log event goes to every
        /// registered listener, such as its log file.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine("[" + level + ": " + source + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string Description { get; }
        internal static string Text(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// Nothing is checked here, unlike BepInEx, which throws ArgumentException when minValue is
        /// not below maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string Description => "# Acceptable value range: From " + Text(MinValue) + " to " + Text(MaxValue);
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string section, key;
        internal ConfigDescription description;
        internal object defaultValue;
        internal abstract object BoxedValue { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        /// <summary>Set values are clamped to the entry's range.</summary>
        public T Value
        {
            get => value;
            // Setting the value never writes the file in this stub, while BepInEx raises
            // SettingChanged and by default saves the file on each change.
            set => this.value = description.AcceptableValues == null ? value : (T)description.AcceptableValues.Clamp(value);
        }

        internal override object BoxedValue => value;
    }

    /// <summary>
    /// Reads the file once; each Bind takes the file's value (clamped) or the default, and writes
    /// the file again with every bound setting, its description, default and range.
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> read = new Dictionary<string, string>();
        private readonly Dictionary<string, ConfigEntryBase> entries = new Dictionary<string, ConfigEntryBase>();

        /// <summary>
        /// saveOnInit is ignored, so the file is first written by the first Bind, unlike BepInEx,
        /// which saves at once when it is true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            if (!File.Exists(path))
                return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("["))
                    section = line.Trim('[', ']');
                else if (!line.StartsWith("#") && line.Contains('='))
                    read[section + "." + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>A setting bound again returns the entry bound first.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            string id = section + "." + key;
            if (entries.TryGetValue(id, out var bound))
                return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T> { section = section, key = key, description = configDescription ?? new ConfigDescription(""), defaultValue = defaultValue };
            entry.Value = defaultValue;
            try
            {
                if (read.TryGetValue(id, out var text))
                    entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
            }
            entries[id] = entry;
            Save();
            return entry;
        }

        /// <summary>
        /// Only bound entries are written, so lines read from the file but never bound are lost,
        /// unlike BepInEx, which writes such orphaned entries back.
        /// </summary>
        private void Save()
        {
            var text = new StringBuilder();
            foreach (var section in entries.Values.Select(e => e.section).Distinct())
            {
                text.Append("[" + section + "]\n\n");
                foreach (var entry in entries.Values.Where(e => e.section == section))
                {
                    text.Append("## " + entry.description.Description + "\n# Default value: " + AcceptableValueBase.Text(entry.defaultValue) + "\n");
                    if (entry.description.AcceptableValues != null)
                        text.Append(entry.description.AcceptableValues.Description + "\n");
                    text.Append(entry.key + " = " + AcceptableValueBase.Text(entry.BoxedValue) + "\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }
}
