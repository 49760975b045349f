using System;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// The drawing a look-styled widget shares: the stage scale, the screen's edges about the element,
/// and the look's key caps, panels, bars, gear cells and pack icons.
/// </summary>
internal static class HudLookDraw
{
    private static readonly LookSprite AmmoPack = new("icon_ammopack");
    private static readonly LookSprite MediPack = new("icon_medipack");
    private static readonly LookSprite ToolPack = new("icon_toolpack");
    private static readonly LookSprite CurePack = new("icon_disinfectionpack");

    /// <summary>Starts a look's frame on the canvas: its font (the look's face unless given) and no tracking.</summary>
    internal static void Begin(HudCanvas c, HudLook look, UIKitFont? font = null)
    {
        c.Font = font ?? look.Face;
        c.Tracking = 0f;
        c.Alpha = 1f;
    }

    /// <summary>The stage scale: HUD units per design pixel at the look's scale.</summary>
    internal static float Stage(HudCanvas c, HudLook look) => c.Unit * look.Scale;

    /// <summary>The screen's edges about the element's root, in HUD units.</summary>
    internal static (float Left, float Right, float Top, float Bottom) Screen(HudElement hud)
    {
        var screen = Hud.Scene.Screen;
        float x = hud.Entry.RootX, y = hud.Entry.RootY;
        return (screen.Left - x, screen.Right - x, screen.Top - y, screen.Bottom - y);
    }

    internal static void Font(HudCanvas c, HudLook look, UIKitFont face) => c.Font = face;

    internal static Color Faded(Color colour, float share) => UIKitColors.Faded(colour, share);

    /// <summary>
    /// A key cap centred at (x, y) in the look's key style, <paramref name="size"/> high and at least
    /// as wide; its width. With <paramref name="measure"/> nothing is drawn. A strong cap is drawn in
    /// the text colour, otherwise dimmed.
    /// </summary>
    internal static float Key(HudCanvas c, HudLook look, string key, float x, float y, float size, float s, bool strong, bool measure)
    {
        if (string.IsNullOrEmpty(key)) return 0f;
        var px = look.Meta * look.Scale;
        var width = Math.Max(size, c.TextWidth(key, px, true) + 8f * s);
        if (measure) return width;
        var ink = strong ? look.Text : look.Dim;
        switch (look.Keys)
        {
            case HudKeyStyle.Dark:
                c.Plate(x, y, width, size, 0f, look.Plate);
                break;
            case HudKeyStyle.Rounded:
                c.Plate(x, y, width, size, size * 0.3f, Faded(ink, 0.18f));
                break;
            default:
                Box(c, x, y, width, size, Math.Max(c.Unit, 1f * s), ink);
                break;
        }
        c.Text(key, x, y, px, ink, HudAlign.Centre, true);
        return width;
    }

    /// <summary>A key cap lit up: a filled cap in the text colour with the key in the plate's ink, its text at <paramref name="px"/>.</summary>
    internal static void LightKey(HudCanvas c, HudLook look, string key, float x, float y, float size, float s, float px)
    {
        if (string.IsNullOrEmpty(key)) return;
        var width = Math.Max(size, c.TextWidth(key, px, true) + 8f * s);
        var cut = look.Keys == HudKeyStyle.Rounded ? size * 0.3f : 0f;
        c.Plate(x, y, width, size, cut, look.Text);
        var ink = look.Plate;
        c.Text(key, x, y, px, new Color(ink.r, ink.g, ink.b, 1f), HudAlign.Centre, true);
    }

    /// <summary>
    /// A panel from its top-left corner: its plate, grown by <paramref name="fill"/> design px (a
    /// negative fill insets it from the border), a border when asked and the look has one, and a
    /// rule under a title band when titled.
    /// </summary>
    internal static void Panel(HudCanvas c, HudLook look, float left, float top, float width, float height, float s, bool bordered, bool titled, float fill)
    {
        if (look.Panel == HudPanelStyle.Bare)
        {
            // A bare look has no plate: a rule at the top and the foot marks its place.
            c.Rect(left + width / 2f, top, width, c.Unit, look.Line);
            c.Rect(left + width / 2f, top - height, width, c.Unit, look.Line);
            return;
        }
        var grow = fill * s;
        c.Plate(left + width / 2f, top - height / 2f, Math.Max(0f, width + 2f * grow), Math.Max(0f, height + 2f * grow), 0f, look.Plate);
        if (bordered && look.Panel == HudPanelStyle.Classic)
            Box(c, left + width / 2f, top - height / 2f, width, height, c.Unit, look.Line);
        if (titled)
            c.Rect(left + width / 2f, top - 22f * s, width, c.Unit, look.Line);
    }

