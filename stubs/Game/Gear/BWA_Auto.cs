// Stand-in for the game's BWA_Auto, written from ForgeCore's callers.
using System.Runtime.CompilerServices;

namespace Gear;

/// <summary>A gun's full-auto firing behaviour.</summary>
public class BWA_Auto : Il2CppSystem.Object
{
    public BWA_Auto(nint pointer) : base(pointer) { }
    public BWA_Auto() : base(0) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnFireShotEmptyClip()
    {
    }
}
