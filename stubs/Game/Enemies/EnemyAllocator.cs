// Stand-in for the game's EnemyAllocator, written from ForgeCore's callers.
using Agents;
using UnityEngine;

namespace Enemies;

/// <summary>Spawns enemies. Current is empty until a test sets it.</summary>
public class EnemyAllocator : Il2CppSystem.Object
{
    public EnemyAllocator(nint pointer) : base(pointer)
    {
    }

    public EnemyAllocator() : base(0)
    {
    }

    public static EnemyAllocator Current { get; set; }

    /// <summary>Makes an enemy at the position, set up and alive.</summary>
    public EnemyAgent SpawnEnemy(uint persistantID, AIGraph.AIG_CourseNode courseNode, AgentMode mode, Vector3 position, Quaternion rotation, EnemyGroup group = null, int placementIndex = -1)
    {
        var enemy = new GameObject("Enemy " + persistantID).AddComponent<EnemyAgent>();
        enemy.transform.SetPositionAndRotation(position, rotation);
        enemy.CourseNode = courseNode;
        enemy.AI = enemy.gameObject.AddComponent<EnemyAI>();
        enemy.AI.Mode = mode;
        enemy.Setup();
        return enemy;
    }
}
