using System;
using System.Globalization;

namespace ForgeUI;

/// <summary>Seconds as a clock reads them: <c>m:ss</c>, or <c>h:mm:ss</c> from an hour up; never below zero.</summary>
internal static class HudClock
{
    internal static string Text(double seconds)
    {
        if (!(seconds > 0)) seconds = 0;
        var whole = (long)Math.Floor(seconds);
        long h = whole / 3600, m = whole / 60 % 60, s = whole % 60;
        return h > 0
            ? h.ToString(CultureInfo.InvariantCulture) + ":" + m.ToString("00", CultureInfo.InvariantCulture) + ":" + s.ToString("00", CultureInfo.InvariantCulture)
            : m.ToString(CultureInfo.InvariantCulture) + ":" + s.ToString("00", CultureInfo.InvariantCulture);
    }
}
