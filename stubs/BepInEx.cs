/*
 * Stand-in for the BepInEx 5 mod loader, which can't be had here: the plug-in attribute, the base
 * class that the loader gives a plug-in its logger and config through, the log and the config file.
 * Only the members that the plug-in, the example and the tests use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    // Logger and Config come from the class's BepInPlugin, as the loader sets them.
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        private void Write(string level, object data) => Console.WriteLine($"[{level}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    // [Section] headers and Key = Value lines; # starts a comment. The file is only read.
    public class ConfigFile
    {
        private readonly Dictionary<string, string> raw = new Dictionary<string, string>();
        private readonly Dictionary<string, object> entries = new Dictionary<string, object>();

        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(path))
            {
                string l = line.Trim();
                int eq = l.IndexOf('=');
                if (l.StartsWith("[") && l.EndsWith("]")) section = l.Substring(1, l.Length - 2).Trim();
                else if (eq > 0 && !l.StartsWith("#")) raw[section + "\n" + l.Substring(0, eq).Trim()] = l.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        // Binding a key again gives the entry already bound.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            string id = section + "\n" + key;
            if (entries.TryGetValue(id, out object old)) return (ConfigEntry<T>)old;
            var entry = new ConfigEntry<T>(defaultValue, configDescription?.AcceptableValues);
            if (raw.TryGetValue(id, out string text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture); }
                catch (Exception) { } // an unreadable value keeps the default
            }
            entries[id] = entry;
            return entry;
        }
    }

    public class ConfigEntry<T>
    {
        private readonly AcceptableValueBase acceptable;
        private T value;
        public T DefaultValue { get; }

        internal ConfigEntry(T defaultValue, AcceptableValueBase acceptable)
        {
            this.acceptable = acceptable;
            DefaultValue = value = defaultValue;
        }

        public T Value
        {
            get => value;
            set => this.value = acceptable == null ? value : (T)acceptable.Fit(value, DefaultValue);
        }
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

    public abstract class AcceptableValueBase
    {
        internal abstract object Fit(object value, object defaultValue);
    }

    // A value outside the range is clamped to it.
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        internal override object Fit(object value, object defaultValue) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    // A value not in the list falls back to the default.
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }

        internal override object Fit(object value, object defaultValue) =>
            Array.IndexOf(AcceptableValues, (T)value) >= 0 ? value : defaultValue;
    }
}
