using System;

namespace ForgeCore;

// Drives a MoveNext-style step function to its end within a bounded number of steps.
public static class GearAssembly
{
    public const int MaxSteps = 256;

    public static int Finish(Func<bool> moveNext) => Run(moveNext, MaxSteps);

    // Returns the steps taken before the end, or -1 when the bound runs out first.
    public static int Run(Func<bool> moveNext, int maxSteps)
    {
        // maxSteps of 0 or less returns -1 without calling moveNext.
        for (int step = 0; step < maxSteps; step++)
        {
            if (!moveNext())
            {
                // With maxSteps 256, a function that returns false on its third call gives 2.
                return step; // complete
            }
        }

        return -1; // active past bound
    }
}
