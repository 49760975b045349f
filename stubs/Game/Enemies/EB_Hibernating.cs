// Stand-in for the game's EB_Hibernating, written from ForgeCore's callers.
using System.Runtime.CompilerServices;

namespace Enemies;

/// <summary>A sleeping enemy's behaviour.</summary>
public class EB_Hibernating : Il2CppSystem.Object
{
    public EB_Hibernating(nint pointer) : base(pointer) { }
    public EB_Hibernating() : base(0) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNoiseDetected(ref NM_NoiseData noiseData, float distance01)
    {
    }
}
