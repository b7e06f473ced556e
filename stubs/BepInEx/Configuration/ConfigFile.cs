// Stand-in for BepInEx 5: a plugin's settings, kept in a BepInEx .cfg text file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
{
    readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
    // Values read from the file whose entries are not bound (yet); kept so that saving does not lose them.
    readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
    readonly BepInPlugin owner;
    bool holdSaves;

    /// <summary>
    /// Internal here, while BepInEx's ConfigFile has a public constructor with these parameters, so
    /// code outside the stub assembly cannot create a ConfigFile of its own.
    /// </summary>
    internal ConfigFile(string configPath, bool saveOnInit, BepInPlugin owner)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        this.owner = owner;
        if (File.Exists(ConfigFilePath))
            Reload();
        else if (saveOnInit)
            Save();
    }

    public string ConfigFilePath { get; }

    public bool SaveOnConfigSet { get; set; } = true;

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
        Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

    public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
    {
        if (!TomlConvert.CanConvert(typeof(T)))
            throw new ArgumentException($"Type {typeof(T)} is not supported by the config system");
        if (entries.TryGetValue(configDefinition, out ConfigEntryBase bound))
            return (ConfigEntry<T>)bound;
        var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription ?? new ConfigDescription(""));
        entries[configDefinition] = entry;
        if (orphans.TryGetValue(configDefinition, out string text))
        {
            orphans.Remove(configDefinition);
            HoldingSaves(() => entry.SetSerializedValue(text));
        }
        if (SaveOnConfigSet)
            Save();
        return entry;
    }

    public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
    {
        entry = entries.TryGetValue(new ConfigDefinition(section, key), out ConfigEntryBase bound) ? bound as ConfigEntry<T> : null;
        return entry != null;
    }

    public void Reload()
    {
        // Reloading raises nothing in this stub. BepInEx's ConfigFile fires its ConfigReloaded
        // event after a reload, so a listener waiting for that event gets no call here.
        string[] lines = File.ReadAllLines(ConfigFilePath);
        orphans.Clear();
        HoldingSaves(() =>
        {
            string section = string.Empty;
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.StartsWith("#"))
                    continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                string[] split = line.Split(new[] { '=' }, 2);
                if (split.Length != 2)
                    continue;
                var definition = new ConfigDefinition(section, split[0].Trim());
                if (entries.TryGetValue(definition, out ConfigEntryBase entry))
                    entry.SetSerializedValue(split[1].Trim());
                else
                    orphans[definition] = split[1].Trim();
            }
        });
    }

    public void Save()
    {
        var text = new StringWriter(CultureInfo.InvariantCulture);
        if (owner != null)
        {
            text.WriteLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
            text.WriteLine($"## Plugin GUID: {owner.GUID}");
            text.WriteLine();
        }
        var all = entries.Select(e => (definition: e.Key, entry: e.Value, value: e.Value.GetSerializedValue()))
            .Concat(orphans.Select(o => (definition: o.Key, entry: (ConfigEntryBase)null, value: o.Value)));
        foreach (var section in all.GroupBy(e => e.definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            text.WriteLine($"[{section.Key}]");
            foreach (var (definition, entry, value) in section)
            {
                text.WriteLine();
                entry?.WriteDescription(text);
                text.WriteLine($"{definition.Key} = {value}");
            }
            text.WriteLine();
        }
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
        File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
    }

    public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => entries.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    internal void OnSettingChanged()
    {
        if (SaveOnConfigSet && !holdSaves)
            Save();
    }

    // Values read from the file are applied without writing the file back each time.
    void HoldingSaves(Action action)
    {
        holdSaves = true;
        try
        {
            action();
        }
        finally
        {
            holdSaves = false;
        }
    }
}

// The value text of the .cfg file; invariant culture so that a file reads back the same anywhere.
static class TomlConvert
{
    internal static bool CanConvert(Type type) =>
        type == typeof(string) || type.IsEnum || type == typeof(decimal) || (type.IsPrimitive && type != typeof(IntPtr) && type != typeof(UIntPtr));

    internal static string ToText(object value) => value switch
    {
        string s => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t").Replace("\"", "\\\""),
        bool b => b ? "true" : "false",
        float f => f.ToString("R", CultureInfo.InvariantCulture),
        double d => d.ToString("R", CultureInfo.InvariantCulture),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture),
    };

    internal static object FromText(string text, Type type)
    {
        if (type.IsEnum)
            return Enum.Parse(type, text, true);
        if (type == typeof(bool))
            return bool.Parse(text);
        if (type != typeof(string))
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        var result = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '\\' && i + 1 < text.Length)
            {
                c = text[++i];
                c = c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c;
            }
            result.Append(c);
        }
        return result.ToString();
    }
}
