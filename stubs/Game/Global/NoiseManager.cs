// Stand-in for the game's NoiseManager, written from ForgeCore's callers.
using System.Runtime.CompilerServices;

/// <summary>Spreads noises through the level.</summary>
public class NoiseManager : Il2CppSystem.Object
{
    public NoiseManager(nint pointer) : base(pointer) { }
    public NoiseManager() : base(0) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void MakeNoise(NM_NoiseData noiseData)
    {
    }
}
