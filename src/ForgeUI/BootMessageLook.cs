using UnityEngine;

namespace ForgeUI;

/// <summary>How a boot message looks: its sizes in design pixels and its colours.</summary>
public sealed class BootMessageLook
{
    public float Width { get; init; } = 520f;
    public float Pad { get; init; } = 16f;
    public float TitlePx { get; init; } = 22f;
    public float TextPx { get; init; } = 17f;
    /// <summary>A line's height as a share of its text size.</summary>
    public float LineStep { get; init; } = 1.35f;
    public Color Title { get; init; } = new(0.957f, 0.965f, 0.957f, 1f);
    public Color Text { get; init; } = new(0.851f, 0.949f, 0.980f, 0.9f);
    public Color Frame { get; init; } = new(0.851f, 0.949f, 0.980f, 0.6f);
    public Color Plate { get; init; } = new(0.031f, 0.075f, 0.102f, 0.82f);
}
