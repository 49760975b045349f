// Stand-in for Unity's LODGroup, written from ForgeCore's callers: a component that nothing drives here.
namespace UnityEngine;

public class LODGroup : Component
{
    public LODGroup(nint pointer) : base(pointer)
    {
    }

    public LODGroup() : base(0)
    {
    }
}
