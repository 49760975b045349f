// Stand-in for the game's settings manager CellSettingsManager (global namespace), written from ForgeCore's callers:
// the settings data is empty until the start or a test sets it.
public class CellSettingsManager : Il2CppSystem.Object
{
    public CellSettingsManager(nint pointer) : base(pointer)
    {
    }

    public CellSettingsManager()
    {
    }

    public static CellSettingsData SettingsData { get; set; }
}

/// <summary>The game's settings, by page.</summary>
public class CellSettingsData : Il2CppSystem.Object
{
    public CellSettingsData(nint pointer) : base(pointer)
    {
    }

    public CellSettingsData()
    {
    }

    public CellAudioSettings Audio { get; set; }
}

/// <summary>The Sound page's values (volumes 0..1).</summary>
public class CellAudioSettings : Il2CppSystem.Object
{
    public CellAudioSettings(nint pointer) : base(pointer)
    {
    }

    public CellAudioSettings()
    {
    }

    public CellSettingValue<float> MasterVolume { get; set; }

    public CellSettingValue<float> SFXVolume { get; set; }

    public CellSettingValue<float> MusicVolume { get; set; }

    public CellSettingValue<float> DialogVolume { get; set; }

    public CellSettingValue<bool> MuteInBackground { get; set; }
}

/// <summary>One setting's value.</summary>
public class CellSettingValue<T> : Il2CppSystem.Object
{
    public CellSettingValue(nint pointer) : base(pointer)
    {
    }

    public CellSettingValue()
    {
    }

    public CellSettingValue(T value) => Value = value;

    public T Value { get; set; }
}
