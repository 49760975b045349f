using UnityEngine;

namespace ForgeUI;

/// <summary>
/// A thin plate above each seen enemy worth looking at. Bounding boxes and the
/// enhanced render passes are off on a whim; uGUI always draws. The widget itself
/// never reads a projection: every bar is drawn on viewport coordinates that
/// <see cref="EnemyHealthBars"/> already proved, so nothing behind the camera or
/// far off the screen can appear.
/// </summary>
internal sealed class EnemyBarsView : HudWidget
{
    // The plate sits just above the project glyph. Short bars and soft edges read
    // as part of the room, not as a debug overlay; the widget has to be wider than
    // any number of bars it stacks so it never reveals a stack edge.
    private const float Width = 56f;
    private const float Height = 3f;
    private const float Lean = 2f; // skew, in virtual pixels

    private HudCanvas _canvas;

    // Whether the plate is on the HUD. Clearing the last bar does not make the
    // widget silent, and HudCanvas refuses to draw while it is hidden, so the
    // clearing pass has to show and close it too. Keeping the canvas shown built
    // an empty base layer every frame, and the next bar drew straight over that
    // base's clear: once per frame, flat on the bar.
    private bool _drawn;

    internal override void Build(HudElement hud) => _canvas = new HudCanvas(hud, -100, -50, -5, -20, 0, false);

    internal override void Tick(HudElement hud, float now, float dt)
    {
        // Build has not run yet, so there is no canvas to draw on or to clear.
        if (_canvas == null) return;
        if (!EnemyHealthBars.Prepare(now, dt, out var style, out var clip, out var cam)
            || hud.HalfWidth <= 0f || !style.Bars)
        {
            ClearPlate();
            return;
        }
        // A refused Begin leaves _drawn untouched and skips End, so Begin and End are only ever
        // called as a pair.
        if (!_canvas.Begin()) return;
        // This is set before any bar is checked. A frame that passes Prepare but draws no bar
        // still needs one clearing pass later.
        _drawn = true;
        var book = EnemyHealthBars.Book;
        float halfWidth = hud.HalfWidth, halfHeight = hud.HalfHeight;
        // Squared distances are compared against this. A range of 40 becomes 1600.
        float range = style.Range * style.Range;
        for (int i = 0; i < 12; i++)
        {
            ref readonly var bar = ref book.Bars[i];
            if (!bar.Used || !bar.InSight || !EnemyHealthBars.Tracked(i)) continue;
            var anchor = EnemyHealthBars.Anchor(i);
            float dx = anchor.x - cam.x, dy = anchor.y - cam.y, dz = anchor.z - cam.z;
            // Far bars go first and the square root is only taken for the survivors.
            if (dx * dx + dy * dy + dz * dz > range) continue;
            if (!clip.ToViewport(anchor.x, anchor.y, anchor.z, out float vx, out float vy)) continue;
            // A small margin past the viewport edge is allowed; anything further is dropped.
            if (vx < -0.05f || vx > 1.05f || vy < -0.05f || vy > 1.05f) continue;
            (float x, float y) = ScreenMath.ViewportToHud(vx, vy, halfWidth, halfHeight);
            DrawBar(_canvas, in bar, x, y, EnemyBarBook.Alpha(in bar, now, style.Linger), now);
        }
        _canvas.End();
    }

    // Hide the plate once it stops drawing. Leaving it visible would paint an empty
    // base layer over whatever was drawn.
    private void ClearPlate()
    {
        // _drawn is reset only after a pass that went through, so a refused Begin is retried on
        // the next tick.
        if (_drawn && _canvas.Begin())
        {
            _canvas.End();
            _drawn = false;
        }
    }

    /// <summary>One soft plate, a fill of the remaining health, the damage that just went.</summary>
    private static void DrawBar(HudCanvas canvas, in EnemyBarBook.Bar bar, float x, float y, float alpha, float now)
    {
        // A bar this faint is skipped whole, the plate included.
        if (alpha <= 0.003f) return;
        float left = x - Width / 2f;

        // The faint full-width plate behind the fill.
        canvas.Skew(x, y, Width, Height, Lean, UIKitColors.Faded(UIKitColors.Cockpit, 0.16f * alpha));

        float fraction = bar.Fraction;
        if (fraction > 0f)
        {
            var colour = UIKitColors.Faded(fraction < 0.25f ? UIKitColors.Amber : UIKitColors.Cockpit, 0.78f * alpha);
            // Skew is placed by its centre. At half health the fill is 28 wide and centred 14
            // right of the left edge.
            canvas.Skew(left + Width * fraction / 2f, y, Width * fraction, Height, Lean, colour);
        }

        // The section between the current health and the trail is the health that
        // was just removed; the live part stays cockpit cyan so the two read apart.
        float trail = bar.Trail.Trail;
        // The 0.002 margin is about 0.1 pixel at width 56. It keeps a settled trail from drawing a
        // sliver.
        if (trail > fraction + 0.002f)
        {
            // While the hit flashes the section is bright and one pixel taller,
            // otherwise it is tinted orange.
            bool land = EnemyBarBook.Flashing(in bar, now);
            var hit = land ? UIKitColors.Faded(UIKitColors.Bright, 0.95f * alpha) : UIKitColors.Faded(UIKitColors.Orange, 0.70f * alpha);
            // The section runs from fraction to trail. With 0.4 and 0.7 it is 16.8 wide, centred
            // 30.8 from the left edge.
            canvas.Skew(left + Width * (fraction + trail) / 2f, y, Width * (trail - fraction), Height + (land ? 1f : 0f), Lean, hit);
        }
    }
}
