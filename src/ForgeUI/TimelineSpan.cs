using UnityEngine;

namespace ForgeUI;

/// <summary>A stretch of a timeline shown in a colour.</summary>
public sealed class TimelineSpan
{
    public TimelineSpan(uint fromMs, uint toMs, Color colour)
    {
        FromMs = fromMs;
        ToMs = toMs;
        Colour = colour;
    }

    public uint FromMs { get; }
    public uint ToMs { get; }
    public Color Colour { get; }
}
