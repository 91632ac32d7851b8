/*
 * Stand-in for BepInEx, the plug-in loader: the plug-in base class with its logger and config
 * file, the plug-in attributes, the chainloader's list of installed plug-ins (the host fills it),
 * the folders, a config file that binds entries and really writes and reads its .cfg file, and a
 * log source that prints "[Info   :CalvoTec] text" lines to standard output.
 */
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public static class Paths
    {
        /// <summary>
        /// The root here is built from the process's current directory, while BepInEx derives it
        /// from the game's own folder, so the config and plugins paths below follow wherever the
        /// host happens to run.
        /// </summary>
        public static string BepInExRootPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata, Instance = this };
            // A plug-in class without a BepInPlugin attribute still constructs here, with its type
            // name used for the log source and the .cfg file name; BepInEx refuses such a class
            // and throws instead.
            Logger = new ManualLogSource(metadata?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (metadata?.GUID ?? GetType().Name) + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>Every line written by any source, in order, as it went to standard output.</summary>
        public static readonly List<string> Written = new List<string>();

        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        private void Log(string level, object data)
        {
            // Each line goes straight to standard output and into Written, whereas BepInEx hands
            // log events to its registered listeners, which decide the format and destination.
            var line = $"[{level,-7}:{SourceName}] {data}";
            lock (Written) Written.Add(line);
            Console.WriteLine(line);
        }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// No check is made that minValue is not above maxValue; BepInEx throws an
        /// ArgumentException for such a range, while here Clamp would return MinValue for every
        /// value.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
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

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal object Default;
        internal ConfigFile File;
        public abstract object BoxedValue { get; set; }
        internal string Text => BoxedValue is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : BoxedValue?.ToString() ?? "";

        internal object Parse(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public T Value
        {
            get => _value;
            set
            {
                var clamped = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (Equals(clamped, _value)) return;
                _value = clamped;
                File?.Changed(this);
            }
        }

        internal void Load(T value) => _value = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    /// <summary>Entries bound by section and key, kept in a .cfg file that is read at start and written on every change.</summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            ReadFile();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        private void ReadFile()
        {
            _read.Clear();
            if (!System.IO.File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (var raw in System.IO.File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int at = line.IndexOf('=');
                    _read[(section, line.Substring(0, at).Trim())] = line.Substring(at + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (TryGetEntry(section, key, out ConfigEntry<T> existing)) return existing;
            var entry = new ConfigEntry<T> { Section = section, Key = key, Default = defaultValue, Description = configDescription };
            entry.Load(defaultValue);
            if (_read.TryGetValue((section, key), out var text))
            {
                try { entry.Load((T)entry.Parse(text, typeof(T))); }
                catch (Exception) { }
            }
            entry.File = this;
            _entries.Add(entry);
            Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            return entry != null;
        }

        internal void Changed(ConfigEntryBase entry)
        {
            Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }

        public void Save()
        {
            var text = new StringBuilder();
            text.AppendLine("## Settings file was created by plugin " + Path.GetFileNameWithoutExtension(ConfigFilePath));
            // Only bound entries are written back, so values read from the file for keys nobody
            // has bound yet vanish on the first save; BepInEx keeps such orphaned entries and
            // writes them out again.
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                text.AppendLine().AppendLine($"[{group.Key}]");
                foreach (var entry in group)
                {
                    text.AppendLine().AppendLine("## " + entry.Description?.Description);
                    text.AppendLine("# Setting type: " + entry.BoxedValue?.GetType().Name);
                    text.AppendLine("# Default value: " + entry.Default);
                    if (entry.Description?.AcceptableValues != null) text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    text.AppendLine($"{entry.Key} = {entry.Text}");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            System.IO.File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
