namespace ForgeUI;

/// <summary>
/// What a key action's key did this frame, by its mode: Press fires as the chord goes down, Release as it comes
/// up, Tap on a release sooner than the hold time, Hold once it has been down that long, Double on a second press
/// within the window. Held is true while a fired action is still down; On flips each time it fires.
/// </summary>
internal struct KeyGesture
{
    /// <summary>Whether the action fired this frame.</summary>
    internal bool Pressed;
    /// <summary>Whether the action is held, from its firing until its key comes up.</summary>
    internal bool Held;
    /// <summary>Whether a held action was let go this frame.</summary>
    internal bool Released;
    /// <summary>A switch the action flips each time it fires; code may set it.</summary>
    internal bool On;

    private bool _down;
    private bool _fired;
    private float _downAt;
    private float _lastTap;
    private bool _waitingSecond;

    /// <summary>One frame of the key: whether it is down now, at time now.</summary>
    internal void Step(bool down, KeyMode mode, float hold, float window, float now)
    {
        bool wentDown = down && !_down, wentUp = !down && _down;
        _down = down;
        Pressed = Released = false;
        if (wentDown) _downAt = now;
        bool fire = false;
        switch (mode)
        {
            case KeyMode.Press:
                fire = wentDown;
                break;
            case KeyMode.Release:
                fire = wentUp;
                break;
            case KeyMode.Tap:
                fire = wentUp && now - _downAt < hold;
                break;
            case KeyMode.Hold:
                fire = down && !_fired && now - _downAt >= hold;
                break;
            case KeyMode.Double:
                if (_waitingSecond && now - _lastTap > window) _waitingSecond = false;
                if (wentDown)
                {
                    if (_waitingSecond) { fire = true; _waitingSecond = false; }
                    else { _waitingSecond = true; _lastTap = now; }
                }
                break;
        }
        if (fire)
        {
            Pressed = true;
            On = !On;
            // Release and Tap fire as the key comes up, so they are never held.
            _fired = down;
            Held = down;
        }
        if (wentUp)
        {
            if (_fired) Released = true;
            _fired = false;
            Held = false;
        }
    }
}
