// Stand-in for the game's ShotgunSynced, written from ForgeCore's callers.
using System.Runtime.CompilerServices;

namespace Gear;

/// <summary>Another player's shotgun, as this machine shows it.</summary>
public class ShotgunSynced : Shotgun
{
    public ShotgunSynced(nint pointer) : base(pointer) { }
    public ShotgunSynced() : base(0) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Fire()
    {
    }
}
