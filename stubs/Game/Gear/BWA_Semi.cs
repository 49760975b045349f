// Stand-in for the game's BWA_Semi, written from ForgeCore's callers.
using System.Runtime.CompilerServices;

namespace Gear;

/// <summary>A gun's semi-auto firing behaviour.</summary>
public class BWA_Semi : Il2CppSystem.Object
{
    public BWA_Semi(nint pointer) : base(pointer) { }
    public BWA_Semi() : base(0) { }

    /// <summary>How often it clicked on an empty clip.</summary>
    public int DryFires;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnFireShotEmptyClip() => DryFires++;
}
