// Stand-in for the game's Shotgun, written from ForgeCore's callers.
using System.Runtime.CompilerServices;

namespace Gear;

/// <summary>A shotgun.</summary>
public class Shotgun : BulletWeapon
{
    public Shotgun(nint pointer) : base(pointer) { }
    public Shotgun() : base(0) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Fire()
    {
        if (CurrentClip > 0) CurrentClip--;
    }
}
