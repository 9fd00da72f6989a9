// Stand-in for BepInEx 5's settings (BepInEx.Configuration), which can't be had here: a real .cfg file
// of [Section] headers, "# " comments and "Key = Value" lines. Bind reads the user's value from it (or
// writes the default), and setting an entry's Value rewrites the whole file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        public string ConfigFilePath { get; private set; }

        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Values read from the file and not bound yet: { section, key, text }. Kept when saving.
        readonly List<string[]> _stored = new List<string[]>();

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[' && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (line.IndexOf('=') > 0)
                {
                    int eq = line.IndexOf('=');
                    _stored.Add(new[] { section, line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim() });
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>Takes the value written in the file if there is one, else adds the default to the file.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            _entries.Add(entry);
            // A second Bind of the same section and key adds a second entry here, so Save writes
            // the key twice; BepInEx 5 returns the entry already bound for that section and key.
            int i = _stored.FindIndex(s => s[0] == section && s[1] == key);
            if (i < 0) { Save(); return entry; }
            try { entry.Load((T)Parse(typeof(T), _stored[i][2])); }
            catch (Exception) { } // unreadable text: the default stays and is written back at the next save
            _stored.RemoveAt(i);
            return entry;
        }

        public void Save()
        {
            var sections = new List<string>();
            foreach (var e in _entries) if (!sections.Contains(e.Section)) sections.Add(e.Section);
            foreach (var s in _stored) if (!sections.Contains(s[0])) sections.Add(s[0]);
            var w = new StringBuilder();
            foreach (string sec in sections)
            {
                w.AppendLine("[" + sec + "]").AppendLine();
                foreach (var e in _entries)
                {
                    if (e.Section != sec) continue;
                    if (e.Description.Description.Length > 0) w.AppendLine("# " + e.Description.Description.Trim());
                    var range = e.Description.AcceptableValues;
                    w.AppendLine("# Default: " + Format(e.DefaultValue) + (range == null ? "" : "; " + range));
                    w.AppendLine(e.Key + " = " + Format(e.BoxedValue)).AppendLine();
                }
                foreach (var s in _stored) if (s[0] == sec) w.AppendLine(s[1] + " = " + s[2]).AppendLine();
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (dir.Length > 0) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, w.ToString());
        }

        internal static string Format(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        static object Parse(Type type, string text)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public class ConfigDescription
    {
        public string Description { get; private set; }
        public AcceptableValueBase AcceptableValues { get; private set; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; private set; }
        public T MaxValue { get; private set; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToString()
        {
            return "range " + ConfigFile.Format(MinValue) + " to " + ConfigFile.Format(MaxValue);
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; private set; }
        public string Section { get; private set; }
        public string Key { get; private set; }
        public ConfigDescription Description { get; private set; }
        public object DefaultValue { get; private set; }
        public abstract object BoxedValue { get; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, defaultValue, description)
        {
            Load(defaultValue);
        }

        /// <summary>Setting it (clamped to the acceptable range) saves the whole file.</summary>
        public T Value
        {
            get { return _value; }
            // Every set saves the file here, even when the clamped value equals the current one,
            // and no SettingChanged event is raised; BepInEx 5 returns without change when the
            // value is equal, otherwise raises SettingChanged and saves only when SaveOnConfigSet
            // is on.
            set { Load(value); ConfigFile.Save(); }
        }

        public override object BoxedValue { get { return _value; } }

        internal void Load(T value)
        {
            var range = Description.AcceptableValues;
            _value = range == null ? value : (T)range.Clamp(value);
        }
    }

    /// <summary>A key with optional modifier keys; written to the file as "Main + Modifier + ...".</summary>
    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; private set; }
        readonly KeyCode[] _modifiers;
        public IEnumerable<KeyCode> Modifiers { get { return _modifiers ?? new KeyCode[0]; } }

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) : this()
        {
            MainKey = mainKey;
            _modifiers = modifiers;
        }

        /// <summary>True in the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown()
        {
            if (!Input.GetKeyDown(MainKey)) return false;
            foreach (KeyCode m in Modifiers) if (!Input.GetKey(m)) return false;
            return true;
        }

        public override string ToString()
        {
            var parts = new List<string> { MainKey.ToString() };
            foreach (KeyCode m in Modifiers) parts.Add(m.ToString());
            return string.Join(" + ", parts.ToArray());
        }

        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = new List<KeyCode>();
            foreach (string part in text.Split('+'))
                keys.Add((KeyCode)Enum.Parse(typeof(KeyCode), part.Trim(), true));
            return new KeyboardShortcut(keys[0], keys.GetRange(1, keys.Count - 1).ToArray());
        }
    }
}
