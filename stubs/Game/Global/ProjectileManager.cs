// Stand-in for the game's ProjectileManager (global namespace), written from ForgeCore's callers: the current one
// and its prefab table, set by the start or a test.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

public class ProjectileManager : MonoBehaviour
{
    public ProjectileManager(nint pointer) : base(pointer)
    {
    }

    public static ProjectileManager Current;

    /// <summary>One prefab per <see cref="ProjectileType"/>.</summary>
    public Il2CppReferenceArray<GameObject> m_projectilePrefabs;
}
