// Stand-in for the game's C_Cullable, written from ForgeCore's callers.

namespace CullingSystem;

/// <summary>Something the culling shows or hides.</summary>
public class C_Cullable : Il2CppSystem.Object
{
    public C_Cullable(nint pointer) : base(pointer)
    {
    }

    public C_Cullable() : base(0)
    {
    }

    public bool Hidable { get; set; } = true;

    public bool IsShown { get; set; } = true;

    public void Show() => IsShown = true;
}
