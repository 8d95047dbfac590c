// Stand-in for the BepInEx plug-in loader (BepInEx.dll): the plug-in attribute, the base class
// with its config and logger, and the config file. The example host does the loader's part.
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
        /// <summary>
        /// This stub drops the version argument; BepInEx keeps it as the attribute's Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    // One console line a message, with its level and the plug-in's name.
    public class ManualLogSource
    {
        readonly string _name;

        public ManualLogSource(string name) => _name = name;

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{_name}] {data}");
    }
}

namespace BepInEx.Configuration
{
    // "Key = value" lines under "[Section]" headers. Bind takes the saved value, else the
    // default; every Bind and every change of a value writes the file.
    public class ConfigFile
    {
        readonly string _path;
        readonly Dictionary<string, string> _saved = new Dictionary<string, string>();
        readonly List<(string Section, Func<string> Lines)> _entries = new List<(string, Func<string>)>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (eq > 0 && !line.StartsWith("#")) _saved[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(this, configDescription.AcceptableValues);
            _entries.Add((section, () => $"## {configDescription.Description}\n{key} = {Convert.ToString(entry.Value, CultureInfo.InvariantCulture)}"));
            // If a saved value fails to convert, this stub throws. BepInEx instead logs a warning
            // and keeps the default.
            entry.Value = _saved.TryGetValue(section + "." + key, out string saved)
                ? (T)Convert.ChangeType(saved, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
            return entry;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, _entries.GroupBy(e => e.Section)
                .Select(s => $"[{s.Key}]\n\n" + string.Join("\n\n", s.Select(e => e.Lines())) + "\n"));
        }
    }

    public class ConfigEntry<T>
    {
        readonly ConfigFile _file;
        readonly AcceptableValueBase _acceptableValues;
        T _value;

        internal ConfigEntry(ConfigFile file, AcceptableValueBase acceptableValues)
        {
            _file = file;
            _acceptableValues = acceptableValues;
        }

        public T Value
        {
            get => _value;
            set
            {
                _value = _acceptableValues == null ? value : (T)_acceptableValues.Clamp(value);
                _file.Save();
            }
        }
    }

    public class ConfigDescription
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
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T _min, _max;

        /// <summary>
        /// This stub accepts any bounds. BepInEx throws an ArgumentException unless minValue is
        /// lower than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            _min = minValue;
            _max = maxValue;
        }

        public override object Clamp(object value)
        {
            if (_min.CompareTo(value) > 0) return _min;
            if (_max.CompareTo(value) < 0) return _max;
            return value;
        }
    }
}