    /// <summary>A box outline of the given thickness, drawn inside its edges.</summary>
    internal static void Box(HudCanvas c, float x, float y, float width, float height, float thickness, Color colour)
    {
        c.Rect(x, y + height / 2f - thickness / 2f, width, thickness, colour);
        c.Rect(x, y - height / 2f + thickness / 2f, width, thickness, colour);
        c.Rect(x - width / 2f + thickness / 2f, y, thickness, height - 2f * thickness, colour);
        c.Rect(x + width / 2f - thickness / 2f, y, thickness, height - 2f * thickness, colour);
    }

    /// <summary>Corner brackets about a box from its top-left corner, their arms a fifth of the shorter side.</summary>
    internal static void Brackets(HudCanvas c, Color colour, float left, float top, float width, float height, float s, float inset)
    {
        var l = left + inset * s;
        var r = left + width - inset * s;
        var t = top - inset * s;
        var b = top - height + inset * s;
        var arm = Math.Min(r - l, t - b) * 0.2f;
        var thick = 1.5f * s;
        c.Line(l, t, l + arm, t, thick, colour);
        c.Line(l, t, l, t - arm, thick, colour);
        c.Line(r, t, r - arm, t, thick, colour);
        c.Line(r, t, r, t - arm, thick, colour);
        c.Line(l, b, l + arm, b, thick, colour);
        c.Line(l, b, l, b + arm, thick, colour);
        c.Line(r, b, r - arm, b, thick, colour);
        c.Line(r, b, r, b + arm, thick, colour);
    }

    /// <summary>
    /// A meter in the look's bar style from its left edge, centred on y: a track and a fill of
    /// <paramref name="value"/> (0 to 1), filling from the left or, with <paramref name="fromRight"/>,
    /// from the right; cells styles split it into <paramref name="cells"/> steps.
    /// </summary>
    internal static void Bar(HudCanvas c, HudLook look, float left, float y, float width, float height, float value, Color colour, bool fromRight, int cells, float s, Color? track = null)
    {
        value = Ease.Clamp01(value);
        var back = track ?? Faded(look.Text, 0.14f);
        if (look.Bar is HudBarStyle.Cells or HudBarStyle.Hatched && cells > 1)
        {
            var gap = (look.Bar == HudBarStyle.Hatched ? 2f : 1.5f) * s;
            var cellWidth = (width - gap * (cells - 1)) / cells;
            if (cellWidth > 0f)
            {
                var lean = look.Bar == HudBarStyle.Hatched ? height * 0.5f : 0f;
                for (var i = 0; i < cells; i++)
                {
                    var at = fromRight ? cells - 1 - i : i;
                    var x = left + at * (cellWidth + gap) + cellWidth / 2f;
                    var f = GaugeMath.Segment(value, i, cells);
                    c.Skew(x, y, cellWidth, height, lean, back);
                    if (f > 0f) c.Skew(x, y, cellWidth, height, lean, Faded(colour, f >= 1f ? 1f : 0.25f + 0.75f * f));
                }
                return;
            }
        }
        c.Rect(left + width / 2f, y, width, height, back);
        if (value <= 0f) return;
        var filled = width * value;
        c.Rect(fromRight ? left + width - filled / 2f : left + filled / 2f, y, filled, height, colour);
    }

    /// <summary>
    /// One gear cell from its left edge: a plate, the item's icon, and under it a hairline of its
    /// ammo (0 to 1; negative for none, full when infinite). An empty cell is the plate alone.
    /// </summary>
    internal static void Cell(HudCanvas c, HudLook look, float left, float y, float width, float height, Sprite icon, float ammo, bool infinite, float s)
    {
        var x = left + width / 2f;
        if (look.Panel != HudPanelStyle.Bare) c.Plate(x, y, width, height, 0f, look.PlateLight);
        else c.Rect(x, y - height / 2f, width, c.Unit, look.Line);
        if (icon != null) c.Icon(icon, x, y + 1f * s, width - 6f * s, height - 6f * s, look.Text);
        if (infinite) ammo = 1f;
        if (ammo < 0f) return;
        var low = ammo < 0.2f;
        Bar(c, look, left + 2f * s, y - height / 2f + 1.5f * s, width - 4f * s, 1.5f * s, ammo, low ? look.Warn : look.Text, false, 1, s);
    }

    /// <summary>A resource pack's icon, centred at (x, y) in a square of <paramref name="size"/>.</summary>
    internal static void PackIcon(HudCanvas c, HudLook look, float x, float y, float size, ResourcePackKind kind)
    {
        var sprite = kind switch
        {
            ResourcePackKind.Ammo => AmmoPack.Get(look),
            ResourcePackKind.Medi => MediPack.Get(look),
            ResourcePackKind.Tool => ToolPack.Get(look),
            ResourcePackKind.Disinfection => CurePack.Get(look),
            _ => null,
        };
        var tint = kind == ResourcePackKind.Disinfection ? look.Infection : look.Text;
        if (sprite != null) c.Icon(sprite, x, y, size, size, tint);
        // Without the game's picture, a chip in the pack's colour stands in.
        else if (kind != ResourcePackKind.None) c.Plate(x, y, size * 0.6f, size * 0.6f, size * 0.12f, tint);
    }
}
