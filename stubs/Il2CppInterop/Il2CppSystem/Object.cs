// Stand-in for Il2CppSystem.Object (the game's managed object base, as Il2CppInterop wraps it), written from
// ForgeCore's callers.
namespace Il2CppSystem;

public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
{
    public Object(nint pointer) : base(pointer)
    {
    }

    public Object() : base(0)
    {
    }

    /// <summary>A shallow copy with a pointer of its own.</summary>
    public new Object MemberwiseClone()
    {
        var copy = (Object)base.MemberwiseClone();
        copy.Rebase();
        return copy;
    }

    /// <summary>The game-side type of the object: its stand-in class.</summary>
    public Type GetIl2CppType() => Type.Of(GetType());
}
