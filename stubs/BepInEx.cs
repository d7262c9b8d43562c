// Stand-in for the parts of the BepInEx mod loader that the plugin uses. Not BepInEx itself.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public sealed class BepInPlugin(string guid, string name, string version) : Attribute
    {
        public string GUID { get; } = guid;
        public string Name { get; } = name;
        public string Version { get; } = version;
    }

    public sealed class BepInIncompatibility(string guid) : Attribute
    {
        public string IncompatibilityGUID { get; } = guid;
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
            Logger = new ManualLogSource(metadata.Name);
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key);

    public sealed record ConfigDescription(string Description, AcceptableValueBase AcceptableValues = null);

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public override object Clamp(object value)
        {
            return minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
        }
    }

    public sealed class ConfigEntry<T>
    {
        internal ConfigFile File;
        internal AcceptableValueBase AcceptableValues;
        private T value;

        public T Value
        {
            get => value;
            set
            {
                this.value = AcceptableValues == null ? value : (T)AcceptableValues.Clamp(value);
                if (File.SaveOnConfigSet)
                    File.Save();
            }
        }
    }

    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly List<(ConfigDefinition Definition, string Description, Func<object> Value)> entries = new List<(ConfigDefinition, string, Func<object>)>();
        // Values read from the file that no Bind has claimed; Save writes them back as they are.
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string path)
        {
            this.path = path;
            string section = "";
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>())
            {
                int split = line.IndexOf('=');
                if (line.StartsWith("["))
                    section = line.Trim().Trim('[', ']');
                else if (!line.StartsWith("#") && split > 0)
                    orphans[new ConfigDefinition(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, description);
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T> { File = this, AcceptableValues = description.AcceptableValues };
            entries.Add((definition, description.Description, () => entry.Value));
            entry.Value = orphans.Remove(definition, out string text) ? Parse(text, defaultValue) : defaultValue;
            return entry;
        }

        // A value in the file that does not parse gives the default.
        private static T Parse<T>(string text, T defaultValue)
        {
            try
            {
                return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
            }
            catch (Exception exception) when (exception is FormatException || exception is ArgumentException)
            {
                return defaultValue;
            }
        }

        public bool Remove(ConfigDefinition definition)
        {
            return entries.RemoveAll(entry => entry.Definition == definition) > 0;
        }

        public void Save()
        {
            IEnumerable<(string Section, string Text)> settings = entries
                .Select(entry => (entry.Definition.Section, "## " + entry.Description + "\n" + entry.Definition.Key + " = " + Convert.ToString(entry.Value(), CultureInfo.InvariantCulture)))
                .Concat(orphans.Select(orphan => (orphan.Key.Section, orphan.Key.Key + " = " + orphan.Value)));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllLines(path, settings.GroupBy(setting => setting.Section).OrderBy(section => section.Key)
                .Select(section => "[" + section.Key + "]\n\n" + string.Join("\n\n", section.Select(setting => setting.Text)) + "\n"));
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data)
        {
            Console.WriteLine("[Info   :" + sourceName + "] " + data);
        }

        public void LogWarning(object data)
        {
            Console.WriteLine("[Warning:" + sourceName + "] " + data);
        }

        public void LogError(object data)
        {
            Console.WriteLine("[Error  :" + sourceName + "] " + data);
        }
    }
}
