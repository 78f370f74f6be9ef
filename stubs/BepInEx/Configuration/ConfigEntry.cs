// Stand-in for BepInEx: one bound setting, clamped to its acceptable range, saved when set
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = configDescription ?? ConfigDescription.Empty;
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue()
        {
            return ConfigValueText.ToText(BoxedValue, SettingType);
        }

        public void SetSerializedValue(string value)
        {
            // A value that does not parse throws out of Reload in this stub; BepInEx catches it,
            // logs a warning and keeps the old value.
            BoxedValue = ConfigValueText.FromText(value, SettingType);
        }

        protected T ClampValue<T>(T value)
        {
            if (Description.AcceptableValues != null)
            {
                return (T)Description.AcceptableValues.Clamp(value);
            }
            return value;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = ClampValue(defaultValue);
        }

        public T Value
        {
            get { return _typedValue; }
            set
            {
                T clamped = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(_typedValue, clamped)) return;
                _typedValue = clamped;
                // A change here only saves the file; BepInEx also raises the SettingChanged events
                // of the entry and of its file.
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        // Sets the value read from the file during Bind, without saving.
        internal void Load(T value)
        {
            _typedValue = ClampValue(value);
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }
}
