using BepInEx.Configuration;
using ForgeCore;

namespace ForgeAudio;

/// <summary>ForgeAudio's start-up, its lazily installed hook groups and its volume settings:
/// linear 0..1 gains kept in BepInEx's config file.</summary>
static class Plugin
{
    internal const string Id = "EvtaNix.ForgeCore";
    internal const string Channel = "EvtaNix.ForgeAudio";

    static readonly ModLog Logger = Log.For("EvtaNix.ForgeCore");
    static ConfigEntry<float> _master;
    static readonly ConfigEntry<float>[] Volumes = new ConfigEntry<float>[9];

    internal static void ReadVolumes()
    {
        // Before Load binds the entries, every gain reads as 1.
        GameContext.KitMaster = _master?.Value ?? 1;
        for (int i = 0; i < 9; i++) GameContext.KitVolume[i] = Volumes[i]?.Value ?? 1;
    }

    internal static void InstallHooks(HookGroup group)
    {
        // Each group is installed at most once. The weapon group subscribes before its patches go
        // in.
        if (Groups.Has(group)) return;
        if (group == HookGroup.Weapon) WeaponActions.Subscribe();
        Groups.Ensure(group);
    }

    static readonly LazyGroups<HookGroup> Groups = Patches.Groups<HookGroup>("EvtaNix.ForgeCore",
        type => type.GetCustomAttributes(typeof(LazyHookAttribute), false) is { Length: > 0 } lazy
            ? ((LazyHookAttribute)lazy[0]).Group : null,
        (group, type, e) =>
        {
            // A Body failure disables body sounds and a Reserved failure makes Reserve return
            // 0; any other failure is only logged.
            if (group == HookGroup.Body) BodySounds.Disable("the game's feedback player could not be hooked: " + e);
            else if (group == HookGroup.Reserved) ReservedEvents.Disable("the hook " + type.Name + " could not be put on the game: " + e);
            else Logger.Error("The " + group + " hook " + type.Name + " could not be put on the game: " + e);
        });

    internal static ConfigEntry<float> MasterVolume => _master;
    internal static ConfigEntry<float> CategoryVolume(int category) => Volumes[category];

    /// <summary>Sets a volume without writing the file on every drag step;
    /// <see cref="SaveVolumes"/> commits it.</summary>
    static ConfigFile _config;
    internal static void SetVolume(ConfigEntry<float> entry, float value)
    {
        if (entry == null || _config == null) return;
        // The previous SaveOnConfigSet is restored in finally, even if setting the value throws.
        bool saveOnSet = _config.SaveOnConfigSet;
        _config.SaveOnConfigSet = false;
        // The clamp matches the 0..1 AcceptableValueRange the entries are bound with.
        try { entry.Value = Math.Clamp(value, 0f, 1f); }
        finally { _config.SaveOnConfigSet = saveOnSet; }
    }

    /// <summary>Writes the config file once, when the volumes are committed.</summary>
    internal static void SaveVolumes()
    {
        try { _config?.Save(); }
        catch (Exception e) { Logger.Error("The kit's volumes could not be saved to EvtaNix.ForgeCore.cfg: " + e); }
    }
    internal static void Error(string message) => Logger.Error(message);

    internal static void Load()
    {
        _config = Settings.For(ForgeAudio.Plugin.Id);
        Settings.Batch(ForgeAudio.Plugin.Id, file =>
        {
            _master = file.Bind("Volume", "Master", 1f, new ConfigDescription(
                "Every sound played through ForgeAudio, by every mod, on top of the game's own volume sliders.",
                new AcceptableValueRange<float>(0f, 1f)));
            for (int i = 0; i < 9; i++)
                Volumes[i] = file.Bind("Volume", AudioCategories.Names[i], 1f, new ConfigDescription(
                    "Every mod's " + AudioCategories.Meanings[i] + ".",
                    new AcceptableValueRange<float>(0f, 1f)));
        });
        // Read once after binding, so the gains match the file before any change event fires.
        ReadVolumes();
        _master.SettingChanged += delegate { ReadVolumes(); };
        foreach (var entry in Volumes) entry.SettingChanged += delegate { ReadVolumes(); };
        // The sliders live on the game's settings screen, beside the game's own;
        // the values stay in BepInEx's config file.
        ForgeUI.SettingsPages.AddAudioSliders(
            "ForgeAudio.volumes",
            "volume.heading",
            AudioVolumes.Controls.Select(c => new ForgeUI.SettingsSlider(c.Id, c.TextKey, c.Get, c.Set)).ToList(),
            AudioVolumes.ResetAll);

        GameContext.Subscribe();
        AudioKit.SubscribeGameSounds();
        AudioLog.Sink = (key, failure) =>
        {
            // A device change is expected and not logged; each key reports once.
            if (failure.Code != AudioError.DeviceChanged && Logger.FirstReport(key))
                Logger.Error(failure.ToString());
        };
        // Load's thread is recorded as the main thread.
        AudioKit.MainThread = Environment.CurrentManagedThreadId;
        ClipUpload.Initialize();
        AudioDriver.Start();
        SyncPlays.Open();
        // Ready is set last, after every subsystem has started.
        AudioKit.Ready = true;
    }
}
