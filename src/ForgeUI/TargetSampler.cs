namespace ForgeUI;

/// <summary>
/// The on-screen box of something being measured, as a centre and half
/// extents. <see cref="Usable"/> is false for a reading that measures nothing.
/// </summary>
internal readonly record struct ScreenSample(float CentreX, float CentreY, float HalfWidth, float HalfHeight)
{
    /// <summary>
    /// Finite with a real extent: one bad sample in the median is one too
    /// many.
    /// </summary>
    public bool Usable =>
        float.IsFinite(CentreX) && float.IsFinite(CentreY) && float.IsFinite(HalfWidth) && float.IsFinite(HalfHeight)
        && HalfWidth > 1f && HalfHeight > 1f;
}

/// <summary>
/// The screen state a measurement belongs to. A change restarts sampling, so
/// a measurement is never mixed across two resolutions, fields of view or UI
/// scales.
/// </summary>
internal readonly record struct ScreenKey(int Width, int Height, float FieldOfView, float Scale)
{
    /// <summary>
    /// Size must match exactly. Field of view may drift by under 0.05, and scale by 0.1% of itself
    /// with at least 0.001 allowed: at scale 2 the slack is 0.002.
    /// </summary>
    public bool Same(in ScreenKey other) => Width == other.Width && Height == other.Height
        && Math.Abs(FieldOfView - other.FieldOfView) < 0.05f
        && Math.Abs(Scale - other.Scale) <= 0.001f * Math.Max(1f, Math.Abs(Scale));
}

/// <summary>
/// Collects a fixed number of usable samples for one screen state, settles
/// them into one box by the median of each value, and stops.
/// </summary>
internal sealed class ScreenSampler
{
    public const int Samples = 12;

    /// <summary>
    /// The settled box, and whether there is one. <see cref="Version"/>
    /// advances on every completed settle, so a caller can notice a change
    /// without comparing the box.
    /// </summary>
    public ScreenSample Settled { get; private set; }
    public bool Ready { get; private set; }
    public int Version { get; private set; }
    public bool Sampling => _count < Samples;

    /// <summary>
    /// Records one frame's reading. Returns true on the settling one, when
    /// <see cref="Settled"/> has just become the median of the window.
    /// </summary>
    public bool Add(in ScreenKey key, ScreenSample? sample)
    {
        // A new screen state restarts the window but leaves Settled and Ready alone, so the
        // previous box stays readable until the new one settles.
        if (!_keyed || !key.Same(in _key))
        {
            _key = key;
            _keyed = true;
            _count = 0;
        }

        // Unusable or missing readings neither count nor restart the window. Once the window is
        // full, readings are ignored until the key changes or Reset.
        if (!Sampling || sample is not { } s || !s.Usable) return false;
        _cx[_count] = s.CentreX;
        _cy[_count] = s.CentreY;
        _hw[_count] = s.HalfWidth;
        _hh[_count] = s.HalfHeight;
        if (++_count < Samples) return false;
        // Each value is settled on its own, so the box need not match any single sample.
        Settled = new ScreenSample(Median(_cx), Median(_cy), Median(_hw), Median(_hh));
        Ready = true;
        Version++;
        return true;
    }

    public void Reset()
    {
        _count = 0;
        _keyed = false;
        // Settled is kept, but Ready reports it as no longer current.
        Ready = false;
    }

    /// <summary>The mean of the two middle values, so a stray sample does not pull the result.</summary>
    private float Median(float[] values)
    {
        // Sorting a copy keeps the capture arrays intact and reuses one buffer instead of
        // allocating each settle.
        Array.Copy(values, _sort, Samples);
        Array.Sort(_sort);
        // With 12 samples this averages sorted entries 5 and 6.
        return (_sort[(Samples - 1) / 2] + _sort[Samples / 2]) / 2f;
    }

    private readonly float[] _cx = new float[Samples];
    private readonly float[] _cy = new float[Samples];
    private readonly float[] _hw = new float[Samples];
    private readonly float[] _hh = new float[Samples];
    private readonly float[] _sort = new float[Samples];

    private int _count;
    private ScreenKey _key;
    private bool _keyed;
}
