using System;
using Agents;
using UnityEngine;
using Enemies;

namespace ForgeCore;

// Spawn single enemies through the game's own allocator.
public static class EnemySpawn
{
    // Identified through the game's own data, by the enemy base prefab.
    const string SquidBossBasePrefab = "Assets/AssetPrefabs/Characters/Enemies/Bases/SquidBossBase";
    static readonly string[] SquidBossAnchors = { "StartArea", "TopArea", "MidArea", "BotArea" };

    public static bool Ready
    {
        get
        {
            var alloc = EnemyAllocator.Current;
            // WasCollected means the native allocator behind the managed wrapper is gone. Spawning
            // through it then is refused, like a null allocator.
            return alloc is not null && !alloc.WasCollected;
        }
    }

    // Returns the spawned enemy; null when the allocator is not ready.
    public static EnemyAgent? Request(uint enemyId, AIGraph.AIG_CourseNode node,
                                      AgentMode mode, Vector3 position,
                                      Quaternion rotation)
    {
        if (!Ready) return null;
        return EnemyAllocator.Current.SpawnEnemy(
            enemyId, node, mode, position, rotation, null, -1);
    }

    // A squid boss is refused unless the live level supplies all four of its
    // StartArea/TopArea/MidArea/BotArea anchors; the missing one is reported
    // in detail.
    public static SpawnRefusal Preflight(uint enemyId, out string detail)
    {
        // detail is set only for ArenaMissing, and then it names the anchor that was not found.
        detail = null!;
        var data = GameData.GameDataBlockBase<GameData.EnemyDataBlock>.GetBlock(enemyId);
        if (data == null) return SpawnRefusal.EnemyTypeMissing;
        var bases = data.BasePrefabs;
        // An enemy with no base prefab list has nothing arena-bound to check, so it may spawn.
        if (bases == null) return SpawnRefusal.None;

        for (int i = 0; i < bases.Count; i++)
        {
            var basePrefab = bases[i];
            // The match is an ordinal prefix test, so any base path that begins with the squid
            // boss path counts.
            if (basePrefab == null ||
                !basePrefab.StartsWith(
                    SquidBossBasePrefab, StringComparison.Ordinal)) continue;
            // GameObject.Find sees only active objects. The first missing anchor in array order is
            // the one reported.
            foreach (var anchor in SquidBossAnchors)
            {
                if (UnityEngine.GameObject.Find(anchor) == null)
                {
                    detail = anchor;
                    return SpawnRefusal.ArenaMissing;
                }
            }
        }
        return SpawnRefusal.None;
    }

    public static bool TryCollisionRadius(uint enemyId, out float radius)
    {
        radius = 0f;
        var e = GameData.GameDataBlockBase<GameData.EnemyDataBlock>.GetBlock(enemyId);
        var b = e == null ? null : GameData.GameDataBlockBase<GameData.EnemyBalancingDataBlock>
            .GetBlock(e.BalancingDataId);
        // Returns false, with radius 0, when either the enemy block or its balancing block is
        // missing.
        if (b == null) return false;
        radius = b.EnemyCollisionRadius;
        return true;
    }
}
