// Stand-in for the BepInEx loader: the plug-in attribute, its base class, the config file and the
// logger. The config file is BepInEx/config/<GUID>.cfg under the current folder, read when the
// plug-in is created and written by Bind, by a changed value and by Save.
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
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }

        /// <summary>
        /// Version is dropped here, while BepInEx keeps it on the attribute as a System.Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Console.WriteLine($"[Info   :{sourceName}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        /// Values read from the file whose entries are not bound yet.
        private readonly Dictionary<(string, string), string> orphans = new Dictionary<(string, string), string>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Contains('=') && !line.StartsWith("#"))
                {
                    var parts = line.Split('=', 2);
                    orphans[(section, parts[0].Trim())] = parts[1].Trim();
                }
            }
        }

        public ConfigEntryBase this[string section, string key] => entries[(section, key)];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue((section, key), out var bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, defaultValue, configDescription);
            entries[(section, key)] = entry;
            if (orphans.Remove((section, key), out var text)) entry.SetSerializedValue(text);
            Save();
            return entry;
        }

        public void Save()
        {
            var values = orphans.ToDictionary(o => o.Key, o => o.Value);
            foreach (var entry in entries) values[entry.Key] = entry.Value.GetSerializedValue();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Only section headers and key = value lines are written; BepInEx also writes a file
            // header and each entry's description, type and default value as comment lines.
            File.WriteAllLines(path, values.GroupBy(v => v.Key.Item1).OrderBy(s => s.Key)
                .SelectMany(s => s.OrderBy(v => v.Key.Item2).Select(v => $"{v.Key.Item2} = {v.Value}").Prepend($"[{s.Key}]").Append("")));
        }
    }

    public class ConfigDescription
    {
        public AcceptableValueBase AcceptableValues { get; }

        /// <summary>
        /// The description text and the tags are dropped, unlike BepInEx, which keeps them in
        /// Description and Tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T minValue;
        private readonly T maxValue;

        /// <summary>
        /// There is no check here that minValue is below maxValue, while the BepInEx constructor
        /// throws when it is not.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            this.minValue = minValue;
            this.maxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (minValue.CompareTo(value) > 0) return minValue;
            if (maxValue.CompareTo(value) < 0) return maxValue;
            return value;
        }
    }

    public abstract class ConfigEntryBase
    {
        public abstract object BoxedValue { get; set; }

        /// Colors are written as RRGGBBAA, everything else as its invariant text.
        public string GetSerializedValue()
        {
            if (BoxedValue is Color c) return string.Concat(new[] { c.r, c.g, c.b, c.a }.Select(f => ((int)Math.Round(f * 255)).ToString("X2")));
            return Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
        }

        public void SetSerializedValue(string value)
        {
            var type = BoxedValue.GetType();
            if (type == typeof(Color))
            {
                var f = Enumerable.Range(0, 4).Select(i => Convert.ToInt32(value.Substring(i * 2, 2), 16) / 255f).ToArray();
                BoxedValue = new Color(f[0], f[1], f[2], f[3]);
            }
            else BoxedValue = type.IsEnum ? Enum.Parse(type, value) : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private readonly ConfigDescription description;
        private T value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, T defaultValue, ConfigDescription description)
        {
            this.file = file;
            this.description = description;
            value = defaultValue;
        }

        public T Value
        {
            get => value;
            set
            {
                var kept = description?.AcceptableValues == null ? value : (T)description.AcceptableValues.Clamp(value);
                if (Equals(this.value, kept)) return;
                this.value = kept;
                file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }
}
