namespace ForgeUI;

/// <summary>How a mod's enemy health bars look and behave.</summary>
public sealed class EnemyHealthBarStyle
{
    /// <summary>Whether bars are drawn at all; off keeps the watching without the drawing.</summary>
    public bool Bars { get; init; } = true;

    /// <summary>How far off, in metres, a bar is still drawn.</summary>
    public float Range { get; init; } = 40f;

    /// <summary>How long a bar stays after the last hit on its enemy, in seconds.</summary>
    public float Linger { get; init; } = 4f;

    internal string Problem()
    {
        // Negated ranges, so NaN is refused too.
        if (!(Range >= 1f && Range <= 500f)) return "Range must be 1..500 metres";
        if (!(Linger >= 0.5f && Linger <= 60f)) return "Linger must be 0.5..60 seconds";
        return null;
    }
}
