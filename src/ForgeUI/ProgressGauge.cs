using System;

namespace ForgeUI;

/// <summary>
/// A progress reading a HUD canvas draws as a bar or a ring: its fill while it runs, and how long
/// ago it finished, so the finish can flash and fade.
/// </summary>
public sealed class ProgressGauge
{
    /// <summary>How long a finished gauge stays on show.</summary>
    public const float DoneSeconds = 0.4f;

    private float _doneAt = float.NaN;

    /// <summary>How full it is, 0 to 1.</summary>
    public float Fill { get; private set; }

    /// <summary>Whether it is counting toward full.</summary>
    public bool Running { get; private set; }

    /// <summary>Seconds since it finished; -1 while it has not.</summary>
    public float DoneAge => float.IsNaN(_doneAt) ? -1f : ForgeCore.Frame.GameTime - _doneAt;

    /// <summary>Whether there is anything to draw: running, or finished and still fading.</summary>
    public bool Visible => Running || (DoneAge >= 0f && DoneAge < DoneSeconds);

    /// <summary>The ring's step, out of 48.</summary>
    public int PieStep => (int)MathF.Round(Fill * 48f);

    /// <summary>Shows it running at <paramref name="fill"/> (clamped to 0..1).</summary>
    public void Set(float fill)
    {
        Fill = Ease.Clamp01(fill);
        Running = true;
        _doneAt = float.NaN;
    }

    /// <summary>Marks it finished: full, flashing and fading out.</summary>
    public void Done()
    {
        Fill = 1f;
        Running = false;
        _doneAt = ForgeCore.Frame.GameTime;
    }

    /// <summary>Takes it down at once.</summary>
    public void Hide()
    {
        Running = false;
        _doneAt = float.NaN;
    }
}
