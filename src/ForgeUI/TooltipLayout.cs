using System;

namespace ForgeUI;

/// <summary>Where a tooltip box stands against the item it is about.</summary>
internal static class TooltipLayout
{
    /// <summary>
    /// The centre of a box (wide by high) beside an anchor (centre ax, ay, half height halfHeight): under it, a
    /// gap apart, or over it where there is no room under it inside the bounds (centre bx, by, half sizes); kept
    /// inside the bounds across. above tells which side it went.
    /// </summary>
    internal static (float X, float Y) Place(float ax, float ay, float halfHeight, float wide, float high, float gap,
        float bx, float by, float halfWidth, float halfBounds, out bool above)
    {
        float bottom = by - halfBounds, top = by + halfBounds;
        float under = ay - halfHeight - gap - high / 2f;
        float over = ay + halfHeight + gap + high / 2f;
        above = under - high / 2f < bottom && over + high / 2f <= top;
        float y = above ? over : under;
        float x = ax;
        float left = bx - halfWidth, right = bx + halfWidth;
        if (wide >= right - left) x = bx;
        else x = Math.Clamp(x, left + wide / 2f, right - wide / 2f);
        return (x, y);
    }
}
