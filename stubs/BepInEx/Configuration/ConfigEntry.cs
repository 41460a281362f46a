// Stand-in for BepInEx.Configuration.ConfigEntry<T>: one setting of a ConfigFile. Its value is
// held to the description's acceptable values, and setting it writes the file.
using System;
using System.Globalization;

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T> : IConfigLine
    {
        private readonly ConfigFile _file;
        private readonly T _default;
        private readonly ConfigDescription _description;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            _file = file;
            Section = section;
            Key = key;
            _default = defaultValue;
            _description = description;
            _value = Clamp(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                _value = Clamp(value);
                // Saves on every set, even when the value is unchanged, and raises no
                // SettingChanged event; BepInEx skips an unchanged value, raises SettingChanged,
                // and saves only when the file's SaveOnConfigSet is on.
                _file.Save();
            }
        }

        public string Section { get; }
        public string Key { get; }

        string IConfigLine.Description => _description.Description;
        string IConfigLine.TypeName => typeof(T).Name;
        string IConfigLine.DefaultText => ToText(_default);
        string IConfigLine.ValueText => ToText(_value);

        string IConfigLine.Acceptable
        {
            get
            {
                if (_description.AcceptableValues != null) return _description.AcceptableValues.ToDescriptionString();
                return typeof(T).IsEnum ? "Acceptable values: " + string.Join(", ", Enum.GetNames(typeof(T))) : null;
            }
        }

        /// <summary>Takes the value written in the file; text that does not read as a T leaves the default.</summary>
        internal void SetSerialized(string text)
        {
            try
            {
                object parsed = typeof(T).IsEnum
                    ? Enum.Parse(typeof(T), text, true)
                    : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                _value = Clamp((T)parsed);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                _value = Clamp(_default);
            }
        }

        private T Clamp(T value)
        {
            return _description.AcceptableValues == null ? value : (T)_description.AcceptableValues.Clamp(value);
        }

        private static string ToText(T value)
        {
            if (value is bool flag) return flag ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }
    }
}
