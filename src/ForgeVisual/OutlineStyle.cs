namespace ForgeVisual;

/// <summary>A colour for a visual, as components 0..1 - nothing engine-typed.</summary>
public readonly struct OutlineColor : IEquatable<OutlineColor>
{
    public OutlineColor(float r, float g, float b, float a = 1)
    {
        R = r;
        G = g;
        B = b;
        A = a;
    }

    public float R { get; }

    public float G { get; }

    public float B { get; }

    public float A { get; }

    /// <summary>
    /// Exact float comparison, component by component.
    /// </summary>
    public bool Equals(OutlineColor other) => R == other.R && G == other.G && B == other.B && A == other.A;

    public override bool Equals(object? obj) => obj is OutlineColor other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(R, G, B, A);

    /// <summary>
    /// R, G and B have no upper bound. A NaN alpha fails both of its range comparisons.
    /// </summary>
    internal bool Valid => float.IsFinite(R) && float.IsFinite(G) && float.IsFinite(B) && R >= 0 && G >= 0 && B >= 0 && A >= 0 && A <= 1;
}

/// <summary>How enemies are outlined: one colour per alert state, within a range that fades out at its far end, for a bounded number of enemies at once.</summary>
public sealed class EnemyOutlineStyle
{
    public const int MaxEnemiesLimit = 128;

    public const float RangeLimit = 500;

    public const float WidthLimit = 16;

    /// <summary>The outline colour for an alert state; the default (clear) colour for any other.</summary>
    public OutlineColor ColorOf(ForgeCore.EnemyAlert state) => state switch
    {
        ForgeCore.EnemyAlert.Sleeping => Sleeping,
        ForgeCore.EnemyAlert.Awake => Awake,
        ForgeCore.EnemyAlert.Hunting => Hunting,
        _ => default,
    };

    /// <summary>The first member out of bounds, as a sentence; null when every member is valid.</summary>
    public string? Problem()
    {
        // Members are checked in order and the first failure returned. Range comes first because
        // FadeDistance is bounded by it.
        if (!float.IsFinite(Range) || Range <= 0 || Range > RangeLimit)
        {
            return $"Range must be above 0 and at most {RangeLimit:0.#} metres";
        }

        // FadeDistance may be 0 (no fade) or equal to Range (fading across the whole range).
        if (!float.IsFinite(FadeDistance) || FadeDistance < 0 || FadeDistance > Range)
        {
            return "FadeDistance must be between 0 and Range";
        }

        // With the defaults (Range 35, FadeDistance 5, MaxEnemies 24, Width 1.6), every check
        // passes.
        if (MaxEnemies is < 1 or > MaxEnemiesLimit)
        {
            return $"MaxEnemies must be between 1 and {MaxEnemiesLimit}";
        }

        if (!float.IsFinite(Width) || Width <= 0 || Width > WidthLimit)
        {
            return $"Width must be above 0 and at most {WidthLimit:0.#} pixels";
        }

        return !Sleeping.Valid || !Awake.Valid || !Hunting.Valid ? "colours must be finite, not negative, with alpha 0..1" : null;
    }

    public bool XRay { get; init; }

    public int Priority { get; init; }

    /// <summary>Metres.</summary>
    public float Range { get; init; } = 35;

    /// <summary>The last stretch of <see cref="Range"/>, where the line fades.</summary>
    public float FadeDistance { get; init; } = 5;

    /// <summary>Enemies outlined at once.</summary>
    public int MaxEnemies { get; init; } = 24;

    /// <summary>Pixels across at 1080p.</summary>
    public float Width { get; init; } = 1.6f;

    /// <summary>The sleeping outline.</summary>
    public OutlineColor Sleeping { get; init; } = new(0.23f, 0.40f, 0.44f, 0.4f);

    /// <summary>The awake outline.</summary>
    public OutlineColor Awake { get; init; } = new(0.8f, 0.56f, 0.22f, 0.65f);

    /// <summary>The hunting outline.</summary>
    public OutlineColor Hunting { get; init; } = new(0.8f, 0.18f, 0.18f, 0.8f);
}
