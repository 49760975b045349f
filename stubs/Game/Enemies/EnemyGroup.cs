// Stand-in for the game's EnemyGroup, written from ForgeCore's callers.

namespace Enemies;

/// <summary>A group of enemies spawned together.</summary>
public class EnemyGroup : Il2CppSystem.Object
{
    public EnemyGroup(nint pointer) : base(pointer)
    {
    }

    public EnemyGroup() : base(0)
    {
    }

}
