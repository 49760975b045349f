using Il2CppInterop.Runtime;
using UnityEngine;

namespace ForgeVisual;

/// <summary>
/// Reference-counted holds on <c>forceRenderingOff</c>: each renderer is switched off while held, and what it
/// had before the first hold is put back when the last one is released.
/// </summary>
internal static class HeldOff
{
    /// <summary>
    /// Entries are keyed by native pointer, so every wrapper of one renderer shares a single count.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<nint, (Renderer, int Count, bool Original)> Held = new();

    /// <summary>Takes a hold on a renderer, and <see cref="Release"/> puts back what it
    /// recorded on the last one out. Reference-counted, so holds that overlap do not end one another.</summary>
    internal static void Hold(Renderer renderer)
    {
        nint key = renderer.Pointer;
        // Only the first hold records the flag; later holds keep it. A renderer at false that is
        // held twice stays off after one release and goes back to false after the second.
        Held[key] = Held.TryGetValue(key, out var held)
            ? (renderer, held.Count + 1, held.Original)
            : (renderer, 1, renderer.forceRenderingOff);
        renderer.forceRenderingOff = true;
    }

    /// <summary>Holds every renderer in a hierarchy, and records them into the list the caller gave.</summary>
    internal static void HoldAll(Component? root, System.Collections.Generic.List<Renderer> into, bool meshesOnly = false)
    {
        if (root == null || root.WasCollected) return;
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            if (meshesOnly && !Models.IsMesh(renderer)) continue;
            Hold(renderer);
            into.Add(renderer);
        }
    }

    internal static void Release(Renderer renderer)
    {
        // A collected renderer cannot be written, so its entry stays until Forget.
        if (renderer.WasCollected) return;
        nint key = renderer.Pointer;
        if (!Held.TryGetValue(key, out var held)) return;
        if (held.Count > 1) { Held[key] = (renderer, held.Count - 1, held.Original); return; }
        Held.Remove(key);
        // A destroyed renderer drops its entry without being written.
        if (renderer != null) renderer.forceRenderingOff = held.Original;
    }

    internal static void ReleaseAll(System.Collections.Generic.List<Renderer> held)
    {
        foreach (Renderer renderer in held) Release(renderer);
        // The list is cleared so the same holds cannot be released twice.
        held.Clear();
    }

    /// <summary>Whether something else holds the renderer off: its recorded flag while held, its current flag otherwise.</summary>
    internal static bool IsOff(Renderer renderer) => Held.TryGetValue(renderer.Pointer, out var held) ? held.Original : renderer.forceRenderingOff;

    /// <summary>Records what something else wants once the holds are released, or sets it now when none is held.</summary>
    internal static void SetUnder(Renderer renderer, bool off)
    {
        // Only the recorded flag changes, so the last release puts back this value and not the
        // older one.
        if (Held.TryGetValue(renderer.Pointer, out var held)) Held[renderer.Pointer] = (held.Item1, held.Count, off);
        else renderer.forceRenderingOff = off;
    }

    /// <summary>Puts back what the renderers recorded and drops every hold.</summary>
    internal static void Forget()
    {
        // Counts are ignored: every held renderer gets its recorded flag at once.
        foreach ((Renderer renderer, _, bool original) in Held.Values)
            if (renderer != null && !renderer.WasCollected) renderer.forceRenderingOff = original;
        Held.Clear();
    }
}
