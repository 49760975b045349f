using System;
using System.IO;
using System.Reflection;

namespace ForgeVisual;

/// <summary>The shared heavy blast effect, taken from the first registered copy that holds it.</summary>
public static class HeavyBlast
{
    internal const string Slot = "heavy.gl.blast";
    const string Pack = "ForgeShared";
    const string Prefix = "ForgeShared:";

    static FxHandle _handle;
    static bool _loaded;
    static readonly System.Collections.Generic.List<(string ModId, string BundlePath, string SlotsPath)> Copies = new();

    /// <summary>Add this mod's copy of the shared effects as a source, before the first flash.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void Register(string modId, string bundlePath, string slotsPath)
    {
        // Paths are resolved against the folder of the registering mod's assembly. NoInlining
        // keeps that mod as the calling assembly.
        string root = Path.GetDirectoryName(Assembly.GetCallingAssembly().Location) ?? "";
        Copies.Add((modId, Path.Combine(root, bundlePath), Path.Combine(root, slotsPath)));
    }

    internal static void Ensure(string name)
    {
        // Only prefixed names trigger the load.
        if (name != null && name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) { Load(); }
    }

    /// <summary>Load the copies and resolve <see cref="Slot"/>; later calls are no-ops.</summary>
    public static void Load()
    {
        // _loaded is set before the loop, so a failed load is not retried and copies registered
        // afterwards are ignored. With nothing registered, a later Register can still take effect.
        if (_loaded || Copies.Count == 0) { return; }
        _loaded = true;
        foreach ((string modId, string bundlePath, string slotsPath) in Copies)
        {
            FxSlots found = FxSlots.Load(modId, Pack, bundlePath, slotsPath);
            // The first copy that loads wins. _handle stays null if that copy lacks the slot.
            if (!ReferenceEquals(found, FxSlots.Empty))
            {
                _handle = found.Find(Slot);
                return;
            }
        }
    }

    /// <summary>Play the effect at a world position; no-op before <see cref="Load"/> finds it.</summary>
    public static void Play(UnityEngine.Vector3 at)
    {
        Load();
        if (_handle != null) { Fx.Play(_handle, at, UnityEngine.Vector3.up); }
    }
}
