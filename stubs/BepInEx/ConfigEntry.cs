// Stand-in for BepInEx's config entries, descriptions and acceptable value ranges (not BepInEx's code).
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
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
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    /// <summary>Limits what a setting may hold; entries pass every value through Clamp.</summary>
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0)
                throw new ArgumentException("maxValue has to be greater than or equal to minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + ConfigText.Format(MinValue, typeof(T)) +
                   " to " + ConfigText.Format(MaxValue, typeof(T));
        }
    }

    /// <summary>The untyped side of an entry, so a ConfigFile can read and write entries of any type.</summary>
    public abstract class ConfigEntryBase
    {
        /// <summary>
        /// BepInEx throws here on null arguments or on acceptable values made for another type, and
        /// puts an empty description in place of a null one; this stub stores whatever it is given.
        /// </summary>
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ConfigText.Format(BoxedValue, SettingType);

        /// <summary>A value that does not parse leaves the current one (the default at bind time) in place.</summary>
        public void SetSerializedValue(string value)
        {
            // A value that fails to parse is dropped silently here, where BepInEx logs a warning
            // before ignoring it.
            if (ConfigText.TryParse(value, SettingType, out object parsed)) BoxedValue = parsed;
        }

        protected object ClampValue(object value)
        {
            return Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        }

        internal void WriteDescription(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                sb.AppendLine("## " + Description.Description.Replace("\n", "\n## "));
            sb.AppendLine("# Setting type: " + SettingType.Name);
            sb.AppendLine("# Default value: " + ConfigText.Format(DefaultValue, SettingType));
            // No list of enum names is written for an enum setting without acceptable values,
            // unlike BepInEx.
            if (Description.AcceptableValues != null) sb.AppendLine(Description.AcceptableValues.ToDescriptionString());
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            // The starting value is the clamped default; it is not a change, so nothing is saved here.
            _value = (T)ClampValue(defaultValue);
        }

        /// <summary>Setting clamps the value and saves the file when it actually changed.</summary>
        public T Value
        {
            get => _value;
            set
            {
                T clamped = (T)ClampValue(value);
                if (Equals(_value, clamped)) return;
                _value = clamped;
                // The entry has no SettingChanged event here, unlike BepInEx's ConfigEntry.
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get => _value;
            set => Value = (T)value;
        }
    }

    /// <summary>The file's text form: bool as true/false, numbers in invariant culture, enums by name.</summary>
    internal static class ConfigText
    {
        /// <summary>
        /// Strings are written as they are here and read back unchanged by TryParse, where BepInEx
        /// escapes and unescapes them.
        /// </summary>
        public static string Format(object value, Type type)
        {
            if (value is bool b) return b ? "true" : "false";
            if (type.IsEnum) return value.ToString();
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static bool TryParse(string text, Type type, out object value)
        {
            try
            {
                value = type.IsEnum
                    ? Enum.Parse(type, text, true)
                    : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException ||
                                      e is OverflowException || e is InvalidCastException)
            {
                value = null;
                return false;
            }
        }
    }
}
