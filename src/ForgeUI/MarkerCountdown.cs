using System;
using ForgeCore;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace ForgeUI;

/// <summary>The model for one world marker with a name and a countdown to a clock time.</summary>
internal sealed class MarkerCountdown
{
    private readonly Vector3 _position;
    private readonly UIText _name;
    private readonly UITexts _texts;
    private readonly float _arriveAt;
    private readonly string? _accentHex;
    private bool _shownUrgent;
    // The name part, re-cut only when the texts' version changed.
    private string _namePart = "";
    private int _version = -1;
    // The tenth of a second the last label showed.
    private decimal _shownTenth = decimal.MinusOne;

    internal MarkerCountdown(Vector3 position, UIText name, UITexts texts, float arriveAt, Color accent)
    {
        _position = position;
        _name = name;
        _texts = texts;
        _arriveAt = arriveAt;
        // The accent is moved 30% toward white. For example, red (1, 0, 0) becomes (1, 0.3, 0.3),
        // written as RGB hex without alpha.
        _accentHex = ColorUtility.ToHtmlStringRGB(Color.Lerp(accent, Color.white, 0.3f));
    }

    /// <summary>
    /// This uses the game clock, not the unscaled one, and never goes below 0 after arrival.
    /// </summary>
    internal float Remaining => Math.Max(0f, _arriveAt - Frame.GameTime);

    /// <summary>Whether the label would differ from the last one: the shown tenth, the
    /// urgency or the texts changed.</summary>
    internal bool Changed =>
        Countdown.Tenth(Remaining) != _shownTenth
        || Countdown.Urgent(Remaining) != _shownUrgent
        || _version != UITexts.Version;

    internal string Label()
    {
        // Remaining is read once, so the tenth, the urgency and the label agree within one call.
        var remaining = Remaining;
        if (_version != UITexts.Version)
        {
            _version = UITexts.Version;
            _namePart = Countdown.NamePart(_name.In(_texts));
        }
        _shownTenth = Countdown.Tenth(remaining);
        _shownUrgent = Countdown.Urgent(remaining);
        return Countdown.Label(_namePart, remaining, _accentHex,
            UIKit.Kit.Text("countdown.seconds", Countdown.Digits(remaining)));
    }

    /// <summary>
    /// Where the marker stands: the point itself raised over the ground, or, beside
    /// and with a world camera, a point beside it as Countdown.Beside works it out.
    /// </summary>
    internal Vector3 Anchor(bool beside, float gap)
    {
        var camera = HudScreen.WorldCamera();
        // Over the point, the anchor stands 1.7 units above it.
        if (!beside || camera == null) return _position + Vector3.up * 1.7f;
        var t = camera.transform;
        var c = t.position;
        var forward = t.forward;
        // Only the horizontal parts of the camera's forward direction are passed.
        var (x, y, z) = Countdown.Beside(c.x, c.y, c.z, forward.x, forward.z, _position.x, _position.y, _position.z, gap);
        return new Vector3(x, y, z);
    }
}
