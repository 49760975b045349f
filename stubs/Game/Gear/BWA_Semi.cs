// Stand-in for the game's BWA_Semi, written from ForgeCore's callers.
using System.Runtime.CompilerServices;

namespace Gear;

/// <summary>A gun's semi-auto firing behaviour.</summary>
public class BWA_Semi : Il2CppSystem.Object
{
    public BWA_Semi(nint pointer) : base(pointer) { }
    public BWA_Semi() : base(0) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnFireShotEmptyClip()
    {
    }
}
