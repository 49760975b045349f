/*
 * Draws the confirmation box on the HUD canvas each tick while the queue shows a question, the HUD
 * has focus and a level is loaded; otherwise it empties the canvas. The title, the wrapped body
 * lines and the key hint are cached. They are rebuilt only when the queue version, the UI language
 * or the key-binding version changes. Each drawn frame is stored so the static Drawn flag can
 * report it.
 */
using System.Collections.Generic;
using ForgeUI.Internal;
using GameData;
using UnityEngine;

namespace ForgeUI;

internal sealed class ConfirmView : HudWidget
{
    const float Width = 520f;
    const float TitlePx = 20f;
    const float BodyPx = 15f;
    const float KeyPx = 14f;
    const float Line = 21f;
    const float Pad = 18f;

    readonly List<string> _lines = new();
    int _version = -1;
    string _language = "";
    string _title = "";
    string _keys = "";
    int _keyVersion = -1;

    HudCanvas _canvas;

    /// <summary>
    /// True on the frame the box was drawn and on the next one; the -10 start keeps it false before
    /// any draw.
    /// </summary>
    internal static bool Drawn => Time.frameCount - _drawnFrame <= 1;
    static int _drawnFrame = -10;

    internal override void Build(HudElement hud) =>
        _canvas = new HudCanvas(hud, rectOrder: -100, lineOrder: -50, cellOrder: -5, spriteOrder: -20);

    internal override void Tick(HudElement hud, float now, float dt)
    {
        if (_canvas is null) return;
        var queue = ConfirmDialogs.Queue;
        if (!queue.Showing || HudFocus.Away || !ConfirmDialogs.InLevel)
        {
            // An empty Begin/End pair clears whatever the previous frame drew.
            if (_canvas.Begin()) _canvas.End();
            return;
        }
        if (!_canvas.Begin()) return;
        var unit = _canvas.Unit;
        var current = queue.Current;
        if (_version != queue.Version || _language != UIKit.Language || _keyVersion != KeyAction.Version)
        {
            _version = queue.Version;
            _language = UIKit.Language;
            _keyVersion = KeyAction.Version;
            _title = current.TitleText;
            // Wrap width is 520 - 2*18 = 484 units.
            TextWrap.Lines(current.BodyText, BodyPx, Width - Pad * 2f, 6, _lines);
            _keys = $"[{ConfirmDialogs.YesKey}] {current.YesText}      [{ConfirmDialogs.NoKey}] {current.NoText}";
        }

        // Height grows with the body: three lines give 65 + 3*21 + 12 + 21 = 161 units.
        var height = (65f + _lines.Count * Line + 12f + Line) * unit;
        var width = Width * unit;
        // The plate is centred at top - height/2, so the box always sits 40 units below the canvas
        // centre, whatever its height.
        var top = -40f * unit + height / 2f;
        _canvas.Plate(0f, top - height / 2f, width, height, 10f * unit,
            UIKitColors.Faded(UIKitColors.Plate, 0.88f));
        _canvas.Frame(0f, top - height / 2f, width, height, 10f * unit,
            UIKitColors.Faded(UIKitColors.Cockpit, 0.5f));
        // Clear of the frame's own edge: a mark standing on it split in two.
        _canvas.Rect(-width / 2f + 3f * unit, top - height / 2f, 2f * unit,
            height - TitlePx * unit, UIKitColors.Accent);

        var left = -width / 2f + Pad * unit;
        var ruleY = top - 28.5f * unit;
        _canvas.Text(_title, left, ruleY, TitlePx, UIKitColors.Bright, HudAlign.Left, true);
        var cursor = ruleY - 29f * unit;
        for (var i = 0; i < _lines.Count; i++)
        {
            _canvas.Text(_lines[i], left, cursor, BodyPx,
                UIKitColors.Faded(UIKitColors.Cockpit, 0.85f), HudAlign.Left, false);
            cursor -= Line * unit;
        }
        // Moves down 12 units below the last body line so the key hint clears the body text.
        cursor -= 12f * unit;
        _canvas.Rect(0f, cursor + 15.75f * unit, width - Pad * 2f * unit, unit,
            UIKitColors.Faded(UIKitColors.Cockpit, 0.2f));
        _canvas.Text(_keys, width / 2f - Pad * unit, cursor, KeyPx, UIKitColors.Accent,
            HudAlign.Right, true);
        _canvas.End();
        _drawnFrame = Time.frameCount;
    }
}
