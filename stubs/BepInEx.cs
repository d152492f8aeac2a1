// Stand-in for the BepInEx mod loader: the plug-in attribute and base class, the settings file and
// the console log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// The version argument is not kept in this stub, unlike BepInEx, where the attribute also
    /// exposes it as a Version property.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
    }

    public class PluginInfo
    {
        public string Location { get; init; }
    }

    public static class Paths
    {
        // Where the settings files are written: BepInEx/config under the game's folder.
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = GetType().Assembly.Location };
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
        /// <summary>
        /// This stub writes each message straight to the console, unlike BepInEx, which hands log
        /// events to its registered log listeners.
        /// </summary>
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

    /// <summary>
    /// This stub does not check that minValue is below maxValue, unlike BepInEx, which throws an
    /// ArgumentException when it is not.
    /// </summary>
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

    public sealed class ConfigEntry<T>(T defaultValue, ConfigDescription description)
    {
        /// <summary>
        /// Setting Value here neither raises SettingChanged nor writes the file, unlike BepInEx,
        /// which raises the event and, by default, saves the file.
        /// </summary>
        private T current = defaultValue;
        // A value outside the acceptable range is clamped to it.
        public T Value { get => current; set => current = description.AcceptableValues == null ? value : (T)description.AcceptableValues.Clamp(value); }
    }

    // A settings file of [Section] headers and "Key = value" lines. Values already in the file are read
    // when an entry is bound; the whole file is written again with every bound entry.
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> saved = new();
        private readonly List<(string Section, string Text)> entries = new();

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

        /// <summary>
        /// Binding the same section and key twice gives a new entry and a second line in the file
        /// in this stub, unlike BepInEx, which returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T>(defaultValue, description);
            // A value that does not read as the entry's type keeps the default.
            if (saved.TryGetValue((section, key), out var text) && TryRead(text, typeof(T), out var value)) entry.Value = (T)value;
            var range = description.AcceptableValues == null ? "" : $"# Acceptable value range: {description.AcceptableValues.Describe()}\n";
            entries.Add((section, $"## {description.Description}\n# Setting type: {typeof(T).Name}\n# Default value: {Write(defaultValue)}\n{range}{key} = {Write(entry.Value)}\n\n"));
            Save();
            return entry;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, string.Concat(entries.GroupBy(e => e.Section).Select(g => $"[{g.Key}]\n\n" + string.Concat(g.Select(e => e.Text)))));
        }

        // Vector3 is written as "x, y, z"; other values in the invariant culture.
        internal static string Write(object value) => value is Vector3 v
            ? string.Join(", ", new[] { v.x, v.y, v.z }.Select(f => f.ToString(CultureInfo.InvariantCulture)))
            : Convert.ToString(value, CultureInfo.InvariantCulture);

        private static bool TryRead(string text, Type type, out object value)
        {
            try
            {
                if (type != typeof(Vector3)) value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                else
                {
                    var n = text.Split(',').Select(p => float.Parse(p, CultureInfo.InvariantCulture)).ToArray();
                    value = new Vector3(n[0], n[1], n[2]);
                }
                return true;
            }
            catch (Exception e) when (e is FormatException or IndexOutOfRangeException or InvalidCastException) { value = null; return false; }
        }
    }
}
