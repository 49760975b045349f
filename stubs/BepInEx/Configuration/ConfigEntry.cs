// Stand-in for BepInEx's ConfigEntryBase and ConfigEntry<T> (a bound setting), written from ForgeCore's callers: a
// new value is clamped to the accepted values, then the file hears of it and SettingChanged fires.
namespace BepInEx.Configuration;

public abstract class ConfigEntryBase
{
    protected ConfigEntryBase(ConfigFile configFile, Type settingType, object defaultValue, ConfigDescription configDescription)
    {
        ConfigFile = configFile;
        SettingType = settingType;
        DefaultValue = defaultValue;
        Description = configDescription ?? new ConfigDescription("");
    }

    public ConfigFile ConfigFile { get; }

    public ConfigDescription Description { get; }

    public Type SettingType { get; }

    public object DefaultValue { get; }

    public abstract object BoxedValue { get; set; }

    /// <summary>The value as the .cfg file writes it.</summary>
    public string GetSerializedValue() => ConfigFile.ToText(BoxedValue, SettingType);

    public void SetSerializedValue(string value) => BoxedValue = ConfigFile.FromText(value, SettingType);

    protected T ClampValue<T>(T value) =>
        Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T _value;

    internal ConfigEntry(ConfigFile configFile, T defaultValue, ConfigDescription configDescription)
        : base(configFile, typeof(T), defaultValue, configDescription)
    {
        _value = ClampValue(defaultValue);
    }

    public event EventHandler SettingChanged;

    public T Value
    {
        get => _value;
        set
        {
            value = ClampValue(value);
            if (EqualityComparer<T>.Default.Equals(_value, value))
                return;
            _value = value;
            SettingChanged?.Invoke(this, EventArgs.Empty);
            ConfigFile.Changed();
        }
    }

    public override object BoxedValue
    {
        get => Value;
        set => Value = (T)value;
    }
}
