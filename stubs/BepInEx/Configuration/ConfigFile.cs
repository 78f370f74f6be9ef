// Stand-in for BepInEx: the plug-in's .cfg file of sections and keys
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly object _ioLock = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values found in the file for keys that are not bound (yet).
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            lock (_ioLock)
            {
                if (_entries.TryGetValue(definition, out ConfigEntryBase existing))
                {
                    if (existing is ConfigEntry<T> typed) return typed;
                    throw new InvalidOperationException("The setting " + definition + " is already bound with type " + existing.SettingType.Name);
                }

                // T is not checked here; BepInEx throws ArgumentException on Bind for a type it
                // has no converter for.
                ConfigEntry<T> entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                if (_orphans.TryGetValue(definition, out string text))
                {
                    _orphans.Remove(definition);
                    try
                    {
                        entry.Load((T)ConfigValueText.FromText(text, typeof(T)));
                    }
                    catch (Exception e)
                    {
                        BepInEx.Logging.Logger.Log(BepInEx.Logging.LogLevel.Warning,
                            "Config value of setting \"" + definition + "\" could not be parsed and will be ignored. Reason: " + e.Message + "; Value: " + text,
                            "BepInEx");
                    }
                }
                _entries[definition] = entry;
                // This stub saves on every Bind; BepInEx saves here only when SaveOnConfigSet is
                // true.
                Save();
                return entry;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description, null));
        }

        public void Reload()
        {
            lock (_ioLock)
            {
                // Orphans from an earlier read are kept in this stub, where BepInEx clears them
                // first, and no ConfigReloaded event follows the read as it does in BepInEx.
                string section = "";
                foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
                {
                    string line = rawLine.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    ConfigDefinition definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    if (_entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                    else _orphans[definition] = value;
                }
            }
        }

        public void Save()
        {
            lock (_ioLock)
            {
                StringBuilder sb = new StringBuilder();
                if (_owner != null)
                {
                    sb.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version).Append('\n');
                    sb.Append("## Plugin GUID: ").Append(_owner.GUID).Append('\n');
                    sb.Append('\n');
                }

                IEnumerable<ConfigDefinition> all = _entries.Keys.Concat(_orphans.Keys);
                foreach (IGrouping<string, ConfigDefinition> group in all.GroupBy(d => d.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.Append('[').Append(group.Key).Append("]\n\n");
                    foreach (ConfigDefinition definition in group.OrderBy(d => d.Key, StringComparer.Ordinal))
                    {
                        if (_entries.TryGetValue(definition, out ConfigEntryBase entry)) WriteEntry(sb, entry);
                        else sb.Append(definition.Key).Append(" = ").Append(_orphans[definition]).Append("\n\n");
                    }
                }

                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }

        private static void WriteEntry(StringBuilder sb, ConfigEntryBase entry)
        {
            string description = entry.Description.Description;
            if (!string.IsNullOrEmpty(description))
            {
                sb.Append("## ").Append(description.Replace("\r", "").Replace("\n", "\n## ")).Append('\n');
            }
            sb.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
            sb.Append("# Default value: ").Append(ConfigValueText.ToText(entry.DefaultValue, entry.SettingType)).Append('\n');
            if (entry.Description.AcceptableValues != null)
            {
                sb.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
            }
            else if (entry.SettingType.IsEnum)
            {
                // For a [Flags] enum BepInEx also writes a line saying that several values can be
                // combined with commas; this stub does not.
                sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(entry.SettingType))).Append('\n');
            }
            sb.Append(entry.Definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
        }
    }
}
