namespace ForgeVisual;

/// <summary>
/// The pure distance and cone tests that decide whether an effect is hidden from the camera.
/// </summary>
static class CullMath
{
    // A hidden source comes back only within this share of the distance limit, against
    // flickering at the edge. ViewPadding widens the view cone.
    internal const float ReturnShare = 0.9f;
    /// <summary>
    /// This is a 20% margin on the cone's tangent.
    /// </summary>
    internal const float ViewPadding = 1.2f;

    /// <summary>The cone's tangent for a vertical fov and a width over height, taken over the
    /// frame's diagonal with a margin.</summary>
    internal static float TanCone(float tanHalfFov, float aspect)
    {
        // The aspect is floored at 0.1 so that a zero or negative aspect still yields a cone.
        var wide = tanHalfFov * Math.Max(aspect, 0.1f);
        // For example, tanHalfFov 1 and aspect 1 give sqrt(2) × 1.2 ≈ 1.70.
        return (float)Math.Sqrt(tanHalfFov * tanHalfFov + wide * wide) * ViewPadding;
    }

    /// <summary>
    /// Visibility of one source with hysteresis: a source within its own radius of the camera
    /// is always shown; beyond the distance limit, behind the camera or outside the cone it
    /// is hidden. A hidden source must come back within <see cref="ReturnShare"/> of the limit.
    /// </summary>
    internal static bool Hidden(bool wasHidden, float dx, float dy, float dz, float radius,
        float limit, float fx, float fy, float fz, float tanCone)
    {
        // This is the squared distance. Every limit below is squared too, so no square root is
        // needed.
        var d = dx * dx + dy * dy + dz * dz;
        // Within its own radius it is at the camera.
        if (d <= radius * radius) return false;
        // A limit of 0 or below means there is no distance limit.
        if (limit > 0f)
        {
            // For example, with limit 100 and radius 5, a shown source hides past 105 and a hidden
            // one returns inside 95.
            var ceiling = (wasHidden ? limit * ReturnShare : limit) + radius;
            if (d > ceiling * ceiling) return true;
        }
        // Wholly behind the camera.
        var dot = dx * fx + dy * fy + dz * fz;
        // dot is the depth along the view only when (fx, fy, fz) has unit length.
        if (dot < -radius) return true;

        // Outside the cone, widened by the source's radius.
        float side = dx * dx + dy * dy + dz * dz - dot * dot;
        // side is the squared distance off the view axis. Rounding can push it slightly below
        // zero, so it is clamped.
        var horizontal = side > 0 ? (float)Math.Sqrt(side) : 0f;
        // sqrt(1 + tan²) is the secant of the cone's half-angle. It turns the radius into its
        // reach across the cone.
        var spread = radius * (float)Math.Sqrt(1 + tanCone * tanCone);
        // A source overlapping the camera plane is measured against zero depth.
        return horizontal - spread > Math.Max(dot, 0f) * tanCone;
    }
}
