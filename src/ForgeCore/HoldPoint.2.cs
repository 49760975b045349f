using System;
using System.Collections.Generic;
using GameData;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace ForgeCore;

/// <summary>
/// A hold-to-interact point: wraps Interact_Timed (a collider, a fixed hold duration,
/// a prompt, and event delegates for selection / canInteract / timer / abort / triggered).
///
/// Disable() records the instance, and a prefix on SetActive keeps it shut until
/// Enable() is called.
/// </summary>
public static class HoldPoint
{
    /// <summary>
    /// Keyed by the native object pointer, so tracking follows the IL2CPP object rather than any
    /// managed wrapper created for it.
    /// </summary>
    private static readonly HashSet<nint> Shut = new();

    /// <summary>Invoked each time a hold point is disabled.</summary>
    internal static Action NeedShutHook { get; set; } = () => { };

    /// <summary>
    /// The count check lets the SetActive prefix return early when nothing is shut, since it runs
    /// on every call for every Interact_Timed.
    /// </summary>
    internal static bool IsShut(Interact_Timed interact) => Shut.Count != 0 && Shut.Contains(interact.Pointer);
    internal static void ForgetAll() => Shut.Clear();

    /// <summary>Sets up an interact_timed component with the collider, duration, and prompt.</summary>
    public static void Configure(Interact_Timed interact, BoxCollider collider, float seconds, string prompt)
    {
        interact.m_colliderToOwn = collider;
        interact.InteractDuration = seconds;
        interact.InteractionMessage = prompt;
        interact.OnlyActiveWhenLookingStraightAt = true;
        interact.RequireCollisionCheck = true;
        interact.AbortOnDotOrDistanceDiff = true;
    }

    /// <summary>Wires the interaction events.</summary>
    public static void Subscribe(Interact_Timed interact,
        Il2CppSystem.Action<Player.PlayerAgent, bool> selected,
        Il2CppSystem.Func<Player.PlayerAgent, bool> canInteract,
        Il2CppSystem.Action<float> timer,
        Il2CppSystem.Action aborted,
        Il2CppSystem.Action<Player.PlayerAgent> triggered)
    {
        interact.OnInteractionSelected += selected;
        interact.ExternalPlayerCanInteract += canInteract;
        interact.TimerUpdated += timer;
        interact.OnInteractionEvaluationAbort += aborted;
        interact.OnInteractionTriggered += triggered;
    }

    /// <summary>Removes the interaction events.</summary>
    public static void Unsubscribe(Interact_Timed interact,
        Il2CppSystem.Action<Player.PlayerAgent, bool> selected,
        Il2CppSystem.Func<Player.PlayerAgent, bool> canInteract,
        Il2CppSystem.Action<float> timer,
        Il2CppSystem.Action aborted,
        Il2CppSystem.Action<Player.PlayerAgent> triggered)
    {
        // Removal only takes effect for delegates equal to those passed to Subscribe.
        interact.OnInteractionSelected -= selected;
        interact.ExternalPlayerCanInteract -= canInteract;
        interact.TimerUpdated -= timer;
        interact.OnInteractionEvaluationAbort -= aborted;
        interact.OnInteractionTriggered -= triggered;
    }

    /// <summary>Activates or deactivates the hold point.</summary>
    public static void SetActive(Interact_Timed interact, bool active) => interact.SetActive(active);

    /// <summary>Disables the hold point and records it for shutdown.</summary>
    public static void Disable(Interact_Timed interact)
    {
        if (interact == null)
            throw new ArgumentNullException(nameof(interact));

        // The hook runs before the point is recorded or switched off, and runs even when the point
        // is already shut.
        NeedShutHook();
        // Recorded before SetActive(false) so that call, and any reactivation from the game
        // afterwards, already sees the point as shut.
        Shut.Add(interact.Pointer);
        if (interact.IsActive)
            interact.SetActive(false);
        if (interact.enabled)
            interact.enabled = false;
    }

    /// <summary>Enables the hold point and removes it from shutdown tracking.</summary>
    public static void Enable(Interact_Timed interact)
    {
        if (interact == null)
            throw new ArgumentNullException(nameof(interact));

        // Removed before SetActive(true); otherwise the prefix would turn this call into a
        // deactivate.
        Shut.Remove(interact.Pointer);
        interact.enabled = true;
        interact.SetActive(true);
    }

    /// <summary>Updates the displayed prompt text.</summary>
    public static void SetPrompt(Interact_Timed interact, string prompt) => interact.InteractionMessage = prompt;
}

/// <summary>
/// The shutdown prefix: keeps a hold point from coming back once told to shut.
/// </summary>
internal static class HoldPointShutHook
{
    /// <summary>
    /// Runs first among prefixes so later patches see the already forced value.
    /// </summary>
    [HarmonyPatch(typeof(Interact_Timed), nameof(Interact_Timed.SetActive))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Keep(Interact_Timed __instance, ref bool __0)
    {
        // A shut point's activate request is turned into a deactivate rather than skipped, so the
        // original SetActive still runs; requests to deactivate pass through unchanged.
        if (__0 && HoldPoint.IsShut(__instance))
            __0 = false;
    }
}
