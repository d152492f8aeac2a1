// Stand-in for the BepInEx mod loader: the plug-in attribute and base class, the settings file and
// the console log.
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
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; init; }
        public string Location { get; init; }
    }

    public static class Paths
    {
        /// <summary>Where the settings files are written: BepInEx/config under the game's folder.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName,10}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        internal override object Clamp(object value) =>
            minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
        internal override string Describe() => $"From {ConfigFile.Write(minValue)} to {ConfigFile.Write(maxValue)}";
    }

    public class ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        public string Description { get; } = description;
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
    }

    public abstract class ConfigEntryBase(string section, string key, object defaultValue, ConfigDescription description)
    {
        public string Section { get; } = section;
        public string Key { get; } = key;
        public object DefaultValue { get; } = defaultValue;
        public ConfigDescription Description { get; } = description;
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T>(string section, string key, T defaultValue, ConfigDescription description)
        : ConfigEntryBase(section, key, defaultValue, description)
    {
        private T current = defaultValue;
        /// <summary>A value outside the acceptable range is clamped to it.</summary>
        public T Value { get => current; set => current = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value); }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>
    /// A settings file of [Section] headers and "Key = value" lines. Values already in the file are
    /// read when an entry is bound; the whole file is written again with every bound entry.
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> saved = new();
        private readonly List<ConfigEntryBase> entries = new();

        public ConfigFile(string path)
        {
            this.path = path;
            var section = "";
            if (File.Exists(path))
                foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
                    if (line.StartsWith('[')) section = line.Trim('[', ']');
                    else if (!line.StartsWith('#') && line.IndexOf('=') is var i and > 0) saved[(section, line[..i].Trim())] = line[(i + 1)..].Trim();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T>(section, key, defaultValue, description);
            // A value that does not read as the entry's type keeps the default.
            if (saved.TryGetValue((section, key), out var text) && TryRead(text, typeof(T), out var value)) entry.BoxedValue = value;
            entries.Add(entry);
            Save();
            return entry;
        }

        private void Save()
        {
            var file = new StringBuilder();
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                file.Append($"[{group.Key}]\n\n");
                foreach (var e in group)
                {
                    file.Append($"## {e.Description.Description}\n# Setting type: {e.DefaultValue.GetType().Name}\n# Default value: {Write(e.DefaultValue)}\n");
                    if (e.Description.AcceptableValues != null) file.Append($"# Acceptable value range: {e.Description.AcceptableValues.Describe()}\n");
                    file.Append($"{e.Key} = {Write(e.BoxedValue)}\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, file.ToString());
        }

        // Vector3 is written as "x, y, z"; other values in the invariant culture.
        internal static string Write(object value) => value is Vector3 v
            ? string.Join(", ", new[] { v.x, v.y, v.z }.Select(f => f.ToString(CultureInfo.InvariantCulture)))
            : Convert.ToString(value, CultureInfo.InvariantCulture);

        private static bool TryRead(string text, Type type, out object value)
        {
            try
            {
                var n = text.Split(',').Select(p => float.Parse(p, CultureInfo.InvariantCulture)).ToArray();
                value = type == typeof(Vector3) ? new Vector3(n[0], n[1], n[2]) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException or IndexOutOfRangeException or InvalidCastException) { value = null; return false; }
        }
    }
}
