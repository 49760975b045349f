using Player;

namespace ForgeCore;

/// <summary>
/// Helpers for timed hold-to-use interaction points: setup, event wiring, and switching them
/// on and off.
/// </summary>
public static class HoldPoint
{
    /// <summary>Points stood down through <see cref="Disable"/>, keyed by native pointer.</summary>
    static readonly System.Collections.Generic.HashSet<nint> Shut = new();

    /// <summary>Invoked whenever a point is shut.</summary>
    internal static System.Action NeedShutHook { get; set; } = static () => { };

    /// <summary>
    /// The count check skips the hash lookup when nothing is shut. Keys are native pointers, so any
    /// wrapper of the same native object matches.
    /// </summary>
    internal static bool IsShut(Interact_Timed interact) =>
        Shut.Count > 0 && Shut.Contains(interact.Pointer);

    /// <summary>
    /// This only drops the marks and does not re-enable anything. Points that are off stay off, but
    /// they can be switched on again.
    /// </summary>
    internal static void ForgetAll() => Shut.Clear();

    /// <summary>
    /// Sets the point's collider, hold duration and prompt, and makes it require a straight look,
    /// a clear line and abort when the player turns or moves away.
    /// </summary>
    public static void Configure(Interact_Timed interact, UnityEngine.BoxCollider collider,
        float seconds, string prompt)
    {
        interact.m_colliderToOwn = collider;
        interact.InteractDuration = seconds;
        interact.InteractionMessage = prompt;
        interact.OnlyActiveWhenLookingStraightAt = true;
        interact.RequireCollisionCheck = true;
        interact.AbortOnDotOrDistanceDiff = true;
    }

    public static void Subscribe(Interact_Timed interact,
        Il2CppSystem.Action<PlayerAgent, bool> selected,
        Il2CppSystem.Func<PlayerAgent, bool> canInteract,
        Il2CppSystem.Action<float> timer,
        Il2CppSystem.Action aborted,
        Il2CppSystem.Action<PlayerAgent> triggered)
    {
        interact.OnInteractionSelected += selected;
        interact.ExternalPlayerCanInteract += canInteract;
        interact.TimerUpdated += timer;
        interact.OnInteractionEvaluationAbort += aborted;
        interact.OnInteractionTriggered += triggered;
    }

    /// <summary>Unsubscribe the exact generated-delegate references Subscribe added.</summary>
    public static void Unsubscribe(Interact_Timed interact,
        Il2CppSystem.Action<PlayerAgent, bool> selected,
        Il2CppSystem.Func<PlayerAgent, bool> canInteract,
        Il2CppSystem.Action<float> timer,
        Il2CppSystem.Action aborted,
        Il2CppSystem.Action<PlayerAgent> triggered)
    {
        interact.OnInteractionSelected -= selected;
        interact.ExternalPlayerCanInteract -= canInteract;
        interact.TimerUpdated -= timer;
        interact.OnInteractionEvaluationAbort -= aborted;
        interact.OnInteractionTriggered -= triggered;
    }

    /// <summary>
    /// This goes through the patched method, so a shut point asked to turn on turns off instead.
    /// </summary>
    public static void SetActive(Interact_Timed interact, bool active) =>
        interact.SetActive(active);

    /// <summary>
    /// Stand down: deactivate and disable the point, and remember it as shut so nothing
    /// switches it back on until <see cref="Enable"/>.
    /// </summary>
    public static void Disable(Interact_Timed interact)
    {
        if (interact == null) throw new System.ArgumentNullException(nameof(interact));
        // The hook runs on every call, even for a point that is already shut.
        NeedShutHook();
        // The point is marked before it is switched off, so any activation from then on is
        // blocked. A repeated Disable leaves the set unchanged.
        Shut.Add(interact.Pointer);
        if (interact.IsActive) interact.SetActive(false);
        if (interact.enabled) interact.enabled = false;
    }

    /// <summary>Clears the shut mark and switches the point back on.</summary>
    public static void Enable(Interact_Timed interact)
    {
        if (interact == null) throw new System.ArgumentNullException(nameof(interact));
        // The mark must be cleared first, or the prefix would turn the SetActive(true) below into
        // false.
        Shut.Remove(interact.Pointer);
        interact.enabled = true;
        interact.SetActive(true);
    }

    /// <summary>Replaces the point's prompt text.</summary>
    public static void SetPrompt(Interact_Timed interact, string prompt) =>
        interact.InteractionMessage = prompt;
}

/// <summary>
/// Keeps shut points off: any attempt to activate one is turned into a deactivation.
/// </summary>
internal static class HoldPointShutHook
{
    /// <summary>
    /// Priority 800 puts this ahead of default-priority prefixes, so they see the rewritten
    /// argument.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Interact_Timed), nameof(Interact_Timed.SetActive))]
    [HarmonyLib.HarmonyPrefix]
    [HarmonyLib.HarmonyPriority(800)]
    static void Keep(Interact_Timed __instance, ref bool __0)
    {
        // Only a request to turn on is rewritten, and the original always runs.
        if (__0 && HoldPoint.IsShut(__instance))
            __0 = false;
    }
}
