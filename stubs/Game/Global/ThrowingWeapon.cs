// Stand-in for the game's ThrowingWeapon, written from ForgeCore's callers.
using System.Runtime.CompilerServices;

/// <summary>A throwable item.</summary>
public class ThrowingWeapon : ItemEquippable
{
    public ThrowingWeapon(nint pointer) : base(pointer) { }
    public ThrowingWeapon() : base(0) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Throw(float throwCharge)
    {
    }
}
