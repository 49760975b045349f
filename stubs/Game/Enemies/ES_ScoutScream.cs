// Stand-in for the game's ES_ScoutScream, written from ForgeCore's callers.
using System.Runtime.CompilerServices;

namespace Enemies;

/// <summary>A scout's scream state.</summary>
public class ES_ScoutScream : Il2CppSystem.Object
{
    public ES_ScoutScream(nint pointer) : base(pointer) { }
    public ES_ScoutScream() : base(0) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActivateState()
    {
    }
}
