using System;

namespace ForgeUI;

/// <summary>A box fitted into a room: scaled down (never up) to fit, then shifted inside.</summary>
internal static class BoxFit
{
    /// <summary>
    /// The scale that makes the content box fit the room, and the shift that then brings the scaled box (scaled
    /// about 0,0) inside it: no shift where it is inside already, else the least that puts it there, its top first.
    /// </summary>
    internal static (float Scale, float X, float Y) Fit(HudBox content, HudBox room)
    {
        float scale = 1f;
        if (content.Width > 0f && room.Width > 0f) scale = Math.Min(scale, room.Width / content.Width);
        if (content.Height > 0f && room.Height > 0f) scale = Math.Min(scale, room.Height / content.Height);
        return (scale, Shift(content.Left * scale, content.Right * scale, room.Left, room.Right),
            -Shift(-content.Top * scale, -content.Bottom * scale, -room.Top, -room.Bottom));
    }

    /// <summary>How far to move low..high so it lies in from..to, the low end first.</summary>
    private static float Shift(float low, float high, float from, float to)
    {
        if (low < from) return from - low;
        if (high > to) return Math.Max(to - high, from - low);
        return 0f;
    }
}
