// Stand-in for the game's PLOC_Downed, written from ForgeCore's callers.
using System.Runtime.CompilerServices;

/// <summary>A player's downed locomotion state.</summary>
public class PLOC_Downed : Il2CppSystem.Object
{
    public PLOC_Downed(nint pointer) : base(pointer) { }
    public PLOC_Downed() : base(0) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerRevived()
    {
    }
}
