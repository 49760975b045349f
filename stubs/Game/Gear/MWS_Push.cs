// Stand-in for the game's MWS_Push, written from ForgeCore's callers.
using System.Runtime.CompilerServices;

namespace Gear;

/// <summary>A melee weapon's push state.</summary>
public class MWS_Push : Il2CppSystem.Object
{
    public MWS_Push(nint pointer) : base(pointer) { }
    public MWS_Push() : base(0) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Enter()
    {
    }
}
