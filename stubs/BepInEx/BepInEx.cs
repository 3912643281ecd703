// Stand-in for the BepInEx 6 loader (IL2CPP edition): the plug-in attribute, the plug-in base class,
// its log source and a small working config file in the loader's .cfg format.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is dropped in this stub, unlike BepInEx, whose attribute also keeps it as a
        /// Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        /// <summary>As the loader does: a log source named after the plug-in, and its config file
        /// BepInEx/config/GUID.cfg under the working folder.</summary>
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A .cfg file of [Section] headers and "Key = value" lines. Bind takes the stored value, or else
    /// the default, and the file is written back with every bound entry and its description.
    /// </summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _stored = new Dictionary<string, string>();
        private readonly List<(string Section, string Key, string Description, Func<object> Value)> _entries =
            new List<(string Section, string Key, string Description, Func<object> Value)>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path))
            {
                return;
            }
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                var eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && eq > 0)
                {
                    _stored[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        /// <summary>
        /// Each call adds a new entry even when that section and key are already bound, unlike
        /// BepInEx, which returns the entry it already has.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var value = defaultValue;
            if (_stored.TryGetValue(section + "." + key, out var text))
            {
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            var entry = new ConfigEntry<T>(this, value);
            _entries.Add((section, key, description, () => entry.Value));
            Save();
            return entry;
        }

        internal void Save()
        {
            var text = new StringBuilder();
            var sections = new List<string>();
            _entries.ForEach(e => { if (!sections.Contains(e.Section)) sections.Add(e.Section); });
            foreach (var section in sections)
            {
                text.Append('[').Append(section).Append("]\n\n");
                foreach (var e in _entries.FindAll(e => e.Section == section))
                {
                    // Only the description is written here, unlike BepInEx, which also writes each
                    // setting's type and default value as comment lines.
                    text.Append("## ").Append(e.Description).Append('\n');
                    text.Append(e.Key).Append(" = ").Append(Convert.ToString(e.Value(), CultureInfo.InvariantCulture)).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            File.WriteAllText(_path, text.ToString());
        }
    }

    public class ConfigEntry<T>
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, T value)
        {
            _file = file;
            _value = value;
        }

        public T Value
        {
            get => _value;
            set
            {
                _value = value;
                _file.Save();
            }
        }
    }
}
