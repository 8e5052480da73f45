// Stand-in for the BepInEx mod loader: the plug-in base class and attribute, paths, logging and config files.
// A plain stand-in written for this project's plug-in: only the members it calls, plus Paths.SetRoot with which
// the host points the loader's folders somewhere before it creates the plug-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class BepInPlugin : Attribute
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

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        // The plug-in assembly's file path.
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; private set; }
        public static string PluginPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string GameRootPath { get; private set; }

        static Paths()
        {
            // Without SetRoot, the root is a BepInEx folder beside this assembly. Real BepInEx
            // derives its paths from the game executable's location.
            SetRoot(Path.Combine(AppContext.BaseDirectory, "BepInEx"));
        }

        // Host side: the BepInEx folder; plugins/ and config/ lie inside it, the game root is its parent.
        public static void SetRoot(string bepInExRoot)
        {
            if (string.IsNullOrWhiteSpace(bepInExRoot)) throw new ArgumentException("A BepInEx root folder is required.", nameof(bepInExRoot));
            BepInExRootPath = Path.GetFullPath(bepInExRoot);
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            GameRootPath = Path.GetDirectoryName(BepInExRootPath) ?? BepInExRootPath;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            Type type = GetType();
            // A plug-in class without the BepInPlugin attribute gets metadata built from its type
            // names and version 0.0.0 here. BepInEx refuses to construct such a plug-in.
            BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>(true) ?? new BepInPlugin(type.FullName, type.Name, "0.0.0");

            Logger = new ManualLogSource(metadata.Name);
            Info = new PluginInfo { Metadata = metadata, Location = type.Assembly.Location, Instance = this };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
        }
    }
}

namespace BepInEx.Logging
{
    // Writes one line per message to the console: "[Info   :Source] message".
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName ?? "";
        }

        public void LogError(object data) => Write("Error", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogInfo(object data) => Write("Info", data);

        private void Write(string level, object data)
        {
            // Messages go straight to the console. BepInEx instead hands each message to its
            // registered log listeners.
            Console.Out.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + (data?.ToString() ?? ""));
        }
    }
}

namespace BepInEx.Configuration
{
    // Entries come from the .cfg file when it holds a parsable value, else from their default; the file is
    // rewritten with every bound entry (and any unbound ones it held) on each Bind and each Value set.
    public class ConfigFile
    {
        private readonly Dictionary<(string section, string key), string> fileValues = new Dictionary<(string, string), string>();
        private readonly List<(string section, string key)> fileOrder = new List<(string, string)>();
        private readonly Dictionary<(string section, string key), IConfigEntry> entries = new Dictionary<(string, string), IConfigEntry>();
        private readonly List<IConfigEntry> entryOrder = new List<IConfigEntry>();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) ReadFile();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (string.IsNullOrWhiteSpace(section) || string.IsNullOrWhiteSpace(key)) throw new ArgumentException("Section and key are required.");
            var id = (section.Trim(), key.Trim());
            if (entries.TryGetValue(id, out IConfigEntry existing))
            {
                if (existing is ConfigEntry<T> same) return same;
                throw new ArgumentException("Setting " + id.Item1 + "." + id.Item2 + " is already bound with another type.");
            }

            T value = defaultValue;
            if (fileValues.TryGetValue(id, out string raw) && ConfigValues.TryParse(raw, typeof(T), out object parsed))
            {
                value = (T)parsed;
            }

            var entry = new ConfigEntry<T>(this, id.Item1, id.Item2, description ?? "", defaultValue, value);
            entries[id] = entry;
            entryOrder.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var sections = new List<string>();
            var bySection = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            void Add(string section, string block)
            {
                if (!bySection.TryGetValue(section, out List<string> blocks))
                {
                    blocks = new List<string>();
                    bySection[section] = blocks;
                    sections.Add(section);
                }
                blocks.Add(block);
            }

            foreach (IConfigEntry entry in entryOrder)
            {
                Add(entry.Section, entry.Describe());
            }
            // Values the file held for settings nobody bound are kept.
            foreach (var id in fileOrder)
            {
                if (!entries.ContainsKey(id)) Add(id.section, id.key + " = " + fileValues[id] + "\n");
            }

            var text = new StringBuilder();
            foreach (string section in sections)
            {
                // The file is written without the header lines BepInEx puts at the top naming the
                // plug-in and its GUID.
                text.Append('[').Append(section).Append("]\n\n");
                foreach (string block in bySection[section]) text.Append(block).Append('\n');
            }

            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private void ReadFile()
        {
            string section = "";
            foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0 || section.Length == 0) continue;
                var id = (section, line.Substring(0, eq).Trim());
                if (!fileValues.ContainsKey(id)) fileOrder.Add(id);
                fileValues[id] = line.Substring(eq + 1).Trim();
            }
        }
    }

    internal interface IConfigEntry
    {
        string Section { get; }
        string Describe();
    }

    internal static class ConfigValues
    {
        public static string Describe(string key, string description, Type type, object value, object defaultValue)
        {
            var text = new StringBuilder();
            if (!string.IsNullOrEmpty(description))
            {
                foreach (string line in description.Replace("\r\n", "\n").Split('\n')) text.Append("## ").Append(line).Append('\n');
            }
            text.Append("# Setting type: ").Append(type.Name).Append('\n');
            text.Append("# Default value: ").Append(Format(defaultValue)).Append('\n');
            if (type.IsEnum) text.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(type))).Append('\n');
            text.Append('\n');
            text.Append(key).Append(" = ").Append(Format(value)).Append('\n');
            return text.ToString();
        }

        public static string Format(object value)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                // Line breaks in a string are dropped or turned into spaces here. BepInEx writes
                // them as escape sequences and reads them back.
                case string s: return s.Replace("\r", "").Replace("\n", " ");
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        public static bool TryParse(string raw, Type type, out object value)
        {
            value = null;
            raw = raw?.Trim() ?? "";
            try
            {
                if (type == typeof(string)) value = raw;
                else if (type == typeof(bool)) { if (bool.TryParse(raw, out bool b)) value = b; }
                else if (type == typeof(float)) { if (float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) value = f; }
                else if (type == typeof(double)) { if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) value = d; }
                else if (type == typeof(int)) { if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) value = i; }
                else if (type.IsEnum) { if (raw.Length > 0 && Enum.TryParse(type, raw, true, out object e)) value = e; }
                else if (raw.Length > 0) value = Convert.ChangeType(raw, type, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                value = null;
            }
            return value != null;
        }
    }

    public sealed class ConfigEntry<T> : IConfigEntry
    {
        private readonly ConfigFile configFile;
        private readonly string key;
        private readonly string description;
        private T value;

        public T DefaultValue { get; }
        string IConfigEntry.Section => section;
        private readonly string section;

        // Setting a different value saves the file.
        public T Value
        {
            get => value;
            set
            {
                // Unlike BepInEx, no acceptable-value check is applied and no SettingChanged event
                // is raised before the save.
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                configFile.Save();
            }
        }

        internal ConfigEntry(ConfigFile configFile, string section, string key, string description, T defaultValue, T value)
        {
            this.configFile = configFile;
            this.section = section;
            this.key = key;
            this.description = description;
            DefaultValue = defaultValue;
            this.value = value;
        }

        string IConfigEntry.Describe() => ConfigValues.Describe(key, description, typeof(T), value, DefaultValue);
    }
}
