// Stand-in for BepInEx's configuration entries: typed values, descriptions, range clamping and text conversion.
using System;
using System.Globalization;

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// CompareTo orders NaN below every number, so a NaN float clamps to MinValue.
        /// </summary>
        public override object Clamp(object value)
        {
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            if (MinValue.CompareTo(value) > 0) return MinValue;
            return value;
        }

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue) + " to " + TomlTypeConverter.ConvertToString(MaxValue);
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue);

        /// <summary>
        /// A failed conversion is silently swallowed here, while BepInEx also logs a warning that
        /// names the setting.
        /// </summary>
        public void SetSerializedValue(string value)
        {
            // Text that does not convert to the setting's type leaves the value as it is.
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), description)
        {
            typedValue = Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        /// <summary>
        /// A set is clamped to the acceptable values; a change raises SettingChanged and, with
        /// SaveOnConfigSet, saves the file.
        /// </summary>
        public T Value
        {
            get => typedValue;
            set
            {
                value = Clamp(value);
                if (Equals(typedValue, value)) return;
                typedValue = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        private T Clamp(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    /// <summary>
    /// Invariant-culture text for bool, numbers, strings and enums (by name, any letter case on read).
    /// </summary>
    public static class TomlTypeConverter
    {
        /// <summary>
        /// Strings are written unescaped, and any type with no case here falls back to ToString or
        /// Convert.ChangeType. BepInEx instead escapes backslashes and line breaks in strings, and
        /// throws for types it has no converter for.
        /// </summary>
        public static string ConvertToString(object value) => value switch
        {
            bool flag => flag ? "true" : "false",
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? ""
        };

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return value;
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }
    }
}
