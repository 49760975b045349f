namespace ForgeAudio;

/// <summary>Lets a voice end once: the first End wins, from any thread.</summary>
internal sealed class EndGate
{
    private int _ended;

    /// <summary>True only for the first call.</summary>
    internal bool End() => Interlocked.Exchange(ref _ended, 1) == 0;
}
