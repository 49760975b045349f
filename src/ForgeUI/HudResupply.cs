using UnityEngine;

namespace ForgeUI;

/// <summary>
///   Recent resupplies, each eased to its place with a fade and faded out
///   after a few seconds: the pack's icon, the word, the <c>+42%</c>, and who
///   gave it — the local player's own word, anyone else by name in their own
///   colour.
/// </summary>
public sealed class HudResupply : HudWidget
{
    /// <summary>
    /// One slot per whole percent, 0 to 100, each filled on first use.
    /// </summary>
    readonly string[] _amounts = new string[101];

    /// <summary>Down from the screen's top to the first row when no loadout
    ///   list gives the line, design px.</summary>
    public float Top { get; set; } = 430f;
    /// <summary>The ammo word. Null prints the shared resupply.ammo key.</summary>
    public UIText Ammo { get; set; }
    /// <summary>See <see cref="Ammo"/>.</summary>
    public UIText Medi { get; set; }
    /// <summary>See <see cref="Ammo"/>.</summary>
    public UIText Tool { get; set; }
    /// <summary>The giver's word when it is the local player. Null keeps the
    ///   shared `resupply.self`.</summary>
    public UIText Self { get; set; }

    string Word(UIText text, string key) =>
        text == null ? UIKit.Kit.Text(key) : Show(text);

    string Amount(float share)
    {
        // Shares are rounded to whole percent and clamped to 0..100. Example: 0.42 gives +42 and
        // 1.3 gives +100. Each string is built with the Look current at its first use and reused
        // after that.
        var whole = System.Math.Clamp((int)System.MathF.Round(share * 100f), 0, 100);
        return _amounts[whole] ??= "+" + Look.Percent(whole);
    }

    /// <summary>The resolved look while that mod owns the screen.</summary>
    public HudLook Look { get; set; }

    HudCanvas _canvas;

    internal HudResupply(HudLook look)
    {
        Look = look;
    }

    const float InSeconds = 0.3f;
    const float OutSeconds = 1f;

    internal override void Build(HudElement hud)
    {
        _canvas = new HudCanvas(hud, -100, -50, -5, -20, 0, false);
    }

    internal override void Tick(HudElement hud, float now, float dt)
    {
        var c = _canvas;
        if (c == null || !c.Begin()) return;
        var look = Look;
        var resupplies = UIKit.Resupplies;
        var count = resupplies.Count;
        if (count == 0) { c.End(); return; }

        look = look.Scaled(GameHudSettings.Scale(HudPart.Inventory));
        HudLookDraw.Begin(c, look);
        var unit = HudLookDraw.Stage(c, look);

        var (_, right, top, _) = HudLookDraw.Screen(hud);
        var inner = right - 80f * unit;
        var size = look.Body * look.Scale;
        var meta = look.Meta * look.Scale; // the giver rides its own tier
        var chip = (look.Panel == HudPanelStyle.Bare ? 18f : 22f) * unit;
        var rowHeight = 26f * unit;
        var screenBottom = top - Top * unit;
        var listBottom = HudLoadout.LookListBottom;
        // NaN means no loadout list gives the line, so Top from the screen's top is used;
        // otherwise rows start 6 px below the list.
        var baseline = float.IsNaN(listBottom)
            ? screenBottom : top - listBottom * c.Unit - 6f * unit;
        baseline -= rowHeight / 2f; // the first row centres below the line
        // Ages are measured on the unscaled clock, so resupply times must be taken on that clock.
        var now2 = ForgeCore.Frame.UnscaledTime;

        for (var i = 0; i < count; i++)
        {
            var resupply = resupplies.Get(i);
            var age = now2 - resupply.At;
            // The row eases in over 0.3 s.
            var easeIn = Ease.OutCubic(Ease.Clamp01(age / InSeconds));
            // The row stays fully visible until 5 s, then fades linearly to nothing at 6 s.
            // Example: age 5.5 gives 0.5. A faded row still takes its place in the stack.
            var easeOut = Ease.Clamp01((OutSeconds * 6f - age) / OutSeconds);
            // Alpha applies to every draw after it, and is reset after the loop so it does not
            // carry over.
            c.Alpha = easeIn * easeOut;
            // Slides in 20 design px.
            var slide = (1f - easeIn) * 20f * unit;

            // Any kind that is neither ammo nor medi is shown as a tool pack.
            var word = resupply.Kind switch
            {
                ResupplyKind.Ammo => Word(Ammo, "resupply.ammo"),
                ResupplyKind.Medi => Word(Medi, "resupply.medi"),
                _ => Word(Tool, "resupply.tool"),
            };
            var amount = Amount(resupply.Amount);
            var selfGiving = resupply.GiverIsLocal;
            var giver = resupply.Giver == null ? ""
                : selfGiving ? Word(Self, "resupply.self") : resupply.GiverName;
            // The local player's and an unknown giver's text are dim; anyone else is shown in
            // their own colour, adjusted to be readable.
            var giverColour = selfGiving || resupply.Giver == null
                ? look.Dim : UIKitColors.Readable(resupply.GiverColour);

            HudLookDraw.Font(c, look, look.Label);
            // Each width is measured with the same font that draws it below, so the plate matches
            // the text.
            var wordWidth = c.TextWidth(word, size, look.BoldText);
            HudLookDraw.Font(c, look, look.Face);
            var amountWidth = c.TextWidth(amount, size, look.BoldFigures);
            var giverWidth = giver.Length > 0 ? c.TextWidth(giver, meta) : 0f;
            var width = 3f * unit + chip + 8f * unit + wordWidth + 8f * unit
                + amountWidth + (giverWidth > 0f ? 8f * unit + giverWidth : 0f) + 10f * unit;
            // Rows are right-aligned 80 px in from the screen's right; while easing in they start
            // 20 px further right.
            var rowLeft = inner - width + slide;
            if (look.Panel == HudPanelStyle.Classic)
                c.Plate(rowLeft + width / 2f, baseline, width, rowHeight, 0f, look.PlateLight);

            var x = rowLeft + 3f * unit;
            HudLookDraw.PackIcon(c, look, x + chip / 2f, baseline, chip, resupply.Kind switch
            {
                ResupplyKind.Ammo => ResourcePackKind.Ammo,
                ResupplyKind.Medi => ResourcePackKind.Medi,
                _ => ResourcePackKind.Tool,
            });
            x += chip + 8f * unit;
            HudLookDraw.Font(c, look, look.Label);
            x += c.Text(word, x, baseline, size, look.Text, HudAlign.Left, look.BoldText) + 8f * unit;
            HudLookDraw.Font(c, look, look.Face);
            x += c.Text(amount, x, baseline, size, look.Text, HudAlign.Left, look.BoldFigures) + 8f * unit;
            if (giver.Length > 0)
                c.Text(giver, x, baseline, meta, giverColour);

            // The next row sits 31 px lower: a 26 px row plus a 5 px gap.
            baseline -= rowHeight + 5f * unit;
        }

        c.Alpha = 1f;
        c.End();
    }
}
