using System;

namespace ForgeUI;

/// <summary>The sums behind docking the game's chat into a HUD slot.</summary>
internal static class ChatDockMath
{
    /// <summary>How fast the typing plate fades in and out, in alpha a second.</summary>
    private const float FadeIn = 1f / 0.15f;
    private const float FadeOut = 1f / 0.25f;

    /// <summary>
    /// The slot's height for <paramref name="lines"/> rows of chat: a row each, and the input band
    /// under them (one row and 10 points).
    /// </summary>
    internal static float SlotHeight(int lines, float line, float row) =>
        Math.Max(1, lines) * row + row + 10f;

    /// <summary>Where the chat box's bottom-left corner goes in its slot: 8 points in, 4 up.</summary>
    internal static (float Left, float Bottom) Corner(HudBox slot) => (slot.Left + 8f, slot.Bottom + 4f);

    /// <summary>Whether a line whose top stands at <paramref name="top"/> rises above the slot's ceiling.</summary>
    internal static bool Overflows(float ceiling, float top) => top > ceiling + 0.5f;

    /// <summary>The typing plate's alpha after <paramref name="dt"/> seconds, rising while the input is open and falling after.</summary>
    internal static float Fade(float alpha, bool open, float dt) =>
        open ? Math.Min(1f, alpha + FadeIn * dt) : Math.Max(0f, alpha - FadeOut * dt);

    /// <summary>
    /// The point size a chat text is given for a size of <paramref name="px"/> design pixels: as the
    /// HUD's own text scales a 20-pixel line (<paramref name="fontSize"/>), in the chat's units
    /// (<paramref name="scale"/> of them to a HUD unit), never taller than a row of
    /// <paramref name="line"/> HUD units.
    /// </summary>
    internal static float TextSize(float fontSize, float px, float scale, float line)
    {
        var hud = fontSize > 0f ? fontSize * px / 20f : px;
        var size = hud * scale;
        return line > 0f ? Math.Min(size, line * scale) : size;
    }
}
