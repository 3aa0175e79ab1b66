// Stand-in for BepInEx's ConfigEntryBase and ConfigEntry<T>: one bound setting of a ConfigFile.
using System;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            // BepInEx also checks here that the acceptable values match the setting's type. This
            // stub doesn't, so a mismatched range throws only when a value is clamped.
            Description = description ?? new ConfigDescription("");
        }

        internal ConfigFile ConfigFile { get; }

        public ConfigDefinition Definition { get; }

        public ConfigDescription Description { get; }

        public Type SettingType { get; }

        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            value = Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                var clamped = Clamp(value);
                if (Equals(this.value, clamped))
                {
                    return;
                }
                this.value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        // The value read from the file, taken without raising any event.
        internal void Load(T loaded)
        {
            value = Clamp(loaded);
        }

        private T Clamp(T candidate)
        {
            var range = Description.AcceptableValues;
            return range != null ? (T)range.Clamp(candidate) : candidate;
        }
    }
}
