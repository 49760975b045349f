/*
 * Holds process-wide hooks for timing and phase boundaries. Before Bind runs, Timing returns a
 * default value with all fields zero or false, and MarkBoundary does nothing.
 */
namespace ForgeCore;

public readonly record struct GenerationAttemptTiming(int Generation, long StartedAt, long Frequency, bool Active, bool FactoryDone, bool Ready, bool Entered);

public static class GenerationAttempt
{
    private static Func<GenerationAttemptTiming>? _clock;
    private static Action<int, string, string, int>? _boundary;
    public static void Bind(Func<GenerationAttemptTiming> clock, Action<int, string, string, int> boundary) { _clock = clock; _boundary = boundary; }
    public static GenerationAttemptTiming Timing => _clock?.Invoke() ?? default;
    public static void MarkBoundary(int generation, string phase, string origin, int calls = 1) => _boundary?.Invoke(generation, phase, origin, calls);
}
