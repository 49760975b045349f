using BepInEx.Unity.IL2CPP.Utils;
using ForgeCore;
using UnityEngine;

namespace ForgeAudio;

/// <summary>The per-frame pump, and the per-plugin collection boundary.</summary>
static class AudioDriver
{
    static AudioSettings.AudioConfigurationChangeHandler _deviceCallback;

    public static void Start()
    {
        // The delegate is kept in a field so the same instance can be removed at shutdown. It only
        // sets a flag for the engine's next tick.
        _deviceCallback = (System.Action<bool>)(_ => Engine.DeviceChanged = true);
        AudioSettings.OnAudioConfigurationChanged += _deviceCallback;
    }

    /// <summary>Context first, then assets, then voices, sustains and volumes: a voice must see
    /// this frame's listener before it decides what to be. Each step is isolated: a throw in one
    /// is reported and the rest still run; a failed voice pass clears every voice.</summary>
    public static void Update()
    {
        try { GameContext.Refresh(); } catch (Exception e) { StepFailed("context", e); }
        try { Assets.Tick(); } catch (Exception e) { StepFailed("assets", e); }
        // After a failed engine pass, every voice is cleared so none is left half-updated.
        try { Engine.Tick(); } catch (Exception e) { StepFailed("engine", e); Engine.Clear(EndReason.Failed); }
        try { Sustains.Tick(); } catch (Exception e) { StepFailed("sustains", e); }
        try { AudioVolumes.Tick(); } catch (Exception e) { StepFailed("volumes", e); }

        static void StepFailed(string name, Exception e) =>
            AudioLog.Report("driver-update-" + name, AudioError.EnvironmentUnavailable, "Audio driver update (" + name + ") failed: " + e);
    }

    /// <summary>Plugin unload: cancel queued/live work first, silence everything, release.</summary>
    public static void Shutdown()
    {
        // Unsubscribed first, so a device change during teardown sets no flag.
        if (_deviceCallback != null) AudioSettings.OnAudioConfigurationChanged -= _deviceCallback;
        _deviceCallback = null;
        // Voices and their users end before Assets.Clear, so no voice outlives its asset.
        Engine.Clear(EndReason.PluginUnloaded);
        Sustains.Clear();
        BodySounds.Clear();
        WeaponActions.Clear();
        Assets.Clear();
        ListenerOutput.Shutdown();
        GameContext.HasListener = false;
        AudioKit.Ready = false;
    }
}
