using System;

namespace ForgeCore;

/// <summary>
/// The frame pulses mods wait on, each listed against the mod that owns it,
/// and the unscaled clock as stamped for the current frame.
/// </summary>
public static class Frame
{
    /// <summary>Unscaled time at the last stamp.</summary>
    public static float UnscaledTime { get; private set; }
    /// <summary>Unscaled delta time at the last stamp.</summary>
    public static float UnscaledDeltaTime { get; private set; }

    /// <summary>
    /// Read once per stamp so every reader in the frame sees the same clock.
    /// </summary>
    internal static void Stamp()
    {
        UnscaledTime = UnityEngine.Time.unscaledTime;
        UnscaledDeltaTime = UnityEngine.Time.unscaledDeltaTime;
    }

    /// <summary>On each fixed update.</summary>
    public static void OnFixedUpdate(string modId, Action callback) => FixedUpdates.Add(modId, callback);
    /// <summary>Once per frame, while the game runs.</summary>
    public static void OnUpdate(string modId, Action callback) => Updates.Add(modId, callback);
    /// <summary>Once per frame, after the rest of it.</summary>
    public static void OnLateUpdate(string modId, Action callback) => LateUpdates.Add(modId, callback);
    /// <summary>When the process quits.</summary>
    public static void OnQuit(string modId, Action callback) => Quits.Add(modId, callback);

    /// <summary>
    /// Each book is named for the pulse it serves, which is the name its messages use.
    /// </summary>
    internal static readonly FrameBook Updates = new("update");
    internal static readonly FrameBook LateUpdates = new("late update");
    internal static readonly FrameBook FixedUpdates = new("fixed update");
    internal static readonly FrameBook Quits = new("quit");
}
