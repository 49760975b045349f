/*
 * Combines two 64-bit values into one scrambled hash and maps that hash to a repeatable double in
 * [0, 1).
 */
namespace ForgeCore;

public static class DeterministicRandom
{
    private const ulong Multiplier = 11400714819323198485UL, Addend = 13787848793156543929UL;

    public static ulong Mix(ulong left, ulong right)
    {
        ulong hash = left * Multiplier + right * Addend;
        hash = (hash ^ (hash >> 30)) * Addend;
        hash = (hash ^ (hash >> 27)) * 10723151780598845931UL;
        return hash ^ (hash >> 31);
    }

    /// <summary>
    /// The top 53 bits divided by 2^53 exactly fill a double's mantissa, so the result is never 1.
    /// </summary>
    public static double Unit(ulong hash) => (hash >> 11) / 9007199254740992.0;

    public static double Unit(ulong left, ulong right) => Unit(Mix(left, right));
}
