namespace ForgeVisual;

/// <summary>The slot arithmetic of <see cref="PointLights"/>: which slot a new light takes, and how a blinking light
/// switches.</summary>
internal static class LightSlots
{
    /// <summary>
    /// A slot for a new light: a free one first, else the unpinned light that ends soonest, which is the flash
    /// nearest its end. Held and placed lights are pinned and never taken. -1 when every slot is pinned.
    /// </summary>
    internal static int Pick(bool[] used, bool[] pinned, float[] ends, float now)
    {
        int soonest = -1;
        for (int slot = 0; slot < used.Length; slot++)
        {
            if (!used[slot]) return slot;
            if (pinned[slot]) continue;
            // A flash already past its end goes first; among the rest, ties keep the lower slot.
            if (soonest < 0 || ends[slot] < ends[soonest]) soonest = slot;
        }
        return soonest;
    }

    /// <summary>
    /// 1 while a blinking light is on and 0 while it is off: on for the first half of each period, from its birth.
    /// A period of 0 or less does not blink, and a light not yet born counts as on.
    /// </summary>
    internal static float Blink(float age, float period)
    {
        if (!(period > 0f) || age < 0f) return 1f;
        // With a period of 0.5, an age of 0.1 is on and 0.3 is off.
        return age % period < period * 0.5f ? 1f : 0f;
    }
}
