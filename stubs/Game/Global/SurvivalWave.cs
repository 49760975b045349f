// Stand-in for the game's SurvivalWave, written from ForgeCore's callers.
using System.Runtime.CompilerServices;

/// <summary>A running enemy wave.</summary>
public class SurvivalWave : Il2CppSystem.Object
{
    public SurvivalWave(nint pointer) : base(pointer) { }
    public SurvivalWave() : base(0) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopEvent()
    {
    }
}
