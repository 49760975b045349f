// Stand-in for the game's GlueGun, written from ForgeCore's callers.
using System.Runtime.CompilerServices;

/// <summary>The C-foam launcher.</summary>
public class GlueGun : ItemEquippable
{
    public GlueGun(nint pointer) : base(pointer) { }
    public GlueGun() : base(0) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FireBurst()
    {
    }
}
