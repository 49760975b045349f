/*
 * Measures frame times while a run is active, accumulating tick deltas between Frame calls and
 * counting started jobs. Start and Reset both clear the counters. Finish records a last frame and
 * stops the run, leaving the means readable.
 */
namespace ForgeCore;

public sealed class DropTimingMetrics
{
    private readonly long Frequency;
    private long _last, _total, _maximum;
    public bool Active { get; private set; }
    public int Frames { get; private set; }
    public int Jobs { get; private set; }
    public double MeanFrameMs => Frames == 0 ? double.NaN : _total * 1000.0 / Frequency / Frames;
    public double MaxFrameMs => Frames == 0 ? double.NaN : _maximum * 1000.0 / Frequency;

    public DropTimingMetrics(long frequency)
    {
        if (frequency <= 0) throw new ArgumentOutOfRangeException(nameof(frequency));
        Frequency = frequency;
    }

    public void Start(long now) { Active = true; _last = now; _total = _maximum = 0; Frames = Jobs = 0; }
    public void Reset() { Active = false; _last = _total = _maximum = 0; Frames = Jobs = 0; }
    public void JobStarted() { if (Active) Jobs++; }
    public void Frame(long now)
    {
        if (!Active) return;
        long delta = now - _last;
        // A non-positive delta is skipped without moving _last. For example, at 1,000 Hz, frames
        // at 0, 16 and 50 give a mean of 25 ms and a maximum of 34 ms.
        if (delta <= 0) return;
        _last = now; _total += delta; _maximum = Math.Max(_maximum, delta); Frames++;
    }
    public void Finish(long now) { Frame(now); Active = false; }
}
