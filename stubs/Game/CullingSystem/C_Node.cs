// Stand-in for the game's C_Node, written from ForgeCore's callers.

namespace CullingSystem;

/// <summary>A culling node: one room's share of the culling graph.</summary>
public class C_Node : Il2CppSystem.Object
{
    public C_Node(nint pointer) : base(pointer)
    {
    }

    public C_Node() : base(0)
    {
    }

}
