namespace ForgeCore;

/// <summary>
/// Forge gear-assembly work is plain C# iterated until it is done, rather than game coroutines.
/// </summary>
internal static class GearAssembly
{
    /// <summary>
    /// The budget <see cref="Finish"/> gives a run.
    /// </summary>
    public const int MaxSteps = 256;

    /// <summary>
    /// Drive a method's iterator with a budget of <see cref="MaxSteps"/>;
    /// use <see cref="Run"/> instead when a caller needs a different budget.
    /// </summary>
    /// <param name="moveNext">One pass of the work: run to the next yield, return false when there is a result.</param>
    /// <returns>How many yields were taken, or -1 if the work did not finish.</returns>
    public static int Finish(Func<bool> moveNext)
    {
        // A work that finishes must do so within 255 yields. Needing 256 or more yields returns
        // -1.
        return Run(moveNext, MaxSteps);
    }

    /// <summary>
    /// Drive a work's iterator, counting the yields it takes. A method that did not finish inside the budget did not
    /// finish, and -1 says so rather than handing back a half-built result. This method never reads an iterator's
    /// current value.
    /// </summary>
    /// <param name="moveNext">One pass of the work: run to the next yield, return false when there is a result.</param>
    /// <param name="maxSteps">How many passes to allow before giving up.</param>
    /// <returns>How many yields were taken, or -1 if the work did not finish.</returns>
    public static int Run(Func<bool> moveNext, int maxSteps)
    {
        // Counts calls to moveNext: finishing on the first call returns 0, and on the second
        // returns 1. A budget of 0 or less returns -1 without calling it.
        for (var steps = 0; steps < maxSteps; steps++)
        {
            if (!moveNext())
            {
                return steps;
            }
        }
        return -1;
    }
}
