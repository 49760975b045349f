namespace ForgeUI;

/// <summary>
/// The beats a boot message plays in, in seconds: its frame opening, its words typing out, the
/// finished block holding, and fading away; and how long powering it down takes.
/// </summary>
public sealed class BootMessageBeats
{
    public float FrameIn { get; init; } = 0.25f;
    public float Type { get; init; } = 1.2f;
    public float Hold { get; init; } = 2.5f;
    public float FadeOut { get; init; } = 0.4f;
    public float Down { get; init; } = 0.35f;

    /// <summary>When the boot has played through, from its start.</summary>
    public float Duration => FrameIn + Type + Hold + FadeOut;

    /// <summary>When the power-down has played through, from its start.</summary>
    public float DownEnd => Down;
}
