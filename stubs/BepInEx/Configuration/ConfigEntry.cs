// Stand-in for BepInEx 5: a setting's name, description and value.
using System;
using System.IO;
using BepInEx.Bootstrap;

namespace BepInEx.Configuration;

public class ConfigDefinition
{
    static readonly char[] InvalidChars = { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };

    public ConfigDefinition(string section, string key)
    {
        // These would break the .cfg text.
        if (section == null || key == null || section.IndexOfAny(InvalidChars) >= 0 || key.IndexOfAny(InvalidChars) >= 0
            || section != section.Trim() || key != key.Trim())
            throw new ArgumentException($"Invalid config section or key: [{section}] {key}");
        Section = section;
        Key = key;
    }

    public string Section { get; }

    public string Key { get; }

    public override bool Equals(object obj) => obj is ConfigDefinition other && other.Section == Section && other.Key == Key;

    public override int GetHashCode() => (Section.GetHashCode() * 397) ^ Key.GetHashCode();

    public override string ToString() => Section + "." + Key;
}

public class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        Description = description ?? throw new ArgumentNullException(nameof(description));
        AcceptableValues = acceptableValues;
        Tags = tags ?? new object[0];
    }

    public string Description { get; }

    public AcceptableValueBase AcceptableValues { get; }

    public object[] Tags { get; }
}

public abstract class ConfigEntryBase
{
    internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
    {
        if (description.AcceptableValues != null && !settingType.IsAssignableFrom(description.AcceptableValues.ValueType))
            throw new ArgumentException("configDescription.AcceptableValues is for a different type than the type of this setting");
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

    internal string GetSerializedValue() => TomlConvert.ToText(BoxedValue);

    internal void SetSerializedValue(string text)
    {
        try
        {
            BoxedValue = TomlConvert.FromText(text, SettingType);
        }
        catch (Exception e)
        {
            Chainloader.Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {text}");
        }
    }

    internal void WriteDescription(TextWriter writer)
    {
        if (!string.IsNullOrEmpty(Description.Description))
            writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
        writer.WriteLine("# Setting type: " + SettingType.Name);
        writer.WriteLine("# Default value: " + TomlConvert.ToText(DefaultValue));
        string acceptable = Description.AcceptableValues?.ToDescriptionString();
        if (acceptable != null)
            writer.WriteLine(acceptable);
        else if (SettingType.IsEnum)
        {
            writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
            if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                writer.WriteLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
        }
    }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    T typedValue;

    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : base(configFile, definition, typeof(T), defaultValue, description)
    {
        typedValue = Clamp(defaultValue);
    }

    public T Value
    {
        get => typedValue;
        set
        {
            value = Clamp(value);
            if (Equals(typedValue, value))
                return;
            typedValue = value;
            // Only the file is told of the change here. In BepInEx, ConfigEntry<T> and ConfigFile
            // also raise a SettingChanged event on every change, but this stub raises none.
            ConfigFile.OnSettingChanged();
        }
    }

    public override object BoxedValue
    {
        get => Value;
        set => Value = (T)value;
    }

    T Clamp(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
}
