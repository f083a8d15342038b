// Stand-in for BepInEx (the plug-in loader), not BepInEx itself: only the types and members that src/
// calls. ConfigFile really binds entries and reads and writes its .cfg text file, with each description
// as comments; keys read from the file and not bound stay in OrphanedEntries. The host sets Paths.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        /// <summary>
        /// Only the GUID is kept; BepInEx also keeps the name and version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) { GUID = guid; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both arguments are dropped; BepInEx keeps them for ordering plug-in loads.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags) { }
    }

    public static class Paths
    {
        /// <summary>
        /// Here the host can set these paths, and they default under the temp folder; BepInEx sets
        /// them itself, inside its own folder.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Path.GetTempPath(), "BepInEx", "config");
        public static string CachePath { get; set; } = Path.Combine(Path.GetTempPath(), "BepInEx", "cache");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public Configuration.ConfigFile Config { get; }
        protected Logging.ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new Logging.ManualLogSource(info.GUID);
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string source;
        public static readonly List<string> Written = new List<string>();
        public ManualLogSource(string source) { this.source = source; }
        public void LogWarning(object data) { string line = "[Warning:" + source + "] " + data; Written.Add(line); System.Console.WriteLine(line); }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) => o != null && o.Section == Section && o.Key == Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; internal set; }
        public string Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigFile file;
        T value;
        public T Value
        {
            get => value;
            // Saves on every set, even of an equal value, and raises no change event; BepInEx
            // skips equal values and raises SettingChanged.
            set { this.value = value; if (file.SaveOnConfigSet) file.Save(); }
        }
        /// <summary>
        /// Setting this never saves here; in BepInEx it goes through Value.
        /// </summary>
        public override object BoxedValue { get => value; set => this.value = (T)value; }
    }

    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public KeyCode[] Modifiers { get; }
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; Modifiers = modifiers ?? new KeyCode[0]; }
        public override string ToString() => string.Join(" + ", (Modifiers ?? new KeyCode[0]).Prepend(MainKey));
        public static KeyboardShortcut Deserialize(string text)
        {
            // Here the last key is the main one and bad text throws; BepInEx takes the first key
            // as main, also splits on spaces and commas, and gives an empty shortcut on bad text.
            KeyCode[] keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return keys.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[keys.Length - 1], keys.Take(keys.Length - 1).ToArray());
        }
    }

    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) OrphanedEntries[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var def = new ConfigDefinition(section, key);
            if (entries.TryGetValue(def, out ConfigEntryBase old)) return (ConfigEntry<T>)old;
            var e = new ConfigEntry<T> { file = this, Definition = def, Description = description, DefaultValue = defaultValue };
            e.BoxedValue = defaultValue;
            if (OrphanedEntries.TryGetValue(def, out string text))
            {
                try { e.BoxedValue = FromText(text, typeof(T)); } catch (Exception) { }
                OrphanedEntries.Remove(def);
            }
            entries[def] = e;
            if (SaveOnConfigSet) Save();
            return e;
        }

        static string ToText(object v) => v switch
        {
            float f => f.ToString(CultureInfo.InvariantCulture),
            bool b => b ? "true" : "false",
            Vector3 p => string.Format(CultureInfo.InvariantCulture, "{0}, {1}, {2}", p.x, p.y, p.z),
            _ => Convert.ToString(v, CultureInfo.InvariantCulture),
        };

        static object FromText(string s, Type t)
        {
            if (t == typeof(string)) return s;
            if (t == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(s);
            if (t == typeof(Vector3))
            {
                float[] p = s.Split(',').Select(x => float.Parse(x.Trim(), CultureInfo.InvariantCulture)).ToArray();
                return new Vector3(p[0], p[1], p[2]);
            }
            return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }

        public void Save()
        {
            var sb = new StringBuilder();
            var all = entries.Values.Select(e => (e.Definition, Text: ToText(e.BoxedValue), e))
                .Concat(OrphanedEntries.Select(o => (o.Key, o.Value, (ConfigEntryBase)null)));
            foreach (var group in all.GroupBy(x => x.Item1.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var (d, text, e) in group)
                {
                    if (e != null)
                    {
                        foreach (string l in (e.Description ?? "").Split('\n')) sb.Append("## ").Append(l).Append('\n');
                        sb.Append("# Setting type: ").Append(e.BoxedValue?.GetType().Name).Append('\n');
                        sb.Append("# Default value: ").Append(ToText(e.DefaultValue)).Append('\n');
                    }
                    sb.Append(d.Key).Append(" = ").Append(text).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
