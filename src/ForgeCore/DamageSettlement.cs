namespace ForgeCore;

/// <summary>
/// Health across one hit's damage, read before it and after; <see cref="Dealt"/> is the difference.
/// </summary>
public readonly record struct DamageSettlement(float HealthBefore, float HealthAfter)
{
    /// <summary>
    /// Positive for damage and negative for healing; no clamp is applied.
    /// </summary>
    public float Dealt => HealthBefore - HealthAfter;
}
