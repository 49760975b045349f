namespace ForgeUI;

/// <summary>
/// Hold-versus-tap input: holding a binding drives a panel for exactly as long
/// as it is held, and a quick tap latches it until the same binding is tapped
/// again.
/// </summary>
public sealed class TapOrHold
{
    private bool _latched;
    private float _downAt = -1f;

    /// <summary>Longest press, in seconds, that still counts as a tap.</summary>
    public float TapSeconds { get; set; } = 0.25f;

    /// <summary>Whether the panel is currently asking to be open.</summary>
    public bool On { get; private set; }

    /// <summary>
    /// Feed this every frame with the binding's state; returns whether the
    /// panel is to be open.
    /// </summary>
    public bool Update(bool held, bool pressed, bool released, float now)
    {
        // If press and release arrive in the same frame, it counts as a zero-length tap and
        // toggles the latch.
        if (pressed) _downAt = now;
        // Only a short press toggles, so a long hold leaves the latch as it was. A release with no
        // recorded press, such as after Set, is ignored.
        if (released && _downAt >= 0 && now - _downAt < TapSeconds) _latched = !_latched;
        if (released) _downAt = -1f;
        // Holding keeps the panel open even while unlatched.
        On = held || _latched;
        return On;
    }

    /// <summary>
    /// Forces the state and breaks any tap in progress — used when another panel
    /// opens and this one must close without waiting for a release that may
    /// never be routed here.
    /// </summary>
    public void Set(bool on)
    {
        _latched = on;
        // Clearing the press time makes the next release ignored, so it cannot undo the forced
        // state.
        _downAt = -1f;
        On = on;
    }
}
