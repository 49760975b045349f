using ForgeCore;
using UnityEngine;

namespace ForgeAudio;

/// <summary>Keep one listener active, while every disabled extra is merely the game's.</summary>
static class ListenerOutput
{
    static AudioListener _owned, _selected;
    static bool _scanned, _focused, _duplicateReported;
    static nint _camera;

    static readonly List<AudioListener> Cached = new();

    internal static bool Present => Active(_selected);
    static bool Alive(AudioListener listener) => !NativeObjects.Gone(listener);
    static bool Active(AudioListener listener) => Alive(listener) && listener.isActiveAndEnabled;
    internal static bool Active(Camera camera) => !NativeObjects.Gone(camera) && camera.isActiveAndEnabled;

    static void ReleaseOwned()
    {
        // Destroy only takes effect later in the frame; disabling first silences the listener at
        // once.
        if (Alive(_owned)) { _owned.enabled = false; UnityEngine.Object.Destroy(_owned); }
        _owned = null;
    }

    /// <summary>Once a frame: keeps exactly one listener on while the camera is live. The game's own
    /// listener is used when one is on; otherwise the kit puts its own on the camera. The listeners
    /// are looked up again when the camera, the level or the focus changes.</summary>
    internal static void Refresh(Camera camera, bool focused, bool levelChanged)
    {
        var regained = focused && !_focused;
        _focused = focused;
        if (!Active(camera))
        {
            ReleaseOwned();
            _selected = null;
            _camera = 0;
            return;
        }

        if (camera.Pointer != _camera || levelChanged || regained || !Active(_selected)) _scanned = false;
        if (!_scanned)
        {
            Cached.Clear();
            foreach (var listener in UnityEngine.Object.FindObjectsOfType<AudioListener>())
                if (Alive(listener)) Cached.Add(listener);
            _scanned = true;
            _camera = camera.Pointer;
        }

        switch (Decide(out var external))
        {
            case ListenerDecision.ReuseExternal:
                ReleaseOwned();
                _selected = external;
                break;
            case ListenerDecision.KeepOwned:
                _owned.enabled = true;
                _selected = _owned;
                break;
            case ListenerDecision.CreateOwned:
                ReleaseOwned();
                _owned = camera.gameObject.AddComponent<AudioListener>();
                _selected = _owned;
                break;
            default:
                _selected = null;
                break;
        }
    }

    /// <summary>The game's enabled listener, if it has one; else the kit's own, kept or made.</summary>
    static ListenerDecision Decide(out AudioListener external)
    {
        external = null;
        var active = 0;
        foreach (var listener in Cached)
        {
            if (listener == _owned || !Active(listener)) continue;
            active++;
            external ??= listener;
        }

        // Unity plays through one listener; a second enabled one is the game's doing, reported once.
        if (active > 1 && !_duplicateReported)
        {
            _duplicateReported = true;
            AudioLog.Report("listener-duplicate", AudioError.ListenerUnavailable, active + " audio listeners are enabled; the kit hears through the first.");
        }

        if (external != null) return ListenerDecision.ReuseExternal;
        return Alive(_owned) ? ListenerDecision.KeepOwned : ListenerDecision.CreateOwned;
    }

    internal static void Shutdown()
    {
        ReleaseOwned();
        _selected = null;
        Cached.Clear();
        _scanned = false;
        // All cached selection state is dropped, so nothing from before shutdown is reused.
        _camera = 0;
        _duplicateReported = false;
    }
}
