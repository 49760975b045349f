using System;
using ForgeUI;
using UnityEngine;

namespace ForgeVisual;

/// <summary>
/// The arithmetic a moving marker is shown by: how much of it may be seen, how far through its move it is, and the phase and blink of its ring.
/// </summary>
internal static class MarkerMath
{
    /// <summary>
    /// How far beyond the reach a marker may stand and still be partly shown.
    /// </summary>
    internal const float RevealMargin = 3.0f;

    /// <summary>
    /// How far above or below the nearest level a marker may stand and still be partly shown.
    /// </summary>
    internal const float RevealHeight = 2.5f;

    /// <summary>
    /// How much a marker may be seen, given how far across it stands, how far up it stands from the nearest level, and the reach.
    /// </summary>
    internal static float Reveal(float across, float up, float reach)
    {
        // Each factor ramps over one unit. With reach 10, a marker is fully seen up to 12 across
        // and hidden from 13. By height it is full within 1.5 and hidden beyond 2.5.
        return Ease.Clamp01(reach + RevealMargin - across) * Ease.Clamp01(RevealHeight - Math.Abs(up));
    }

    /// <summary>
    /// How far through its life a marker that arrives is: zero at arrival and one when the move is over.
    /// </summary>
    internal static float Sweep(float age, float seconds)
    {
        // A move of no length counts as already over.
        if (seconds <= 0)
            return 1;
        return Ease.Clamp01(age / seconds);
    }

    /// <summary>
    /// The ring's rotation phase moved on by the turns made in the given seconds, wrapped into one turn.
    /// </summary>
    internal static float Advance(float phase, float perSecond, float seconds)
    {
        // A negative rate or time counts as zero, so the phase never runs backwards.
        float advanced = phase + Math.Max(0f, perSecond) * Math.Max(0f, seconds);
        // Floor keeps the result in [0, 1) even for a negative phase. For example, 0.8 + 0.5 gives
        // 0.3.
        return advanced - MathF.Floor(advanced);
    }

    /// <summary>
    /// How bright the ring is during the blink after an edit: a decay to 1/e a seventh of a second after it. Zero time since the edit is the peak, and a negative one, meaning there has been none, is none at all.
    /// </summary>
    internal static float Blink(float sinceTick)
    {
        if (sinceTick < 0)
            return 0;
        // For example, 0.1 s after the edit this gives exp(-0.7) ≈ 0.50.
        return (float)Math.Exp(-sinceTick * 7.0);
    }
}
