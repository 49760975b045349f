namespace ForgeUI;

/// <summary>
/// Runs several timed values over one shared clock, so parts of the same
/// motion can overlap: two tracks can start together, or a leaf can arrive
/// while the panel is still letting go above it.
///
/// The time is held in plain seconds.
///
/// <see cref="Finished"/> is how the caller learns the motion has ended,
/// whether it ran out or was skipped.
/// </summary>
public sealed class HudSequence
{
    private readonly struct Track
    {
        internal readonly float Start;
        internal readonly float Seconds;
        internal readonly Action<float> Set;
        internal readonly bool Smooth;

        internal Track(float start, float seconds, Action<float> set, bool smooth)
        {
            Start = start;
            Seconds = seconds;
            Set = set;
            Smooth = smooth;
        }
    }

    private readonly List<Track> _tracks = new();
    /// <summary>
    /// NaN until the first Play.
    /// </summary>
    private float _startedAt = float.NaN;
    private bool _backwards;

    /// <summary>How long the whole sequence runs.</summary>
    public float Length { get; private set; }

    public bool Playing { get; private set; }
    public event Action Finished;

    /// <summary>
    /// <c>set</c> is called every tick with the track's own 0..1 progress: 0
    /// before <c>start</c>, and again once played backwards past it.
    /// </summary>
    public HudSequence Add(float start, float seconds, Action<float> set, bool smooth = true)
    {
        if (set == null) throw new ArgumentNullException(nameof(set));
        if (!float.IsFinite(start) || start < 0f) throw new ArgumentOutOfRangeException(nameof(start));
        if (!float.IsFinite(seconds) || seconds < 0f) throw new ArgumentOutOfRangeException(nameof(seconds));
        _tracks.Add(new Track(start, seconds, set, smooth));
        // Length is the latest end of any track. Tracks are never removed, so it never shrinks.
        Length = Math.Max(Length, start + seconds);
        return this;
    }

    public void Play(float now, bool backwards = false)
    {
        _startedAt = now;
        _backwards = backwards;
        Playing = true;
        // The opening state is written at once so the first frame does not show stale values.
        Write(backwards ? Length : 0f);
    }

    public void Tick(float now)
    {
        if (!Playing) return;
        // A clock earlier than the start counts as the start.
        var t = Math.Max(0f, now - _startedAt);
        // Ending goes through Skip so the final write and Finished happen exactly once.
        if (t >= Length)
        {
            Skip();
            return;
        }

        Write(_backwards ? Length - t : t);
    }

    /// <summary>Jumps straight to the end, for a motion interrupted by the player.</summary>
    public void Skip()
    {
        if (!Playing) return;
        Playing = false;
        // Writing one second past either end makes every track, including zero-length ones, land
        // exactly on 0 or 1.
        Write(_backwards ? -1f : Length + 1f);
        // Playing is already false here, so a handler may call Play again.
        Finished?.Invoke();
    }

    /// <summary>One track's progress at sequence time <c>t</c>.</summary>
    public static float Progress(float t, float start, float seconds, bool smooth)
    {
        // A zero-length track jumps to 1 exactly at its start. Played backwards, every track reads
        // 0 once at or before its start.
        if (t <= start) return seconds <= 0f && t >= start ? 1f : 0f;
        if (seconds <= 0f || t >= start + seconds) return 1f;
        var raw = (t - start) / seconds;
        return smooth ? Ease.OutCubic(raw) : raw;
    }

    private void Write(float t)
    {
        foreach (var track in _tracks)
            track.Set(Progress(t, track.Start, track.Seconds, track.Smooth));
    }
}
