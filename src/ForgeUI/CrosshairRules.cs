namespace ForgeUI;

/// <summary>When a crosshair attachment's pieces are drawn.</summary>
internal static class CrosshairRules
{
    /// <summary>Whether the reticle pieces are drawn: switched on, and not hidden by aiming.</summary>
    internal static bool Drawn(bool enabled, bool hideWhileAiming, bool aiming) =>
        enabled && !(hideWhileAiming && aiming);

    /// <summary>
    /// How many graphics the reticle draws besides its pieces: the world mark when there is one,
    /// and the atlas ticks, none while marking or scoping takes the view or the reticle is hidden.
    /// </summary>
    internal static int Graphics(bool enabled, bool hideWhileAiming, bool aiming, bool marking, bool scoping, int atlasTicks, bool hasMark)
    {
        if (!Drawn(enabled, hideWhileAiming, aiming) || marking || scoping) return 0;
        return (hasMark ? 1 : 0) + (atlasTicks > 0 ? atlasTicks : 0);
    }
}
