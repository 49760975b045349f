using UnityEngine;

namespace ForgeUI;

/// <summary>A named moment on a timeline, in its colour and shape, in one of the timeline's lanes.</summary>
public sealed class TimelineMark
{
    public TimelineMark(uint timeMs, string label, Color colour, TimelineShape shape = TimelineShape.Tick, int lane = 0)
    {
        TimeMs = timeMs;
        Label = label ?? "";
        Colour = colour;
        Shape = shape;
        Lane = lane;
    }

    public uint TimeMs { get; }
    public string Label { get; }
    public Color Colour { get; }
    public TimelineShape Shape { get; }

    /// <summary>Which of the timeline's <see cref="HudTimeline.Lanes"/> it is drawn in.</summary>
    public int Lane { get; }
}
