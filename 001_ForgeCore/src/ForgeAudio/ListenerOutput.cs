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
