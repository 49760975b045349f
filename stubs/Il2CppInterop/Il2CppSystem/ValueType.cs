// Stand-in for Il2CppSystem.ValueType (the base of the game's boxed value classes), written from ForgeCore's callers.
namespace Il2CppSystem;

public class ValueType : Object
{
    public ValueType(nint pointer) : base(pointer)
    {
    }

    public ValueType() : base(0)
    {
    }
}
