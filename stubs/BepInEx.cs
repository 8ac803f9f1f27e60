// Stand-in for the BepInEx mod loader: the plug-in attribute, the plug-in base class with its
// logger and config file, and the config file's reading and writing. The loader itself is not on
// these machines; the host makes the plug-in's object and adds the component, as the loader does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>Logger and Config exist as soon as the component is made.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogMessage(object data) { Write("Message", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        private void Write(string level, object data) { Console.WriteLine($"[{level,-7}:{SourceName}] {data}"); }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value) { Value = value; }
        /// <summary>
        /// Setting Value here only changes the field, and nothing is written until the next Bind;
        /// BepInEx by default saves the file whenever an entry's value is set.
        /// </summary>
        public T Value { get; set; }
    }

    /// <summary>
    /// A text file of [Section] headers, "## description" comments and "Key = Value" lines. Bind
    /// returns the saved value when the file holds the key, else the default, and rewrites the file
    /// with every bound setting.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();
        private readonly List<(string Section, string Key, string Description, Func<string> Text)> _bound =
            new List<(string, string, string, Func<string>)>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            var section = string.Empty;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    var split = line.IndexOf('=');
                    _saved[section + "." + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            var value = defaultValue;
            if (_saved.TryGetValue(section + "." + key, out var text))
            {
                // Only FormatException is caught here; BepInEx catches any parse failure and logs
                // a warning.
                try { value = (T)Parse(text, typeof(T)); }
                catch (FormatException) { }
            }
            var entry = new ConfigEntry<T>(value);
            // Binding a section and key that are already bound adds a second entry and a second
            // line, where BepInEx returns the entry already bound.
            _bound.Add((section, key, description, () => Format(entry.Value)));
            Save();
            return entry;
        }

        private void Save()
        {
            // Only bound settings are written, so keys read from the file but never bound are
            // lost; BepInEx writes such orphaned entries back.
            var lines = new List<string>();
            foreach (var group in _bound.GroupBy(item => item.Section))
            {
                lines.Add("[" + group.Key + "]");
                lines.Add(string.Empty);
                foreach (var item in group)
                {
                    if (item.Description != null) lines.Add("## " + item.Description);
                    lines.Add(item.Key + " = " + item.Text());
                    lines.Add(string.Empty);
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, lines);
        }

        private static object Parse(string text, Type type)
        {
            if (type.IsEnum)
                return Enum.TryParse(type, text, true, out var parsed) ? parsed : throw new FormatException(text);
            if (type == typeof(UnityEngine.Vector3))
            {
                var parts = text.Split(',').Select(part => float.Parse(part, CultureInfo.InvariantCulture)).ToArray();
                return parts.Length == 3 ? new UnityEngine.Vector3(parts[0], parts[1], parts[2]) : throw new FormatException(text);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static string Format(object value) => value is UnityEngine.Vector3 v
            ? string.Format(CultureInfo.InvariantCulture, "{0}, {1}, {2}", v.x, v.y, v.z)
            : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
