// Stand-in for BepInEx's ConfigFile: a plugin's settings, read from and written to its .cfg file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly string path;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // The values found in the file, by section and key, as written there.
        private readonly Dictionary<(string, string), string> fileValues = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath)
        {
            path = configPath;
            if (File.Exists(path))
            {
                Read();
            }
        }

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            foreach (var bound in entries)
            {
                if (bound.Definition.Section == section && bound.Definition.Key == key)
                {
                    return (ConfigEntry<T>)bound;
                }
            }

            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            if (fileValues.TryGetValue((section, key), out var text) && TryParse(text, typeof(T), out var value))
            {
                entry.Load((T)value);
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// BepInEx writes a header naming the plugin. It also writes back values read from the file
        /// for keys never bound. This stub writes only bound entries and drops the rest.
        /// </summary>
        public void Save()
        {
            var text = new StringBuilder();
            var sections = new List<string>();
            foreach (var entry in entries)
            {
                if (!sections.Contains(entry.Definition.Section))
                {
                    sections.Add(entry.Definition.Section);
                }
            }

            foreach (var section in sections)
            {
                text.Append('[').Append(section).AppendLine("]");
                foreach (var entry in entries)
                {
                    if (entry.Definition.Section != section)
                    {
                        continue;
                    }
                    text.AppendLine();
                    var description = entry.Description.Description;
                    if (!string.IsNullOrEmpty(description))
                    {
                        foreach (var line in description.Split('\n'))
                        {
                            text.Append("## ").AppendLine(line.TrimEnd('\r'));
                        }
                    }
                    text.Append("# Setting type: ").AppendLine(entry.SettingType.Name);
                    text.Append("# Default value: ").AppendLine(Format(entry.DefaultValue));
                    if (entry.Description.AcceptableValues != null)
                    {
                        text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    }
                    // Strings are written as they are. BepInEx escapes them, and unescapes them on
                    // reading.
                    text.Append(entry.Definition.Key).Append(" = ").AppendLine(Format(entry.BoxedValue));
                }
                text.AppendLine();
            }

            var folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
            File.WriteAllText(path, text.ToString());
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            foreach (var entry in entries)
            {
                yield return new KeyValuePair<ConfigDefinition, ConfigEntryBase>(entry.Definition, entry);
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            Save();
        }

        private void Read()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals > 0)
                {
                    fileValues[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
            }
        }

        internal static string Format(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        // A value that doesn't parse as the setting's type leaves the setting at its default.
        private static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string))
                {
                    // The text is taken as written, without the unescaping BepInEx's converter
                    // applies.
                    value = text;
                }
                else if (type.IsEnum)
                {
                    value = Enum.Parse(type, text, true);
                }
                else if (type == typeof(bool))
                {
                    value = bool.Parse(text);
                }
                else
                {
                    value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                }
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
            catch (OverflowException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
