namespace ForgeUI;

/// <summary>
/// The HUD's regions: where each one is anchored on the strip, and which way its elements flow
/// from that anchor across (x) and up (y): 1 forward, -1 backward, 0 centred on it.
/// </summary>
internal static class HudRegions
{
    /// <summary>The way a region's elements flow from its anchor, across and up.</summary>
    internal static (int, int) Flow(HudRegion region) => region switch
    {
        HudRegion.WeaponList => (-1, 1),
        HudRegion.Vitals => (1, 1),
        HudRegion.CenterBanner => (0, 0),
        HudRegion.TopCenter => (0, -1),
        HudRegion.Notices => (0, -1),
        HudRegion.RightColumn => (-1, -1),
        HudRegion.BottomLeft => (1, 1),
        HudRegion.BottomRight => (-1, 1),
        HudRegion.TopRight => (-1, -1),
        HudRegion.TopLeft => (1, -1),
        _ => (0, 0),
    };

    /// <summary>
    /// The region's anchor on the strip in the scene: the corners and edges of the screen less its
    /// safe margin and moved by the player's offset, the weapon list and vitals regions above the
    /// game's own when they are known, the banner and the world at the centre.
    /// </summary>
    internal static (float X, float Y) Anchor(HudRegion region, in HudScene scene)
    {
        var s = scene.Screen;
        var m = scene.Margin;
        float left = s.Left + m + scene.OffsetX, right = s.Right - m + scene.OffsetX;
        float bottom = s.Bottom + m + scene.OffsetY, top = s.Top - m + scene.OffsetY;
        float cx = (s.Left + s.Right) / 2f, cy = (s.Bottom + s.Top) / 2f;
        switch (region)
        {
            case HudRegion.WeaponList:
                return scene.WeaponList is { } list && !scene.WeaponListFree
                    ? (list.Right, list.Top + Hud.Gap)
                    : (right, bottom);
            case HudRegion.Vitals:
                return scene.Vitals is { } vitals && !scene.VitalsFree
                    ? (vitals.Left, vitals.Top + Hud.Gap)
                    : (left, bottom);
            case HudRegion.CenterBanner: return (cx, cy + s.Height * 0.25f);
            case HudRegion.TopCenter: return (cx + scene.OffsetX, top);
            case HudRegion.Notices: return (cx + scene.OffsetX, top - s.Height * 0.12f);
            case HudRegion.RightColumn: return (right, cy + s.Height * 0.25f);
            case HudRegion.BottomLeft: return (left, bottom);
            case HudRegion.BottomRight: return (right, bottom);
            case HudRegion.TopRight: return (right, top);
            case HudRegion.TopLeft: return (left, top);
            default: return (cx, cy);
        }
    }
}
