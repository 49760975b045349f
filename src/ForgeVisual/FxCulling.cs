using UnityEngine;

namespace ForgeVisual;

/// <summary>
/// The player's Culling settings, set by <see cref="Plugin"/> at load and on every change, and the one test every
/// effect asks whether it is paused and hidden this frame.
/// </summary>
internal static class FxCulling
{
    /// <summary>Whether effects far away or outside the view are paused and hidden at all.</summary>
    internal static bool Enabled { get; set; } = true;

    /// <summary>Metres beyond which an effect is hidden, measured to its edge.</summary>
    internal static float Distance { get; set; } = 70f;

    /// <summary>
    /// Whether an effect whose bounds are <paramref name="radius"/> about <paramref name="centre"/> is hidden from
    /// this frame's eye; <paramref name="ownDistance"/> above 0 is the effect's own limit in place of the setting's.
    /// Never hidden while culling is off or there is no eye to measure from.
    /// </summary>
    internal static bool Hidden(bool wasHidden, Vector3 centre, float radius, float ownDistance)
    {
        if (!Enabled || !Scene.HasEye) return false;
        var eye = Scene.Eye;
        var forward = Scene.EyeForward;
        return CullMath.Hidden(wasHidden, centre.x - eye.x, centre.y - eye.y, centre.z - eye.z, radius,
            ownDistance > 0f ? ownDistance : Distance, forward.x, forward.y, forward.z, Scene.TanCone);
    }
}
