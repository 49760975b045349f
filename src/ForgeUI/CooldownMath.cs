namespace ForgeUI;

/// <summary>The share of a cooldown still to run.</summary>
internal static class CooldownMath
{
    /// <summary>Remaining over total, 0 to 1; 0 with no total, and NaN reads as 0.</summary>
    internal static float Remaining01(float remaining, float total)
    {
        if (!(total > 0f) || !(remaining > 0f)) return 0f;
        var share = remaining / total;
        return share > 1f ? 1f : share;
    }
}
