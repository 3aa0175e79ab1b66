// Stand-in for BepInEx's ConfigDefinition, ConfigDescription, acceptable values and SettingChangedEventArgs.
using System;

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }

        public string Key { get; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            // A null description is kept here. BepInEx's ConfigDescription throws
            // ArgumentNullException.
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);

        // The comment line written above the setting in the .cfg file.
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            // BepInEx throws when minValue is not lower than maxValue. This stub takes any pair.
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }

        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }
            if (MaxValue.CompareTo(value) < 0)
            {
                return MaxValue;
            }
            return value;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + ConfigFile.Format(MinValue) + " to " + ConfigFile.Format(MaxValue);
        }
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }
}
