using ForgeCore;
using UnityEngine;

namespace ForgeVisual;

/// <summary>What a shake is described by: its amplitude, fading to none at <see cref="Range"/>, how long it lasts and how fast it shakes.</summary>
public readonly struct ShakeSpec
{
    public readonly float Amplitude;
    public readonly float Range;
    public readonly float Inner;
    public readonly float Seconds;
    public readonly float Frequency;

    /// <summary>
    /// By default a shake lasts 0.7 s at 18 Hz with no inner radius.
    /// </summary>
    public ShakeSpec(float amplitude, float range, float seconds = 0.7f, float frequency = 18f, float inner = 0f)
    {
        Amplitude = amplitude;
        Range = range;
        Seconds = seconds;
        Frequency = frequency;
        Inner = inner;
    }
}

/// <summary>The shaking of the local player's view.</summary>
public static class CameraShake
{
    /// <summary>The most any shake may reach.</summary>
    public const float Cap = 1.0f;

    /// <summary>The player's shake setting.</summary>
    public static float Strength => ShakeMath.Setting(ForgeVisual.Plugin.ShakeStrength.Value);

    /// <summary>Shakes the local view for a blast at <paramref name="at"/>, fading with the distance from the player's feet; a zero <paramref name="direction"/> shakes every way. Returns the amplitude used.</summary>
    public static float Shake(Vector3 at, in ShakeSpec spec, Vector3 direction = default)
    {
        var camera = Camera(out var feet);
        if (camera == null) return 0f;
        // Spec amplitude × falloff × player setting; for example 0.5 × 0.5 × 1 = 0.25.
        var amplitude = spec.Amplitude * ShakeMath.Falloff(Vector3.Distance(feet, at), spec.Inner, spec.Range) * Strength;
        return Apply(camera, amplitude, in spec, direction);
    }

    private static float Apply(FPSCamera camera, float amplitude, in ShakeSpec spec, Vector3 direction)
    {
        // Admit is given Cap and may lower the amplitude. A result of zero or less means no shake.
        amplitude = Running.Admit(Time.time, amplitude, spec.Seconds, Cap);
        if (amplitude <= 0f) return 0f;
        // Below a squared length of 1e-8 (length 1e-4) the direction is ignored. Normalizing it
        // would give a zero vector.
        if (direction.sqrMagnitude < 1e-08f) camera.Shake(spec.Seconds, amplitude, spec.Frequency);
        else camera.Shake(spec.Seconds, amplitude, spec.Frequency, direction.normalized);
        return amplitude;
    }

    /// <summary>Whether a shake at <paramref name="at"/> would reach the local player.</summary>
    public static bool InRange(Vector3 at, in ShakeSpec spec) => Camera(out var feet) != null && ShakeMath.Falloff(Vector3.Distance(feet, at), spec.Inner, spec.Range) > 0f;

    /// <summary><see cref="Shake"/> at the local player, with no falloff.</summary>
    public static float ShakeHere(in ShakeSpec spec, Vector3 direction = default)
    {
        var camera = Camera(out _);
        // There is no falloff here, but the player setting and Admit still apply.
        return camera == null ? 0f : Apply(camera, spec.Amplitude * Strength, in spec, direction);
    }

    /// <summary>A shake along <paramref name="direction"/> at the local player.</summary>
    public static float Kick(Vector3 direction, float amplitude, float seconds = 0.25f, float frequency = 6f)
    {
        var camera = Camera(out _);
        // A kick needs a direction; a zero one returns 0 without shaking.
        if (camera == null || direction.sqrMagnitude < 1e-08f) return 0f;
        amplitude = Running.Admit(Time.time, amplitude * Strength, seconds, Cap);
        if (amplitude > 0f) camera.Shake(seconds, amplitude, frequency, direction.normalized);
        return amplitude;
    }

    /// <summary>Forgets the running shakes.</summary>
    internal static void Clear() => Running.Clear();

    /// <summary>The local player's camera and feet, or <c>null</c> where either is missing.</summary>
    private static FPSCamera? Camera(out Vector3 feet)
    {
        feet = default;
        var player = ForgeCore.Players.Local;
        if (player == null || player.WasCollected) return null;
        var camera = player.FPSCamera;
        if (camera == null || camera.WasCollected) return null;
        // Distance is measured from the player's position, not the camera's.
        feet = player.transform.position;
        return camera;
    }

    /// <summary>
    /// One stack is shared by every kind of shake, so Admit sees them all together.
    /// </summary>
    private static readonly ShakeStack Running = new(16);
}
