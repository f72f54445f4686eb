// Stand-in for BepInEx.Configuration (ConfigFile, ConfigEntry<T>, KeyboardShortcut): a plain .cfg
// file of [sections] and `key = value` lines, read when the file is opened and written on every Bind.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public string Description { get; protected set; }
        public abstract object BoxedValue { get; }
        public abstract object DefaultValue { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// A plain property in this stub: setting Value neither raises a change event nor saves the
        /// file. BepInEx raises SettingChanged and, when its save-on-set option is on, rewrites the
        /// .cfg.
        /// </summary>
        public T Value { get; set; }
        public override object BoxedValue => Value;
        public override object DefaultValue { get; }

        internal ConfigEntry(string section, string key, T defaultValue, string description)
        {
            Section = section; Key = key; Description = description; DefaultValue = defaultValue; Value = defaultValue;
        }
    }

    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        private readonly BepInPlugin owner;
        private readonly Dictionary<(string, string), string> read = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // This stub makes a new entry on every call, so binding the same section and key twice
            // writes that key twice. BepInEx returns the entry already bound.
            var entry = new ConfigEntry<T>(section, key, defaultValue, description);
            if (read.TryGetValue((section, key), out var text))
            {
                try { entry.Value = (T)Parse(text, typeof(T)); }
                catch (Exception) { Console.WriteLine($"[Warning:BepInEx] Config value of setting \"{section}.{key}\" could not be parsed and will be ignored. Reason: '{text}' is not a {typeof(T).Name}"); }
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var sb = new StringBuilder();
            if (owner != null) sb.Append($"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}\n");
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                sb.Append($"\n[{group.Key}]\n");
                foreach (var e in group)
                {
                    sb.Append($"\n## {e.Description}\n# Setting type: {e.DefaultValue.GetType().Name}\n# Default value: {Write(e.DefaultValue)}\n");
                    sb.Append($"{e.Key} = {Write(e.BoxedValue)}\n");
                }
            }
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        private static string Write(object value)
        {
            if (value is bool b) return b ? "true" : "false";
            return value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "";
        }

        private static object Parse(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            Modifiers = modifiers ?? new KeyCode[0];
        }

        // Down in the frame the main key goes down while every modifier is held.
        public bool IsDown()
        {
            return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(k => Input.GetKey(k));
        }

        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override string ToString()
        {
            return string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
        }
    }
}
