// Stand-in for BepInEx's ConfigFile, written from ForgeCore's callers: the settings bound in one .cfg file. A file
// already on disk gives its values to the settings bound later; Save writes the file in BepInEx's plain ini form.
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration;

public class ConfigFile
{
    private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();

    /// <summary>Values read from the file for settings not bound (yet).</summary>
    private readonly Dictionary<ConfigDefinition, string> _unbound = new();

    private readonly BepInPlugin _owner;

    public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
    {
    }

    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        _owner = ownerMetadata;
        if (File.Exists(ConfigFilePath))
            Read();
        else if (saveOnInit)
            Save();
    }

    public string ConfigFilePath { get; }

    /// <summary>Whether a changed or newly bound setting writes the file at once.</summary>
    public bool SaveOnConfigSet { get; set; } = true;

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        var definition = new ConfigDefinition(section, key);
        ConfigEntry<T> entry;
        lock (_entries)
        {
            if (_entries.TryGetValue(definition, out var bound))
                return bound as ConfigEntry<T> ?? throw new ArgumentException(
                    $"The setting {definition} is already bound as {bound.SettingType.Name}, not {typeof(T).Name}");
            entry = new ConfigEntry<T>(this, defaultValue, configDescription);
            // A value in the file that does not read as T leaves the default, as BepInEx does.
            if (_unbound.Remove(definition, out var text))
                try
                {
                    entry.SetSerializedValue(text);
                }
                catch (Exception e) when (e is FormatException or ArgumentException or InvalidCastException or OverflowException)
                {
                }
            _entries[definition] = entry;
        }
        if (SaveOnConfigSet)
            Save();
        return entry;
    }

    public void Save()
    {
        var text = new StringBuilder();
        if (_owner != null)
        {
            text.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
            text.AppendLine($"## Plugin GUID: {_owner.GUID}");
            text.AppendLine();
        }
        lock (_entries)
        {
            var rows = _entries.Select(e => (e.Key, (ConfigEntryBase)e.Value, (string)null))
                .Concat(_unbound.Select(u => (u.Key, (ConfigEntryBase)null, u.Value)));
            foreach (var section in rows.GroupBy(row => row.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine($"[{section.Key}]");
                text.AppendLine();
                foreach (var (definition, entry, value) in section.OrderBy(row => row.Key.Key, StringComparer.Ordinal))
                {
                    if (entry != null)
                    {
                        if (entry.Description.Description.Length > 0)
                            foreach (var line in entry.Description.Description.Split('\n'))
                                text.AppendLine("## " + line.TrimEnd('\r'));
                        text.AppendLine("# Setting type: " + entry.SettingType.Name);
                        text.AppendLine("# Default value: " + ToText(entry.DefaultValue, entry.SettingType));
                        if (entry.Description.AcceptableValues != null)
                            text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    }
                    text.AppendLine($"{definition.Key} = {value ?? entry.GetSerializedValue()}");
                    text.AppendLine();
                }
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
        File.WriteAllText(ConfigFilePath, text.ToString());
    }

    /// <summary>A bound setting changed: the file is written when SaveOnConfigSet is on.</summary>
    internal void Changed()
    {
        if (SaveOnConfigSet)
            Save();
    }

    private void Read()
    {
        string section = "";
        foreach (var raw in File.ReadAllLines(ConfigFilePath))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
                continue;
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line[1..^1].Trim();
                continue;
            }
            var split = line.IndexOf('=');
            if (split < 0)
                continue;
            _unbound[new ConfigDefinition(section, line[..split].Trim())] = line[(split + 1)..].Trim();
        }
    }

    internal static string ToText(object value, Type type) => value switch
    {
        null => "",
        string s => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t"),
        bool b => b ? "true" : "false",
        IFormattable f when !type.IsEnum => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };

    internal static object FromText(string text, Type type)
    {
        if (type == typeof(string))
            return Unescape(text);
        if (type.IsEnum)
            return Enum.Parse(type, text, true);
        if (type == typeof(bool))
            return bool.Parse(text);
        // Any type that Convert can make from a string is read here, while BepInEx takes only the
        // types its TomlTypeConverter knows and throws when a setting of another type is bound.
        return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    private static string Unescape(string text)
    {
        var plain = new StringBuilder();
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] != '\\' || i + 1 == text.Length)
            {
                plain.Append(text[i]);
                continue;
            }
            plain.Append(text[++i] switch { 'n' => '\n', 'r' => '\r', 't' => '\t', var c => c });
        }
        return plain.ToString();
    }
}
