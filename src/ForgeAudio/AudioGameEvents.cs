using BepInEx.Unity.IL2CPP.Hook;
using BepInEx.Unity.IL2CPP.Utils;
using ForgeCore;
using HarmonyLib;
using UnityEngine;

namespace ForgeAudio;

/// <summary>The playing ids of a sound posted to the game's sound engine, stopped together.</summary>
public sealed class GameSoundHandle
{
    readonly uint[] _ids;
    bool _stopped;
    internal GameSoundHandle(uint[] ids) { _ids = ids; }
    public bool IsPlaying
    {
        // This is true while any id still maps to an event. After Stop it is always false.
        get { if (_stopped) return false; foreach (uint id in _ids) if (AkSoundEngine.GetEventIDFromPlayingID(id) != 0) return true; return false; }
    }
    public void Stop()
    {
        // A repeated Stop does nothing.
        if (_stopped) return; _stopped = true;
        foreach (uint id in _ids) AkSoundEngine.StopPlayingID(id);
    }
}

/// <summary>Game event ids handed to mods. A taken id runs its handler on the main thread in
/// place of the game's own event, with the posting sound player, its position and whether it has one.</summary>
static class ReservedEvents
{
    const uint Capacity = 4096;
    static readonly Action<uint, IntPtr, Vector3, bool>[] Handlers = new Action<uint, IntPtr, Vector3, bool>[Capacity];
    static readonly bool[] Failed = new bool[Capacity];   // one diagnostic per handler, not per harvest
    static readonly string[] Owners = new string[Capacity];
    static uint _first, _count;
    static bool _disabled;

    public static uint Reserve(string modId, Action<uint, IntPtr, Vector3, bool> handler)
    {
        string reject = !AudioKit.ValidIdentity(modId) ? "invalid mod ID"
            : handler == null ? "no handler" : null;
        if (reject != null) { AudioLog.Report(AudioError.InvalidOptions, (modId ?? "?") + ": game event reservation refused (" + reject + ")."); return 0; }
        if (!AudioKit.OnMainThread) { AudioLog.Report(AudioError.WrongThread, modId + ": game events must be reserved on the Unity main thread."); return 0; }
        // The range is searched once, on the first reservation; a failed search disables
        // reservations and leaves _first at 0.
        if (_first == 0 && !_disabled) _first = FreeRange();
        // Installing the hooks can itself disable reservations, so it comes before the disabled
        // check.
        if (!_disabled) Plugin.InstallHooks(HookGroup.Reserved);
        if (_disabled) return 0;
        if (_count == Capacity) { AudioLog.Report(AudioError.InvalidOptions, modId + ": all " + Capacity + " reserved game events are taken."); return 0; }
        Handlers[_count] = handler;
        Owners[_count] = modId;
        // Ids are consecutive: the first reservation gets _first, the next _first + 1.
        return _first + _count++;
    }

    /// <summary>A 4096-id block none of the game's own events falls into, searched upward
    /// from <see cref="FirstCandidate"/>.</summary>
    const uint FirstCandidate = 4037017600;
    static uint FreeRange()
    {
        try
        {
            var properties = typeof(AK.EVENTS).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            // The bound keeps first + Capacity from overflowing uint.
            for (uint first = FirstCandidate; first < uint.MaxValue - Capacity; first += Capacity)
            {
                bool taken = false;
                foreach (var property in properties)
                    if (property.PropertyType == typeof(uint) && property.GetValue(null) is uint id && id - first < Capacity) { taken = true; break; }
                if (!taken) return first;
            }
            Disable("no free range of event IDs");
        }
        catch (Exception e) { Disable("the game's event list cannot be read: " + e); }
        return 0;
    }

    public static void Disable(string reason)
    {
        if (_disabled) return;
        _disabled = true;
        AudioLog.Report(AudioError.EnvironmentUnavailable, "Game events cannot be reserved (" + reason + "); the game's sounds stay.");
    }

    /// <summary>
    /// The same unsigned range check; while _count is 0 no id is held.
    /// </summary>
    public static bool Holds(uint id) => id - _first < _count;

    /// <summary>Ran on the main thread, in place of the game's event. False for an id nobody took.</summary>
    public static bool Taken(uint id, IntPtr soundPlayer, Vector3 position, bool positioned)
    {
        uint slot = id - _first;
        if (slot >= _count) return false;
        try { Handlers[slot](id, soundPlayer, position, positioned); }
        catch (Exception e) { if (!Failed[slot]) AudioLog.Report(AudioError.EventHostDisabled, Owners[slot] + ": reserved game event handler failed (" + e + ")."); Failed[slot] = true; }
        return true;
    }
}

/// <summary>The game's own sound posts ask whether their id has been reserved before the game
/// plays it.</summary>
[HarmonyPatch]
[LazyHook(HookGroup.Reserved)]
static class ReservedEventHooks
{
    [HarmonyPatch(typeof(EnemyVoice), nameof(EnemyVoice.PlayVoiceEvent))]
    [HarmonyPrefix]
    static bool Voice(EnemyVoice __instance, uint __0)
    {
        // Unreserved ids fall straight through to the game.
        if (!ReservedEvents.Holds(__0)) return true;
        // When the voice is disabled, a reserved id is swallowed without running its handler.
        if (!__instance.m_enabled) return false;
        var owner = __instance.m_owner;
        var sound = owner != null ? owner.Sound : null;
        ReservedEvents.Taken(__0, sound != null ? sound.Pointer : IntPtr.Zero, default, false);
        return false;
    }

    // The unpositioned post.
    [HarmonyPatch(typeof(CellSoundPlayer), nameof(CellSoundPlayer.Post), typeof(uint), typeof(bool))]
    [HarmonyPrefix]
    static bool Global(CellSoundPlayer __instance, uint __0, ref uint __result)
    {
        // Observers see every unpositioned post, reserved or not.
        AudioKit.RaiseGameEvent(__0);   // observed before a reservation can take it
        if (!ReservedEvents.Taken(__0, __instance.Pointer, default, false)) return true;
        // A zero result plus false skips the game's own Post.
        __result = 0; return false;
    }

    [HarmonyPatch(typeof(CellSoundPlayer), nameof(CellSoundPlayer.Post), typeof(uint), typeof(Vector3))]
    [HarmonyPrefix]
    static bool At(CellSoundPlayer __instance, uint __0, Vector3 __1, ref uint __result)
    {
        AudioKit.RaiseGameEvent(__0);
        if (!ReservedEvents.Taken(__0, __instance.Pointer, __1, true)) return true;
        __result = 0; return false;
    }

    // The static posts, immediate and delayed.
    [HarmonyPatch(typeof(CellSound), nameof(CellSound.Post), typeof(uint), typeof(Vector3))]
    [HarmonyPrefix]
    static bool StaticAt(uint __0, Vector3 __1, ref ulong __result)
    {
        // Static posts have no sound player, so the handler gets IntPtr.Zero.
        if (!ReservedEvents.Taken(__0, default, __1, true)) return true;
        __result = 0; return false;
    }

    [HarmonyPatch(typeof(CellSound), nameof(CellSound.PostDelayed))]
    [HarmonyPrefix]
    static bool Delayed(uint __0, Vector3 __1, ref uint __result)
    {
        if (!ReservedEvents.Taken(__0, default, __1, true)) return true;
        __result = 0; return false;
    }
}
